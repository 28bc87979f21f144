/*
 * Forwards tray requests to the local tunnel service as single-line JSON messages over a named
 * pipe, one connection per call. Each public method builds a TunnelServiceRequest and hands it to
 * SendAsync. When the request carries no deployment identity, SendAsync asks DeploymentIdProvider
 * for one and, if it gets one, renames three commands to their organization forms. It then picks a
 * timeout, writes one request line, reads one response line and turns timeouts, pipe errors,
 * access denial and malformed JSON into failure responses instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Tray;

/// <summary>
/// Sends privileged operations to the local DRIVE VPN service.
/// </summary>
internal sealed class TunnelServiceClient(string pipeName = TunnelServiceProtocol.PipeName)
{
    /// <summary>
    /// Supplies the latest active deployment context. Every
    /// request already carrying a deployment identity keeps that identity so an
    /// in-flight operation cannot be bound to a newly selected deployment.
    /// </summary>
    public Func<Guid?>? DeploymentIdProvider { get; set; }

    /// <summary>
    /// Sends the caller's request as given with a fixed 3-minute timeout. It still passes through
    /// the deployment step, so a request without a DeploymentId gains the active one, and a
    /// GetStatus, ActivateProfile or Disconnect command inside it is renamed.
    /// </summary>
    public Task<TunnelServiceResponse> OrganizationCommandAsync(TunnelServiceRequest request) =>
        SendAsync(request, TimeSpan.FromMinutes(3));

    /// <summary>
    /// No timeout is passed, so EnsureKeys falls to the 5-second default.
    /// </summary>
    public Task<TunnelServiceResponse> EnsureKeysAsync(IReadOnlyList<Guid> profileIds) =>
        SendAsync(new TunnelServiceRequest(TunnelServiceCommand.EnsureKeys, AssignedProfileIds: profileIds));

    /// <summary>
    /// With no active deployment this stays a Connect command and gets 30 seconds. With an active
    /// deployment it keeps the Connect command but also carries that DeploymentId.
    /// </summary>
    public Task<TunnelServiceResponse> ConnectAsync(Guid profileId, DateTimeOffset leaseExpiresAtUtc, WireGuardTunnelConfiguration configuration, string tunnelConfigurationRevision, bool preLogon) =>
        SendAsync(new TunnelServiceRequest(TunnelServiceCommand.Connect, ProfileId: profileId, EnablementLeaseExpiresAtUtc: leaseExpiresAtUtc, Configuration: configuration, TunnelConfigurationRevision: tunnelConfigurationRevision, PreLogon: preLogon));

    /// <summary>
    /// Worked case: with the provider returning a deployment, this leaves as
    /// ConnectOrganizationProfile with that DeploymentId and a 4-minute timeout. With the provider
    /// returning null, it stays ActivateProfile, also with 4 minutes.
    /// </summary>
    public Task<TunnelServiceResponse> ActivateProfileAsync(Guid profileId, string connectionOrigin) =>
        SendAsync(new TunnelServiceRequest(
            TunnelServiceCommand.ActivateProfile,
            ProfileId: profileId,
            ConnectionOrigin: connectionOrigin));

    /// <summary>
    /// Becomes DisconnectOrganization when a deployment is active, and gets the 5-second default
    /// either way.
    /// </summary>
    public Task<TunnelServiceResponse> DisconnectAsync() =>
        SendAsync(new TunnelServiceRequest(TunnelServiceCommand.Disconnect));

    /// <summary>
    /// With no timeout given, the 5-second default applies. When a deployment is active, this is
    /// sent as GetOrganizationStatus.
    /// </summary>
    public Task<TunnelServiceResponse> GetStatusAsync(TimeSpan? timeoutDuration = null) =>
        SendAsync(new TunnelServiceRequest(TunnelServiceCommand.GetStatus), timeoutDuration);

    /// <summary>
    /// Passing a deploymentId skips the provider entirely. Leaving it null lets the active
    /// deployment fill it in. The command stays CycleTunnelRuntime in both cases, with a 30-second
    /// default.
    /// </summary>
    public Task<TunnelServiceResponse> CycleTunnelRuntimeAsync(
        Guid? profileId = null,
        Guid? deploymentId = null) =>
        SendAsync(new TunnelServiceRequest(
            TunnelServiceCommand.CycleTunnelRuntime,
            ProfileId: profileId,
            DeploymentId: deploymentId));

    public Task<TunnelServiceResponse> CycleClientAppAsync() =>
        SendAsync(new TunnelServiceRequest(TunnelServiceCommand.CycleClientApp));

    /// <summary>
    /// Renewal has no entry in the timeout table, so it uses 5 seconds.
    /// </summary>
    public Task<TunnelServiceResponse> RenewLeaseAsync(Guid profileId, DateTimeOffset leaseExpiresAtUtc) =>
        SendAsync(new TunnelServiceRequest(
            TunnelServiceCommand.RenewLease,
            ProfileId: profileId,
            EnablementLeaseExpiresAtUtc: leaseExpiresAtUtc));

    /// <summary>
    /// Installation gets 5 minutes unless the caller overrides it. The hash and path travel
    /// unchanged inside ClientUpdateInstallation.
    /// </summary>
    public Task<TunnelServiceResponse> InstallClientUpdateAsync(
        string sourcePath,
        string targetVersion,
        string sha256,
        bool repair = false) =>
        SendAsync(new TunnelServiceRequest(
            TunnelServiceCommand.InstallClientUpdate,
            ClientUpdate: new ClientUpdateInstallation(sourcePath, targetVersion, sha256, repair)));

    public Task<TunnelServiceResponse> CancelClientUpdateAsync() =>
        SendAsync(new TunnelServiceRequest(TunnelServiceCommand.CancelClientUpdate));

    public Task<TunnelServiceResponse> UninstallClientAsync(bool purgeMachineState) =>
        SendAsync(new TunnelServiceRequest(TunnelServiceCommand.UninstallClient, PurgeMachineState: purgeMachineState));

    /// <summary>
    /// The deploymentId given here goes into MachineControlConfiguration, not the request's own
    /// DeploymentId. That field stays null, so the provider can still attach the active deployment.
    /// </summary>
    public Task<TunnelServiceResponse> ConfigureMachineControlAsync(
        string serverAddress,
        string deviceIdentifier,
        string bootstrapToken,
        Guid? deploymentId = null,
        string? organizationName = null) =>
        SendAsync(new TunnelServiceRequest(
            TunnelServiceCommand.ConfigureMachineControl,
            MachineControl: new MachineControlConfiguration(
                serverAddress,
                deviceIdentifier,
                bootstrapToken,
                deploymentId,
                organizationName)));

    public Task<TunnelServiceResponse> CollectDiagnosticsAsync() =>
        SendAsync(new TunnelServiceRequest(TunnelServiceCommand.CollectDiagnostics));

    public Task<TunnelServiceResponse> WaitForConnectionReadyAsync() =>
        SendAsync(new TunnelServiceRequest(TunnelServiceCommand.WaitForConnectionReady));

    public Task<TunnelServiceResponse> CreateMachineUserSessionProofAsync() =>
        SendAsync(new TunnelServiceRequest(TunnelServiceCommand.CreateMachineUserSessionProof));

    /// <summary>
    /// The explicit 30 seconds replaces the 5-second default that EnrollMachine would otherwise
    /// get.
    /// </summary>
    public Task<TunnelServiceResponse> EnrollMachineAsync(string serverAddress, string invitationCode) =>
        SendAsync(new TunnelServiceRequest(
            TunnelServiceCommand.EnrollMachine,
            MachineEnrollment: new MachineEnrollmentConfiguration(serverAddress, invitationCode)),
            TimeSpan.FromSeconds(30));

    public Task<TunnelServiceResponse> ListMachineEnrollmentsAsync() =>
        SendAsync(new TunnelServiceRequest(TunnelServiceCommand.ListMachineEnrollments));

    /// <summary>
    /// These requests already carry a DeploymentId, so the provider is never consulted for them.
    /// </summary>
    public Task<TunnelServiceResponse> SelectMachineEnrollmentAsync(Guid deploymentId) =>
        SendAsync(new TunnelServiceRequest(TunnelServiceCommand.SelectMachineEnrollment, DeploymentId: deploymentId));

    public Task<TunnelServiceResponse> RemoveMachineEnrollmentAsync(Guid deploymentId) =>
        SendAsync(new TunnelServiceRequest(TunnelServiceCommand.RemoveMachineEnrollment, DeploymentId: deploymentId));

    /// <returns>
    /// A failure response when the service is not installed, is unavailable,
    /// or rejects or fails the request.
    /// </returns>
    private async Task<TunnelServiceResponse> SendAsync(
        TunnelServiceRequest request,
        TimeSpan? timeoutDuration = null)
    {
        // The provider runs at send time and only when the request lacks an identity. A provider
        // that is absent or returns null leaves the request exactly as built.
        if (request.DeploymentId is null
            && DeploymentIdProvider?.Invoke() is { } activeDeploymentId)
        {
            // The with expression replaces only the local variable with a changed copy. The
            // request object the caller passed in is not reassigned.
            request = request with { DeploymentId = activeDeploymentId };
            // Only these three commands are renamed; every other command keeps its name and just
            // gains the DeploymentId.
            if (request.Command == TunnelServiceCommand.GetStatus)
            {
                request = request with
                {
                    Command = TunnelServiceCommand.GetOrganizationStatus
                };
            }
            else if (request.Command == TunnelServiceCommand.ActivateProfile)
            {
                request = request with
                {
                    Command = TunnelServiceCommand.ConnectOrganizationProfile
                };
            }
            else if (request.Command == TunnelServiceCommand.Disconnect)
            {
                request = request with
                {
                    Command = TunnelServiceCommand.DisconnectOrganization
                };
            }
        }

        // A request without a profile is logged as "none", so the log line never shows an empty
        // value.
        DevelopmentLog.Write($"Tunnel service request started: {request.Command}, profile {request.ProfileId?.ToString() ?? "none"}.");

        try
        {
            // "." targets the local machine. Asynchronous mode lets the connect, write and read
            // calls be awaited without blocking a thread.
            await using var pipe = new NamedPipeClientStream(
                ".",
                pipeName,
                PipeDirection.InOut,
                PipeOptions.Asynchronous);
            // An explicit timeout always wins. Otherwise each command gets its own default, and
            // anything not listed gets 5 seconds. That includes GetOrganizationStatus and
            // DisconnectOrganization, while ConnectOrganizationProfile shares the 4 minutes of
            // ActivateProfile. The same token limits both connecting and waiting for the reply.
            using var cancellation = new CancellationTokenSource(
                timeoutDuration ?? (request.Command == TunnelServiceCommand.InstallClientUpdate
                    ? TimeSpan.FromMinutes(5)
                    : request.Command is TunnelServiceCommand.UninstallClient
                        or TunnelServiceCommand.Connect
                        ? TimeSpan.FromSeconds(30)
                         : request.Command is TunnelServiceCommand.ActivateProfile
                             or TunnelServiceCommand.ConnectOrganizationProfile
                            ? TimeSpan.FromMinutes(4)
                            : request.Command == TunnelServiceCommand.CycleTunnelRuntime
                                ? TimeSpan.FromSeconds(30)
                                : request.Command == TunnelServiceCommand.WaitForConnectionReady
                                    ? TimeSpan.FromSeconds(50)
                                    : request.Command == TunnelServiceCommand.CollectDiagnostics
                                        ? TimeSpan.FromSeconds(20)
                                    : request.Command == TunnelServiceCommand.SelectMachineEnrollment
                                        ? TimeSpan.FromSeconds(45)
                                        : request.Command == TunnelServiceCommand.RemoveMachineEnrollment
                                            ? TimeSpan.FromSeconds(30)
                                    : TimeSpan.FromSeconds(5)));
            // This waits until a server end of the pipe is available or the token fires. If the
            // token fires first, the resulting OperationCanceledException is handled by the first
            // catch block.
            await pipe.ConnectAsync(cancellation.Token);
            DevelopmentLog.Write("Connected to named pipe 'DriveVpnTunnelService'.");

            // leaveOpen keeps the writer and reader from closing the pipe, which is owned and
            // disposed by its own using. AutoFlush pushes the request out before the read begins,
            // so the service receives it while this side is waiting.
            await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(pipe, leaveOpen: true);

            // The protocol is one serialized request per line and one response line back. Only the
            // first line the service sends is read.
            await writer.WriteLineAsync(JsonSerializer.Serialize(request));
            var line = await reader.ReadLineAsync(cancellation.Token);
            // A null line means the service closed the pipe without replying. A response line that
            // deserializes to null, or is not valid JSON, becomes a failure with its own message.
            var response = line is null
                ? new TunnelServiceResponse(false,
                    "The DRIVE VPN tunnel service returned no response.")
                : JsonSerializer.Deserialize<TunnelServiceResponse>(line) ?? new TunnelServiceResponse(false,
                    "The DRIVE VPN tunnel service returned an invalid response.");
            // The service's own message is logged next to the outcome, so failures reported by the
            // service show their reason here.
            DevelopmentLog.Write($"Tunnel service response for {request.Command}: {(response.Succeeded ? "success" : "failure")} - {response.Message}");
            return response;
        }
        catch (OperationCanceledException)
        {
            // A timeout while connecting and a timeout while reading both end here with the same
            // message, because both share one token.
            DevelopmentLog.Write("Tunnel service request failed: The DRIVE VPN tunnel service is not installed, stopped, or unresponsive.");
            return new TunnelServiceResponse(false,
                "The DRIVE VPN tunnel service is not installed, stopped, or unresponsive.");
        }
        catch (IOException exception)
        {
            // Pipe-level I/O failures, such as a pipe broken mid-exchange, are reported as a
            // service that is not installed or running.
            DevelopmentLog.WriteException("The DRIVE VPN tunnel service is not installed or running.", exception);
            return new TunnelServiceResponse(false,
                "The DRIVE VPN tunnel service is not installed or running.");
        }
        catch (UnauthorizedAccessException exception)
        {
            // Denied access to the pipe is returned as a failure response instead of an exception.
            // Exception types not listed in these catch blocks still reach the caller.
            DevelopmentLog.WriteException("The DRIVE VPN tunnel service denied this request.", exception);
            return new TunnelServiceResponse(false,
                "The DRIVE VPN tunnel service denied this request.");
        }
        catch (JsonException exception)
        {
            // A malformed response line throws during deserialization. It gets the same message as
            // a line that deserializes to null, so callers see one failure for both cases.
            DevelopmentLog.WriteException("The DRIVE VPN tunnel service returned an invalid response.", exception);
            return new TunnelServiceResponse(false,
                "The DRIVE VPN tunnel service returned an invalid response.");
        }
    }
}
