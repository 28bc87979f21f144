namespace Drive.Vpn.Windows.Tray;

/// <summary>
/// Carries the server-issued device authorization state and available tunnel profiles.
/// </summary>
/// <remarks>
/// Initializes a new server response.
/// </remarks>
/// <param name="DeviceIdentifier">Identifies the device to which the server response belongs.</param>
/// <param name="AuthorizationState">Indicates whether the device is currently allowed to enable protected access.</param>
/// <param name="CheckedInAtUtc">Marks when the server accepted the report.</param>
/// <param name="EnablementLeaseExpiresAtUtc">
/// Defines how long network access remains eligible before the client must undo locally-permitted
/// access changes. Using a lease keeps the client aligned with assignment timing even when live push delivery is delayed.
/// </param>
/// <param name="AllowCachedDeviceAuthorizationWhenOffline">
/// Indicates whether the client may reuse cached device authorization without live connectivity to the control
/// plane.
/// </param>
/// <param name="Profiles">Lists the protected access profiles the device may use when allowed.</param>
/// <param name="EntraAuthentication">
/// Carries the server-issued Microsoft Entra tenant and application identifiers required for tray sign-in when the
/// device authorization flow is Entra id.
/// </param>
/// <param name="MachineControlBootstrapToken">
/// Carries a short-lived device-approved token that allows the tray to update a tunnel-scoped machine-control policy.
/// </param>
/// <param name="MicrosoftEntraSessionActive">
/// Indicates whether the server currently recognizes a per-user Microsoft Entra VPN sign-in. A device report is a
/// heartbeat, not proof that a person signed in.
/// </param>
/// <param name="ClientIdentitySessionActive">
/// Indicates whether the server currently recognizes a per-user client identity or client certificate VPN sign-in. A device report is a
/// heartbeat, not proof that a person signed in.
/// </param>
/// <param name="VpnAccessAllowed">
/// Indicates whether the current per-user directory state still satisfies VPN profile assignments.
/// </param>
/// <param name="AutoAttemptMicrosoftEntraSignIn">
/// Indicates whether the server enabled silent Microsoft Entra sign-in for this device's tray profiles.
/// </param>
/// <param name="AllowIdentitySignOut">
/// Indicates whether the server allows a person to sign out of the selected VPN identity method.
/// </param>
/// <param name="DeploymentId">
/// Identifies the server enrollment package that still owns the device, or null when the device uses legacy authorization.
/// </param>
/// <param name="OrganizationName">Names the organization for the branded client, or null for legacy devices.</param>
/// <param name="RequireExclusiveEnrollment">
/// Requires the tray to remove its package and refuse machine-control policy installation when enrollment ownership moves elsewhere.
/// </param>
/// <param name="IdentityDisplayName">
/// Supplies the human-readable name for the validated client certificate identity.
/// </param>
/// <param name="IdentityEmailAddress">
/// Supplies the email address for the validated client certificate identity.
/// </param>
/// <param name="SuppressClientNotifications">
/// Tells the tray to leave connection feedback to the device agent so the same prompt is not shown twice.
/// </param>
internal sealed record DeviceCheckInResponse(
    string DeviceIdentifier,
    string AuthorizationState,
    DateTimeOffset CheckedInAtUtc,
    DateTimeOffset EnablementLeaseExpiresAtUtc,
    bool AllowCachedDeviceAuthorizationWhenOffline,
    IReadOnlyList<ClientVpnProfile> Profiles,
    EntraUserAuthenticationConfiguration? EntraAuthentication = null,
    string? MachineControlBootstrapToken = null,
    bool MicrosoftEntraSessionActive = false,
    bool ClientIdentitySessionActive = false,
    bool VpnAccessAllowed = true,
    bool AutoAttemptMicrosoftEntraSignIn = false,
    bool AllowIdentitySignOut = true,
    Guid? DeploymentId = null,
    string? OrganizationName = null,
    bool RequireExclusiveEnrollment = false,
    string? IdentityDisplayName = null,
    string? IdentityEmailAddress = null,
    bool SuppressClientNotifications = false);

/// <summary>
/// Carries Microsoft Entra application identifiers for the public-client tray sign-in flow.
/// </summary>
/// <remarks>
/// Initializes Microsoft Entra configuration for desktop sign-in.
/// </remarks>
/// <param name="TenantId">Identifies the Microsoft Entra tenant used to establish the user session.</param>
/// <param name="ClientId">Identifies the registered public client application used by the tray.</param>
internal sealed record EntraUserAuthenticationConfiguration(
    string TenantId,
    string ClientId);
