/*
 * Checks the contract rules in memory, with no pipe or service. ConcurrentTunnelPolicy.Validate is
 * run over sets of tunnel candidates and local networks. MachineProfileCatalog is filled through
 * Replace or ReplaceDeployment and then asked to authorize users, connects and disconnects.
 * ClientUpdateGovernanceState handles update checks and revision-guarded authority directives. The
 * remaining tests cover AutomaticTunnelHandoverPolicy.Decide and NetworkQualityAnalysis.Calculate.
 * Each test builds its state directly and asserts the returned code, refusal text or figures.
 */
using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Tests;

/// <summary>
/// The contracts' rules that the connection jobs rest on: concurrency validation, the profile
/// catalog's authorization, update governance and the network quality figures.
/// </summary>
public class ContractRulesTests
{
    /// <summary>
    /// A and B are random for each run and serve only as two distinct deployment ids.
    /// </summary>
    private static readonly Guid A = Guid.NewGuid(), B = Guid.NewGuid();
    private const string Sid = "S-1-5-21-1-2-3-1001";

    /// <summary>
    /// Builds a candidate with a fresh profile id, one route, one address and the given DNS names.
    /// Tests change single fields with `with`.
    /// </summary>
    private static ConcurrentTunnelCandidate Tunnel(Guid deployment, string route, string address, params string[] dns) =>
        new(deployment, Guid.NewGuid(), true, [route], [address], dns);

    [Fact]
    public void ConcurrencyPolicyRefusesOverlapsAndFullTunnels()
    {
        // Disjoint routes pass and return null. So do names that only share trailing text
        // ("example.com" and "myexample.com"), since they do not overlap.
        Assert.Null(ConcurrentTunnelPolicy.Validate(
            [Tunnel(A, "10.1.0.0/16", "10.1.0.2/32", "example.com"), Tunnel(B, "10.2.0.0/16", "10.2.0.2/32", "myexample.com")],
            ["192.168.1.0/24"]));
        Assert.Equal("NetworkOverlap", ConcurrentTunnelPolicy.Validate(
            [Tunnel(A, "10.1.0.0/16", "10.1.0.2/32"), Tunnel(B, "10.1.128.0/17", "10.3.0.2/32")], [])!.Code);
        // "Example.com." still overlaps "a.example.com", so DNS matching here ignores case and a
        // trailing dot.
        Assert.Equal("DnsOverlap", ConcurrentTunnelPolicy.Validate(
            [Tunnel(A, "10.1.0.0/16", "10.1.0.2/32", "a.example.com"), Tunnel(B, "10.2.0.0/16", "10.2.0.2/32", "Example.com.")], [])!.Code);
        Assert.Equal("FullTunnel", ConcurrentTunnelPolicy.Validate(
            [Tunnel(A, "0.0.0.0/1", "10.1.0.2/32") with { Routes = ["0.0.0.0/1", "128.0.0.0/1"] }, Tunnel(B, "10.2.0.0/16", "10.2.0.2/32")], [])!.Code);
        Assert.Equal("LocalNetworkOverlap", ConcurrentTunnelPolicy.Validate(
            [Tunnel(A, "192.168.0.0/16", "10.1.0.2/32"), Tunnel(B, "10.2.0.0/16", "10.2.0.2/32")], ["192.168.1.0/24"])!.Code);
        // A single candidate with AllowsConcurrency false makes the whole set "Exclusive".
        Assert.Equal("Exclusive", ConcurrentTunnelPolicy.Validate(
            [Tunnel(A, "10.1.0.0/16", "10.1.0.2/32") with { AllowsConcurrency = false }, Tunnel(B, "10.2.0.0/16", "10.2.0.2/32")], [])!.Code);
        Assert.Equal("InvalidLocalNetwork", ConcurrentTunnelPolicy.Validate([Tunnel(A, "0.0.0.0/0", "10.1.0.2/32")], ["bogus"])!.Code);
        Assert.True(ConcurrentTunnelPolicy.RoutesContainAddress(["10.1.0.0/16"], "10.1.200.4"));
        Assert.False(ConcurrentTunnelPolicy.RoutesContainAddress(["10.1.0.0/16"], "fd00::1"));
    }

    /// <summary>
    /// Every profile has revision "rev-1" and the same tunnel settings. Only the id and the
    /// authorization vary, and the authorization may be null.
    /// </summary>
    private static MachineVpnProfileConfiguration Profile(Guid id, MachineProfileAuthorization authorization) =>
        new(id, "Office", "Manual", false, "rev-1", "Issued",
            new(["10.1.0.2/32"], [], 1420, "vpn.example.com", 51820, "key", ["10.1.0.0/16"], 25),
            "User", Authorization: authorization);

    /// <summary>
    /// Loads an authoritative check-in with the given lease and optional policy block reason.
    /// </summary>
    private static MachineProfileCatalog Catalog(DateTimeOffset lease, string? block, params MachineVpnProfileConfiguration[] profiles)
    {
        var catalog = new MachineProfileCatalog();
        catalog.Replace(new MachineControlCheckInResponse(lease, profiles, ProfileCatalogAuthoritative: true, PolicyBlockReason: block));
        return catalog;
    }

