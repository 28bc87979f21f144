/*
 * Sends device status reports and a session refresh request to the control-plane SignalR hub, and
 * each one does nothing unless the hub connection is Connected. Connection-state reports are
 * skipped when the same state was accepted within the last 15 seconds. Fabric observations are
 * sent once per observation time for each hub connection object. A hub rejection that names an
 * unassigned active profile disconnects that profile, other rejections of the connection-state
 * report go to the activity log, and failures of the fabric and refresh calls go to the
 * development log.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Drive.Vpn.Windows.Contracts;
using MessageBox = System.Windows.MessageBox;
using Svg;
using WpfApplication = System.Windows.Application;

namespace Drive.Vpn.Windows.Tray;

internal sealed partial class ControlPlaneClient
{
    private async Task EnsureDeviceConnectionStateReportedAsync()
    {
        // A null connection makes the null-conditional compare unequal to Connected, so a missing
        // hub returns here just like a disconnected one.
        if (hubConnection?.State != HubConnectionState.Connected ||
            !state.HasAuthorizedDevice)
            return;
        var reportedState = (
            isConnected: state.ConnectionState == ClientConnectionState.Connected,
            activeProfileId: state.ActiveProfileId);
        // For example, after a report is accepted, the same connected flag and profile ten seconds
        // later send nothing, while a changed profile or the same state sixteen seconds later is
        // sent again.
        var didReportRecently = lastReportedConnectionState is { } lastReport &&
            lastReport.Enabled == reportedState.isConnected &&
            lastReport.ProfileId == reportedState.activeProfileId &&
            lastConnectionReportAtUtc > DateTimeOffset.UtcNow.AddSeconds(-15);
        if (didReportRecently)
            return;
        try
        {
            // The last argument is true only for the first report, when no earlier report has been
            // accepted.
            await InvokeHubAsync(hubConnection, "ReportConnectionState",
                HubInvocationTimeout,
                new DeviceConnectionReport(reportedState.isConnected,
                    reportedState.activeProfileId,
                    lastReportedConnectionState == null))
                    .ConfigureAwait(continueOnCapturedContext: false);
            // The de-duplication fields change only after the hub accepts the call, so a rejected
            // or failed report is tried again on the next pass.
            lastReportedConnectionState = reportedState;
            lastConnectionReportAtUtc = DateTimeOffset.UtcNow;
        }
        catch (HubException ex)
        {
            // The rejection is recognised only by this text in the message, compared
            // case-insensitively.
            if (ex.Message.Contains("active profile is not assigned",
                StringComparison.OrdinalIgnoreCase))
            {
                await DisconnectUnassignedActiveProfileAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);
                return;
            }

            RecordActivity("Connection state was not accepted: " +
                ex.Message);
            SaveState();
        }
    }

    private async Task ReportFabricObservationAsync()
    {
        // Copying the fields into locals means the checks, the send and the recorded values all
        // use the same connection and observation, even if the fields change during the await.
        var connection = hubConnection;
        var observation = brokerFabricObservation;
        // Also skips an observation for another deployment, and one whose ObservedAtUtc was
        // already sent on this same connection object, so a new connection object gets the current
        // observation again.
        if (connection?.State != HubConnectionState.Connected ||
            !state.HasAuthorizedDevice ||
            observation == null ||
            observation.DeploymentId != state.DeploymentId ||
            (ReferenceEquals(connection, lastFabricReportConnection) &&
                lastReportedFabricObservationAtUtc ==
                    observation.ObservedAtUtc))
            return;

        try
        {
            await InvokeHubAsync(connection, "ReportFabricDetection",
                TimeSpan.FromSeconds(5), observation).ConfigureAwait(false);
            // Recorded only after success, so a failed send is retried later.
            lastReportedFabricObservationAtUtc = observation.ObservedAtUtc;
            lastFabricReportConnection = connection;
        }
        catch (Exception exception)
        {
            // Exceptions are logged and not rethrown, so a failed fabric report never fails the
            // caller.
            DevelopmentLog.WriteException("Fabric detection reporting", exception);
        }
    }

    private async Task RefreshMachineSessionAsync()
    {
        if (hubConnection?.State != HubConnectionState.Connected)
            return;

        try
        {
            await InvokeHubAsync(hubConnection, "RefreshMachineSession",
                HubInvocationTimeout).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            DevelopmentLog.WriteException(
                "Machine profile catalog refresh request", exception);
        }
    }
}
