/*
 * Encodes and decodes one relay frame per binary message: a 17-byte header of four magic bytes, a
 * type byte, then big-endian stream ID, sequence number and payload length, followed by the
 * payload. Validate enforces the payload rules of each frame type and which types may use stream
 * 0. Encode runs it before writing and Decode after parsing, so neither direction lets through a
 * frame that breaks those rules.
 */
using System.Buffers.Binary;

namespace VelneVel.Origin.Relay;

public enum RelayFrameType : byte
{
    RequestHead = 1,
    RequestBody = 2,
    RequestEnd = 3,
    ResponseHead = 4,
    ResponseBody = 5,
    ResponseEnd = 6,
    Error = 7,
    Ping = 8,
    Pong = 9,
    Window = 10,
}

public sealed class RelayFrameException : Exception
{
    public RelayFrameException(string code) : base(code)
    {
        Code = code;
    }

    public string Code { get; }
}

public sealed record RelayFrame(RelayFrameType Type, uint StreamID, uint Seq, byte[] Payload)
{
    public const int HeaderBytes = 17;
    /// <summary>
    /// Every payload is capped at 1 MiB, head and error payloads at 64 KiB, ping and pong payloads
    /// at 125 bytes.
    /// </summary>
    public const int MaxPayloadBytes = 1024 * 1024;
    public const int MaxHeadPayloadBytes = 64 * 1024;
    public const int InitialWindowBytes = 4 * 1024 * 1024;
    public const int MaxPingPayloadBytes = 125;

    private static readonly byte[] Magic = "MNR1"u8.ToArray();

    /// <summary>
    /// The payload is the increment as 4 big-endian bytes and Seq is 0; an increment of 0 builds a
    /// frame that Encode rejects.
    /// </summary>
    public static RelayFrame Window(uint streamID, uint increment)
    {
        var payload = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(payload, increment);
        return new RelayFrame(RelayFrameType.Window, streamID, 0, payload);
    }

    /// <summary>
    /// Null for other frame types or a payload that is not exactly 4 bytes.
    /// </summary>
    public uint? WindowIncrement =>
        Type == RelayFrameType.Window && Payload.Length == 4
            ? BinaryPrimitives.ReadUInt32BigEndian(Payload)
            : null;

    public void Validate()
    {
        var length = Payload.Length;
        if (length > MaxPayloadBytes)
        {
            throw new RelayFrameException("payload_too_large");
        }

        // Only Error, Ping and Pong may use stream 0; every other frame must name a stream.
        if (StreamID == 0 && Type is not (RelayFrameType.Error or RelayFrameType.Ping or RelayFrameType.Pong))
        {
            throw new RelayFrameException("invalid_stream");
        }

        switch (Type)
        {
            // Heads must carry 1 byte to 64 KiB, while an error payload may be empty.
            case RelayFrameType.RequestHead or RelayFrameType.ResponseHead:
                if (length == 0 || length > MaxHeadPayloadBytes)
                {
                    throw new RelayFrameException("invalid_head");
                }

                break;
            case RelayFrameType.Error:
                if (length > MaxHeadPayloadBytes)
                {
                    throw new RelayFrameException("invalid_err");
                }

                break;
            // Body frames must carry at least one byte; end frames must carry none.
            case RelayFrameType.RequestBody or RelayFrameType.ResponseBody:
                if (length == 0)
                {
                    throw new RelayFrameException("empty_body");
                }

                break;
            case RelayFrameType.RequestEnd or RelayFrameType.ResponseEnd:
                if (length != 0)
                {
                    throw new RelayFrameException("invalid_end");
                }

                break;
            case RelayFrameType.Ping or RelayFrameType.Pong:
                if (length > MaxPingPayloadBytes)
                {
                    throw new RelayFrameException("invalid_ping");
                }

                break;
            case RelayFrameType.Window:
                // Rejects a payload of any other size and a zero increment; a null increment also
                // fails the not-greater-than-zero test.
                if (length != 4 || WindowIncrement is not > 0u)
                {
                    throw new RelayFrameException("invalid_window");
                }

                break;
        }
    }

    public byte[] Encode()
    {
        Validate();
        // Bytes 0 to 3 hold the magic, 4 the type, 5 to 8 the stream ID, 9 to 12 Seq, 13 to 16 the
        // payload length; a 5-byte body encodes to 22 bytes.
        var bytes = new byte[HeaderBytes + Payload.Length];
        Magic.CopyTo(bytes, 0);
        bytes[4] = (byte)Type;
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(5), StreamID);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(9), Seq);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(13), (uint)Payload.Length);
        Payload.CopyTo(bytes, HeaderBytes);
        return bytes;
    }

    public static RelayFrame Decode(ReadOnlySpan<byte> message)
    {
        if (message.Length < HeaderBytes)
        {
            throw new RelayFrameException("truncated");
        }

        if (!message[..4].SequenceEqual(Magic))
        {
            throw new RelayFrameException("bad_magic");
        }

        var type = message[4];
        // Type bytes outside 1 to 10, including 0, are rejected before the length is checked.
        if (!Enum.IsDefined((RelayFrameType)type))
        {
            throw new RelayFrameException("unknown_type");
        }

        // The declared length must equal the bytes after the header, so one message holds one
        // whole frame: 20 bytes with a length field of 3 passes, 21 bytes does not.
        if (BinaryPrimitives.ReadUInt32BigEndian(message[13..]) != (uint)(message.Length - HeaderBytes))
        {
            throw new RelayFrameException("length_mismatch");
        }

        var frame = new RelayFrame(
            (RelayFrameType)type,
            BinaryPrimitives.ReadUInt32BigEndian(message[5..]),
            BinaryPrimitives.ReadUInt32BigEndian(message[9..]),
            message[HeaderBytes..].ToArray());
        frame.Validate();
        return frame;
    }
}
