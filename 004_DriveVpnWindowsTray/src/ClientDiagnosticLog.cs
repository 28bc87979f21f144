namespace Drive.Vpn.Windows.Tray;

/// <summary>
/// Appends to %LOCALAPPDATA%\DRIVE VPN\logs\client-diagnostic.log only while detailed diagnostics
/// are enabled; a null or past end time disables it.
/// </summary>
internal static class ClientDiagnosticLog
{
    private static readonly object fileLock = new();
    private static readonly string logPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DRIVE VPN",
        "logs",
        "client-diagnostic.log");
    private static DateTimeOffset? enabledUntilUtc;

    public static void SetEnabledUntil(DateTimeOffset? untilUtc)
    {
        lock (fileLock)
            enabledUntilUtc = untilUtc;
    }

    public static void Write(string message)
    {
        lock (fileLock)
        {
            var now = DateTimeOffset.UtcNow;
            if (enabledUntilUtc is not { } until || until <= now)
                return;
            // Logging never fails the operation that logs.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                File.AppendAllText(logPath, $"{now:O} {message}{Environment.NewLine}");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
