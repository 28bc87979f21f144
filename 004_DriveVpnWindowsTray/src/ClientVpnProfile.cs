/*
 * Holds one VPN profile's settings as an immutable record and exposes them through init-only
 * properties. The record is built through a constructor that takes every value positionally. A
 * matching Deconstruct returns the values in the same order, and ToString builds a short display
 * label. The constructor does no checking or conversion, so each property holds exactly the value
 * it was given. The compiler-generated record members (equality, hashing and the copy used by
 * `with`) work over the same backing fields.
 */
using System;
using System.Collections.Generic;

namespace Drive.Vpn.Windows.Tray;

/// <summary>
/// Because this is a record, two profiles are equal when every property matches under
/// EqualityComparer&lt;T&gt;.Default. The list properties therefore compare by their own Equals,
/// not by their contents, unless the list type overrides Equals.
/// </summary>
internal sealed record ClientVpnProfile
{
    /// <summary>
    /// The first 18 parameters are required. The remaining 14 have defaults that describe an
    /// unrestricted profile: security action "Allow", checks passed, every local action allowed,
    /// and no priority, fallback or reverification times. This lets callers that supply no security
    /// data still build a usable profile.
    /// </summary>
    public ClientVpnProfile(
        Guid ProfileId,
        string ConfigurationRevision,
        string TunnelConfigurationRevision,
        string DisplayName,
        bool IsSimulationMode,
        string ConnectionTrigger,
        bool ForceReconnectOnUpdate,
        int ReconnectDelaySeconds,
        string UserAuthenticationMode,
        string AuthenticationInteraction,
        string Protocol,
        string RoutingMode,
        string ExecutionScope,
        int UpdateIntervalMinutes,
        IReadOnlyList<string> AllowedSubnets,
        IReadOnlyList<ClientOffFabricDetectionRule> OffFabricDetectionRules,
        IReadOnlyList<ClientLifecycleCommand> LifecycleCommands,
        ClientWireGuardConfiguration WireGuard,
        bool RequiresInteractiveMicrosoftEntraSignIn = false,
        string SecurityAssignmentAction = "Allow",
        bool SecurityChecksPassed = true,
        string? SecurityDecisionSummary = null,
        Guid? SecurityFallbackProfileId = null,
        IReadOnlyList<ClientSecurityCheckResult>? SecurityCheckResults = null,
        int? AutomaticConnectionPriority = null,
        bool IsAutomaticConnectionExclusive = false,
        bool AutomaticConnectionExcluded = false,
        bool AllowLocalConnect = true,
        bool AllowLocalDisconnect = true,
        bool AllowLocalSwitchAway = true,
        DateTimeOffset? ReverificationDueAtUtc = null,
        DateTimeOffset? ReverificationGraceExpiresAtUtc = null)
    {
        // Each parameter has the same name as its property, so `this.` is needed on the left.
        // Without it, each line would assign the parameter to itself and leave the property at its
        // default.
        this.ProfileId = ProfileId;
        this.ConfigurationRevision = ConfigurationRevision;
        this.TunnelConfigurationRevision = TunnelConfigurationRevision;
        this.DisplayName = DisplayName;
        this.IsSimulationMode = IsSimulationMode;
        this.ConnectionTrigger = ConnectionTrigger;
        this.ForceReconnectOnUpdate = ForceReconnectOnUpdate;
        this.ReconnectDelaySeconds = ReconnectDelaySeconds;
        this.UserAuthenticationMode = UserAuthenticationMode;
        this.AuthenticationInteraction = AuthenticationInteraction;
        this.Protocol = Protocol;
        this.RoutingMode = RoutingMode;
        this.ExecutionScope = ExecutionScope;
        this.UpdateIntervalMinutes = UpdateIntervalMinutes;
        // List arguments are stored as references, so a caller that later changes the underlying
        // collection also changes what this profile reports.
        this.AllowedSubnets = AllowedSubnets;
        this.OffFabricDetectionRules = OffFabricDetectionRules;
        this.LifecycleCommands = LifecycleCommands;
        this.WireGuard = WireGuard;
        this.RequiresInteractiveMicrosoftEntraSignIn = RequiresInteractiveMicrosoftEntraSignIn;
        this.SecurityAssignmentAction = SecurityAssignmentAction;
        this.SecurityChecksPassed = SecurityChecksPassed;
        this.SecurityDecisionSummary = SecurityDecisionSummary;
        this.SecurityFallbackProfileId = SecurityFallbackProfileId;
        this.SecurityCheckResults = SecurityCheckResults;
        this.AutomaticConnectionPriority = AutomaticConnectionPriority;
        this.IsAutomaticConnectionExclusive = IsAutomaticConnectionExclusive;
        this.AutomaticConnectionExcluded = AutomaticConnectionExcluded;
        this.AllowLocalConnect = AllowLocalConnect;
        this.AllowLocalDisconnect = AllowLocalDisconnect;
        this.AllowLocalSwitchAway = AllowLocalSwitchAway;
        this.ReverificationDueAtUtc = ReverificationDueAtUtc;
        this.ReverificationGraceExpiresAtUtc = ReverificationGraceExpiresAtUtc;
    }

