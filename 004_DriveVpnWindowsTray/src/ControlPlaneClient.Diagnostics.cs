/*
 * Builds a plain-text diagnostics report by asking the tunnel service for its diagnostics and
 * combining the answer with the client's snapshot, persisted state, profile readiness and recent
 * activity log. Free text from the service and the log passes through SanitizeDiagnosticText with
 * a per-field length cap before it enters the report. The report is always returned, and only the
 * service result's Succeeded flag decides whether it is wrapped as success or failure.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using Drive.Vpn.Windows.Contracts;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace Drive.Vpn.Windows.Tray;

internal sealed partial class ControlPlaneClient
{
    public async Task<ClientOperationResult> CollectDiagnosticsAsync()
    {
        // The service is queried before the client snapshot is taken. If Diagnostics comes back
        // null, the tunnel-service line reads unavailable and the service-specific facts below are
        // skipped.
        var service = await tunnelServiceClient.CollectDiagnosticsAsync().ConfigureAwait(false);
        var snapshot = GetSnapshot();
        var clientFacts = new List<string>
        {
            $"Diagnostic snapshot UTC: {DateTimeOffset.UtcNow:O}",
            $"Client version: {SystemInventory.ClientVersion}",
            $"Client state: {snapshot.ConnectionState}; authorization validated: {snapshot.IsServerAuthorizationValidated}; service available: {snapshot.IsTunnelServiceAvailable}",
            $"Last check-in: {snapshot.LastCheckInAtUtc?.ToString("O") ?? "Never"}; active profile: {snapshot.ActiveProfileId?.ToString() ?? "None"}",
            $"Client authorization lease: {state.EnablementLeaseExpiresAtUtc?.ToString("O") ?? "None"}; control-plane state: {hubConnection?.State.ToString() ?? "Not created"}",
            $"Detailed diagnostics: {(state.DetailedDiagnosticsUntilUtc != null && state.DetailedDiagnosticsUntilUtc.Value > DateTimeOffset.UtcNow ? $"enabled until {state.DetailedDiagnosticsUntilUtc:O}" : "disabled")}",
            $"Tunnel service: {(service.Diagnostics == null ? "unavailable" : "responded")} - {SanitizeDiagnosticText(service.Message, 240)}"
        };

        if (service.Diagnostics is { } diagnostics)
        {
            clientFacts.Add($"Service version: {diagnostics.ServiceVersion}; started: {diagnostics.StartedAtUtc:O}; transition in progress: {diagnostics.TunnelOperationInProgress}");
            clientFacts.Add($"Service active profile: {diagnostics.ActiveProfileId?.ToString() ?? "None"}; configuration present: {diagnostics.ConfigurationPresent}; pre-logon: {diagnostics.PreLogon}; lease: {diagnostics.EnablementLeaseExpiresAtUtc?.ToString("O") ?? "None"}");
            // A null AuthorizationCheck or RuntimeProbe is reported as unsupported by the service
            // version rather than as blank.
            clientFacts.Add($"Broker authorization: {diagnostics.AuthorizationCheck ?? "Not supported by this service version"}");
            clientFacts.Add($"Live tunnel query: {diagnostics.RuntimeProbe ?? "Not supported by this service version"}");
            // The handshake time and byte counters come from the top-level result, not from
            // Diagnostics, yet they are reported only inside this branch.
            clientFacts.Add($"Last WireGuard handshake UTC: {service.LastHandshakeAtUtc?.ToString("O") ?? "Unavailable or none recorded"}; bytes received: {service.BytesReceived?.ToString() ?? "Unavailable"}; bytes sent: {service.BytesSent?.ToString() ?? "Unavailable"}");
            clientFacts.Add($"Fabric detection: {service.FabricState}; {SanitizeDiagnosticText(service.FabricDetail ?? "No detail", 240)}");
        }

        clientFacts.Add($"Last automatic VPN decision ({state.LastAutomaticConnectionDecisionAtUtc:O}): {SanitizeDiagnosticText(state.LastAutomaticConnectionDecision ?? "Not yet evaluated", 600)}");
        clientFacts.Add($"Handover pending: {preLogonHandoverPending}; automatic connect suppressed: {state.AutomaticConnectSuppressed}; identity session active: {state.ClientIdentitySessionActive}; automatic Entra enabled: {state.AutoAttemptMicrosoftEntraSignIn}; last identity attempt: {state.LastAutomaticMicrosoftEntraAttemptAtUtc:O}");

        // At most twelve profiles are listed, and any further profiles are left out of the report
        // without notice.
        foreach (var profile in state.AvailableProfiles.Take(12))
        {
            clientFacts.Add($"Profile {profile.ProfileId}: scope={profile.ExecutionScope}; trigger={profile.ConnectionTrigger}; priority={profile.AutomaticConnectionPriority}; excluded={profile.AutomaticConnectionExcluded}; exclusive={profile.IsAutomaticConnectionExclusive}; ready={IsReadyToConnect(profile)}");
        }

        // Entries logged for this diagnostics command itself are dropped before Take(100). Up to
        // 100 other entries are kept, each message capped at 320 characters.
        var clientActivity = snapshot.ActivityLog
            .Where(entry => !entry.Message.StartsWith("Administrator action: CollectDiagnostics", StringComparison.OrdinalIgnoreCase)
                && !entry.Message.StartsWith("Administrator collectdiagnostics command", StringComparison.OrdinalIgnoreCase))
            .Take(100)
            .Select(entry => $"{entry.OccurredAtUtc:O} {SanitizeDiagnosticText(entry.Message, 320)}")
            .ToList();

        if (clientActivity.Count > 0)
        {
            // The header is added only when entries remain, and its count is the number kept after
            // filtering, which is at most 100.
            clientFacts.Add($"Recent client activity (newest first; {clientActivity.Count} retained entries available):");
        }

        var reportText = DiagnosticTextReport.Build(clientFacts, clientActivity);

        return service.Succeeded
            ? ClientOperationResult.Success(reportText)
            : ClientOperationResult.Failure(reportText);
    }
}
