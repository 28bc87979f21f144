namespace Drive.Vpn.Windows.Tray;

/// <summary>
/// Saved as a number; a new client state holds 0, Disabled.
/// </summary>
internal enum ClientConnectionState
{
    Disabled,
    Disconnected,
    Connecting,
    Connected,
    Recovering
}
