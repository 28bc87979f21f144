/*
 * Evaluates posture checks against the local Windows machine and returns one evidence record for
 * each definition it processes. The public Collect sorts and caps the definitions. For each one it
 * parses the JSON configuration and dispatches on the check type to an evaluator. Evaluators query
 * WMI, the HKLM registry, the file system, the service control manager or the current Windows
 * identity, and return a satisfied flag with a short summary. Configuration fields are read
 * through helpers that either throw or fall back to defaults. The listed exception types become an
 * unsatisfied record carrying the message, so one bad check does not stop the rest.
 */
using Drive.Vpn.Windows.Contracts;
using System.ComponentModel;
using System.ServiceProcess;
using System.Text.Json;
using System.Globalization;
using System.Management;
using System.Security.Principal;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace Drive.Vpn.Windows.Service;
public sealed class MachinePostureCollector
{
    private const int MaxDefinitions = 128;

    /// <summary>
    /// Ordering by SecurityCheckId before Take makes the 128 evaluated checks deterministic. For
    /// example, 200 definitions yield evidence only for the 128 lowest ids. An empty list yields an
    /// empty result.
    /// </summary>
    public IReadOnlyList<MachinePostureCheckEvidence> Collect(IReadOnlyList<MachinePostureCheckDefinition> definitions) =>
        definitions.OrderBy(static definition => definition.SecurityCheckId).Take(MaxDefinitions).Select(Collect).ToList();

