using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using VelneVel.Protocol;
using VelneVel.Protocol.Json;

namespace VelneVel.Origin.Relay;

/// <summary>
/// A minted relay-token as the Worker answered (`POST /v2/tunnels/{tunnelID}/tokens`). Non-
/// standard "token" naming in the Worker's own answer stands unchanged on the phone-facing
/// credentials blob it feeds (`RelayPhoneCredentials.RelayToken`).
/// </summary>
public sealed record RelayMintedToken(string Token, string Scope, string TunnelID, string TargetDeviceID, long? IssuedAt, long ExpiresAt);

/// <summary>The relay-host blob the shell ships to the phone inside a pairing token's signed plaintext.</summary>
public sealed record RelayPhoneCredentials(Uri RelayBaseURL, string TunnelID, string TargetDeviceID, string RelayToken, long ExpiresAt)
{
    public const string Path = "/macasnas/v2/relay-credentials";

    /// <summary>
    /// The base URL loses its trailing slash, as in Url.
    /// </summary>
    public JObject ToJson() => new JObject()
        .Add("relayBaseURL", RelayBaseURL.AbsoluteUri.TrimEnd('/'))
        .Add("tunnelID", TunnelID)
        .Add("targetDeviceID", TargetDeviceID)
        .Add("protocolVersion", 2L)
        .Add("relayToken", RelayToken)
        .Add("expiresAt", ExpiresAt);
}

/// <summary>
/// Status is the Worker's HTTP status. Error is the "error" string of a JSON body; it is null when
/// there was none or the body was not JSON.
/// </summary>
public sealed class RelayWorkerException : Exception
{
    public RelayWorkerException(int status, string? error, string message) : base(message)
    {
        Status = status;
        Error = error;
    }

    /// <summary>The HTTP status the Worker answered.</summary>
    public int Status { get; }
    public string? Error { get; }
}

/// <summary>Origin's client for the Worker's origin-facing surface.</summary>
public sealed class RelayWorkerClient : IDisposable
{
    /// <summary>The bridge-registration credential's own header, kept separate from
    /// the phone's `Authorization: Bearer` device credential.</summary>
    public const string BridgeAuthorizationHeader = "X-MacAsNas-Relay-Bridge-Authorization";

    private readonly HttpClient _http;

    /// <summary>An optional handler lets callers intercept every request; without one a plain
    /// client is used.</summary>
    public RelayWorkerClient(Uri relayBaseURL, HttpMessageHandler? handler = null)
    {
        // With disposeHandler false, the caller keeps ownership of its handler. Either way, a
        // request gives up after 30 s with a TaskCanceledException.
        _http = handler is not null ? new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(30) } : new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        RelayBaseURL = relayBaseURL;
    }

    public Uri RelayBaseURL { get; }

    /// <summary>
    /// Trimming the slash first gives exactly one slash whether or not the base URL ends with one.
    /// </summary>
    private Uri Url(string relative) => new($"{RelayBaseURL.AbsoluteUri.TrimEnd('/')}/{relative}");

    /// <summary>`POST /v2/enroll`: create a tunnel and its enrollment token.</summary>
    public async Task<(string TunnelID, string EnrollToken)> EnrollAsync(string targetDeviceID, CancellationToken cancellationToken)
    {
        var body = new JObject().Add("targetDeviceID", targetDeviceID);
        using var content = new ByteArrayContent(JsonWriter.Write(body));
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var response = await _http.PostAsync(Url("v2/enroll"), content, cancellationToken);
        // The body is read before the status check so that a rejection can carry the Worker's
        // error string.
        var data = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        // Only 201 Created counts; any other status, other 2xx codes included, is a rejection.
        if (response.StatusCode != HttpStatusCode.Created)
        {
            throw Rejected((int)response.StatusCode, data, "relay enrollment");
        }
        try
        {
            var obj = JsonRead.Object(JsonRead.Parse(data));
            return (JsonRead.Str(obj, "tunnelID"), JsonRead.Str(obj, "enrollToken"));
        }
        catch (Exception ex) when (ex is JsonException or JsonShapeException)
        {
            throw new RelayWorkerException((int)response.StatusCode, null, "relay enrollment answer is invalid");
        }
    }

    /// <summary>
    /// `POST /v2/tunnels/{tunnelID}/tokens`. `credential` is the service's own bearer token
    /// when it already holds one, or the enrollment token itself as the one-time first-mint
    /// credential. Both travel on the dedicated bridge-registration header, not
    /// `Authorization: Bearer` — that header is the phone's device credential.
    /// </summary>
    public async Task<RelayMintedToken> MintAsync(string tunnelID, string scope, int? ttlSeconds, string credential, CancellationToken cancellationToken)
    {
        // ttlSeconds is left out of the body when null, not sent as null.
        var body = new JObject().Add("scope", scope).AddIf("ttlSeconds", ttlSeconds is { } n ? (long)n : null);
        using var request = new HttpRequestMessage(HttpMethod.Post, Url($"v2/tunnels/{Uri.EscapeDataString(tunnelID)}/tokens"))
        {
            Content = new ByteArrayContent(JsonWriter.Write(body)),
        };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // TryAddWithoutValidation takes the value as given; the token format is not checked here.
        request.Headers.TryAddWithoutValidation(BridgeAuthorizationHeader, $"Bearer {credential}");
        using var response = await _http.SendAsync(request, cancellationToken);
        var data = await response.Content.ReadAsByteArrayAsync(cancellationToken);
        // Only 200 OK counts.
        if (response.StatusCode != HttpStatusCode.OK)
        {
            throw Rejected((int)response.StatusCode, data, "relay token request");
        }
        try
        {
            var obj = JsonRead.Object(JsonRead.Parse(data));
            var minted = new RelayMintedToken(
                JsonRead.Str(obj, "token"), JsonRead.Str(obj, "scope"), JsonRead.Str(obj, "tunnelID"), JsonRead.Str(obj, "targetDeviceID"),
                JsonRead.OptInt(obj, "issuedAt"), JsonRead.Int(obj, "expiresAt"));
            // The answer must echo the requested scope and tunnel and carry a non-empty token.
            // Anything else is reported like malformed JSON.
            if (minted.Scope != scope || minted.TunnelID != tunnelID || minted.Token.Length == 0)
            {
                throw new JsonShapeException("unexpected token");
            }
            return minted;
        }
        catch (Exception ex) when (ex is JsonException or JsonShapeException)
        {
            throw new RelayWorkerException((int)response.StatusCode, null, "relay token response is invalid");
        }
    }

    private static RelayWorkerException Rejected(int status, byte[] body, string what)
    {
        string? error = null;
        try
        {
            error = JsonRead.OptStr(JsonRead.Object(JsonRead.Parse(body)), "error");
        }
        catch (Exception ex) when (ex is JsonException or JsonShapeException)
        {
            // Not JSON at all: leave it out.
        }
        return new RelayWorkerException(status, error, $"{what} rejected: HTTP {status}{(error is not null ? " " + error : "")}");
    }

    public void Dispose() => _http.Dispose();
}
