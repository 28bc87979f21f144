/*
 * Keeps the tray client's per-organization state in a state file on disk and sits between the UI,
 * a local tunnel service reached over a named pipe, and a SignalR hub at the control plane. The
 * constructor loads the state catalog, selects the active state and points the tunnel service's
 * deployment lookup at it. It also rewrites the file when the load needed migration or the client
 * version changed. Public methods read or change `state` and then call SaveState, and events tell
 * the UI about updates, reconnects and results. Identity operations take an expected deployment id
 * and return an organization-changed result whenever the active deployment no longer matches,
 * checking again after each await.
 */
using System.IO;
using System.Net.Http.Json;
using Drive.Vpn.Windows.Contracts;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Identity.Client;
namespace Drive.Vpn.Windows.Tray;
internal sealed partial class ControlPlaneClient
{
    internal const int CurrentStateSchemaVersion = 2;
    /// <summary>
    /// Single-permit gate for check-ins and identity operations. Callers acquire it with
    /// CheckInLockTimeout, so a busy client returns a "try again" failure instead of queuing
    /// without limit.
    /// </summary>
    private readonly SemaphoreSlim checkInLock = new(1, 1);
    private readonly object stateFileLock = new();
    private readonly string statePath;
    /// <summary>
    /// When this is true at the end of construction, the constructor calls SaveState so the loaded
    /// state is written back to the file.
    /// </summary>
    private bool loadedPlaintextState;
    private bool localStatePurged;
    private readonly SemaphoreSlim tunnelOperationLock = new(1, 1);
    private readonly SemaphoreSlim tunnelStateRefreshLock = new(1, 1);
    private readonly SemaphoreSlim clientUpdateLock = new(1, 1);
    private readonly LifecycleCommandRunner lifecycleCommandRunner = new();
    private readonly TunnelServiceClient tunnelServiceClient;
    private readonly EntraAuthenticationClient entraAuthenticationClient;
    /// <summary>
    /// Holds the states of every known organization. `state` is the entry that GetActiveState
    /// picked, and most members read and change only that entry.
    /// </summary>
    private ClientStateCatalog stateCatalog = new();
    private ClientState state;
    /// <summary>
    /// Cached hub connection. GetSnapshot reports Connected as Recovering whenever this connection
    /// is not in the Connected state.
    /// </summary>
    private HubConnection? hubConnection;
    private string? hubEndpoint;
    private Guid? hubDeploymentId;
    private CancellationTokenSource? scheduledReconnectCancellation;
    private CancellationTokenSource? automaticConnectRecoveryCancellation;
    private bool preLogonHandoverPending;
    private CancellationTokenSource? handshakeConfirmationCancellation;
    private CancellationTokenSource? clientUpdateCancellation;
    private string? activeClientUpdateVersion;
    private bool tunnelServiceAvailable;
    private string tunnelServiceStatus = "The DRIVE VPN tunnel service has not been checked yet.";
    private long? tunnelBytesReceived;
    private long? tunnelBytesSent;
    private (bool Enabled, Guid? ProfileId)? lastReportedConnectionState;
    private DateTimeOffset? lastConnectionReportAtUtc;
    private DateTimeOffset? lastServerConnectionQueryAtUtc;
    private ServerConnectionStatus? serverConnectionStatus;
    /// <summary>
    /// Counts only together with runtimeVerifiedProfileId. GetSnapshot treats connectivity as
    /// verified at runtime only when both are set and the id equals the active profile.
    /// </summary>
    private bool runtimeConnectivityVerified;
    private Guid? runtimeVerifiedProfileId;
    private Guid? pendingPostConnectProfileId;
    private NetworkQualityObservation? brokerNetworkQuality;
    private FabricDetectionObservation? brokerFabricObservation;
    private DateTimeOffset? lastReportedFabricObservationAtUtc;
    private HubConnection? lastFabricReportConnection;
    /// <summary>
    /// These placeholder texts are shown in snapshots until fabric detection replaces them.
    /// </summary>
    private string fabricState = "Indeterminate";
    private string fabricDetail = "Fabric detection has not completed.";
    private string machineEnrollmentState = MachineEnrollmentStates.NotEnrolled;
    /// <summary>
    /// Command-line switches that select the elevated machine-level modes: enrollment from a file,
    /// deployment selection and deployment removal.
    /// </summary>
    internal const string ElevatedEnrollmentArgument = "--enroll-machine-file";
    internal const string ElevatedSelectionArgument = "--select-machine-deployment";
    internal const string ElevatedRemovalArgument = "--remove-machine-deployment";
    private const string ClientUpdateLaunchedReason = "ClientUpdateLaunched";

