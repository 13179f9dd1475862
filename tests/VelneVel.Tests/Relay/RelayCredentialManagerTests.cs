using VelneVel.Origin;
using VelneVel.Origin.Relay;
using VelneVel.Stubs.Relay;
using static VelneVel.Origin.Relay.RelayCredentialManager;

namespace VelneVel.Tests.Relay;

public sealed class RelayCredentialManagerTests : IAsyncLifetime
{
    readonly string _temp = Directory.CreateTempSubdirectory("velnevel-relay-").FullName;
    RelayStubServer _relay = null!;

    public async Task InitializeAsync() => _relay = await RelayStubServer.StartAsync();

    public async Task DisposeAsync()
    {
        await _relay.DisposeAsync();
        Directory.Delete(_temp, recursive: true);
    }

    [Fact]
    public async Task BridgeTokenIsMintedOnceThenRenewedPastHalfItsLifeAndAFailureBacksOff()
    {
        var now = DateTimeOffset.UtcNow;
        var state = new StateDirectory(_temp);
        // The lambda reads now on every call, so reassigning now below changes what the manager
        // sees without rebuilding it.
        using var manager = new RelayCredentialManager(state, _relay.BaseUrl, "origin-1", clock: () => now);
        int changes = 0;
        // Counted events must come to two: one for the first mint and one for the renewal.
        manager.BridgeTokenChanged += () => changes++;

        // Before enrollment there is nothing to mint with, so maintenance only reports that it is
        // waiting.
        Assert.Equal(Maintenance.WaitingForEnrollment, await manager.MaintainBridgeTokenAsync());
        Assert.NotNull(await manager.EnsureEnrollmentAsync());
        Assert.Equal(Maintenance.Enrolled, await manager.MaintainBridgeTokenAsync());
        Assert.False(File.Exists(state.File(EnrollTokenFile))); // the enrollment token is spent
        var first = manager.CurrentBridgeToken()!;
        var claims = RelayTokenClaims.Parse(first)!;
        // The token's lifetime, ExpiresAt minus IssuedAt, must equal RelayTokenTtlSeconds.
        Assert.Equal(("bridge", (long)RelayTokenTtlSeconds), (claims.Scope, claims.ExpiresAt - claims.IssuedAt));

        // Kept until half its life, renewed with itself once past it.
        now = DateTimeOffset.FromUnixTimeSeconds(claims.IssuedAt + RelayTokenTtlSeconds / 2 - 1);
        // With a TTL of 3600 and issue time T, time T+1799 keeps the token, and T+1800, one second
        // later, renews it.
        Assert.Equal(Maintenance.UpToDate, await manager.MaintainBridgeTokenAsync());
        Assert.Equal(first, manager.CurrentBridgeToken());

        now += TimeSpan.FromSeconds(1);
        Assert.Equal(Maintenance.Renewed, await manager.MaintainBridgeTokenAsync());
        var renewed = manager.CurrentBridgeToken()!;
        Assert.NotEqual(first, renewed);
        Assert.Equal(2, changes);
        // The relay takes the renewed token.
        Assert.Equal("phone", RelayTokenClaims.Parse((await manager.PhoneCredentialsAsync()).RelayToken)!.Scope);

        // With the relay gone, the next renewal attempt cannot reach it.
        await _relay.DisposeAsync();
        // The renewed token was issued at half the first one's life, so adding half a TTL plus one
        // second puts it past its own half life.
        now += TimeSpan.FromSeconds(RelayTokenTtlSeconds / 2 + 1);
        Assert.Equal(Maintenance.Failed, await manager.MaintainBridgeTokenAsync());
        Assert.NotNull(manager.LastError);
        // Calling again at the same instant does not retry and reports BackingOff.
        Assert.Equal(Maintenance.BackingOff, await manager.MaintainBridgeTokenAsync());
        // Once InitialRetryDelay has passed, the manager tries again and fails again, since the
        // relay is still down.
        now += InitialRetryDelay;
        Assert.Equal(Maintenance.Failed, await manager.MaintainBridgeTokenAsync());
        // Failed renewals keep the last good token rather than clearing it.
        Assert.Equal(renewed, manager.CurrentBridgeToken());
    }

    [Fact]
    public async Task PhoneCredentialsAreReusedUntilHalfTheirLife()
    {
        var now = DateTimeOffset.UtcNow;
        using var manager = new RelayCredentialManager(new StateDirectory(_temp), _relay.BaseUrl, "origin-1", clock: () => now);
        // Asking for phone credentials before enrollment throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.PhoneCredentialsAsync());
        var tunnel = await manager.EnsureEnrollmentAsync();
        await manager.MaintainBridgeTokenAsync();

        var phone = await manager.PhoneCredentialsAsync();
        Assert.Equal((tunnel, "origin-1"), (phone.TunnelID, phone.TargetDeviceID));
        var claims = RelayTokenClaims.Parse(phone.RelayToken)!;
        // One second before half the phone token's life, the same record comes back; one second
        // later a new token is issued.
        now = DateTimeOffset.FromUnixTimeSeconds(claims.IssuedAt + (claims.ExpiresAt - claims.IssuedAt) / 2 - 1);
        Assert.Equal(phone, await manager.PhoneCredentialsAsync());
        now += TimeSpan.FromSeconds(1);
        Assert.NotEqual(phone.RelayToken, (await manager.PhoneCredentialsAsync()).RelayToken);
    }
}
