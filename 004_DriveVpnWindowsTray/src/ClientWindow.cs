/*
 * Immutable records for the tray client's state: a machine enrollment with derived display and
 * health text, a key-sync outcome, client settings and saved window placement.
 */
using System;

namespace Drive.Vpn.Windows.Tray;

internal sealed record ClientMachineEnrollment(
    Guid? DeploymentId,
    string OrganizationName,
    string ServerAddress,
    bool IsActive,
    bool BindingPending,
    DateTimeOffset? LastCheckInAtUtc,
    string LastError,
    int ReadyProfileCount,
    bool AuthoritativeProfileCatalog,
    bool HasAutomaticProfile,
    bool RequireExclusiveEnrollment,
    string StatusLabel,
    string StatusTone)
{
    /// <summary>
    /// HealthSummary matches LastError against this exact text, case-sensitively, to show it as
    /// pending authorization instead of as an error.
    /// </summary>
    internal const string PendingAuthorizationStatus = "This device is pending server authorization.";
    /// <summary>
    /// A null, empty or whitespace OrganizationName falls back to ServerAddress.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(OrganizationName) ? ServerAddress : OrganizationName;

    /// <summary>
    /// A non-empty error other than the pending text wins; with no error, a check-in time gives
    /// counts, e.g. 1 yields "1 ready profile", 2 "2 ready profiles".
    /// </summary>
    public string HealthSummary =>
        string.Equals(LastError, PendingAuthorizationStatus, StringComparison.Ordinal)
            ? "Pending server authorization."
            : string.IsNullOrWhiteSpace(LastError)
            ? (LastCheckInAtUtc is DateTimeOffset lastCheckInAtUtc
                ? $"Last checked in {lastCheckInAtUtc.ToLocalTime():g}. {ReadyProfileCount} ready profile{(ReadyProfileCount == 1 ? string.Empty : "s")}. Catalog {(AuthoritativeProfileCatalog ? "authoritative" : "limited")}."
                : BindingPending
                    ? "Enrollment binding is pending."
                    : "Waiting for the first check-in.")
            : $"Check-in error: {LastError}";
}

internal sealed record WireGuardKeySynchronizationResult(bool Changed, string? Error);

internal sealed record ClientSettings(
    string ServerAddress,
    string DeviceIdentifier,
    bool HasInvitationCode,
    bool AutoReconnectOnProfileUpdate,
    bool IsControlPlaneBound);

/// <summary>
/// Maximized is stored apart from the bounds.
/// </summary>
internal sealed record ClientWindowPlacement(int X, int Y, int Width, int Height, bool Maximized);