    public event EventHandler<ProfileUpdateNotification>? ProfileUpdateNotification;
    public event EventHandler<ClientUpdateNotification>? ClientUpdateNotification;
    public event EventHandler? ClientUpdateShutdownRequested;
    public event EventHandler<ClientActionNotification>? ClientActionNotification;
    public event EventHandler? ClientOpenRequested;
    public event EventHandler? ClientRestartRequested;
    public event EventHandler? ConnectionStateChanged;
    public event EventHandler? ActivityLogChanged;
    public event EventHandler<ClientOperationResult>? CheckInSucceeded;
    public event EventHandler<bool>? ClientNotificationSuppressionChanged;
    /// <summary>
    /// Callbacks supplied by the UI. When one is null, the sign-in flow that needs it stops with a
    /// failure message and does not call the hub.
    /// </summary>
    public Func<IndividualCredentialPromptRequest, Task<IndividualCredentialInput?>>? IndividualCredentialPrompt { get; set; }
    public Func<
        IndividualCredentialMfaPromptRequest,
        Task<IndividualCredentialMfaPromptResponse?>>? IndividualCredentialMfaPrompt { get; set; }
    public Func<IndividualCredentialPasswordChangePromptRequest, Task<string?>>? IndividualCredentialPasswordChangePrompt { get; set; }

