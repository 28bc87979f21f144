/*
 * Holds one organization's VPN profile state as an immutable record: identity, install and
 * transport status, nullable traffic counters, allowed actions, a reason, and optional persistence
 * settings.
 */
using System;

namespace Drive.Vpn.Windows.Contracts;

/// <summary>
/// The last three parameters have defaults, so callers may omit them, and record equality compares
/// every value.
/// </summary>
public sealed record OrganizationConnectionInformation(
    Guid DeploymentId,
    string OrganizationName,
    Guid ProfileId,
    string ProfileName,
    bool Installed,
    bool TransportVerified,
    long? BytesReceived,
    long? BytesSent,
    bool CanConnect,
    bool CanDisconnect,
    bool AllowsConcurrency,
    bool AutoConnectAllowed,
    bool AutoConnectManaged,
    string Reason,
    bool KeepConnected = false,
    bool PersistencePaused = false,
    string PersistenceStatus = null);
