namespace Drive.Vpn.Windows.Tray;

/// <summary>
/// Carries the current VPN connection signal reported by the client to the server.
/// </summary>
/// <remarks>
/// Initializes a connection report.
/// </remarks>
/// <param name="IsConnected">True when the client currently has an active tunnel.</param>
/// <param name="ActiveProfileId">Identifies the connected profile when IsConnected is true.</param>
/// <param name="IsInitialObservation">
/// True when this report records the client's first post-startup status as a discovered baseline rather than as
/// proof that a user action initiated the connection.
/// </param>
internal sealed record DeviceConnectionReport(
    bool IsConnected,
    Guid? ActiveProfileId,
    bool IsInitialObservation = false);
