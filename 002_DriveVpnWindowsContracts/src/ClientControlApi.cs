/*
 * Immutable positional records carry enrollment status, tunnel service diagnostics and machine
 * control settings as plain data, with no behavior beyond record value equality.
 */
using System;

namespace Drive.Vpn.Windows.Contracts;

/// <summary>
/// Trailing parameters have defaults, so callers may omit them; the profile count defaults to zero
/// and the flags to false.
/// </summary>
public sealed record MachineEnrollmentSummary(
    Guid EnrollmentId,
    Guid? DeploymentId,
    string OrganizationName,
    string ServerAddress,
    string DeviceIdentifier,
    bool IsActive,
    bool BindingPending,
    DateTimeOffset? LastCheckInAtUtc = null,
    string? LastError = null,
    int ReadyProfileCount = 0,
    bool AuthoritativeProfileCatalog = false,
    bool HasAutomaticProfile = false,
    bool RequireExclusiveEnrollment = false);

/// <summary>
/// DeploymentId, AuthorizationCheck and RuntimeProbe are optional and default to null.
/// </summary>
public sealed record TunnelServiceDiagnosticSnapshot(
    string ServiceVersion,
    DateTimeOffset StartedAtUtc,
    bool TunnelOperationInProgress,
    Guid? ActiveProfileId,
    string? ActiveTunnelConfigurationRevision,
    DateTimeOffset? EnablementLeaseExpiresAtUtc,
    bool ConfigurationPresent,
    bool PreLogon,
    Guid? DeploymentId = null,
    string? AuthorizationCheck = null,
    string? RuntimeProbe = null);

/// <summary>
/// Only ServerAddress and DeviceIdentifier are required; the other settings default to null or
/// false.
/// </summary>
public sealed record MachineControlConfiguration(
    string ServerAddress,
    string DeviceIdentifier,
    string? BootstrapToken = null,
    Guid? DeploymentId = null,
    string? OrganizationName = null,
    string? DeploymentSigningPublicKey = null,
    bool RequireExclusiveEnrollment = false);
