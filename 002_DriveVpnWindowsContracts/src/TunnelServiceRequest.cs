namespace Drive.Vpn.Windows.Contracts;

/// <summary>
/// Only Command is required; unset fields stay null or false, so one record shape carries every
/// service command.
/// </summary>
public sealed record TunnelServiceRequest(
    TunnelServiceCommand Command,
    IReadOnlyList<Guid>? AssignedProfileIds = null,
    Guid? ProfileId = null,
    DateTimeOffset? EnablementLeaseExpiresAtUtc = null,
    WireGuardTunnelConfiguration? Configuration = null,
    string? TunnelConfigurationRevision = null,
    bool PreLogon = false,
    ClientUpdateInstallation? ClientUpdate = null,
    MachineControlConfiguration? MachineControl = null,
    bool PurgeMachineState = false,
    MachineEnrollmentConfiguration? MachineEnrollment = null,
    string? ConnectionOrigin = null,
    Guid? DeploymentId = null,
    bool? AutoConnectAllowed = null,
    bool? KeepConnected = null);

/// <summary>
/// An installer for the service to stage and run: where the client downloaded it, the version it
/// installs, its SHA-256 hash in hex, and whether it repairs the installed version.
/// </summary>
public sealed record ClientUpdateInstallation(
    string SourcePath,
    string TargetVersion,
    string Sha256,
    bool Repair = false);
