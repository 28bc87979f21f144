/*
 * Runs the tray client's check-in with the control plane over a SignalR hub connection, and
 * prepares profile connections that depend on that check-in. CheckInCoreAsync holds checkInLock
 * for the whole run and first aligns local enrollment and tunnel service state. It then checks in
 * by invitation, signed key or machine-user session proof, and saves each accepted response
 * through PersistAcceptedCheckIn into the shared state object. It checks in again after a
 * deployment change, a WireGuard key change or an automatic Microsoft Entra sign-in, then sets
 * LastDecision and disconnects when access is gone. ConnectProfileAsync first lets
 * WaitForGatewayProvisioningAsync repeat check-ins until the gateway peer is issued, then connects
 * under tunnelOperationLock. ActivateThroughMachineCatalogAsync retries a profile activation while
 * the machine catalogue is still catching up.
 */
using System;
using System.Text.Json;
using Drive.Vpn.Windows.Contracts;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Drive.Vpn.Windows.Tray;

internal sealed partial class ControlPlaneClient
{
    /// <summary>
    /// Turns HubException, HttpRequestException, TimeoutException and CryptographicException into
    /// failure results that also set LastDecision. Any other exception propagates after the lock is
    /// released. Passing allowRevokedRevalidation as true lets a device marked revoked still reach
    /// the server, so the server can confirm or lift the revocation.
    /// </summary>
    private async Task<ClientOperationResult> CheckInCoreAsync(
        bool allowAutoConnect,
        bool allowRevokedRevalidation = false)
    {
        // The wait gives up after CheckInLockTimeout and returns before the try block. The finally
        // clause therefore never releases a lock this call did not acquire.
        if (!await checkInLock.WaitAsync(CheckInLockTimeout).ConfigureAwait(false))
        {
            return ClientOperationResult.Failure(
                "Another DRIVE VPN operation is still running. Wait for it to finish and check in again.");
        }
        try
        {
            // Both steps run before any state is read, because the revocation flag and the
            // enrollment data read below come from them.
            await SynchronizeActiveMachineEnrollmentCoreAsync().ConfigureAwait(false);
            await ReconcileTunnelServiceStateAsync().ConfigureAwait(false);
            if (state.IsRegistrationRevoked && !allowRevokedRevalidation)
            {
                return ClientOperationResult.Failure(
                    "This device is revoked. Wait for an administrator to reinstate it before checking in.");
            }

            MachineUserSessionProof? machineUserSessionProof = null;
            // A pending invitation takes precedence over the machine identity. The tunnel service
            // is asked for a session proof only when there is no invitation and the machine is
            // enrolled.
            if (state.ProtectedInvitationCode is null && IsMachineEnrolled)
            {
                var proofResponse = await tunnelServiceClient
                    .CreateMachineUserSessionProofAsync()
                    .ConfigureAwait(false);
                machineUserSessionProof = proofResponse.Succeeded
                    ? proofResponse.MachineUserSessionProof
                    : null;
                if (machineUserSessionProof is null)
                {
                    return ClientOperationResult.Failure(
                        "The selected organization's machine identity is unavailable: " +
                        proofResponse.Message);
                }
                // The addresses are compared without trailing slashes and without regard to case,
                // so the same server written with and without a final '/' still matches. Any other
                // difference is treated as a different organization.
                if (!string.Equals(
                        machineUserSessionProof.ServerAddress.TrimEnd('/'),
                        state.ServerAddress.TrimEnd('/'),
                        StringComparison.OrdinalIgnoreCase))
                {
                    return ClientOperationResult.Failure(
                        "The tunnel service returned a machine identity for a different organization. " +
                        "Select the organization again and retry.");
                }

                if (machineUserSessionProof is not null)
                {
                    // The proof's own server address and device identifier replace the local
                    // values, so the check-in below runs under the machine's identity.
                    state.ServerAddress = machineUserSessionProof.ServerAddress;
                    state.DeviceIdentifier = machineUserSessionProof.DeviceIdentifier;
                }
            }

            // Without a management key, an invitation or a proof, and with neither an authorized
            // nor a pending registration, nothing can sign a check-in. The failure text then
            // depends only on machineEnrollmentState after the tunnel service state is reconciled.
            if (state.ManagementPublicKey is null &&
                state.ProtectedInvitationCode is null &&
                machineUserSessionProof is null &&
                !(state.HasAuthorizedDevice ||
                  state.IsEnrollmentPending))
            {
                await ReconcileTunnelServiceStateAsync().ConfigureAwait(false);
                var enrollmentMessage = machineEnrollmentState switch
                {
                    MachineEnrollmentStates.Pending =>
                        "This computer is enrolled. The DRIVE VPN service is still completing registration with the control plane.",
                    MachineEnrollmentStates.Enrolled =>
                        "This computer is registered and is waiting for administrator authorization.",
                    _ =>
                        "No machine-wide DRIVE VPN registration is available. Enter an invitation only if this computer has not been enrolled.",
                };
                return ClientOperationResult.Failure(enrollmentMessage);
            }

            EnsureDeviceIdentifier();
            // A device key is ensured only on the invitation or signed path, because the proof
            // path authenticates with the machine identity instead.
            if (machineUserSessionProof is null)
            {
                EnsureDeviceKey();
            }
            if (!TryGetControlPlaneEndpoint(state.ServerAddress, out var endpoint))
            {
                return ClientOperationResult.Failure(
                    "Save a valid HTTPS address or loopback HTTP development address first.");
            }

            var connection = await GetHubConnectionAsync(endpoint).ConfigureAwait(false);
            // This is captured before the check-in because PersistAcceptedCheckIn clears
            // ProtectedInvitationCode when it is told the invitation was used.
            var usedInvitation = state.ProtectedInvitationCode is not null;
            // The invitation helper is used whenever there is no proof, which covers both
            // invitation check-ins and signed check-ins.
            var checkIn = machineUserSessionProof is null
                ? await InvokeInvitationCheckInWithRetryAsync(endpoint, connection).ConfigureAwait(false)
                : await InvokeMachineUserSessionCheckInAsync(connection, machineUserSessionProof).ConfigureAwait(false);
            // A deployment mismatch is rejected only when the state already has a deployment. On a
            // first registration the state has no DeploymentId, so any deployment is accepted and
            // then stored.
            if (state.DeploymentId is { } expectedDeploymentIdForCheckIn &&
                checkIn.DeploymentId != expectedDeploymentIdForCheckIn)
            {
                return ClientOperationResult.Failure(
                    "The control plane returned state for a different organization. Select the organization again and retry.");
            }
            // Only this save increments CheckInCount. Every later save in this method passes
            // false, so one run adds at most one to the count.
            PersistAcceptedCheckIn(checkIn, usedInvitation, true);
            // A registration gives the state its deployment. The connection built without it is
            // rebuilt here, not in a later call of this check-in, and checked in again so the
            // server's events reach handlers that act for the new deployment.
            if (hubDeploymentId != state.DeploymentId)
            {
                connection = await GetHubConnectionAsync(endpoint).ConfigureAwait(false);
                // The re-check uses the signed call when a management key exists, and otherwise
                // the machine-user session call without a new proof. Every later re-check below
                // makes the same choice.
                checkIn = state.ManagementPublicKey is null
                    ? await InvokeMachineUserSessionCheckInAsync(connection, null).ConfigureAwait(false)
                    : await InvokeCheckInAsync(connection).ConfigureAwait(false);
                // The comparison here is unconditional, because the save above has just set
                // state.DeploymentId.
                if (checkIn.DeploymentId != state.DeploymentId)
                {
                    return ClientOperationResult.Failure(
                        "The control plane returned state for a different organization. Select the organization again and retry.");
                }
            }
            // No key synchronization happens while the registration is pending. The result (false,
            // null) means nothing changed and there is no error, so the blocks below that test
            // Changed or Error are skipped.
            var wireGuardKeySynchronization = string.Equals(
                    checkIn.AuthorizationState,
                    "Pending server authorization",
                    StringComparison.Ordinal)
                ? new WireGuardKeySynchronizationResult(false, null)
                : await SynchronizeWireGuardKeysAsync(checkIn).ConfigureAwait(false);
            // Profiles are saved before the repeat check-in. From here on, the second response
            // replaces the first for everything below.
            if (wireGuardKeySynchronization.Changed)
            {
                state.AvailableProfiles = checkIn.Profiles.ToList();
                SaveState();
                checkIn = state.ManagementPublicKey is null
                    ? await InvokeMachineUserSessionCheckInAsync(connection, null).ConfigureAwait(false)
                    : await InvokeCheckInAsync(connection).ConfigureAwait(false);
                if (state.DeploymentId is { } expectedDeploymentId &&
                    checkIn.DeploymentId != expectedDeploymentId)
                {
                    return ClientOperationResult.Failure(
                        "The control plane returned state for a different organization. Select the organization again and retry.");
                }
            }
            // Saves the latest response without clearing the invitation or counting another
            // check-in. If no repeat happened, this writes the same response again.
            PersistAcceptedCheckIn(checkIn, clearInvitation: false, incrementCheckInCount: false);
            // The bootstrap token is stored only as base64 of DPAPI output scoped to the current
            // Windows user. A blank or missing token leaves any previously stored value unchanged.
            if (!string.IsNullOrWhiteSpace(checkIn.MachineControlBootstrapToken))
            {
                state.ProtectedMachineControlBootstrapToken = Convert.ToBase64String(
                    ProtectedData.Protect(
                        Encoding.UTF8.GetBytes(checkIn.MachineControlBootstrapToken),
                        null,
                        DataProtectionScope.CurrentUser));
            }
            // A null result means machine control either succeeded or was skipped because the
            // device is not authorized.
            string? machineControlError = state.HasAuthorizedDevice
                ? await SynchronizeMachineControlAsync(connection).ConfigureAwait(false)
                : null;
            // The promotion wait runs only when machine control synchronization did not fail, a
            // management key exists and the authorization state still asks for machine control
            // setup. Its result replaces both the response and the key synchronization outcome.
            if (machineControlError is null &&
                state.ManagementPublicKey is not null &&
                checkIn.AuthorizationState.Contains(
                    "machine control setup required",
                    StringComparison.OrdinalIgnoreCase))
            {
                (checkIn, wireGuardKeySynchronization) = await AwaitMachineControlPromotionAsync(
                        connection,
                        checkIn)
                    .ConfigureAwait(false);
            }
            // The callback fills this even when the automatic sign-in fails. A non-null notice
            // later overrides both LastDecision and the success message.
            ClientOperationResult? capacityNotice = null;
            // A successful automatic sign-in changes the identity session. The device therefore
            // checks in again, saves the response, synchronizes keys, and checks in once more if
            // the keys changed.
            if (await TryAutomaticMicrosoftEntraSignInAsync(checkIn, failure => capacityNotice = failure)
                .ConfigureAwait(false))
            {
                checkIn = state.ManagementPublicKey is null
                    ? await InvokeMachineUserSessionCheckInAsync(connection, null).ConfigureAwait(false)
                    : await InvokeCheckInAsync(connection).ConfigureAwait(false);
                if (state.DeploymentId is { } expectedDeploymentIdAfterEntra &&
                    checkIn.DeploymentId != expectedDeploymentIdAfterEntra)
                {
                    return OrganizationChangedResult();
                }
                PersistAcceptedCheckIn(
                    checkIn,
                    clearInvitation: false,
                    incrementCheckInCount: false);
                wireGuardKeySynchronization = await SynchronizeWireGuardKeysAsync(checkIn).ConfigureAwait(false);
                if (wireGuardKeySynchronization.Changed)
                {
                    checkIn = state.ManagementPublicKey is null
                        ? await InvokeMachineUserSessionCheckInAsync(connection, null).ConfigureAwait(false)
                        : await InvokeCheckInAsync(connection).ConfigureAwait(false);
                    if (state.DeploymentId is { } expectedDeploymentIdAfterEntraKeys &&
                        checkIn.DeploymentId != expectedDeploymentIdAfterEntraKeys)
                    {
                        return OrganizationChangedResult();
                    }
                    PersistAcceptedCheckIn(
                        checkIn,
                        clearInvitation: false,
                        incrementCheckInCount: false);
                }
            }
            // Reconciles again so the tunnel service sees every state change made by the check-ins
            // above.
            await ReconcileTunnelServiceStateAsync().ConfigureAwait(false);

            // Uses the lease expiry from the latest response. A non-null string is an error text
            // that replaces LastDecision below.
            string? leaseRenewalError = await RenewActiveTunnelLeaseAsync(
                    checkIn.EnablementLeaseExpiresAtUtc)
                .ConfigureAwait(false);
            // Losing authorization or VPN access stops scheduled reconnects and recovery,
            // disconnects the tunnel and clears the recorded active connection, all in the same
            // check-in.
            if (!state.HasAuthorizedDevice || !state.VpnAccessAllowed)
            {
                CancelScheduledReconnect();
                CancelAutomaticConnectRecovery();
                await tunnelServiceClient.DisconnectAsync().ConfigureAwait(false);
                ClearActiveConnection();
            }
            // The saved AuthorizationState is tested in a fixed order: upgrade, machine control
            // setup, access disabled, no profiles, and so on. For example, an authorized device
            // with VPN access, no profiles and no identity session gets the sign-in prompt. With
            // three profiles it gets "The server delivered 3 profile(s).".
            state.LastDecision = state.HasAuthorizedDevice
                ? state.AuthorizationState.Contains(
                    "client upgrade required",
                    StringComparison.OrdinalIgnoreCase)
                    ? "This client must be upgraded before VPN profiles can be used. Client update remains available."
                    : state.AuthorizationState.Contains(
                        "machine control setup required",
                        StringComparison.OrdinalIgnoreCase)
                        ? "The LocalSystem machine service is completing secure control-plane setup."
                    : !state.VpnAccessAllowed
                        ? "VPN access is disabled for this device by an administrator."
                        : state.AvailableProfiles.Count == 0 && !state.ClientIdentitySessionActive
                            ? "This device is authorized. Sign in with your VPN identity to receive your assigned user and machine profiles."
                            : state.AvailableProfiles.Count == 0
                                ? "The server authorized the device but assigned no profiles."
                                : $"The server delivered {state.AvailableProfiles.Count} profile(s)."
                : "The server recorded this device and is waiting for administrator authorization.";
            // The error texts below overwrite LastDecision in order. A machine control error beats
            // a lease error, which beats a key error, and a non-null active profile notice
            // replaces all of them.
            if (wireGuardKeySynchronization.Error is not null)
            {
                state.LastDecision =
                    "Signed check-in accepted, but secure connection credentials could not be prepared: " +
                    wireGuardKeySynchronization.Error;
            }
            if (leaseRenewalError is not null)
            {
                state.LastDecision =
                    "Signed check-in accepted, but the active tunnel lease was not renewed: " +
                    leaseRenewalError;
            }
            if (machineControlError is not null)
            {
                state.LastDecision = "Signed check-in accepted, but pre-logon machine control was not configured: " + machineControlError;
                RecordActivity("Machine control setup failed: " + machineControlError);
            }
            var activeProfileNotice = ReconcileActiveProfileUpdate();
            if (activeProfileNotice is not null)
            {
                state.LastDecision = activeProfileNotice;
            }
            // Lists profile display names joined by commas, or "none" when the list is empty.
            var profileSummary = state.AvailableProfiles.Count == 0
                ? "none"
                : string.Join(", ", state.AvailableProfiles.Select(profile => profile.DisplayName));
            RecordActivity(
                $"Check-in accepted: {state.AuthorizationState}. " +
                $"Server delivered profiles: {profileSummary}.");
            // State is saved before reporting fabric observation and connection state, so those
            // calls see the final decision.
            SaveState();
            await ReportFabricObservationAsync().ConfigureAwait(false);
            await EnsureDeviceConnectionStateReportedAsync().ConfigureAwait(false);
            // A key error fails the check-in only after saving and reporting. It skips
            // auto-connect and never raises CheckInSucceeded.
            if (wireGuardKeySynchronization.Error is not null)
            {
                return ClientOperationResult.Failure(state.LastDecision);
            }
            // Auto-connect is attempted only when the caller allows it and VPN access is allowed.
            var autoConnectMessage = allowAutoConnect && state.VpnAccessAllowed ? await TryAutoConnectAsync().ConfigureAwait(false) : null;
            if (capacityNotice is not null)
            {
                state.LastDecision = capacityNotice.Message;
                SaveState();
            }
            // Message precedence is the capacity notice, then the auto-connect message, then the
            // default text.
            var result = ClientOperationResult.Success(capacityNotice?.Message ?? autoConnectMessage ?? "Signed check-in accepted.");
            CheckInSucceeded?.Invoke(this, result);
            return result;
        }
        catch (HubException exception)
        {
            // The message is cut to at most 240 characters. The phrase checks below therefore only
            // see text within that prefix.
            var message = exception.Message.Length > 240
                ? exception.Message[..240]
                : exception.Message;
            // A missing registration and a revocation each go to their own handler. The result
            // then carries whatever LastDecision the handler left.
            if (message.Contains("This device is not registered.", StringComparison.OrdinalIgnoreCase))
            {
                await HandleRegistrationDeletedAsync().ConfigureAwait(false);
                return ClientOperationResult.Failure(state.LastDecision);
            }
            if (message.Contains("This device has been revoked.", StringComparison.OrdinalIgnoreCase))
            {
                await HandleAuthorizationRevokedAsync().ConfigureAwait(false);
                return ClientOperationResult.Failure(state.LastDecision);
            }
            // Any other hub rejection keeps the local registration and records the server's
            // truncated message as the decision.
            PreserveRegistrationWhenServerValidationFails();
            state.LastDecision = $"Server rejected client check-in: {message}";
            RecordActivity("Check-in was rejected by the control plane.");
            SaveState();
            return ClientOperationResult.Failure(state.LastDecision);
        }
        catch (HttpRequestException)
        {
            // An unreachable server keeps the last known authorization in place instead of
            // treating the device as unauthorized.
            PreserveAuthorizationDuringServerOutage();
            state.LastDecision = "The control plane could not be reached.";
            RecordActivity("Check-in could not reach the control plane.");
            SaveState();
            return ClientOperationResult.Failure(state.LastDecision);
        }
        catch (TimeoutException exception)
        {
            // A timed-out check-in is indeterminate: an ordered tunnel or
            // software command may still finish remotely. Preserve the last
            // known state and its grace period rather than forcing disruption.
            PreserveAuthorizationDuringServerOutage();
            state.LastDecision = exception.Message;
            RecordActivity("Check-in timed out: " + exception.Message);
            SaveState();
            return ClientOperationResult.Failure(state.LastDecision);
        }
        catch (CryptographicException)
        {
            // Unlike the outage cases, a cryptographic failure keeps no authorization. It only
            // records the decision and saves.
            state.LastDecision =
                "The local management key could not be opened. Generate a new key and check in again.";
            RecordActivity("Check-in failed because the local management key could not be opened.");
            SaveState();
            return ClientOperationResult.Failure(state.LastDecision);
        }
        finally
        {
            checkInLock.Release();
        }
    }