    [Fact]
    public void CatalogAuthorizesOnlyListedUsersWithinALiveUnblockedLease()
    {
        var open = Guid.NewGuid();
        var locked = Guid.NewGuid();
        var live = DateTimeOffset.UtcNow.AddHours(1);
        // The open profile lists Sid in lower case, so SID matching ignores case. The locked
        // profile forbids local disconnect and switching away.
        var catalog = Catalog(live, null,
            Profile(open, new(false, [Sid.ToLowerInvariant()], false, false, "listed")),
            Profile(locked, new(true, [], false, false, "any", AllowLocalDisconnect: false, AllowLocalSwitchAway: false)));

        // On success the method returns the profile and the catalog's lease as the activation
        // lease.
        Assert.True(catalog.AuthorizeLocalActivation(Sid, open, null, out var profile, out var lease, out _));
        Assert.Equal((open, live), (profile.ProfileId, lease));
        Assert.False(catalog.AuthorizeLocalActivation("S-1-5-21-9", open, null, out _, out _, out var stranger));
        Assert.Equal("This Windows user is not authorized for the requested VPN profile.", stranger);
        // Naming locked as the active profile refuses the switch, even though the caller may use
        // open.
        Assert.False(catalog.AuthorizeLocalActivation(Sid, open, locked, out _, out _, out var switchAway));
        Assert.Equal("The active VPN profile does not allow users to switch away locally.", switchAway);
        Assert.False(catalog.AuthorizeLocalDisconnect(Sid, locked, out var disconnect));
        Assert.Equal("The active VPN profile does not allow local user disconnect.", disconnect);
        // An operation lease must still be live and must not extend past the catalog lease. Both
        // one minute ago and one minute past it are refused.
        Assert.False(catalog.AuthorizeProfileOperation(Sid, open, DateTimeOffset.UtcNow.AddMinutes(-1), out _));
        Assert.False(catalog.AuthorizeProfileOperation(Sid, open, live.AddMinutes(1), out _));
        // A connect is accepted only when its lease, configuration and revision match the
        // catalog's profile. Moving the lease past the catalog's lease alone makes it fail.
        var connect = new TunnelServiceRequest(TunnelServiceCommand.Connect, ProfileId: open, EnablementLeaseExpiresAtUtc: live,
            Configuration: profile.WireGuard, TunnelConfigurationRevision: "rev-1");
        Assert.True(catalog.AuthorizeConnect(Sid, connect, out _));
        Assert.False(catalog.AuthorizeConnect(Sid, connect with { EnablementLeaseExpiresAtUtc = live.AddMinutes(1) }, out var outside));
        Assert.Equal("The requested tunnel lease is outside the server-issued authorization lease.", outside);

        // A block reason from check-in is returned word for word as the refusal.
        Assert.False(Catalog(live, "Posture check failed.", Profile(open, new(true, [], false, false, "any")))
            .AuthorizeLocalActivation(Sid, open, null, out _, out _, out var blocked));
        Assert.Equal("Posture check failed.", blocked);
        // An expired catalog lease refuses a profile that would otherwise be authorized.
        Assert.False(Catalog(DateTimeOffset.UtcNow.AddMinutes(-1), null, Profile(open, new(true, [], false, false, "any")))
            .AuthorizeLocalActivation(Sid, open, null, out _, out _, out var expired));
        Assert.Equal("The machine profile catalog lease has expired.", expired);
    }

    [Fact]
    public void CatalogWithAProfileMissingAuthorizationAuthorizesNothing()
    {
        var id = Guid.NewGuid();
        // A profile with null authorization leaves the catalog authoritative, but it authorizes no
        // user and is not reported to clients.
        var catalog = Catalog(DateTimeOffset.UtcNow.AddHours(1), null, Profile(id, null!));

        Assert.True(catalog.IsAuthoritative);
        Assert.False(catalog.HasAuthorizedUserProfile(Sid));
        Assert.Empty(catalog.GetClientProfileInformation());
    }

    [Fact]
    public void NonAuthoritativeCheckInKeepsAnUnselectedDeploymentsAuthoritativeCatalog()
    {
        var id = Guid.NewGuid();
        var catalog = new MachineProfileCatalog();
        // An authoritative check-in for B followed by a non-authoritative empty one: the second
        // does not replace the first. Selecting B afterwards still yields an authoritative catalog
        // that authorizes Sid.
        catalog.ReplaceDeployment(B, new(DateTimeOffset.UtcNow.AddHours(1), [Profile(id, new(true, [], false, false, "any"))],
            ProfileCatalogAuthoritative: true));
        catalog.ReplaceDeployment(B, new(DateTimeOffset.UtcNow.AddHours(1), []));
        catalog.SelectDeployment(B);

        Assert.True(catalog.IsAuthoritative);
        Assert.True(catalog.HasAuthorizedUserProfile(Sid));
    }

