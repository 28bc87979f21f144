/*
 * Runs the service's named-pipe endpoint. A loop creates pipe instances whose access list gives
 * authenticated users read and write and LocalSystem full control, and hands each connected client
 * to its own serving task. Each client sends one JSON line, and the server impersonates the client
 * only long enough to read its SID and whether it is an elevated administrator. HandleAsync then
 * parses the request, refuses administrator-only commands from unelevated callers, and turns a
 * requested administrator origin into a user one. DispatchAsync routes the command to the tunnel
 * controller, key store, enrollment identities, profile catalog, persistence store and update
 * services, and every outcome, failures included, goes back as one serialized response line.
 * Per-user auto-connect choices live in a JSON file in the key store's state directory and are
 * rewritten under a lock.
 */
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using Drive.Vpn.Windows.Contracts;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Drive.Vpn.Windows.Service;

/// <summary>
/// Answers the tray and the command line on the service pipe: one JSON request line in, one JSON
/// response line out, on behalf of the calling Windows user.
/// </summary>
public sealed class TunnelServicePipeServer(
    WireGuardTunnelController tunnels,
    MachineWireGuardKeyStore keys,
    MachineManagementIdentityStore identities,
    MachineProfileCatalog catalog,
    PersistentConnectionStore persistence,
    MachineFabricStatus fabric,
    ClientUpdateInstaller installer,
    ClientUninstaller uninstaller,
    MachineEnrollmentService enrollment,
    DeploymentIdentityContinuityVerifier identityVerifier,
    MachineControlWakeSignal wake,
    MachineControlSelectionVerifier selection,
    MachineClientUpdateCoordinator updates,
    ILogger<TunnelServicePipeServer> logger) : BackgroundService
{
    /// <summary>
    /// One client shared by every enrollment removal because it is static. The 20-second timeout
    /// bounds how long a removal can hold its pipe client while waiting on the organization's
    /// server.
    /// </summary>
    private static readonly HttpClient ControlPlane = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Serializes the read-modify-write of the auto-connect file, so two concurrent SetAutoConnect
    /// calls cannot each write a copy that lacks the other's change.
    /// </summary>
    private readonly object autoConnectLock = new();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Signed-in users may connect; only the service creates pipe instances.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        // A new instance is created for every connection, and the loop goes straight back to
        // waiting, so several clients can be connected and served at the same time.
        while (!stoppingToken.IsCancellationRequested)
        {
            // MaxAllowedServerInstances removes the service's own cap on instances. The
            // asynchronous option lets WaitForConnectionAsync observe the stopping token, and the
            // two zero buffer sizes leave sizing to the system.
            var pipe = NamedPipeServerStreamAcl.Create(TunnelServiceProtocol.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
                0, 0, security);
            try
            {
                await pipe.WaitForConnectionAsync(stoppingToken);
            }
            catch
            {
                // A cancelled or failed wait disposes the unconnected instance before rethrowing.
                // The exception then ends ExecuteAsync, and with it the listener.
                await pipe.DisposeAsync();
                throw;
            }
            // Each client is served on its own, so a long command does not hold up the others.
            _ = ServeAsync(pipe, stoppingToken);
        }
    }

    /// <summary>
    /// Serves exactly one request per connection: it reads one line, identifies the caller, writes
    /// one answer line, then disposes the pipe, which closes the client's end.
    /// </summary>
    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        await using (pipe)
        {
            try
            {
                // leaveOpen stops the reader and writer from closing the pipe themselves, so the
                // outer await using is its only owner. AutoFlush pushes the answer line out before
                // the pipe is disposed.
                using var reader = new StreamReader(pipe, leaveOpen: true);
                await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
                var line = await reader.ReadLineAsync(cancellationToken);
                // A client that closes without sending a line gets no answer and no log entry.
                if (line is null)
                {
                    return;
                }
                string? sid = null;
                var administrator = false;
                // Impersonation is possible only after the client's request has been read.
                pipe.RunAsClient(() =>
                {
                    // With true, GetCurrent returns the impersonated caller's token, or null when
                    // the thread is not impersonating. A null leaves sid null and administrator
                    // false, and HandleAsync then refuses the request.
                    using var caller = WindowsIdentity.GetCurrent(true);
                    sid = caller?.User?.Value;
                    // IsInRole checks the token as it is, so a caller whose administrator rights
                    // are filtered by User Account Control does not count; only an elevated caller
                    // does.
                    administrator = caller is not null &&
                        new WindowsPrincipal(caller).IsInRole(WindowsBuiltInRole.Administrator);
                });
                // The request is handled after RunAsClient has returned, so the work runs under
                // the service's own account, with the caller's SID passed along as data.
                await writer.WriteLineAsync(await HandleAsync(line, sid, administrator, cancellationToken));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                // Broken pipes, access failures and shutdown are logged at debug level only. Any
                // other exception type is not caught here and leaves the serving task.
                logger.LogDebug(exception, "A tunnel service pipe client was not served.");
            }
        }
    }

    /// <summary>
    /// Answers one request line for the given caller. Every failure, a malformed line included,
    /// becomes a failed response line.
    /// </summary>
    public async Task<string> HandleAsync(string line, string? callerSid, bool administrator, CancellationToken cancellationToken)
    {
        TunnelServiceRequest? request;
        try
        {
            // A line that is not JSON leaves request null, and so does the literal JSON null; both
            // get the invalid-request answer.
            request = JsonSerializer.Deserialize<TunnelServiceRequest>(line);
        }
        catch (JsonException)
        {
            request = null;
        }
        TunnelServiceResponse response;
        try
        {
            // The checks run in order: unreadable request, unidentified caller, then an
            // administrator-only command from an unelevated caller. Only a request that passes all
            // three is dispatched. For example, an unelevated caller sending Connect with the
            // Administrator origin is dispatched with origin UserManual, while an elevated caller
            // keeps the origin it asked for.
            response = request is null
                ? new(false, "The request is not a valid tunnel service request.")
                : callerSid is null
                    ? new(false, "The calling Windows user could not be identified.")
                    : !administrator && RequiresAdministrator(request)
                        ? new(false, "This request requires an elevated administrator.")
                        // Users cannot request the administrator origin; an unelevated caller is served as the user.
                        : await DispatchAsync(administrator || request.ConnectionOrigin != TunnelConnectionOrigins.Administrator
                            ? request
                            : request with { ConnectionOrigin = TunnelConnectionOrigins.UserManual }, callerSid, cancellationToken);
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            // The exception's own message becomes the response text. Because of the filter, an
            // exception raised after cancellation is rethrown to the serving task instead.
            logger.LogWarning(exception, "Tunnel service request {Command} failed.", request?.Command);
            response = new(false, exception.Message);
        }
        // Default serialization writes no indentation and escapes line breaks inside strings, so
        // the response fits the single line the client reads.
        return JsonSerializer.Serialize(response);
    }

    /// <summary>
    /// These commands change which organizations the machine belongs to, turn off concurrent
    /// connections for every user, or recover update authority. All other commands are dispatched
    /// for any identified caller.
    /// </summary>
    private static bool RequiresAdministrator(TunnelServiceRequest request) =>
        request.Command is TunnelServiceCommand.EnrollMachine or TunnelServiceCommand.SelectMachineEnrollment
            or TunnelServiceCommand.RemoveMachineEnrollment or TunnelServiceCommand.DisableConcurrentConnections
            or TunnelServiceCommand.RecoverClientUpdateAuthority;

    /// <summary>
    /// Maps each command to its handler. Required turns a missing field into an ArgumentException
    /// and Deployment turns a missing organization into an InvalidOperationException; HandleAsync
    /// converts both into a failed response carrying that message. A command without a case gets a
    /// failed response that names it. GetStatus without a deployment covers every tunnel, and with
    /// one covers only that organization.
    /// </summary>
    private async Task<TunnelServiceResponse> DispatchAsync(TunnelServiceRequest request, string sid, CancellationToken ct) =>
        request.Command switch
        {
            TunnelServiceCommand.EnsureKeys => new(true, "Machine connection credentials are ready.",
                await keys.EnsureKeysAsync(request.DeploymentId, request.AssignedProfileIds ?? [], ct)),
            TunnelServiceCommand.Connect => await ConnectConfigurationAsync(request, sid, ct),
            TunnelServiceCommand.ActivateProfile or TunnelServiceCommand.ConnectOrganizationProfile =>
                await ConnectAsync(request, sid, ct),
            TunnelServiceCommand.Disconnect or TunnelServiceCommand.DisconnectOrganization =>
                await DisconnectAsync(Deployment(request), sid, ct),
            TunnelServiceCommand.DisconnectAllUserConnections => await DisconnectAllAsync(sid, ct),
            TunnelServiceCommand.GetStatus => WithMachineState(request.DeploymentId is { } id
                ? await tunnels.GetOrganizationTrafficAsync(id, ct)
                : await tunnels.GetStatusWithTrafficAsync(ct)),
            TunnelServiceCommand.GetOrganizationStatus =>
                WithMachineState(await tunnels.GetOrganizationTrafficAsync(Deployment(request), ct)),
            TunnelServiceCommand.CycleTunnelRuntime => await tunnels.CycleAsync(ct, request.ProfileId, request.DeploymentId),
            TunnelServiceCommand.RenewLease => await RenewLeaseAsync(request, sid, ct),
            TunnelServiceCommand.WaitForConnectionReady => await tunnels.WaitForConnectionReadyAsync(ct),
            TunnelServiceCommand.CollectDiagnostics => await CollectDiagnosticsAsync(sid, ct),
            TunnelServiceCommand.InstallClientUpdate => await installer.InstallAsync(Required(request.ClientUpdate), ct),
            TunnelServiceCommand.CancelClientUpdate => installer.Cancel(),
            TunnelServiceCommand.UninstallClient => uninstaller.Uninstall(request.PurgeMachineState),
            // The tray restarts itself once the service has answered.
            TunnelServiceCommand.CycleClientApp => new(true, "The client application restart was accepted."),
            TunnelServiceCommand.ConfigureMachineControl => await ConfigureMachineControlAsync(Required(request.MachineControl), ct),
            TunnelServiceCommand.CreateMachineUserSessionProof => new(true, "The user session proof was created.",
                MachineUserSessionProof: identities.CreateUserSessionProof(sid)),
            TunnelServiceCommand.EnrollMachine => await enrollment.EnrollAsync(Required(request.MachineEnrollment), ct),
            TunnelServiceCommand.ListMachineEnrollments => new(true, "Machine enrollments were listed.",
                MachineEnrollments: identities.GetEnrollments()),
            TunnelServiceCommand.SelectMachineEnrollment => await SelectEnrollmentAsync(Required(request.DeploymentId), ct),
            TunnelServiceCommand.RemoveMachineEnrollment => await RemoveEnrollmentAsync(Required(request.DeploymentId), ct),
            TunnelServiceCommand.ListOrganizationConnections => new(true, "Organization connections were listed.",
                Connections: await ListConnectionsAsync(sid, ct)),
            TunnelServiceCommand.SetPersistentConnection => SetPersistentConnection(request, sid),
            TunnelServiceCommand.PausePersistentConnections => PausePersistentConnections(sid, request.DeploymentId),
            TunnelServiceCommand.SetOrganizationAutoConnect =>
                SetAutoConnect(sid, Deployment(request), Required(request.AutoConnectAllowed)),
            TunnelServiceCommand.DisableConcurrentConnections => await DisableConcurrencyAsync(ct),
            TunnelServiceCommand.GetClientUpdateGovernance => new(true, "Client update governance was read.",
                UpdateGovernance: await identities.GetUpdateGovernanceAsync(ct), SharedUpdate: await identities.GetSharedUpdateAsync(ct)),
            TunnelServiceCommand.RecoverClientUpdateAuthority =>
                await updates.RecoverAuthorityAsync(Required(request.DeploymentId), sid, ct),
            _ => new(false, $"The tunnel service does not serve the {request.Command} command.")
        };

    /// <summary>
    /// The request's deployment wins. Otherwise the machine's active enrollment is used, and with
    /// neither the request fails with the select-first message.
    /// </summary>
    private Guid Deployment(TunnelServiceRequest request) =>
        request.DeploymentId ?? identities.DeploymentId ?? throw new InvalidOperationException("Select a registered organization first.");

    /// <summary>
    /// There are two overloads because T? means Nullable&lt;T&gt; only for structs. The class
    /// version covers references such as configurations, and the struct version covers values such
    /// as Guid and bool.
    /// </summary>
    private static T Required<T>(T? value) where T : class => value ?? throw new ArgumentException("The request is incomplete.");

    private static T Required<T>(T? value) where T : struct => value ?? throw new ArgumentException("The request is incomplete.");

    /// <summary>
    /// Catalog refusals pass through unchanged; a capacity refusal also carries its code.
    /// </summary>
    private static TunnelServiceResponse Refusal(string error) => new(false, error,
        FailureCode: error is VpnCapacityNotice.SeatUnavailable or VpnCapacityNotice.ComputerLimit ? error : null);

    /// <summary>
    /// Adds the fabric detection and the enrollment state to a status answer. A configured identity
    /// reports Pending while its binding is pending and Enrolled otherwise. An unconfigured one
    /// reports Pending only while an enrollment is in progress, and NotEnrolled otherwise.
    /// </summary>
    private TunnelServiceResponse WithMachineState(TunnelServiceResponse response) => response with
    {
        FabricState = fabric.State.ToString(),
        FabricDetail = fabric.Detail,
        FabricDetection = fabric.Observation,
        MachineEnrollmentState = identities.IsConfigured
            ? identities.IsBindingPending ? MachineEnrollmentStates.Pending : MachineEnrollmentStates.Enrolled
            : enrollment.HasPendingEnrollment ? MachineEnrollmentStates.Pending : MachineEnrollmentStates.NotEnrolled
    };

    /// <summary>
    /// Connects a catalog profile. The request supplies only the profile id and origin, and the
    /// lease, WireGuard configuration and revision come from the profile the snapshot authorized
    /// for this user.
    /// </summary>
    private async Task<TunnelServiceResponse> ConnectAsync(TunnelServiceRequest request, string sid, CancellationToken ct)
    {
        var id = Deployment(request);
        // The organization's currently active profile is passed to the authorization together with
        // the user and the requested profile.
        if (!catalog.CreateDeploymentSnapshot(id).AuthorizeLocalActivation(sid, request.ProfileId,
                tunnels.GetOrganizationStatus(id).ActiveProfileId, out var profile, out var lease, out var error))
        {
            return Refusal(error);
        }
        await tunnels.ConnectOrganizationAsync(id, profile.ProfileId, lease, profile.WireGuard, profile.TunnelConfigurationRevision,
            false, request.ConnectionOrigin ?? TunnelConnectionOrigins.UserManual, ct, sid);
        // This user's choice of profile for the organization is recorded in the persistence store.
        // ConnectConfigurationAsync makes no such record.
        persistence.ManualConnected(sid, id, profile.ProfileId);
        // The answer is the organization's status after the connect, marked succeeded and carrying
        // the profile's display name.
        return tunnels.GetOrganizationStatus(id) with { Succeeded = true, Message = $"{profile.DisplayName} is connected." };
    }

    /// <summary>
    /// Connects the configuration the request carries, once the catalog has matched it to the issued profile.
    /// </summary>
    private async Task<TunnelServiceResponse> ConnectConfigurationAsync(TunnelServiceRequest request, string sid, CancellationToken ct)
    {
        var id = Deployment(request);
        // Unlike ConnectAsync, the profile id, lease, configuration and revision passed to the
        // controller come from the request itself, and the snapshot authorizes the whole request.
        if (!catalog.CreateDeploymentSnapshot(id).AuthorizeConnect(sid, request, out var error))
        {
            return Refusal(error);
        }
        await tunnels.ConnectOrganizationAsync(id, request.ProfileId!.Value, request.EnablementLeaseExpiresAtUtc!.Value, request.Configuration!,
            request.TunnelConfigurationRevision!, false, request.ConnectionOrigin ?? TunnelConnectionOrigins.UserManual, ct, sid);
        return tunnels.GetOrganizationStatus(id) with { Succeeded = true, Message = "The VPN connection is connected." };
    }

    private async Task<TunnelServiceResponse> DisconnectAsync(Guid id, string sid, CancellationToken ct)
    {
        // Authorization is checked only when the organization has an active profile. With none,
        // the disconnect runs anyway and still pauses the user's keep-connected choice.
        if (tunnels.GetOrganizationStatus(id).ActiveProfileId is { } active &&
            !catalog.CreateDeploymentSnapshot(id).AuthorizeLocalDisconnect(sid, active, out var error))
        {
            return Refusal(error);
        }
        await tunnels.DisconnectOrganizationAsync(id, ct);
        // A user's own disconnect pauses that user's keep-connected choice.
        persistence.Pause(sid, id);
        return new(true, "The VPN connection was disconnected.");
    }

    private async Task<TunnelServiceResponse> DisconnectAllAsync(string sid, CancellationToken ct)
    {
        // Each organization follows the rule of its own disconnect, so a profile that forbids it stays connected.
        var kept = new List<string>();
        // Enrollments without a deployment id are skipped. A failed DisconnectAsync result marks
        // the organization as kept, but an exception from it stops the loop and fails the whole
        // request.
        foreach (var organization in identities.GetEnrollments())
        {
            if (organization.DeploymentId is { } id && !(await DisconnectAsync(id, sid, ct)).Succeeded)
            {
                kept.Add(organization.OrganizationName);
            }
        }
        // Any kept organization makes the answer fail while naming them. For example, one refusal
        // among three enrollments reports the other two as disconnected and lists the one that
        // stayed.
        return kept.Count == 0
            ? new(true, "All VPN connections were disconnected.")
            : new(false, $"The other VPN connections were disconnected; these stayed connected: {string.Join(", ", kept)}.");
    }

    private async Task<TunnelServiceResponse> RenewLeaseAsync(TunnelServiceRequest request, string sid, CancellationToken ct)
    {
        var id = Deployment(request);
        // The snapshot checks the profile and the requested expiry for this user. Only then does
        // Required unwrap them, so the renewal never runs with a missing value.
        return catalog.CreateDeploymentSnapshot(id).AuthorizeProfileOperation(sid, request.ProfileId,
                request.EnablementLeaseExpiresAtUtc, out var error)
            ? await tunnels.RenewOrganizationLeaseAsync(id, Required(request.ProfileId), Required(request.EnablementLeaseExpiresAtUtc), ct)
            : Refusal(error);
    }

    private async Task<TunnelServiceResponse> CollectDiagnosticsAsync(string sid, CancellationToken ct)
    {
        // Live diagnostics gain the catalog's account of this user's authorization for the active
        // profile, then the machine state. A response without diagnostics keeps Diagnostics null.
        var response = await tunnels.CollectLiveDiagnosticsAsync(ct);
        return WithMachineState(response with
        {
            Diagnostics = response.Diagnostics is { } diagnostics
                ? diagnostics with { AuthorizationCheck = catalog.DescribeAuthorization(sid, diagnostics.ActiveProfileId) }
                : null
        });
    }

    private async Task<TunnelServiceResponse> ConfigureMachineControlAsync(MachineControlConfiguration configuration, CancellationToken ct)
    {
        // The tray repeats this on every check-in; a bound enrollment for the same device still
        // takes the organization's metadata, but is neither verified again nor checked in at once.
        var pinned = identities.IsPinnedTo(configuration);
        var publicKey = await identities.ConfigureAsync(configuration, ct);
        if (pinned)
        {
            return new(true, "Machine control is configured.", MachineManagementPublicKey: publicKey);
        }
        // A failed fetch of the listed kinds is logged, and the call still answers success. Any
        // other exception type fails the request even though the configuration has already been
        // stored.
        try
        {
            // What the verified identity supports sets the protocol version of the check-ins.
            identityVerifier.Record(identities.ActiveEnrollmentId!.Value,
                await identityVerifier.FetchAsync(identities.ServerAddress, configuration.DeploymentSigningPublicKey, ct));
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException)
        {
            logger.LogWarning(exception, "The deployment identity was not verified; check-ins use the base protocol.");
        }
        // The control worker checks in at once, which binds the enrollment.
        if (identities.DeploymentId is { } id)
        {
            // With an active deployment, only that organization is asked to refresh; without one,
            // the general wake signal is set.
            wake.RequestOrganizationRefresh(id);
        }
        else
        {
            wake.Set();
        }
        return new(true, "Machine control is configured.", MachineManagementPublicKey: publicKey);
    }

    private async Task<TunnelServiceResponse> SelectEnrollmentAsync(Guid id, CancellationToken ct)
    {
        // Remembered so that a failed or timed-out verification can switch the store and catalog
        // back.
        var previous = identities.DeploymentId;
        await identities.SelectEnrollmentAsync(id, ct);
        catalog.SelectDeployment(id);
        try
        {
            // The control worker confirms or rejects the selection at the organization's check-in.
            var verification = selection.BeginAsync(identities.ActiveEnrollmentId!.Value, TimeSpan.FromSeconds(30), ct);
            wake.RequestOrganizationRefresh(id);
            await verification;
        }
        catch when (previous is { } restored && restored != id)
        {
            // CancellationToken.None lets the previous organization be restored even when the
            // request itself was cancelled, and the original failure is rethrown. With no previous
            // selection, or when it was this same organization, the failure passes through and the
            // new selection stays.
            await identities.SelectEnrollmentAsync(restored, CancellationToken.None);
            catalog.SelectDeployment(restored);
            throw;
        }
        return new(true, "The organization was selected.", ActiveDeploymentId: id);
    }

    private async Task<TunnelServiceResponse> RemoveEnrollmentAsync(Guid id, CancellationToken ct)
    {
        // Nothing is removed here until the organization has accepted the signed removal.
        var (server, removal) = await identities.CreateEnrollmentRemovalRequestAsync(id, ct);
        using var reply = await ControlPlane.PostAsJsonAsync(new Uri(new Uri(server), "/api/machine-enrollment-removal"), removal, ct);
        // A non-success status yields no acknowledgment, which counts as unconfirmed; so does an
        // acknowledgment whose Succeeded is false.
        var acknowledgment = reply.IsSuccessStatusCode
            ? await reply.Content.ReadFromJsonAsync<MachineEnrollmentRemovalAcknowledgment>(ct)
            : null;
        if (acknowledgment?.Succeeded != true)
        {
            return new(false, acknowledgment?.Message ?? "The organization did not confirm the removal.");
        }
        // This runs only after confirmation. The tunnel goes down first, then the enrollment, its
        // keys and its catalog entry are removed. The catalog then switches to whichever
        // enrollment the store reports as active.
        await tunnels.DisconnectOrganizationAsync(id, ct);
        var active = await identities.RemoveEnrollmentAsync(id, ct);
        await keys.RemoveDeploymentAsync(id, ct);
        catalog.RemoveDeployment(id);
        catalog.SelectDeployment(active);
        return new(true, "The organization was removed from this computer.", ActiveDeploymentId: active);
    }

    private async Task<IReadOnlyList<OrganizationConnectionInformation>> ListConnectionsAsync(string sid, CancellationToken ct)
    {
        var rows = new List<OrganizationConnectionInformation>();
        // Read once for the whole listing. A missing entry for a user and organization defaults to
        // allowed.
        var autoConnect = ReadAutoConnect();
        foreach (var organization in identities.GetEnrollments())
        {
            if (organization.DeploymentId is not { } id)
            {
                continue;
            }
            var snapshot = catalog.CreateDeploymentSnapshot(id);
            var status = await tunnels.GetOrganizationTrafficAsync(id, ct);
            var allowed = snapshot.AuthorizedProfileIds(sid);
            var intent = persistence.Find(sid, id);
            // Only profiles this user is authorized for are listed, one row each, so an
            // organization with none of them contributes no rows.
            foreach (var profile in snapshot.GetClientProfileInformation().Where(item => allowed.Contains(item.ProfileId)))
            {
                // installed compares the row with the organization's active profile. The verified
                // flag and the traffic counters are reported only on the installed row.
                var installed = status.ActiveProfileId == profile.ProfileId;
                var canConnect = snapshot.AuthorizeLocalActivation(sid, profile.ProfileId, status.ActiveProfileId,
                    out _, out _, out var reason);
                // kept marks the row of the profile the user chose to keep connected. Its paused
                // flag and status text come from that choice.
                var kept = intent is not null && intent.ProfileId == profile.ProfileId;
                rows.Add(new(id, organization.OrganizationName, profile.ProfileId, profile.DisplayName, installed,
                    installed && status.TunnelConnectivityVerified == true,
                    installed ? status.BytesReceived : null, installed ? status.BytesSent : null,
                    canConnect, snapshot.AuthorizeLocalDisconnect(sid, profile.ProfileId, out _),
                    snapshot.AllowConcurrentVpnConnections, autoConnect.GetValueOrDefault($"{sid}|{id}", true),
                    profile.AutoConnect, reason, kept, kept && intent!.Paused, kept ? persistence.Status(intent!) : null!));
            }
        }
        return rows;
    }

    private TunnelServiceResponse SetPersistentConnection(TunnelServiceRequest request, string sid)
    {
        var id = Deployment(request);
        var profileId = Required(request.ProfileId);
        var keep = Required(request.KeepConnected);
        // Turning keep-connected on requires the profile to be authorized now and marked as
        // allowing persistent connections. Turning it off is recorded without these checks.
        if (keep)
        {
            if (!catalog.CreateDeploymentSnapshot(id).TryAuthorizeActivation(sid, profileId, out var profile, out _, out var error))
            {
                return Refusal(error);
            }
            if (profile.Authorization?.AllowPersistentConnection != true)
            {
                return new(false, "This VPN profile does not allow keeping the connection on.");
            }
        }
        persistence.Set(sid, id, profileId, keep);
        return new(true, keep ? "The connection will be kept on." : "Keep connected is off.");
    }

    private TunnelServiceResponse PausePersistentConnections(string sid, Guid? id)
    {
        persistence.Pause(sid, id);
        return new(true, "Keep-connected choices are paused.");
    }

    /// <summary>
    /// Stored in the key store's state directory, next to the machine's other state.
    /// </summary>
    private string AutoConnectPath => Path.Combine(keys.StateDirectory, "organization-auto-connect.json");

    /// <summary>
    /// Each user's choice per organization, keyed "SID|deployment"; an absent choice allows it.
    /// </summary>
    private Dictionary<string, bool> ReadAutoConnect() => DurableEnrollmentFile.Read(AutoConnectPath) is { } raw
        ? JsonSerializer.Deserialize<Dictionary<string, bool>>(raw) ?? []
        : [];

    private TunnelServiceResponse SetAutoConnect(string sid, Guid id, bool allowed)
    {
        lock (autoConnectLock)
        {
            // The whole map is reread inside the lock, so choices of other users and organizations
            // survive the rewrite. For example, setting false for one user and deployment adds or
            // overwrites only that one key.
            var choices = ReadAutoConnect();
            choices[$"{sid}|{id}"] = allowed;
            DurableEnrollmentFile.Write(AutoConnectPath, JsonSerializer.Serialize(choices));
        }
        return new(true, allowed ? "Automatic connection is allowed." : "Automatic connection is off.");
    }

    private async Task<TunnelServiceResponse> DisableConcurrencyAsync(CancellationToken ct)
    {
        // The controller does the work, and the message reports the disconnect as part of the same
        // step.
        await tunnels.DisableConcurrencyAsync(ct);
        return new(true, "Concurrent connections are disabled and all connections were disconnected.");
    }
}
