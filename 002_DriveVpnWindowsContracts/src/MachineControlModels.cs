/*
 * Immutable records for a machine check-in: the response carries a lease expiry, VPN profiles and
 * optional posture checks and settings, and a separate record reports one user session.
 */
namespace Drive.Vpn.Windows.Contracts;

/// <summary>
/// Every parameter after Profiles has a default, so callers may omit them: omitted flags are false
/// and omitted optional values are null.
/// </summary>
public sealed record MachineControlCheckInResponse(
    DateTimeOffset LeaseExpiresAtUtc,
    IReadOnlyList<MachineVpnProfileConfiguration> Profiles,
    IReadOnlyList<MachinePostureCheckDefinition>? PostureChecks = null,
    bool ProfileCatalogAuthoritative = false,
    string? RegisteredMachineManagementPublicKey = null,
    string? PolicyBlockReason = null,
    bool RequireExclusiveEnrollment = false,
    ClientUpdateGovernanceResponse? UpdateGovernance = null,
    bool AllowConcurrentVpnConnections = false);

/// <summary>
/// Configuration is carried as a raw JSON string, with its fingerprint held as a separate string.
/// </summary>
public sealed record MachinePostureCheckDefinition(
    Guid SecurityCheckId,
    string CheckType,
    string ConfigurationJson,
    string ConfigurationFingerprint);

/// <summary>
/// SecurityIdentifier may be null, while the session number, state and foreground flag are always
/// supplied.
/// </summary>
public sealed record MachineUserSessionReport(
    string PrincipalName,
    string? SecurityIdentifier,
    int SessionId,
    string SessionState,
    bool IsForeground);