    /// <summary>
    /// Saves one accepted response into state and saves the state on every call. The transition
    /// flags are computed before any field is overwritten, because they compare the old values with
    /// the response.
    /// </summary>
    private void PersistAcceptedCheckIn(
        DeviceCheckInResponse checkIn,
        bool clearInvitation,
        bool incrementCheckInCount)
    {
        // True only on a change from not allowed to allowed. The automatic Entra flag likewise
        // counts only a change from false to true, while the suppression flag counts a change in
        // either direction.
        var grantedVpnAccess = !state.VpnAccessAllowed && checkIn.VpnAccessAllowed;
        var automaticEntraChanged = !state.AutoAttemptMicrosoftEntraSignIn &&
            checkIn.AutoAttemptMicrosoftEntraSignIn;
        var suppressionChanged = state.SuppressClientNotifications != checkIn.SuppressClientNotifications;
        state.LastCheckInAtUtc = checkIn.CheckedInAtUtc;
        if (incrementCheckInCount)
        {
            state.CheckInCount++;
        }
        state.EnablementLeaseExpiresAtUtc = checkIn.EnablementLeaseExpiresAtUtc;
        state.AllowCachedDeviceAuthorizationWhenOffline =
            checkIn.AllowCachedDeviceAuthorizationWhenOffline;
        state.AuthorizationState = checkIn.AuthorizationState;
        // Any state that begins with "Authorized" counts as an authorized device, compared
        // case-sensitively, including states that also mention upgrade or machine control setup.
        state.HasAuthorizedDevice = checkIn.AuthorizationState.StartsWith("Authorized", StringComparison.Ordinal);
        state.IsEnrollmentPending = string.Equals(
            checkIn.AuthorizationState,
            "Pending server authorization",
            StringComparison.Ordinal);
        // An accepted response proves the registration is current, so server validation is marked
        // done and any revoked flag is cleared.
        state.IsServerAuthorizationValidated = true;
        state.IsRegistrationRevoked = false;
        state.AvailableProfiles = checkIn.Profiles.ToList();
        state.EntraTenantId = checkIn.EntraAuthentication?.TenantId;
        state.EntraClientId = checkIn.EntraAuthentication?.ClientId;
        state.MicrosoftEntraSessionActive = checkIn.MicrosoftEntraSessionActive;
        state.ClientIdentitySessionActive = checkIn.ClientIdentitySessionActive;
        state.IdentityDisplayName = checkIn.IdentityDisplayName;
        state.IdentityEmailAddress = checkIn.IdentityEmailAddress;
        state.VpnAccessAllowed = checkIn.VpnAccessAllowed;
        if (grantedVpnAccess || automaticEntraChanged)
        {
            // Both transitions create a genuinely new authorization context:
            // re-registration after an access block and a no-longer-suppressed
            // automatic Entra setting.
            state.LastAutomaticMicrosoftEntraAttemptAtUtc = null;
        }
        if (automaticEntraChanged)
        {
            RecordActivity(
                "Client policy enabled automatic Microsoft Entra verification; the previous retry cooldown was cleared.");
        }
        state.AutoAttemptMicrosoftEntraSignIn = checkIn.AutoAttemptMicrosoftEntraSignIn;
        state.SuppressClientNotifications = checkIn.SuppressClientNotifications;
        if (suppressionChanged)
        {
            // The event fires only on a change and after the new value is stored, so handlers that
            // read state see the updated setting.
            ClientNotificationSuppressionChanged?.Invoke(
                this,
                state.SuppressClientNotifications);
        }
        state.AllowIdentitySignOut = checkIn.AllowIdentitySignOut;
        state.DeploymentId = checkIn.DeploymentId;
        state.OrganizationName = checkIn.OrganizationName;
        // Runs after DeploymentId and OrganizationName are written, so it reconciles against the
        // deployment just received.
        ReconcileStateDeploymentIdentity();
        if (clearInvitation)
        {
            state.ProtectedInvitationCode = null;
        }
        SaveState();
    }

