/*
 * Finds this product's uninstall command in the machine-wide Uninstall registry keys, in both the
 * native and WOW6432Node views, and launches it silently without waiting for it to finish.
 * Uninstall gets a file name and arguments from TryResolveUninstallCommand, adds a purge flag, and
 * starts a hidden process. The response only reports whether the process could be started.
 * Resolution first tries entries that carry a bundle provider key and otherwise falls back to
 * msiexec with a GUID product code. TrySplitCommand accepts a command only when its executable is
 * a rooted path to a file that exists.
 */
using System.ComponentModel;
using System.Diagnostics;
using Drive.Vpn.Windows.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace Drive.Vpn.Windows.Service;

public sealed class ClientUninstaller
{
    private readonly ILogger<ClientUninstaller> logger;
    private const string ProductDisplayName = "DRIVE VPN";

    public ClientUninstaller(ILogger<ClientUninstaller> logger)
    {
        this.logger = logger;
    }

    public TunnelServiceResponse Uninstall(bool purgeMachineState)
    {
        if (!TryResolveUninstallCommand(out var fileName, out var arguments))
            return new(false, "The installed DRIVE VPN uninstaller was not found.");
        // The purge property is added to every resolved command, including the msiexec fallback,
        // and "0" is sent explicitly rather than left out.
        arguments += " PURGEPROGRAMDATA=" + (purgeMachineState ? "1" : "0");

        logger.LogInformation("Starting the silent DRIVE VPN uninstall: {FileName} {Arguments}", fileName, arguments);
        try
        {
            // The process handle is disposed right away and exit is never awaited, so a true
            // result means the uninstaller started, not that it finished; a null start result is
            // turned into an exception that the handler below catches.
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                WorkingDirectory = Path.GetTempPath(),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            }) ?? throw new InvalidOperationException("The DRIVE VPN uninstaller could not be started.");
            return new(true, purgeMachineState
                ? "The silent DRIVE VPN uninstall was started and machine state will be purged."
                : "The silent DRIVE VPN uninstall was started.");
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            // Only Win32Exception and InvalidOperationException become failure responses; any
            // other exception propagates to the caller.
            logger.LogError(exception, "The DRIVE VPN uninstaller could not be started.");
            return new(false, $"The DRIVE VPN uninstaller could not be started: {exception.Message}");
        }
    }

    private static bool TryResolveUninstallCommand(out string fileName, out string arguments)
    {
        var products = EnumerateProductEntries();
        // Bundle entries are tried in registry order. Within each entry the quiet string wins, and
        // if neither string splits into an existing file, the next entry is tried.
        foreach (var product in products.Where(item => !string.IsNullOrWhiteSpace(item.BundleProviderKey)))
        {
            if (!string.IsNullOrWhiteSpace(product.QuietUninstallString) &&
                TrySplitCommand(product.QuietUninstallString, out fileName, out arguments))
            {
                // For example, a quiet string of "C:\x\setup.exe" with no arguments yields
                // "/norestart", because Trim removes the leading space.
                if (!arguments.Contains("/norestart", StringComparison.OrdinalIgnoreCase))
                    arguments = (arguments + " /norestart").Trim();
                return true;
            }
            if (!string.IsNullOrWhiteSpace(product.UninstallString) &&
                TrySplitCommand(product.UninstallString, out fileName, out _))
            {
                // The entry's own arguments are discarded here and replaced by fixed silent
                // switches.
                arguments = "/uninstall /quiet /norestart";
                return true;
            }
        }

        // The loop returns on its first match, so only the first entry whose subkey name parses as
        // a GUID is used; native-view entries come before WOW6432Node ones.
        foreach (var product in products.Where(item => Guid.TryParse(item.ProductCode, out _)))
        {
            fileName = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
            arguments = "/x " + product.ProductCode + " /qn /norestart";
            return true;
        }

        // Both outputs are set to empty on failure, because out parameters must be assigned.
        fileName = string.Empty;
        arguments = string.Empty;
        return false;
    }

    private static List<ProductUninstallEntry> EnumerateProductEntries()
    {
        var output = new List<ProductUninstallEntry>();
        foreach (var uninstallRoot in new[]
        {
            "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall",
            "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"
        })
        {
            // A view whose root key does not exist is skipped.
            using var root = Registry.LocalMachine.OpenSubKey(uninstallRoot);
            if (root == null)
                continue;
            foreach (var productCode in root.GetSubKeyNames())
            {
                using var product = root.OpenSubKey(productCode);
                // DisplayName must match exactly and case-sensitively. The subkey name is kept as
                // the product code for the msiexec fallback.
                if (product == null ||
                    !string.Equals(product.GetValue("DisplayName") as string, ProductDisplayName, StringComparison.Ordinal))
                    continue;

                output.Add(new(
                    productCode,
                    product.GetValue("UninstallString") as string,
                    product.GetValue("QuietUninstallString") as string,
                    product.GetValue("BundleProviderKey") as string));
            }
        }
        return output;
    }

    private static bool TrySplitCommand(string command, out string fileName, out string arguments)
    {
        command = command.Trim();
        // In quoted form, the executable lies between the first two quotes. closingQuote > 1
        // rejects an empty pair, and a missing closing quote falls through to false.
        if (command.StartsWith('"'))
        {
            var closingQuote = command.IndexOf('"', 1);
            if (closingQuote > 1)
            {
                fileName = command[1..closingQuote];
                arguments = command[(closingQuote + 1)..].Trim();
                // No PATH lookup is done, so a bare executable name is rejected.
                return Path.IsPathRooted(fileName) && File.Exists(fileName);
            }
        }
        else
        {
            // An unquoted path containing spaces is cut at its first space, so the existence check
            // then fails.
            var separator = command.IndexOf(' ');
            fileName = separator < 0 ? command : command[..separator];
            arguments = separator < 0 ? string.Empty : command[(separator + 1)..].Trim();
            return Path.IsPathRooted(fileName) && File.Exists(fileName);
        }

        fileName = string.Empty;
        arguments = string.Empty;
        return false;
    }

    private sealed record ProductUninstallEntry(
        string ProductCode,
        string? UninstallString,
        string? QuietUninstallString,
        string? BundleProviderKey);
}