    public ControlPlaneClient(
        string? statePath = null,
        Func<IntPtr>? parentWindowProvider = null,
        TunnelServiceClient? tunnelServiceClient = null)
    {
        // When no client is injected, the tunnel service is reached on the protocol's default pipe
        // name.
        this.tunnelServiceClient = tunnelServiceClient ?? new TunnelServiceClient(TunnelServiceProtocol.PipeName);
        // By default the path is LocalApplicationData\DRIVE VPN\client-state.json. The Entra token
        // cache is placed in the same directory as entra-token-cache.bin.
        this.statePath = statePath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DRIVE VPN",
            "client-state.json");
        // The null-forgiving operator assumes statePath has a directory part. A bare file name
        // would give an empty directory, and the cache would then resolve against the working
        // directory.
        var tokenCachePath = Path.Combine(Path.GetDirectoryName(this.statePath)!, "entra-token-cache.bin");
        entraAuthenticationClient = new EntraAuthenticationClient(
            tokenCachePath,
            parentWindowProvider ?? (static () => IntPtr.Zero));
        // Checked before loading so a first run, with no file, can be told apart from an existing
        // install. Only an existing install can report a completed update.
        var loadedExistingState = File.Exists(this.statePath);
        stateCatalog = LoadStateCatalog();
        state = GetActiveState(stateCatalog);
        // The lambda reads the `state` field each time it is called, so a later switch of the
        // active organization is seen without rewiring the provider.
        this.tunnelServiceClient.DeploymentIdProvider = () => state.DeploymentId;
        var currentClientVersion = SystemInventory.ClientVersion;
        // Example: the stored version is "1.4.0" and the running version is "1.5.0", so
        // successfulUpdateVersion becomes "1.5.0". A blank stored version in an existing file
        // counts as an update too. The comparison ignores case.
        if (loadedExistingState && (
            string.IsNullOrWhiteSpace(stateCatalog.LastObservedClientVersion)
            || !string.Equals(stateCatalog.LastObservedClientVersion, currentClientVersion, StringComparison.OrdinalIgnoreCase)))
            successfulUpdateVersion = currentClientVersion;
        // This is also true on a first run, because the stored version is null and
        // string.Equals(null, current) returns false. A fresh install therefore writes its state
        // file right away.
        var clientVersionChanged = !string.Equals(
            stateCatalog.LastObservedClientVersion,
            currentClientVersion,
            StringComparison.OrdinalIgnoreCase);
        stateCatalog.LastObservedClientVersion = currentClientVersion;
        var migratedActivityEncoding = false;
        // `|=` does not short-circuit, so NormalizeActivityLog runs on every state in the catalog,
        // not just until the first one changes.
        foreach (var candidateState in stateCatalog.States)
            migratedActivityEncoding |= NormalizeActivityLog(candidateState);
        // The file is rewritten only when something changed: a plaintext load, a migrated activity
        // log or a new client version.
        if (loadedPlaintextState || migratedActivityEncoding || clientVersionChanged)
            SaveState();
        // Applies the active organization's diagnostics window. A later switch of organization
        // does not update it from this constructor.
        ClientDiagnosticLog.SetEnabledUntil(state.DetailedDiagnosticsUntilUtc);
    }

    public ClientSettings GetSettings()
    {
        // Reports only whether an invitation code and a management key exist, never their values.
        return new ClientSettings(
            state.ServerAddress,
            state.DeviceIdentifier,
            state.ProtectedInvitationCode is not null,
            state.AutoReconnectOnProfileUpdate,
            !string.IsNullOrWhiteSpace(state.ManagementPublicKey));
    }

    public void RecordUserNotification(string message)
    {
        RecordActivity(message);
        SaveState();
    }

    public bool HasAuthorizedDevice => state.HasAuthorizedDevice;

    public Guid? ActiveDeploymentId => state.DeploymentId;

    public Task<TunnelServiceResponse> GetOrganizationConnectionsAsync() =>
        tunnelServiceClient.OrganizationCommandAsync(new TunnelServiceRequest(TunnelServiceCommand.ListOrganizationConnections));

    public Task<TunnelServiceResponse> ControlOrganizationConnectionAsync(TunnelServiceRequest request) =>
        tunnelServiceClient.OrganizationCommandAsync(request);

    public bool SuppressClientNotifications => state.SuppressClientNotifications;
    private string? successfulUpdateVersion;

    /// <summary>
    /// Interlocked.Exchange returns the pending version and clears it in one step. Only the first
    /// caller gets the value and every later call gets null, so an "update succeeded" notice is
    /// shown at most once.
    /// </summary>
    public string? ConsumeSuccessfulUpdateVersion() => Interlocked.Exchange(ref successfulUpdateVersion, null);

    /// <summary>
    /// No update is ever started here. A matching deployment always gets the "managed by
    /// organization" failure, and a different deployment gets the organization-changed result.
    /// </summary>
    public Task<ClientOperationResult> RequestClientUpdateAsync(Guid? expectedDeploymentId) =>
        Task.FromResult(!IsActiveDeployment(expectedDeploymentId)
            ? OrganizationChangedResult()
            : ClientOperationResult.Failure("Updates are managed for this computer by its designated organization. Request the release from that organization's Client updates page. No Windows or DRIVE sign-in is required for installation."));

    public async Task<ClientOperationResult> CancelClientUpdateAsync()
    {
        try
        {
            // The local update wait is canceled first and the tunnel service is asked second. The
            // local wait stops even if the service request later fails.
            Volatile.Read(ref clientUpdateCancellation)?.Cancel();
            var response = await tunnelServiceClient.CancelClientUpdateAsync().ConfigureAwait(false);
            var message = response.Succeeded
                ? "Client update cancellation requested."
                : response.Message;
            RecordActivity(message);
            SaveState();
            // When no update version is being tracked, the notification names "Client". The status
            // is "Canceled" on success and "Failed" otherwise.
            ClientUpdateNotification?.Invoke(
                this,
                new ClientUpdateNotification(
                    activeClientUpdateVersion ?? "Client",
                    response.Succeeded,
                    message,
                    response.Succeeded ? "Canceled" : "Failed"));
            return response.Succeeded
                ? ClientOperationResult.Success(message)
                : ClientOperationResult.Failure(message);
        }
        catch (Exception exception)
        {
            // When an exception occurs it is logged and a generic failure is returned. No activity
            // entry, save or update notification happens on this path.
            DevelopmentLog.WriteException("Cancel client update", exception);
            return ClientOperationResult.Failure("The client update cancellation could not be completed.");
        }
    }

    public bool IsCheckInDue(DateTimeOffset observedAtUtc)
    {
        // A client with no server address is never due for a check-in.
        if (string.IsNullOrWhiteSpace(state.ServerAddress))
            return false;

        // The interval is 0.5 minutes (30 seconds) while enrollment is pending, a pre-logon
        // handover is waiting on allowed unsuppressed access, the device is unauthorized or
        // machine control setup is required. It is 15 minutes with no profiles. Otherwise it is
        // the smallest profile interval, but at least 1: profiles at 10 and 5 give 5, and a
        // profile at 0 gives 1.
        var intervalMinutes = state.IsEnrollmentPending
            || (preLogonHandoverPending
                && state.VpnAccessAllowed
                && !state.AutomaticConnectSuppressed)
            || !state.HasAuthorizedDevice
            || state.AuthorizationState.Contains("machine control setup required", StringComparison.OrdinalIgnoreCase)
            ? 0.5
            : state.AvailableProfiles.Count == 0
            ? 15
            : Math.Max(1, state.AvailableProfiles.Min(profile => profile.UpdateIntervalMinutes));
        // A check-in is due when none has happened yet, or when the last one was at or before the
        // observed time minus the interval. With a 5-minute interval, a check-in at 12:00 becomes
        // due at 12:05 exactly.
        return state.LastCheckInAtUtc is null
            || state.LastCheckInAtUtc <= observedAtUtc.AddMinutes(-intervalMinutes);
    }

    public ClientWindowPlacement GetWindowPlacement() => state.WindowPlacement;

    public void SaveWindowPlacement(ClientWindowPlacement placement)
    {
        // A placement that compares equal to the stored one returns early, so the file is not
        // rewritten.
        if (state.WindowPlacement == placement)
            return;

        state.WindowPlacement = placement;
        SaveState();
    }

    public void SetAutoReconnectOnProfileUpdate(bool enabled)
    {
        state.AutoReconnectOnProfileUpdate = enabled;
        RecordActivity($"Automatic profile-update reconnects {(enabled ? "enabled" : "disabled")} for this user.");
        // SingleOrDefault throws if more than one profile has the pending update id. It returns
        // null when none does, and then no reconnect decision is made.
        var pendingProfile = state.AvailableProfiles.SingleOrDefault(profile => profile.ProfileId == state.PendingProfileUpdateId);
        if (pendingProfile is not null && IsReadyToConnect(pendingProfile))
        {
            // The policy decides from the active and pending tunnel revisions, the profile's force
            // flag, the setting just chosen and the profile's delay whether to reconnect
            // automatically and after how many seconds.
            var reconnectDecision = ProfileUpdateReconnectPolicy.Evaluate(
                state.ActiveTunnelConfigurationRevision,
                pendingProfile.TunnelConfigurationRevision,
                pendingProfile.ForceReconnectOnUpdate,
                enabled,
                pendingProfile.ReconnectDelaySeconds);
            if (reconnectDecision.ReconnectAutomatically)
            {
                // An already scheduled reconnect is kept as it is. It is not rescheduled and no
                // second notification is raised.
                if (state.PendingReconnectAtUtc is null)
                {
                    ScheduleReconnect(pendingProfile, reconnectDecision.DelaySeconds);
                    var automaticActionMessage =
                        $"{pendingProfile.DisplayName} will reconnect in {reconnectDecision.DelaySeconds} seconds.";
                    // The notification carries state.PendingReconnectAtUtc as it reads after
                    // ScheduleReconnect returns.
                    ProfileUpdateNotification?.Invoke(
                        this,
                        new ProfileUpdateNotification(
                            automaticActionMessage,
                            state.PendingReconnectAtUtc,
                            reconnectDecision.IsForced));
                }
            }
            else if (state.PendingReconnectAtUtc is not null)
            {
                // Turning reconnects off stops the scheduled timer and clears the stored
                // timestamp, so a restored state cannot bring the reconnect back.
                CancelScheduledReconnect();
                state.PendingReconnectAtUtc = null;
                ProfileUpdateNotification?.Invoke(
                    this,
                    new ProfileUpdateNotification(
                        $"Automatic reconnect canceled for {pendingProfile.DisplayName}. Reconnect when ready.",
                        null,
                        false));
            }
        }

        // The state is saved on every path, because the setting and the activity entry changed
        // even when no profile update is pending.
        SaveState();
    }

    /// <summary>
    /// A pending enrollment already counts as enrolled.
    /// </summary>
    internal bool IsMachineEnrolled =>
        machineEnrollmentState is MachineEnrollmentStates.Enrolled or MachineEnrollmentStates.Pending;

    public ClientSnapshot GetSnapshot()
    {
        // Reading a snapshot has a side effect. Example: the client is Connected, its lease
        // expired at 10:00 and the snapshot is taken at 10:01. The state becomes Disabled, the
        // start time and lease are cleared, the change is recorded and the file is saved.
        if (state is { ConnectionState: ClientConnectionState.Connected or ClientConnectionState.Recovering, EnablementLeaseExpiresAtUtc: { } leaseExpiresAt } && leaseExpiresAt <= DateTimeOffset.UtcNow)
        {
            state.ConnectionState = ClientConnectionState.Disabled;
            state.ConnectionStartedAtUtc = null;
            state.EnablementLeaseExpiresAtUtc = null;
            state.LastDecision = "The server authorization lease expired.";
            RecordActivity("Authorization lease expired.");
            SaveState();
        }
        // The reported state can differ from the stored one. Connected is shown as Recovering for
        // a non-simulation profile when the connectivity policy does not confirm the tunnel or the
        // hub connection is down. The stored state is not changed.
        var reportedConnectionState = state.ConnectionState;
        var activeProfile = state.AvailableProfiles.FirstOrDefault(profile => profile.ProfileId == state.ActiveProfileId);
        if (reportedConnectionState is ClientConnectionState.Connected
            && activeProfile?.IsSimulationMode is not true
            && (!TunnelConnectivityPolicy.IsVerified(
                    state.ActiveProfileId,
                    runtimeConnectivityVerified
                        && runtimeVerifiedProfileId == state.ActiveProfileId,
                    serverConnectionStatus,
                    DateTimeOffset.UtcNow)
                || hubConnection?.State != HubConnectionState.Connected))
            reportedConnectionState = ClientConnectionState.Recovering;
        var connectedAt = state.ConnectionStartedAtUtc;
        // The duration is zero unless the reported state is Connected and a start time exists, so
        // a downgraded Recovering state shows no running timer.
        var connectedDuration = reportedConnectionState != ClientConnectionState.Connected || connectedAt is null
            ? TimeSpan.Zero
            : DateTimeOffset.UtcNow - connectedAt.Value;
        // `with` makes sanitized copies, so the stored profiles and log entries keep their
        // original text.
        var availableProfiles = state.AvailableProfiles
            .Select(profile => profile with { DisplayName = ClientDisplayText.Sanitize(profile.DisplayName) })
            .ToList();
        var activityLog = state.ActivityLog
            .Select(entry => entry with { Message = ClientDisplayText.Sanitize(entry.Message) })
            .ToList();
        // Broker network quality is included only when it belongs to the active deployment.
        // Otherwise it is left out as null.
        return new ClientSnapshot(
            state.DeviceIdentifier,
            state.ServerAddress,
            state.DeploymentId,
            ClientDisplayText.Sanitize(state.OrganizationName ?? string.Empty),
            state.LastCheckInAtUtc,
            state.CheckInCount,
            reportedConnectionState,
            state.ActiveProfileId,
            state.ConnectingProfileId,
            state.EnablementLeaseExpiresAtUtc,
            connectedDuration,
            tunnelBytesReceived,
            tunnelBytesSent,
            state.AuthorizationState,
            state.IsServerAuthorizationValidated,
            tunnelServiceAvailable,
            ClientDisplayText.Sanitize(tunnelServiceStatus),
            state.IsEnrollmentPending,
            IsMachineEnrolled,
            ClientDisplayText.Sanitize(state.LastDecision),
            state.PendingProfileUpdateId,
            state.PendingReconnectAtUtc,
            fabricState,
            ClientDisplayText.Sanitize(fabricDetail),
            state.MicrosoftEntraSessionActive,
            state.ClientIdentitySessionActive,
            ClientDisplayText.Sanitize(state.IdentityDisplayName ?? string.Empty),
            ClientDisplayText.Sanitize(state.IdentityEmailAddress ?? string.Empty),
            !string.IsNullOrWhiteSpace(state.EntraTenantId) && !string.IsNullOrWhiteSpace(state.EntraClientId),
            state.VpnAccessAllowed,
            state.AllowIdentitySignOut,
            availableProfiles,
            activityLog,
            brokerNetworkQuality?.DeploymentId == state.DeploymentId ? brokerNetworkQuality : null);
    }

    /// <summary>
    /// Steps run in this order: deployment check, configuration check, interactive authorization,
    /// session flags saved, machine session refresh, check-in, then automatic connect. If the
    /// check-in fails, the method reports failure, but the session flags stay set.
    /// </summary>
    public async Task<ClientOperationResult> SignInMicrosoftEntraAsync(Guid? expectedDeploymentId)
    {
        if (!IsActiveDeployment(expectedDeploymentId))
            return OrganizationChangedResult();
        if (string.IsNullOrWhiteSpace(state.EntraTenantId) || string.IsNullOrWhiteSpace(state.EntraClientId))
            return ClientOperationResult.Failure("Microsoft Entra ID sign-in is not configured by the control plane.");
        var authorization = await AuthorizeMicrosoftEntraUserAsync(null, true, true, false).ConfigureAwait(false);
        if (!authorization.Succeeded)
            return authorization;
        state.MicrosoftEntraSessionActive = true;
        state.ClientIdentitySessionActive = true;
        SaveState();
        await RefreshMachineSessionAsync().ConfigureAwait(false);
        var result = await CheckInCoreAsync(false, false).ConfigureAwait(false);
        if (!result.Succeeded)
            return ClientOperationResult.Failure("Microsoft Entra user authorized, but profile refresh failed: " + result.Message);
        // A null result from TryAutoConnectAsync gives the generic success text. Any other result
        // is appended to the message.
        var connectResult = await TryAutoConnectAsync().ConfigureAwait(false);
        return ClientOperationResult.Success(connectResult is null
            ? "Microsoft Entra user authorized. Eligible VPN profiles will connect without another sign-in."
            : "Microsoft Entra user authorized. " + connectResult);
    }

    /// <summary>
    /// Same sequence as SignInMicrosoftEntraAsync, except that the last authorization argument is
    /// true and no automatic connect is attempted afterwards.
    /// </summary>
    public async Task<ClientOperationResult> SignInAlternateMicrosoftEntraAsync(Guid? expectedDeploymentId)
    {
        if (!IsActiveDeployment(expectedDeploymentId))
            return OrganizationChangedResult();
        if (string.IsNullOrWhiteSpace(state.EntraTenantId) || string.IsNullOrWhiteSpace(state.EntraClientId))
            return ClientOperationResult.Failure("Microsoft Entra ID sign-in is not configured by the control plane.");
        var authorization = await AuthorizeMicrosoftEntraUserAsync(null, true, true, true).ConfigureAwait(false);
        if (!authorization.Succeeded)
            return authorization;
        state.MicrosoftEntraSessionActive = true;
        state.ClientIdentitySessionActive = true;
        SaveState();
        await RefreshMachineSessionAsync().ConfigureAwait(false);
        var result = await CheckInCoreAsync(false, false).ConfigureAwait(false);
        if (!result.Succeeded)
            return ClientOperationResult.Failure("Alternate Microsoft Entra account authorized, but profile refresh failed: " + result.Message);
        return ClientOperationResult.Success("Alternate Microsoft Entra account authorized.");
    }

    public async Task<ClientOperationResult> SignOutIdentityAsync(Guid? expectedDeploymentId)
    {
        // If the lock is not free within the timeout, the call fails at once and does not wait
        // behind another operation.
        if (!await checkInLock.WaitAsync(CheckInLockTimeout).ConfigureAwait(false))
            return ClientOperationResult.Failure("Another organization operation is still finishing. Wait a moment and try again.");
        // Declared outside the try so the server's message is still available after the lock is
        // released in finally.
        ClientIdentitySignOutResult result;
        try
        {
            if (!IsActiveDeployment(expectedDeploymentId))
                return OrganizationChangedResult();

            if (!TryGetControlPlaneEndpoint(state.ServerAddress, out var endpoint))
                return ClientOperationResult.Failure("The selected organization's control-plane address is invalid.");

            var connection = await GetHubConnectionAsync(endpoint).ConfigureAwait(false);
            if (!IsActiveHubConnection(connection, expectedDeploymentId))
                return OrganizationChangedResult();
            using var windowsIdentity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var windowsSecurityIdentifier = windowsIdentity.User?.Value;
            if (string.IsNullOrWhiteSpace(windowsSecurityIdentifier))
                return ClientOperationResult.Failure("The current Windows user could not be identified.");

            result = await InvokeHubAsync<ClientIdentitySignOutResult>(
                connection,
                "SignOutClientIdentity",
                HubInvocationTimeout,
                windowsSecurityIdentifier).ConfigureAwait(false);
            if (!result.Succeeded)
                return ClientOperationResult.Failure(result.Message);
            // The deployment is checked again after the hub call. If it changed, the server
            // sign-out has already happened, but local flags and connections are left alone.
            if (!IsActiveDeployment(expectedDeploymentId))
                return OrganizationChangedResult();
            // Persistent connections are paused only for the expected deployment. The tunnel
            // service's response is not examined.
            await ControlOrganizationConnectionAsync(new TunnelServiceRequest(
                    TunnelServiceCommand.PausePersistentConnections,
                    DeploymentId: expectedDeploymentId))
                .ConfigureAwait(false);
            // Both session flags and the cached identity details are cleared before saving, so
            // snapshots stop showing the signed-out user.
            state.MicrosoftEntraSessionActive = false;
            state.ClientIdentitySessionActive = false;
            state.IdentityDisplayName = null;
            state.IdentityEmailAddress = null;
            SaveState();
        }
        finally
        {
            checkInLock.Release();
        }

        // This check-in runs only after the lock has been released. Its result is ignored, and the
        // server's sign-out message is returned either way.
        await CheckInCoreAsync(false, false).ConfigureAwait(false);
        return ClientOperationResult.Success(result.Message);
    }

    public async Task<ClientOperationResult> SignInIndividualIdentityAsync(Guid? expectedDeploymentId)
    {
        if (!await checkInLock.WaitAsync(CheckInLockTimeout).ConfigureAwait(false))
            return ClientOperationResult.Failure("Another organization operation is still finishing. Wait a moment and try again.");
        try
        {
            if (!IsActiveDeployment(expectedDeploymentId))
                return OrganizationChangedResult();
            if (IndividualCredentialPrompt is null)
                return ClientOperationResult.Failure("The DRIVE credential prompt is unavailable.");
            if (!TryGetControlPlaneEndpoint(state.ServerAddress, out var endpoint))
                return ClientOperationResult.Failure("The selected organization's control-plane address is invalid.");

            var connection = await GetHubConnectionAsync(endpoint).ConfigureAwait(false);
            if (!IsActiveHubConnection(connection, expectedDeploymentId))
                return OrganizationChangedResult();
            using var windowsIdentity = System.Security.Principal.WindowsIdentity.GetCurrent();
            var windowsSecurityIdentifier = windowsIdentity.User?.Value;
            if (string.IsNullOrWhiteSpace(windowsSecurityIdentifier))
                return ClientOperationResult.Failure("The current Windows user could not be identified.");

            var promptRequest = CreateIndividualCredentialPromptRequest(expectedDeploymentId);
            // The prompt is awaited while checkInLock is still held. Other operations that try to
            // take the lock during this time fail after the timeout.
            var credentials = await IndividualCredentialPrompt(promptRequest).ConfigureAwait(false);
            if (credentials is null)
                return ClientOperationResult.Failure("DRIVE credential verification was canceled.");
            if (!IsActiveDeployment(expectedDeploymentId))
                return OrganizationChangedResult();

            var result = await InvokeHubAsync<IndividualCredentialAuthorizationResult>(
                    connection,
                    "AuthorizeIndividualCredentialIdentity",
                    HubAuthorizationTimeout,
                    new IndividualCredentialIdentityRequest(
                        windowsSecurityIdentifier,
                        credentials.EmailAddress,
                        credentials.Password))
                .ConfigureAwait(false);
            // When a password change is required, the user supplies a new password. The hub then
            // changes it using the old and new passwords, and authorization is retried with the
            // new one. The retried result goes through the shared checks below.
            if (result.RequiresPasswordChange)
            {
                if (IndividualCredentialPasswordChangePrompt is null)
                    return ClientOperationResult.Failure("The VPN password change prompt is unavailable.");
                var newPassword = await IndividualCredentialPasswordChangePrompt(
                    new IndividualCredentialPasswordChangePromptRequest(
                        promptRequest.OrganizationName,
                        result.Message)).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(newPassword))
                    return ClientOperationResult.Failure("VPN password change was canceled.");
                // The connection is checked before each hub call in this branch, so a change of
                // organization during the prompt or the change request stops the flow.
                if (!IsActiveHubConnection(connection, expectedDeploymentId))
                    return OrganizationChangedResult();
                result = await InvokeHubAsync<IndividualCredentialAuthorizationResult>(
                        connection,
                        "ChangeIndividualCredentialPassword",
                        HubAuthorizationTimeout,
                        new IndividualCredentialPasswordChangeRequest(
                            null,
                            windowsSecurityIdentifier,
                            credentials.EmailAddress,
                            credentials.Password,
                            newPassword)).ConfigureAwait(false);
                if (!result.Succeeded)
                    return ClientOperationResult.Failure(result.Message);
                if (!IsActiveHubConnection(connection, expectedDeploymentId))
                    return OrganizationChangedResult();
                result = await InvokeHubAsync<IndividualCredentialAuthorizationResult>(
                        connection,
                        "AuthorizeIndividualCredentialIdentity",
                        HubAuthorizationTimeout,
                        new IndividualCredentialIdentityRequest(
                            windowsSecurityIdentifier,
                            credentials.EmailAddress,
                            newPassword)).ConfigureAwait(false);
            }
            if (!IsActiveHubConnection(connection, expectedDeploymentId))
                return OrganizationChangedResult();
            if (!result.Succeeded)
                return result.CapacityFailure() ?? ClientOperationResult.Failure(result.Message);
            // The email address is stored for this deployment only after authorization has
            // succeeded.
            RememberIndividualCredentialEmail(expectedDeploymentId, credentials.EmailAddress);
        }
        finally
        {
            checkInLock.Release();
        }

        // Runs after the lock is released. The results of the refresh and the check-in are
        // ignored, so success is reported once the credentials were accepted.
        await RefreshMachineSessionAsync().ConfigureAwait(false);
        await CheckInCoreAsync(false, false).ConfigureAwait(false);
        return ClientOperationResult.Success("DRIVE credentials were verified for the selected organization.");
    }
}
