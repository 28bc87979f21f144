namespace Drive.Vpn.Windows.Tray;

/// <summary>
/// Appends unexpected failures to %LOCALAPPDATA%\DRIVE VPN\logs\client-crash.log.
/// </summary>
internal static class ClientCrashLog
{
    private static readonly object fileLock = new();
    private static readonly string logPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DRIVE VPN",
        "logs",
        "client-crash.log");

    public static void Write(string source, Exception exception)
    {
        // Called from crash handlers, so a failure to write is ignored rather than thrown.
        try
        {
            lock (fileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                File.AppendAllText(logPath, $"{DateTimeOffset.UtcNow:O} {source}: {exception}{Environment.NewLine}");
            }
        }
        catch (Exception writeException) when (writeException is IOException or UnauthorizedAccessException)
        {
        }
    }
}
