/*
 * Serializes a SealedMessage as a JSON object with a nested context object and Base64 byte fields,
 * and parses it back. Decode reads every required field through JsonRead helpers, then checks that
 * the algorithm, ephemeral key, salt and box are non-empty. Every shape, format, overflow or
 * transport error raised while decoding is replaced by one malformed-envelope
 * DirectTransportException.
 */
using System.Text.Json;
using VelneVel.Protocol.Json;

namespace VelneVel.Protocol.Crypto;

public static class JsonEnvelope
{
	public static byte[] Encode(SealedMessage m)
	{
		var context = new JObject()
			.Add("method", m.Context.Method)
			.Add("path", m.Context.Path)
			.Add("contentType", m.Context.ContentType)
			.Add("sequenceNumber", new JUInt(m.Context.SequenceNumber));
		var node = new JObject()
			.Add("algorithm", m.Algorithm)
			.Add("sessionID", m.SessionID)
			.Add("senderDeviceID", m.SenderDeviceID)
			.Add("recipientDeviceID", m.RecipientDeviceID)
			.Add("context", context)
			.Add("senderEphemeralPublicKey", Enc.Base64(m.SenderEphemeralPublicKey))
			.Add("salt", Enc.Base64(m.Salt))
			.Add("combinedSealedBox", Enc.Base64(m.CombinedSealedBox))
			.AddIf("envelopeVersion", m.EnvelopeVersion is { } v ? new JInt(v) : null)
			.AddIf("macSignature", m.MacSignature != null ? Enc.Base64(m.MacSignature) : null)
			.AddIf("macIdentityKeyID", m.MacIdentityKeyID);
		return JsonWriter.Write(node, JsonWriteOptions.Plain);
	}

	public static SealedMessage Decode(ReadOnlySpan<byte> data)
	{
		try
		{
			var root = JsonRead.Object(JsonRead.Parse(data));
			var context = JsonRead.Object(JsonRead.Required(root, "context"));
			var m = new SealedMessage
			{
				Algorithm = JsonRead.Str(root, "algorithm"),
				SessionID = NonEmpty(JsonRead.Str(root, "sessionID")),
				SenderDeviceID = NonEmpty(JsonRead.Str(root, "senderDeviceID")),
				RecipientDeviceID = NonEmpty(JsonRead.Str(root, "recipientDeviceID")),
				Context = new MessageContext(
					JsonRead.Str(context, "method"),
					JsonRead.Str(context, "path"),
					JsonRead.Str(context, "contentType"),
					JsonRead.UInt(context, "sequenceNumber")
				),
				SenderEphemeralPublicKey = JsonRead.Data(root, "senderEphemeralPublicKey"),
				Salt = JsonRead.Data(root, "salt"),
				CombinedSealedBox = JsonRead.Data(root, "combinedSealedBox"),
				EnvelopeVersion = JsonRead.OptInt(root, "envelopeVersion") is { } ev
					? checked((int)ev)
					: null,
				MacSignature = JsonRead.OptData(root, "macSignature"),
				MacIdentityKeyID = JsonRead.OptStr(root, "macIdentityKeyID"),
			};
			if (
				m.Algorithm.Length == 0
				|| m.SenderEphemeralPublicKey.Length == 0
				|| m.Salt.Length == 0
				|| m.CombinedSealedBox.Length == 0
			)
				throw new DirectTransportException("malformed envelope");
			return m;
		}
		catch (Exception ex)
			when (ex is JsonShapeException or DirectTransportException or OverflowException
				or FormatException)
		{
			throw new DirectTransportException("malformed envelope");
		}
	}

	private static string NonEmpty(string s)
	{
		if (s.Length == 0)
			throw new DirectTransportException("empty identifier");
		return s;
	}
}
