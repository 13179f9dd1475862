using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using VelneVel.Protocol;
using VelneVel.Protocol.Json;
using VelneVel.Protocol.Pairing;

namespace VelneVel.Origin;

/// <summary>An invitation shown to the user: its QR text and expiry.</summary>
public sealed record IssuedInvitation(string InviteID, string QrText, long ExpiresAtUnix);

/// <summary>The answer to a pair request: HTTP status and JSON body.</summary>
public sealed record PairingResult(int Status, byte[] Body);

/// <summary>Issues pairing invitations and answers pair requests
/// (PairRequest → PairResponse or a PairError body). One invitation is open
/// at a time; it pairs one device and allows a bounded number of failed attempts.</summary>
public sealed class PairingCoordinator
{
    /// <summary>
    /// After this many code or signature failures, the open invitation refuses every request, even
    /// one with the right code, until Issue replaces it.
    /// </summary>
    public const int MaxFailedAttempts = 5;

    readonly OriginIdentity _identity;
    readonly DeviceRegistry _registry;
    readonly Func<DateTimeOffset> _clock;
    readonly Action<string>? _log;
    readonly object _lock = new();
    /// <summary>
    /// This map outlives Issue, so the device paired by an earlier invitation can still be looked
    /// up by its invite ID.
    /// </summary>
    readonly Dictionary<string, string> _pairedByInvite = new(StringComparer.Ordinal);
    OpenInvitation? _open;

    sealed class OpenInvitation(string inviteID, byte[] codeHash, long expiresAtUnix)
    {
        public string InviteID { get; } = inviteID;
        public byte[] CodeHash { get; } = codeHash;
        public long ExpiresAtUnix { get; } = expiresAtUnix;
        public string? UsedBy { get; set; }
        public int FailedAttempts { get; set; }
    }

    public PairingCoordinator(OriginIdentity identity, DeviceRegistry registry,
                              Func<DateTimeOffset>? clock = null, Action<string>? log = null)
    {
        _identity = identity;
        _registry = registry;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _log = log;
    }

