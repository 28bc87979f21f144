/*
 * Carries a profile update message with an optional reconnect time and a forced flag, false by
 * default.
 */
namespace Drive.Vpn.Windows.Tray;

internal sealed record ProfileUpdateNotification(string Message, DateTimeOffset? ReconnectAtUtc = null, bool IsForced = false);
