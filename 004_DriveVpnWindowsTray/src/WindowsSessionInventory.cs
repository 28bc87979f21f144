using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Tray;

/// <summary>
/// The signed-in Windows sessions of this computer, for the check-in.
/// </summary>
internal static class WindowsSessionInventory
{
    /// <summary>
    /// Returns null when the sessions cannot be enumerated, so the check-in reports no session data
    /// rather than an empty list. An account that no longer resolves keeps an empty identifier.
    /// </summary>
    public static IReadOnlyList<DeviceUserSessionReport>? Collect() =>
        new WindowsSessionInventoryCollector().Collect()?
            .Select(session => new DeviceUserSessionReport(
                session.PrincipalName, session.SecurityIdentifier ?? string.Empty, session.SessionId, session.SessionState))
            .ToArray();
}
