using System.Collections.Concurrent;
using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Service;

/// <summary>
/// The tunnel runtime of every registered organization, idle ones included.
/// </summary>
public sealed class OrganizationTunnelRuntimes(MachineWireGuardKeyStore keys, MachineManagementIdentityStore identities)
{
    private const string RuntimeFilePrefix = "organization-tunnel-";
    private readonly ConcurrentDictionary<Guid, OrganizationWireGuardTunnel> runtimes = new();

    /// <summary>
    /// Registers every organization that has a persisted runtime file; each runtime reads its own.
    /// </summary>
    public void LoadPersistedRuntimes()
    {
        foreach (var path in Directory.EnumerateFiles(keys.StateDirectory, RuntimeFilePrefix + "*.json"))
        {
            if (Guid.TryParseExact(Path.GetFileNameWithoutExtension(path)[RuntimeFilePrefix.Length..], "N", out var deploymentId) && deploymentId != Guid.Empty)
                GetRegistered(deploymentId);
        }
    }

    public OrganizationWireGuardTunnel GetRegistered(Guid deploymentId)
        => runtimes.GetOrAdd(deploymentId, id => new(keys, identities, id));

    public IReadOnlyList<TunnelServiceResponse> GetStatuses()
        => runtimes.OrderBy(static item => item.Key).Select(static item => item.Value.GetStatus()).ToList();

    public Task DisconnectOrganizationAsync(Guid deploymentId, CancellationToken cancellationToken)
        => GetRegistered(deploymentId).DisconnectAsync(cancellationToken);

    public async Task DisconnectAllAsync(CancellationToken cancellationToken)
    {
        foreach (var runtime in runtimes.Values)
            await runtime.DisconnectAsync(cancellationToken);
    }

    /// <summary>
    /// Tunnels go down but their runtime files stay for the next start.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        foreach (var runtime in runtimes.Values)
            await runtime.DisconnectForServiceStopAsync(cancellationToken);
    }

    public async Task ExpireLeasesAsync(CancellationToken cancellationToken)
    {
        foreach (var runtime in runtimes.Values)
            await runtime.ExpireLeaseAsync(cancellationToken);
    }
}
