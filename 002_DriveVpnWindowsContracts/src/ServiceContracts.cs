using System.IO;
using System.Reflection;

namespace Drive.Vpn.Windows.Contracts;

/// <summary>
/// None is the zero value and therefore the default of an unset field.
/// </summary>
public enum GuardedHandoverAction
{
    None,
    KeepPreLogonAndRetry,
    ReplaceWithUserProfile,
    DisconnectPreLogon,
}

/// <summary>
/// Members take implicit numeric values by position, so inserting or reordering shifts the value of
/// every later command.
/// </summary>
public enum TunnelServiceCommand
{
    EnsureKeys,
    Connect,
    Disconnect,
    GetStatus,
    CycleTunnelRuntime,
    CycleClientApp,
    RenewLease,
    InstallClientUpdate,
    CancelClientUpdate,
    UninstallClient,
    ConfigureMachineControl,
    CollectDiagnostics,
    WaitForConnectionReady,
    ActivateProfile,
    CreateMachineUserSessionProof,
    EnrollMachine,
    GetMachineEnrollmentStatus,
    GetProvisioningReadiness,
    ListMachineEnrollments,
    SelectMachineEnrollment,
    RemoveMachineEnrollment,
    GetClientInformation,
    GetClientUpdateGovernance,
    RecoverClientUpdateAuthority,
    ListOrganizationConnections,
    ConnectOrganizationProfile,
    DisconnectOrganization,
    GetOrganizationStatus,
    DisconnectAllUserConnections,
    SetOrganizationAutoConnect,
    DisableConcurrentConnections,
    SetPersistentConnection,
    PausePersistentConnections
}

public static class TunnelServiceProtocol
{
    // This name is a wire-contract identifier. Do not change it casually.
    public const string PipeName = "DriveVpnTunnelService";
}

/// <summary>
/// Values of <see cref="TunnelServiceRequest.ConnectionOrigin"/>. The
/// service rewrites the value on connections it starts; the others describe
/// clients that report their own context.
/// </summary>
public static class TunnelConnectionOrigins
{
    /// <summary>
    /// Machine-started connection before any interactive user logs on.
    /// Carries no user profile, so concurrency limits do not apply yet.
    /// </summary>
    public const string PreLogonAutomatic = "PreLogonAutomatic";

    /// <summary>Connection started by a client for the interactive user.</summary>
    public const string UserAutomatic = "UserAutomatic";

    /// <summary>A user's explicit connection, when use permits disconnecting it.</summary>
    public const string UserManual = "UserManual";

    /// <summary>
    /// A user's persistent activation. It is following a user's choice to
    /// stay protected, unlike <see cref="UserAutomatic"/>, which an
    /// administrator's concurrency preference may replace.
    /// </summary>
    public const string UserPersistent = "UserPersistent";

    /// <summary>
    /// Elevated administration using the deliberate system profile, for repair or test.
    /// Users cannot request this origin.
    /// </summary>
    public const string Administrator = "Administrator";
}

/// <summary>Values of <see cref="TunnelServiceResponse.MachineEnrollmentState"/>.</summary>
public static class MachineEnrollmentStates
{
    /// <summary>No enrollment request has been accepted.</summary>
    public const string NotEnrolled = "NotEnrolled";

    /// <summary>The controller has accepted the request but not issued a cryptographic binding.</summary>
    public const string Pending = "Pending";

    /// <summary>Enrollment proof has been stored by the service.</summary>
    public const string Enrolled = "Enrolled";
}

public static class VpnCapacityNotice
{
    // These tokens are the controller's stable outcomes, not text to be
    // parsed. The client supplies its own wording for each.
    public const string SeatUnavailable = "named_user_seat_unavailable";
    public const string ComputerLimit = "approved_computer_limit_reached";

    /// <summary>
    /// Success always yields null; a failure yields text only for the two known codes, so a null,
    /// empty or unrecognised code also gives null.
    /// </summary>
    public static string? Message(bool succeeded, string? code) => succeeded ? null : code switch
    {
        SeatUnavailable => "No VPN license is available for your account. Contact your administrator.",
        ComputerLimit => "This account has reached its approved computer limit. Contact your administrator.",
        _ => null
    };
}

public static class WindowsProductVersion
{
    public static string For<TClientApplication>() =>
        For(typeof(TClientApplication).Assembly);

    /// <summary>
    /// The part after the first '+' is dropped, e.g. "2.4.1+abc123" becomes "2.4.1"; a missing or
    /// blank attribute gives "Unknown".
    /// </summary>
    public static string For(Assembly assembly) =>
        assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            is { } informational && !string.IsNullOrWhiteSpace(informational)
            ? informational.Split('+')[0]
            : "Unknown";
}

public static class WireGuardInstallationInventory
{
    /// <summary>
    /// Null means the file is absent; an existing file with no usable version still reports
    /// "Installed", keeping installed-but-unversioned distinct from not installed.
    /// </summary>
    public static string? DetectVersion(string executablePath)
    {
        if (!File.Exists(executablePath))
        {
            return null;
        }

        var version = System.Diagnostics.FileVersionInfo.GetVersionInfo(executablePath);
        return FirstReportedVersion(version.ProductVersion, version.FileVersion) ?? "Installed";
    }

    /// <summary>
    /// ProductVersion wins whenever it has content; whitespace-only counts as absent, e.g. (" ", "
    /// 1.0.0 ") gives "1.0.0", and two blanks give null.
    /// </summary>
    public static string? FirstReportedVersion(string? productVersion, string? fileVersion)
    {
        if (!string.IsNullOrWhiteSpace(productVersion))
        {
            return productVersion.Trim();
        }

        return string.IsNullOrWhiteSpace(fileVersion) ? null : fileVersion.Trim();
    }
}

/// <summary>
/// An opaque deployment-identity fact. The MSI-written bootstrap still manages
/// one organization profile. The service can retain several enrollments, but
/// no MSI capability claims that a second organization may be imported or
/// selected before the contract for mutating and selecting non-primary
/// enrollments is authored.
/// </summary>
public static class DeploymentIdentityCapabilities
{
    public const string MultiOrganizationEnrollment = "multi-organization-enrollment";
    public const string ClientUpdateGovernance = "client-update-governance-v1";
    public const string SharedClientUpdates = "shared-client-updates-v2";
}
