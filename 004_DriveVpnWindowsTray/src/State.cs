/*
 * Defines the state the tray persists: a catalog that holds any number of ClientState records and
 * the id of the active one, plus the record kept for each WireGuard public key. All defaults come
 * from property initializers, so each new ClientState gets its own random StateId and device
 * identifier. It starts as not registered, with VPN access allowed and identity sign-out allowed.
 * The System.Text.Json import and the public settable properties suit serialization, where stored
 * values replace these defaults.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using Svg;

namespace Drive.Vpn.Windows.Tray;

internal sealed class ClientStateCatalog
{
    /// <summary>
    /// New catalogs start at the current schema version; a stored value replaces it when the
    /// catalog is read back.
    /// </summary>
    public int SchemaVersion { get; set; } = ControlPlaneClient.CurrentStateSchemaVersion;
    /// <summary>
    /// Guid.Empty until it is set.
    /// </summary>
    public Guid ActiveStateId { get; set; }
    public string? LastObservedClientVersion { get; set; }
    public List<ClientState> States { get; set; } = [];
}

internal sealed class ClientState
{
    public Guid StateId { get; set; } = Guid.NewGuid();
    public string ServerAddress { get; set; } = "http://localhost:5189";
    /// <summary>
    /// The N format gives 32 hex digits without hyphens, so a value looks like client- followed by
    /// 32 hex characters, and a new one is made for each new state.
    /// </summary>
    public string DeviceIdentifier { get; set; } =
        $"client-{Guid.NewGuid():N}";
    public bool AutoReconnectOnProfileUpdate { get; set; } = true;
    public Guid? DeploymentId { get; set; }
    public string? OrganizationName { get; set; }
    public string AuthorizationState { get; set; } = "Not registered";
    public bool AllowIdentitySignOut { get; set; } = true;
    public bool VpnAccessAllowed { get; set; } = true;
    public string? ProtectedPrivateKey { get; set; }
    public string? ManagementPublicKey { get; set; }
    public string? ProtectedInvitationCode { get; set; }
    public DateTimeOffset? LastCheckInAtUtc { get; set; }
    public int CheckInCount { get; set; }
    /// <summary>
    /// Compared with ClientConnectionState.Connected to produce the connected flag sent in hub
    /// reports.
    /// </summary>
    public ClientConnectionState ConnectionState { get; set; }
    /// <summary>
    /// Sent to the hub together with the connected flag, and part of the de-duplication check for
    /// those reports.
    /// </summary>
    public Guid? ActiveProfileId { get; set; }
    public Guid? ConnectingProfileId { get; set; }
    public DateTimeOffset? ConnectionStartedAtUtc { get; set; }
    public DateTimeOffset? EnablementLeaseExpiresAtUtc { get; set; }
    public string? ProtectedMachineControlBootstrapToken { get; set; }
    public bool AllowCachedDeviceAuthorizationWhenOffline { get; set; }
    public string LastDecision { get; set; } =
        "Enter an invitation or configure a control plane for server approval.";
    /// <summary>
    /// Hub connection-state and fabric reports are sent only while this is true.
    /// </summary>
    public bool HasAuthorizedDevice { get; set; }
    public bool IsServerAuthorizationValidated { get; set; }
    public bool IsEnrollmentPending { get; set; }
    public bool IsRegistrationRevoked { get; set; }
    public string? EntraTenantId { get; set; }
    public string? EntraClientId { get; set; }
    public string? RememberedIndividualCredentialEmailAddress { get; set; }
    public bool MicrosoftEntraSessionActive { get; set; }
    public bool ClientIdentitySessionActive { get; set; }
    public string? IdentityDisplayName { get; set; }
    public string? IdentityEmailAddress { get; set; }
    public List<ClientVpnProfile> AvailableProfiles { get; set; } = [];
    /// <summary>
    /// Keyed by Guid; the collection expression creates an empty dictionary, so the property is
    /// never null by default.
    /// </summary>
    public Dictionary<Guid, ClientWireGuardKey> WireGuardKeys { get; set; } = [];
    public bool AutoAttemptMicrosoftEntraSignIn { get; set; }
    public bool SuppressClientNotifications { get; set; }
    public DateTimeOffset? LastAutomaticMicrosoftEntraAttemptAtUtc { get; set; }
    public List<ClientActivityLogEntry> ActivityLog { get; set; } = [];
    public string? ActiveTunnelConfigurationRevision { get; set; }
    public Guid? PendingProfileUpdateId { get; set; }
    public string? PendingProfileTunnelConfigurationRevision { get; set; }
    public DateTimeOffset? PendingReconnectAtUtc { get; set; }
    public DateTimeOffset? DetailedDiagnosticsUntilUtc { get; set; }
    public bool AutomaticConnectSuppressed { get; set; }
    public string? LastAutomaticConnectionDecision { get; set; }
    public DateTimeOffset? LastAutomaticConnectionDecisionAtUtc { get; set; }
    public bool AutomaticConnectSuppressedIdentitySessionActive { get; set; }
    public Guid? AutomaticConnectSuppressedReferenceProfileId { get; set; }
    public string? AutomaticConnectSuppressedFabricState { get; set; }
    public ClientWindowPlacement? WindowPlacement { get; set; }
}

/// <summary>
/// Record value equality compares the public key and its creation time.
/// </summary>
internal sealed record ClientWireGuardKey(string PublicKey, DateTimeOffset CreatedAtUtc);
