/*
 * Keeps the machine's tunnels in their intended state on a loop. The first pass reconciles
 * orphaned tunnel services and restores any pre-logon tunnel. Every pass then disconnects expired
 * leases, runs recovery for each organization with an active profile, and reconnects
 * keep-connected choices that are not paused. While a client update is reconnecting, it also
 * restores the tunnels in the plan saved before the update. A failed pass is logged and retried
 * after 30 seconds, or sooner when the wake signal fires, and stopping the service disconnects the
 * tunnels once the loop has ended.
 */
using System.Text.Json;
using Drive.Vpn.Windows.Contracts;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drive.Vpn.Windows.Service;

/// <summary>
/// Reconciles the tunnels at start, then keeps them on a timer and on the wake signal: lease
/// expiry, network recovery, keep-connected choices and the reconnect after a client update. The
/// service's stop takes the tunnels down.
/// </summary>
public sealed class TunnelUpkeepService(
    WireGuardTunnelController tunnels,
    MachineWireGuardKeyStore keys,
    MachineManagementIdentityStore identities,
    MachineProfileCatalog catalog,
    PersistentConnectionStore persistence,
    ClientUpdateActivityStore activity,
    MachineClientUpdateCoordinator updates,
    WindowsSessionInventoryCollector sessions,
    MachineControlWakeSignal wake,
    ILogger<TunnelUpkeepService> logger) : BackgroundService
{
    /// <summary>
    /// Taken when the service instance is created, and passed to the plan's attempt rule with each
    /// entry.
    /// </summary>
    private readonly DateTimeOffset startedAtUtc = DateTimeOffset.UtcNow;

    /// <summary>
    /// The same file is written by SaveUpdateReconnectPlanAsync before an update and read by
    /// ReconnectAfterUpdateAsync after the restart, both in the key store's state directory.
    /// </summary>
    private static string PlanPath(string stateDirectory) => Path.Combine(stateDirectory, "client-update-reconnect.json");

    /// <summary>
    /// Records the user tunnels that the updated service restores after its restart.
    /// </summary>
    public static async Task SaveUpdateReconnectPlanAsync(WireGuardTunnelController tunnels, string stateDirectory, CancellationToken cancellationToken) =>
        await File.WriteAllTextAsync(PlanPath(stateDirectory),
            JsonSerializer.Serialize(await tunnels.CaptureUpdateReconnectPlanAsync(cancellationToken)), cancellationToken);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Set only after orphan reconciliation succeeds, so a failed reconciliation is repeated on
        // the next pass. It is set before the pre-logon restore, so a restore that throws is not
        // attempted again.
        var reconciled = false;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (!reconciled)
                {
                    await tunnels.ReconcileOrphanedTunnelServicesAsync(stoppingToken);
                    reconciled = true;
                    logger.LogInformation("{Message}", (await tunnels.RestorePreLogonAsync(stoppingToken)).Message);
                }
                await tunnels.DisconnectIfLeaseExpiredAsync(stoppingToken);
                foreach (var status in tunnels.GetAllStatuses())
                {
                    if (status.ActiveProfileId is not null && status.ActiveDeploymentId is { } id)
                    {
                        await tunnels.RecoverOrganizationAsync(id, true, stoppingToken);
                    }
                }
                await KeepPersistentConnectionsAsync(stoppingToken);
                await ReconnectAfterUpdateAsync(stoppingToken);
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogError(exception, "Tunnel upkeep failed; retrying.");
            }
            // Waits up to 30 seconds and returns early when the wake signal is set.
            await wake.WaitTunnelAsync(TimeSpan.FromSeconds(30), stoppingToken);
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The base stop cancels ExecuteAsync and waits for it first, so no further upkeep pass
        // starts while the tunnels are being taken down.
        await base.StopAsync(cancellationToken);
        await tunnels.DisconnectForServiceStopAsync(cancellationToken);
    }

    private async Task KeepPersistentConnectionsAsync(CancellationToken ct)
    {
        // Paused choices are skipped entirely. An organization that already has any active profile
        // is left alone, and the choice is marked Connected only when that profile is its own.
        foreach (var intent in persistence.Read().Where(item => !item.Paused))
        {
            if (tunnels.GetOrganizationStatus(intent.DeploymentId).ActiveProfileId is { } active)
            {
                if (active == intent.ProfileId)
                {
                    persistence.SetStatus(intent, "Connected");
                }
                continue;
            }
            // Each failure sets the choice's status text instead of throwing, so one choice cannot
            // stop the others. The connect uses the catalog's profile and lease with the
            // persistent origin.
            if (!catalog.CreateDeploymentSnapshot(intent.DeploymentId).TryAuthorizeActivation(intent.WindowsSid, intent.ProfileId,
                    out var profile, out var lease, out var error))
            {
                persistence.SetStatus(intent, error);
                continue;
            }
            if (profile.Authorization?.AllowPersistentConnection != true)
            {
                persistence.SetStatus(intent, "This VPN profile no longer allows keeping the connection on.");
                continue;
            }
            try
            {
                await tunnels.ConnectOrganizationAsync(intent.DeploymentId, profile.ProfileId, lease, profile.WireGuard,
                    profile.TunnelConfigurationRevision, false, TunnelConnectionOrigins.UserPersistent, ct, intent.WindowsSid);
                persistence.SetStatus(intent, "Reconnected");
            }
            catch (Exception exception) when (!ct.IsCancellationRequested)
            {
                persistence.SetStatus(intent, exception.Message);
            }
        }
    }

    /// <summary>
    /// While an update is reconnecting, the plan's entries are retried until each is connected or
    /// the plan expires; then the update's activity is completed.
    /// </summary>
    private async Task ReconnectAfterUpdateAsync(CancellationToken ct)
    {
        // Does nothing unless the update activity is at the Reconnecting stage.
        if (activity.Get() is not { Stage: "Reconnecting" })
        {
            return;
        }
        var path = PlanPath(keys.StateDirectory);
        var plan = File.Exists(path) ? JsonSerializer.Deserialize<ClientUpdateReconnectPlan>(await File.ReadAllTextAsync(path, ct)) : null;
        var now = DateTimeOffset.UtcNow;
        // Entries whose organization already runs that profile count as done. A missing plan file
        // leaves nothing pending.
        var pending = plan?.Connections
            .Where(item => tunnels.GetOrganizationStatus(item.DeploymentId).ActiveProfileId != item.ProfileId).ToList() ?? [];
        // While entries remain and the plan has not expired, a pass only attempts them and
        // returns, and completion waits for a later pass. For example, two pending entries before
        // expiry are both attempted, and the update completes on the first pass that finds none
        // pending or finds the plan expired.
        if (pending.Count > 0 && plan!.ExpiresAtUtc > now)
        {
            // The SIDs of signed-in sessions and the organization's last check-in go to
            // CanAttempt, which decides whether each entry is tried on this pass.
            var signedIn = sessions.Collect()?.Select(item => item.SecurityIdentifier).OfType<string>().ToList() ?? [];
            var enrollments = identities.GetEnrollments();
            foreach (var entry in pending)
            {
                var lastCheckIn = enrollments.FirstOrDefault(item => item.DeploymentId == entry.DeploymentId)?.LastCheckInAtUtc;
                if (!plan.CanAttempt(entry, now, startedAtUtc, lastCheckIn, signedIn) ||
                    !catalog.CreateDeploymentSnapshot(entry.DeploymentId).TryAuthorizeActivation(entry.WindowsSid!, entry.ProfileId,
                        out var profile, out var lease, out _))
                {
                    continue;
                }
                try
                {
                    await tunnels.ConnectOrganizationAsync(entry.DeploymentId, profile.ProfileId, lease, profile.WireGuard,
                        profile.TunnelConfigurationRevision, false, TunnelConnectionOrigins.UserAutomatic, ct, entry.WindowsSid);
                }
                catch (Exception exception) when (!ct.IsCancellationRequested)
                {
                    logger.LogWarning(exception, "A connection could not be restored after the client update.");
                }
            }
            return;
        }
        // Success means nothing was pending, so an expired plan with entries left completes as
        // partial. The plan file is deleted afterwards in both cases.
        updates.CompleteReconnect(pending.Count == 0, pending.Count == 0
            ? "The update completed and the previously active connections were restored."
            : "The update completed, but some previously active connections could not be restored.");
        File.Delete(path);
    }
}
