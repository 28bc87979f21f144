/*
 * Keeps the tray client's local state: a catalog of client states, one per deployment, stored in a
 * file protected with DPAPI for the current user, plus the active state that every method here
 * reads and changes. Invitation codes and drivevpn: links are checked by decoding a control-plane
 * address from the middle segment of the code and accepting only HTTPS, or HTTP on loopback. The
 * revoke, deny and delete handlers each hold tunnelOperationLock while they disconnect the tunnel,
 * clear machine keys, reset state fields and save. They raise ConnectionStateChanged only after
 * the lock is released. Most state mutators only change memory and rely on a later SaveState,
 * which writes the whole catalog through a temp file and keeps the previous file as a .bak copy
 * that LoadStateCatalog can fall back to.
 */
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Drive.Vpn.Windows.Contracts;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Identity.Client;
using Microsoft.Win32;

namespace Drive.Vpn.Windows.Tray;

internal sealed partial class ControlPlaneClient
{
    /// <summary>
    /// Fixed bounds for hub invocation, authorization, startup and session synchronization, and for
    /// waiting on the check-in lock, which at 90 seconds is the longest.
    /// </summary>
    private static readonly TimeSpan HubInvocationTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan HubAuthorizationTimeout = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan HubStartTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan HubSessionSynchronizationBudget = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan CheckInLockTimeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Asks the tunnel service which machine enrollment is active and makes the matching local
    /// state current. It returns false without changes when the call fails, when no enrollment is
    /// active, or when the active enrollment already matches the current deployment. More than one
    /// active enrollment makes SingleOrDefault throw. It returns true only after switching,
    /// dropping the hub connection and saving.
    /// </summary>
    private async Task<bool> SynchronizeActiveMachineEnrollmentCoreAsync()
    {
        var response = await tunnelServiceClient.ListMachineEnrollmentsAsync().ConfigureAwait(false);
        var activeEnrollment = response.Succeeded
            ? response.MachineEnrollments?.SingleOrDefault(item => item.IsActive)
            : null;
        if (activeEnrollment is null || state.DeploymentId == activeEnrollment.DeploymentId)
        {
            return false;
        }

        // Reuses the catalog entry for that deployment when one exists. Otherwise it creates one
        // that carries over the current auto-reconnect, window placement and diagnostics window,
        // so user preferences survive the switch.
        var selected = stateCatalog.States.SingleOrDefault(item => item.DeploymentId == activeEnrollment.DeploymentId)
            ?? new ClientState
            {
                AutoReconnectOnProfileUpdate = state.AutoReconnectOnProfileUpdate,
                WindowPlacement = state.WindowPlacement,
                DetailedDiagnosticsUntilUtc = state.DetailedDiagnosticsUntilUtc
            };
        // Adds the state to the catalog only when it isn't already there, so a reused entry is not
        // listed twice.
        if (!stateCatalog.States.Contains(selected)) stateCatalog.States.Add(selected);
        selected.DeploymentId = activeEnrollment.DeploymentId;
        selected.ServerAddress = activeEnrollment.ServerAddress.TrimEnd('/');
        selected.OrganizationName = activeEnrollment.OrganizationName;
        state = selected;
        // The newly selected state may have a different notification suppression flag, so
        // listeners are told its value right after the swap.
        ClientNotificationSuppressionChanged?.Invoke(this, state.SuppressClientNotifications);
        stateCatalog.ActiveStateId = selected.StateId;
        BeginOrganizationValidation();
        // The existing hub connection belongs to the previous organization, so it is disposed and
        // both it and its endpoint are cleared.
        if (hubConnection is not null)
        {
            await hubConnection.DisposeAsync().ConfigureAwait(false);
            hubConnection = null;
            hubEndpoint = null;
        }
        RecordActivity(
            $"Restored {ClientDisplayText.Sanitize(selected.OrganizationName ?? selected.ServerAddress)} as the active organization from the tunnel service.");
        SaveState();
        return true;
    }

