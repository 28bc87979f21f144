/*
 * Part of the tray's control-plane client. Small helpers here sanitize display text, filter and
 * format activity entries, pick out profiles and rank them for automatic connection.
 * `RunLifecycleCommandsAsync` runs a profile's lifecycle commands for one phase through cmd.exe.
 * `VerifyMicrosoftEntraUserAsync` gets an Entra ID token and asks the hub to authorize the current
 * Windows user, retrying while the machine session synchronizes or escalating to interactive
 * sign-in. Both async paths capture the client state at the start and stop once it changes: the
 * runner compares `ClientState` references, and the Entra flow compares deployment ids.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using Drive.Vpn.Windows.Contracts;
using Microsoft.AspNetCore.SignalR.Client;

namespace Drive.Vpn.Windows.Tray;

internal sealed partial class ControlPlaneClient
{
    /// <summary>
    /// Returns a copy made with `with` that has a sanitized display name; the passed profile is
    /// left as it is.
    /// </summary>
    private static ClientVpnProfile SanitizeProfileDisplayName(ClientVpnProfile profile) =>
        profile with { DisplayName = ClientDisplayText.Sanitize(profile.DisplayName) };

    private static ClientActivityLogEntry SanitizeActivityEntry(ClientActivityLogEntry entry) => entry with { Message = ClientDisplayText.Sanitize(entry.Message) };

    private static MachineFabricDetectionRule ToMachineFabricDetectionRule(ClientOffFabricDetectionRule rule) =>
        new(rule.RuleId, rule.DisplayName, rule.RuleType, rule.Target, rule.Port, rule.IsEnabled);

    private static bool IsAutomaticConnectionCandidate(ClientVpnProfile profile) => !profile.AutomaticConnectionExcluded;

    /// <summary>
    /// A missing priority becomes `int.MaxValue`, so in an ascending order a profile with priority
    /// 1 comes before one with no priority.
    /// </summary>
    private static int GetAutomaticConnectionPriority(ClientVpnProfile profile) => profile.AutomaticConnectionPriority ?? int.MaxValue;

    private static string GetProfileDisplayName(ClientVpnProfile profile) => profile.DisplayName;

    private static bool DisallowsAutoConnect(OrganizationConnectionInformation row) => !row.AutoConnectAllowed;

    /// <summary>
    /// Drops entries whose message starts with either administrator collect-diagnostics prefix,
    /// ignoring case, so those entries are left out of the reported activity.
    /// </summary>
    private static bool IsReportableActivityEntry(ClientActivityLogEntry entry) =>
        !entry.Message.StartsWith("Administrator action: CollectDiagnostics", StringComparison.OrdinalIgnoreCase) &&
        !entry.Message.StartsWith("Administrator collectdiagnostics command", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Prefixes the round-trip ("O") UTC timestamp and passes 320 as the limit to
    /// `SanitizeDiagnosticText`.
    /// </summary>
    private static string FormatDiagnosticActivityLine(ClientActivityLogEntry entry) =>
        $"{entry.OccurredAtUtc:O} {SanitizeDiagnosticText(entry.Message, 320)}";

    private static bool HasProfileId(ClientVpnProfile profile, Guid profileId) => profile.ProfileId == profileId;

    /// <summary>
    /// Uses nullable Guid equality, so a row with no deployment id matches when the current state
    /// also has none.
    /// </summary>
    private bool IsActiveDeploymentRow(OrganizationConnectionInformation row) => row.DeploymentId == state.DeploymentId;

    /// <summary>
    /// The protocol must equal "WireGuard" exactly, case included, and simulation-mode profiles
    /// never match.
    /// </summary>
    private static bool IsPersistedWireGuardProfile(ClientVpnProfile profile, Guid persistedProfileId) =>
        profile.ProfileId == persistedProfileId &&
        !profile.IsSimulationMode &&
        string.Equals(profile.Protocol, "WireGuard", StringComparison.Ordinal);

    /// <summary>
    /// Runs the profile's commands for the given phase one at a time, waiting for each to finish. A
    /// failing command is logged and does not stop the rest, but a replaced state or an unconfirmed
    /// termination does.
    /// </summary>
    private async Task RunLifecycleCommandsAsync(ClientState commandState, ClientVpnProfile profile, ClientLifecycleCommandPhase phase)
    {
        // Logs only while `commandState` is still the live state, so output from a superseded
        // state never reaches the current activity log.
        void RecordCommandActivity(string message)
        {
            if (ReferenceEquals(state, commandState))
            {
                RecordLifecycleCommandActivity(message);
            }
        }

        // Phase is matched against the enum name with an ordinal comparison. `OrderBy` is stable,
        // so commands with equal `SortOrder` keep their list order.
        foreach (ClientLifecycleCommand item in profile.LifecycleCommands
                     .Where(command => string.Equals(command.Phase, phase.ToString(), StringComparison.Ordinal))
                     .OrderBy(command => command.SortOrder))
        {
            // Checked before each command, so no command starts after the state has been replaced.
            if (!ReferenceEquals(state, commandState))
            {
                break;
            }
            string activityDescription = FormatLifecycleCommandActivityDescription(phase, item);
            try
            {
                // "/d" skips cmd AutoRun, and "/s" with the outer quotes keeps any quotes inside
                // the command. Hidden commands get no window and no shell execute; visible ones
                // use the shell with a normal window.
                using var process = new Process
                {
                    StartInfo = new ProcessStartInfo("cmd.exe", "/d /s /c \"" + item.Command + "\"")
                    {
                        CreateNoWindow = item.HideFromUserVisibility,
                        UseShellExecute = !item.HideFromUserVisibility,
                        WindowStyle = item.HideFromUserVisibility ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal
                    }
                };
                // This throw is caught below, logged as a failure, and the loop goes on to the
                // next command.
                if (!process.Start())
                {
                    throw new InvalidOperationException("The command process was not started.");
                }
                RecordCommandActivity($"{activityDescription} started (timeout {LifecycleCommandRunner.CommandTimeout.TotalSeconds:0} seconds).");
                LifecycleCommandExit exit = await LifecycleCommandRunner.WaitAsync(process).ConfigureAwait(false);
                // After a timeout, the loop moves on to the next command only if the process is
                // confirmed to have exited. Otherwise it stops, so later commands don't overlap a
                // process that may still be running.
                if (exit.TimedOut)
                {
                    RecordCommandActivity($"{activityDescription} timed out after {LifecycleCommandRunner.CommandTimeout.TotalSeconds:0} seconds. " +
                        (exit.ProcessExited
                            ? "Command process exited after termination was requested; external policy processing may continue."
                            : "Command process termination could not be confirmed; remaining commands skipped."));
                    if (exit.ProcessExited)
                    {
                        continue;
                    }
                    break;
                }
                // Exit code 0 is logged as completed; any other code is logged with its value, and
                // the loop continues.
                RecordCommandActivity(exit.ExitCode == 0 ? activityDescription + " completed." : $"{activityDescription} failed with exit code {exit.ExitCode}.");
            }
            catch (Exception ex)
            {
                // The exception message goes to `SanitizeDiagnosticText` with a limit of 180.
                RecordCommandActivity(activityDescription + " failed: " + SanitizeDiagnosticText(ex.Message, 180));
            }
        }
    }

    /// <summary>
    /// Verifies the current Windows user against the profile through Entra and the hub. A
    /// deployment switch during any await yields `OrganizationChangedResult`. Capacity failures
    /// return before anything is logged or saved.
    /// </summary>
    private async Task<ClientOperationResult> VerifyMicrosoftEntraUserAsync(
        ClientVpnProfile profile,
        bool forceInteractive,
        bool allowInteractiveFallback,
        bool selectAlternateAccount)
    {
        // Captured before any await so the later `IsActiveDeployment` checks can detect an
        // organization switch.
        Guid? deploymentId = state.DeploymentId;
        if (!TryGetControlPlaneEndpoint(state.ServerAddress, out Uri endpoint))
        {
            return ClientOperationResult.Failure("The selected organization's control-plane address is invalid.");
        }

        HubConnection connection = await GetHubConnectionAsync(endpoint).ConfigureAwait(false);
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        // The SID is sent to the hub with the token; a null `User` leads to the failure below.
        string userSid = identity.User?.Value;
        if (string.IsNullOrWhiteSpace(userSid))
        {
            return ClientOperationResult.Failure("The current Windows user could not be identified for Microsoft Entra verification.");
        }

        // With a null profile, only `forceInteractive` can make the sign-in interactive.
        bool interactive = forceInteractive ||
            string.Equals(profile?.AuthenticationInteraction, "RequireInteractiveEveryConnect", StringComparison.Ordinal) ||
            (profile?.RequiresInteractiveMicrosoftEntraSignIn ?? false);

        // A null tenant or client id is passed on as an empty string.
        EntraAuthenticationResult authentication = await entraAuthenticationClient.AcquireIdTokenAsync(
            state.EntraTenantId ?? string.Empty,
            state.EntraClientId ?? string.Empty,
            interactive,
            allowInteractiveFallback,
            selectAlternateAccount).ConfigureAwait(false);
        if (!authentication.Succeeded || authentication.IdToken == null)
        {
            return ClientOperationResult.Failure(authentication.Message);
        }
        if (!IsActiveDeployment(deploymentId))
        {
            return OrganizationChangedResult();
        }

        MicrosoftEntraAuthorizationResult authorization = await InvokeHubAsync<MicrosoftEntraAuthorizationResult>(
            connection,
            "AuthorizeMicrosoftEntraUser",
            HubAuthorizationTimeout,
            new MicrosoftEntraAuthorizationRequest(profile?.ProfileId, userSid, authentication.IdToken, interactive)).ConfigureAwait(false);

        // While the failure is not a capacity failure and `IsMachineSessionSynchronizationError`
        // is true for its message, each round refreshes the machine session, waits one second and
        // asks again. The budget is checked only before a round, so the last round can run past
        // it.
        Stopwatch synchronizationTimer = Stopwatch.StartNew();
        while (!authorization.Succeeded &&
               authorization.CapacityFailure() == null &&
               IsMachineSessionSynchronizationError(authorization.Message) &&
               synchronizationTimer.Elapsed < HubSessionSynchronizationBudget)
        {
            await InvokeHubAsync(connection, "RefreshMachineSession", HubInvocationTimeout).ConfigureAwait(false);
            await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
            authorization = await InvokeHubAsync<MicrosoftEntraAuthorizationResult>(
                connection,
                "AuthorizeMicrosoftEntraUser",
                HubAuthorizationTimeout,
                new MicrosoftEntraAuthorizationRequest(profile?.ProfileId, userSid, authentication.IdToken, interactive)).ConfigureAwait(false);
        }

        // The first request was non-interactive but the hub demands interactive sign-in. If
        // fallback is allowed, this gets a new interactive token without alternate-account
        // selection and authorizes once more as interactive, with no synchronization retry.
        if (authorization.RequiresInteractiveSignIn && !interactive)
        {
            if (!allowInteractiveFallback)
            {
                return ClientOperationResult.Failure("Microsoft Entra requires interactive sign-in. Sign in from the client to continue the user-profile handover.");
            }

            authentication = await entraAuthenticationClient.AcquireIdTokenAsync(
                state.EntraTenantId ?? string.Empty,
                state.EntraClientId ?? string.Empty,
                true,
                true,
                false).ConfigureAwait(false);
            if (!authentication.Succeeded || authentication.IdToken == null)
            {
                return ClientOperationResult.Failure(authentication.Message);
            }
            if (!IsActiveDeployment(deploymentId))
            {
                return OrganizationChangedResult();
            }

            authorization = await InvokeHubAsync<MicrosoftEntraAuthorizationResult>(
                connection,
                "AuthorizeMicrosoftEntraUser",
                HubAuthorizationTimeout,
                new MicrosoftEntraAuthorizationRequest(profile?.ProfileId, userSid, authentication.IdToken, true)).ConfigureAwait(false);
        }

        // A final check so a result for the old organization is neither logged nor saved.
        if (!IsActiveDeployment(deploymentId))
        {
            return OrganizationChangedResult();
        }

        ClientOperationResult capacityFailure = authorization.CapacityFailure();
        if (capacityFailure != null)
        {
            return capacityFailure;
        }

        // Both success and failure are logged and the state is saved before the result is
        // returned.
        RecordActivity(authorization.Succeeded
            ? "Microsoft Entra user verification succeeded."
            : "Microsoft Entra user verification failed: " + authorization.Message);
        SaveState();
        return authorization.Succeeded
            ? ClientOperationResult.Success(authorization.Message)
            : ClientOperationResult.Failure(authorization.Message);
    }
}
