// Stand-in for the real relay service: its own codec of the relay's binary frames
// ("MNR1", type, stream, seq, length, payload; integers big-endian).
using System.Buffers.Binary;

namespace VelneVel.Stubs.Relay;

public enum StubFrameType : byte
{
    RequestHead = 1, RequestBody = 2, RequestEnd = 3,
    ResponseHead = 4, ResponseBody = 5, ResponseEnd = 6,
    Error = 7, Ping = 8, Pong = 9, Window = 10,
}

public sealed record StubFrame(StubFrameType Type, uint StreamID, uint Seq, byte[] Payload)
{
    public const int HeaderBytes = 17;
    public const int MaxPayloadBytes = 1024 * 1024;
    private static readonly byte[] Magic = "MNR1"u8.ToArray();

    public static StubFrame Window(uint streamID, uint increment)
    {
        var payload = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(payload, increment);
        return new StubFrame(StubFrameType.Window, streamID, 0, payload);
    }

    public uint WindowIncrement => BinaryPrimitives.ReadUInt32BigEndian(Payload);

    public byte[] Encode()
    {
        var bytes = new byte[HeaderBytes + Payload.Length];
        Magic.CopyTo(bytes, 0);
        bytes[4] = (byte)Type;
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(5), StreamID);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(9), Seq);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(13), (uint)Payload.Length);
        Payload.CopyTo(bytes, HeaderBytes);
        return bytes;
    }

    /// <summary>The frame in one WebSocket message, or null when it is malformed.</summary>
    public static StubFrame? Decode(ReadOnlySpan<byte> message)
    {
        if (message.Length < HeaderBytes || !message[..4].SequenceEqual(Magic)) return null;
        var type = (StubFrameType)message[4];
        if (!Enum.IsDefined(type)) return null;
        var length = BinaryPrimitives.ReadUInt32BigEndian(message[13..]);
        if (length != message.Length - HeaderBytes || length > MaxPayloadBytes) return null;
        var frame = new StubFrame(type, BinaryPrimitives.ReadUInt32BigEndian(message[5..]),
            BinaryPrimitives.ReadUInt32BigEndian(message[9..]), message[HeaderBytes..].ToArray());
        if (type == StubFrameType.Window && (length != 4 || frame.WindowIncrement == 0)) return null;
        return frame;
    }
}