    /// <summary>
    /// Only the exact, case-sensitive status "Failed" gets the error form. Any other status gets a
    /// progress message, e.g. desired 7, applied 6, status "Pending" gives "applying peer revision
    /// 7 (applied 6, status Pending)".
    /// </summary>
    private static string BuildGatewayProvisioningMessage(ClientWireGuardConfiguration wireGuard)
    {
        if (wireGuard.DeploymentStatus == "Failed")
        {
            return $"Gateway deployment failed at revision {wireGuard.DesiredRevision}: {wireGuard.DeploymentError ?? "No gateway error was reported."}";
        }

        return $"The gateway is applying peer revision {wireGuard.DesiredRevision} (applied {wireGuard.AppliedRevision}, status {wireGuard.DeploymentStatus}). Connection retries automatically.";
    }

    /// <summary>
    /// Reverses how the code is stored: base64 text, then DPAPI unprotect for the current user,
    /// then UTF-8. It returns null when no code is stored; malformed stored data throws instead.
    /// </summary>
    private string? GetInvitationCode()
    {
        return state.ProtectedInvitationCode is null
            ? null
            : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(state.ProtectedInvitationCode), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>
    /// A code has three dot-separated parts: a prefix of DRIVEVPN1 or DRIVEVPNUSER1, a base64url
    /// server address, and a non-blank third part that is not inspected further. Because Split is
    /// capped at 3, any extra dots stay inside the third part.
    /// </summary>
    private static bool TryGetInvitationServerAddress(string invitationCode, out Uri? endpoint)
    {
        endpoint = null;
        var parts = invitationCode.Split('.', 3);
        if (parts.Length != 3 || parts[0] is not ("DRIVEVPN1" or "DRIVEVPNUSER1") || string.IsNullOrWhiteSpace(parts[2])) return false;

        try
        {
            // Turns base64url into standard base64 by mapping '-' and '_' back and padding to a
            // multiple of four. For example, length 10 gets (4 - 2) % 4 = 2 '=' signs, and length
            // 8 gets none.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + ((4 - (payload.Length % 4)) % 4), '=');
            var address = Encoding.UTF8.GetString(Convert.FromBase64String(payload));
            // The decoded text must still pass the endpoint scheme rules before the code counts as
            // valid.
            return TryGetControlPlaneEndpoint(address, out endpoint);
        }
        catch (FormatException)
        {
            // Malformed base64 in the middle segment makes the code invalid rather than raising an
            // error.
            return false;
        }
    }

    /// <summary>
    /// Replaces every ordinal occurrence of the user prefix with the device prefix, then parses the
    /// result with the same rules.
    /// </summary>
    private static bool TryGetUserInvitationServerAddress(string invitationCode, out Uri? endpoint) =>
        TryGetInvitationServerAddress(invitationCode.Replace("DRIVEVPNUSER1.", "DRIVEVPN1.", StringComparison.Ordinal), out endpoint);

    private static bool TryGetControlPlaneEndpoint(string address, out Uri? endpoint)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out endpoint)) return false;
        return endpoint.Scheme == Uri.UriSchemeHttps || (endpoint.Scheme == Uri.UriSchemeHttp && endpoint.IsLoopback);
    }

    private static bool TryGetInvitationCodeFromLink(string invitationLink, out string invitationCode)
    {
        invitationCode = string.Empty;
        if (!Uri.TryCreate(invitationLink, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, "drivevpn", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, "invite", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var encodedValue = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2)).FirstOrDefault(part => part.Length == 2 && string.Equals(part[0], "code", StringComparison.OrdinalIgnoreCase))?.ElementAtOrDefault(1);
        if (string.IsNullOrWhiteSpace(encodedValue)) return false;

        try
        {
            // Percent-decoding runs before validation, so escaped characters in the link are
            // restored first. After this point, a false return leaves invitationCode holding the
            // decoded text rather than an empty string.
            invitationCode = Uri.UnescapeDataString(encodedValue);
            return TryGetInvitationServerAddress(invitationCode, out _);
        }
        catch (UriFormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Same parsing as the invite link, but it requires the host "user-invite" and validates the
    /// code after rewriting its user prefix.
    /// </summary>
    private static bool TryGetUserInvitationCodeFromLink(string invitationLink, out string invitationCode)
    {
        invitationCode = string.Empty;
        if (!Uri.TryCreate(invitationLink, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, "drivevpn", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, "user-invite", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var encodedValue = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Split('=', 2)).FirstOrDefault(part => part.Length == 2 && string.Equals(part[0], "code", StringComparison.OrdinalIgnoreCase))?.ElementAtOrDefault(1);
        if (string.IsNullOrWhiteSpace(encodedValue)) return false;

        try
        {
            invitationCode = Uri.UnescapeDataString(encodedValue);
            return TryGetUserInvitationServerAddress(invitationCode, out _);
        }
        catch (UriFormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Regenerates when either half is missing, so the protected private key and the management
    /// public key are always created together.
    /// </summary>
    private void EnsureDeviceKey()
    {
        if (string.IsNullOrWhiteSpace(state.ProtectedPrivateKey) || string.IsNullOrWhiteSpace(state.ManagementPublicKey))
        {
            GenerateDeviceKey();
        }
    }

    /// <summary>
    /// Assigns a new "client-" plus 32 hex digit identifier only when none exists, and saves at
    /// once so the identifier persists even if later steps fail.
    /// </summary>
    private void EnsureDeviceIdentifier()
    {
        if (string.IsNullOrWhiteSpace(state.DeviceIdentifier))
        {
            state.DeviceIdentifier = $"client-{Guid.NewGuid():N}";
            state.LastDecision = "A missing local device identifier was replaced.";
            SaveState();
        }
    }

    /// <summary>
    /// Prepares a fresh registration: it stops pending reconnects, gives the device a new
    /// identifier, drops its credentials, profiles, Entra binding and WireGuard keys, and marks
    /// enrollment pending. The new device key is generated last, after the old key fields are
    /// nulled. Saving is left to the caller.
    /// </summary>
    private void BeginInvitationEnrollment()
    {
        CancelScheduledReconnect();
        CancelAutomaticConnectRecovery();
        state.DeviceIdentifier = $"client-{Guid.NewGuid():N}";
        state.ProtectedPrivateKey = null;
        state.ManagementPublicKey = null;
        state.LastCheckInAtUtc = null;
        state.CheckInCount = 0;
        state.ConnectionState = ClientConnectionState.Disabled;
        state.ActiveProfileId = null;
        state.ConnectionStartedAtUtc = null;
        state.EnablementLeaseExpiresAtUtc = null;
        state.AllowCachedDeviceAuthorizationWhenOffline = false;
        state.HasAuthorizedDevice = false;
        state.IsServerAuthorizationValidated = false;
        state.IsEnrollmentPending = true;
        state.AuthorizationState = "Not registered";
        state.AvailableProfiles = [];
        state.EntraTenantId = null;
        state.EntraClientId = null;
        state.MicrosoftEntraSessionActive = false;
        state.WireGuardKeys.Clear();
        GenerateDeviceKey();
    }

    /// <summary>
    /// Keeps the device identifier and key but marks the registration revoked.
    /// IsServerAuthorizationValidated is set to true here because the server itself made this
    /// decision. It also discards the invitation code, profiles, pending profile updates and
    /// WireGuard keys.
    /// </summary>
    private void ApplyRevokedRegistrationState()
    {
        CancelScheduledReconnect();
        CancelAutomaticConnectRecovery();
        // Interlocked.Exchange takes the handshake cancellation source and nulls the field in one
        // step, so only one caller ends up cancelling it.
        Interlocked.Exchange(ref handshakeConfirmationCancellation, null)?.Cancel();
        state.ConnectionState = ClientConnectionState.Disabled;
        state.ActiveProfileId = null;
        state.ConnectionStartedAtUtc = null;
        state.EnablementLeaseExpiresAtUtc = null;
        state.AllowCachedDeviceAuthorizationWhenOffline = false;
        state.HasAuthorizedDevice = false;
        state.IsServerAuthorizationValidated = true;
        state.IsRegistrationRevoked = true;
        state.IsEnrollmentPending = false;
        state.AuthorizationState = "Revoked";
        state.AvailableProfiles = [];
        state.PendingProfileUpdateId = null;
        state.PendingProfileTunnelConfigurationRevision = null;
        state.PendingReconnectAtUtc = null;
        state.ActiveTunnelConfigurationRevision = null;
        state.ProtectedInvitationCode = null;
        state.EntraTenantId = null;
        state.EntraClientId = null;
        state.MicrosoftEntraSessionActive = false;
        state.WireGuardKeys.Clear();
    }

    /// <summary>
    /// Returns the client to a never-enrolled condition with a new identifier and no key; unlike
    /// BeginInvitationEnrollment, it generates no key. Both the revoked and pending flags are
    /// cleared, and the invitation code is dropped.
    /// </summary>
    private void ResetDeletedRegistrationState()
    {
        CancelScheduledReconnect();
        CancelAutomaticConnectRecovery();
        Interlocked.Exchange(ref handshakeConfirmationCancellation, null)?.Cancel();
        state.DeviceIdentifier = $"client-{Guid.NewGuid():N}";
        state.ProtectedPrivateKey = null;
        state.ManagementPublicKey = null;
        state.ProtectedInvitationCode = null;
        state.LastCheckInAtUtc = null;
        state.CheckInCount = 0;
        state.ConnectionState = ClientConnectionState.Disabled;
        state.ActiveProfileId = null;
        state.ConnectionStartedAtUtc = null;
        state.EnablementLeaseExpiresAtUtc = null;
        state.AllowCachedDeviceAuthorizationWhenOffline = false;
        state.HasAuthorizedDevice = false;
        state.IsServerAuthorizationValidated = false;
        state.IsRegistrationRevoked = false;
        state.IsEnrollmentPending = false;
        state.AuthorizationState = "Not registered";
        state.AvailableProfiles = [];
        state.PendingProfileUpdateId = null;
        state.PendingProfileTunnelConfigurationRevision = null;
        state.PendingReconnectAtUtc = null;
        state.ActiveTunnelConfigurationRevision = null;
        state.EntraTenantId = null;
        state.EntraClientId = null;
        state.MicrosoftEntraSessionActive = false;
        state.WireGuardKeys.Clear();
    }

    /// <summary>
    /// Runs the full teardown for a deleted registration under tunnelOperationLock. A restart is
    /// requested only when the machine credentials were actually cleared; otherwise the failure
    /// message is kept for the user.
    /// </summary>
    private async Task HandleRegistrationDeletedAsync()
    {
        var restartRequested = false;
        // The lock is taken before the try, so the finally releases it only once it is held. If
        // disconnecting or the key reset throws, local state is left unchanged.
        await tunnelOperationLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await tunnelServiceClient.DisconnectAsync().ConfigureAwait(false);
            // Passing an empty key list asks the tunnel service to hold no keys, which is how
            // machine credentials are cleared here.
            var machineReset = await tunnelServiceClient.EnsureKeysAsync([]).ConfigureAwait(false);
            ResetDeletedRegistrationState();
            entraAuthenticationClient.ClearCache();
            state.LastDecision = machineReset.Succeeded
                ? "This device registration was deleted. Local access state and machine connection credentials were cleared; the client is restarting."
                : $"This device registration was deleted, but machine connection credentials could not be cleared: {machineReset.Message}";
            RecordActivity("The control plane no longer recognizes this device registration. Local state was cleared.");
            SaveState();
            restartRequested = machineReset.Succeeded;
        }
        finally
        {
            tunnelOperationLock.Release();
        }
        // Events are raised after the lock is released, so handlers never run while it is held.
        ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
        if (restartRequested)
        {
            ClientRestartRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Same teardown as deletion, but it applies the revoked state and keeps the device identity.
    /// It never requests a client restart.
    /// </summary>
    private async Task HandleAuthorizationRevokedAsync()
    {
        await tunnelOperationLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await tunnelServiceClient.DisconnectAsync().ConfigureAwait(false);
            var machineReset = await tunnelServiceClient.EnsureKeysAsync([]).ConfigureAwait(false);
            ApplyRevokedRegistrationState();
            entraAuthenticationClient.ClearCache();
            state.LastDecision = machineReset.Succeeded
                ? "This device was revoked by the control plane. The VPN, local access state, and machine connection credentials were cleared."
                : $"This device was revoked, but machine connection credentials could not be cleared: {machineReset.Message}";
            RecordActivity("The control plane revoked this device. The active VPN connection was disconnected.");
                SaveState();
            }
            finally
            {
                tunnelOperationLock.Release();
            }
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Same sequence as revocation; the only difference is the final authorization label.
    /// </summary>
    private async Task HandleRegistrationDeniedAsync()
    {
        await tunnelOperationLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await tunnelServiceClient.DisconnectAsync().ConfigureAwait(false);
            var machineReset = await tunnelServiceClient.EnsureKeysAsync([]).ConfigureAwait(false);
            ApplyRevokedRegistrationState();
            entraAuthenticationClient.ClearCache();
            // Must follow ApplyRevokedRegistrationState, which sets the label to "Revoked"; this
            // overrides it with "Denied".
            state.AuthorizationState = "Denied";
            state.LastDecision = machineReset.Succeeded
                ? "This device registration was denied by an administrator. Machine connection credentials were cleared; a new administrator-issued enrollment is required."
                : $"This device registration was denied, but machine connection credentials could not be cleared: {machineReset.Message}";
            RecordActivity("The control plane denied this device registration.");
            SaveState();
        }
        finally
        {
            tunnelOperationLock.Release();
        }
        ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// When the server rejects a check-in, a device counts as still registered if it was authorized
    /// before or already has a management public key. In that case HasAuthorizedDevice is forced to
    /// true; otherwise only the failure label is set.
    /// </summary>
    private void PreserveRegistrationWhenServerValidationFails()
    {
        state.IsServerAuthorizationValidated = false;
        if (state.HasAuthorizedDevice || !string.IsNullOrWhiteSpace(state.ManagementPublicKey))
        {
            state.HasAuthorizedDevice = true;
            state.AuthorizationState = "Authorized (check-in rejected)";
            RecordActivity("The existing registration was retained while server validation failed.");
        }
        else
        {
            state.AuthorizationState = "Registration validation failed";
        }
    }

    /// <summary>
    /// Does nothing for devices never authorized. Others keep their cached authorization but are
    /// marked as not validated by the server.
    /// </summary>
    private void PreserveAuthorizationDuringServerOutage()
    {
        if (!state.HasAuthorizedDevice)
        {
            return;
        }

        state.IsServerAuthorizationValidated = false;
        state.AuthorizationState = "Authorized (server unreachable)";
        RecordActivity("Control plane is unavailable; retained the existing server binding and cached profile authorization.");
    }

    /// <summary>
    /// Resets the in-memory connection flags and every persisted connection field to a disconnected
    /// state. It neither saves nor raises events, so callers do both.
    /// </summary>
    private void ClearActiveConnection()
    {
        pendingPostConnectProfileId = null;
        runtimeConnectivityVerified = false;
        serverConnectionStatus = null;
        Interlocked.Exchange(ref handshakeConfirmationCancellation, null)?.Cancel();
        state.ConnectionState = ClientConnectionState.Disconnected;
        state.ActiveProfileId = null;
        state.ConnectingProfileId = null;
        state.ActiveTunnelConfigurationRevision = null;
        state.PendingProfileUpdateId = null;
        state.PendingProfileTunnelConfigurationRevision = null;
        state.PendingReconnectAtUtc = null;
        state.ConnectionStartedAtUtc = null;
    }

    /// <summary>
    /// Acts only while connecting. It falls back to Connected when a profile is still active, such
    /// as an abandoned switch attempt, and to Disconnected otherwise, then saves and notifies.
    /// </summary>
    private void ClearConnectingState()
    {
        if (state.ConnectionState != ClientConnectionState.Connecting)
        {
            return;
        }

        state.ConnectionState = state.ActiveProfileId is null
            ? ClientConnectionState.Disconnected
            : ClientConnectionState.Connected;
        state.ConnectingProfileId = null;
        SaveState();
        ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Deduplicates by sanitized message text: a repeat moves the existing entry to the front with
    /// a new time and count plus one. For example, logging the same message three times leaves one
    /// entry at index 0 with count 3. The diagnostic log receives the unsanitized message.
    /// </summary>
    private void RecordActivity(string message)
    {
        var displayMessage = ClientDisplayText.Sanitize(message);
        var now = DateTimeOffset.UtcNow;
        var existingIndex = state.ActivityLog.FindIndex(entry => string.Equals(entry.Message, displayMessage, StringComparison.Ordinal));
        if (existingIndex >= 0)
        {
            var existing = state.ActivityLog[existingIndex];
            state.ActivityLog.RemoveAt(existingIndex);
            state.ActivityLog.Insert(0, existing with { OccurredAtUtc = now, OccurrenceCount = existing.OccurrenceCount + 1 });
        }
        else
        {
            state.ActivityLog.Insert(0, new ClientActivityLogEntry(now, displayMessage, 1));
        }
        // Newest entries sit at index 0, so cutting the tail keeps the 100 most recent.
        if (state.ActivityLog.Count > 100)
        {
            state.ActivityLog.RemoveRange(100, state.ActivityLog.Count - 100);
        }
        ClientDiagnosticLog.Write(message);
    }

    /// <summary>
    /// Repairs a loaded activity log. It drops null or blank entries and merges duplicates, keeping
    /// the newest time and summing counts with each counted as at least 1, so ("A", t1, 2) and
    /// ("A", t2, 0) become ("A", t2, 3). It then sorts newest first, keeps 100, and returns whether
    /// anything changed.
    /// </summary>
    private static bool NormalizeActivityLog(ClientState state)
    {
        state.ActivityLog ??= [];
        var normalized = state.ActivityLog
            .Where(entry => entry is not null && !string.IsNullOrWhiteSpace(entry.Message))
            .GroupBy(entry => entry.Message, StringComparer.Ordinal)
            .Select(group =>
            {
                var newest = group.MaxBy(entry => entry.OccurredAtUtc)!;
                return new ClientActivityLogEntry(newest.OccurredAtUtc, newest.Message, group.Sum(entry => Math.Max(1, entry.OccurrenceCount)));
            })
            .OrderByDescending(entry => entry.OccurredAtUtc)
            .Take(100)
            .ToList();
        // Entries are compared with their own equality, so an already normal log is left untouched
        // and reports no change.
        if (state.ActivityLog.SequenceEqual(normalized)) return false;
        state.ActivityLog = normalized;
        return true;
    }

    /// <summary>
    /// Requires a stored key; ProtectedPrivateKey is assumed non-null here. The key is
    /// DPAPI-unprotected, then imported as PKCS#8 DER into a new ECDsa that the caller must
    /// dispose.
    /// </summary>
    private ECDsa OpenPrivateKey()
    {
        var keyDer = ProtectedData.Unprotect(Convert.FromBase64String(state.ProtectedPrivateKey!), null, DataProtectionScope.CurrentUser);
        var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(keyDer, out _);
        return ecdsa;
    }

    /// <summary>
    /// Tries the state file first, then the .bak copy. A good backup is copied over the state file
    /// before use. If neither can be read, a new catalog with one empty state is returned.
    /// </summary>
    private ClientStateCatalog LoadStateCatalog()
    {
        if (TryLoadStateCatalog(statePath, out var catalog))
        {
            return catalog;
        }

        var backupPath = $"{statePath}.bak";
        if (TryLoadStateCatalog(backupPath, out catalog))
        {
            File.Copy(backupPath, statePath, overwrite: true);
            return catalog;
        }

        return CreateStateCatalog(new ClientState());
    }

    /// <summary>
    /// Returns false for a missing or unreadable file, or one that fails validation. Bytes that
    /// DPAPI cannot unprotect are retried as plain JSON. Exceptions other than JSON, IO or
    /// cryptographic ones propagate to the caller.
    /// </summary>
    private bool TryLoadStateCatalog(string path, out ClientStateCatalog loadedCatalog)
    {
        loadedCatalog = null!;
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            var fileBytes = File.ReadAllBytes(path);
            byte[] json;
            try
            {
                json = ProtectedData.Unprotect(fileBytes, null, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                // Records that the state was read unprotected; SaveState clears this flag once it
                // has written a protected copy.
                loadedPlaintextState = true;
                json = fileBytes;
            }
            loadedCatalog = DeserializeStateCatalog(json);
            ValidateStateCatalog(loadedCatalog);
            return true;
        }
        catch (Exception exception) when (exception is JsonException or IOException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Does nothing once local state has been purged. It serializes and protects the whole catalog
    /// outside the lock, then, under stateFileLock, writes a uniquely named temp file, copies the
    /// current file to .bak and moves the temp file over the state file.
    /// </summary>
    private void SaveState()
    {
        if (localStatePurged) return;
        Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);
        var protectedBytes = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(stateCatalog),
            null,
            DataProtectionScope.CurrentUser);

        var temporaryPath = $"{statePath}.{Guid.NewGuid():N}.tmp";
        var backupPath = $"{statePath}.bak";
        lock (stateFileLock)
        {
            try
            {
                File.WriteAllBytes(temporaryPath, protectedBytes);
                if (File.Exists(statePath))
                {
                    try
                    {
                        File.Copy(statePath, backupPath, overwrite: true);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        // Preserve the previous backup until a new replacement state has been written.
                    }
                }
                // The state file is replaced only after the complete new content is on disk in the
                // temp file, so an interrupted write leaves the previous file in place.
                File.Move(temporaryPath, statePath, true);
            }
            finally
            {
                try
                {
                    // Removes the temp file only if the move did not happen; failures to delete it
                    // are ignored.
                    if (File.Exists(temporaryPath))
                    {
                        File.Delete(temporaryPath);
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
        // Reached only after a successful write, so the flag stays set if saving throws.
        loadedPlaintextState = false;
    }

    /// <summary>
    /// Chooses the format from the root object: a "States" property, matched case-sensitively,
    /// means a full catalog. Otherwise the JSON is read as one ClientState, given a new StateId
    /// when it has none, and wrapped into a catalog.
    /// </summary>
    private static ClientStateCatalog DeserializeStateCatalog(byte[] json)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.TryGetProperty("States", out _))
        {
            return JsonSerializer.Deserialize<ClientStateCatalog>(json)
                ?? throw new JsonException("The client state catalog is empty.");
        }

        var value = JsonSerializer.Deserialize<ClientState>(json)
            ?? throw new JsonException("The client state is empty.");
        if (value.StateId == Guid.Empty) value.StateId = Guid.NewGuid();
        return CreateStateCatalog(value);
    }

    /// <summary>
    /// Builds a catalog holding just the given state and marks that state active.
    /// </summary>
    private static ClientStateCatalog CreateStateCatalog(ClientState value) => new()
    {
        ActiveStateId = value.StateId,
        States = new List<ClientState> { value }
    };

    /// <summary>
    /// Single throws unless exactly one state has the active id; ValidateStateCatalog enforces that
    /// for every loaded catalog.
    /// </summary>
    private static ClientState GetActiveState(ClientStateCatalog value) =>
        value.States.Single(item => item.StateId == value.ActiveStateId);

    /// <summary>
    /// Rejects a catalog with the wrong schema version, no states, an empty or duplicate StateId,
    /// or an active id that matches no state. Throwing JsonException makes TryLoadStateCatalog
    /// treat the file as unreadable, so loading falls back to the backup.
    /// </summary>
    private static void ValidateStateCatalog(ClientStateCatalog value)
    {
        if (value.SchemaVersion != CurrentStateSchemaVersion || value.States.Count == 0 ||
            value.States.Any(item => item.StateId == Guid.Empty) ||
            value.States.Select(item => item.StateId).Distinct().Count() != value.States.Count ||
            value.States.All(item => item.StateId != value.ActiveStateId))
        {
            throw new JsonException("The client state catalog is invalid.");
        }
    }

    /// <summary>
    /// Deduplicates the one persistent local state by deployment identity so ordinary
    /// enrollment refresh cannot create a second active client for the same organization.
    /// </summary>
    private void ReconcileStateDeploymentIdentity()
    {
        // Without a deployment id nothing happens, and ActiveStateId is not touched either.
        if (state.DeploymentId is not { } deploymentId) return;
        var duplicate = stateCatalog.States.FirstOrDefault(
            item => item.StateId != state.StateId && item.DeploymentId == deploymentId);
        // Only the first other state with the same deployment is removed.
        if (duplicate is not null) stateCatalog.States.Remove(duplicate);
        stateCatalog.ActiveStateId = state.StateId;
    }

    /// <summary>
    /// Compares against the current state at call time, so the result changes whenever the active
    /// state is switched.
    /// </summary>
    private bool IsActiveProfile(ClientVpnProfile profile) =>
        profile.ProfileId == state.ActiveProfileId;
}
