/*
 * Part of the tray's control-plane client: it keeps the tray's view of the connection in step with
 * the tunnel service, decides automatic connections, redeems user invitations, creates the device
 * key and runs the elevated half of machine enrollment actions. ReconcileTunnelServiceStateAsync
 * reads the service's status under the tunnel-state lock and updates the connection, fabric and
 * traffic fields. After releasing the lock, it raises ConnectionStateChanged and starts
 * post-connect commands. TryAutoConnectAsync runs inside a check-in that holds checkInLock, picks
 * one profile by priority and name, and hands over a pre-logon tunnel when needed. The elevated
 * helpers call the tunnel service themselves and return their message to the launching copy
 * through a result file, with the exit code as the success flag.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Tray;

internal sealed partial class ControlPlaneClient
{
    /// <summary>
    /// The public check-in always allows an automatic connection attempt.
    /// </summary>
    public Task<ClientOperationResult> CheckInAsync() =>
        CheckInCoreAsync(allowAutoConnect: true);

    /// <summary>
    /// Reads the tunnel service's state, then reports it to the control plane. The timeout bounds
    /// the service request.
    /// </summary>
    public async Task RefreshTunnelStateAsync(TimeSpan timeout)
    {
        await ReconcileTunnelServiceStateAsync(timeout).ConfigureAwait(false);
        await RefreshServerConnectionStatusAsync().ConfigureAwait(false);
        await ReportFabricObservationAsync().ConfigureAwait(false);
        await EnsureDeviceConnectionStateReportedAsync().ConfigureAwait(false);
    }

    private async Task ReconcileTunnelServiceStateAsync(TimeSpan? timeout = null)
    {
        // Chosen inside the lock but run only after it is released, like the change event, so
        // neither listeners nor lifecycle commands run while the lock is held.
        ClientVpnProfile? postConnectProfile = null;
        var connectionChanged = false;
        // Serializes refreshes so two status reads cannot interleave their writes to the shared
        // fields.
        await tunnelStateRefreshLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var status = await tunnelServiceClient.GetStatusAsync(timeout).ConfigureAwait(false);
            // Availability, the status message and the traffic counters are recorded even when the
            // request failed.
            tunnelServiceAvailable = status.Succeeded;
            tunnelServiceStatus = status.Message;
            tunnelBytesReceived = status.BytesReceived;
            tunnelBytesSent = status.BytesSent;
            // An unreachable service leaves the last known enrollment, fabric and connection.
            if (!status.Succeeded)
            {
                return;
            }

            // A status without an enrollment state is read as NotEnrolled.
            machineEnrollmentState = status.MachineEnrollmentState ?? MachineEnrollmentStates.NotEnrolled;
            fabricState = status.FabricState;
            fabricDetail = status.FabricDetail ?? string.Empty;
            brokerNetworkQuality = status.NetworkQuality;
            brokerFabricObservation = status.FabricDetection;
            preLogonHandoverPending = status.ActiveTunnelPreLogon == true;
            // A connect or disconnect still in flight settles first.
            if (status.TunnelOperationInProgress || state.ConnectionState == ClientConnectionState.Connecting)
            {
                return;
            }

            // Looked up before any change, so it describes the profile the tray considered active
            // when the refresh began.
            var localProfile = state.AvailableProfiles.FirstOrDefault(IsActiveProfile);
            if (status.ActiveProfileId is { } activeProfileId)
            {
                // The tray adopts the service's active profile when it was not connected or had
                // another profile. A change of profile also takes the service's revision and
                // resets the start time. For example, with the tray connected to A while the
                // service runs B, the tray's active profile becomes B and its start time becomes
                // now.
                if (state.ConnectionState != ClientConnectionState.Connected || state.ActiveProfileId != activeProfileId)
                {
                    if (state.ActiveProfileId != activeProfileId)
                    {
                        state.ActiveTunnelConfigurationRevision = status.ActiveTunnelConfigurationRevision;
                        state.ConnectionStartedAtUtc = null;
                    }
                    state.ConnectionState = ClientConnectionState.Connected;
                    state.ActiveProfileId = activeProfileId;
                    state.ConnectingProfileId = null;
                    state.ConnectionStartedAtUtc ??= DateTimeOffset.UtcNow;
                    RecordActivity("The tunnel service reports an active VPN connection.");
                    connectionChanged = true;
                }
                // A status without a verification flag keeps the last known value.
                if (status.TunnelConnectivityVerified is { } verified)
                {
                    runtimeConnectivityVerified = verified;
                    runtimeVerifiedProfileId = activeProfileId;
                }
                // Post-connect commands run once, when the tunnel they wait for is reported up.
                if (pendingPostConnectProfileId == activeProfileId && status.TunnelConnectivityVerified != false)
                {
                    // Cleared at once, so a later refresh cannot run the same commands again. An
                    // unknown connectivity result counts as up; only an explicit false holds the
                    // commands back.
                    pendingPostConnectProfileId = null;
                    postConnectProfile = state.AvailableProfiles.FirstOrDefault(IsActiveProfile);
                }
            }
            // Simulation and other profiles that the service does not run stay connected locally.
            else if (state.ConnectionState == ClientConnectionState.Connected
                && (localProfile is null
                    || !localProfile.IsSimulationMode && string.Equals(localProfile.Protocol, "WireGuard", StringComparison.Ordinal)))
            {
                // Reached when the service reports no active profile while the tray is connected,
                // and the tray's active profile is either unknown locally or a non-simulated
                // WireGuard profile.
                ClearActiveConnection();
                state.LastDecision = "The VPN tunnel is no longer active.";
                RecordActivity(state.LastDecision);
                connectionChanged = true;
            }
            if (connectionChanged)
            {
                SaveState();
            }
        }
        finally
        {
            tunnelStateRefreshLock.Release();
        }

        if (connectionChanged)
        {
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }
        if (postConnectProfile is not null)
        {
            // Observed in the background, so the refresh returns without waiting for the commands.
            BackgroundTaskObserver.Observe(
                RunLifecycleCommandsAsync(postConnectProfile, ClientLifecycleCommandPhase.PostConnect),
                "Post-connect lifecycle commands");
        }
    }

    /// <summary>
    /// Runs while checkInLock is held, so nothing here may take it. Returns the message of a
    /// connection attempt or a pre-logon disconnect, or null when neither was made.
    /// </summary>
    private async Task<string?> TryAutoConnectAsync()
    {
        // Each early exit records its reason as the automatic decision and returns it.
        if (!state.HasAuthorizedDevice || !state.VpnAccessAllowed)
        {
            return RecordAutomaticDecision("No automatic connection: this device has no VPN access.");
        }
        if (state.AutomaticConnectSuppressed)
        {
            // A still-valid suppression keeps the user's disconnect in force. Otherwise all three
            // suppression fields are cleared and saved before a candidate is chosen.
            if (await IsAutomaticConnectSuppressionStillValidAsync().ConfigureAwait(false))
            {
                return RecordAutomaticDecision("No automatic connection: the user disconnected, and the identity, profile and network are unchanged.");
            }
            // Something changed since the user disconnected, so that choice no longer applies.
            state.AutomaticConnectSuppressed = false;
            state.AutomaticConnectSuppressedReferenceProfileId = null;
            state.AutomaticConnectSuppressedFabricState = null;
            SaveState();
        }

        // A candidate must be an automatic user-session profile that is ready to connect. The
        // lowest priority value wins, and ties go to the display name, ignoring case.
        var candidate = state.AvailableProfiles
            .Where(profile => IsAutomaticConnectionCandidate(profile) && IsAutomaticUserSessionProfile(profile) && IsReadyToConnect(profile))
            .OrderBy(GetAutomaticConnectionPriority)
            .ThenBy(GetProfileDisplayName, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();
        // A pre-logon tunnel is handed over by the guarded rule, on the service's fabric state
        // once it computes one and otherwise on the tray's own detection over the candidate's
        // rules. The tray runs in the signed-in user's session, so a user is present.
        if (preLogonHandoverPending)
        {
            // The service's fabric state is used when it parses and is not Indeterminate.
            // Otherwise the tray runs its own detection with the candidate's off-fabric rules, or
            // with no rules when there is no candidate, and converts the result by name.
            var fabric = Enum.TryParse<FabricDetectionState>(fabricState, out var serviceFabric) && serviceFabric != FabricDetectionState.Indeterminate
                ? serviceFabric
                : Enum.Parse<FabricDetectionState>((await UnderlayFabricDetector.DetectAsync(
                    (candidate?.OffFabricDetectionRules ?? []).Select(ToMachineFabricDetectionRule)).ConfigureAwait(false)).State.ToString());
            // The last argument is true only when the client identity session is active and no
            // profile qualifies as an automatic user-session profile, whether ready or not.
            var handover = AutomaticTunnelHandoverPolicy.Decide(
                state.ConnectionState == ClientConnectionState.Connected,
                true,
                fabric,
                candidate is not null,
                state.ClientIdentitySessionActive && !state.AvailableProfiles.Any(profile => IsAutomaticConnectionCandidate(profile) && IsAutomaticUserSessionProfile(profile)));
            if (handover == GuardedHandoverAction.KeepPreLogonAndRetry)
            {
                return RecordAutomaticDecision("No automatic connection: the pre-logon connection is kept until the handover can be made.");
            }
            if (handover == GuardedHandoverAction.DisconnectPreLogon)
            {
                // Local state is cleared and the change raised only when the service confirms the
                // disconnect. Either way the outcome is recorded and returned.
                var response = await tunnelServiceClient.DisconnectAsync().ConfigureAwait(false);
                if (response.Succeeded)
                {
                    ClearActiveConnection();
                    SaveState();
                    ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
                }
                var handoverDecision = response.Succeeded
                    ? "The pre-logon connection was disconnected for the signed-in user."
                    : "The pre-logon connection was not disconnected: " + response.Message;
                RecordAutomaticDecision(handoverDecision);
                return handoverDecision;
            }
            // ReplaceWithUserProfile goes on to connect the candidate, which replaces the pre-logon
            // tunnel below.
        }
        if (candidate is null)
        {
            return RecordAutomaticDecision("No automatic connection: no assigned profile connects automatically.");
        }
        // Only a pre-logon tunnel gives way to the user's automatic profile.
        var activeScope = AutomaticTunnelHandoverPolicy.ResolveActiveScope(
            preLogonHandoverPending ? true : null,
            state.AvailableProfiles.FirstOrDefault(IsActiveProfile)?.ExecutionScope);
        // A connection in progress always blocks. An active connection blocks unless the policy
        // says the candidate should replace it, and an absent active profile is passed as
        // Guid.Empty.
        if (state.ConnectionState == ClientConnectionState.Connecting
            || state.ConnectionState == ClientConnectionState.Connected
            && !AutomaticTunnelHandoverPolicy.ShouldReplaceActiveProfile(true, activeScope, state.ActiveProfileId ?? Guid.Empty, candidate.ProfileId))
        {
            return RecordAutomaticDecision("No automatic connection: a VPN connection is already active.");
        }
        // The user's automatic-connect choice for this organization, kept by the tunnel service.
        if (tunnelServiceAvailable
            && ((await GetOrganizationConnectionsAsync().ConfigureAwait(false)).Connections ?? [])
                .Where(IsActiveDeploymentRow)
                .Any(DisallowsAutoConnect))
        {
            // Reached only when the service is available and a row of the active deployment
            // disallows automatic connection. With the service unreachable, this check is skipped.
            return RecordAutomaticDecision("No automatic connection: automatic connection is turned off for this organization.");
        }

        // The connect is non-interactive, does not wait for the gateway and carries the automatic
        // origin.
        var result = await ConnectProfileAsync(
                candidate.ProfileId,
                waitForGateway: false,
                allowInteractiveUserAuthentication: false,
                connectionOrigin: TunnelConnectionOrigins.UserAutomatic)
            .ConfigureAwait(false);
        // A retry is scheduled only for a failure whose message the recovery policy reads as the
        // tunnel service being unavailable; other failures are only recorded.
        if (!result.Succeeded && AutomaticConnectionRecoveryPolicy.IsTunnelServiceUnavailable(result.Message))
        {
            ScheduleAutomaticConnectRecovery();
        }
        var decision = result.Succeeded
            ? $"{candidate.DisplayName} was connected automatically."
            : $"{candidate.DisplayName} was not connected automatically: {result.Message}";
        RecordAutomaticDecision(decision);
        return decision;
    }

    /// <summary>
    /// Redeems a user invitation for the current Windows user at the active organization.
    /// </summary>
    private async Task<ClientOperationResult> RedeemUserInvitationAsync(string invitationCode)
    {
        // A link that starts the tray arrives before the first check-in, so the machine's active
        // enrollment is synchronized before the link's server is compared with the state's.
        await SynchronizeActiveMachineEnrollmentAsync().ConfigureAwait(false);
        // The invitation's scheme, host and port must equal the selected server address, compared
        // ignoring case, with one trailing slash on the stored address disregarded.
        if (!TryGetUserInvitationServerAddress(invitationCode, out var endpoint) ||
            !string.Equals(endpoint!.GetLeftPart(UriPartial.Authority), state.ServerAddress.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
        {
            return ClientOperationResult.Failure("This user invitation is for an organization that is not selected on this computer. Select that organization and open the invitation again.");
        }
        // The wait is bounded by CheckInLockTimeout; on timeout nothing is sent to the hub.
        if (!await checkInLock.WaitAsync(CheckInLockTimeout).ConfigureAwait(false))
        {
            return ClientOperationResult.Failure("Another organization operation is still finishing. Wait a moment and try again.");
        }
        UserInvitationRedemptionResult result;
        try
        {
            // Captured before the hub call, so the result is discarded when another organization
            // became active while the call ran.
            var expectedDeploymentId = state.DeploymentId;
            var connection = await GetHubConnectionAsync(endpoint).ConfigureAwait(false);
            // The SID of the user running the tray is sent with the code, and an unidentifiable
            // user fails before any hub call.
            using var windowsIdentity = WindowsIdentity.GetCurrent();
            var windowsSecurityIdentifier = windowsIdentity.User?.Value;
            if (string.IsNullOrWhiteSpace(windowsSecurityIdentifier))
            {
                return ClientOperationResult.Failure("The current Windows user could not be identified.");
            }

            result = await InvokeHubAsync<UserInvitationRedemptionResult>(
                    connection,
                    "RedeemUserInvitation",
                    HubAuthorizationTimeout,
                    new UserInvitationRedemptionRequest(invitationCode, windowsSecurityIdentifier))
                .ConfigureAwait(false);
            // When the connection is no longer the active one for the expected deployment, nothing
            // is recorded or saved.
            if (!IsActiveHubConnection(connection, expectedDeploymentId))
            {
                return OrganizationChangedResult();
            }
            RecordActivity(result.Succeeded
                ? "A user invitation was redeemed for the current Windows user."
                : "A user invitation was not accepted: " + result.Message);
            SaveState();
            if (!result.Succeeded)
            {
                return ClientOperationResult.Failure(result.Message);
            }
        }
        finally
        {
            // Released before the session refresh and the check-in below run.
            checkInLock.Release();
        }

        // The redeemed identity changes the assigned profiles, so they are fetched again.
        await RefreshMachineSessionAsync().ConfigureAwait(false);
        await CheckInCoreAsync(allowAutoConnect: true).ConfigureAwait(false);
        return ClientOperationResult.Success(result.Message);
    }

    private void GenerateDeviceKey()
    {
        // A fresh P-256 key. The PKCS#8 private key is stored only after DPAPI protection in the
        // current user's scope, and the public key is kept as base64 SubjectPublicKeyInfo.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        state.ProtectedPrivateKey = Convert.ToBase64String(
            ProtectedData.Protect(key.ExportPkcs8PrivateKey(), null, DataProtectionScope.CurrentUser));
        state.ManagementPublicKey = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
    }

    private static void TryDeleteFile(string path)
    {
        // Best-effort removal: I/O and access failures are ignored, and a missing file is not an
        // error for File.Delete.
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// The elevated copy's half of EnrollMachineElevatedAsync.
    /// </summary>
    internal static async Task<int> RunElevatedEnrollmentAsync(string invitationFilePath)
    {
        TunnelServiceResponse response;
        try
        {
            // The invitation is read from the file the launching copy wrote and trimmed. Only the
            // server's scheme, host and port go to the service, along with the code.
            var invitationCode = (await File.ReadAllTextAsync(invitationFilePath).ConfigureAwait(false)).Trim();
            response = TryGetInvitationServerAddress(invitationCode, out var endpoint)
                ? await new TunnelServiceClient().EnrollMachineAsync(endpoint!.GetLeftPart(UriPartial.Authority), invitationCode).ConfigureAwait(false)
                : new TunnelServiceResponse(false, "The invitation must contain HTTPS, or loopback HTTP for local development.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            response = new TunnelServiceResponse(false, "The invitation could not be read by the elevated process.");
        }
        // The result goes to the invitation path with .result appended.
        return await CompleteElevatedActionAsync(invitationFilePath + ".result", response).ConfigureAwait(false);
    }

    /// <summary>
    /// Launches the elevated copy to select or remove a machine enrollment, as
    /// EnrollMachineElevatedAsync does for enrollment. The full result path goes to the copy,
    /// which may run under another account with another temporary folder.
    /// </summary>
    private static async Task<TunnelServiceResponse> RunElevatedMachineEnrollmentActionAsync(string argument, Guid deploymentId)
    {
        // Built from the argument without its leading dashes and the deployment id in N format, so
        // each action and organization gets its own file. It is cleared before the launch so a
        // stale result cannot be read, and cleared again afterwards.
        var resultPath = GetElevatedActionResultPath(argument, deploymentId);
        TryDeleteFile(resultPath);
        try
        {
            return await RunElevatedCopyAsync(
                    resultPath,
                    "Administrator approval is required to change this computer's organizations.",
                    "The organization change completed.",
                    "The organization change did not complete.",
                    argument,
                    deploymentId.ToString(),
                    resultPath)
                .ConfigureAwait(false);
        }
        finally
        {
            TryDeleteFile(resultPath);
        }
    }

    /// <summary>
    /// The elevated copy's half of the selection and removal above.
    /// </summary>
    internal static async Task<int> RunElevatedMachineEnrollmentActionAsync(string argument, string deploymentId, string resultPath)
    {
        // An unparsable deployment id exits with 1 and writes no result file.
        if (!Guid.TryParse(deploymentId, out var id))
        {
            return 1;
        }
        // Any argument other than the removal one selects; the comparison ignores case.
        var removal = string.Equals(argument, ElevatedRemovalArgument, StringComparison.OrdinalIgnoreCase);
        var tunnelService = new TunnelServiceClient();
        var response = removal
            ? await tunnelService.RemoveMachineEnrollmentAsync(id).ConfigureAwait(false)
            : await tunnelService.SelectMachineEnrollmentAsync(id).ConfigureAwait(false);
        return await CompleteElevatedActionAsync(resultPath, response).ConfigureAwait(false);
    }

    private static string GetElevatedActionResultPath(string argument, Guid deploymentId) =>
        Path.Combine(Path.GetTempPath(), $"drive-vpn-{argument.TrimStart('-')}-{deploymentId:N}.result");

    /// <summary>
    /// Hands the message back through the result file and returns the exit code, 0 on success.
    /// </summary>
    private static async Task<int> CompleteElevatedActionAsync(string resultPath, TunnelServiceResponse response)
    {
        try
        {
            // A failure to write the result is ignored, and the exit code still reports success or
            // failure.
            await File.WriteAllTextAsync(resultPath, response.Message).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        return response.Succeeded ? 0 : 1;
    }
}