    /// <summary>
    /// Returns true only when a non-interactive sign-in succeeds. The callback receives a failure
    /// result whose reason code maps to a capacity notice.
    /// </summary>
    private async Task<bool> TryAutomaticMicrosoftEntraSignInAsync(
        DeviceCheckInResponse checkIn,
        Action<ClientOperationResult>? reportCapacity)
    {
        // The cooldown is 15 minutes, or 1 minute while a pre-logon handover is pending. For
        // example, with a last attempt 10 minutes ago, the handover case proceeds, because 10
        // minutes ago is earlier than one minute ago. The normal case skips, because it is later
        // than 15 minutes ago.
        if (!checkIn.AutoAttemptMicrosoftEntraSignIn ||
            !state.HasAuthorizedDevice ||
            !checkIn.VpnAccessAllowed ||
            state.ClientIdentitySessionActive ||
            string.IsNullOrWhiteSpace(state.EntraTenantId) ||
            string.IsNullOrWhiteSpace(state.EntraClientId) ||
            state.LastAutomaticMicrosoftEntraAttemptAtUtc is { } lastAttempt &&
            lastAttempt > DateTimeOffset.UtcNow.AddMinutes(
                preLogonHandoverPending ? -1 : -15))
        {
            return false;
        }

        // The attempt time is saved before the sign-in, so the cooldown also applies when the
        // sign-in fails or throws.
        state.LastAutomaticMicrosoftEntraAttemptAtUtc = DateTimeOffset.UtcNow;
        SaveState();

        // Runs with no profile and without interactive fallback, so a user prompt is never shown
        // from this automatic path.
        var result = await AuthorizeMicrosoftEntraUserAsync(
                profile: null,
                allowInteractiveFallback: false)
            .ConfigureAwait(false);
        if (!result.Succeeded)
        {
            if (VpnCapacityNotice.Message(false, result.ReasonCode) is not null)
            {
                reportCapacity?.Invoke(result);
            }
            RecordActivity(
                "Automatic Microsoft Entra verification was not available: " +
                result.Message);
            return false;
        }

        // Marks both session flags locally, saves them, then refreshes the machine session. The
        // caller then checks in again to get the server's view.
        state.MicrosoftEntraSessionActive = true;
        state.ClientIdentitySessionActive = true;
        SaveState();
        RecordActivity("Automatic Microsoft Entra verification succeeded for the current Windows account.");
        await RefreshMachineSessionAsync().ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Provisioning waits happen before tunnelOperationLock is taken. Each wait runs full check-ins
    /// under checkInLock.
    /// </summary>
    public async Task<ClientOperationResult> ConnectProfileAsync(
        Guid profileId,
        bool bypassOffFabricDetection = false,
        bool waitForGateway = true,
        bool skipUserAuthentication = false,
        bool allowInteractiveUserAuthentication = true,
        string connectionOrigin = TunnelConnectionOrigins.UserManual)
    {
        // Returns the recorded service status text as the failure when the tunnel service is
        // unavailable.
        if (!tunnelServiceAvailable)
        {
            return ClientOperationResult.Failure(tunnelServiceStatus);
        }

        // A non-null result ends the request, either as a provisioning failure or as a refresh
        // failure. Null means the profile may connect now.
        if (waitForGateway &&
            await WaitForGatewayProvisioningAsync(profileId).ConfigureAwait(false) is { } provisioningResult)
        {
            return provisioningResult;
        }

        await tunnelOperationLock.WaitAsync().ConfigureAwait(false);
        try
        {
            return await ConnectAsync(
                profileId,
                bypassOffFabricDetection: bypassOffFabricDetection,
                skipUserAuthentication: skipUserAuthentication,
                allowInteractiveUserAuthentication: allowInteractiveUserAuthentication,
                connectionOrigin: connectionOrigin).ConfigureAwait(false);
        }
        catch
        {
            // A failed connect clears the connecting state before rethrowing, so the tray does not
            // stay in a connecting display.
            ClearConnectingState();
            throw;
        }
        finally
        {
            tunnelOperationLock.Release();
        }
    }

    /// <summary>
    /// Returns null when the profile is unknown, has no WireGuard settings, is not awaiting the
    /// gateway, or becomes Issued. Otherwise it returns a failure that explains why.
    /// </summary>
    private async Task<ClientOperationResult?> WaitForGatewayProvisioningAsync(Guid profileId)
    {
        var profile = state.AvailableProfiles.SingleOrDefault(item => item.ProfileId == profileId);
        var wireGuard = profile?.WireGuard;
        if (wireGuard?.ProvisioningState != "AwaitingGateway")
        {
            return null;
        }

        state.LastDecision = profile!.DisplayName +
            " is being applied to the VPN gateway. Connection will continue automatically when the peer is ready.";
        RecordActivity(state.LastDecision);
        SaveState();

        // Up to six check-ins run with a 4-second pause before every one except the first. That
        // adds at most 20 seconds of delay plus the check-in time.
        const int maximumAttempts = 6;
        for (var attempt = 0; attempt < maximumAttempts; attempt++)
        {
            if (attempt > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(4)).ConfigureAwait(false);
            }

            // Auto-connect is disabled so this refresh only updates state. A revoked device is not
            // revalidated here.
            var refreshResult = await CheckInCoreAsync(
                allowAutoConnect: false,
                allowRevokedRevalidation: false).ConfigureAwait(false);
            if (!refreshResult.Succeeded)
            {
                return ClientOperationResult.Failure(
                    "Gateway provisioning could not be refreshed: " + refreshResult.Message);
            }

            profile = state.AvailableProfiles.SingleOrDefault(item => item.ProfileId == profileId);
            wireGuard = profile?.WireGuard;
            if (wireGuard is null)
            {
                return ClientOperationResult.Failure(
                    "The profile was removed while gateway provisioning was in progress.");
            }
            // Issued ends the wait successfully. A failed deployment ends it at once with the
            // server's error, or a default text when none was sent.
            if (wireGuard.ProvisioningState == "Issued")
            {
                return null;
            }
            if (wireGuard.DeploymentStatus == "Failed")
            {
                var detail = string.IsNullOrWhiteSpace(wireGuard.DeploymentError)
                    ? "No gateway error was reported."
                    : wireGuard.DeploymentError;
                return ClientOperationResult.Failure(
                    $"Gateway deployment failed at revision {wireGuard.DesiredRevision}: {detail}");
            }
        }

        // The last loop pass proved the profile and its WireGuard settings exist, and no await
        // happens since then. Single therefore finds the profile and the WireGuard value is not
        // null.
        profile = state.AvailableProfiles.Single(item => item.ProfileId == profileId);
        wireGuard = profile.WireGuard!;
        // A provisioning detail from the server takes priority over the generic message that the
        // gateway is still applying its revision.
        if (!string.IsNullOrWhiteSpace(wireGuard.ProvisioningDetail))
        {
            return ClientOperationResult.Failure(
                $"The VPN profile is not ready: {wireGuard.ProvisioningDetail} " +
                $"Required revision {wireGuard.RequiredRevision}, desired {wireGuard.DesiredRevision}, applied {wireGuard.AppliedRevision}, status {wireGuard.DeploymentStatus}.");
        }
        return ClientOperationResult.Failure(
            $"The gateway is still applying peer revision {wireGuard.RequiredRevision} " +
            $"(desired {wireGuard.DesiredRevision}, applied {wireGuard.AppliedRevision}, status {wireGuard.DeploymentStatus}). " +
            "No manual action is normally required; retry shortly. If this persists, inspect Linux agent health.");
    }

