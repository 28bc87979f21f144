/*
 * Calls TunnelServicePipeServer.HandleAsync directly with one request line, a caller SID and an
 * administrator flag, and decodes the JSON reply. The server is built with a real
 * MachineProfileCatalog and a PersistentConnectionStore in a temporary directory, plus a few
 * in-memory signals. Every other component is passed as null, so these requests must be answered
 * before any of them is used. Each test gets its own directory, which Dispose deletes with its
 * contents.
 */
using System.Text.Json;
using Drive.Vpn.Windows.Contracts;
using Drive.Vpn.Windows.Service;
using Microsoft.Extensions.Logging.Abstractions;

namespace Drive.Vpn.Windows.Tests;

/// <summary>
/// The service pipe's request handling: one JSON line in, one JSON line out, for a caller's SID and
/// administrator flag. Components that need Windows are not reached by these requests.
/// </summary>
public sealed class PipeServerTests : IDisposable
{
    private const string User = "S-1-5-21-1000";
    private const string OtherUser = "S-1-5-21-1001";
    private static readonly Guid Organization = Guid.Parse("6a0c8a3e-51b7-4b50-9c35-8a3f1f0d2a11");
    private static readonly Guid Profile = Guid.Parse("0f4d7a55-2a39-4a0e-8c55-3b5a3a7e1b22");
    /// <summary>
    /// A fresh temporary subdirectory per test instance holds the store's and the catalog's files.
    /// </summary>
    private readonly string directory = Directory.CreateTempSubdirectory("drivevpn-pipe-").FullName;

    public void Dispose() => Directory.Delete(directory, recursive: true);

    /// <summary>
    /// Only the catalog, the store, the fabric status, the wake signal, the selection verifier and
    /// a null logger are real. Every other argument is null.
    /// </summary>
    private TunnelServicePipeServer Server(MachineProfileCatalog catalog, PersistentConnectionStore store) =>
        new(null!, null!, null!, catalog, store, new MachineFabricStatus(), null!, null!, null!, null!,
            new MachineControlWakeSignal(), new MachineControlSelectionVerifier(), null!, NullLogger<TunnelServicePipeServer>.Instance);

    /// <summary>
    /// By default the caller is User without administrator rights, with an empty catalog and a
    /// store in the test directory.
    /// </summary>
    private async Task<TunnelServiceResponse> SendAsync(string line, string? sid = User, bool administrator = false,
        MachineProfileCatalog? catalog = null, PersistentConnectionStore? store = null)
    {
        var reply = await Server(catalog ?? new MachineProfileCatalog(), store ?? new PersistentConnectionStore(directory))
            .HandleAsync(line, sid, administrator, CancellationToken.None);
        return JsonSerializer.Deserialize<TunnelServiceResponse>(reply)!;
    }

    private static string Line(TunnelServiceRequest request) => JsonSerializer.Serialize(request);

    /// <summary>
    /// Invalid JSON, a JSON null and a command the pipe does not serve all get a failed response
    /// with plain text, not an exception.
    /// </summary>
    [Theory]
    [InlineData("not json", "not a valid tunnel service request")]
    [InlineData("null", "not a valid tunnel service request")]
    [InlineData("{\"Command\":21}", "does not serve the GetClientInformation command")]
    public async Task MalformedOrUnservedRequestsGetAPlainFailure(string line, string message)
    {
        var response = await SendAsync(line);

        Assert.False(response.Succeeded);
        Assert.Contains(message, response.Message);
    }

    [Fact]
    public async Task CallerChecksRefuseBeforeAnyComponentIsReached()
    {
        // A missing SID is refused first. DisableConcurrentConnections needs an elevated
        // administrator, and the default caller is not one.
        var unidentified = await SendAsync(Line(new(TunnelServiceCommand.ListOrganizationConnections)), sid: null);
        var disable = await SendAsync(Line(new(TunnelServiceCommand.DisableConcurrentConnections)));

        Assert.Equal("The calling Windows user could not be identified.", unidentified.Message);
        Assert.Equal("This request requires an elevated administrator.", disable.Message);
    }

    [Fact]
    public async Task UnelevatedAdministratorOriginConnectMeetsTheCatalogsCallerCheck()
    {
        // An Administrator-origin connect from an unelevated caller passes the caller check. It
        // reaches the empty catalog, which fails because it is not authoritative.
        var response = await SendAsync(Line(new(TunnelServiceCommand.Connect, ProfileId: Profile,
            ConnectionOrigin: TunnelConnectionOrigins.Administrator, DeploymentId: Organization)));

        Assert.False(response.Succeeded);
        Assert.Equal("The machine profile catalog is not authoritative.", response.Message);
    }

    [Theory]
    [InlineData(VpnCapacityNotice.SeatUnavailable, VpnCapacityNotice.SeatUnavailable)]
    [InlineData(null, "This VPN profile does not allow keeping the connection on.")]
    public async Task KeepConnectedRefusalPassesTheCatalogTextAndCapacityCodeThrough(string? block, string message)
    {
        var catalogPath = Path.Combine(directory, "catalog.json");
        // The catalog file holds an authoritative lease, one profile that allows any user and an
        // optional block reason. It is loaded through the path constructor for Organization.
        File.WriteAllText(catalogPath, JsonSerializer.Serialize(new
        {
            IsAuthoritative = true,
            LeaseExpiresAtUtc = DateTimeOffset.UtcNow.AddHours(1),
            Profiles = new[]
            {
                new MachineVpnProfileConfiguration(Profile, "Office", "Manual", false, "rev-1", "Issued",
                    new(["10.1.0.2/32"], [], 1420, "vpn.example.com", 51820, "key", ["10.1.0.0/16"], 25),
                    "User", Authorization: new(true, [], false, false, "any"))
            },
            PolicyBlockReason = block
        }));
        var store = new PersistentConnectionStore(directory);

        // With a block, both the message and FailureCode carry the block code. Without one, the
        // profile's own refusal text is returned. Either way nothing is written to the store.
        var response = await SendAsync(Line(new(TunnelServiceCommand.SetPersistentConnection, ProfileId: Profile,
            DeploymentId: Organization, KeepConnected: true)), catalog: new MachineProfileCatalog(catalogPath, Organization), store: store);

        Assert.False(response.Succeeded);
        Assert.Equal(message, response.Message);
        Assert.Equal(block, response.FailureCode);
        Assert.Empty(store.Read());
    }

    [Fact]
    public async Task PausingKeepConnectedPausesOnlyTheCallersChoices()
    {
        var store = new PersistentConnectionStore(directory);
        // Two users keep the same organization's profile on. Pausing as User must leave
        // OtherUser's entry unpaused.
        store.Set(User, Organization, Profile, true);
        store.Set(OtherUser, Organization, Profile, true);

        var response = await SendAsync(Line(new(TunnelServiceCommand.PausePersistentConnections)), store: store);

        Assert.True(response.Succeeded);
        Assert.True(store.Find(User, Organization)!.Paused);
        Assert.False(store.Find(OtherUser, Organization)!.Paused);
    }
}
