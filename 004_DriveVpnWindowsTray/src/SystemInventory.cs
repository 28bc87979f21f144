/*
 * Builds a one-time snapshot of the Windows machine as a DeviceInventoryReport: client and
 * WireGuard versions, OS and processor details, memory, estimated boot time, a filtered list of
 * network adapters and a hashed installation fingerprint. Collect calls each private helper once
 * and keeps no state between calls. Each adapter goes through three steps: it is turned into a
 * report, kept or dropped by IsUsefulNetworkAdapter, then ranked and capped. Several helpers fall
 * back to null, zero, empty lists or the process architecture when registry values, memory figures
 * or IP details cannot be read.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Drive.Vpn.Windows.Contracts;
using Microsoft.Win32;
using Microsoft.VisualBasic.Devices;

namespace Drive.Vpn.Windows.Tray;

static class SystemInventory
{
    public static string ClientVersion =>
        WindowsProductVersion.For(typeof(SystemInventory).Assembly);

    public static DeviceInventoryReport Collect()
    {
        // Boot time is estimated by subtracting the uptime in milliseconds from the current UTC
        // time. Adapters are ranked in this order: Up first, then those with a gateway, then those
        // with any unicast address, then by name ignoring case. At most 24 are kept. Filtering
        // runs before Take, so excluded adapters never use a slot; with 30 useful adapters, the
        // six ranked last are dropped.
        return new DeviceInventoryReport(
            ClientVersion,
            GetWireGuardVersion(),
            RuntimeInformation.OSDescription,
            Environment.OSVersion.Version.ToString(),
            RuntimeInformation.OSArchitecture.ToString(),
            GetProcessorName(),
            Environment.ProcessorCount,
            GetTotalPhysicalMemory(),
            DateTimeOffset.UtcNow.AddMilliseconds(-Environment.TickCount64),
            NetworkInterface
                .GetAllNetworkInterfaces()
                .Select(CreateNetworkAdapterReport)
                .Where(IsUsefulNetworkAdapter)
                .OrderByDescending(adapter => adapter.OperationalStatus == "Up")
                .ThenByDescending(adapter => adapter.Gateways.Count > 0)
                .ThenByDescending(adapter => adapter.Addresses.Count > 0)
                .ThenBy(adapter => adapter.Name, StringComparer.OrdinalIgnoreCase)
                .Take(24)
                .ToList(),
            GetInstallationFingerprint());
    }

    private static string? GetWireGuardVersion()
    {
        // The ProgramFiles folder depends on the process bitness, so a 32-bit process on 64-bit
        // Windows looks under the x86 Program Files folder.
        var executablePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "WireGuard",
            "wireguard.exe");
        return WireGuardInstallationInventory.DetectVersion(executablePath);
    }

    private static string GetProcessorName()
    {
        // Only the key for the first processor is read. A missing key or a blank value falls back
        // to the architecture name, such as "X64", so the result is never blank.
        using var processorKey = Registry.LocalMachine.OpenSubKey(
            @"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        var processorName = processorKey?.GetValue("ProcessorNameString")?.ToString()?.Trim();
        return string.IsNullOrWhiteSpace(processorName)
            ? RuntimeInformation.ProcessArchitecture.ToString()
            : processorName;
    }

    private static long GetTotalPhysicalMemory()
    {
        try
        {
            // TotalPhysicalMemory is unsigned, so the checked cast throws above long.MaxValue.
            // That exception, like any other failure, is reported as 0.
            return checked((long)new ComputerInfo().TotalPhysicalMemory);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private static string? GetInstallationFingerprint()
    {
        using var cryptographyKey = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Cryptography");
        var installationIdentifier = cryptographyKey?.GetValue("MachineGuid")?.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(installationIdentifier))
        {
            return null;
        }

        // The fixed prefix and upper-casing make a GUID in any letter case hash to the same value.
        // Only the 32-byte SHA-256 digest leaves this method, as 64 uppercase hex characters.
        var fingerprintInput = "DRIVE-VPN-WINDOWS-INSTALLATION\n" + installationIdentifier.ToUpperInvariant();
        var fingerprintBytes = SHA256.HashData(Encoding.UTF8.GetBytes(fingerprintInput));
        return Convert.ToHexString(fingerprintBytes);
    }

    private static DeviceNetworkAdapterReport CreateNetworkAdapterReport(
        NetworkInterface networkInterface)
    {
        // If GetIPProperties throws NetworkInformationException, the adapter is still reported
        // with its identity fields and empty address lists. With no addresses or gateways, it then
        // ranks lower in Collect.
        try
        {
            var properties = networkInterface.GetIPProperties();
            // Distinct and Order make the address lists the same from run to run regardless of the
            // order Windows returns them.
            return new DeviceNetworkAdapterReport(
                networkInterface.Id,
                networkInterface.Name,
                networkInterface.Description,
                networkInterface.NetworkInterfaceType.ToString(),
                networkInterface.OperationalStatus.ToString(),
                FormatMacAddress(networkInterface.GetPhysicalAddress()),
                networkInterface.Speed,
                properties.UnicastAddresses
                    .Select(item => item.Address.ToString())
                    .Distinct()
                    .Order()
                    .ToList(),
                properties.DnsAddresses
                    .Select(item => item.ToString())
                    .Distinct()
                    .Order()
                    .ToList(),
                properties.GatewayAddresses
                    .Select(item => item.Address.ToString())
                    .Distinct()
                    .Order()
                    .ToList());
        }
        catch (NetworkInformationException)
        {
            return new DeviceNetworkAdapterReport(
                networkInterface.Id,
                networkInterface.Name,
                networkInterface.Description,
                networkInterface.NetworkInterfaceType.ToString(),
                networkInterface.OperationalStatus.ToString(),
                FormatMacAddress(networkInterface.GetPhysicalAddress()),
                networkInterface.Speed,
                Array.Empty<string>(),
                Array.Empty<string>(),
                Array.Empty<string>());
        }
    }

    private static bool IsUsefulNetworkAdapter(DeviceNetworkAdapterReport adapter)
    {
        // The report stores enum values as strings, so they are compared with nameof, which
        // matches ToString for these defined members.
        if (adapter.OperationalStatus == nameof(OperationalStatus.NotPresent) ||
            adapter.InterfaceType == nameof(NetworkInterfaceType.Loopback))
        {
            return false;
        }

        // Joining name and description lets a single case-insensitive Contains check exclude the
        // adapter when a marker appears in either field.
        var combinedName = adapter.Name + "\n" + adapter.Description;
        string[] excludedMarkers =
        [
            "-QoS Packet Scheduler-",
            "-WFP ",
            "-Native WiFi Filter Driver-",
            "-Virtual WiFi Filter Driver-",
        ];
        if (excludedMarkers.Any(marker => combinedName.Contains(marker, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        string[] excludedDescriptions =
        [
            "WAN Miniport",
            "Microsoft Wi-Fi Direct Virtual Adapter",
            "Microsoft 6to4 Adapter",
            "Microsoft IP-HTTPS Platform Adapter",
            "Microsoft Kernel Debug Network Adapter",
            "Microsoft Teredo Tunneling Adapter",
        ];
        // These are prefix matches on the description only, so any description that begins with
        // "WAN Miniport" is excluded.
        return !excludedDescriptions.Any(description =>
            adapter.Description.StartsWith(description, StringComparison.OrdinalIgnoreCase));
    }

    private static string? FormatMacAddress(PhysicalAddress address)
    {
        var bytes = address.GetAddressBytes();
        // An empty physical address yields null. Otherwise each byte becomes two uppercase hex
        // digits joined by colons, so bytes 0x00, 0x1A, 0x2B give "00:1A:2B".
        return bytes.Length == 0
            ? null
            : string.Join(':', bytes.Select(value => value.ToString("X2", CultureInfo.InvariantCulture)));
    }
}
