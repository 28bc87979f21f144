/*
 * Manages a VPN profile's session from the tray. It verifies the user before a tunnel counts as
 * usable, confirms gateway connectivity after bring-up or reset, disconnects, and reacts when a
 * profile's tunnel configuration changes. Disconnect and reset take tunnelOperationLock, so they
 * never overlap each other or other holders of that lock. Handshake confirmation, scheduled
 * reconnect and automatic recovery each keep a CancellationTokenSource in a field, swapped with
 * Interlocked. A new run cancels the old one, and a run disposes its source only if the field
 * still holds it. Outcomes return as ClientOperationResult, are logged with RecordActivity,
 * persisted with SaveState and announced through events.
 */
using System.Net.Http.Json;
using Drive.Vpn.Windows.Contracts;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Drive.Vpn.Windows.Tray;

internal sealed partial class ControlPlaneClient
{
    /// <summary>
    /// Classifies a server error message as a machine profile catalog problem. It uses a
    /// case-insensitive substring match on any of three phrases, so it depends on the exact server
    /// wording.
    /// </summary>
    private static bool IsMachineCatalogSynchronizationError(string message)
    {
        return message.Contains("machine profile catalog", StringComparison.OrdinalIgnoreCase)
            || message.Contains("not authorized for the requested VPN profile", StringComparison.OrdinalIgnoreCase)
            || message.Contains("has not issued this VPN profile", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Starts connectivity confirmation without awaiting it, and BackgroundTaskObserver handles the
    /// returned task. Any earlier confirmation is cancelled, so after two quick resets only the
    /// second run may update state.
    /// </summary>
    private void StartHandshakeConfirmation(ClientVpnProfile profile)
    {
        var cancellation = new CancellationTokenSource();
        // Exchange hands back the previous source, which is cancelled but not disposed here.
        // Because the field no longer holds it, the previous run's finally block also leaves it
        // undisposed.
        System.Threading.Interlocked.Exchange(ref handshakeConfirmationCancellation, cancellation)?.Cancel();
        BackgroundTaskObserver.Observe(ConfirmWireGuardHandshakeAsync(profile, cancellation), "WireGuard handshake confirmation");
    }

    /// <summary>
    /// Waits for the tunnel service to report readiness. On success it marks the profile as
    /// verified. On failure it first reconciles with the tunnel service, then records the
    /// unverified state. Either way it persists state and raises ConnectionStateChanged.
    /// </summary>
    private async Task ConfirmWireGuardHandshakeAsync(ClientVpnProfile profile, CancellationTokenSource cancellation)
    {
        try
        {
            // This runs asynchronously so the UI returns to Connected immediately after bring-up.
            var readyResult = await tunnelServiceClient.WaitForConnectionReadyAsync().ConfigureAwait(false);
            // The wait can be long, so this check runs again after it. A cancelled run, a
            // disconnect or a switch to another profile all leave state untouched.
            if (cancellation.IsCancellationRequested ||
                state.ConnectionState != ClientConnectionState.Connected ||
                state.ActiveProfileId != profile.ProfileId)
            {
                return;
            }

            if (readyResult.Succeeded)
            {
                // runtimeConnectivityVerified is paired with runtimeVerifiedProfileId, so the flag
                // names the profile it was proven for.
                runtimeConnectivityVerified = true;
                runtimeVerifiedProfileId = profile.ProfileId;
                state.LastDecision = profile.DisplayName + " is connected and its secure connection is verified.";
                RecordActivity("Secure connection verification completed.");
                SaveState();
                ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Reconciliation can change ConnectionState or ActiveProfileId, which is why the same
            // three checks are repeated before the failure is written.
            await ReconcileTunnelServiceStateAsync().ConfigureAwait(false);
            if (cancellation.IsCancellationRequested ||
                state.ConnectionState != ClientConnectionState.Connected ||
                state.ActiveProfileId != profile.ProfileId)
            {
                return;
            }

            state.LastDecision = profile.DisplayName + " is active, but the secure connection could not be verified: " + readyResult.Message;
            runtimeConnectivityVerified = false;
            // Only the flag is cleared here; runtimeVerifiedProfileId keeps its earlier value.
            RecordActivity("The tunnel is installed, but gateway connectivity was not verified. Automatic tunnel recovery will retry.");
            SaveState();
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            // Any exception is caught so the observed task always completes. Exceptions from a run
            // that was already cancelled are not logged.
            if (!cancellation.IsCancellationRequested)
            {
                DevelopmentLog.WriteException("WireGuard handshake confirmation", exception);
            }
        }
        finally
        {
            // Clears the field and disposes the source only while this run is still current. If a
            // newer confirmation replaced it, the newer source stays in place and usable.
            if (ReferenceEquals(System.Threading.Interlocked.CompareExchange(ref handshakeConfirmationCancellation, null, cancellation), cancellation))
            {
                cancellation.Dispose();
            }
        }
    }
    /// <summary>
    /// Turns a TimeoutException from Entra verification into a failure result, with an activity
    /// entry and saved state; other exceptions propagate. The callee takes forceInteractive before
    /// allowInteractiveFallback, the reverse of this method's parameter order.
    /// </summary>
    private async Task<ClientOperationResult> AuthorizeMicrosoftEntraUserAsync(
        ClientVpnProfile profile,
        bool allowInteractiveFallback,
        bool forceInteractive = false,
        bool selectAlternateAccount = false)
    {
        try
        {
            // Complete identity verification before reporting or synchronizing a usable tunnel connection.
            return await VerifyMicrosoftEntraUserAsync(profile, forceInteractive, allowInteractiveFallback, selectAlternateAccount)
                .ConfigureAwait(false);
        }
        catch (TimeoutException exception)
        {
            RecordActivity("Microsoft Entra user verification timed out: " + exception.Message);
            SaveState();
            return ClientOperationResult.Failure(exception.Message);
        }
    }

    /// <summary>
    /// Same timeout handling as the Entra wrapper, applied to DRIVE credential verification.
    /// </summary>
    private async Task<ClientOperationResult> AuthorizeIndividualCredentialUserAsync(ClientVpnProfile profile, bool allowInteractiveFallback = true)
    {
        try
        {
            return await AuthorizeIndividualCredentialUserCoreAsync(profile, allowInteractiveFallback).ConfigureAwait(false);
        }
        catch (TimeoutException exception)
        {
            RecordActivity("DRIVE credential verification timed out: " + exception.Message);
            SaveState();
            return ClientOperationResult.Failure(exception.Message);
        }
    }

    /// <summary>
    /// Tries a retained server-side authorization first and prompts only when that does not
    /// succeed. It then authorizes with the entered credentials and retries while the machine
    /// session is out of sync. After that it handles a required password change and then MFA, and
    /// it remembers the email on success.
    /// </summary>
    private async Task<ClientOperationResult> AuthorizeIndividualCredentialUserCoreAsync(ClientVpnProfile profile, bool allowInteractiveFallback)
    {
        // Captured before any await, so IsActiveHubConnection can detect an organization switch
        // made while the hub calls or prompts were pending.
        var expectedDeploymentId = state.DeploymentId;
        if (!TryGetControlPlaneEndpoint(state.ServerAddress, out var controlPlaneEndpoint))
        {
            return ClientOperationResult.Failure("The selected organization's control-plane address is invalid.");
        }

        var connection = await GetHubConnectionAsync(controlPlaneEndpoint).ConfigureAwait(false);
        try
        {
            // A successful retained authorization returns at once, without any prompt.
            var retained = await InvokeHubAsync<IndividualCredentialAuthorizationResult>(
                connection,
                nameof(IControlPlaneHub.GetRetainedCredentialAuthorization),
                HubInvocationTimeout,
                profile.ProfileId).ConfigureAwait(false);
            if (!IsActiveHubConnection(connection, expectedDeploymentId))
            {
                return OrganizationChangedResult();
            }

            // A capacity failure is returned as-is and ends the flow, even when the retained
            // authorization would otherwise have failed over to prompting.
            var capacityFailure = retained.CapacityFailure();
            if (capacityFailure is not null)
            {
                return capacityFailure;
            }

            if (retained.Succeeded)
            {
                return ClientOperationResult.Success(retained.Message);
            }
        }
        catch (HubException)
        {
        }

        // A HubException from the retained lookup is swallowed and falls through here, just like
        // an unsuccessful retained result. Non-interactive callers stop at this point.
        if (!allowInteractiveFallback)
        {
            return ClientOperationResult.Failure("This profile requires interactive DRIVE credential verification. Select Connect to sign in.");
        }

        // All three prompts are checked up front, so the user is never asked for a password and
        // then left without a way to answer an MFA or password-change step.
        if (IndividualCredentialPrompt is null || IndividualCredentialMfaPrompt is null || IndividualCredentialPasswordChangePrompt is null)
        {
            return ClientOperationResult.Failure("The DRIVE credential prompt is unavailable.");
        }

        // The Windows account SID goes with every authorization, password-change and MFA request,
        // tying the result to this Windows user.
        using var identity = WindowsIdentity.GetCurrent();
        var securityIdentifier = identity.User?.Value;
        if (string.IsNullOrWhiteSpace(securityIdentifier))
        {
            return ClientOperationResult.Failure("The current Windows user could not be identified for DRIVE credential verification.");
        }

        var promptRequest = CreateIndividualCredentialPromptRequest(expectedDeploymentId);
        // A null result means the user closed the prompt.
        var credentials = await IndividualCredentialPrompt(promptRequest).ConfigureAwait(false);
        if (credentials is null)
        {
            return ClientOperationResult.Failure("DRIVE credential verification was canceled.");
        }
        // The prompt can wait on the user for any length of time, so the organization is checked
        // again before credentials are sent.
        if (!IsActiveHubConnection(connection, expectedDeploymentId))
        {
            return OrganizationChangedResult();
        }

        var result = await InvokeHubAsync<IndividualCredentialAuthorizationResult>(
            connection,
            nameof(IControlPlaneHub.AuthorizeIndividualCredentialUser),
            HubAuthorizationTimeout,
            new IndividualCredentialAuthorizationRequest(
                profile.ProfileId,
                securityIdentifier,
                credentials.EmailAddress,
                credentials.Password)).ConfigureAwait(false);
        // Retries only while the failure is the signed device check-in mismatch and there is no
        // capacity failure. Each pass refreshes the machine session, waits one second and
        // authorizes again. The budget is checked only before each pass, so the last pass can
        // finish after it runs out.
        var synchronizationDeadline = Stopwatch.StartNew();
        while (!result.Succeeded
            && result.CapacityFailure() is null
            && IsMachineSessionSynchronizationError(result.Message)
            && synchronizationDeadline.Elapsed < HubSessionSynchronizationBudget)
        {
            await InvokeHubAsync(
                connection,
                nameof(IControlPlaneHub.RefreshMachineSession),
                HubInvocationTimeout).ConfigureAwait(false);
            await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            result = await InvokeHubAsync<IndividualCredentialAuthorizationResult>(
                connection,
                nameof(IControlPlaneHub.AuthorizeIndividualCredentialUser),
                HubAuthorizationTimeout,
                new IndividualCredentialAuthorizationRequest(
                    profile.ProfileId,
                    securityIdentifier,
                    credentials.EmailAddress,
                    credentials.Password)).ConfigureAwait(false);
        }
        // After a successful password change, authorization runs again with the new password. That
        // result then goes through the MFA check below, like a first attempt.
        if (result.RequiresPasswordChange)
        {
            var newPassword = await IndividualCredentialPasswordChangePrompt(new IndividualCredentialPasswordChangePromptRequest(
                promptRequest.OrganizationName,
                result.Message)).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(newPassword))
            {
                return ClientOperationResult.Failure("VPN password change was canceled.");
            }

            result = await InvokeHubAsync<IndividualCredentialAuthorizationResult>(
                connection,
                nameof(IControlPlaneHub.ChangeIndividualCredentialPassword),
                HubAuthorizationTimeout,
                new IndividualCredentialPasswordChangeRequest(
                    profile.ProfileId,
                    securityIdentifier,
                    credentials.EmailAddress,
                    credentials.Password,
                    newPassword)).ConfigureAwait(false);
            if (!result.Succeeded)
            {
                return ClientOperationResult.Failure(result.Message);
            }

            result = await InvokeHubAsync<IndividualCredentialAuthorizationResult>(
                connection,
                nameof(IControlPlaneHub.AuthorizeIndividualCredentialUser),
                HubAuthorizationTimeout,
                new IndividualCredentialAuthorizationRequest(
                    profile.ProfileId,
                    securityIdentifier,
                    credentials.EmailAddress,
                    newPassword)).ConfigureAwait(false);
        }

        // MFA runs only when the server both requires it and supplies a challenge id.
        if (result.RequiresMfa && result.ChallengeId is { } challengeId)
        {
            // Set by the polling callback below and read after the prompt returns, because a
            // capacity denial seen while polling must end the flow.
            ClientOperationResult? mfaDenial = null;
            // The prompt gets a callback that polls the approval status. The callback returns true
            // once the challenge is approved or a capacity denial appears, so the prompt can close
            // on its own.
            var mfaResponse = await IndividualCredentialMfaPrompt(new IndividualCredentialMfaPromptRequest(
                promptRequest.OrganizationName,
                result.Message,
                async () =>
                {
                    var status = await InvokeHubAsync<IndividualCredentialAuthorizationResult>(
                        connection,
                        nameof(IControlPlaneHub.GetIndividualCredentialMfaApprovalStatus),
                        HubInvocationTimeout,
                        new IndividualCredentialMfaStatusRequest(
                            challengeId,
                            securityIdentifier)).ConfigureAwait(false);
                    mfaDenial = status.CapacityFailure();
                    return status.Succeeded || mfaDenial is not null;
                })).ConfigureAwait(false);
            if (mfaDenial is not null)
            {
                return mfaDenial;
            }

            // For email-link approval the status is fetched once more, and that response becomes
            // the final result.
            if (mfaResponse!.ApprovedWithEmailLink)
            {
                result = await InvokeHubAsync<IndividualCredentialAuthorizationResult>(
                    connection,
                    nameof(IControlPlaneHub.GetIndividualCredentialMfaApprovalStatus),
                    HubInvocationTimeout,
                    new IndividualCredentialMfaStatusRequest(
                        challengeId,
                        securityIdentifier)).ConfigureAwait(false);
            }
            else
            {
                // A blank code means the user cancelled; a code that is sent is trimmed first.
                if (string.IsNullOrWhiteSpace(mfaResponse.Code))
                {
                    return ClientOperationResult.Failure("Email MFA verification was canceled.");
                }

                result = await InvokeHubAsync<IndividualCredentialAuthorizationResult>(
                    connection,
                    nameof(IControlPlaneHub.VerifyIndividualCredentialMfa),
                    HubAuthorizationTimeout,
                    new IndividualCredentialMfaVerificationRequest(
                        challengeId,
                        securityIdentifier,
                        mfaResponse.Code.Trim())).ConfigureAwait(false);
            }
        }

        // The email is remembered for this deployment before the capacity check, so any succeeded
        // result stores it.
        if (result.Succeeded)
        {
            RememberIndividualCredentialEmail(expectedDeploymentId, credentials.EmailAddress);
        }
        // A capacity failure returns without an activity entry or a state save.
        var resultCapacityFailure = result.CapacityFailure();
        if (resultCapacityFailure is not null)
        {
            return resultCapacityFailure;
        }
        RecordActivity(result.Succeeded ? "DRIVE credential verification succeeded." : "DRIVE credential verification failed: " + result.Message);
        SaveState();
        return result.Succeeded
            ? ClientOperationResult.Success(result.Message)
            : ClientOperationResult.Failure(result.Message);
    }

    /// <summary>
    /// Detects the server message that the latest signed device check-in is needed; this triggers
    /// the refresh-and-retry loop above.
    /// </summary>
    private static bool IsMachineSessionSynchronizationError(string message)
    {
        return message.Contains("latest signed device check-in", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Serializes disconnect with the other tunnel operations that use tunnelOperationLock.
    /// </summary>
    public async Task<ClientOperationResult> DisconnectAsync()
    {
        await tunnelOperationLock.WaitAsync().ConfigureAwait(false);
        try
        {
            return await DisconnectCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            tunnelOperationLock.Release();
        }
    }

    private async Task<ClientOperationResult> DisconnectCoreAsync()
    {
        // Pending handshake confirmation is cancelled even when no connection is active.
        System.Threading.Interlocked.Exchange(ref handshakeConfirmationCancellation, null)?.Cancel();
        if (state.ConnectionState != ClientConnectionState.Connected)
        {
            return ClientOperationResult.Failure("No client connection is active.");
        }

        // Resolved before state is cleared, because the profile id is lost after that. It is null
        // when the active profile is no longer in the list.
        var activeProfile = state.AvailableProfiles.FirstOrDefault(profile => profile.ProfileId == state.ActiveProfileId);
        // Scheduled reconnects and automatic recovery are stopped before the tunnel service call,
        // so neither brings the tunnel back after this disconnect.
        CancelScheduledReconnect();
        CancelAutomaticConnectRecovery();
        var response = await tunnelServiceClient.DisconnectAsync().ConfigureAwait(false);
        // If the service refuses, local state is left as Connected.
        if (!response.Succeeded)
        {
            return ClientOperationResult.Failure(activeProfile is null ? response.Message : activeProfile.DisplayName + ": " + response.Message);
        }

        state.ConnectionState = ClientConnectionState.Disconnected;
        state.ConnectionStartedAtUtc = null;
        state.ActiveProfileId = null;
        pendingPostConnectProfileId = null;
        runtimeConnectivityVerified = false;
        serverConnectionStatus = null;

        // Explicit Disconnect suppresses automatic reconnect.
        state.AutomaticConnectSuppressed = true;
        // Along with the suppression flag, it saves the identity session, the profile, and the
        // underlay fabric state at the moment of disconnect.
        state.AutomaticConnectSuppressedIdentitySessionActive = state.ClientIdentitySessionActive;
        state.AutomaticConnectSuppressedReferenceProfileId = activeProfile?.ProfileId;
        // Runs fabric detection with the profile's off-fabric rules mapped one-to-one into
        // MachineFabricDetectionRule and stores the state's name. It is null when there is no
        // active profile.
        state.AutomaticConnectSuppressedFabricState = activeProfile is null
            ? null
            : (await UnderlayFabricDetector.DetectAsync(activeProfile.OffFabricDetectionRules.Select(rule =>
                new MachineFabricDetectionRule(
                    rule.RuleId,
                    rule.DisplayName,
                    rule.RuleType,
                    rule.Target,
                    rule.Port,
                    rule.IsEnabled))).ConfigureAwait(false))
                .State.ToString();
        state.LastDecision = "The client disconnected the active profile.";
        RecordActivity("Disconnected the active profile.");
        SaveState();
        // Observation and connection state are reported only after the new state is saved.
        await ReportFabricObservationAsync().ConfigureAwait(false);
        await EnsureDeviceConnectionStateReportedAsync().ConfigureAwait(false);

        // Post-disconnect commands run in the background, so the result below is returned without
        // waiting for them.
        if (activeProfile is not null)
        {
            BackgroundTaskObserver.Observe(
                RunLifecycleCommandsAsync(activeProfile, ClientLifecycleCommandPhase.PostDisconnect),
                "Post-disconnect lifecycle commands");
        }

        return ClientOperationResult.Success(activeProfile is null
            ? "The active VPN profile was disconnected."
            : activeProfile.DisplayName + " was disconnected.");
    }

    private Task RunLifecycleCommandsAsync(ClientVpnProfile profile, ClientLifecycleCommandPhase phase)
    {
        // Captures the current state object, so a replaced state ends the run. The runner skips a
        // hook that is already running for the same deployment, profile and phase.
        var commandState = state;
        return lifecycleCommandRunner.TryRunAsync(
            commandState.DeploymentId,
            profile.ProfileId,
            phase.ToString(),
            async () =>
            {
                // If the inner run throws, the "finished" notification is not recorded.
                RecordUserNotification(phase + " administrator script is waiting for an elevated execution slot.");
                ActivityLogChanged?.Invoke(this, EventArgs.Empty);
                await RunLifecycleCommandsAsync(commandState, profile, phase).ConfigureAwait(false);
                RecordUserNotification(phase + " administrator script finished.");
                ActivityLogChanged?.Invoke(this, EventArgs.Empty);
            });
    }

    /// <summary>
    /// Records the message as a user notification and raises ActivityLogChanged so the activity
    /// view refreshes.
    /// </summary>
    private void RecordLifecycleCommandActivity(string message)
    {
        RecordUserNotification(message);
        ActivityLogChanged?.Invoke(this, EventArgs.Empty);
    }

    private static string FormatLifecycleCommandActivityDescription(
        ClientLifecycleCommandPhase phase,
        ClientLifecycleCommand command)
    {
        // The command text goes through SanitizeDiagnosticText with a 512 limit before it appears
        // in activity.
        return $"{phase} command: {SanitizeDiagnosticText(command.Command, 512)}";
    }

    /// <summary>
    /// Cycles the running tunnel for the active profile under tunnelOperationLock. It refuses when
    /// there is no active profile, in simulation mode, or when local connect is not allowed.
    /// ConnectionState is left as it is, while verification is redone through
    /// StartHandshakeConfirmation.
    /// </summary>
    public async Task<ClientOperationResult> ResetActiveTunnelAsync()
    {
        await tunnelOperationLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var profile = state.AvailableProfiles.FirstOrDefault(item => item.ProfileId == state.ActiveProfileId);
            if (profile is null || profile.IsSimulationMode)
            {
                return ClientOperationResult.Failure("No production VPN tunnel is available to reset.");
            }

            if (!profile.AllowLocalConnect)
            {
                return ClientOperationResult.Failure("The administrator does not allow local connection resets for this profile.");
            }

            // Clears verification and the cached server status, including the last query time, so
            // nothing from before the reset is reused.
            runtimeConnectivityVerified = false;
            serverConnectionStatus = null;
            lastServerConnectionQueryAtUtc = null;
            RecordLifecycleCommandActivity($"Resetting the connection to {profile.DisplayName}.");
            var response = await tunnelServiceClient.CycleTunnelRuntimeAsync(
                profile.ProfileId,
                state.DeploymentId).ConfigureAwait(false);
            if (!response.Succeeded)
            {
                RecordLifecycleCommandActivity($"Connection reset failed: {response.Message}");
                return ClientOperationResult.Failure(response.Message);
            }

            // On success the start time is reset and post-connect handling is marked pending for
            // this profile.
            state.ConnectionStartedAtUtc = DateTimeOffset.UtcNow;
            pendingPostConnectProfileId = profile.ProfileId;
            // Clearing the last reported state makes the report call below send the connection
            // state again.
            lastReportedConnectionState = null;
            await ReportFabricObservationAsync().ConfigureAwait(false);
            await EnsureDeviceConnectionStateReportedAsync().ConfigureAwait(false);
            StartHandshakeConfirmation(profile);
            RecordLifecycleCommandActivity($"Reset the connection to {profile.DisplayName}; verifying gateway connectivity.");
            return ClientOperationResult.Success("Connection reset. Verifying gateway connectivity before reporting connected.");
        }
        finally
        {
            tunnelOperationLock.Release();
        }
    }

    /// <summary>
    /// Switching is a plain connect to the other profile, with the same off-fabric bypass option.
    /// </summary>
    public Task<ClientOperationResult> SwitchProfileAsync(Guid profileId, bool bypassOffFabricDetection = false)
    {
        return ConnectProfileAsync(profileId, bypassOffFabricDetection);
    }

    public Task<ClientOperationResult> ApplyPendingProfileUpdateAsync()
    {
        // Fails without touching the tunnel when no update is pending; otherwise it connects to
        // the pending profile.
        if (state.PendingProfileUpdateId is not { } profileId)
        {
            return Task.FromResult(ClientOperationResult.Failure("No profile update is waiting to be applied."));
        }

        return ConnectProfileAsync(profileId);
    }

    /// <summary>
    /// Compares the connected profile's tunnel configuration revision with the one being offered.
    /// It updates the pending-update fields and the reconnect schedule, and it returns a user
    /// message only when there is something new to announce, otherwise null.
    /// </summary>
    private string? ReconcileActiveProfileUpdate()
    {
        if (state.ConnectionState != ClientConnectionState.Connected || state.ActiveProfileId is not { } activeProfileId)
        {
            return null;
        }

        // SingleOrDefault throws if more than one profile in the list shares the active id.
        var availableProfile = state.AvailableProfiles.SingleOrDefault(item => item.ProfileId == activeProfileId);
        if (availableProfile is null)
        {
            return null;
        }

        // With no revision recorded yet, the offered revision is adopted as current and nothing is
        // treated as an update.
        if (string.IsNullOrWhiteSpace(state.ActiveTunnelConfigurationRevision))
        {
            state.ActiveTunnelConfigurationRevision = availableProfile.TunnelConfigurationRevision;
            return null;
        }

        // The policy decides whether there is an update, whether to reconnect automatically and
        // after what delay. It weighs a forced profile setting against the user's auto-reconnect
        // preference.
        var decision = ProfileUpdateReconnectPolicy.Evaluate(
            state.ActiveTunnelConfigurationRevision,
            availableProfile.TunnelConfigurationRevision,
            availableProfile.ForceReconnectOnUpdate,
            state.AutoReconnectOnProfileUpdate,
            availableProfile.ReconnectDelaySeconds);
        if (!decision.HasUpdate)
        {
            // With no update, a pending update for this profile is dropped along with any
            // scheduled reconnect.
            if (state.PendingProfileUpdateId == availableProfile.ProfileId)
            {
                CancelScheduledReconnect();
                state.PendingProfileUpdateId = null;
                state.PendingProfileTunnelConfigurationRevision = null;
                state.PendingReconnectAtUtc = null;
            }

            return null;
        }

        // PreLogon push is machine-owned — the tray must never prompt for reconnect
        // or auto reconnect to reinstall. Service-side convergence only.
        if (string.Equals(availableProfile.ExecutionScope, "PreLogon", StringComparison.Ordinal))
        {
            CancelScheduledReconnect();
            state.PendingProfileUpdateId = null;
            state.PendingProfileTunnelConfigurationRevision = null;
            state.PendingReconnectAtUtc = null;
            var preLogonMessage = availableProfile.DisplayName
                + " was updated. The system tunnel service is applying the pre-logon configuration.";
            RecordActivity(preLogonMessage);
            ProfileUpdateNotification?.Invoke(
                this,
                new ProfileUpdateNotification(preLogonMessage, null, availableProfile.ForceReconnectOnUpdate));
            return preLogonMessage;
        }

        // While the gateway is not ready, the update is kept pending with no reconnect time. The
        // notice is raised once per revision; later passes for the same revision return null.
        if (!IsReadyToConnect(availableProfile))
        {
            if (state.PendingProfileUpdateId == availableProfile.ProfileId
                && string.Equals(
                    state.PendingProfileTunnelConfigurationRevision,
                    availableProfile.TunnelConfigurationRevision,
                    StringComparison.Ordinal))
            {
                return null;
            }

            CancelScheduledReconnect();
            state.PendingProfileUpdateId = availableProfile.ProfileId;
            state.PendingProfileTunnelConfigurationRevision = availableProfile.TunnelConfigurationRevision;
            state.PendingReconnectAtUtc = null;
            var gatewayWaitingMessage = availableProfile.DisplayName
                + " was updated. Waiting for the VPN gateway before reconnecting.";
            RecordActivity(gatewayWaitingMessage);
            ProfileUpdateNotification?.Invoke(
                this,
                new ProfileUpdateNotification(gatewayWaitingMessage, null, availableProfile.ForceReconnectOnUpdate));
            return gatewayWaitingMessage;
        }

        // The same revision is already pending, so only the schedule is brought in line with the
        // decision. For example, after auto-reconnect is turned off, the scheduled reconnect is
        // cancelled.
        if (state.PendingProfileUpdateId == availableProfile.ProfileId
            && string.Equals(
                state.PendingProfileTunnelConfigurationRevision,
                availableProfile.TunnelConfigurationRevision,
                StringComparison.Ordinal))
        {
            if (decision.ReconnectAutomatically && state.PendingReconnectAtUtc is null)
            {
                ScheduleReconnect(availableProfile, decision.DelaySeconds);
            }
            else if (!decision.ReconnectAutomatically && state.PendingReconnectAtUtc is not null)
            {
                CancelScheduledReconnect();
                state.PendingReconnectAtUtc = null;
            }

            return null;
        }

        // A new revision replaces any earlier pending one, and its schedule is cancelled first.
        CancelScheduledReconnect();
        state.PendingProfileUpdateId = availableProfile.ProfileId;
        state.PendingProfileTunnelConfigurationRevision = availableProfile.TunnelConfigurationRevision;
        if (decision.ReconnectAutomatically)
        {
            ScheduleReconnect(availableProfile, decision.DelaySeconds);
            // With a delay of 30, the message reads that VPN will reconnect in 30 seconds.
            var message = $"{availableProfile.DisplayName} was updated. VPN will reconnect in {decision.DelaySeconds} seconds.";
            RecordActivity(message);
            ProfileUpdateNotification?.Invoke(this, new ProfileUpdateNotification(message, state.PendingReconnectAtUtc, decision.IsForced));
            return message;
        }

        // Without automatic reconnect the update waits for the user, who can apply it through
        // ApplyPendingProfileUpdateAsync.
        state.PendingReconnectAtUtc = null;
        var waitingMessage = availableProfile.DisplayName + " was updated. Reconnect when ready to apply the new VPN configuration.";
        RecordActivity(waitingMessage);
        ProfileUpdateNotification?.Invoke(this, new ProfileUpdateNotification(waitingMessage, null));
        return waitingMessage;
    }

    /// <summary>
    /// Cancels any earlier reconnect, stamps the due time and starts a delayed reconnect tied to
    /// this profile and revision.
    /// </summary>
    private void ScheduleReconnect(ClientVpnProfile profile, int delaySeconds)
    {
        CancelScheduledReconnect();
        // A delay of 30 seconds sets PendingReconnectAtUtc 30 seconds after now.
        state.PendingReconnectAtUtc = DateTimeOffset.UtcNow.AddSeconds(delaySeconds);
        var cancellation = new CancellationTokenSource();
        // Plain assignment is enough here, because CancelScheduledReconnect has just emptied the
        // field.
        scheduledReconnectCancellation = cancellation;
        BackgroundTaskObserver.Observe(
            ReconnectAfterDelayAsync(profile.ProfileId, profile.TunnelConfigurationRevision, delaySeconds, cancellation),
            "Scheduled profile reconnect");
    }

    /// <summary>
    /// Waits out the delay and then reconnects, but only if the pending update still names this
    /// profile and revision. Success or failure is written to LastDecision, logged, saved and
    /// announced.
    /// </summary>
    private async Task ReconnectAfterDelayAsync(
        Guid profileId,
        string expectedRevision,
        int delaySeconds,
        CancellationTokenSource cancellation)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(delaySeconds), cancellation.Token).ConfigureAwait(false);
            // A newer revision or a cleared pending update makes this run stale, so it returns
            // without connecting.
            if (!ScheduledProfileReconnect.Matches(
                    state.PendingProfileUpdateId,
                    state.PendingProfileTunnelConfigurationRevision,
                    profileId,
                    expectedRevision) || cancellation.IsCancellationRequested)
            {
                return;
            }

            // Goes through the normal connect path. PendingReconnectAtUtc is cleared only after
            // that returns.
            var result = await ConnectProfileAsync(profileId).ConfigureAwait(false);
            var message = result.Succeeded
                ? "The updated VPN profile is active."
                : "VPN reconnect failed: " + result.Message;
            state.LastDecision = message;
            RecordActivity(message);
            state.PendingReconnectAtUtc = null;
            SaveState();
            ProfileUpdateNotification?.Invoke(this, new ProfileUpdateNotification(message));
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Unexpected failures are logged and reported to the user the same way as an
            // unsuccessful reconnect.
            DevelopmentLog.WriteException("Scheduled profile reconnect", exception);
            var message = "VPN reconnect failed unexpectedly: " + exception.Message;
            state.LastDecision = message;
            RecordActivity(message);
            state.PendingReconnectAtUtc = null;
            SaveState();
            ProfileUpdateNotification?.Invoke(this, new ProfileUpdateNotification(message));
        }
        finally
        {
            // Clears the field and disposes the token source only if the field still holds it. A
            // source that CancelScheduledReconnect already took is left undisposed, so its Cancel
            // cannot run on a disposed source.
            if (ReferenceEquals(System.Threading.Interlocked.CompareExchange(ref scheduledReconnectCancellation, null, cancellation), cancellation))
            {
                cancellation.Dispose();
            }
        }
    }

    private void CancelScheduledReconnect()
    {
        // Cancels without disposing. The cancelled ReconnectAfterDelayAsync run no longer finds
        // its source in the field and leaves it undisposed.
        System.Threading.Interlocked.Exchange(ref scheduledReconnectCancellation, null)?.Cancel();
    }

    /// <summary>
    /// Allows only one recovery at a time. CompareExchange installs the new source only when the
    /// field is empty. Otherwise the new source is disposed unused and the running recovery carries
    /// on.
    /// </summary>
    private void ScheduleAutomaticConnectRecovery()
    {
        var cancellation = new CancellationTokenSource();
        if (System.Threading.Interlocked.CompareExchange(
            ref automaticConnectRecoveryCancellation,
            cancellation,
            null) is not null)
        {
            cancellation.Dispose();
            return;
        }

        // Logged and saved before the background retry starts, so the waiting state is persisted
        // even if the retry is slow to begin.
        RecordActivity("Automatic VPN recovery is waiting for the tunnel service to become available.");
        SaveState();
        BackgroundTaskObserver.Observe(
            RetryAutomaticConnectAfterServiceRecoveryAsync(cancellation),
            "Automatic VPN service recovery");
    }
}
