/*
 * Drives a PairingCoordinator directly, using an injected clock and a fresh temporary state
 * directory, to check how it refuses pairing attempts. Each test issues an invitation through
 * Issue and builds a signed pair request from the decoded QR text. It passes the request body to
 * Handle, then asserts the HTTP status, the error string in the JSON body, and what DeviceRegistry
 * and PairedDevice record afterwards. Moving _now forward is how expiry is tested without waiting.
 * Dispose removes everything the identity and registry wrote.
 */
using VelneVel.Origin;
using VelneVel.Protocol.Crypto;
using VelneVel.Protocol.Json;
using VelneVel.Protocol.Pairing;

namespace VelneVel.Tests.Origin;

/// <summary>Pairing error paths that need the coordinator itself: a clock,
/// repeated attempts, the device ledger.</summary>
public sealed class PairingCoordinatorTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own uniquely named directory under the system temp path, so
    /// state files from one test never reach another.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("velnevel-pairing-").FullName;
    private readonly StateDirectory _state;
    private readonly OriginIdentity _identity;
    private readonly DeviceRegistry _registry;
    private readonly PairingCoordinator _pairing;
    /// <summary>
    /// The coordinator reads time only through the clock lambda over this field, so assigning it
    /// later shifts the coordinator's notion of now.
    /// </summary>
    private DateTimeOffset _now = DateTimeOffset.UtcNow;

    public PairingCoordinatorTests()
    {
        _state = new StateDirectory(_dir);
        _identity = OriginIdentity.LoadOrCreate(_state, SecretProtector.Current, "Test PC");
        _registry = new DeviceRegistry(_state);
        // The clock is a closure over _now rather than a captured value, so a later write to _now
        // is seen by every subsequent Handle call.
        _pairing = new PairingCoordinator(_identity, _registry, clock: () => _now);
    }

    /// <summary>
    /// Deletes the whole state tree, including the identity and ledger files created in the
    /// constructor.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Issues an invitation that advertises one LAN endpoint and returns the invite ID for later
    /// PairedDevice lookups. It decodes the QR text as a phone would, so tests work from the
    /// scanned form rather than the issuer's object.
    /// </summary>
    private PairingInvitation Issue(out string inviteID)
    {
        var issued = _pairing.Issue([new PairingEndpoint(EndpointKind.Lan, "https://127.0.0.1:18784")]);
        inviteID = issued.InviteID;
        return PairingInvitation.Decode(issued.QrText);
    }

    /// <summary>
    /// Each call makes a new private key, so two requests never share a device key even when built
    /// from the same invitation.
    /// </summary>
    private static PairRequest Request(PairingInvitation invitation, string deviceID = "phone-1") =>
        PairRequest.Make(invitation, deviceID, "Phone", "iPhone", P256.NewPrivateKey());

    /// <summary>
    /// Reads the error field of a refused result, whose body must be a JSON object.
    /// </summary>
    private static string Error(PairingResult result) =>
        JsonRead.Str(JsonRead.Object(JsonRead.Parse(result.Body)), "error");

    [Theory]
    [InlineData("code", 401, PairError.CodeInvalid)]
    [InlineData("signature", 401, PairError.SignatureInvalid)]
    [InlineData("mac", 400, PairError.MacMismatch)]
    [InlineData("tls", 403, PairError.RequiresTls)]
    [InlineData("json", 400, PairError.MalformedRequest)]
    public void RefusedRequestsPairNothing(string fault, int status, string error)
    {
        // Each fault targets one check: a freshly generated code fails the proof, and a different
        // MacDeviceID fails the origin-ID check. Plain HTTP hits the TLS rule, and a body with
        // only a type field is malformed.
        var invitation = Issue(out var inviteID);
        var request = Request(fault switch
        {
            "code" => invitation with { PairingCode = PairingCode.Generate() },
            "mac" => invitation with { MacDeviceID = "pc-other" },
            _ => invitation,
        });
        // The display name changes after Make has signed, so the body carries a signature over the
        // old name.
        if (fault == "signature") request = request with { DisplayName = "Tampered" };
        // The json case discards the built request and sends a body that has nothing but a type
        // field.
        var body = fault == "json" ? "{\"type\":1}"u8.ToArray() : request.Body();

        // isHttps is false only for the tls case, so every other fault is judged over HTTPS.
        var result = _pairing.Handle(body, isHttps: fault != "tls", "127.0.0.1");

        Assert.Equal((status, error), (result.Status, Error(result)));
        // A refusal must leave both the device ledger and the invitation's pairing record
        // untouched.
        Assert.Null(_registry.Active("phone-1"));
        Assert.Null(_pairing.PairedDevice(inviteID));
    }

    [Fact]
    public void ExpiredInvitationIsRefused()
    {
        var invitation = Issue(out _);
        // Advancing by exactly LifetimeSeconds is enough for a 410, so the boundary instant
        // already counts as expired.
        _now = _now.AddSeconds(PairingInvitation.LifetimeSeconds);

        var result = _pairing.Handle(Request(invitation).Body(), true, "127.0.0.1");

        Assert.Equal((410, PairError.CodeExpired), (result.Status, Error(result)));
        Assert.Null(_registry.Active("phone-1"));
    }

    [Fact]
    public void InvitationPairsOneDeviceOnly()
    {
        var invitation = Issue(out var inviteID);
        Assert.Equal(200, _pairing.Handle(Request(invitation).Body(), true, "127.0.0.1").Status);

        // The second device reuses an invitation that phone-1 has already consumed. It gets a 409,
        // and the invitation stays bound to phone-1.
        var second = _pairing.Handle(Request(invitation, "phone-2").Body(), true, "127.0.0.1");

        Assert.Equal((409, PairError.CodeUsed), (second.Status, Error(second)));
        Assert.Equal("phone-1", _pairing.PairedDevice(inviteID));
        Assert.Null(_registry.Active("phone-2"));
    }

    [Fact]
    public void FailedAttemptsAreBoundedUntilANewInvitation()
    {
        var invitation = Issue(out _);
        // Built once with a wrong code and resent, so each loop pass is a failed proof against the
        // same invitation.
        var wrong = Request(invitation with { PairingCode = PairingCode.Generate() }).Body();
        for (int i = 0; i < PairingCoordinator.MaxFailedAttempts; i++)
            Assert.Equal(401, _pairing.Handle(wrong, true, "127.0.0.1").Status);

        // After MaxFailedAttempts failures, even a request carrying the correct code is refused
        // with 429.
        var locked = _pairing.Handle(Request(invitation).Body(), true, "127.0.0.1");
        Assert.Equal((429, PairError.AttemptsExceeded), (locked.Status, Error(locked)));

        // A newly issued invitation pairs with 200, so issuing again lifts the lockout.
        Assert.Equal(200, _pairing.Handle(Request(Issue(out _)).Body(), true, "127.0.0.1").Status);
    }

    [Fact]
    public void RevokedDeviceIsNoLongerActiveButStaysInTheLedger()
    {
        var request = Request(Issue(out _));
        Assert.Equal(200, _pairing.Handle(request.Body(), true, "127.0.0.1").Status);
        var paired = _registry.Active("phone-1");
        Assert.NotNull(paired);
        // The ledger keeps the phone's agreement public key as the key that responses are sealed
        // to.
        Assert.Equal(request.AgreementPublicKeyData, paired.ResponseKey);

        // Revoke returns true only on the first call; revoking an already revoked device returns
        // false.
        Assert.True(_registry.Revoke("phone-1", 1234));
        Assert.False(_registry.Revoke("phone-1", 1235));

        // A second registry over the same state directory shows the revocation was persisted: the
        // device is inactive, yet it is still listed with its revocation time.
        var reloaded = new DeviceRegistry(_state);
        Assert.Null(reloaded.Active("phone-1"));
        Assert.Equal(1234, Assert.Single(reloaded.All()).RevokedAt);
    }
}
