/*
 * Converts a SealedMessage to and from a compact big-endian binary layout, so Encode and Decode
 * must keep the same field order. After a magic tag, a format byte and a flags byte come seven
 * UTF-8 strings with 16-bit length prefixes, a 64-bit sequence number, the ephemeral key and the
 * salt. Next come the optional fields the flags announce, and last the sealed box behind a 64-bit
 * length. Decode reads through a private cursor whose failures all become one malformed-envelope
 * error.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace VelneVel.Protocol.Crypto;

public static class BinaryEnvelope
{
	private static readonly byte[] Magic = "MNBE"u8.ToArray();
	private const byte Format = 1;

	private const byte FlagVersion = 1;
	private const byte FlagSignature = 2;
	private const byte FlagKeyID = 4;
	/// <summary>
	/// Each flag bit marks one optional field and KnownFlags is their union. A message with a
	/// version and a key ID but no signature gets 1 | 4 = 5, while a flags byte of 8 fails Decode
	/// because 8 &amp; ~7 is 8.
	/// </summary>
	private const byte KnownFlags = 7;

	public static byte[] Encode(SealedMessage m)
	{
		var s = new MemoryStream();
		s.Write(Magic);
		s.WriteByte(Format);
		byte flags = 0;
		if (m.EnvelopeVersion != null)
			flags |= FlagVersion;
		if (m.MacSignature != null)
			flags |= FlagSignature;
		if (m.MacIdentityKeyID != null)
			flags |= FlagKeyID;
		s.WriteByte(flags);

		foreach (var text in new[]
		{
			m.Algorithm,
			m.SessionID,
			m.SenderDeviceID,
			m.RecipientDeviceID,
			m.Context.Method,
			m.Context.Path,
			m.Context.ContentType
		})
			Field(s, Enc.Utf8Bytes(text));
		U64(s, m.Context.SequenceNumber);

		Field(s, m.SenderEphemeralPublicKey);
		Field(s, m.Salt);
		if (m.EnvelopeVersion is { } ev)
		{
			Span<byte> v = stackalloc byte[4];
			// checked makes a negative version throw OverflowException instead of wrapping to a
			// large unsigned value.
			BinaryPrimitives.WriteUInt32BigEndian(v, checked((uint)ev));
			s.Write(v);
		}
		if (m.MacSignature is { } sig)
			Field(s, sig);
		if (m.MacIdentityKeyID is { } kid)
			Field(s, Enc.Utf8Bytes(kid));

		U64(s, (ulong)m.CombinedSealedBox.Length);
		s.Write(m.CombinedSealedBox);
		return s.ToArray();
	}

	private static void Field(Stream s, byte[] value)
	{
		// Two length bytes cap a field at 65535 bytes; a 3-byte value is written as 00 03 followed
		// by its bytes.
		if (value.Length > 0xFFFF)
			throw new DirectTransportException("field too long");
		Span<byte> b = stackalloc byte[2];
		BinaryPrimitives.WriteUInt16BigEndian(b, (ushort)value.Length);
		s.Write(b);
		s.Write(value);
	}

	private static void U64(Stream s, ulong v)
	{
		Span<byte> b = stackalloc byte[8];
		BinaryPrimitives.WriteUInt64BigEndian(b, v);
		s.Write(b);
	}

	public static SealedMessage Decode(ReadOnlySpan<byte> data)
	{
		var r = new Reader(data.ToArray());
		if (!r.Bytes(4).AsSpan().SequenceEqual(Magic) || r.U8() != Format)
			throw Malformed();
		var flags = r.U8();
		if ((flags & ~KnownFlags) != 0)
			throw Malformed();
		var algorithm = r.Str();
		var sessionID = r.Str();
		var senderDeviceID = r.Str();
		var recipientDeviceID = r.Str();
		var method = r.Str();
		var path = r.Str();
		var contentType = r.Str();
		var sequenceNumber = r.U64();
		var senderEph = r.Field();
		var salt = r.Field();
		int? version = (flags & FlagVersion) != 0 ? checked((int)r.U32()) : null;
		var signature = (flags & FlagSignature) != 0 ? r.Field() : null;
		var keyID = (flags & FlagKeyID) != 0 ? r.Str() : null;
		var length = r.U64();
		// Equality rejects both truncated boxes and trailing bytes. A length above long.MaxValue
		// turns negative when cast and fails here, so the int cast below cannot overflow.
		if ((long)length != r.Remaining)
			throw Malformed();
		var box = r.Bytes((int)length);

		var texts = new[] { algorithm, sessionID, senderDeviceID, recipientDeviceID, method, contentType };
		if (
			texts.Any(string.IsNullOrEmpty)
			|| !path.StartsWith('/')
			|| method != method.ToUpperInvariant()
			|| senderEph.Length == 0
			|| salt.Length == 0
			|| box.Length == 0
		)
			throw Malformed();

		return new SealedMessage
		{
			Algorithm = algorithm,
			SessionID = sessionID,
			SenderDeviceID = senderDeviceID,
			RecipientDeviceID = recipientDeviceID,
			Context = new MessageContext(method, path, contentType, sequenceNumber),
			SenderEphemeralPublicKey = senderEph,
			Salt = salt,
			CombinedSealedBox = box,
			EnvelopeVersion = version,
			MacSignature = signature,
			MacIdentityKeyID = keyID,
		};
	}

	private static DirectTransportException Malformed()
	{
		return new DirectTransportException("malformed envelope");
	}

	private sealed class Reader(byte[] data)
	{
		private int _pos;
		public int Remaining => data.Length - _pos;

		public byte[] Bytes(int count)
		{
			// Every read goes through this check, so a short buffer or an oversized length prefix
			// gives the malformed error rather than an index exception.
			if (count < 0 || count > Remaining)
				throw Malformed();
			var result = data.AsSpan(_pos, count).ToArray();
			_pos += count;
			return result;
		}

		public byte U8()
		{
			return Bytes(1)[0];
		}

		public ushort U16()
		{
			return BinaryPrimitives.ReadUInt16BigEndian(Bytes(2));
		}

		public uint U32()
		{
			return BinaryPrimitives.ReadUInt32BigEndian(Bytes(4));
		}

		public ulong U64()
		{
			return BinaryPrimitives.ReadUInt64BigEndian(Bytes(8));
		}

		public byte[] Field()
		{
			return Bytes(U16());
		}

		public string Str()
		{
			try
			{
				return Enc.Utf8String(Field());
			}
			catch (ArgumentException)
			{
				throw Malformed();
			}
		}
	}
}
