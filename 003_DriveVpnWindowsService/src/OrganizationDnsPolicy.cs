using System.Management;
using System.Runtime.InteropServices;
using Drive.Vpn.Windows.Contracts;
using Microsoft.Win32;

namespace Drive.Vpn.Windows.Service;

/// <summary>
/// While several organizations are connected, sends each organization's search domains to its own
/// DNS servers through Name Resolution Policy Table rules that this client owns.
/// </summary>
public sealed class OrganizationDnsPolicy
{
    private const string PolicyRoot = @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters\DnsPolicyConfig";
    private const string OwnedPrefix = "DriveVpn-";

    /// <summary>
    /// Throws InvalidOperationException when any interface forwards IP traffic, because the machine
    /// could then route one organization's network into another.
    /// </summary>
    public static Task VerifyNoForwardingAsync(CancellationToken cancellationToken) => Task.Run(() =>
    {
        using var searcher = new ManagementObjectSearcher(@"root\StandardCimv2", "SELECT InterfaceAlias FROM MSFT_NetIPInterface WHERE Forwarding = 1");
        var forwarding = searcher.Get().Cast<ManagementObject>().Select(static item => item["InterfaceAlias"]?.ToString()).Distinct().ToList();
        if (forwarding.Count > 0)
            throw new InvalidOperationException("IP forwarding is enabled on " + string.Join(", ", forwarding) + "; organizations cannot be connected concurrently.");
    }, cancellationToken);

    /// <summary>
    /// Without search domains or DNS servers there is nothing to route, so no rule is written.
    /// </summary>
    public Task ApplyAsync(Guid deploymentId, WireGuardTunnelConfiguration configuration, CancellationToken cancellationToken)
    {
        if (configuration.DnsSearchDomains is not { Count: > 0 } domains || configuration.DnsServers.Count == 0)
            return Task.CompletedTask;
        using (var rule = Registry.LocalMachine.CreateSubKey(RulePath(deploymentId)))
        {
            // A leading dot makes the rule match the domain's whole namespace. ConfigOptions 8
            // means the rule only names DNS servers.
            rule.SetValue("Name", domains.Select(static domain => "." + domain.Trim('.')).ToArray(), RegistryValueKind.MultiString);
            rule.SetValue("GenericDNSServers", string.Join(';', configuration.DnsServers));
            rule.SetValue("ConfigOptions", 8, RegistryValueKind.DWord);
            rule.SetValue("Version", 2, RegistryValueKind.DWord);
            rule.SetValue("IPSECCARestriction", string.Empty);
        }
        DnsFlushResolverCache();
        return Task.CompletedTask;
    }

    public Task RemoveAsync(Guid deploymentId, CancellationToken cancellationToken)
    {
        Registry.LocalMachine.DeleteSubKeyTree(RulePath(deploymentId), throwOnMissingSubKey: false);
        DnsFlushResolverCache();
        return Task.CompletedTask;
    }

    public Task RemoveAllOwnedAsync(CancellationToken cancellationToken)
    {
        using (var root = Registry.LocalMachine.OpenSubKey(PolicyRoot, writable: true))
        {
            foreach (var name in root?.GetSubKeyNames().Where(static name => name.StartsWith(OwnedPrefix, StringComparison.Ordinal)) ?? [])
                root!.DeleteSubKeyTree(name);
        }
        DnsFlushResolverCache();
        return Task.CompletedTask;
    }

    private static string RulePath(Guid deploymentId) => $@"{PolicyRoot}\{OwnedPrefix}{deploymentId:N}";

    [DllImport("dnsapi.dll")]
    private static extern bool DnsFlushResolverCache();
}