    [Fact]
    public void UpdateGovernanceChecksPermissionDowngradeAndEveryOrganizationsCompatibility()
    {
        var now = DateTimeOffset.UtcNow;
        var state = new ClientUpdateGovernanceState();
        // A is initialized, both organizations are named, and only A's supported client range is
        // observed.
        state.Initialize(A);
        state.Reconcile([(A, "Alpha"), (B, "Beta")]);
        state.Observe(A, new("1.0.0"), now);

        // B may not update at first, and a lower target version is refused as a downgrade.
        Assert.Equal("This organization is not permitted to update this computer.", state.CheckUpdate(B, "1.0.0", "1.1.0", now));
        Assert.Equal("Client downgrades are not permitted.", state.CheckUpdate(A, "1.2.0", "1.1.0", now));
        // A may update, but Beta's compatibility has not been observed yet, so every organization
        // must be checked.
        Assert.Equal("Compatibility is unknown or stale for Beta. Check in with that organization before updating.",
            state.CheckUpdate(A, "1.0.0", "1.1.0", now));
        // Beta supports 1.0.0 to 1.0.9, so 1.1.0 is refused and 1.0.5, inside both ranges, passes
        // with null.
        state.Observe(B, new("1.0.0", "1.0.9"), now);
        Assert.Equal("Client 1.1.0 is incompatible with Beta. Upgrade that server or adjust its supported client range.",
            state.CheckUpdate(A, "1.0.0", "1.1.0", now));
        Assert.Null(state.CheckUpdate(A, "1.0.0", "1.0.5", now));

        // A directive that expects the current revision lets B update. Applying it raises Revision
        // from 1 to 2.
        var allow = new ClientAuthorityDirective(Guid.NewGuid(), "AllowUpdates", B, state.Revision, now.AddHours(1));
        state.Apply(A, allow, "1.0.0", now);
        Assert.Equal(2, state.Revision);
        Assert.Null(state.CheckUpdate(B, "1.0.0", "1.0.5", now));
        // Applying the directive again, now naming revision 2, does not raise the revision
        // further.
        state.Apply(A, allow with { ExpectedRevision = 2 }, "1.0.0", now);
        Assert.Equal(2, state.Revision);
        // Revision 5 does not match the directive's expected revision of 1, so the directive is
        // rejected and the reason is kept in LastResult.
        var stale = new ClientUpdateGovernanceState { Revision = 5 };
        stale.Apply(A, allow, "1.0.0", now);
        Assert.Equal("Handoff rejected: expired request or authority revision changed.", stale.LastResult);
    }

    [Theory]
    [InlineData(FabricDetectionState.Indeterminate, true, false, GuardedHandoverAction.KeepPreLogonAndRetry)]
    [InlineData(FabricDetectionState.OffFabric, true, false, GuardedHandoverAction.ReplaceWithUserProfile)]
    [InlineData(FabricDetectionState.OffFabric, false, false, GuardedHandoverAction.KeepPreLogonAndRetry)]
    [InlineData(FabricDetectionState.OffFabric, false, true, GuardedHandoverAction.DisconnectPreLogon)]
    [InlineData(FabricDetectionState.OnFabric, true, false, GuardedHandoverAction.DisconnectPreLogon)]
    public void PreLogonHandoverFollowsTheFabricAndTheUsersProfiles(
        FabricDetectionState fabric, bool eligible, bool manualOnly, GuardedHandoverAction expected)
    {
        // With both leading flags true the table decides the action: indeterminate keeps and
        // retries, off-fabric with an eligible profile replaces, off-fabric with no eligible
        // profile keeps unless manual-only, in which case it disconnects, and on-fabric
        // disconnects. With the first flag false the result is always None.
        Assert.Equal(expected, AutomaticTunnelHandoverPolicy.Decide(true, true, fabric, eligible, manualOnly));
        Assert.Equal(GuardedHandoverAction.None, AutomaticTunnelHandoverPolicy.Decide(false, true, fabric, eligible, manualOnly));
    }

    [Fact]
    public void NetworkQualityCountsLossAndOnlyNeighbouringSuccessesForJitter()
    {
        var at = DateTimeOffset.UtcNow;
        // Five samples: 10, 30, a timeout, 100 and -1. The -1 sample is not counted as received,
        // so 3 of 5 arrive and loss is 40%. Jitter is 20 because only 10→30 are adjacent
        // successes, while 100 follows the timeout. An empty list gives a null average.
        var statistics = NetworkQualityAnalysis.Calculate([
            new(at, 10, "Success"), new(at, 30, "Success"), new(at, null, "Timeout"), new(at, 100, "Success"), new(at, -1, "Success")]);

        Assert.Equal((5, 3, 40d), (statistics.Sent, statistics.Received, statistics.LossPercent));
        Assert.Equal((10d, 100d, 100d), (statistics.MinimumMilliseconds, statistics.MaximumMilliseconds, statistics.P95Milliseconds));
        Assert.Equal(20d, statistics.JitterMilliseconds);
        Assert.Null(NetworkQualityAnalysis.Calculate([]).AverageMilliseconds);
    }
}