    private static MachinePostureCheckEvidence Collect(MachinePostureCheckDefinition definition)
    {
        // The timestamp is taken before evaluation, so success and failure records both carry the
        // start time.
        var collected = DateTimeOffset.UtcNow;
        try
        {
            var (satisfied, summary) = Evaluate(definition);
            return new(definition.SecurityCheckId, definition.ConfigurationFingerprint, satisfied, collected, CollectorVersion, summary);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or JsonException
            or Win32Exception or UnauthorizedAccessException or InvalidOperationException or ManagementException)
        {
            // Only the filtered exception types become evidence, and any other type propagates out
            // of the public Collect. Invalid JSON, a missing required field, an unknown service
            // and a malformed SID all land here as unsatisfied with their message.
            return new(definition.SecurityCheckId, definition.ConfigurationFingerprint, false, collected, CollectorVersion,
                Truncate(exception.Message));
        }
    }
    // AntivirusHealthy intentionally means Microsoft Defender is healthy; third-party AV is not inferred here.
    private static (bool Satisfied, string Summary) Evaluate(MachinePostureCheckDefinition definition)
    {
        // The JSON is parsed before the check type is matched, so invalid configuration fails with
        // a parse message even for unsupported types. The document is disposed after the switch,
        // and no evaluator keeps the root element.
        using var configuration = JsonDocument.Parse(definition.ConfigurationJson);
        var root = configuration.RootElement;
        return definition.CheckType switch
        {
            "FileExists" => EvaluateFile(root, true),
            "FileDoesNotExist" => EvaluateFile(root, false),
            "AntivirusHealthy" => EvaluateAntivirus(),
            "WindowsUpdateCompliant" => EvaluateWindowsUpdate(root),
            "BitLockerProtected" => EvaluateBitLocker(root),
            "FirewallEnabled" => EvaluateFirewall(),
            "WindowsServiceState" => EvaluateServiceState(root),
            "RegistryValueEquals" => EvaluateRegistryValue(root),
            "MachineLocalGroupMember" => EvaluateMachineGroup(root, true),
            "MachineDomainGroupMember" => EvaluateMachineGroup(root, false),
            _ => (false, "This posture collector does not support the requested check type.")
        };
    }
    private static (bool Satisfied, string Summary) EvaluateAntivirus()
    {
        using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\Defender",
            "SELECT AntivirusEnabled, RealTimeProtectionEnabled FROM MSFT_MpComputerStatus");
        using var results = searcher.Get();
        // When Defender returns no instance, status is null and both flags read as false, so the
        // check is unsatisfied. Both flags must be true.
        using var status = results.Cast<ManagementBaseObject>().FirstOrDefault();
        var enabled = ((bool?)status?["AntivirusEnabled"] ?? false) && ((bool?)status?["RealTimeProtectionEnabled"] ?? false);
        return (enabled, enabled ? "Microsoft Defender antivirus and real-time protection are enabled." :
            "Microsoft Defender protection is not fully enabled.");
    }
    private static (bool Satisfied, string Summary) EvaluateWindowsUpdate(JsonElement configuration)
    {
        // A value outside 1 to 365 is not clamped; it falls back to 30. For example, 500 gives 30
        // days.
        var maximumPatchAge = OptionalInteger(configuration, "maximumPatchAgeDays", 30, 1, 365);
        using var rebootKey = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
        // A pending-restart key fails the check on its own, however recent the patches are.
        if (rebootKey is not null)
            return (false, "Windows Update requires a restart.");
        using var searcher = new ManagementObjectSearcher("SELECT InstalledOn FROM Win32_QuickFixEngineering");
        // InstalledOn is month/day/year whatever the service's culture, so it is parsed with the
        // invariant culture. Entries whose InstalledOn does not parse are skipped. Max over
        // nullables ignores nulls and is null only when nothing parsed.
        using var results = searcher.Get();
        var latestUpdate = results.Cast<ManagementBaseObject>()
            .Select(item => DateTimeOffset.TryParse(item["InstalledOn"]?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : (DateTimeOffset?)null)
            .Max();
        // Example: latest update 10 days ago with the default 30 days passes, while 31 days ago
        // fails.
        var compliant = latestUpdate is not null &&
            DateTimeOffset.UtcNow - latestUpdate <= TimeSpan.FromDays(maximumPatchAge);
        return (compliant, latestUpdate is null ? "No installed Windows update evidence was found." :
            $"Latest installed update was {latestUpdate.Value.UtcDateTime:yyyy-MM-dd}.");
    }
    private static (bool Satisfied, string Summary) EvaluateBitLocker(JsonElement configuration)
    {
        // Input longer than three characters silently falls back to "C:". So "D:\x" checks C:,
        // while "C:\" stays, fails the two-character test, and reports unavailable.
        var driveLetter = OptionalString(configuration, "driveLetter", "C:", 3);
        if (driveLetter.Length != 2 || !char.IsAsciiLetter(driveLetter[0]) || driveLetter[1] != ':')
            return (false, "BitLocker volume evidence is unavailable.");
        using var searcher = new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftVolumeEncryption",
            "SELECT * FROM Win32_EncryptableVolume WHERE DriveLetter = '" + driveLetter.Replace("'", string.Empty, StringComparison.Ordinal) + "'");
        using var results = searcher.Get();
        using var volume = results.Cast<ManagementObject>().FirstOrDefault();
        if (volume is null)
            return (false, "BitLocker volume evidence is unavailable.");
        // Protection status 1 means protected; 0 or 2 indicate an unhealthy or undeterminable state.
        var isProtected = Convert.ToUInt32(volume["ProtectionStatus"] ?? 0, CultureInfo.InvariantCulture) == 1;
        return (isProtected, isProtected ? "BitLocker protection is enabled." : "BitLocker protection is not enabled.");
    }
    private static (bool Satisfied, string Summary) EvaluateFirewall()
    {
        using var searcher = new ManagementObjectSearcher(@"root\StandardCimv2", "SELECT Name, Enabled FROM MSFT_NetFirewallProfile");
        using var results = searcher.Get();
        // Sorting by name makes the summary order stable, for example "Domain=enabled,
        // Private=disabled". A missing Enabled value counts as disabled.
        var profiles = results.Cast<ManagementBaseObject>()
            .Select(profile => new
            {
                Name = profile["Name"]?.ToString() ?? "Unknown",
                Enabled = Convert.ToBoolean(profile["Enabled"] ?? false, CultureInfo.InvariantCulture)
            })
            .OrderBy(profile => profile.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // With no profiles returned the check fails, and all returned profiles must be enabled.
        var satisfied = profiles.Count > 0 && profiles.All(static profile => profile.Enabled);
        return (satisfied, "Windows Firewall profiles: " + (profiles.Count == 0 ? "No Windows Firewall profiles were returned." :
            string.Join(", ", profiles.Select(static profile => profile.Name + "=" +
                (profile.Enabled ? "enabled" : "disabled")))));
    }
    private static (bool Satisfied, string Summary) EvaluateServiceState(JsonElement configuration)
    {
        var serviceName = RequiredString(configuration, "serviceName", 256);
        // The state name is matched case-insensitively, so "stopped" parses as Stopped. An
        // unparsable value reports invalid instead of falling back.
        if (!Enum.TryParse<ServiceControllerStatus>(OptionalString(configuration, "expectedState", "Running", 32),
            ignoreCase: true, out var expectedState))
            return (false, "Expected service state is invalid.");
        using var service = new ServiceController(serviceName);
        // Reading Status for a service that does not exist throws InvalidOperationException, which
        // Collect turns into failed evidence.
        var status = service.Status;
        return (status == expectedState, $"Service state is {status}.");
    }
    private static (bool Satisfied, string Summary) EvaluateFile(JsonElement configuration, bool shouldExist)
    {
        var rawPath = RequiredString(configuration, "path", 260);
        // Only fully qualified local paths are accepted. Any UNC prefix or any ".." segment is
        // rejected before normalisation.
        if (!Path.IsPathFullyQualified(rawPath) || rawPath.StartsWith(@"\\", StringComparison.Ordinal) ||
            rawPath.Contains("..", StringComparison.Ordinal))
            return (false, "The file path is not an allowed local absolute path.");
        var path = Path.GetFullPath(rawPath);
        var exists = File.Exists(path);
        // An existing reparse point fails both FileExists and FileDoesNotExist. File.Exists is
        // false for directories, so a directory path counts as absent.
        if (exists && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            return (false, "Reparse-point file paths are not supported.");
        return (exists == shouldExist, exists ? "File present." : "File absent.");
    }
    private static (bool Satisfied, string Summary) EvaluateRegistryValue(JsonElement configuration)
    {
        var keyPath = RequiredString(configuration, "keyPath", 512);
        var valueName = RequiredString(configuration, "valueName", 256);
        var expected = RequiredString(configuration, "expectedValue", 512);
        // Key paths are relative to HKLM, so a leading backslash or ".." is refused. A backslash
        // in the value name is also refused.
        if (keyPath.StartsWith('\\') || keyPath.Contains("..", StringComparison.Ordinal) || valueName.Contains('\\'))
            return (false, "Registry path is invalid.");
        using var key = Registry.LocalMachine.OpenSubKey(keyPath);
        // A missing key or value gives null. Environment references such as %SystemRoot% are kept
        // literal, so the expected value must match the unexpanded text.
        var value = key?.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // Multi-string values are joined with ';', so ["a","b"] compares as "a;b". A DWORD of 1
        // compares as "1".
        var stringValue = value switch
        {
            null => null,
            string[] strings => string.Join(";", strings),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture)
        };
        // The comparison is ordinal and case-sensitive against the trimmed expected value.
        // Expected is never blank, so an absent value always fails.
        return (string.Equals(stringValue, expected, StringComparison.Ordinal),
            stringValue is null ? "Registry value is absent." : "Registry value observed.");
    }
    private static (bool Satisfied, string Summary) EvaluateMachineGroup(JsonElement configuration, bool localGroup)
    {
        // An invalid SID string throws ArgumentException from the SecurityIdentifier constructor,
        // which Collect reports as failed evidence.
        var groupSid = new SecurityIdentifier(RequiredString(configuration, "groupSid", 184));
        // SIDs under S-1-5-32- are builtin local groups. A local check demands such a SID and a
        // domain check refuses one.
        var isLocalGroup = groupSid.Value.StartsWith("S-1-5-32-", StringComparison.Ordinal);
        if (localGroup != isLocalGroup)
            return (false, localGroup ? "A local group SID is required." : "A non-local domain group SID is required.");
        using var identity = WindowsIdentity.GetCurrent();
        // Membership is read from the token groups of the identity this process runs under. A null
        // group list counts as not a member.
        var satisfied = identity.Groups?.Any(group => group.Value == groupSid.Value) == true;
        return (satisfied, satisfied ? "Machine account is a group member." : "Machine account is not a group member.");
    }
    /// <summary>
    /// The length limit applies before trimming, and whitespace-only strings are rejected. A
    /// failure throws ArgumentException naming the field, so the check becomes unsatisfied.
    /// </summary>
    private static string RequiredString(JsonElement configuration, string name, int maximumLength) =>
        configuration.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(element.GetString()) && element.GetString()!.Length <= maximumLength ?
                element.GetString()!.Trim() : throw new ArgumentException($"'{name}' is required.");
    /// <summary>
    /// Missing, non-string, blank or over-long values all silently yield the fallback instead of an
    /// error.
    /// </summary>
    private static string OptionalString(JsonElement configuration, string name, string fallback, int maximumLength) =>
        configuration.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(element.GetString()) && element.GetString()!.Length <= maximumLength ?
                element.GetString()!.Trim() : fallback;
    /// <summary>
    /// Non-numbers, non-integers such as 30.5, and values out of range all return the fallback.
    /// </summary>
    internal static int OptionalInteger(JsonElement configuration, string name, int fallback, int minimum, int maximum) =>
        configuration.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number &&
        element.TryGetInt32(out var number) && number >= minimum && number <= maximum ? number : fallback;
    /// <summary>
    /// Caps failure messages at 512 characters, and shorter messages pass through unchanged.
    /// </summary>
    private static string Truncate(string value) => value[..Math.Min(value.Length, 512)];
    private static string CollectorVersion => WindowsProductVersion.For<MachinePostureCollector>();
}
