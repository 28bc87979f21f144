using System.Globalization;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Drive.Vpn.Windows.Contracts;
using Microsoft.Win32;

namespace Drive.Vpn.Windows.Service;

public sealed class MachineSystemInventoryCollector
{
    public DeviceInventoryReport Collect()
    {
        // Loopback adapters are dropped before reports are built. NotPresent adapters are dropped
        // after. Adapters that are up come first, then the rest sorted by name ignoring case, and
        // at most 24 are kept.
        var adapters = NetworkInterface.GetAllNetworkInterfaces()
            .Where(static item => item.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(CreateNetworkAdapterReport)
            .Where(static item => item.OperationalStatus != "NotPresent")
            .OrderByDescending(static item => item.OperationalStatus == "Up")
            .ThenBy(static item => item.Name, StringComparer.OrdinalIgnoreCase)
            .Take(24)
            .ToList();
        return new DeviceInventoryReport(
            WindowsProductVersion.For<MachineSystemInventoryCollector>(),
            GetWireGuardVersion(),
            RuntimeInformation.OSDescription,
            Environment.OSVersion.Version.ToString(),
            RuntimeInformation.OSArchitecture.ToString(),
            GetProcessorName(),
            Environment.ProcessorCount,
            GetTotalPhysicalMemory(),
            DateTimeOffset.UtcNow.AddMilliseconds(-Environment.TickCount64),
            adapters,
            GetInstallationFingerprint());
    }

    private static string? GetInstallationFingerprint()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machineGuid = key?.GetValue("MachineGuid")?.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            return null;
        }

        // The registry GUID is upper-cased so its casing cannot change the hash. Only the
        // 64-character SHA-256 hex string leaves this method, never the GUID itself.
        var material = $"DRIVE-VPN-WINDOWS-INSTALLATION\n{machineGuid.ToUpperInvariant()}";
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(material)));
    }

    private static string? GetWireGuardVersion()
    {
        var executablePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WireGuard", "wireguard.exe");
        return WireGuardInstallationInventory.DetectVersion(executablePath);
    }

    private static DeviceNetworkAdapterReport CreateNetworkAdapterReport(NetworkInterface networkInterface)
    {
        try
        {
            var properties = networkInterface.GetIPProperties();
            return new DeviceNetworkAdapterReport(
                networkInterface.Id,
                networkInterface.Name,
                networkInterface.Description,
                networkInterface.NetworkInterfaceType.ToString(),
                networkInterface.OperationalStatus.ToString(),
                FormatMacAddress(networkInterface.GetPhysicalAddress()),
                networkInterface.Speed,
                properties.UnicastAddresses.Select(static item => item.Address.ToString()).Distinct().Order().ToList(),
                properties.DnsAddresses.Select(static item => item.ToString()).Distinct().Order().ToList(),
                properties.GatewayAddresses.Select(static item => item.Address.ToString()).Distinct().Order().ToList());
        }
        catch (NetworkInformationException)
        {
            // Report the adapter without address details when its IP properties cannot be read.
            return new DeviceNetworkAdapterReport(
                networkInterface.Id,
                networkInterface.Name,
                networkInterface.Description,
                networkInterface.NetworkInterfaceType.ToString(),
                networkInterface.OperationalStatus.ToString(),
                FormatMacAddress(networkInterface.GetPhysicalAddress()),
                networkInterface.Speed,
                [],
                [],
                []);
        }
    }

    private static string? FormatMacAddress(PhysicalAddress address)
    {
        var bytes = address.GetAddressBytes();
        // Six bytes format as six two-digit hex pairs joined by colons. An adapter without a
        // hardware address reports null.
        return bytes.Length == 0 ? null : string.Join(':', bytes.Select(static value => value.ToString("X2")));
    }

    private static string? GetProcessorName()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        // If the name is missing or blank, the process architecture name is used instead.
        return key?.GetValue("ProcessorNameString")?.ToString()?.Trim() is { Length: > 0 } name
            ? name
            : RuntimeInformation.ProcessArchitecture.ToString();
    }

    private static long GetTotalPhysicalMemory()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
            // Only the first row is read. With no rows, or when the WMI query fails, the result is
            // 0.
            return searcher.Get()
                .Cast<ManagementObject>()
                .Select(static item => Convert.ToInt64(item["TotalPhysicalMemory"], CultureInfo.InvariantCulture))
                .FirstOrDefault();
        }
        catch (ManagementException)
        {
            return 0;
        }
    }
}
