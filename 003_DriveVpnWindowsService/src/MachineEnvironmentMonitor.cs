using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Service;

public sealed class MachineEnvironmentMonitor(WindowsSessionInventoryCollector sessionInventoryCollector, MachineControlWakeSignal wakeSignal) : Microsoft.Extensions.Hosting.BackgroundService
{
    private readonly WindowsSessionInventoryCollector _sessionInventoryCollector = sessionInventoryCollector;
    private readonly MachineControlWakeSignal _wakeSignal = wakeSignal;

    protected override async System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken stoppingToken)
    {
        // The handler is removed in the finally block, so the static event holds no reference once
        // the service stops.
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += HandleNetworkAddressChanged;
        try
        {
            // The baselines are taken before the first tick, so the state at startup never raises
            // a wake.
            var previousFingerprint = SessionFingerprint(_sessionInventoryCollector.Collect());
            var previousFirewallPolicyFingerprint = FirewallPolicyFingerprint();
            using var timer = new System.Threading.PeriodicTimer(System.TimeSpan.FromSeconds(2));
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                var currentFingerprint = SessionFingerprint(_sessionInventoryCollector.Collect());
                var currentFirewallPolicyFingerprint = FirewallPolicyFingerprint();
                // A change in either fingerprint updates both baselines and raises a single wake.
                if (!System.String.Equals(previousFingerprint, currentFingerprint, System.StringComparison.Ordinal)
                    || !System.String.Equals(previousFirewallPolicyFingerprint, currentFirewallPolicyFingerprint, System.StringComparison.Ordinal))
                {
                    previousFingerprint = currentFingerprint;
                    previousFirewallPolicyFingerprint = currentFirewallPolicyFingerprint;
                    _wakeSignal.Set();
                }
            }
        }
        catch (System.OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        finally
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= HandleNetworkAddressChanged;
        }
    }

    /// <summary>
    /// An address change wakes immediately, with no comparison against earlier state.
    /// </summary>
    private void HandleNetworkAddressChanged(object? sender, System.EventArgs eventArgs) => _wakeSignal.Set();

    /// <summary>
    /// A null inventory maps to "unavailable", which differs from an empty list's "". Sorting makes
    /// the result independent of collection order; two sessions give
    /// "1:sid:state:True|2:name:state:False".
    /// </summary>
    private static string SessionFingerprint(System.Collections.Generic.IReadOnlyList<Drive.Vpn.Windows.Contracts.MachineUserSessionReport>? sessions)
        => sessions is null
            ? "unavailable"
            : System.String.Join(
                '|',
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.ThenBy(
                        System.Linq.Enumerable.OrderBy(sessions, session => session.SessionId),
                        session => session.PrincipalName,
                        System.StringComparer.OrdinalIgnoreCase),
                    session => $"{session.SessionId}:{session.SecurityIdentifier ?? session.PrincipalName}:{session.SessionState}:{session.IsForeground}"));

    private static string FirewallPolicyFingerprint()
    {
        var values = new System.Collections.Generic.List<string>();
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
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey($"{root}\\{profile}", false);
                values.Add($"{root}:{profile}:{key?.GetValue("EnableFirewall", "missing", Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames)}");
            }
        }
        // There are always six entries, one for each root and profile pair.
        return System.String.Join('|', values);
    }
}
