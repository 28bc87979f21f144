/*
 * Request and result shapes exchanged with the hub: a signed device check-in carrying WireGuard
 * key registrations, and a user invitation redemption keyed by a Windows security identifier.
 */
using System.Text.Json.Serialization;
using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Tray;

/// <summary>
/// Inventory, user sessions and signature version are optional and stay null unless the caller sets
/// them.
/// </summary>
internal sealed record DeviceCheckInRequest(
    string DeviceIdentifier,
    string HostName,
    long TimestampUnixSeconds,
    string Nonce,
    string ManagementPublicKey,
    string InvitationCode,
    IReadOnlyList<WireGuardKeyRegistration> WireGuardKeyRegistrations,
    string Signature,
    DeviceInventoryReport? Inventory = null,
    IReadOnlyList<DeviceUserSessionReport>? UserSessions = null,
    int? SignatureVersion = null);

internal sealed record UserInvitationRedemptionRequest(string Code, string WindowsSecurityIdentifier);

internal sealed record UserInvitationRedemptionResult(bool Succeeded, string Message);