    /// <summary>Makes a new invitation for this origin; it replaces the open one.
    /// Only the code's hash is kept.</summary>
    public IssuedInvitation Issue(IReadOnlyList<PairingEndpoint> endpoints)
    {
        byte[] code = PairingCode.Generate();
        // Expiry is in whole Unix seconds. An invitation issued at 1,000 with a 600-second
        // lifetime expires at 1,600.
        long expires = _clock().ToUnixTimeSeconds() + PairingInvitation.LifetimeSeconds;
        var invitation = new PairingInvitation
        {
            MacDeviceID = _identity.DeviceID,
            MacDisplayName = _identity.DisplayName,
            Endpoints = [.. endpoints.Take(PairingInvitation.MaximumEndpoints)],
            TlsCertificateSha256 = _identity.CertificateSha256,
            MacAgreementPublicKey = _identity.AgreementPublicKey,
            MacIdentityPublicKey = _identity.IdentityPublicKey,
            PairingCode = code,
            ExpiresAtUnix = expires,
        };
        // The invite ID is random and separate from the code, so it can be shown or polled without
        // revealing the code. 12 bytes give 24 hex characters.
        var issued = new IssuedInvitation(Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12)),
            invitation.EncodedString(), expires);
        // Replacing _open resets the failure count and used state. A late request for the old
        // invitation is checked against the new code's hash.
        lock (_lock) _open = new OpenInvitation(issued.InviteID, PairingCode.Hash(code), expires);
        return issued;
    }

    /// <summary>The device an invitation paired, or null.</summary>
    public string? PairedDevice(string inviteID)
    {
        lock (_lock) return _pairedByInvite.GetValueOrDefault(inviteID);
    }

    /// <summary>Answers POST /macasnas/v2/pair.</summary>
    public PairingResult Handle(byte[]? body, bool isHttps, string? remoteAddress)
    {
        // These refusals come before the lock and do not count as failed attempts: no TLS, a bad
        // body, or a request meant for another origin.
        if (!isHttps) return Refuse(403, PairError.RequiresTls, "pairing requires TLS", remoteAddress);
        if (body is null || body.Length == 0 || body.Length > PairRequest.MaximumBodyBytes)
            return Refuse(400, PairError.MalformedRequest, "malformed pair request", remoteAddress);
        PairRequest request;
        try
        {
            request = PairRequest.FromJson(JsonRead.Object(JsonRead.Parse(body)));
            request.ValidateFields();
        }
        catch (Exception e) when (e is JsonShapeException or PairingFormatException)
        {
            return Refuse(400, PairError.MalformedRequest, "malformed pair request", remoteAddress);
        }
        if (request.PairingCodeData is not { } code)
            return Refuse(400, PairError.MalformedRequest, "malformed pairing code", remoteAddress);
        if (request.MacDeviceID != _identity.DeviceID)
            return Refuse(400, PairError.MacMismatch, "this invitation is for another computer", remoteAddress);

        lock (_lock)
        {
            long now = _clock().ToUnixTimeSeconds();
            if (_open is not { } open)
                return Refuse(404, PairError.CodeUnavailable, "no pairing invitation is open", remoteAddress);
            if (open.FailedAttempts >= MaxFailedAttempts)
                return Refuse(429, PairError.AttemptsExceeded, "too many failed attempts", remoteAddress);
            // The code is checked before expiry and use. Only a holder of the right code learns
            // that the invitation expired or was already used.
            if (!Enc.FixedTimeEquals(PairingCode.Hash(code), open.CodeHash))
                return Failed(open, 401, PairError.CodeInvalid, "pairing code is invalid", remoteAddress);
            // At exactly ExpiresAtUnix the code is already expired.
            if (now >= open.ExpiresAtUnix)
                return Refuse(410, PairError.CodeExpired, "pairing code has expired", remoteAddress);
            if (open.UsedBy is not null)
                return Refuse(409, PairError.CodeUsed, "pairing code was already used", remoteAddress);
            if (!request.HasValidProof(code) || !request.HasValidDeviceSignature())
                return Failed(open, 401, PairError.SignatureInvalid, "pair request signature is invalid", remoteAddress);

            // 16 random bytes give 32 hex characters.
            string sessionID = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            try
            {
                // The device is recorded before the invitation is marked used. A failed registry
                // write leaves the invitation open for a retry.
                _registry.Add(new DeviceRecord
                {
                    DeviceID = request.DeviceID,
                    DisplayName = request.DisplayName,
                    Platform = request.Platform,
                    PairedAt = now,
                    SessionID = sessionID,
                    SigningPublicKey = request.SigningPublicKeyData!,
                    ResponseKey = request.AgreementPublicKeyData!,
                });
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _log?.Invoke("pairing: device registry write failed: " + e.GetType().Name);
                return Refuse(500, PairError.RegistryFailed, "could not record the device", remoteAddress);
            }
            open.UsedBy = request.DeviceID;
            _pairedByInvite[open.InviteID] = request.DeviceID;
            _log?.Invoke($"pairing: paired {request.Platform} {request.DeviceID}");
            var response = PairResponse.Signed(request, _identity.DeviceID, _identity.DisplayName, sessionID, now,
                _identity.IdentityPrivateKey);
            return new PairingResult(200, response.Body());
        }
    }

    PairingResult Failed(OpenInvitation open, int status, string error, string message, string? remoteAddress)
    {
        // Only code and signature failures reach here.
        open.FailedAttempts++;
        return Refuse(status, error, message, remoteAddress);
    }

    PairingResult Refuse(int status, string error, string message, string? remoteAddress)
    {
        _log?.Invoke($"pairing refused ({error}) from {remoteAddress ?? "unknown"}");
        return new PairingResult(status, PairError.Body(error, message));
    }

    /// <summary>https URLs of this machine's non-loopback IPv4 addresses on
    /// interfaces that are up.</summary>
    public static List<PairingEndpoint> LanEndpoints(int port) =>
    [
        .. NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                        n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
            .Distinct()
            .Select(a => new PairingEndpoint(EndpointKind.Lan, $"https://{a}:{port}")),
    ];
}
