/*
 * Runs two check-in loops, one for the selected enrollment and one for the others, over a SignalR
 * hub connection kept per enrollment, and applies each reply to the profile catalog, WireGuard
 * keys, tunnel lease, fabric status and stored health. Every check-in, and the pruning of
 * connections whose enrollment is gone, runs under one shared semaphore, so at most one of them
 * touches the shared stores at a time. Server pushes on a connection run apart from that lock:
 * tunnel commands go through MachineControlAuthorityGate, and client update commands go to
 * MachineClientUpdateCoordinator. The coordinator serializes update work with its own semaphore,
 * checks the target version and SHA-256 hash, downloads and stages the installer, and launches it
 * only after reporting the verdict.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Service;

/// <summary>
/// Keeps every configured enrollment connected to its control plane and checks in: the selected
/// enrollment on each wake and at least every minute, the others when their organization asks for
/// a refresh and at least every five minutes. Check-ins run one at a time.
/// </summary>
public sealed class MachineControlWorker : BackgroundService
{
    /// <summary>
    /// Upper bound on the wait between rounds of the active loop; a wake signal can end the wait
    /// sooner.
    /// </summary>
    private static readonly TimeSpan ActiveInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Minimum spacing between check-ins of one passive enrollment, unless its organization asks
    /// for a refresh. It also bounds the passive loop's wait.
    /// </summary>
    private static readonly TimeSpan PassiveInterval = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Limit for starting a hub connection and for a single CheckIn invocation. Each use links it
    /// to the stopping token, so shutdown still cancels at once.
    /// </summary>
    private static readonly TimeSpan HubTimeout = TimeSpan.FromSeconds(30);
    private readonly MachineManagementIdentityStore identityStore;
    private readonly MachineWireGuardKeyStore keyStore;
    private readonly MachineProfileCatalog catalogs;
    private readonly WireGuardTunnelController tunnels;
    private readonly MachineClientUpdateCoordinator updates;
    private readonly MachinePostureCollector posture;
    private readonly MachineSystemInventoryCollector inventory;
    private readonly WindowsSessionInventoryCollector sessions;
    private readonly MachineControlSelectionVerifier selectionVerifier;
    private readonly MachineControlWakeSignal wake;
    private readonly MachineControlAuthorityGate authorityGate;
    private readonly MachineFabricStatus fabric;
    private readonly DeploymentIdentityContinuityVerifier identityVerifier;
    private readonly ILogger<MachineControlWorker> logger;
    /// <summary>
    /// Shared by both loops and CloseRemovedAsync. Only one check-in or prune runs at a time,
    /// whichever loop it comes from.
    /// </summary>
    private readonly SemaphoreSlim checkInLock = new(1, 1);
    /// <summary>
    /// One hub connection per enrollment id. It is created on first check-in and kept across
    /// rounds, and it is disposed when the enrollment disappears or the service stops.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, HubConnection> connections = new();
    /// <summary>
    /// Posture checks the server sent in the last reply for each enrollment. They shape the
    /// evidence collected on the next check-in, and a missing entry means no checks.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, IReadOnlyList<MachinePostureCheckDefinition>> postureChecks = new();
    /// <summary>
    /// Earliest time each passive enrollment may check in again without a refresh request.
    /// Enrollments that are not yet in it get default(DateTimeOffset), which is never later than
    /// now, so they check in on their first round.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> passiveDue = new();

    public MachineControlWorker(MachineManagementIdentityStore identityStore, MachineWireGuardKeyStore keyStore,
        MachineProfileCatalog catalogs, WireGuardTunnelController tunnels, MachineClientUpdateCoordinator updates,
        MachinePostureCollector posture, MachineSystemInventoryCollector inventory,
        WindowsSessionInventoryCollector sessions, MachineControlSelectionVerifier selectionVerifier,
        MachineControlWakeSignal wake, MachineControlAuthorityGate authorityGate, MachineFabricStatus fabric,
        DeploymentIdentityContinuityVerifier identityVerifier, ILogger<MachineControlWorker> logger)
    {
        this.identityStore = identityStore;
        this.keyStore = keyStore;
        this.catalogs = catalogs;
        this.tunnels = tunnels;
        this.updates = updates;
        this.posture = posture;
        this.inventory = inventory;
        this.sessions = sessions;
        this.selectionVerifier = selectionVerifier;
        this.wake = wake;
        this.authorityGate = authorityGate;
        this.fabric = fabric;
        this.identityVerifier = identityVerifier;
        this.logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Both loops run for the whole service lifetime and end only by exception.
            // Cancellation on stop is swallowed by the filter below.
            await Task.WhenAll(RunAsync(true, stoppingToken), RunAsync(false, stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs on every exit, including a faulted loop. Every cached hub connection is closed,
            // along with the handlers attached to it.
            foreach (var connection in connections.Values) await connection.DisposeAsync();
        }
    }

    private async Task RunAsync(bool active, CancellationToken stoppingToken)
    {
        while (true)
        {
            // Enrollments are read again each round, so newly added, removed or reselected
            // enrollments take effect without a restart.
            var enrollments = await identityStore.GetEnrollmentContextsAsync(stoppingToken);
            foreach (var enrollment in enrollments.Where(item => item.IsActive == active))
            {
                // The refresh is consumed whether or not it decides this round, so it never
                // lingers into a later one.
                var refresh = enrollment.DeploymentId is { } deploymentId && wake.ConsumeOrganizationRefresh(deploymentId);
                // A passive enrollment is skipped while its due time is still ahead and no refresh
                // was requested. For example, due at 12:03 and now 12:01 means skip; at 12:05 it
                // checks in and becomes due at 12:10.
                if (!active && !refresh && passiveDue.GetValueOrDefault(enrollment.EnrollmentId) > DateTimeOffset.UtcNow) continue;
                // The due time is set before the attempt, so a failed passive check-in also waits
                // a full interval. It is written for active enrollments too, but only the passive
                // branch reads it.
                passiveDue[enrollment.EnrollmentId] = DateTimeOffset.UtcNow + PassiveInterval;
                // Waiting here can be cancelled by shutdown. The lock is released in finally only
                // after it was acquired.
                await checkInLock.WaitAsync(stoppingToken);
                try
                {
                    await CheckInAsync(enrollment, stoppingToken);
                }
                catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
                {
                    // A failure is logged and the loop moves to the next enrollment. CheckInAsync
                    // has already recorded the error in health before rethrowing.
                    logger.LogWarning(exception, "Machine check-in for enrollment {EnrollmentId} failed.", enrollment.EnrollmentId);
                }
                finally
                {
                    checkInLock.Release();
                }
            }
            if (active)
            {
                // Only the active loop prunes connections, using the enrollment list it read this
                // round, which covers both active and passive enrollments.
                await CloseRemovedAsync(enrollments, stoppingToken);
                // Waits up to one minute, or less if the wake signal fires, for example after a
                // RefreshProfiles push with no deployment.
                await wake.WaitAsync(ActiveInterval, stoppingToken);
            }
            else
            {
                // The passive wait is separate from the active one, so the two loops wake
                // independently.
                await wake.WaitPassiveAsync(PassiveInterval, stoppingToken);
            }
        }
    }

    /// <summary>
    /// Takes the same lock as check-ins, so a connection is never disposed while a check-in is
    /// using it.
    /// </summary>
    private async Task CloseRemovedAsync(IReadOnlyList<MachineControlEnrollmentContext> enrollments, CancellationToken stoppingToken)
    {
        await checkInLock.WaitAsync(stoppingToken);
        try
        {
            // A connection is closed when its enrollment id is absent from the list just read.
            // TryRemove lets only one remover dispose each connection.
            foreach (var enrollmentId in connections.Keys.Where(id => enrollments.All(item => item.EnrollmentId != id)))
                if (connections.TryRemove(enrollmentId, out var connection))
                    await connection.DisposeAsync();
        }
        finally
        {
            checkInLock.Release();
        }
    }

    /// <summary>
    /// Runs under checkInLock. It connects if needed, then checks in once, or twice when keys or
    /// posture checks changed. It applies the reply to the catalog, tunnel, fabric and binding, and
    /// reports health. Any failure is recorded and then rethrown to the calling loop.
    /// </summary>
    private async Task CheckInAsync(MachineControlEnrollmentContext enrollment, CancellationToken stoppingToken)
    {
        try
        {
            var connection = await ConnectAsync(enrollment, stoppingToken);
            // Keys held before this check-in. Comparing them with the keys assigned after the
            // reply decides whether a second check-in is needed.
            var keys = keyStore.GetPublicKeys(enrollment.DeploymentId);
            // On the first check-in of an enrollment no checks are known, so the first request
            // carries no posture evidence.
            var checks = postureChecks.GetValueOrDefault(enrollment.EnrollmentId) ?? [];
            var (request, response) = await InvokeCheckInAsync(enrollment, connection, keys, checks, stoppingToken);
            // Keys follow the profiles and evidence follows the checks just received; when either
            // changed, a second check-in hands them to the server at once.
            var assignedKeys = await keyStore.EnsureKeysAsync(
                enrollment.DeploymentId, [.. response.Profiles.Select(profile => profile.ProfileId)], stoppingToken);
            // A reply without posture checks is stored as an empty list. That clears the checks
            // used on the next check-in.
            IReadOnlyList<MachinePostureCheckDefinition> receivedChecks = response.PostureChecks ?? [];
            postureChecks[enrollment.EnrollmentId] = receivedChecks;
            // SequenceEqual compares element by element in order, so a reordered list also counts
            // as a change and triggers the second invocation.
            if (!assignedKeys.SequenceEqual(keys) || !receivedChecks.SequenceEqual(checks))
                (request, response) = await InvokeCheckInAsync(enrollment, connection, assignedKeys, receivedChecks, stoppingToken);

            // An enrollment without a deployment is stored under Guid.Empty.
            catalogs.ReplaceDeployment(enrollment.DeploymentId ?? Guid.Empty, response);
            if (enrollment.DeploymentId is { } deploymentId)
                await KeepActiveTunnelAsync(deploymentId, stoppingToken);
            // The active organization's profiles carry the rules that tell whether this computer
            // is on its fabric; a network change wakes a check-in, which detects again.
            if (enrollment.IsActive)
                fabric.Update(await UnderlayFabricDetector.DetectAsync(response.Profiles
                    .SelectMany(profile => profile.FabricDetectionRules ?? []).DistinctBy(rule => rule.RuleId)),
                    enrollment.DeploymentId);
            // The binding is confirmed against the management public key sent in the last request,
            // which is the second one when two were made.
            if (MachineProfileCatalog.ConfirmsPendingMachineBinding(response, request.ManagementPublicKey))
                await identityStore.ConfirmBindingAsync(enrollment.EnrollmentId, stoppingToken);
            // Health records the time and no error, plus facts from the reply: the number of
            // profiles in the "Issued" state, whether the catalog is authoritative, whether any
            // profile auto-connects, and whether exclusive enrollment is required.
            await identityStore.ReportCheckInHealthAsync(enrollment.EnrollmentId, DateTimeOffset.UtcNow, null,
                response.Profiles.Count(profile => profile.ProvisioningState == "Issued"),
                response.ProfileCatalogAuthoritative, response.Profiles.Any(profile => profile.AutoConnect),
                response.RequireExclusiveEnrollment, stoppingToken);
            // Confirmation comes only after every step above has succeeded. The catch below
            // rejects the enrollment instead.
            selectionVerifier.Confirm(enrollment.EnrollmentId);
            // The observation waits behind a running update, so it must not hold up check-ins.
            _ = RunInBackground(() => updates.ObserveAsync(enrollment.EnrollmentId, response.UpdateGovernance!, stoppingToken));
        }
        catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
        {
            // Rejection and error health are recorded before the enrollment may be removed below,
            // so they refer to the enrollment as it stood.
            selectionVerifier.Reject(enrollment.EnrollmentId, exception.Message);
            await identityStore.ReportCheckInHealthAsync(
                enrollment.EnrollmentId, null, exception.Message, null, null, null, null, stoppingToken);
            // The error is recognized by an ordinal substring match on the exception message
            // against the protocol's constant.
            if (exception.Message.Contains(MachineControlProtocol.UnknownRegistrationError, StringComparison.Ordinal))
                await RemoveUnknownRegistrationAsync(enrollment, stoppingToken);
            // Rethrowing lets RunAsync log the failure. Cancellation during shutdown is not caught
            // here.
            throw;
        }
    }

    /// <summary>
    /// The fresh catalog renews the lease of the organization's running tunnel, or drops a profile
    /// that it no longer lets this machine keep.
    /// </summary>
    private async Task KeepActiveTunnelAsync(Guid deploymentId, CancellationToken stoppingToken)
    {
        // With no running profile for this organization there is nothing to renew or drop.
        if (tunnels.GetOrganizationStatus(deploymentId).ActiveProfileId is not { } profileId) return;
        // The snapshot comes from the catalog that ReplaceDeployment just refreshed in
        // CheckInAsync, so the decision uses this check-in's reply.
        var snapshot = catalogs.CreateDeploymentSnapshot(deploymentId);
        if (snapshot.CanKeepActiveProfile(profileId))
            await tunnels.RenewOrganizationLeaseAsync(deploymentId, profileId, snapshot.AuthoritativeLeaseExpiresAtUtc, stoppingToken);
        else
            await tunnels.DisconnectOrganizationAsync(deploymentId, stoppingToken);
    }

    private async Task<(MachineControlCheckInRequest Request, MachineControlCheckInResponse Response)> InvokeCheckInAsync(
        MachineControlEnrollmentContext enrollment, HubConnection connection,
        IReadOnlyList<TunnelPublicKeyRegistration> keys, IReadOnlyList<MachinePostureCheckDefinition> checks,
        CancellationToken stoppingToken)
    {
        // The request is built again on every invocation, so the second check-in collects posture,
        // sessions and inventory afresh. Sessions may come back null, and that is sent as an empty
        // list.
        var request = await identityStore.CreateCheckInRequestAsync(enrollment.EnrollmentId, keys,
            posture.Collect(checks), sessions.Collect() ?? [], inventory.Collect(), stoppingToken);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        timeout.CancelAfter(HubTimeout);
        // The linked token ends the call after 30 seconds or at shutdown, whichever comes first.
        return (request, await connection.InvokeAsync<MachineControlCheckInResponse>("CheckIn", request, timeout.Token));
    }

    /// <summary>
    /// A registration the control plane no longer knows is removed with its catalog, keys and
    /// tunnel; the selected one stays, showing the error, until an administrator acts.
    /// </summary>
    private async Task RemoveUnknownRegistrationAsync(MachineControlEnrollmentContext enrollment, CancellationToken stoppingToken)
    {
        // Cleanup continues only when the store reports a removal with a deployment id. Otherwise
        // the method returns without touching tunnels, catalog or keys.
        var removal = await identityStore.RemoveEnrollmentByIdAsync(enrollment.EnrollmentId, true, stoppingToken);
        if (removal is not { Removed: true, RemovedDeploymentId: { } deploymentId }) return;
        logger.LogWarning("Removed enrollment {EnrollmentId}, which its control plane no longer knows.", enrollment.EnrollmentId);
        // The tunnel is disconnected before its catalog entry and keys are removed.
        await tunnels.DisconnectOrganizationAsync(deploymentId, stoppingToken);
        catalogs.RemoveDeployment(deploymentId);
        await keyStore.RemoveDeploymentAsync(deploymentId, stoppingToken);
    }

    /// <summary>
    /// Returns the cached connection for the enrollment, creating it and its handlers once. A
    /// connection in the Disconnected state is started, with the deployment identity refreshed
    /// first. Connections that are connected or reconnecting are returned as they are.
    /// </summary>
    private async Task<HubConnection> ConnectAsync(MachineControlEnrollmentContext enrollment, CancellationToken stoppingToken)
    {
        // Handlers are attached only when the connection is first built, so they stay bound to the
        // enrollment and deployment ids captured here.
        if (!connections.TryGetValue(enrollment.EnrollmentId, out var connection))
        {
            var enrollmentId = enrollment.EnrollmentId;
            var deploymentId = enrollment.DeploymentId;
            var created = new HubConnectionBuilder()
                .WithUrl(new Uri(new Uri(enrollment.ServerAddress), "/hubs/machine-control"))
                .WithAutomaticReconnect()
                .Build();
            // Handlers run on the connection's receive loop; long work there would hold back the
            // reply to a check-in on the same connection, so commands run in the background.
            created.On<MachineTunnelCommand>("TunnelCommand", command =>
                RunInBackground(() => ExecuteTunnelCommandAsync(deploymentId, created, command, stoppingToken)));
            created.On<ClientUpdateCommand>("ClientUpdateCommand", command =>
                RunInBackground(() => updates.ExecuteAsync(enrollmentId, created, command, stoppingToken)));
            // This handler runs on the receive loop itself rather than through RunInBackground.
            created.On<string>("RefreshBootstrapToken", token =>
                identityStore.RefreshBootstrapTokenAsync(enrollmentId, token, stoppingToken));
            // Turns the push into a wake request through RequestCheckIn. The check-in itself runs
            // later in a loop, under checkInLock.
            created.On("RefreshProfiles", () => RequestCheckIn(deploymentId));
            // The server knows a connection only after it checks in, and may have been upgraded
            // while the connection was down.
            created.Reconnected += async _ =>
            {
                // The identity refresh runs before the check-in request, so the next check-in sees
                // what the reconnected server now supports.
                await RefreshDeploymentIdentityAsync(enrollment, stoppingToken);
                await RequestCheckIn(deploymentId);
            };
            // Stores the new connection in the cache and uses it for the steps below.
            connection = connections[enrollmentId] = created;
        }
        // Only a connection in the Disconnected state is started. One that is reconnecting is left
        // to its automatic reconnect.
        if (connection.State == HubConnectionState.Disconnected)
        {
            await RefreshDeploymentIdentityAsync(enrollment, stoppingToken);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            timeout.CancelAfter(HubTimeout);
            // If the start fails or times out, the exception reaches CheckInAsync, which records
            // it as a failed check-in. The connection stays cached and is started again on the
            // next attempt.
            await connection.StartAsync(timeout.Token);
        }
        return connection;
    }

    /// <summary>
    /// What the deployment supports sets the check-in protocol and may grow with its server, so
    /// its identity, pinned to the enrolled signing key, is read again whenever the hub connection
    /// opens. A failure keeps what was recorded before.
    /// </summary>
    private async Task RefreshDeploymentIdentityAsync(MachineControlEnrollmentContext enrollment, CancellationToken stoppingToken)
    {
        try
        {
            var identity = await identityVerifier.FetchAsync(enrollment.ServerAddress, enrollment.DeploymentSigningPublicKey, stoppingToken);
            // A mismatch is thrown as InvalidOperationException, which the filter below catches.
            // The mismatched identity is logged and never recorded.
            if (identity.DeploymentId != enrollment.DeploymentId)
                throw new InvalidOperationException("The deployment identity names another organization.");
            identityVerifier.Record(enrollment.EnrollmentId, identity);
        }
        catch (Exception exception) when (!stoppingToken.IsCancellationRequested && exception is
            HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            logger.LogWarning(exception, "The deployment identity of enrollment {EnrollmentId} was not verified.", enrollment.EnrollmentId);
        }
    }

    /// <summary>
    /// Returns a completed Task so it can serve directly as the RefreshProfiles handler and inside
    /// the Reconnected callback.
    /// </summary>
    private Task RequestCheckIn(Guid? deploymentId)
    {
        // With a deployment, the refresh is flagged for that organization and consumed by
        // whichever loop reaches the enrollment next. Without one, the general wake signal fires.
        if (deploymentId is { } id) wake.RequestOrganizationRefresh(id);
        else wake.Set();
        return Task.CompletedTask;
    }

    private async Task ExecuteTunnelCommandAsync(
        Guid? deploymentId, HubConnection sourceConnection, MachineTunnelCommand command, CancellationToken stoppingToken)
    {
        MachineTunnelCommandResult result;
        try
        {
            // A command without a deployment applies to the enrollment whose connection carried it.
            result = deploymentId is not { } id || command.DeploymentId is { } target && target != id
                ? new(command.CommandId, false, "The command deployment does not match this organization enrollment.")
                : await RunTunnelCommandAsync(id, command, stoppingToken);
        }
        catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
        {
            logger.LogError(exception, "Machine tunnel command {CommandId} failed.", command.CommandId);
            result = new(command.CommandId, false, exception.Message);
        }
        // The result is sent only on the connection that carried the command. If that connection
        // is down, the result is not delivered.
        if (sourceConnection.State == HubConnectionState.Connected)
            await sourceConnection.SendAsync("ReportTunnelCommandResult", result, stoppingToken);
    }

    private async Task<MachineTunnelCommandResult> RunTunnelCommandAsync(
        Guid deploymentId, MachineTunnelCommand command, CancellationToken stoppingToken)
    {
        // Commands from every enrollment's connection run one at a time. The gate is released when
        // this method returns or throws.
        using var exclusive = await authorityGate.EnterAsync(stoppingToken);
        switch (command.Action)
        {
            // A Connect command without a ProfileId falls through to the default branch and is
            // reported as invalid.
            case "Connect" when command.ProfileId is { } profileId:
                // With no signed-in caller, only a leased pre-logon grant lets the machine connect.
                var snapshot = catalogs.CreateDeploymentSnapshot(deploymentId);
                if (!snapshot.TryGetLeasedPreLogonProfile(profileId, out var profile))
                    return new(command.CommandId, false, "The profile is not issued with a current pre-logon grant for this machine.");
                await tunnels.ConnectOrganizationAsync(deploymentId, profileId, snapshot.AuthoritativeLeaseExpiresAtUtc,
                    profile.WireGuard, profile.TunnelConfigurationRevision, true, TunnelConnectionOrigins.Administrator, stoppingToken);
                return new(command.CommandId, true, $"{profile.DisplayName} connected.");
            case "Disconnect":
                await tunnels.DisconnectOrganizationAsync(deploymentId, stoppingToken);
                return new(command.CommandId, true, "The organization connection was disconnected.");
            case "Cycle":
                // ProfileId is passed as it is and may be null for Cycle. Success and message come
                // from the tunnel controller.
                var cycled = await tunnels.CycleAsync(stoppingToken, command.ProfileId, deploymentId);
                return new(command.CommandId, cycled.Succeeded, cycled.Message);
            default:
                return new(command.CommandId, false, "The administrator command is invalid.");
        }
    }

    /// <summary>
    /// Fire-and-forget: the work runs on the thread pool and its exceptions are only logged. The
    /// returned task is completed at once, so a hub handler returns without waiting for the work.
    /// </summary>
    private Task RunInBackground(Func<Task> work)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await work();
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "A machine control operation failed.");
            }
        });
        return Task.CompletedTask;
    }
}

/// <summary>
/// Serializes client update work on one semaphore: governance observations wait for it, while
/// update commands and authority recovery only try it and back off when it is held. An update
/// command checks enrollment and policy, then downloads, verifies and stages the installer, reports
/// the verdict, and finally re-checks policy before launching. Progress and outcomes go to the
/// activity store, and every organization is woken so that check-ins carry them.
/// </summary>
public sealed class MachineClientUpdateCoordinator
{
    private readonly MachineManagementIdentityStore identityStore;
    private readonly MachineWireGuardKeyStore keyStore;
    private readonly ClientUpdateInstaller installer;
    private readonly ClientUpdateActivityStore activity;
    private readonly MachineControlWakeSignal wake;
    private readonly WireGuardTunnelController tunnels;
    private readonly ILogger<MachineClientUpdateCoordinator> logger;
    /// <summary>
    /// Held by RecoverAuthorityAsync, ObserveAsync and ExecuteAsync. In ExecuteAsync it stays held
    /// from staging through launch.
    /// </summary>
    private readonly SemaphoreSlim clientUpdateLock = new(1, 1);

    public MachineClientUpdateCoordinator(MachineManagementIdentityStore identityStore, MachineWireGuardKeyStore keyStore,
        ClientUpdateInstaller clientUpdateInstaller, ClientUpdateActivityStore activity, MachineControlWakeSignal wake,
        WireGuardTunnelController tunnels, ILogger<MachineClientUpdateCoordinator> logger)
    {
        this.tunnels = tunnels;
        this.identityStore = identityStore;
        this.keyStore = keyStore;
        installer = clientUpdateInstaller;
        this.activity = activity;
        this.wake = wake;
        this.logger = logger;
    }

    /// <summary>
    /// Changes only an activity in the "Reconnecting" stage. Any other stage, or no activity, is
    /// left untouched.
    /// </summary>
    public void CompleteReconnect(bool succeeded, string message)
    {
        var current = activity.Get();
        if (current is not { Stage: "Reconnecting" }) return;
        activity.Set(current with
        {
            Stage = succeeded ? "Success" : "Needs attention",
            Message = message,
            ObservedAtUtc = DateTimeOffset.UtcNow
        });
        // Requests a refresh for every enrollment that has a deployment, so each organization
        // checks in with the new stage.
        foreach (var enrollment in identityStore.GetEnrollments())
            if (enrollment.DeploymentId is { } deploymentId)
                wake.RequestOrganizationRefresh(deploymentId);
    }

    public async Task<TunnelServiceResponse> RecoverAuthorityAsync(
        Guid deploymentId, string actor, CancellationToken cancellationToken)
    {
        // WaitAsync(0) tries to take the lock without waiting, so recovery is refused at once
        // while an update holds it.
        if (!await clientUpdateLock.WaitAsync(0, cancellationToken))
            return new(false, "An update is in progress; retry after it completes.");
        try
        {
            if (installer.IsRunning)
                return new(false, "An installer is running; wait for completion.");
            await identityStore.RecoverUpdateAuthorityAsync(deploymentId, actor, cancellationToken);
            logger.LogWarning(
                "Local administrator {Actor} recovered update authority to deployment {DeploymentId}.",
                actor, deploymentId);
            return new(true, "Update authority recovered. The new authority will receive confirmation at machine check-in.");
        }
        catch (InvalidOperationException exception)
        {
            // Only InvalidOperationException becomes a refused response. Other exceptions
            // propagate after the finally releases the lock.
            return new(false, exception.Message);
        }
        finally
        {
            clientUpdateLock.Release();
        }
    }

    public async Task ObserveAsync(
        Guid enrollmentId, ClientUpdateGovernanceResponse response, CancellationToken cancellationToken)
    {
        // Unlike the command paths, this waits for the lock. That wait is why CheckInAsync runs it
        // in the background.
        await clientUpdateLock.WaitAsync(cancellationToken);
        try
        {
            // While an installer runs, the governance is recorded without its directive. A null
            // response is passed through unchanged.
            await identityStore.ObserveUpdateGovernanceAsync(enrollmentId,
                installer.IsRunning && response is not null ? response with { Directive = null } : response,
                cancellationToken);
        }
        finally
        {
            clientUpdateLock.Release();
        }
    }

    /// <summary>
    /// Handles one ClientUpdateCommand. The result is reported on the connection that carried the
    /// command, and any installer launch happens only after that report.
    /// </summary>
    internal async Task ExecuteAsync(Guid enrollmentId, HubConnection sourceConnection,
        ClientUpdateCommand command, CancellationToken cancellationToken)
    {
        string? stagedInstallerPath = null;
        // The enrollment must still exist and match the command's deployment. SingleOrDefault
        // throws if the id appears more than once.
        var issuingEnrollment = (await identityStore.GetEnrollmentContextsAsync(cancellationToken)).SingleOrDefault(
            item => item.EnrollmentId == enrollmentId);
        // This refusal is sent without touching the lock or the activity store.
        if (issuingEnrollment is null || issuingEnrollment.DeploymentId != command.DeploymentId)
        {
            var refused = new ClientUpdateCommandResult(command.CommandId, false,
                "The issuing organization enrollment no longer exists.", false);
            if (sourceConnection.State == HubConnectionState.Connected)
                await sourceConnection.SendAsync("ReportClientUpdateCommandResult", refused, cancellationToken);
            return;
        }

        // Non-blocking try. A busy lock turns the command into a deferred result rather than a
        // wait.
        var lockAcquired = await clientUpdateLock.WaitAsync(0, cancellationToken);
        ClientUpdateCommandResult result;
        if (!lockAcquired)
        {
            result = new ClientUpdateCommandResult(command.CommandId, false,
                "A client update is already in progress; this request will be consolidated after check-in.", true);
        }
        else
        {
            try
            {
                var policyRefusal = await identityStore.CheckClientUpdateAsync(
                    enrollmentId, command.TargetVersion, cancellationToken);
                // A running installer overrides whatever the policy check returned. The result is
                // deferred either way.
                if (installer.IsRunning)
                    policyRefusal = "A client update installer is already running.";
                if (policyRefusal is not null)
                {
                    result = new ClientUpdateCommandResult(command.CommandId, false, policyRefusal, true);
                }
                else
                {
                    (result, stagedInstallerPath) = await DownloadAndStageClientUpdateAsync(
                        issuingEnrollment, command, sourceConnection, cancellationToken);
                }
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Machine-driven client update {CommandId} failed.", command.CommandId);
                // Unexpected failures are reported as not deferred, unlike policy refusals.
                result = new ClientUpdateCommandResult(command.CommandId, false, exception.Message, false);
            }

            // Success leaves the stage set during staging in place. Failures are recorded as
            // Deferred or Failed, depending on the result.
            if (!result.Succeeded)
                SetActivity(command, result.Deferred ? "Deferred" : "Failed", result.Message);
        }

        // Report the verdict before handing control to a child installer or releasing the
        // machine-wide update gate.
        try
        {
            if (sourceConnection.State == HubConnectionState.Connected)
                await sourceConnection.SendAsync("ReportClientUpdateCommandResult", result, cancellationToken);
        }
        finally
        {
            try
            {
                if (stagedInstallerPath is not null)
                {
                    // Policy is read again just before launch, so a refusal that appears after
                    // staging still stops the installer.
                    var refusal = await identityStore.CheckClientUpdateAsync(
                        enrollmentId, command.TargetVersion, cancellationToken);
                    if (refusal is null)
                        await TunnelUpkeepService.SaveUpdateReconnectPlanAsync(tunnels, keyStore.StateDirectory, cancellationToken);
                    var preLaunch = refusal is not null
                        ? new TunnelServiceResponse(false, refusal)
                        : installer.LaunchStaged(
                            stagedInstallerPath, command.TargetVersion, command.Repair);
                    // Covers both a late policy refusal and a failed launch. A second result for
                    // the same command is sent, reporting failure.
                    if (!preLaunch.Succeeded)
                    {
                        SetActivity(command, "Failed", preLaunch.Message);
                        logger.LogError("{Message}", preLaunch.Message);
                        if (sourceConnection.State == HubConnectionState.Connected)
                        {
                            await sourceConnection.SendAsync("ReportClientUpdateCommandResult",
                                new ClientUpdateCommandResult(command.CommandId, false, preLaunch.Message),
                                cancellationToken);
                        }
                    }
                }
            }
            finally
            {
                // The lock is released only if this call took it, whether or not the launch
                // succeeded.
                if (lockAcquired) clientUpdateLock.Release();
            }
        }
    }

    /// <summary>
    /// Returns a result, plus an installer path only when staging succeeded. Every early return
    /// gives a null path, so nothing is launched.
    /// </summary>
    private async Task<(ClientUpdateCommandResult Result, string? StagedInstallerPath)> DownloadAndStageClientUpdateAsync(
        MachineControlEnrollmentContext issuingEnrollment,
        ClientUpdateCommand command, HubConnection sourceConnection, CancellationToken cancellationToken)
    {
        var installedVersion = WindowsProductVersion.For<MachineControlWorker>();
        // Both versions must parse as dotted numbers. For example "1.10.0-rc1" reads as 1.10.0 and
        // compares above an installed 1.9.3.
        if (!TryParseVersion(installedVersion, out var installed) || !TryParseVersion(
                command.TargetVersion, out var target))
        {
            return (new ClientUpdateCommandResult(command.CommandId, false, "The client update version is invalid."), null);
        }
        var comparison = target.CompareTo(installed);
        // An equal version returns success without downloading, unless Repair is set.
        if (comparison == 0 && !command.Repair)
            return (new ClientUpdateCommandResult(command.CommandId, true,
                $"Client version {command.TargetVersion} is already installed."), null);
        // A lower target is refused even with Repair set.
        if (comparison < 0)
            return (new ClientUpdateCommandResult(command.CommandId, false,
                $"Client downgrade from {installedVersion} to {command.TargetVersion} is not permitted."), null);
        // TargetVersion is limited to 64 characters from letters, digits and '.', '-', '+', '_',
        // since it is embedded in the file name below. The hash must be 64 hex characters, the
        // length of a SHA-256 digest.
        if (string.IsNullOrWhiteSpace(command.TargetVersion) || command.TargetVersion.Length > 64
            || !command.TargetVersion.All(character =>
                char.IsAsciiLetterOrDigit(character) || character is '.' or '-' or '+' or '_')
            || command.Sha256.Length != 64 || !command.Sha256.All(Uri.IsHexDigit))
        {
            return (new ClientUpdateCommandResult(command.CommandId, false,
                "The administrator supplied invalid client update metadata."), null);
        }
        // The installer is fetched from a fixed path on the issuing enrollment's server, whatever
        // path the server address has.
        var downloadUri = new Uri(
            new Uri(issuingEnrollment.ServerAddress), "/downloads/drive-vpn-client-win-x64.exe");
        var directory = Path.Combine(keyStore.StateDirectory, "updates", "download");
        Directory.CreateDirectory(directory);
        var downloadPath = Path.Combine(
            directory, $"drive-vpn-{command.TargetVersion}-win-x64.exe");
        try
        {
            SetActivity(command, "Downloading", "Downloading the approved release.", 0);
            await ReportProgressAsync(sourceConnection, command.CommandId, "Downloading",
                "The machine service is downloading the approved release.", cancellationToken);
            await DownloadClientUpdateAsync(downloadUri, downloadPath, async (total, length) =>
            {
                // For example, 52,428,800 bytes of 209,715,200 gives 25, shown as "Downloaded 25%
                // (50 MiB)." A missing or zero length gives no percentage.
                int? percentage = length is > 0 ? (int)Math.Min(100, total * 100 / length.Value) : null;
                var message = percentage is { } measured
                    ? $"Downloaded {measured}% ({total / 1_048_576} MiB)."
                    : $"Downloaded {total / 1_048_576} MiB.";
                SetActivity(command, "Downloading", message, percentage);
                await ReportProgressAsync(sourceConnection, command.CommandId, "Downloading", message, cancellationToken);
            }, cancellationToken);
            SetActivity(command, "Verifying", "Verifying package hash, version and publisher.");
            await ReportProgressAsync(sourceConnection, command.CommandId, "Verifying",
                "Verifying package hash, version and publisher.", cancellationToken);
            // The hash stream is closed before staging, and the comparison ignores case against
            // the upper-case hex from Convert.ToHexString.
            await using (var hashStream = File.OpenRead(downloadPath))
            {
                var hash = await System.Security.Cryptography.SHA256.HashDataAsync(
                    hashStream, cancellationToken);
                if (!string.Equals(
                        Convert.ToHexString(hash), command.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return (new ClientUpdateCommandResult(command.CommandId, false,
                        "The downloaded client update failed SHA-256 verification."), null);
                }
            }
            await ReportProgressAsync(sourceConnection, command.CommandId,
                "Installing", "Verifying and staging the installer; completion requires a restarted service check-in.",
                cancellationToken);
            var staged = await installer.StageAsync(new ClientUpdateInstallation(
                downloadPath, command.TargetVersion, command.Sha256, command.Repair), cancellationToken);
            // Only a successful stage moves the activity to Installing. A failure is recorded by
            // ExecuteAsync from the returned result.
            if (staged.Succeeded)
                SetActivity(command, "Installing",
                    "Installing; VPN connections will briefly disconnect and revalidate afterward.");
            return (new ClientUpdateCommandResult(command.CommandId, staged.Succeeded, staged.Message, false),
                staged.StagedInstallerPath);
        }
        finally
        {
            // The download is deleted on every exit, including after staging and after a failed
            // hash. Only the installer's StagedInstallerPath is carried forward, and delete errors
            // are ignored.
            try { if (File.Exists(downloadPath)) File.Delete(downloadPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    private void SetActivity(
        ClientUpdateCommand command, string stage, string message, int? percent = null)
    {
        // Messages are cut to 1800 characters. The command's DeploymentId is read through .Value,
        // so it must be set.
        activity.Set(new ClientUpdateActivity(
            command.DeploymentId!.Value, command.TargetVersion, stage,
            message[..Math.Min(message.Length, 1800)], DateTimeOffset.UtcNow, percent));
        // Every organization-bound enrollment is asked to check in, so each stage change is
        // reported.
        foreach (var enrollment in identityStore.GetEnrollments())
            if (enrollment.DeploymentId is { } deploymentId)
                wake.RequestOrganizationRefresh(deploymentId);
    }

    private async Task ReportProgressAsync(
        HubConnection connection, Guid commandId, string stage, string message,
        CancellationToken cancellationToken)
    {
        // Progress is sent only on a connected source connection. Delivery errors other than
        // cancellation are logged at debug level and otherwise ignored.
        if (connection.State != HubConnectionState.Connected) return;
        try
        {
            await connection.SendAsync("ReportClientUpdateProgress", new
            {
                CommandId = commandId, Stage = stage, Message = message
            }, cancellationToken);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            logger.LogDebug(exception, "Update progress report could not be delivered.");
        }
    }

    private async Task DownloadClientUpdateAsync(
        Uri downloadUri, string downloadPath,
        Func<long, long?, Task> progress, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, downloadUri);
        // ResponseHeadersRead returns once headers arrive, so the body streams to disk in chunks
        // rather than being buffered whole.
        using var response = await ClientUpdateHttpClient.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("The organization client update could not be downloaded.");
        await using var responseStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        await using var fileStream = File.Create(downloadPath);
        // 256 KiB read buffer. Each chunk is written before the size limit is checked.
        var buffer = new byte[256 * 1024];
        long totalBytes = 0;
        var lastReport = DateTimeOffset.MinValue;
        while (true)
        {
            var read = await responseStream.ReadAsync(buffer, cancellationToken);
            if (read == 0) break;
            await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            totalBytes += read;
            // The limit is 268,435,456 bytes. Exceeding it throws after the chunk is written, and
            // the caller's finally deletes the partial file.
            if (totalBytes > 256 * 1024 * 1024) throw new IOException("The client update exceeds the 256 MiB limit.");
            var now = DateTimeOffset.UtcNow;
            // Progress is reported at most every two seconds. lastReport starts at MinValue, so
            // the first chunk always reports.
            if (progress is not null && now - lastReport >= TimeSpan.FromSeconds(2))
            {
                lastReport = now;
                await progress(totalBytes, response.Content.Headers.ContentLength);
            }
        }
        await fileStream.FlushAsync(cancellationToken);
        // After the async flush, the synchronous flush with flushToDisk asks the OS to write the
        // file through to disk before hashing and staging.
        fileStream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// One static client serves every update download, with a ten-minute timeout.
    /// </summary>
    private static readonly HttpClient ClientUpdateHttpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(10)
    };

    /// <summary>
    /// Reads dotted decimal versions by numeric component so a release ordinal greater than nine
    /// participates in anti-downgrade decisions. Semantic prerelease metadata is ignored.
    /// </summary>
    private static bool TryParseVersion(string? value, out Version version)
    {
        // On any false return, version is left as new Version(), which is 0.0.
        version = new Version();
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Text after the first '-' or '+' is dropped, so "2.3.4+build" parses as 2.3.4.
        // Version.TryParse needs two to four numeric parts, so "7" fails.
        return Version.TryParse(value.Split('-', '+')[0], out version);
    }
}

/// <summary>
/// Provides machine-wide mutual exclusion for machine control commands.
/// </summary>
public sealed class MachineControlAuthorityGate
{
    /// <summary>
    /// One permit: RunTunnelCommandAsync holds it for the whole command.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    /// <returns>A disposable token; disposing releases the gate.</returns>
    public async Task<IDisposable> EnterAsync(CancellationToken cancellationToken)
    {
        // Cancellation while waiting throws before any permit is taken, so nothing needs
        // releasing.
        await gate.WaitAsync(cancellationToken);
        return new Releaser(gate);
    }

    private sealed class Releaser(SemaphoreSlim gate) : IDisposable
    {
        private SemaphoreSlim? heldGate = gate;

        /// <summary>
        /// Interlocked.Exchange clears the field once, so disposing twice releases the semaphore
        /// only once.
        /// </summary>
        public void Dispose() =>
            Interlocked.Exchange(ref heldGate, null)?.Release();
    }
}
