/*
 * Runs the tray's connect flow for a server-delivered profile and two hub helpers that feed it.
 * ConnectAsync passes the request through ordered gates: profile lookup, signed check-in with a
 * live hub, an unexpired enablement lease, optional user authentication, the profile's security
 * assignment action and off-fabric detection. Only then does it mark the client Connecting,
 * optionally activate through the tunnel service, and mark it Connected. Every outcome that
 * changes the shared state object is persisted through SaveState, and listeners learn of it
 * through ConnectionStateChanged. RefreshServerConnectionStatusAsync caches the server's view of
 * the tunnel, throttled to one query per ten seconds, and ReportClientUpdateStageAsync sends
 * update progress over the hub.
 */
using Drive.Vpn.Windows.Contracts;
using System.Security;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;

namespace Drive.Vpn.Windows.Tray;

internal sealed partial class ControlPlaneClient
{
    /// <summary>
    /// Returns a failure result at the first gate that rejects the request. On success it leaves
    /// the state Connected and reports success, even for brokered WireGuard tunnels, whose
    /// handshake is confirmed later. The flags let callers skip user authentication, allow
    /// interactive sign-in, or skip off-fabric detection.
    /// </summary>
    public async Task<ClientOperationResult> ConnectAsync(
        Guid profileId,
        bool skipUserAuthentication = false,
        bool allowInteractiveUserAuthentication = false,
        bool bypassOffFabricDetection = false,
        string connectionOrigin = TunnelConnectionOrigins.UserManual)
    {
        DevelopmentLog.Write($"Connect requested for profile {profileId}.");
        // SingleOrDefault throws if two delivered profiles share an id, so profile ids in state
        // must be unique.
        var profile = state.AvailableProfiles.SingleOrDefault(item => item.ProfileId == profileId);
        if (profile is null)
        {
            return ConnectFailure("Select a profile delivered by the server.");
        }
        DevelopmentLog.Write($"Selected profile '{profile.DisplayName}': protocol {profile.Protocol}, simulation {profile.IsSimulationMode}, authorization {state.AuthorizationState}.");

        if (!state.IsServerAuthorizationValidated || hubConnection?.State != HubConnectionState.Connected)
        {
            return ConnectFailure(
                profile,
                "The control plane must be reachable and complete a signed check-in before connecting.");
        }

        // A missing lease and one whose expiry time has already passed are rejected alike; either
        // way the client has to check in again.
        if (state.EnablementLeaseExpiresAtUtc is not { } leaseExpiresAtUtc || leaseExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            return ConnectFailure(profile, "Check in with the server before enabling a profile.");
        }

        if (!skipUserAuthentication)
        {
            var userAuthentication = await AuthorizeProfileUserAsync(
                    profile,
                    allowInteractiveUserAuthentication)
                .ConfigureAwait(false);
            if (!userAuthentication.Succeeded)
            {
                // An authentication failure with no reason code is wrapped with the profile
                // context. One with a reason code is passed through unchanged, so the caller can
                // act on the code.
                return userAuthentication.ReasonCode is null
                    ? ConnectFailure(profile, userAuthentication.Message)
                    : userAuthentication;
            }

            // This match is exact and case-sensitive, unlike the security action comparisons
            // below, which ignore case.
            if (string.Equals(profile.ExecutionScope, "UserSession", StringComparison.Ordinal))
            {
                await RefreshMachineSessionAsync().ConfigureAwait(false);
            }
        }

        if (string.Equals(profile.SecurityAssignmentAction, "Disallow", StringComparison.OrdinalIgnoreCase))
        {
            return ConnectFailure(profile, profile.SecurityDecisionSummary
                ?? "This VPN profile is currently blocked by security policy checks.");
        }

        // TunnelAll does not change the route. It only refuses profiles whose routing mode is not
        // full tunnel and waits for check-in to deliver an enforced one.
        if (string.Equals(profile.SecurityAssignmentAction, "TunnelAll", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(profile.RoutingMode, "Full tunnel", StringComparison.OrdinalIgnoreCase))
        {
            return ConnectFailure(profile,
                "Security policy requires full tunnel access for this profile. Run check-in and retry so the latest enforced profile can be applied.");
        }

        if (string.Equals(profile.SecurityAssignmentAction, "AlternateProfile", StringComparison.OrdinalIgnoreCase))
        {
            // A fallback that points back at the same profile counts as missing, which prevents a
            // redirect to itself.
            if (profile.SecurityFallbackProfileId is not { } fallbackProfileId || fallbackProfileId == profile.ProfileId)
            {
                return ConnectFailure(profile,
                    "Security policy requires an alternate profile, but the control plane did not provide one. Run check-in and retry.");
            }

            var fallbackProfile = state.AvailableProfiles.SingleOrDefault(
                item => item.ProfileId == fallbackProfileId);
            if (fallbackProfile is null)
            {
                return ConnectFailure(profile,
                    "Security policy requires an alternate profile, but it is not currently assigned. Run check-in and retry.");
            }

            // From here on every step uses the fallback profile. The Disallow and TunnelAll checks
            // above are not run again for it; only the Warn check below sees its action.
            profile = fallbackProfile;
        }

        if (string.Equals(profile.SecurityAssignmentAction, "Warn", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(profile.SecurityDecisionSummary))
        {
            RecordActivity($"Security policy warning for {profile.DisplayName}: {profile.SecurityDecisionSummary}");
        }

        // Being already connected to this exact profile skips detection, and so does the bypass
        // flag. Both cases are treated as off-fabric, which lets the connection proceed.
        var connectedToTargetProfile = state.ConnectionState == ClientConnectionState.Connected
            && state.ActiveProfileId == profile.ProfileId;
        DevelopmentLog.Write($"Evaluating {profile.OffFabricDetectionRules.Count} off-fabric rule(s).");
        var detection = connectedToTargetProfile || bypassOffFabricDetection
            ? FabricDetectionResult.OffFabric()
            : await
                UnderlayFabricDetector.DetectAsync(profile.OffFabricDetectionRules.Select(rule => new MachineFabricDetectionRule(
                    rule.RuleId,
                    rule.DisplayName,
                    rule.RuleType,
                    rule.Target,
                    rule.Port,
                    rule.IsEnabled))).ConfigureAwait(false);
        // An underlay that cannot be evaluated gives a plain failure rather than an off-fabric
        // block, and the reason is persisted as the last decision.
        if (detection.State == FabricState.Indeterminate)
        {
            state.LastDecision =
                $"VPN decision is pending because the underlay network could not be evaluated: {detection.Detail}";
            RecordActivity(state.LastDecision);
            SaveState();
            return ClientOperationResult.Failure(state.LastDecision);
        }

        if (detection.MatchingRule is { } matchingRule)
        {
            state.LastDecision =
                $"VPN was not started because off-fabric rule '{matchingRule.DisplayName}' matched.";
            RecordActivity($"Off-fabric rule matched: {matchingRule.DisplayName}.");
            SaveState();
            // The matching rule is copied into the client contract type, so the caller can show
            // which rule blocked the VPN.
            return ClientOperationResult.OffFabricBlocked(
                state.LastDecision,
                new ClientOffFabricDetectionRule(
                    matchingRule.RuleId,
                    matchingRule.DisplayName,
                    matchingRule.RuleType,
                    matchingRule.Target,
                    matchingRule.Port,
                    matchingRule.IsEnabled));
        }

        // The server verification fields are reset before connecting. Otherwise a status cached
        // for an earlier tunnel could be read as proof for this one.
        state.ConnectionState = ClientConnectionState.Connecting;
        runtimeConnectivityVerified = false;
        serverConnectionStatus = null;
        lastServerConnectionQueryAtUtc = null;
        state.ConnectingProfileId = profile.ProfileId;
        state.ConnectionStartedAtUtc = null;
        state.LastDecision = $"Connecting to {profile.DisplayName}.";
        RecordActivity($"Connecting to {profile.DisplayName}.");
        SaveState();
        ConnectionStateChanged?.Invoke(this, EventArgs.Empty);

        // Only real WireGuard profiles go through the tunnel service. Simulation profiles and
        // other protocols go straight to the shared Connected block.
        var requiresServiceBrokeredActivation =
            !profile.IsSimulationMode
            && string.Equals(profile.Protocol, "WireGuard", StringComparison.Ordinal);
        if (requiresServiceBrokeredActivation)
        {
            DevelopmentLog.Write($"Requesting service-brokered activation for profile {profile.ProfileId}.");
            var activation = await ActivateThroughMachineCatalogAsync(profile.ProfileId, connectionOrigin)
                .ConfigureAwait(false);
            if (!activation.Succeeded)
            {
                // On rejection the Connecting markers are cleared before the failure is stored, so
                // the state does not stay stuck in Connecting.
                ClearConnectingState();
                state.LastDecision = activation.Message;
                RecordActivity($"Tunnel service rejected connection: {activation.Message}");
                SaveState();
                return ConnectFailure(profile, activation.Message);
            }

            // The brokered branch commits Connected and reports it to the server before falling
            // through. The shared block below then also clears automatic-connect suppression and
            // cancels pending reconnect and recovery work.
            state.ActiveProfileId = profile.ProfileId;
            state.ConnectingProfileId = null;
            state.ActiveTunnelConfigurationRevision = profile.TunnelConfigurationRevision;
            state.PendingProfileUpdateId = null;
            state.PendingProfileTunnelConfigurationRevision = null;
            state.PendingReconnectAtUtc = null;
            state.ConnectionState = ClientConnectionState.Connected;
            state.ConnectionStartedAtUtc = DateTimeOffset.UtcNow;
            state.LastDecision = $"{profile.DisplayName} is active. Waiting for secure connection verification.";
            RecordActivity("The tunnel service confirmed the active VPN connection; waiting for peer handshake confirmation.");
            SaveState();
            await ReportFabricObservationAsync().ConfigureAwait(false);
            await EnsureDeviceConnectionStateReportedAsync().ConfigureAwait(false);
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        }
        // Every path that gets past the gates runs this block, whether or not the tunnel service
        // was involved.
        state.ActiveProfileId = profile.ProfileId;
        state.ConnectingProfileId = null;
        state.ActiveTunnelConfigurationRevision = profile.TunnelConfigurationRevision;
        state.PendingProfileUpdateId = null;
        state.PendingProfileTunnelConfigurationRevision = null;
        state.PendingReconnectAtUtc = null;
        state.AutomaticConnectSuppressed = false;
        state.AutomaticConnectSuppressedReferenceProfileId = null;
        state.AutomaticConnectSuppressedFabricState = null;
        CancelScheduledReconnect();
        CancelAutomaticConnectRecovery();
        state.ConnectionState = ClientConnectionState.Connected;
        // The ??= keeps the start time already set by the brokered branch. Other paths stamp the
        // current time, because it was cleared to null when connecting began.
        state.ConnectionStartedAtUtc ??= DateTimeOffset.UtcNow;
        state.LastDecision = profile.IsSimulationMode
            ? $"Connected to {profile.DisplayName} in simulation mode; no VPN adapter or route was changed."
            : requiresServiceBrokeredActivation
                ? $"Tunnel started for {profile.DisplayName}; gateway connectivity is unverified."
                : $"Connected to {profile.DisplayName}.";
        RecordActivity(requiresServiceBrokeredActivation
            ? $"Tunnel started for {profile.DisplayName}; verifying gateway connectivity."
            : $"Connected to {profile.DisplayName}.");
        SaveState();
        await ReportFabricObservationAsync().ConfigureAwait(false);
        await EnsureDeviceConnectionStateReportedAsync().ConfigureAwait(false);
        // Brokered tunnels defer the final event and post-connect commands until handshake
        // confirmation, and record the profile id in pendingPostConnectProfileId. Other profiles
        // raise the event now and run post-connect lifecycle commands in the background.
        if (requiresServiceBrokeredActivation)
        {
            pendingPostConnectProfileId = profile.ProfileId;
            StartHandshakeConfirmation(profile);
        }
        else
        {
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
            BackgroundTaskObserver.Observe(
                RunLifecycleCommandsAsync(profile, ClientLifecycleCommandPhase.PostConnect),
                "Post-connect lifecycle commands");
        }
        DevelopmentLog.Write($"Profile '{profile.DisplayName}' connected successfully.");
        return ClientOperationResult.Success(requiresServiceBrokeredActivation
            ? "Tunnel started. Verifying the secure connection before reporting connected."
            : "Profile connected.");
    }

    /// <summary>
    /// Clears the cached status when there is no connected hub or no authorized device. Otherwise
    /// it queries the server at most once per ten seconds.
    /// </summary>
    private async Task RefreshServerConnectionStatusAsync()
    {
        // The connection is captured so that after the await the code can tell whether it was
        // replaced meanwhile.
        var hubConnection = this.hubConnection;
        if (hubConnection?.State != HubConnectionState.Connected || !state.HasAuthorizedDevice)
        {
            serverConnectionStatus = null;
            return;
        }

        var lastQuery = lastServerConnectionQueryAtUtc;
        // For example, if the last query was 7 seconds ago, the cutoff is 10 seconds back, the
        // last query is newer, and the method returns with the old status. At 11 seconds it
        // queries again.
        if (lastQuery is { } lastQueryTime
            && lastQueryTime > DateTimeOffset.UtcNow.AddSeconds(-10))
        {
            return;
        }

        // The stamp is written before the call, so a failed or slow query also holds off the next
        // one for ten seconds.
        lastServerConnectionQueryAtUtc = DateTimeOffset.UtcNow;
        var deploymentId = state.DeploymentId;
        var profileId = state.ActiveProfileId;
        try
        {
            var status = await InvokeHubAsync<ServerConnectionStatus>(
                    hubConnection,
                    "GetConnectionStatus",
                    TimeSpan.FromSeconds(5))
                .ConfigureAwait(false);
            // The result is dropped if the hub, the deployment or the active profile changed
            // during the call, so a status is never attached to a different tunnel.
            if (!ReferenceEquals(hubConnection, this.hubConnection)
                || deploymentId != state.DeploymentId
                || profileId != state.ActiveProfileId)
            {
                return;
            }

            // Translate the server-reported handshake time by its age-at-read
            // instead of comparing two machines' clocks.
            var observedAtUtc = DateTimeOffset.UtcNow;
            // Worked example: the server observed at its time S with the handshake at S minus 30
            // s, so the handshake was 30 s old. Stored here, it becomes local now minus 30 s, and
            // the server's clock offset drops out.
            serverConnectionStatus = status with
            {
                ObservedAtUtc = observedAtUtc,
                LastHandshakeAtUtc = status.LastHandshakeAtUtc is { } handshakeAtUtc
                    ? observedAtUtc - (status.ObservedAtUtc - handshakeAtUtc)
                    : null,
            };
        }
        catch (Exception exception)
        {
            // Any failure clears the cache instead of keeping the last value, so verification
            // never relies on a status that could not be refreshed.
            serverConnectionStatus = null;
            DevelopmentLog.WriteException("Server tunnel verification", exception);
        }
    }

    /// <summary>
    /// The connection passed in takes precedence over the current field, so progress goes to the
    /// hub that issued the command. An empty command id or a hub that is not connected means
    /// nothing is sent.
    /// </summary>
    private async Task ReportClientUpdateStageAsync(
        Microsoft.AspNetCore.SignalR.Client.HubConnection? sourceConnection,
        ClientUpdateCommand command,
        string stage,
        string message)
    {
        var connection = sourceConnection ?? hubConnection;
        if (command.CommandId == Guid.Empty || connection?.State != HubConnectionState.Connected)
        {
            return;
        }

        // Only HubException is absorbed and recorded as activity; other exception types propagate
        // to the caller.
        try
        {
            await SendHubAsync(
                    connection,
                    "ReportClientUpdateProgress",
                    HubInvocationTimeout,
                    new ClientUpdateProgressReport(command.CommandId, stage, message))
                .ConfigureAwait(false);
        }
        catch (HubException exception)
        {
            // Progress is an observability feature, not a reason to interrupt the update itself.
            RecordActivity($"Client update progress was not accepted: {exception.Message}");
        }
    }
}
