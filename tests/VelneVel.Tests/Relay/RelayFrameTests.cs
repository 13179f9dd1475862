/*
 * Builds frame bytes by hand and checks that Decode throws a RelayFrameException carrying the
 * expected code for each kind of malformed frame.
 */
using System.Buffers.Binary;
using VelneVel.Origin.Relay;

namespace VelneVel.Tests.Relay;

public sealed class RelayFrameTests
{
    /// <summary>A frame's bytes: magic, type, stream, seq, declared length, payload.</summary>
    static byte[] Bytes(byte type, uint stream, byte[] payload, string magic = "MNR1", int lengthDelta = 0)
    {
        // The 17-byte header holds magic at 0, type at 4, stream at 5, seq at 9 and declared
        // length at 13; seq is left zero.
        var bytes = new byte[17 + payload.Length];
        System.Text.Encoding.ASCII.GetBytes(magic).CopyTo(bytes, 0);
        bytes[4] = type;
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(5), stream);
        // Adding lengthDelta makes the declared length differ from the real payload, as the
        // length_mismatch case needs.
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(13), (uint)(payload.Length + lengthDelta));
        payload.CopyTo(bytes, 17);
        return bytes;
    }

    [Theory]
    [InlineData("truncated", 1, 1u, 0, "MNR1", 0)]
    [InlineData("bad_magic", 2, 1u, 1, "MNR2", 0)]
    [InlineData("unknown_type", 11, 1u, 1, "MNR1", 0)]
    [InlineData("length_mismatch", 2, 1u, 4, "MNR1", 1)]
    [InlineData("invalid_stream", 1, 0u, 2, "MNR1", 0)]
    [InlineData("invalid_head", 1, 1u, 0, "MNR1", 0)]
    [InlineData("empty_body", 2, 1u, 0, "MNR1", 0)]
    [InlineData("invalid_end", 3, 1u, 1, "MNR1", 0)]
    [InlineData("invalid_window", 10, 1u, 4, "MNR1", 0)] // a zero increment
    [InlineData("invalid_ping", 8, 0u, 126, "MNR1", 0)]
    [InlineData("payload_too_large", 5, 1u, 1024 * 1024 + 1, "MNR1", 0)]
    public void DecodeRefusesMalformedFrames(string code, byte type, uint stream, int payloadBytes, string magic, int lengthDelta)
    {
        var bytes = Bytes(type, stream, new byte[payloadBytes], magic, lengthDelta);
        // Cutting to 16 bytes leaves the frame one byte short of a full header.
        if (code == "truncated") bytes = bytes[..16];
        Assert.Equal(code, Assert.Throws<RelayFrameException>(() => RelayFrame.Decode(bytes)).Code);
    }
}
