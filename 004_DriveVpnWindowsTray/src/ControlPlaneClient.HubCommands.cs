/*
 * Keeps the tray's SignalR link to the control plane and acts on what it delivers.
 * GetHubConnectionAsync builds, replaces and starts the hub connection, and it routes server
 * pushes to check-in, revocation, registration, tunnel-command and client-update handlers.
 * ExecuteTunnelCommandAsync runs administrator actions against the tunnel service, records the
 * outcome, reports it back on the connection that delivered the command, and then waits for the
 * tunnel to settle. Other members retry automatic connect after the tunnel service comes back,
 * renew the active lease, reset or uninstall the client, and toggle detailed diagnostics. They all
 * share the `state` object, and most changes follow the pattern RecordActivity then SaveState.
 */
using Drive.Vpn.Windows.Contracts;
using Microsoft.AspNetCore.SignalR.Client;
using System.IO;

namespace Drive.Vpn.Windows.Tray;

internal sealed partial class ControlPlaneClient
{
    /// <summary>
    /// Background loop that waits for the tunnel service to answer again and then runs one
    /// check-in. It stops early when the policy no longer applies, on a failure other than
    /// "unavailable", or when its own cancellation source is cancelled. The loop never connects a
    /// tunnel itself; that is left to the check-in it triggers.
    /// </summary>
    private async Task RetryAutomaticConnectAfterServiceRecoveryAsync(CancellationTokenSource cancellation)
    {
        try
        {
            // The attempt count grows only on "service unavailable" responses, so the policy's
            // delay is driven by how many probes have found the service down.
            var attempt = 0;
            while (true)
            {
                // The delay also runs before the first probe. The random value in [0, 1) passed
                // with the attempt count lets the policy add jitter to the delay.
                await Task.Delay(AutomaticConnectionRecoveryPolicy.GetRetryDelay(attempt, Random.Shared.NextDouble()), cancellation.Token).ConfigureAwait(false);
                // A profile counts as eligible only if it is not excluded from automatic
                // connection and its scope and trigger qualify as a user-session profile.
                var hasEligibleProfile = state.AvailableProfiles.Any(profile => !profile.AutomaticConnectionExcluded && IsAutomaticUserSessionProfile(profile));
                // The policy is checked again after every wait, so a revocation, a suppression or
                // a loss of eligible profiles during the delay ends the loop before the next
                // probe.
                if (!AutomaticConnectionRecoveryPolicy.ShouldContinue(state.HasAuthorizedDevice, state.VpnAccessAllowed, state.AutomaticConnectSuppressed, hasEligibleProfile))
                {
                    return;
                }
                var status = await tunnelServiceClient.GetStatusAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                // The message text is what separates a service that is still starting or stopped,
                // which is retried, from any other failure, which ends recovery.
                if (!status.Succeeded && AutomaticConnectionRecoveryPolicy.IsTunnelServiceUnavailable(status.Message))
                {
                    attempt++;
                    continue;
                }
                if (!status.Succeeded)
                {
                    RecordActivity("Automatic VPN recovery stopped: " + status.Message);
                    SaveState();
                    return;
                }
                RecordActivity("The tunnel service recovered; refreshing authorization and automatic VPN policy.");
                SaveState();
                // The check-in re-evaluates authorization and automatic policy. The loop returns
                // right after it, so recovery runs at most one check-in.
                await CheckInCoreAsync(true, state.IsRegistrationRevoked).ConfigureAwait(false);
                return;
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Unexpected exceptions are logged and not rethrown. The finally block below still
            // runs, so the shared field is not left pointing at a finished recovery.
            DevelopmentLog.WriteException("Automatic VPN service recovery", exception);
        }
        finally
        {
            // Clears the shared field and disposes the source only while the field still holds
            // it, so a recovery started after this one keeps its own cancellation, and a source
            // that CancelAutomaticConnectRecovery already took is not disposed under its Cancel.
            if (ReferenceEquals(Interlocked.CompareExchange(ref automaticConnectRecoveryCancellation, null, cancellation), cancellation))
            {
                cancellation.Dispose();
            }
        }
    }
    /// <summary>
    /// Atomically takes the current recovery source out of the shared field and cancels it. An
    /// empty field makes this a no-op. The running loop then leaves through its cancellation
    /// filter, and its finally finds the field no longer holds that source.
    /// </summary>
    private void CancelAutomaticConnectRecovery()
    {
        Interlocked.Exchange(ref automaticConnectRecoveryCancellation, null)?.Cancel();
    }
    /// <summary>
    /// Simulation profiles and every protocol other than "WireGuard", matched ordinally and
    /// case-sensitively, count as ready. A WireGuard profile is ready only when its provisioning
    /// state is exactly "Issued". A missing WireGuard section gives false.
    /// </summary>
    private static bool IsReadyToConnect(ClientVpnProfile profile)
    {
        return profile.IsSimulationMode || !string.Equals(profile.Protocol, "WireGuard", StringComparison.Ordinal) || profile.WireGuard?.ProvisioningState == "Issued";
    }
    private static bool IsAutomaticUserSessionProfile(ClientVpnProfile profile)
    {
        return AutomaticTunnelHandoverPolicy.IsEligibleUserSessionProfile(profile.ExecutionScope, profile.ConnectionTrigger);
    }
    /// <summary>
    /// Deduplicates decisions. If the text equals the last stored decision, nothing is recorded or
    /// saved. Otherwise the text and a UTC timestamp are stored, logged and saved. The method
    /// returns null on both paths.
    /// </summary>
    private string? RecordAutomaticDecision(string decision)
    {
        if (state.LastAutomaticConnectionDecision == decision)
        {
            return null;
        }
        state.LastAutomaticConnectionDecision = decision;
        state.LastAutomaticConnectionDecisionAtUtc = DateTimeOffset.UtcNow;
        RecordActivity("Automatic VPN decision: " + decision);
        SaveState();
        return null;
    }
    /// <summary>
    /// Suppression stays valid only if four things hold: the identity-session flag matches its
    /// value when suppression began, the reference profile is still among the available profiles, a
    /// fabric state was recorded, and fresh detection gives the same state. Any miss returns false.
    /// </summary>
    private async Task<bool> IsAutomaticConnectSuppressionStillValidAsync()
    {
        if (state.ClientIdentitySessionActive != state.AutomaticConnectSuppressedIdentitySessionActive)
        {
            return false;
        }
        var referenceProfile = state.AutomaticConnectSuppressedReferenceProfileId is { } referenceProfileId
            ? state.AvailableProfiles.SingleOrDefault(item => item.ProfileId == referenceProfileId)
            : null;
        if (referenceProfile is null || state.AutomaticConnectSuppressedFabricState is null)
        {
            return false;
        }
        // Every rule of the reference profile is passed on, disabled ones included, with IsEnabled
        // carried across so the detector can tell them apart.
        var currentFabricState = await UnderlayFabricDetector.DetectAsync(
            referenceProfile.OffFabricDetectionRules.Select(rule => new MachineFabricDetectionRule(rule.RuleId, rule.DisplayName, rule.RuleType, rule.Target, rule.Port, rule.IsEnabled)))
            .ConfigureAwait(false);
        // The detected state is compared by its enum name, ordinally, so the stored value must be
        // the exact name text produced by ToString.
        return string.Equals(
            currentFabricState.State.ToString(),
            state.AutomaticConnectSuppressedFabricState,
            StringComparison.Ordinal);
    }
    /// <summary>
    /// Returns null when there is nothing to renew, meaning the device is not authorized, the
    /// tunnel is not connected, or there is no active profile, and also when renewal succeeds. Only
    /// a failed renewal returns text: the service's message, which is also written to the activity
    /// log.
    /// </summary>
    private async Task<string?> RenewActiveTunnelLeaseAsync(DateTimeOffset leaseExpiresAtUtc)
    {
        if (!state.HasAuthorizedDevice || state.ConnectionState != ClientConnectionState.Connected || state.ActiveProfileId is not { } profileId)
        {
            return null;
        }
        var response = await tunnelServiceClient.RenewLeaseAsync(profileId, leaseExpiresAtUtc).ConfigureAwait(false);
        if (response.Succeeded) return null;

        RecordActivity("Active tunnel lease renewal failed: " + response.Message);
        return response.Message;
    }
    /// <summary>
    /// Writes to the development log and wraps the text in a failure result, so every refused
    /// connect leaves a log line.
    /// </summary>
    private static ClientOperationResult ConnectFailure(string message)
    {
        DevelopmentLog.Write("Connect not started: " + message);
        return ClientOperationResult.Failure(message);
    }
    /// <summary>
    /// Prefixes the profile's display name, so "Office" with "not ready" becomes "Office: not
    /// ready".
    /// </summary>
    private static ClientOperationResult ConnectFailure(ClientVpnProfile profile, string message)
    {
        return ConnectFailure(profile.DisplayName + ": " + message);
    }
    /// <summary>
    /// Returns the cached hub connection. It is rebuilt first when needed, and it is started when
    /// it is Disconnected. The start is bounded by HubStartTimeout, and running out of time
    /// surfaces as a TimeoutException.
    /// </summary>
    private async Task<HubConnection> GetHubConnectionAsync(Uri endpoint)
    {
        // Because the relative part starts with a slash, it replaces any path on the endpoint. An
        // endpoint whose path is /api/ still resolves to /hubs/device-control on the same host.
        var targetEndpoint = new Uri(endpoint, "/hubs/device-control").ToString();
        // The connection is rebuilt when the hub address changes, compared case-insensitively, or
        // when the deployment it was built for is no longer the state's, as after a registration.
        // The old one is disposed first so two connections never both deliver commands, and it is
        // taken out of the field before that, so its Closed event is not handled as an outage.
        if (hubConnection is null || !string.Equals(hubEndpoint, targetEndpoint, StringComparison.OrdinalIgnoreCase)
            || hubDeploymentId != state.DeploymentId)
        {
            if (hubConnection is { } previousConnection)
            {
                hubConnection = null;
                await previousConnection.DisposeAsync().ConfigureAwait(false);
            }
            // Captured once, so every handler below compares against the deployment this
            // connection was built for, not whatever the state holds later.
            var connectionDeploymentId = state.DeploymentId;
            var createdConnection = new HubConnectionBuilder()
                .WithUrl(targetEndpoint, options =>
                {
                    // SignalR/SSE can remain outwardly connected after the data
                    // plane, Windows service, or process disappears.  Client ping
                    // traffic forces a TCP failure within keep-alive + timeout.
                    options.HttpMessageHandlerFactory = handler =>
                    {
                        // Only a SocketsHttpHandler gets these settings; any other handler type is
                        // returned unchanged. With a 15 s ping delay and a 15 s ping timeout, a
                        // dead peer is noticed after about 30 s.
                        if (handler is SocketsHttpHandler socketsHandler)
                        {
                            socketsHandler.KeepAlivePingDelay = TimeSpan.FromSeconds(15);
                            socketsHandler.KeepAlivePingTimeout = TimeSpan.FromSeconds(15);
                            socketsHandler.KeepAlivePingPolicy = HttpKeepAlivePingPolicy.Always;
                            // Caps TCP connection setup at 20 s per attempt, separately from the
                            // hub start timeout.
                            socketsHandler.ConnectTimeout = TimeSpan.FromSeconds(20);
                        }
                        return handler;
                    };
                    options.WebSocketConfiguration = socket =>
                    {
                        // Sets the WebSocket transport to the same 15 s keep-alive rhythm as the
                        // HTTP pings.
                        socket.KeepAliveInterval = TimeSpan.FromSeconds(15);
                    };
                })
                .WithAutomaticReconnect()
                .Build();
            // Stored before any handler is registered or the connection is started, so
            // IsActiveHubConnection already matches this connection when its first message or
            // event arrives.
            hubConnection = createdConnection;
            // 45 s without any server message closes the connection; that is three of the client's
            // 15 s keep-alive intervals.
            createdConnection.ServerTimeout = TimeSpan.FromSeconds(45);
            createdConnection.HandshakeTimeout = TimeSpan.FromSeconds(20);
            createdConnection.KeepAliveInterval = TimeSpan.FromSeconds(15);
            hubEndpoint = targetEndpoint;
            hubDeploymentId = connectionDeploymentId;
            // Every handler first checks that this connection is still the current one and that
            // the deployment is unchanged. Messages from a replaced connection, or left over from
            // a previous deployment, are ignored.
            createdConnection.On("AuthorizationChanged", async () =>
            {
                if (IsActiveHubConnection(createdConnection, connectionDeploymentId))
                {
                    await CheckInCoreAsync(false, true).ConfigureAwait(false);
                }
            });
            createdConnection.On("AuthorizationRevoked", async () =>
            {
                if (IsActiveHubConnection(createdConnection, connectionDeploymentId))
                {
                    await HandleAuthorizationRevokedAsync().ConfigureAwait(false);
                }
            });
            createdConnection.On("RegistrationDenied", async () =>
            {
                if (IsActiveHubConnection(createdConnection, connectionDeploymentId))
                {
                    await HandleRegistrationDeniedAsync().ConfigureAwait(false);
                }
            });
            createdConnection.On("RegistrationDeleted", async () =>
            {
                if (IsActiveHubConnection(createdConnection, connectionDeploymentId))
                {
                    await HandleRegistrationDeletedAsync().ConfigureAwait(false);
                }
            });
            createdConnection.On("RefreshProfiles", async () =>
            {
                if (IsActiveHubConnection(createdConnection, connectionDeploymentId))
                {
                    await CheckInAsync().ConfigureAwait(false);
                }
            });
            createdConnection.On("RefreshTunnelState", async () =>
            {
                if (IsActiveHubConnection(createdConnection, connectionDeploymentId))
                {
                    await AwaitTunnelStateSettledAsync().ConfigureAwait(false);
                }
            });
            // The delivering connection and its deployment are handed on, so the command's result
            // is reported on that same connection and checked against that deployment.
            createdConnection.On<DeviceTunnelCommand>("TunnelCommand", async command =>
            {
                if (IsActiveHubConnection(createdConnection, connectionDeploymentId))
                {
                    await ExecuteTunnelCommandAsync(command, createdConnection, connectionDeploymentId).ConfigureAwait(false);
                }
            });
            createdConnection.On<ClientUpdateCommand>("ClientUpdateCommand", async command =>
            {
                if (IsActiveHubConnection(createdConnection, connectionDeploymentId))
                {
                    await ExecuteClientUpdateCommandAsync(command, createdConnection, endpoint, connectionDeploymentId).ConfigureAwait(false);
                }
            });
            // Reconnecting only logs; authorization and tunnel state are left untouched while
            // SignalR retries.
            createdConnection.Reconnecting += _ =>
            {
                if (!IsActiveHubConnection(createdConnection, connectionDeploymentId))
                {
                    return Task.CompletedTask;
                }
                RecordActivity("Control-plane connection is reconnecting.");
                SaveState();
                return Task.CompletedTask;
            };
            // After a reconnect, the cached reported state is cleared and a check-in follows,
            // because the handlers above only act on messages that arrived while the connection
            // was up.
            createdConnection.Reconnected += async _ =>
            {
                if (!IsActiveHubConnection(createdConnection, connectionDeploymentId))
                {
                    return;
                }
                lastReportedConnectionState = null;
                RecordActivity("Control-plane connection was restored.");
                SaveState();
                await CheckInAsync().ConfigureAwait(false);
            };
            // With automatic reconnect enabled, Closed is raised once SignalR stops retrying. For
            // a connection replaced in the rebuild above, the guard fails because the field was
            // cleared before disposal.
            createdConnection.Closed += _ =>
            {
                if (!IsActiveHubConnection(createdConnection, connectionDeploymentId))
                {
                    return Task.CompletedTask;
                }
                lastReportedConnectionState = null;
                PreserveAuthorizationDuringServerOutage();
                RecordActivity("Control-plane connection is unavailable.");
                SaveState();
                return Task.CompletedTask;
            };
        }
        // Only a Disconnected connection is started. One that is Connecting or Reconnecting is
        // returned as it is.
        if (hubConnection.State == HubConnectionState.Disconnected)
        {
            using var startTimeout = new CancellationTokenSource(HubStartTimeout);
            try
            {
                await hubConnection.StartAsync(startTimeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (startTimeout.IsCancellationRequested)
            {
                // Only a cancellation caused by this timeout becomes a TimeoutException. Any other
                // exception from StartAsync propagates unchanged.
                throw new TimeoutException($"The control plane connection was not established within {HubStartTimeout.TotalSeconds:0} seconds.");
            }
            RecordActivity("Control-plane connection established.");
            SaveState();
        }
        return hubConnection;
    }
    /// <summary>
    /// Both conditions must hold: the field must still reference this exact connection, and the
    /// state's deployment must equal the captured one. Nullable.Equals counts two missing
    /// deployment ids as equal.
    /// </summary>
    private bool IsActiveHubConnection(HubConnection connection, Guid? deploymentId)
    {
        return ReferenceEquals(hubConnection, connection)
            && Nullable.Equals(state.DeploymentId, deploymentId);
    }

    /// <summary>
    /// Waits for the server's reply, bounded by the budget. Only cancellation caused by this budget
    /// is turned into a TimeoutException with a message naming the hub method.
    /// </summary>
    private static async Task<TResult> InvokeHubAsync<TResult>(HubConnection connection, string method, TimeSpan budget, params object?[] arguments)
    {
        using var timeout = new CancellationTokenSource(budget);
        try
        {
            return await connection.InvokeCoreAsync<TResult>(method, arguments, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            throw new TimeoutException(HubTimeoutMessage(method, budget));
        }
    }

    /// <summary>
    /// Same as the overload above for hub methods that return no value; the call still waits for
    /// the server to complete the invocation.
    /// </summary>
    private static async Task InvokeHubAsync(HubConnection connection, string method, TimeSpan budget, params object?[] arguments)
    {
        using var timeout = new CancellationTokenSource(budget);
        try
        {
            await connection.InvokeCoreAsync(method, arguments, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            throw new TimeoutException(HubTimeoutMessage(method, budget));
        }
    }

    /// <summary>
    /// SendCoreAsync does not wait for the server to handle the message, so the budget here only
    /// bounds sending it.
    /// </summary>
    private static async Task SendHubAsync(HubConnection connection, string method, TimeSpan budget, params object?[] arguments)
    {
        using var timeout = new CancellationTokenSource(budget);
        try
        {
            await connection.SendCoreAsync(method, arguments, timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            throw new TimeoutException(HubTimeoutMessage(method, budget));
        }
    }

    /// <summary>
    /// The seconds are formatted with no decimals, so a 30 s budget reads "within 30 seconds".
    /// </summary>
    private static string HubTimeoutMessage(string method, TimeSpan budget)
    {
        return $"The control plane did not respond to '{method}' within {budget.TotalSeconds:0} seconds.";
    }

    /// <summary>
    /// Runs one administrator command, records the outcome locally, reports it back on the
    /// delivering connection, and then, if that connection is still current, waits for
    /// tunnel-changing actions to settle. A result is produced on every path, including a thrown
    /// exception.
    /// </summary>
    private async Task ExecuteTunnelCommandAsync(DeviceTunnelCommand command,
        HubConnection sourceConnection, Guid? sourceDeploymentId)
    {
        ClientOperationResult result;
        try
        {
            // A deployment mismatch fails the command before any action runs. "Connect", "Cycle"
            // and "RefreshAndReconnect" without a profile id fall through to the invalid-command
            // case. "Connect" and "Cycle" make the same call.
            result = command.DeploymentId != sourceDeploymentId
                ? ClientOperationResult.Failure("The command deployment does not match the selected organization.")
                : command.Action switch
            {
                "OpenClient" => OpenClientWindow(),
                "Connect" when command.ProfileId is { } profileId =>
                    await ConnectProfileAsync(profileId, command.BypassOffFabricDetection, true, command.SkipUserAuthentication, true, TunnelConnectionOrigins.Administrator).ConfigureAwait(false),
                "Disconnect" => await DisconnectAsync().ConfigureAwait(false),
                "Cycle" when command.ProfileId is { } profileId =>
                    await ConnectProfileAsync(profileId, command.BypassOffFabricDetection, true, command.SkipUserAuthentication, true, TunnelConnectionOrigins.Administrator).ConfigureAwait(false),
                "RefreshAndReconnect" when command.ProfileId is { } profileId =>
                    await RefreshAndReconnectProfileAsync(profileId, command.SkipUserAuthentication, TunnelConnectionOrigins.Administrator).ConfigureAwait(false),
                "CycleClientApp" => await CycleClientAppAsync().ConfigureAwait(false),
                "Resync" => await CheckInCoreAsync(false, false).ConfigureAwait(false),
                "CollectDiagnostics" => await CollectDiagnosticsAsync().ConfigureAwait(false),
                "EnableDetailedDiagnostics" => SetDetailedDiagnosticsMode(true),
                "DisableDetailedDiagnostics" => SetDetailedDiagnosticsMode(false),
                "ResetClient" => await ResetClientAsync(false).ConfigureAwait(false),
                "UninstallClient" => await ResetClientAsync(true).ConfigureAwait(false),
                _ => ClientOperationResult.Failure("The administrator command is invalid.")
            };
        }
        catch (Exception exception)
        {
            // Turning the exception into a failure result means the server still gets a command
            // result.
            DevelopmentLog.WriteException("Administrator tunnel command", exception);
            result = ClientOperationResult.Failure("The administrator command failed unexpectedly: " + exception.Message);
        }

        // For diagnostics, the log and the notification get a fixed sentence, while the full
        // result message still goes to the server in the report below.
        var diagnosticsCommand = command.Action == "CollectDiagnostics";
        // "OpenClient" writes no activity entry and shows no notification, but its result is still
        // reported.
        var quietWindowCommand = command.Action == "OpenClient";
        var communicationMessage = diagnosticsCommand
            ? "Diagnostic snapshot returned to the administrator."
            : result.Message;
        // When an off-fabric rule matched, the activity entry asks for override confirmation and
        // no notification is raised.
        var requiresOffFabricOverride = result.ReasonCode == "OffFabricRuleMatched";
        if (!quietWindowCommand)
        {
            RecordActivity(requiresOffFabricOverride
                ? "Administrator " + command.Action.ToLowerInvariant() + " command requires off-fabric override confirmation: " + result.Message
                : "Administrator " + command.Action.ToLowerInvariant() + " command " + (result.Succeeded ? "completed" : "failed") + ": " + communicationMessage);
            SaveState();
            if (!requiresOffFabricOverride)
            {
                ClientActionNotification?.Invoke(this, new ClientActionNotification(
                    command.Action,
                    result.Succeeded,
                    communicationMessage,
                    true));
            }
        }
        // The result is sent only while the delivering connection is Connected; otherwise it is
        // dropped and not queued.
        if (sourceConnection.State == HubConnectionState.Connected)
        {
            await SendHubAsync(
                sourceConnection,
                "ReportTunnelCommandResult",
                HubInvocationTimeout,
                new DeviceTunnelCommandResult(
                    command.CommandId,
                    result.Succeeded,
                    result.Message,
                    result.ReasonCode,
                    result.OffFabricRule)).ConfigureAwait(false);
        }
        // Reporting happens before this check, so a command whose connection was replaced
        // meanwhile still reports but does not touch local tunnel state afterwards.
        if (!IsActiveHubConnection(sourceConnection, sourceDeploymentId))
        {
            return;
        }
        if (command.Action is "Connect"
            or "Disconnect"
            or "Cycle"
            or "RefreshAndReconnect")
        {
            await AwaitTunnelStateSettledAsync().ConfigureAwait(false);
        }
        if (result.Succeeded && command.Action == "CycleClientApp")
        {
            // The restart request is raised only after the result has been sent, and only when the
            // cycle succeeded.
            ClientRestartRequested?.Invoke(this, EventArgs.Empty);
        }
    }
    /// <summary>
    /// Polls up to 30 times. Each pass refreshes the tunnel state and then asks the service whether
    /// an operation is still running, each with a 2 s limit, and waits 200 ms between passes. A
    /// failed status or an idle service ends the wait early after one more refresh.
    /// ConnectionStateChanged is raised on both exits.
    /// </summary>
    private async Task AwaitTunnelStateSettledAsync()
    {
        for (var attempt = 0; attempt < 30; attempt++)
        {
            await RefreshTunnelStateAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            var status = await tunnelServiceClient.GetStatusAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            if (!status.Succeeded || !status.TunnelOperationInProgress)
            {
                await RefreshTunnelStateAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
                return;
            }
            await Task.Delay(TimeSpan.FromMilliseconds(200)).ConfigureAwait(false);
        }
        ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// The handlers are copied to a local first, so a later unsubscribe cannot null them between
    /// the check and the call. They run on the thread pool and are not awaited, so success is
    /// returned whether or not any handler exists or the window really opens.
    /// </summary>
    private ClientOperationResult OpenClientWindow()
    {
        var handlers = ClientOpenRequested;
        if (handlers is not null)
        {
            Task.Run(() =>
            {
                // A failure while opening the window is logged so that it does
                // not surface as an unobserved background exception.
                try
                {
                    handlers(this, EventArgs.Empty);
                }
                catch (Exception exception)
                {
                    DevelopmentLog.WriteException("Open client window", exception);
                }
            });
        }
        return ClientOperationResult.Success("The DRIVE VPN app was opened for the signed-in user.");
    }

    /// <summary>
    /// Runs three steps in order: a check-in to fetch the updated profile, a wait for gateway
    /// provisioning (a non-null result aborts and is returned as it is), and a connect with
    /// off-fabric bypass off.
    /// </summary>
    private async Task<ClientOperationResult> RefreshAndReconnectProfileAsync(Guid profileId, bool skipUserAuthentication = false, string connectionOrigin = TunnelConnectionOrigins.UserManual)
    {
        var refresh = await CheckInCoreAsync(false, false).ConfigureAwait(false);
        if (!refresh.Succeeded)
        {
            return ClientOperationResult.Failure("The updated profile could not be retrieved: " + refresh.Message);
        }
        var readinessResult = await WaitForGatewayProvisioningAsync(profileId).ConfigureAwait(false);
        if (readinessResult is not null)
        {
            return readinessResult;
        }
        return await ConnectProfileAsync(profileId, false, true, skipUserAuthentication, true, connectionOrigin).ConfigureAwait(false);
    }

    /// <summary>
    /// Holds tunnelOperationLock for the whole reset, so no other tunnel operation can interleave
    /// with it. Uninstall is refused when more than one organization enrollment exists on the
    /// machine. A failure to clear credentials or to start the uninstaller returns before any local
    /// state is reset.
    /// </summary>
    private async Task<ClientOperationResult> ResetClientAsync(bool uninstall)
    {
        await tunnelOperationLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (uninstall && (await GetMachineEnrollmentsAsync().ConfigureAwait(false)).Count > 1)
            {
                return ClientOperationResult.Failure("Remote uninstall is blocked while other organization enrollments exist. Remove this organization's enrollment instead.");
            }
            // Disconnect first, then clear the machine connection credentials.
            await tunnelServiceClient.DisconnectAsync().ConfigureAwait(false);
            // An empty profile-id list leaves no connection keys. The disconnect result above is
            // not checked; only this step gates the reset.
            var clear = await tunnelServiceClient.EnsureKeysAsync(Array.Empty<Guid>()).ConfigureAwait(false);
            if (!clear.Succeeded)
            {
                return ClientOperationResult.Failure("The client could not clear machine connection credentials: " + clear.Message);
            }
            if (uninstall)
            {
                var uninstallResponse = await tunnelServiceClient.UninstallClientAsync(true).ConfigureAwait(false);
                if (!uninstallResponse.Succeeded)
                {
                    RecordActivity("The client uninstall could not be started: " + uninstallResponse.Message);
                    SaveState();
                    return ClientOperationResult.Failure("The client uninstall could not be started: " + uninstallResponse.Message);
                }
            }
            ResetDeletedRegistrationState();
            entraAuthenticationClient.ClearCache();
            state.LastDecision = uninstall
                ? "DRIVE VPN is uninstalling and removing all local configuration."
                : "This client was reset and its local enrollment state was cleared.";
            RecordActivity(state.LastDecision);
            SaveState();
            // Purging runs after SaveState, so the directory holding the state file is emptied,
            // including what was just saved.
            if (uninstall)
            {
                PurgeUserClientState();
            }
        }
        finally
        {
            tunnelOperationLock.Release();
        }
        // Raised after the lock is released, so listeners that start tunnel operations do not wait
        // on this reset.
        ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        return ClientOperationResult.Success(uninstall
            ? "The silent uninstall started and local configuration was removed."
            : "The client reset was acknowledged and local enrollment state was cleared.");
    }

    /// <summary>
    /// Sets the purged flag first, even when the directory is missing. It then deletes every entry
    /// beside the state file, directories recursively. I/O and access errors are logged per entry;
    /// any other exception stops the loop and propagates.
    /// </summary>
    private void PurgeUserClientState()
    {
        localStatePurged = true;
        var directory = Path.GetDirectoryName(statePath);
        if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
        {
            return;
        }
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            try
            {
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, recursive: true);
                }
                else
                {
                    File.Delete(entry);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A locked file must not abort removal of the remaining entries.
                DevelopmentLog.Write("The local client state entry '" + Path.GetFileName(entry) + "' could not be purged: " + exception.Message);
            }
        }
    }

    private ClientOperationResult SetDetailedDiagnosticsMode(bool enabled)
    {
        // Enabling always sets a fresh 30-minute window from now. Disabling clears the end time to
        // null, and the diagnostic log is given that same value.
        state.DetailedDiagnosticsUntilUtc = enabled
            ? DateTimeOffset.UtcNow.AddMinutes(30)
            : null;
        ClientDiagnosticLog.SetEnabledUntil(state.DetailedDiagnosticsUntilUtc);
        // The "O" format writes the end time as a round-trip ISO 8601 timestamp.
        RecordActivity(enabled
            ? $"Detailed diagnostic collection enabled until {state.DetailedDiagnosticsUntilUtc:O}."
            : "Detailed diagnostic collection disabled.");
        SaveState();
        return ClientOperationResult.Success(enabled
            ? "Detailed diagnostic collection is enabled for 30 minutes."
            : "Detailed diagnostic collection is disabled.");
    }

    /// <summary>
    /// After display sanitizing, line breaks become spaces and the ends are trimmed. Longer text is
    /// cut to maximumLength and "..." is appended, so the result can be three characters over the
    /// limit. For example, a limit of 5 turns "abcdefgh" into "abcde...".
    /// </summary>
    private static string? SanitizeDiagnosticText(string? value, int maximumLength)
    {
        var trimmed = ClientDisplayText.Sanitize(value).Replace('\r', ' ').Replace('\n', ' ').Trim();
        return trimmed.Length <= maximumLength ? trimmed : trimmed[..maximumLength] + "...";
    }
    /// <summary>
    /// Only adds a note to the service's message. The restart itself is requested by
    /// ExecuteTunnelCommandAsync after the result has been reported.
    /// </summary>
    private async Task<ClientOperationResult> CycleClientAppAsync()
    {
        var response = await tunnelServiceClient.CycleClientAppAsync().ConfigureAwait(false);
        return response.Succeeded
            ? ClientOperationResult.Success(response.Message + " The tray client is restarting.")
            : ClientOperationResult.Failure(response.Message);
    }
}