    /// <summary>
    /// Chooses the user check by the profile's authentication mode, compared case-sensitively. An
    /// unrecognized mode fails with a message that names it.
    /// </summary>
    private async Task<ClientOperationResult> AuthorizeProfileUserAsync(
        ClientVpnProfile profile,
        bool allowInteractiveFallback)
    {
        if (string.Equals(profile.UserAuthenticationMode, "MicrosoftEntraId", StringComparison.Ordinal))
        {
            return await AuthorizeMicrosoftEntraUserAsync(
                    profile,
                    allowInteractiveFallback: allowInteractiveFallback)
                .ConfigureAwait(false);
        }

        if (string.Equals(profile.UserAuthenticationMode, "IndividualCredentials", StringComparison.Ordinal))
        {
            return await AuthorizeIndividualCredentialUserAsync(
                    profile,
                    allowInteractiveFallback: allowInteractiveFallback)
                .ConfigureAwait(false);
        }

        if (string.Equals(profile.UserAuthenticationMode, "None", StringComparison.Ordinal))
        {
            return ClientOperationResult.Success("User authentication is not required.");
        }

        return ClientOperationResult.Failure(
            $"{profile.UserAuthenticationMode} user authentication is required before this profile can connect. Configure the provider flow first.");
    }

    /// <summary>
    /// Returns organization-independent machine-service responses unchanged.
    /// Retries only the compatible timing window in which a just-acknowledged
    /// check-in has updated the server but the selected signed catalogue has
    /// not yet been reloaded.
    /// </summary>
    private async Task<TunnelServiceResponse> ActivateThroughMachineCatalogAsync(
        Guid profileId,
        string connectionOrigin)
    {
        // There are twelve activation attempts. The machine session is refreshed before the first
        // attempt and on attempts 3, 6 and 9, after the 1-second pause. Eleven pauses add about 11
        // seconds in the worst case.
        const int maximumAttempts = 12;
        // This default response is returned only if no attempt runs. Otherwise the latest response
        // from the tunnel service replaces it.
        var response = new TunnelServiceResponse(false, "The machine profile catalog did not authorize the connection.");
        for (var attempt = 0; attempt < maximumAttempts; attempt++)
        {
            if (attempt == 0)
            {
                await RefreshMachineSessionAsync().ConfigureAwait(false);
            }
            else
            {
                await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                if (attempt % 3 == 0)
                {
                    await RefreshMachineSessionAsync().ConfigureAwait(false);
                }
            }

            response = await tunnelServiceClient.ActivateProfileAsync(
                profileId: profileId,
                connectionOrigin: connectionOrigin).ConfigureAwait(false);
            if (response.Succeeded)
            {
                // A success that names no active profile, or a different one, becomes a failure,
                // so the caller never treats another profile as connected.
                if (response.ActiveProfileId is not { } activeProfileId || activeProfileId != profileId)
                {
                    return new TunnelServiceResponse(
                        false,
                        "The tunnel service did not confirm the requested profile as active.");
                }
                return response;
            }
            // Only catalogue synchronization errors are retried. Any other failure is returned at
            // once.
            if (!IsMachineCatalogSynchronizationError(response.Message))
            {
                return response;
            }
        }
        // After all twelve attempts, the last synchronization error response is returned
        // unchanged.
        return response;
    }
}