    /// <summary>
    /// The properties are init-only, so a `with` expression is the way to derive a changed profile.
    /// That copy is shallow, and the lists and WireGuard object stay shared between the original
    /// and the copy.
    /// </summary>
    public Guid ProfileId { get; init; }

    public string ConfigurationRevision { get; init; }

    public string TunnelConfigurationRevision { get; init; }

    public string DisplayName { get; init; }

    public bool IsSimulationMode { get; init; }

    public string ConnectionTrigger { get; init; }

    public bool ForceReconnectOnUpdate { get; init; }

    public int ReconnectDelaySeconds { get; init; }

    public string UserAuthenticationMode { get; init; }

    public string AuthenticationInteraction { get; init; }

    public string Protocol { get; init; }

    public string RoutingMode { get; init; }

    public string ExecutionScope { get; init; }

    public int UpdateIntervalMinutes { get; init; }

    /// <summary>
    /// This list is required by the constructor, but null is not rejected, so readers cannot assume
    /// a non-null value from the constructor alone.
    /// </summary>
    public IReadOnlyList<string> AllowedSubnets { get; init; }

    public IReadOnlyList<ClientOffFabricDetectionRule> OffFabricDetectionRules { get; init; }

    public IReadOnlyList<ClientLifecycleCommand> LifecycleCommands { get; init; }

    public ClientWireGuardConfiguration WireGuard { get; init; }

    public bool RequiresInteractiveMicrosoftEntraSignIn { get; init; }

    public string SecurityAssignmentAction { get; init; }

    public bool SecurityChecksPassed { get; init; }

    /// <summary>
    /// Stays null unless the caller supplies a summary.
    /// </summary>
    public string? SecurityDecisionSummary { get; init; }

    /// <summary>
    /// Null unless given. No other profile lookup happens inside this record.
    /// </summary>
    public Guid? SecurityFallbackProfileId { get; init; }

    /// <summary>
    /// This is the only list property that is optional. It is null rather than empty when omitted,
    /// so readers must handle null here but not for the other three lists.
    /// </summary>
    public IReadOnlyList<ClientSecurityCheckResult>? SecurityCheckResults { get; init; }

    /// <summary>
    /// Null means no priority was supplied. That is a different state from any number, including
    /// zero.
    /// </summary>
    public int? AutomaticConnectionPriority { get; init; }

    public bool IsAutomaticConnectionExclusive { get; init; }

    /// <summary>
    /// Kept separate from IsAutomaticConnectionExclusive. Both are plain flags that default to
    /// false, and this record does not relate them to each other.
    /// </summary>
    public bool AutomaticConnectionExcluded { get; init; }

    /// <summary>
    /// This flag and the next two default to true when omitted.
    /// </summary>
    public bool AllowLocalConnect { get; init; }

    public bool AllowLocalDisconnect { get; init; }

    public bool AllowLocalSwitchAway { get; init; }

    /// <summary>
    /// Both reverification times are optional, and this record does not require them to come
    /// together or in any order.
    /// </summary>
    public DateTimeOffset? ReverificationDueAtUtc { get; init; }

    public DateTimeOffset? ReverificationGraceExpiresAtUtc { get; init; }

    /// <summary>
    /// The label is built from DisplayName, Protocol and RoutingMode, with a simulation tag when
    /// IsSimulationMode is true. For example, "Office", "WireGuard" and "Split" give "Office
    /// (WireGuard, Split, simulation)". Null strings print as empty text.
    /// </summary>
    public override string ToString()
    {
        return this.IsSimulationMode
            ? $"{this.DisplayName} ({this.Protocol}, {this.RoutingMode}, simulation)"
            : $"{this.DisplayName} ({this.Protocol}, {this.RoutingMode})";
    }

