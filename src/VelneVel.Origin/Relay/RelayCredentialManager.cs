/*
 * Keeps this origin's relay credentials in the state directory and obtains new ones from the relay
 * Worker through RelayWorkerClient. EnsureEnrollmentAsync gets a tunnel ID and an enrollment
 * token. MaintainBridgeTokenAsync then trades that token for a bridge token and later renews the
 * bridge token with itself. PhoneCredentialsAsync mints phone-scope tokens with the bridge token
 * and caches the latest in memory. Tokens are stored through the secret protector behind a version
 * prefix, while the tunnel ID and relay URL are plain lines; a semaphore serializes the three
 * operations and a lock guards the in-memory fields.
 */
using System.IO;
using System.Text.RegularExpressions;
using VelneVel.Protocol;

namespace VelneVel.Origin.Relay;

public sealed class RelayCredentialManager : IDisposable
{
    public const string TunnelIDFile = "relay-tunnel-id";
    public const string EnrollTokenFile = "relay-enroll-token";
    public const string BridgeTokenFile = "relay-bridge-token";
    public const string RelayUrlFile = "relay-url";
    /// <summary>
    /// Bridge token lifetime requested from the Worker: 604800 s is 7 days.
    /// </summary>
    public const int RelayTokenTtlSeconds = 604800;
    /// <summary>
    /// Marks a stored secret as Base64 protector output; a first line without it is read as a
    /// legacy plaintext token.
    /// </summary>
    public const string ProtectedPrefix = "protected-v1:";
    /// <summary>
    /// An enrollment answer is rejected unless the tunnel ID is 16 to 64 letters, digits,
    /// underscores or hyphens.
    /// </summary>
    private static readonly Regex TunnelIDPattern = new("^[A-Za-z0-9_-]{16,64}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Tokens are 1 to 4096 letters, digits, dots, underscores or hyphens; checked on enrollment
    /// answers and on unprefixed legacy files.
    /// </summary>
    private static readonly Regex TokenPattern = new("^[A-Za-z0-9._-]{1,4096}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Backoff for failed bridge requests doubles after each failure up to one hour: waits run 30,
    /// 60, 120, 240, 480, 960, 1920 s, then 3600 s from the eighth failure on.
    /// </summary>
    public static readonly TimeSpan InitialRetryDelay = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan MaximumRetryDelay = TimeSpan.FromHours(1);

    private readonly StateDirectory _state;
    private readonly ISecretProtector _protector;
    private readonly RelayWorkerClient _client;
    private readonly string? _deviceID;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Action<string>? _log;
    /// <summary>
    /// Serializes enrollment, bridge maintenance and phone minting so their file reads, Worker
    /// calls and writes do not interleave.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1, 1);
    /// <summary>
    /// Guards the cached phone token, backoff fields and last error, which LastError and Fresh also
    /// read outside the semaphore.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Issue time is kept in Unix seconds; the cache is cleared whenever the tunnel or bridge token
    /// changes.
    /// </summary>
    private RelayMintedToken? _cachedRelayToken;
    private long _cachedRelayIssuedAt;
    private TimeSpan _retryDelay = InitialRetryDelay;
    private DateTimeOffset? _nextAttemptAt;
    private string? _lastError;

    public RelayCredentialManager(
        StateDirectory state,
        Uri relayBaseURL,
        string? originDeviceID,
        HttpMessageHandler? handler = null,
        Func<DateTimeOffset>? clock = null,
        Action<string>? log = null,
        ISecretProtector? protector = null)
    {
        _state = state;
        _protector = protector ?? SecretProtector.Current;
        _client = new RelayWorkerClient(relayBaseURL, handler);
        _deviceID = originDeviceID;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _log = log;
    }

    public Uri RelayBaseURL => _client.RelayBaseURL;
    public string? TunnelID => ReadFirstLine(TunnelIDFile);
    public string? LastError { get { lock (_lock) return _lastError; } }
    public event Action? BridgeTokenChanged;

    /// <summary>
    /// Enrolls a new tunnel only when none is stored, it was enrolled on another relay URL, or
    /// neither a bridge token nor an unexpired enrollment token exists. Returns null after a Worker
    /// or network failure or an invalid answer, setting LastError without backoff; the caller's own
    /// cancellation propagates.
    /// </summary>
    public async Task<string?> EnsureEnrollmentAsync(CancellationToken cancellationToken = default)
    {
        await _operation.WaitAsync(cancellationToken);
        try
        {
            var tunnel = ReadFirstLine(TunnelIDFile);
            var relayURL = ReadFirstLine(RelayUrlFile);
            // Keep an origin only with the relay URL it was enrolled on; changing
            // the configured Worker must not contact a Worker that does not know it.
            var sameRelay = relayURL is null || relayURL == RelayBaseURL.AbsoluteUri;
            if (tunnel is not null && sameRelay)
            {
                // An enrollment token that fails to parse or has expired leads to a new
                // enrollment.
                if (ReadSecret(BridgeTokenFile) is not null) return tunnel;
                var existing = ReadSecret(EnrollTokenFile);
                if (existing is not null)
                {
                    var claims = RelayTokenClaims.Parse(existing);
                    if (claims is not null && !claims.IsExpired(_clock())) return tunnel;
                }
            }
            (string tunnelID, string token) minted;
            // The filter catches these types only while the caller has not cancelled, so other
            // cancellations, such as an HTTP timeout, are recorded as failures.
            try
            {
                minted = await _client.EnrollAsync(_deviceID, cancellationToken);
            }
            catch (Exception e) when (e is RelayWorkerException or HttpRequestException or TaskCanceledException
                && !cancellationToken.IsCancellationRequested)
            {
                Record("relay enrollment failed: " + e.Message);
                return null;
            }
            if (!TunnelIDPattern.IsMatch(minted.tunnelID) || !TokenPattern.IsMatch(minted.token))
            {
                Record("relay enrollment answer is invalid");
                return null;
            }
            WriteSecret(EnrollTokenFile, minted.token);
            _state.WriteAtomic(TunnelIDFile, Enc.Utf8Bytes(minted.tunnelID + "\n"));
            _state.WriteAtomic(RelayUrlFile, Enc.Utf8Bytes(RelayBaseURL.AbsoluteUri + "\n"));
            // The old bridge token belongs to the previous tunnel; removing it makes
            // MaintainBridgeTokenAsync mint from the new enrollment token.
            File.Delete(_state.File(BridgeTokenFile));
            // A cached phone token belongs to the old tunnel and must not be handed out again.
            lock (_lock) _cachedRelayToken = null;
            _log?.Invoke("relay: enrolled a new tunnel");
            return minted.tunnelID;
        }
        finally
        {
            _operation.Release();
        }
    }

    public enum Maintenance { UpToDate, Enrolled, Renewed, WaitingForEnrollment, BackingOff, Failed }

    /// <summary>Mints the first bridge token with the enrollment token, then renews it
    /// with itself once past half its life; a failure backs off.</summary>
    public async Task<Maintenance> MaintainBridgeTokenAsync(CancellationToken cancellationToken = default)
    {
        await _operation.WaitAsync(cancellationToken);
        try
        {
            var now = _clock();
            // While a backoff is pending, the call returns without touching disk or network.
            lock (_lock)
                if (_nextAttemptAt is { } next && now < next) return Maintenance.BackingOff;
            var tunnel = ReadFirstLine(TunnelIDFile);
            if (tunnel is null) return Maintenance.WaitingForEnrollment;
            var bridge = ReadSecret(BridgeTokenFile);
            // A bridge token whose claims do not parse is not current, yet it is still sent as the
            // renewal credential.
            if (bridge is not null && RelayTokenClaims.Parse(bridge) is { } claims && !claims.NeedsRefresh(now))
                return Maintenance.UpToDate;
            // Renewals authenticate with the bridge token itself; only the first mint uses the
            // enrollment token.
            var credential = bridge ?? ReadSecret(EnrollTokenFile);
            if (credential is null) return Maintenance.WaitingForEnrollment;
            RelayMintedToken minted;
            try
            {
                minted = await _client.MintAsync(tunnel, "bridge", RelayTokenTtlSeconds, credential, cancellationToken);
            }
            catch (Exception e) when (e is RelayWorkerException or HttpRequestException or TaskCanceledException
                && !cancellationToken.IsCancellationRequested)
            {
                // Schedules the next attempt after the current delay, then doubles the delay.
                return Failed("relay bridge token request failed: " + e.Message, now);
            }
            Store(minted);
            // After the first mint the enrollment token is removed, which keeps later calls on the
            // renewal path.
            if (bridge is null) File.Delete(_state.File(EnrollTokenFile));
            lock (_lock) _cachedRelayToken = null;
            Succeeded();
            _log?.Invoke(bridge is null ? "relay: bridge token minted" : "relay: bridge token renewed");
            // Handlers run synchronously while the semaphore is still held.
            BridgeTokenChanged?.Invoke();
            return bridge is null ? Maintenance.Enrolled : Maintenance.Renewed;
        }
        finally
        {
            _operation.Release();
        }
    }

    /// <summary>A phone-scope token minted with the bridge token, reused until half its life.</summary>
    public async Task<RelayPhoneCredentials> PhoneCredentialsAsync(CancellationToken cancellationToken = default)
    {
        // Checked without the semaphore, then again after acquiring it, so callers queued behind a
        // mint reuse its token instead of minting again.
        if (Fresh() is { } cached) return Phone(cached);
        await _operation.WaitAsync(cancellationToken);
        try
        {
            if (Fresh() is { } again) return Phone(again);
            var tunnel = ReadFirstLine(TunnelIDFile);
            var bridge = ReadSecret(BridgeTokenFile);
            // Missing enrollment throws rather than returning null, and Worker or network errors
            // from the mint propagate.
            if (tunnel is null || bridge is null) throw new InvalidOperationException("relay has no bridge token yet");
            var now = _clock();
            var minted = await _client.MintAsync(tunnel, "phone", null, bridge, cancellationToken);
            lock (_lock)
            {
                _cachedRelayToken = minted;
                // Freshness counts from the Worker's issue time, falling back to the local time
                // taken before the request.
                _cachedRelayIssuedAt = minted.IssuedAt ?? now.ToUnixTimeSeconds();
            }
            return Phone(minted);
        }
        finally
        {
            _operation.Release();
        }
    }

    public string? CurrentBridgeToken() => ReadSecret(BridgeTokenFile);
    /// <summary>
    /// Null when no bridge token is stored or its claims do not parse.
    /// </summary>
    public long? BridgeTokenExpiresAt => CurrentBridgeToken() is { } t ? RelayTokenClaims.Parse(t)?.ExpiresAt : null;

    private RelayMintedToken? Fresh()
    {
        lock (_lock)
            return _cachedRelayToken is { } token &&
                !RelayTokenClaims.NeedsRefresh(_cachedRelayIssuedAt, token.ExpiresAt, _clock()) ? token : null;
    }

    private RelayPhoneCredentials Phone(RelayMintedToken t)
    => new(RelayBaseURL, t.TunnelID, t.TargetDeviceID, t.Token, t.ExpiresAt);

    private void Store(RelayMintedToken minted)
    {
        WriteSecret(BridgeTokenFile, minted.Token);
    }

    private void WriteSecret(string name, string token)
    {
        // One line: the prefix, Base64 of the protector output for the UTF-8 token, and a newline.
        var stored = Enc.Utf8Bytes(ProtectedPrefix + Enc.Base64(_protector.Protect(Enc.Utf8Bytes(token))) + "\n");
        _state.WriteAtomic(name, stored);
    }

    /// <summary>
    /// Yields null for a missing, malformed or unprotectable secret, so callers treat it as absent.
    /// </summary>
    private string? ReadSecret(string name)
    {
        var stored = ReadFirstLine(name);
        if (stored is null) return null;
        if (!stored.StartsWith(ProtectedPrefix, StringComparison.Ordinal))
        {
            // A legacy plaintext token counts only if it matches TokenPattern; it is rewritten in
            // protected form, and if that write fails the plaintext is still returned.
            if (!TokenPattern.IsMatch(stored)) return null;
            try { WriteSecret(name, stored); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            return stored;
        }

        try
        {
            // Invalid Base64 after the prefix makes Enc.FromBase64 return null, giving no token.
            var protectedBytes = Enc.FromBase64(stored[ProtectedPrefix.Length..]);
            return protectedBytes is null ? null : System.Text.Encoding.UTF8.GetString(_protector.Unprotect(protectedBytes));
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException or System.ComponentModel.Win32Exception) { return null; }
    }

    private void Succeeded()
    {
        lock (_lock)
        {
            _retryDelay = InitialRetryDelay;
            _nextAttemptAt = null;
            _lastError = null;
        }
    }

    private Maintenance Failed(string message, DateTimeOffset now)
    {
        TimeSpan delay;
        lock (_lock)
        {
            delay = _retryDelay;
            _nextAttemptAt = now + delay;
            _retryDelay = TimeSpan.FromTicks(Math.Min(MaximumRetryDelay.Ticks, _retryDelay.Ticks * 2));
            _lastError = message;
        }
        _log?.Invoke($"{message}; retrying in {(int)delay.TotalSeconds} s");
        return Maintenance.Failed;
    }

    /// <summary>
    /// Sets LastError without scheduling a backoff, so a failed enrollment can be retried on the
    /// next call.
    /// </summary>
    private void Record(string message) { lock (_lock) _lastError = message; }

    /// <summary>
    /// Null for a missing, empty or whitespace-only file, or on an I/O or permission error.
    /// </summary>
    private string? ReadFirstLine(string name)
    {
        try
        {
            var line = File.ReadLines(_state.File(name)).FirstOrDefault()?.Trim();
            return string.IsNullOrEmpty(line) ? null : line;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    public void Dispose()
    {
        _client.Dispose();
        _operation.Dispose();
    }
}
