/*
 * An immutable record that holds one view of the tray client's state: device and server,
 * enrollment and authorization, connection and tunnel service, traffic counters, identity session,
 * profiles and activity log.
 */
using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Tray;

/// <summary>
/// Only NetworkQuality has a default of null, so callers may omit it. Record equality compares the
/// two list properties by reference, not by their contents.
/// </summary>
internal sealed record ClientSnapshot(
    string DeviceIdentifier,
    string ServerAddress,
    Guid? DeploymentId,
    string OrganizationName,
    DateTimeOffset? LastCheckInAtUtc,
    int CheckInCount,
    ClientConnectionState ConnectionState,
    Guid? ActiveProfileId,
    Guid? ConnectingProfileId,
    DateTimeOffset? EnablementLeaseExpiresAtUtc,
    TimeSpan ConnectedFor,
    long? BytesReceived,
    long? BytesSent,
    string AuthorizationState,
    bool IsServerAuthorizationValidated,
    bool IsTunnelServiceAvailable,
    string TunnelServiceStatus,
    bool IsEnrollmentPending,
    bool IsMachineEnrolled,
    string LastDecision,
    Guid? PendingProfileUpdateId,
    DateTimeOffset? PendingReconnectAtUtc,
    string FabricState,
    string FabricDetail,
    bool MicrosoftEntraSessionActive,
    bool ClientIdentitySessionActive,
    string IdentityDisplayName,
    string IdentityEmailAddress,
    bool EntraAuthenticationConfigured,
    bool VpnAccessAllowed,
    bool AllowIdentitySignOut,
    IReadOnlyList<ClientVpnProfile> AvailableProfiles,
    IReadOnlyList<ClientActivityLogEntry> ActivityLog,
    NetworkQualityObservation? NetworkQuality = null);
