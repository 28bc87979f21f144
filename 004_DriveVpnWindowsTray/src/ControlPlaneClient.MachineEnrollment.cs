/*
 * Enrolls this computer with organization control planes, lists its enrollments, and switches or
 * removes the active organization. Each organization has a ClientState in stateCatalog, and the
 * `state` field points at the active one. Enrollment, selection and removal go straight to
 * tunnelServiceClient when the process is already elevated. Otherwise they relaunch this
 * executable with an administrator prompt and read back a result file. Selection and removal
 * change the catalog while holding checkInLock, reset the newly active state for validation, drop
 * the hub connection and save. They release the lock before running a check-in.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.AspNetCore.SignalR.Client;
using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Tray;

internal sealed partial class ControlPlaneClient
{
    /// <summary>
    /// With an invitation, the address comes from the invitation and the serverAddress argument is
    /// only used when no invitation is given. A revoked registration blocks new invitations.
    /// </summary>
    public ClientOperationResult SaveSettings(string serverAddress, string invitationCode)
    {
        serverAddress = serverAddress.Trim().TrimEnd('/');
        Uri endpoint;
        if (!string.IsNullOrWhiteSpace(invitationCode))
        {
            if (state.IsRegistrationRevoked)
            {
                return ClientOperationResult.Failure("This device was revoked. It can be reinstated by an administrator, but it cannot enroll with another invitation.");
            }
            if (!TryGetInvitationServerAddress(invitationCode.Trim(), out endpoint))
            {
                return ClientOperationResult.Failure("The invitation must contain HTTPS, or loopback HTTP for local development.");
            }
            // The trimmed invitation is encrypted with DPAPI in CurrentUser scope and stored as
            // Base64, so only the same Windows user can decrypt it.
            state.ProtectedInvitationCode = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(invitationCode.Trim()), null, DataProtectionScope.CurrentUser));
        }
        else if (!TryGetControlPlaneEndpoint(serverAddress, out endpoint))
        {
            return ClientOperationResult.Failure("Use HTTPS, or HTTP only for a loopback development address.");
        }
        // The address is rebuilt from the parsed Uri, and the slash that Uri.ToString can append
        // is trimmed, so the binding comparison below sees one form per address.
        serverAddress = endpoint.ToString().TrimEnd('/');
        // A client that holds a management public key and already has an address stays bound to
        // it. A different address, compared case-insensitively, is refused before anything else in
        // state is changed.
        if (!string.IsNullOrWhiteSpace(state.ManagementPublicKey) &&
            !string.IsNullOrWhiteSpace(state.ServerAddress) &&
            !string.Equals(state.ServerAddress, serverAddress, StringComparison.OrdinalIgnoreCase))
        {
            return ClientOperationResult.Failure("This managed client is bound to its control plane. An administrator must release or reset the device before it can enroll elsewhere.");
        }
        state.ServerAddress = serverAddress;
        // This runs only after the new address is in state.
        if (!string.IsNullOrWhiteSpace(invitationCode))
        {
            BeginInvitationEnrollment();
        }
        // An HTTP endpoint produces the warning decision, and that warning replaces both the
        // invitation and settings messages.
        var insecureLoopback = endpoint.Scheme == Uri.UriSchemeHttp;
        state.LastDecision = insecureLoopback
            ? "A new client identity was created. Warning: loopback HTTP is for local development only."
            : !string.IsNullOrWhiteSpace(invitationCode)
                ? "A new client identity was created for this invitation."
                : "Client settings saved.";
        RecordActivity(!string.IsNullOrWhiteSpace(invitationCode) ? "Invitation registration started with a new client identity." : "Control-plane settings updated.");
        // State is saved once, after the address, decision and activity entry are all set.
        SaveState();
        return ClientOperationResult.Success(state.LastDecision);
    }

    public async Task<ClientOperationResult> AcceptInvitationLinkAsync(string invitationLink)
    {
        // User invitation links are tried first, so a link that parses both ways is redeemed as a
        // user invitation.
        if (TryGetUserInvitationCodeFromLink(invitationLink, out var userInvitationCode))
        {
            return await RedeemUserInvitationAsync(userInvitationCode).ConfigureAwait(false);
        }
        if (!TryGetInvitationCodeFromLink(invitationLink, out var invitationCode))
        {
            return ClientOperationResult.Failure("The invitation link is invalid.");
        }
        return await EnrollMachineAsync(invitationCode).ConfigureAwait(false);
    }

    public async Task<ClientOperationResult> EnrollMachineAsync(string invitationCode)
    {
        if (!TryGetInvitationServerAddress(invitationCode.Trim(), out var endpoint))
        {
            return ClientOperationResult.Failure("The invitation must contain HTTPS, or loopback HTTP for local development.");
        }
        // The elevated path passes the invitation's scheme, host and port to the tunnel service.
        // The non-elevated path passes only the trimmed code to an elevated copy of this process.
        var response = IsElevated()
            ? await tunnelServiceClient.EnrollMachineAsync(endpoint.GetLeftPart(UriPartial.Authority), invitationCode.Trim()).ConfigureAwait(false)
            : await EnrollMachineElevatedAsync(invitationCode.Trim()).ConfigureAwait(false);
        if (!response.Succeeded)
        {
            return ClientOperationResult.Failure(response.Message);
        }

        // The previous state supplies the window and reconnect preferences for a new record, and
        // it is the fallback if the active enrollment has no local state.
        var previousState = state;
        var serverAddress = endpoint.GetLeftPart(UriPartial.Authority);
        var enrollments = await GetMachineEnrollmentsAsync().ConfigureAwait(false);
        // Assumes at most one enrollment per server address, compared case-insensitively without
        // trailing slashes. If more than one matches, SingleOrDefault throws.
        var addedEnrollment = enrollments.SingleOrDefault(item => string.Equals(item.ServerAddress.TrimEnd('/'), serverAddress.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
        // A local record is found in this order: by the added enrollment's deployment id, then by
        // an unassigned record with the same address. Otherwise a new record inherits the current
        // user-interface preferences.
        var enrollmentState = stateCatalog.States.SingleOrDefault(item => addedEnrollment?.DeploymentId is { } deploymentId && item.DeploymentId == deploymentId)
            ?? stateCatalog.States.SingleOrDefault(item => item.DeploymentId is null && string.Equals(item.ServerAddress.TrimEnd('/'), serverAddress.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            ?? new ClientState
            {
                ServerAddress = serverAddress,
                AutoReconnectOnProfileUpdate = previousState.AutoReconnectOnProfileUpdate,
                WindowPlacement = previousState.WindowPlacement,
                DetailedDiagnosticsUntilUtc = previousState.DetailedDiagnosticsUntilUtc,
            };
        if (!stateCatalog.States.Contains(enrollmentState))
        {
            stateCatalog.States.Add(enrollmentState);
        }
        enrollmentState.ServerAddress = serverAddress;
        enrollmentState.DeploymentId = addedEnrollment?.DeploymentId;
        enrollmentState.OrganizationName = addedEnrollment?.OrganizationName;
        enrollmentState.LastDecision = response.Message;
        enrollmentState.ActivityLog.Add(new ClientActivityLogEntry(DateTimeOffset.UtcNow, response.Message, 1));
        // If the service reports an active enrollment, that deployment's state stays or becomes
        // active. So enrolling a second organization does not move away from an active first one.
        // Without an active enrollment, the new record becomes active.
        var activeEnrollment = enrollments.SingleOrDefault(item => item.IsActive);
        state = activeEnrollment is null
            ? enrollmentState
            : stateCatalog.States.SingleOrDefault(item => item.DeploymentId == activeEnrollment.DeploymentId) ?? previousState;
        ClientNotificationSuppressionChanged?.Invoke(this, state.SuppressClientNotifications);
        stateCatalog.ActiveStateId = state.StateId;
        // Only a newly active enrollment is reset for validation. BeginOrganizationValidation
        // overwrites LastDecision, so the enrollment message is put back afterwards, and the
        // suppression event is raised again for the reset state.
        if (ReferenceEquals(state, enrollmentState))
        {
            BeginOrganizationValidation();
            state.LastDecision = response.Message;
            ClientNotificationSuppressionChanged?.Invoke(this, state.SuppressClientNotifications);
        }

        SaveState();
        return ClientOperationResult.Success(response.Message);
    }

    /// <summary>
    /// Returns an empty list when the service call fails, so callers see a failure the same way as
    /// having no enrollments. Organization names and errors are sanitized for display.
    /// </summary>
    public async Task<IReadOnlyList<ClientMachineEnrollment>> GetMachineEnrollmentsAsync()
    {
        var response = await tunnelServiceClient.ListMachineEnrollmentsAsync().ConfigureAwait(false);
        if (!response.Succeeded)
        {
            return Array.Empty<ClientMachineEnrollment>();
        }

        return (response.MachineEnrollments ?? Array.Empty<MachineEnrollmentSummary>())
            .Select(item =>
            {
                // Matches local state by deployment id only. A state with a null id matches an
                // enrollment with a null id.
                var clientState = stateCatalog.States.SingleOrDefault(candidate => candidate.DeploymentId == item.DeploymentId);
                var status = GetOrganizationStatus(item, clientState);
                return new ClientMachineEnrollment(
                    item.DeploymentId,
                    ClientDisplayText.Sanitize(item.OrganizationName),
                    item.ServerAddress,
                    item.IsActive,
                    item.BindingPending,
                    item.LastCheckInAtUtc,
                    string.IsNullOrWhiteSpace(item.LastError) ? null : ClientDisplayText.Sanitize(item.LastError),
                    item.ReadyProfileCount,
                    item.AuthoritativeProfileCatalog,
                    item.HasAutomaticProfile,
                    item.RequireExclusiveEnrollment,
                    status.Label,
                    status.Tone);
            })
            .ToList();
    }

    /// <summary>
    /// Checks run in priority order and the first match wins. For example, a pending binding shows
    /// "Enrolling" even if the device is revoked. An active enrollment with no error, whose state
    /// is neither authorized nor validated, shows "Validating". A missing local state with no error
    /// shows "Registered".
    /// </summary>
    private static (string Label, string Tone) GetOrganizationStatus(
        MachineEnrollmentSummary enrollment,
        ClientState? clientState)
    {
        if (enrollment.BindingPending)
        {
            return ("Enrolling", "Warning");
        }

        if (clientState?.IsRegistrationRevoked == true)
        {
            // A revoked state whose AuthorizationState is exactly "Denied" shows "Denied". Any
            // other revoked state shows "Revoked".
            return (
                string.Equals(clientState.AuthorizationState, "Denied", StringComparison.Ordinal) ? "Denied" : "Revoked",
                "Danger");
        }

        if (string.Equals(enrollment.LastError, ClientMachineEnrollment.PendingAuthorizationStatus, StringComparison.Ordinal) ||
            clientState?.IsEnrollmentPending == true)
        {
            return ("Waiting for authorization", "Warning");
        }

        if (clientState?.AuthorizationState.StartsWith("Authorized", StringComparison.Ordinal) == true)
        {
            return ("Authorized", "Success");
        }

        if (enrollment.IsActive && clientState is not null && !clientState.IsServerAuthorizationValidated)
        {
            return ("Validating", "Neutral");
        }

        if (!string.IsNullOrWhiteSpace(enrollment.LastError))
        {
            return ("Needs attention", "Danger");
        }

        return ("Registered", "Neutral");
    }

    public async Task<bool> SynchronizeActiveMachineEnrollmentAsync()
    {
        // If checkInLock is not acquired within CheckInLockTimeout, this returns false without
        // synchronizing. The lock is released even if synchronization throws.
        if (!await checkInLock.WaitAsync(CheckInLockTimeout).ConfigureAwait(false))
        {
            return false;
        }
        try
        {
            return await SynchronizeActiveMachineEnrollmentCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            checkInLock.Release();
        }
    }

    /// <summary>
    /// Runs without checkInLock. If listing fails, the diagnostics are still returned together with
    /// an empty enrollment list.
    /// </summary>
    public async Task<(TunnelServiceResponse Diagnostics, IReadOnlyList<MachineEnrollmentSummary> Enrollments)> GetSupportSummaryAsync()
    {
        var diagnostics = await tunnelServiceClient.CollectDiagnosticsAsync().ConfigureAwait(false);
        var enrollments = await tunnelServiceClient.ListMachineEnrollmentsAsync().ConfigureAwait(false);
        return (diagnostics, enrollments.MachineEnrollments ?? Array.Empty<MachineEnrollmentSummary>());
    }

    /// <summary>
    /// The target control plane is probed before any elevation is requested, so an unreachable or
    /// mismatched organization never triggers an administrator prompt. The local switch happens
    /// only after the service accepts the selection.
    /// </summary>
    public async Task<ClientOperationResult> SelectMachineEnrollmentAsync(Guid deploymentId)
    {
        if (!await checkInLock.WaitAsync(CheckInLockTimeout).ConfigureAwait(false))
        {
            return ClientOperationResult.Failure("Another organization operation is still finishing. Wait a moment and try again.");
        }
        TunnelServiceResponse response;
        try
        {
            var enrollments = await GetMachineEnrollmentsAsync().ConfigureAwait(false);
            var targetEnrollment = enrollments.SingleOrDefault(item => item.DeploymentId == deploymentId);
            if (targetEnrollment is null)
            {
                return ClientOperationResult.Failure("The selected organization enrollment is no longer available.");
            }
            var targetProbeFailure = await ProbeOrganizationControlPlaneAsync(targetEnrollment).ConfigureAwait(false);
            if (targetProbeFailure is not null)
            {
                return ClientOperationResult.Failure(targetProbeFailure);
            }

            response = IsElevated()
                ? await tunnelServiceClient.SelectMachineEnrollmentAsync(deploymentId).ConfigureAwait(false)
                : await SelectMachineEnrollmentElevatedAsync(deploymentId).ConfigureAwait(false);
            if (!response.Succeeded)
            {
                return ClientOperationResult.Failure(response.Message);
            }

            // Reuses the deployment's record, or an unassigned record with the same address.
            // Otherwise it creates one that carries over the current preferences.
            var enrollmentState = stateCatalog.States.SingleOrDefault(item => item.DeploymentId == deploymentId)
                ?? stateCatalog.States.SingleOrDefault(item => item.DeploymentId is null && string.Equals(item.ServerAddress.TrimEnd('/'), targetEnrollment.ServerAddress.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            if (enrollmentState is null)
            {
                enrollmentState = new ClientState
                {
                    AutoReconnectOnProfileUpdate = state.AutoReconnectOnProfileUpdate,
                    WindowPlacement = state.WindowPlacement,
                    DetailedDiagnosticsUntilUtc = state.DetailedDiagnosticsUntilUtc,
                };
                stateCatalog.States.Add(enrollmentState);
            }
            enrollmentState.DeploymentId = deploymentId;
            enrollmentState.ServerAddress = targetEnrollment.ServerAddress.TrimEnd('/');
            enrollmentState.OrganizationName = targetEnrollment.OrganizationName;
            stateCatalog.ActiveStateId = enrollmentState.StateId;
            // `state` must point at the new record before BeginOrganizationValidation, because
            // that method resets whatever `state` currently refers to.
            state = enrollmentState;
            BeginOrganizationValidation();
            // Disposing and clearing the hub connection and its endpoint ensures the next
            // connection targets the newly selected control plane.
            if (hubConnection is not null)
            {
                await hubConnection.DisposeAsync().ConfigureAwait(false);
                hubConnection = null;
                hubEndpoint = null;
            }
            SaveState();
        }
        finally
        {
            checkInLock.Release();
        }
        // `response` is always assigned here, because every other path inside the try returns. The
        // check-in runs without automatic connect. If it fails, the switch still stands and the
        // two messages are joined.
        var checkInResult = await CheckInCoreAsync(allowAutoConnect: false, allowRevokedRevalidation: false).ConfigureAwait(false);
        return checkInResult.Succeeded
            ? ClientOperationResult.Success(response.Message)
            : ClientOperationResult.Failure(response.Message + " " + checkInResult.Message);
    }

    private void BeginOrganizationValidation()
    {
        // Never carry an automatic-connect decision from one organization to another while
        // its new preferences have not been checked in.
        CancelAutomaticConnectRecovery();
        // The device is treated as authorized and allowed VPN access but not yet server-validated.
        // Profiles, the enablement lease and the offline cached authorization are cleared until
        // the next check-in fills them for this organization.
        state.HasAuthorizedDevice = true;
        state.IsServerAuthorizationValidated = false;
        state.AuthorizationState = "Validating selected organization";
        state.AllowCachedDeviceAuthorizationWhenOffline = false;
        state.VpnAccessAllowed = true;
        state.AvailableProfiles = new List<ClientVpnProfile>();
        state.EnablementLeaseExpiresAtUtc = null;
        state.LastAutomaticMicrosoftEntraAttemptAtUtc = null;
        state.AutomaticConnectSuppressed = false;
        ClearActiveConnection();
        state.LastDecision = "Waiting for the selected organization to validate this Windows session.";
    }

    /// <summary>
    /// Returns null when the control plane answers within five seconds with the enrollment's own
    /// deployment id. Otherwise it returns a message for the user. Only HTTP, timeout and JSON
    /// errors are turned into messages; any other exception propagates.
    /// </summary>
    private static async Task<string?> ProbeOrganizationControlPlaneAsync(ClientMachineEnrollment enrollment)
    {
        if (!TryGetControlPlaneEndpoint(enrollment.ServerAddress, out var baseUri))
        {
            return $"Cannot switch to {enrollment.DisplayName} because its control-plane address is invalid. The current organization remains active.";
        }

        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            // The path starts with a slash, so Uri resolution replaces any path in the base
            // address instead of appending to it.
            var identity = await client.GetFromJsonAsync<DeploymentIdentityResponse>(new Uri(baseUri, "/api/deployment-identity"))
                .ConfigureAwait(false);
            if (identity?.DeploymentId != enrollment.DeploymentId)
            {
                return $"Cannot switch to {enrollment.DisplayName} because its control-plane identity does not match this enrollment. The current organization remains active.";
            }
            return null;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
        {
            return $"Cannot switch to {enrollment.DisplayName} because its control plane is unavailable. The current organization remains active; administrator approval was not requested.";
        }
    }

    /// <summary>
    /// Nullable comparison: a null expected id matches a state whose DeploymentId is also null.
    /// </summary>
    private bool IsActiveDeployment(Guid? expectedDeploymentId)
        => state.DeploymentId == expectedDeploymentId;

    private static ClientOperationResult OrganizationChangedResult()
        => ClientOperationResult.Failure("The active organization changed before the identity operation started. Try again for the organization currently shown in the sidebar.");

    /// <summary>
    /// The display name falls back to the server address when the organization name is blank.
    /// </summary>
    private IndividualCredentialPromptRequest CreateIndividualCredentialPromptRequest(Guid? deploymentId)
        => new(
            deploymentId,
            ClientDisplayText.Sanitize(string.IsNullOrWhiteSpace(state.OrganizationName) ? state.ServerAddress : state.OrganizationName),
            ClientDisplayText.Sanitize(state.ServerAddress),
            state.RememberedIndividualCredentialEmailAddress);

    private void RememberIndividualCredentialEmail(Guid? deploymentId, string emailAddress)
    {
        // A prompt that finishes after the user switched organizations does not overwrite the new
        // organization's remembered email.
        if (!IsActiveDeployment(deploymentId))
        {
            return;
        }
        state.RememberedIndividualCredentialEmailAddress = emailAddress.Trim();
        SaveState();
    }

    /// <summary>
    /// All local records for the removed deployment are deleted. The service is then asked again
    /// which enrollment is active, and check-in runs only if one remains active.
    /// </summary>
    public async Task<ClientOperationResult> RemoveMachineEnrollmentAsync(Guid deploymentId)
    {
        if (!await checkInLock.WaitAsync(CheckInLockTimeout).ConfigureAwait(false))
        {
            return ClientOperationResult.Failure("Another organization operation is still finishing. Wait a moment and try again.");
        }
        TunnelServiceResponse response;
        Guid? activeDeploymentId;
        try
        {
            response = IsElevated()
                ? await tunnelServiceClient.RemoveMachineEnrollmentAsync(deploymentId).ConfigureAwait(false)
                : await RunElevatedMachineEnrollmentActionAsync(ElevatedRemovalArgument, deploymentId).ConfigureAwait(false);
            if (!response.Succeeded)
            {
                return ClientOperationResult.Failure(response.Message);
            }

            stateCatalog.States.RemoveAll(item => item.DeploymentId == deploymentId);
            var enrollments = await GetMachineEnrollmentsAsync().ConfigureAwait(false);
            activeDeploymentId = enrollments.SingleOrDefault(item => item.IsActive)?.DeploymentId;
            // Chooses the active deployment's record, then any remaining record, then a new blank
            // state that is added to the catalog. When no enrollment is active, activeDeploymentId
            // is null and a record without a deployment id is matched first.
            state = stateCatalog.States.FirstOrDefault(item => item.DeploymentId == activeDeploymentId)
                ?? stateCatalog.States.FirstOrDefault()
                ?? new ClientState();
            ClientNotificationSuppressionChanged?.Invoke(this, state.SuppressClientNotifications);
            if (!stateCatalog.States.Contains(state))
            {
                stateCatalog.States.Add(state);
            }
            stateCatalog.ActiveStateId = state.StateId;
            if (activeDeploymentId is not null)
            {
                BeginOrganizationValidation();
            }
            if (hubConnection is not null)
            {
                await hubConnection.DisposeAsync().ConfigureAwait(false);
                hubConnection = null;
                hubEndpoint = null;
            }
            SaveState();
        }
        finally
        {
            checkInLock.Release();
        }
        if (activeDeploymentId is not null)
        {
            var checkInResult = await CheckInCoreAsync(allowAutoConnect: false, allowRevokedRevalidation: false).ConfigureAwait(false);
            if (!checkInResult.Succeeded)
            {
                return ClientOperationResult.Failure(response.Message + " " + checkInResult.Message);
            }
        }
        return ClientOperationResult.Success(response.Message);
    }

    /// <summary>
    /// Checks the current token. A UAC-filtered administrator account is not in the Administrators
    /// role until it is elevated, so this returns false for it.
    /// </summary>
    internal static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static async Task<TunnelServiceResponse> EnrollMachineElevatedAsync(string invitationCode)
    {
        // A random file name keeps concurrent enrollments apart. The elevated copy reads the code
        // from this file and writes its message to the matching ".result" path.
        var invitationPath = Path.Combine(Path.GetTempPath(), $"drive-vpn-invitation-{Guid.NewGuid():N}.txt");
        var resultPath = invitationPath + ".result";
        try
        {
            await File.WriteAllTextAsync(invitationPath, invitationCode).ConfigureAwait(false);
            return await RunElevatedCopyAsync(
                    resultPath,
                    "Administrator approval is required to enroll this computer.",
                    "Machine enrollment completed.",
                    "Machine enrollment did not complete.",
                    ElevatedEnrollmentArgument,
                    invitationPath)
                .ConfigureAwait(false);
        }
        finally
        {
            // Both temporary files are deleted whether enrollment succeeded, failed or threw.
            TryDeleteFile(invitationPath);
            TryDeleteFile(resultPath);
        }
    }

    /// <summary>
    /// Relaunches the current executable through the shell with the "runas" verb, which needs
    /// UseShellExecute, so Windows shows the administrator prompt. Success means exit code 0. A
    /// declined prompt raises Win32Exception and returns the approval-required message.
    /// </summary>
    private static async Task<TunnelServiceResponse> RunElevatedCopyAsync(
        string resultPath,
        string approvalRequiredMessage,
        string completedMessage,
        string notCompletedMessage,
        params string[] arguments)
    {
        try
        {
            var startInfo = new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }
            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return new TunnelServiceResponse(false, approvalRequiredMessage);
            }
            await process.WaitForExitAsync().ConfigureAwait(false);
            // A non-empty result file message wins over the defaults. For example, exit code 1
            // with no result file gives notCompletedMessage, and exit code 0 with an empty file
            // gives completedMessage.
            var message = File.Exists(resultPath)
                ? (await File.ReadAllTextAsync(resultPath).ConfigureAwait(false)).Trim()
                : string.Empty;
            return new TunnelServiceResponse(
                process.ExitCode == 0,
                string.IsNullOrWhiteSpace(message)
                    ? process.ExitCode == 0 ? completedMessage : notCompletedMessage
                    : message);
        }
        catch (Win32Exception)
        {
            return new TunnelServiceResponse(false, approvalRequiredMessage);
        }
    }

    /// <summary>
    /// Selection uses the same elevated relaunch as removal and differs only in the argument
    /// passed.
    /// </summary>
    private static async Task<TunnelServiceResponse> SelectMachineEnrollmentElevatedAsync(Guid deploymentId)
    {
        return await RunElevatedMachineEnrollmentActionAsync(ElevatedSelectionArgument, deploymentId).ConfigureAwait(false);
    }
}
