/*
 * Holds the header names, header values and media types of the direct-v1 transport as constants,
 * with separate content types for the JSON and the binary envelope.
 */
namespace VelneVel.Protocol.Crypto;

public static class DirectHttp
{
	public const string EnvelopeContentType = "application/vnd.macasnas.direct-envelope+json";
	public const string BinaryEnvelopeContentType = "application/vnd.macasnas.envelope+binary";
	public const string TransportHeader = "X-MacAsNas-Transport";
	public const string TransportHeaderValue = "direct-v1";
	public const string SessionIDHeader = "X-MacAsNas-Session-ID";
	public const string SenderDeviceIDHeader = "X-MacAsNas-Sender-Device-ID";
	public const string RecipientDeviceIDHeader = "X-MacAsNas-Recipient-Device-ID";
	public const string SequenceHeader = "X-MacAsNas-Sequence";
	public const string EnvelopeVersionHeader = "X-MacAsNas-Envelope";
	/// <summary>
	/// Kept as a string because HTTP header values are text, not numbers.
	/// </summary>
	public const string EnvelopeVersion2 = "2";
	public const string EnvelopeEncodingHeader = "X-MacAsNas-Envelope-Encoding";
	/// <summary>
	/// This is the value of EnvelopeEncodingHeader that names the binary layout.
	/// </summary>
	public const string EnvelopeEncodingBinary = "binary";
	public const string KeepAliveHeader = "X-MacAsNas-Keep-Alive";
	public const string RequestContextContentType = "application/octet-stream";
	public const string JsonContentType = "application/json";
}