    /// <summary>
    /// The out parameters follow the constructor's order exactly, all 32 of them. A positional
    /// deconstruction must therefore name every value in that order. Any parameter added to the
    /// constructor needs a matching out parameter here in the same position.
    /// </summary>
    public void Deconstruct(
        out Guid ProfileId,
        out string ConfigurationRevision,
        out string TunnelConfigurationRevision,
        out string DisplayName,
        out bool IsSimulationMode,
        out string ConnectionTrigger,
        out bool ForceReconnectOnUpdate,
        out int ReconnectDelaySeconds,
        out string UserAuthenticationMode,
        out string AuthenticationInteraction,
        out string Protocol,
        out string RoutingMode,
        out string ExecutionScope,
        out int UpdateIntervalMinutes,
        out IReadOnlyList<string> AllowedSubnets,
        out IReadOnlyList<ClientOffFabricDetectionRule> OffFabricDetectionRules,
        out IReadOnlyList<ClientLifecycleCommand> LifecycleCommands,
        out ClientWireGuardConfiguration WireGuard,
        out bool RequiresInteractiveMicrosoftEntraSignIn,
        out string SecurityAssignmentAction,
        out bool SecurityChecksPassed,
        out string? SecurityDecisionSummary,
        out Guid? SecurityFallbackProfileId,
        out IReadOnlyList<ClientSecurityCheckResult>? SecurityCheckResults,
        out int? AutomaticConnectionPriority,
        out bool IsAutomaticConnectionExclusive,
        out bool AutomaticConnectionExcluded,
        out bool AllowLocalConnect,
        out bool AllowLocalDisconnect,
        out bool AllowLocalSwitchAway,
        out DateTimeOffset? ReverificationDueAtUtc,
        out DateTimeOffset? ReverificationGraceExpiresAtUtc)
    {
        // Each out value is read straight from its property, so lists and the WireGuard object
        // come back as the same references, not copies.
        ProfileId = this.ProfileId;
        ConfigurationRevision = this.ConfigurationRevision;
        TunnelConfigurationRevision = this.TunnelConfigurationRevision;
        DisplayName = this.DisplayName;
        IsSimulationMode = this.IsSimulationMode;
        ConnectionTrigger = this.ConnectionTrigger;
        ForceReconnectOnUpdate = this.ForceReconnectOnUpdate;
        ReconnectDelaySeconds = this.ReconnectDelaySeconds;
        UserAuthenticationMode = this.UserAuthenticationMode;
        AuthenticationInteraction = this.AuthenticationInteraction;
        Protocol = this.Protocol;
        RoutingMode = this.RoutingMode;
        ExecutionScope = this.ExecutionScope;
        UpdateIntervalMinutes = this.UpdateIntervalMinutes;
        AllowedSubnets = this.AllowedSubnets;
        OffFabricDetectionRules = this.OffFabricDetectionRules;
        LifecycleCommands = this.LifecycleCommands;
        WireGuard = this.WireGuard;
        RequiresInteractiveMicrosoftEntraSignIn = this.RequiresInteractiveMicrosoftEntraSignIn;
        SecurityAssignmentAction = this.SecurityAssignmentAction;
        SecurityChecksPassed = this.SecurityChecksPassed;
        SecurityDecisionSummary = this.SecurityDecisionSummary;
        SecurityFallbackProfileId = this.SecurityFallbackProfileId;
        SecurityCheckResults = this.SecurityCheckResults;
        AutomaticConnectionPriority = this.AutomaticConnectionPriority;
        IsAutomaticConnectionExclusive = this.IsAutomaticConnectionExclusive;
        AutomaticConnectionExcluded = this.AutomaticConnectionExcluded;
        AllowLocalConnect = this.AllowLocalConnect;
        AllowLocalDisconnect = this.AllowLocalDisconnect;
        AllowLocalSwitchAway = this.AllowLocalSwitchAway;
        ReverificationDueAtUtc = this.ReverificationDueAtUtc;
        ReverificationGraceExpiresAtUtc = this.ReverificationGraceExpiresAtUtc;
    }
}
