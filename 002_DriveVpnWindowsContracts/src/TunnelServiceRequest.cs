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
