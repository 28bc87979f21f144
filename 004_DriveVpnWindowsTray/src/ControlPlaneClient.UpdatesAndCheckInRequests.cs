/*
 * Runs administrator-issued client updates and the device check-in exchanges with the
 * control-plane hub. An update command is matched against the deployment of the connection it
 * arrived on. It is then downloaded from that endpoint into a per-version folder under local
 * application data, size-capped, hashed with SHA-256 and handed to the tunnel service to install,
 * with progress raised through ClientUpdateNotification and stage reports sent over the hub. A
 * zero-wait semaphore and a published cancellation source let only one update run at a time.
 * Check-ins send a request signed over a fixed text payload, retrying with signature version 1 or
 * on a fresh connection when the first attempt is rejected, and machine-brokered check-ins use a
 * tunnel-service proof instead. Afterwards the WireGuard keys held by the tunnel service are
 * reconciled with the assigned profiles, and machine control registration can be followed by a
 * bounded polling loop until the device is authorized.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Drive.Vpn.Windows.Contracts;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Color = System.Windows.Media.Color;
using CheckBox = System.Windows.Controls.CheckBox;
using ColorConverter = System.Windows.Media.ColorConverter;
using FontFamily = System.Windows.Media.FontFamily;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using DrawingIcon = System.Drawing.Icon;
using DrawingFont = System.Drawing.Font;
using DrawingFontStyle = System.Drawing.FontStyle;
using DrawingBrushes = System.Drawing.Brushes;
using DrawingPen = System.Drawing.Pen;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingPoint = System.Drawing.Point;
using VisualPoint = System.Windows.Point;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using Cursor = System.Windows.Input.Cursor;
using Cursors = System.Windows.Input.Cursors;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;

namespace Drive.Vpn.Windows.Tray;

internal sealed partial class ControlPlaneClient
{
    /// <summary>
    /// Local activity, state and failure notifications are touched only while sourceConnection is
    /// still the active connection for sourceDeploymentId, so a command arriving on a superseded
    /// connection does not overwrite the current organization's record. Any exception is turned
    /// into a failure result so that the result report below is still attempted.
    /// </summary>
    private async Task ExecuteClientUpdateCommandAsync(
        ClientUpdateCommand command,
        HubConnection sourceConnection,
        Uri sourceEndpoint,
        Guid? sourceDeploymentId)
    {
        ClientOperationResult result;
        try
        {
            // A command whose DeploymentId differs from the connection's deployment is refused
            // before anything is downloaded. Two null values compare equal under Guid? equality,
            // so a command without a deployment on a connection without one is accepted.
            result = command.DeploymentId != sourceDeploymentId
                ? ClientOperationResult.Failure("The update deployment does not match the selected organization.")
                : await DownloadAndLaunchClientUpdateAsync(command, sourceEndpoint, sourceConnection)
                    .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            DevelopmentLog.WriteException("Administrator client update command", exception);
            result = ClientOperationResult.Failure("The client update failed unexpectedly: " + exception.Message);
        }

        if (IsActiveHubConnection(sourceConnection, sourceDeploymentId))
        {
            RecordActivity($"Client update to {command.TargetVersion} {(result.Succeeded ? "launched" : "failed")}: {result.Message}");
            SaveState();
            if (!result.Succeeded)
            {
                // Only failures are announced here; progress and success notifications are raised
                // by the core method while it downloads and installs.
                ClientUpdateNotification?.Invoke(this, new ClientUpdateNotification(
                    command.TargetVersion, false, result.Message, "Failed", null, false));
            }
        }

        try
        {
            // If the connection has dropped, the report is skipped, but the finally block still
            // runs, so a launched installer still triggers the shutdown request.
            if (sourceConnection.State == HubConnectionState.Connected)
            {
                await SendHubAsync(
                    sourceConnection,
                    "ReportClientUpdateCommandResult",
                    HubInvocationTimeout,
                    new ClientUpdateCommandResult(command.CommandId, result.Succeeded, result.Message))
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            // The shutdown is requested after the result has been sent, so the report is not lost
            // when the tray process exits, and also when sending it failed, so the old tray does
            // not stay up while the installer runs.
            if (result.ReasonCode == ClientUpdateLaunchedReason)
            {
                ClientUpdateShutdownRequested?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// WaitAsync(0) takes the semaphore without waiting, so a second update that arrives while one
    /// is running fails at once instead of queueing behind it. The optional parameters let updates
    /// started without a hub connection fall back to the saved server address and skip stage
    /// reports.
    /// </summary>
    private async Task<ClientOperationResult> DownloadAndLaunchClientUpdateAsync(
        ClientUpdateCommand command,
        Uri? sourceEndpoint = null,
        HubConnection? sourceConnection = null)
    {
        if (!await clientUpdateLock.WaitAsync(0).ConfigureAwait(false))
        {
            return ClientOperationResult.Failure("Another client update is already in progress.");
        }

        try
        {
            using var cancellation = new CancellationTokenSource();
            // Publishes this run's cancellation source so other code can cancel it, and cancels
            // whatever source was stored in the field before.
            Interlocked.Exchange(ref clientUpdateCancellation, cancellation)?.Cancel();
            activeClientUpdateVersion = command.TargetVersion;
            try
            {
                return await DownloadAndLaunchClientUpdateCoreAsync(
                    command, sourceEndpoint, sourceConnection, cancellation.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                // The filter converts only cancellations of this run's own token; an
                // OperationCanceledException raised for another reason, such as the HttpClient
                // timeout, propagates to the caller.
                return ClientOperationResult.Failure("The client update was canceled.");
            }
            finally
            {
                // The field is cleared only if it still holds this run's source, so a source
                // published by a later run is left alone. The source is disposed when the outer
                // block ends, so leaving it published would expose a disposed source.
                Interlocked.CompareExchange(ref clientUpdateCancellation, null, cancellation);
            }
        }
        finally
        {
            clientUpdateLock.Release();
        }
    }

    private async Task<ClientOperationResult> DownloadAndLaunchClientUpdateCoreAsync(
        ClientUpdateCommand command,
        Uri? sourceEndpoint,
        HubConnection? sourceConnection,
        CancellationToken cancellationToken)
    {
        // Without Repair, a case-insensitive match with the installed version succeeds without
        // downloading. This runs before validation, so an already-installed version succeeds even
        // if the hash field is malformed.
        if (!command.Repair && string.Equals(SystemInventory.ClientVersion,
            command.TargetVersion, StringComparison.OrdinalIgnoreCase))
        {
            return ClientOperationResult.Success($"Client version {command.TargetVersion} is already installed.");
        }

        // The version must be 1 to 64 characters from ASCII letters, digits and . _ - +, which
        // keeps it usable as a folder and file name. The hash must be 64 hex characters, the
        // length of a SHA-256 digest. For example, "1.4.2+build7" passes, while "1.4/2" fails on
        // the slash.
        if (string.IsNullOrWhiteSpace(command.TargetVersion)
            || command.TargetVersion.Length > 64
            || !command.TargetVersion.All(character => char.IsAsciiLetterOrDigit(character)
                || character is '.' or '_' or '-' or '+')
            || command.Sha256.Length != 64
            || !command.Sha256.All(Uri.IsHexDigit))
        {
            return ClientOperationResult.Failure("The administrator supplied invalid client update metadata.");
        }

        // Downgrades are refused only when both strings parse as System.Version. For example,
        // installed 2.1.0 with requested 2.0.5 fails, but "2.0.5+hotfix" does not parse, so that
        // target skips this check.
        if (Version.TryParse(SystemInventory.ClientVersion, out var currentVersion)
            && Version.TryParse(command.TargetVersion, out var requestedVersion)
            && requestedVersion < currentVersion)
        {
            return ClientOperationResult.Failure(
                $"Client version {SystemInventory.ClientVersion} is newer than the requested {command.TargetVersion} release.");
        }

        // Without an endpoint from the hub, the saved server address is used; an unparsable
        // address ends the update here.
        if (sourceEndpoint is null && !TryGetControlPlaneEndpoint(state.ServerAddress, out sourceEndpoint))
        {
            return ClientOperationResult.Failure("The configured control-plane address is invalid.");
        }

        var downloadUri = new Uri(sourceEndpoint!, "/downloads/drive-vpn-client-win-x64.exe");
        var updateDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DRIVE VPN", "updates", command.TargetVersion);
        Directory.CreateDirectory(updateDirectory);
        var installerPath = Path.Combine(updateDirectory, $"drive-vpn-{command.TargetVersion}-win-x64.exe");
        // Bytes are written to a ".download" sibling that is renamed only after the hash matches,
        // so a partial or unverified file does not sit under the installer name.
        var temporaryPath = installerPath + ".download";
        ClientUpdateNotification?.Invoke(this, new ClientUpdateNotification(
            command.TargetVersion, true, "Downloading the verified client update...", "Downloading", 0, true));
        // sourceConnection is null for updates started without a hub connection.
        await ReportClientUpdateStageAsync(
            sourceConnection, command, "Downloading", "Downloading the verified client update...")
            .ConfigureAwait(false);
        try
        {
            // A dedicated client gets a ten-minute overall timeout, and ResponseHeadersRead lets
            // the body be streamed to disk instead of buffered in memory.
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            using var response = await httpClient.GetAsync(
                    downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // The cap is 512 MiB, which is 536,870,912 bytes. A declared Content-Length over the
            // cap is refused before reading; the running count inside the loop catches responses
            // that send no length or more bytes than declared.
            const long maximumDownloadBytes = 512L * 1024 * 1024;
            if (response.Content.Headers.ContentLength is > maximumDownloadBytes)
            {
                return ClientOperationResult.Failure("The client update package is larger than the allowed limit.");
            }

            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken)
                .ConfigureAwait(false))
            await using (var destination = new FileStream(
                temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                long totalBytes = 0;
                int bytesRead;
                var lastProgress = -1;
                while ((bytesRead = await source.ReadAsync(buffer.AsMemory(), cancellationToken)
                           .ConfigureAwait(false)) > 0)
                {
                    totalBytes += bytesRead;
                    if (totalBytes > maximumDownloadBytes)
                    {
                        return ClientOperationResult.Failure("The client update package exceeded the allowed limit.");
                    }
                    await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken)
                        .ConfigureAwait(false);
                    // Progress needs a positive Content-Length and is capped at 99, so 100% is not
                    // shown before hashing and installation. For example, 30,000,000 of 60,000,000
                    // bytes gives 50. A notification is raised only when the integer percentage
                    // changes, which limits it to about one hundred events.
                    if (response.Content.Headers.ContentLength is > 0)
                    {
                        var progress = Math.Min(99,
                            (int)(totalBytes * 100 / response.Content.Headers.ContentLength.Value));
                        if (progress != lastProgress)
                        {
                            lastProgress = progress;
                            var detail = $"Downloading verified client update: {progress}%";
                            ClientUpdateNotification?.Invoke(this, new ClientUpdateNotification(
                                command.TargetVersion, true, detail, "Downloading", progress, true));
                        }
                    }
                }
            }
            string actualHash;
            // The hash is taken from the file on disk after the write stream has been closed, so
            // it covers exactly the bytes that will be installed.
            await using (var downloaded = File.OpenRead(temporaryPath))
            {
                // Convert.ToHexString produces uppercase digits; the case-insensitive comparison
                // below also accepts a lowercase digest from the administrator.
                actualHash = Convert.ToHexString(
                    await SHA256.HashDataAsync(downloaded, cancellationToken).ConfigureAwait(false));
            }

            if (!string.Equals(actualHash, command.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return ClientOperationResult.Failure("The downloaded client update failed SHA-256 verification.");
            }

            // Overwrite is set so that a repeated update to the same version replaces the
            // installer left by an earlier run.
            File.Move(temporaryPath, installerPath, true);
            ClientUpdateNotification?.Invoke(this, new ClientUpdateNotification(
                command.TargetVersion, true, "Preparing the verified client installer...", "Installing", null, false));
            await ReportClientUpdateStageAsync(
                sourceConnection, command, "Installing", "Preparing the verified client installer...")
                .ConfigureAwait(false);
            var installResult = await tunnelServiceClient.InstallClientUpdateAsync(
                installerPath, command.TargetVersion, command.Sha256, command.Repair)
                .ConfigureAwait(false);
            // The tunnel service's own failure message is returned unchanged, so it reaches the
            // activity log and the hub report as written by the service.
            if (!installResult.Succeeded)
            {
                return ClientOperationResult.Failure(installResult.Message);
            }

            ClientUpdateNotification?.Invoke(this, new ClientUpdateNotification(
                command.TargetVersion, true, installResult.Message, "Installing", null, true));
            // The tray is asked to shut down only when the service started or staged an installer;
            // the caller asks once it has reported the result.
            return installResult.ClientUpdateProcessId.HasValue
                || installResult.StagedInstallerPath != null
                ? new ClientOperationResult(true, installResult.Message, ClientUpdateLaunchedReason)
                : ClientOperationResult.Success(installResult.Message);
        }
        finally
        {
            // This cleanup runs on every exit path, including size-limit failures, hash mismatches
            // and exceptions; after a successful move the temporary file no longer exists. IO and
            // access errors are logged and swallowed so they do not replace the real result or
            // exception.
            try
            {
                if (File.Exists(temporaryPath))
                {
                    File.Delete(temporaryPath);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                DevelopmentLog.WriteException("Client update temporary-file cleanup", exception);
            }
        }
    }

    /// <summary>
    /// If the service reports an active tunnel owned by another deployment, only the local record
    /// is cleared and the tunnel is left running. If either deployment id is missing, the code
    /// falls through and disconnects the tunnel.
    /// </summary>
    private async Task DisconnectUnassignedActiveProfileAsync()
    {
        var status = await tunnelServiceClient.GetStatusAsync().ConfigureAwait(false);
        if (status.ActiveDeploymentId is { } activeDeploymentId
            && state.DeploymentId is { } localDeploymentId
            && activeDeploymentId != localDeploymentId)
        {
            ClearActiveConnection();
            state.LastDecision = "Another enrolled organization owns the active VPN connection. This organization left it unchanged.";
            RecordActivity(state.LastDecision);
            SaveState();
            ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
            return;
        }

        await tunnelServiceClient.DisconnectAsync().ConfigureAwait(false);
        ClearActiveConnection();
        state.LastDecision = "The control plane rejected the active VPN profile because it is no longer assigned to this device.";
        RecordActivity("The control plane rejected the active VPN profile; the local tunnel was disconnected.");
        SaveState();
        ConnectionStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// One retry is made after a transport failure, and only while a protected invitation code is
    /// still stored. The shared hub fields are cleared only if they refer to this connection, so
    /// they do not keep pointing at the disposed one, and a second failure propagates to the
    /// caller.
    /// </summary>
    private async Task<DeviceCheckInResponse> InvokeInvitationCheckInWithRetryAsync(Uri endpoint, HubConnection connection)
    {
        try
        {
            return await InvokeCheckInAsync(connection).ConfigureAwait(false);
        }
        catch (HttpRequestException) when (state.ProtectedInvitationCode is not null)
        {
            RecordActivity("The invitation check-in response was interrupted; confirming the existing registration.");
            if (ReferenceEquals(hubConnection, connection))
            {
                hubConnection = null;
                hubEndpoint = null;
            }
            await connection.DisposeAsync().ConfigureAwait(false);
            // A one-second pause comes before opening the recovery connection.
            await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            var recoveryConnection = await GetHubConnectionAsync(endpoint).ConfigureAwait(false);
            return await InvokeCheckInAsync(recoveryConnection).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Signature version 2 is tried first. If the hub rejects it with a message containing
    /// "signature is invalid", the request is rebuilt with version 1, which leaves user sessions
    /// out of the signed payload. Each attempt builds a new request, so timestamp and nonce are
    /// fresh.
    /// </summary>
    private async Task<DeviceCheckInResponse> InvokeCheckInAsync(HubConnection connection)
    {
        try
        {
            return await InvokeHubAsync<DeviceCheckInResponse>(
                    connection, "CheckIn", HubInvocationTimeout, CreateCheckInRequest(2))
                .ConfigureAwait(false);
        }
        catch (HubException exception)
            when (exception.Message.Contains("signature is invalid", StringComparison.OrdinalIgnoreCase))
        {
            RecordActivity("The server uses the legacy check-in signature. Retrying without signed Windows session observations.");
            return await InvokeHubAsync<DeviceCheckInResponse>(
                    connection, "CheckIn", HubInvocationTimeout, CreateCheckInRequest(1))
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A caller-supplied proof skips the tunnel-service call; a failed or empty proof result throws
    /// with the service's message. The proof's server address and device identifier are written
    /// into state before the hub call, but are not saved here.
    /// </summary>
    private async Task<DeviceCheckInResponse> InvokeMachineUserSessionCheckInAsync(
        HubConnection connection, MachineUserSessionProof? proof = null)
    {
        if (proof is null)
        {
            var proofResult = await tunnelServiceClient.CreateMachineUserSessionProofAsync()
                .ConfigureAwait(false);
            proof = proofResult.Succeeded ? proofResult.MachineUserSessionProof : null;
            if (proof is null)
            {
                throw new InvalidOperationException(proofResult.Message);
            }
        }
        state.ServerAddress = proof.ServerAddress;
        state.DeviceIdentifier = proof.DeviceIdentifier;
        return await InvokeHubAsync<DeviceCheckInResponse>(
                connection, "CheckInMachineUserSession", HubInvocationTimeout,
                proof, CreateMachineBrokeredCheckInRequest(proof))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The brokered request carries its identity and management key from the proof and a 32-byte
    /// random nonce as 64 hex characters. It has no invitation code, no key registrations, no
    /// inventory or sessions and an empty signature, and it is sent alongside the proof.
    /// </summary>
    private static DeviceCheckInRequest CreateMachineBrokeredCheckInRequest(MachineUserSessionProof proof) =>
        new(
            proof.DeviceIdentifier,
            Environment.MachineName,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
            proof.ManagementPublicKey,
            null,
            Array.Empty<WireGuardKeyRegistration>(),
            string.Empty,
            null,
            null,
            2);

    private DeviceCheckInRequest CreateCheckInRequest(int signatureVersion)
    {
        // Registrations are sorted by profile id so the request lists them in a stable order.
        var registrations = state.WireGuardKeys
            .OrderBy(item => item.Key)
            .Select(item => new WireGuardKeyRegistration(item.Key, item.Value.PublicKey))
            .ToList();
        // The request is first built with an empty signature so the payload can be derived from
        // its fields. The signed copy is then produced with a with-expression, and the key is
        // disposed once signing is done.
        var unsigned = new DeviceCheckInRequest(
            state.DeviceIdentifier,
            Environment.MachineName,
            DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            Convert.ToHexString(RandomNumberGenerator.GetBytes(32)),
            state.ManagementPublicKey,
            GetInvitationCode(),
            registrations,
            string.Empty,
            SystemInventory.Collect(),
            WindowsSessionInventory.Collect(),
            signatureVersion);
        using var key = OpenPrivateKey();
        var payload = CreateSigningPayload(unsigned);
        return unsigned with
        {
            Signature = Convert.ToBase64String(
                key.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256))
        };
    }

    /// <summary>
    /// The payload joins a fixed header and the identity fields with newlines, followed by the
    /// registrations sorted by ProfileId and formatted with "N" (32 hex digits, no hyphens).
    /// Inventory and user sessions are appended as base64 of their JSON. A verifier has to rebuild
    /// the same string, so the order, separators and formatting cannot change independently of it.
    /// </summary>
    private static string CreateSigningPayload(DeviceCheckInRequest request)
    {
        var sortedRegistrations = request.WireGuardKeyRegistrations
            .OrderBy(item => item.ProfileId)
            .Select(item => $"{item.ProfileId:N}:{item.PublicKey}");
        var payload =
            $"DRIVE-VPN-DEVICE-CHECK-IN\n{request.DeviceIdentifier}\n{request.HostName}\n{request.TimestampUnixSeconds}\n{request.Nonce}\n{request.ManagementPublicKey}\nWIREGUARD-KEYS\n{string.Join('\n', sortedRegistrations)}";
        if (request.Inventory is not null)
        {
            payload += "\nINVENTORY\n" + Convert.ToBase64String(
                JsonSerializer.SerializeToUtf8Bytes(request.Inventory));
        }
        // For an int, this condition is the same as SignatureVersion >= 2; version 1 requests sign
        // without the session section even though they carry sessions.
        if (!(request.SignatureVersion < 2)
            && request.UserSessions is not null)
        {
            payload += "\nUSER-SESSIONS\n" + Convert.ToBase64String(
                JsonSerializer.SerializeToUtf8Bytes(request.UserSessions));
        }
        return payload;
    }

    private async Task<WireGuardKeySynchronizationResult> SynchronizeWireGuardKeysAsync(
        DeviceCheckInResponse checkIn)
    {
        // When the device is not authorized or VPN access is denied, the service is asked to keep
        // no keys and the local map is emptied. Changed reports whether any keys were held before.
        if (!string.Equals(checkIn.AuthorizationState, "Authorized", StringComparison.Ordinal)
            || !checkIn.VpnAccessAllowed)
        {
            var clearResult = await tunnelServiceClient.EnsureKeysAsync(Array.Empty<Guid>())
                .ConfigureAwait(false);
            var hadKeys = state.WireGuardKeys.Count > 0;
            state.WireGuardKeys.Clear();
            return new WireGuardKeySynchronizationResult(
                hadKeys,
                clearResult.Succeeded
                    ? null
                    : "Machine connection credentials could not be cleared: " + clearResult.Message);
        }

        // Only non-simulation profiles whose protocol is exactly "WireGuard" (case-sensitive) get
        // keys.
        var assignedWireGuardProfileIds = checkIn.Profiles
            .Where(profile => !profile.IsSimulationMode
                && string.Equals(profile.Protocol, "WireGuard", StringComparison.Ordinal))
            .Select(profile => profile.ProfileId)
            .ToHashSet();
        var ensureResult = await tunnelServiceClient.EnsureKeysAsync(
            assignedWireGuardProfileIds.ToList()).ConfigureAwait(false);
        // A failed key request is reported as an error only when profiles are assigned; with none
        // assigned, it is logged without failing the check-in.
        if (!ensureResult.Succeeded || ensureResult.PublicKeys is null)
        {
            RecordActivity(ensureResult.Message);
            return new WireGuardKeySynchronizationResult(
                false,
                assignedWireGuardProfileIds.Count == 0 ? null : ensureResult.Message);
        }

        var acceptedInventory = TunnelPublicKeyInventory.Reconcile(
            state.WireGuardKeys.ToDictionary(item => item.Key, item => item.Value.PublicKey),
            ensureResult.PublicKeys,
            assignedWireGuardProfileIds);
        // An existing entry is kept, with its original timestamp, when its public key is
        // unchanged; new or changed keys are stamped with the current time.
        var updatedKeys = acceptedInventory.ToDictionary(
            item => item.Key,
            item => state.WireGuardKeys.TryGetValue(item.Key, out var existing)
                    && existing.PublicKey == item.Value
                ? existing
                : new ClientWireGuardKey(item.Value, DateTimeOffset.UtcNow));
        // A key that is added shows up as a count difference, or, when the count is unchanged, as
        // a previous key that is missing; a replaced key shows up as a differing public key.
        var changed = state.WireGuardKeys.Count != updatedKeys.Count
            || state.WireGuardKeys.Any(item => !updatedKeys.TryGetValue(item.Key, out var updated)
                || updated.PublicKey != item.Value.PublicKey);
        if (changed)
        {
            state.WireGuardKeys = updatedKeys;
            RecordActivity("Synchronized machine-protected connection credentials with the tunnel service.");
        }
        return new WireGuardKeySynchronizationResult(changed, null);
    }

    /// <summary>
    /// The stored bootstrap token is DPAPI-protected for the current user and is unprotected before
    /// being passed to the tunnel service. The token is cleared and saved only after the hub
    /// accepts the returned machine key, so a failed registration can be retried with it. The
    /// method returns null on success or an error message; exceptions other than HubException
    /// propagate.
    /// </summary>
    private async Task<string?> SynchronizeMachineControlAsync(HubConnection connection)
    {
        var bootstrapToken = state.ProtectedMachineControlBootstrapToken is null
            ? null
            : Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(state.ProtectedMachineControlBootstrapToken), null,
                DataProtectionScope.CurrentUser));
        var serviceResult = await tunnelServiceClient.ConfigureMachineControlAsync(
                state.ServerAddress, state.DeviceIdentifier, bootstrapToken,
                state.DeploymentId, state.OrganizationName)
            .ConfigureAwait(false);
        if (!serviceResult.Succeeded) return serviceResult.Message;
        if (string.IsNullOrWhiteSpace(serviceResult.MachineManagementPublicKey))
        {
            return "The tunnel service returned no machine management public key.";
        }

        try
        {
            await InvokeHubAsync(
                    connection, "RegisterMachineControlIdentity", HubInvocationTimeout,
                    serviceResult.MachineManagementPublicKey)
                .ConfigureAwait(false);
            if (bootstrapToken is not null)
            {
                state.ProtectedMachineControlBootstrapToken = null;
                SaveState();
            }
            return null;
        }
        catch (HubException exception) { return exception.Message; }
    }

    private async Task<(DeviceCheckInResponse Response, WireGuardKeySynchronizationResult KeySynchronization)>
        AwaitMachineControlPromotionAsync(HubConnection connection, DeviceCheckInResponse initialResponse)
    {
        var response = initialResponse;
        var keySynchronization = new WireGuardKeySynchronizationResult(false, null);
        // The loop runs at most 20 rounds with a one-second pause each, so it waits at least about
        // 20 seconds before giving up. A refused refresh is only logged, and the check-in is still
        // made.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            try
            {
                await InvokeHubAsync(
                        connection, "RefreshMachineSession", HubInvocationTimeout)
                    .ConfigureAwait(false);
            }
            catch (HubException exception)
            {
                RecordActivity("Machine control refresh was not accepted: " + exception.Message);
            }
            await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            response = await InvokeCheckInAsync(connection).ConfigureAwait(false);
            PersistAcceptedCheckIn(response, false, false);
            if (string.Equals(response.AuthorizationState, "Authorized", StringComparison.Ordinal))
            {
                // When key synchronization changes the keys, a second check-in is sent so the
                // server receives the new registrations before the response is returned.
                keySynchronization = await SynchronizeWireGuardKeysAsync(response).ConfigureAwait(false);
                if (keySynchronization.Changed)
                {
                    response = await InvokeCheckInAsync(connection).ConfigureAwait(false);
                    PersistAcceptedCheckIn(response, false, false);
                }
                RecordActivity(
                    "Machine control promotion completed and the effective profile catalog was refreshed.");
                return (response, keySynchronization);
            }
        }
        // When authorization never arrives, the last response is returned together with a
        // no-change synchronization result.
        RecordActivity("Machine control setup is still pending after the immediate convergence window.");
        return (response, keySynchronization);
    }
}
