/*
 * Pure decision helpers for automatic VPN reconnection and for handing a pre-logon tunnel over to
 * a user-session profile, plus records describing the client's registrations and configuration.
 * The policies keep no state. Callers pass in the current authorization, fabric and connection
 * facts and act on the returned delay, flag or action.
 */
namespace Drive.Vpn.Windows.Contracts;

public static class AutomaticConnectionRecoveryPolicy
{
    /// <summary>
    /// Indexed by attempt number. Attempts past the end keep reusing 60 seconds.
    /// </summary>
    private static readonly int[] RetryDelaySeconds = [5, 10, 20, 30, 60];

    /// <summary>
    /// Case-insensitive substring match, so any message containing one of these four phrases
    /// anywhere counts as the service being unavailable.
    /// </summary>
    public static bool IsTunnelServiceUnavailable(string message) =>
        message.Contains("not installed", StringComparison.OrdinalIgnoreCase)
        || message.Contains("not running", StringComparison.OrdinalIgnoreCase)
        || message.Contains("stopped", StringComparison.OrdinalIgnoreCase)
        || message.Contains("unresponsive", StringComparison.OrdinalIgnoreCase);

    public static TimeSpan GetRetryDelay(int attempt, double jitterUnit)
    {
        // Clamping makes a negative attempt use 5 seconds and attempt 7 use 60 seconds.
        var baseDelay = RetryDelaySeconds[Math.Clamp(attempt, 0, RetryDelaySeconds.Length - 1)];
        // Jitter scales the delay to between 0.8 and 1.2 of its base. For example, attempt 2 with
        // jitterUnit 0.5 gives 20 × 1.0 = 20000 ms, and attempt 9 with jitterUnit 1 gives 72000
        // ms.
        var multiplier = 0.8 + Math.Clamp(jitterUnit, 0.0, 1.0) * 0.4;
        return TimeSpan.FromMilliseconds(Math.Round(baseDelay * multiplier * 1000.0));
    }

    public static bool ShouldContinue(
        bool isAuthorized,
        bool vpnAccessAllowed,
        bool isSuppressed,
        bool hasCandidates) =>
        isAuthorized && vpnAccessAllowed && !isSuppressed && hasCandidates;
}

public static class AutomaticTunnelHandoverPolicy
{
    /// <summary>
    /// A non-null broker answer wins over the cached scope: true maps to "PreLogon" and false to
    /// "UserSession".
    /// </summary>
    public static string? ResolveActiveScope(bool? brokerPreLogon, string? cachedScope) =>
        brokerPreLogon is { } isPreLogon ? isPreLogon ? "PreLogon" : "UserSession" : cachedScope;

    /// <summary>
    /// Checks run in order. Indeterminate fabric always keeps pre-logon and retries, even when
    /// profiles are manual-only. Off-fabric with no eligible profile and not manual-only also keeps
    /// and retries.
    /// </summary>
    public static GuardedHandoverAction Decide(
        bool preLogonConnected,
        bool foregroundUserPresent,
        FabricDetectionState fabricState,
        bool eligibleAutomaticUserProfile,
        bool userProfilesAreManualOnly) =>
        !preLogonConnected || !foregroundUserPresent
            ? GuardedHandoverAction.None
            : fabricState == FabricDetectionState.Indeterminate
                ? GuardedHandoverAction.KeepPreLogonAndRetry
                : fabricState == FabricDetectionState.OffFabric && eligibleAutomaticUserProfile
                    ? GuardedHandoverAction.ReplaceWithUserProfile
                    : fabricState == FabricDetectionState.OnFabric || userProfilesAreManualOnly
                        ? GuardedHandoverAction.DisconnectPreLogon
                        : GuardedHandoverAction.KeepPreLogonAndRetry;

    /// <summary>
    /// Scope must be exactly "UserSession" (case-sensitive) and the trigger either "AfterCheckIn"
    /// or "OffFabric".
    /// </summary>
    public static bool IsEligibleUserSessionProfile(string executionScope, string connectionTrigger) =>
        string.Equals(executionScope, "UserSession", StringComparison.Ordinal)
        && connectionTrigger is "AfterCheckIn" or "OffFabric";

    /// <summary>
    /// Only a connected pre-logon tunnel is replaced, and never by the same profile.
    /// </summary>
    public static bool ShouldReplaceActiveProfile(
        bool isConnected,
        string? activeExecutionScope,
        Guid activeProfileId,
        Guid candidateProfileId) =>
        isConnected
        && activeProfileId != candidateProfileId
        && string.Equals(activeExecutionScope, "PreLogon", StringComparison.Ordinal);

    public static bool PreservesActiveConnection(string connectionOrigin) =>
        connectionOrigin is TunnelConnectionOrigins.UserManual or TunnelConnectionOrigins.UserPersistent or TunnelConnectionOrigins.Administrator;
}

public sealed record ClientInformation(
    string HostName,
    string ServiceVersion,
    string EnrollmentState,
    string? RegistrationFingerprint,
    IReadOnlyList<ClientRegistrationInformation> Registrations,
    ClientConfigurationInformation Configuration);

public sealed record ClientRegistrationInformation(
    Guid EnrollmentId,
    Guid? DeploymentId,
    string? OrganizationName,
    string ServerAddress,
    string DeviceIdentifier,
    bool IsActive,
    bool BindingPending,
    DateTimeOffset? LastCheckInAtUtc);

public sealed record ClientConfigurationInformation(
    bool AuthoritativeCatalog,
    DateTimeOffset? AuthorizationExpiresAtUtc,
    Guid? ActiveProfileId,
    Guid? ActiveDeploymentId,
    bool TunnelPresent,
    string FabricState,
    IReadOnlyList<ClientProfileInformation>? Profiles = null);
