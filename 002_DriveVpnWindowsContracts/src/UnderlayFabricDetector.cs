using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
namespace Drive.Vpn.Windows.Contracts;

/// <summary>
/// Evaluates a profile's off-fabric rules against the networks this computer is attached to. The
/// first enabled rule that matches means the computer is on the fabric. A rule that cannot be
/// evaluated makes the result indeterminate unless a later rule matches; with no match and no
/// such rule the computer is off the fabric. The VPN's own tunnel adapters are left out, so a
/// rule never matches through the tunnel.
/// </summary>
public static class UnderlayFabricDetector
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);

    public static async Task<FabricDetectionResult> DetectAsync(IEnumerable<MachineFabricDetectionRule> rules)
    {
        string? failure = null;
        foreach (var rule in rules.Where(rule => rule.IsEnabled))
        {
            try
            {
                if (await MatchesAsync(rule).ConfigureAwait(false))
                    return FabricDetectionResult.OnFabric(rule);
            }
            catch (Exception exception) when (exception is FormatException or NotSupportedException or
                ArgumentException or NetworkInformationException or InvalidOperationException)
            {
                failure ??= $"Rule '{rule.DisplayName}' could not be evaluated: {exception.Message}";
            }
        }

        return failure is null
            ? FabricDetectionResult.OffFabric()
            : FabricDetectionResult.Indeterminate(failure);
    }

    /// <summary>
    /// Rule types, ignoring case: DnsSuffix (an adapter's connection-specific DNS suffix), Subnet (a
    /// local address inside the CIDR target), DnsResolution (the target name resolves) and
    /// TcpConnect (the target accepts a TCP connection on the port).
    /// </summary>
    private static async Task<bool> MatchesAsync(MachineFabricDetectionRule rule)
    {
        var target = rule.Target.Trim();
        switch (rule.RuleType.ToUpperInvariant())
        {
            case "DNSSUFFIX":
                return ActiveInterfaces().Any(adapter => string.Equals(
                    adapter.GetIPProperties().DnsSuffix.Trim('.'),
                    target.Trim('.'),
                    StringComparison.OrdinalIgnoreCase));
            case "SUBNET":
                var network = IPNetwork.Parse(target);
                return ActiveInterfaces().Any(adapter => adapter.GetIPProperties().UnicastAddresses
                    .Any(address => network.Contains(address.Address)));
            case "DNSRESOLUTION":
                using (var cancellation = new CancellationTokenSource(ProbeTimeout))
                {
                    try
                    {
                        return (await Dns.GetHostAddressesAsync(target, cancellation.Token).ConfigureAwait(false)).Length > 0;
                    }
                    catch (Exception exception) when (exception is SocketException or OperationCanceledException)
                    {
                        return false;
                    }
                }
            case "TCPCONNECT":
                var port = rule.Port ?? throw new ArgumentException("A TcpConnect rule needs a port.");
                using (var cancellation = new CancellationTokenSource(ProbeTimeout))
                using (var client = new TcpClient())
                {
                    try
                    {
                        await client.ConnectAsync(target, port, cancellation.Token).ConfigureAwait(false);
                        return true;
                    }
                    catch (Exception exception) when (exception is SocketException or OperationCanceledException)
                    {
                        return false;
                    }
                }
            default:
                throw new NotSupportedException($"The rule type '{rule.RuleType}' is not supported.");
        }
    }

    private static IEnumerable<NetworkInterface> ActiveInterfaces() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(adapter =>
            adapter.OperationalStatus == OperationalStatus.Up &&
            adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
            !adapter.Name.StartsWith(OrganizationTunnelIdentity.TunnelNamePrefix, StringComparison.OrdinalIgnoreCase));
}
