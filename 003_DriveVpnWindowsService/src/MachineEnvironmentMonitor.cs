using System.Net.NetworkInformation;
using Drive.Vpn.Windows.Contracts;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;

namespace Drive.Vpn.Windows.Service;

public sealed class MachineEnvironmentMonitor(WindowsSessionInventoryCollector sessionInventoryCollector, MachineControlWakeSignal wakeSignal) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The handler is removed in the finally block, so the static event holds no reference once
        // the service stops.
        NetworkChange.NetworkAddressChanged += HandleNetworkAddressChanged;
        try
        {
            // The baselines are taken before the first tick, so the state at startup never raises
            // a wake.
            var previousFingerprint = SessionFingerprint(sessionInventoryCollector.Collect());
            var previousFirewallPolicyFingerprint = FirewallPolicyFingerprint();
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                var currentFingerprint = SessionFingerprint(sessionInventoryCollector.Collect());
                var currentFirewallPolicyFingerprint = FirewallPolicyFingerprint();
                // A change in either fingerprint updates both baselines and raises a single wake.
                if (!string.Equals(previousFingerprint, currentFingerprint, StringComparison.Ordinal)
                    || !string.Equals(previousFirewallPolicyFingerprint, currentFirewallPolicyFingerprint, StringComparison.Ordinal))
                {
                    previousFingerprint = currentFingerprint;
                    previousFirewallPolicyFingerprint = currentFirewallPolicyFingerprint;
                    wakeSignal.Set();
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            NetworkChange.NetworkAddressChanged -= HandleNetworkAddressChanged;
        }
    }

    /// <summary>
    /// An address change wakes immediately, with no comparison against earlier state.
    /// </summary>
    private void HandleNetworkAddressChanged(object? sender, EventArgs eventArgs) => wakeSignal.Set();

    /// <summary>
    /// A null inventory maps to "unavailable", which differs from an empty list's "". Sorting makes
    /// the result independent of collection order; two sessions give
    /// "1:sid:state:True|2:name:state:False".
    /// </summary>
    private static string SessionFingerprint(IReadOnlyList<MachineUserSessionReport>? sessions)
        => sessions is null
            ? "unavailable"
            : string.Join(
                '|',
                sessions
                    .OrderBy(session => session.SessionId)
                    .ThenBy(session => session.PrincipalName, StringComparer.OrdinalIgnoreCase)
                    .Select(session => $"{session.SessionId}:{session.SecurityIdentifier ?? session.PrincipalName}:{session.SessionState}:{session.IsForeground}"));

    private static string FirewallPolicyFingerprint()
    {
        var values = new List<string>();
        var roots = new[]
        {
            """SOFTWARE\Policies\Microsoft\WindowsFirewall""",
            """SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy""",
        };
        foreach (var root in roots)
        {
            foreach (var profile in new[] { "DomainProfile", "StandardProfile", "PublicProfile" })
            {
                // A missing key leaves nothing after the last colon, while a missing value yields
                // "missing", so the two cases fingerprint differently.
                using var key = Registry.LocalMachine.OpenSubKey($"{root}\\{profile}", false);
                values.Add($"{root}:{profile}:{key?.GetValue("EnableFirewall", "missing", RegistryValueOptions.DoNotExpandEnvironmentNames)}");
            }
        }
        // There are always six entries, one for each root and profile pair.
        return string.Join('|', values);
    }
}
