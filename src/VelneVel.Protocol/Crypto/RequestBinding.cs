/*
 * Builds the canonical description of a direct request that a response signature is tied to. It
 * covers the method, target, sequence, auth timestamp, body hash, session, both device IDs and a
 * fixed set of range and upload headers. Create normalizes the inputs, Canonical joins them with
 * newlines and Digest hashes that text for ResponseAuth.
 */
using System.Globalization;
using System.Linq;

namespace VelneVel.Protocol.Crypto;

public sealed record RequestBinding
{
    public const string Label = "MacAsNas-Direct-Request-Binding-v2";
    /// <summary>
    /// This array fixes the order of the header lines in Canonical. The names are lowercase because
    /// Create looks them up exactly as written.
    /// </summary>
    public static readonly string[] BoundHeaderNames =
    {
        "range", "if-range", "x-macasnas-base-content-hash",
        "x-macasnas-upload-offset", "x-macasnas-upload-total-bytes",
        "x-macasnas-upload-content-hash",
    };

    public required string Method { get; init; }
    public required string Target { get; init; }
    public required ulong SequenceNumber { get; init; }
    public required string AuthTimestamp { get; init; }
    public required string BodySha256Hex { get; init; }
    public required string SessionID { get; init; }
    public required string SenderDeviceID { get; init; }
    public required string RecipientDeviceID { get; init; }
    public required string[] BoundHeaders { get; init; }

    public static RequestBinding Create(
        string method, string target, ulong sequence,
        ReadOnlySpan<byte> body,
        IReadOnlyDictionary<string, string> headers,
        string sessionID, string sender, string recipient)
        => new()
        {
            Method = method.ToUpperInvariant(),
            Target = target,
            SequenceNumber = sequence,
            AuthTimestamp = headers.TryGetValue("X-MacAsNas-Auth-Timestamp".ToLowerInvariant(), out var at)
                ? at.Trim(' ', '\t') : "",
            BodySha256Hex = Enc.Sha256Hex(body),
            SessionID = sessionID,
            SenderDeviceID = sender,
            RecipientDeviceID = recipient,
            BoundHeaders = BoundHeaderNames.Select(n =>
                n + ":" + (headers.TryGetValue(n, out var v) ? v.Trim(' ', '\t') : "")).ToArray(),
        };

    public string Canonical => string.Join('\n', new[]
    {
        Label, Method, Target,
        SequenceNumber.ToString(CultureInfo.InvariantCulture), AuthTimestamp,
        BodySha256Hex, SessionID, SenderDeviceID, RecipientDeviceID,
    }.Concat(BoundHeaders));

    /// <summary>
    /// The digest is SHA-256 over the UTF-8 bytes of Canonical, and it is recomputed on each
    /// access.
    /// </summary>
    public byte[] Digest => Enc.Sha256(Enc.Utf8Bytes(Canonical));
}
