namespace Drive.Vpn.Windows.Tray;

/// <summary>
/// Member names are the server's ClientLifecycleCommand.Phase strings.
/// </summary>
internal enum ClientLifecycleCommandPhase
{
    PostConnect,
    PostDisconnect
}
