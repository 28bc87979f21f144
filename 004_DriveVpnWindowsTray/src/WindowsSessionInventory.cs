using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Drive.Vpn.Windows.Tray;

/// <summary>
/// Lists the Windows sessions of this computer that have a signed-in user, for the check-in.
/// </summary>
internal static class WindowsSessionInventory
{
    private const int WtsUserName = 5;
    private const int WtsDomainName = 7;

    /// <summary>
    /// Returns null when the sessions cannot be enumerated, so the check-in reports no session data
    /// rather than an empty list.
    /// </summary>
    public static IReadOnlyList<DeviceUserSessionReport>? Collect()
    {
        try
        {
            if (!WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out var sessionInfo, out var count))
                return null;
            try
            {
                var sessions = new List<DeviceUserSessionReport>();
                var size = Marshal.SizeOf<WtsSessionInfo>();
                for (var index = 0; index < count; index++)
                {
                    var session = Marshal.PtrToStructure<WtsSessionInfo>(sessionInfo + index * size);
                    var userName = QuerySessionText(session.SessionId, WtsUserName);
                    if (string.IsNullOrEmpty(userName))
                        continue;
                    var domainName = QuerySessionText(session.SessionId, WtsDomainName);
                    var principalName = string.IsNullOrEmpty(domainName) ? userName : $@"{domainName}\{userName}";
                    sessions.Add(new DeviceUserSessionReport(
                        principalName,
                        TranslateToSecurityIdentifier(principalName),
                        session.SessionId,
                        session.State.ToString()));
                }
                return sessions;
            }
            finally
            {
                WTSFreeMemory(sessionInfo);
            }
        }
        catch (Exception exception) when (exception is DllNotFoundException or EntryPointNotFoundException or Win32Exception)
        {
            DevelopmentLog.WriteException("Windows session inventory", exception);
            return null;
        }
    }

    private static string? QuerySessionText(int sessionId, int infoClass)
    {
        if (!WTSQuerySessionInformationW(IntPtr.Zero, sessionId, infoClass, out var buffer, out _))
            return null;
        try
        {
            return Marshal.PtrToStringUni(buffer);
        }
        finally
        {
            WTSFreeMemory(buffer);
        }
    }

    /// <summary>
    /// An account that no longer resolves keeps an empty identifier.
    /// </summary>
    private static string TranslateToSecurityIdentifier(string principalName)
    {
        try
        {
            return new NTAccount(principalName).Translate(typeof(SecurityIdentifier)).Value;
        }
        catch (IdentityNotMappedException)
        {
            return string.Empty;
        }
    }

    private enum WtsConnectState
    {
        Active,
        Connected,
        ConnectQuery,
        Shadow,
        Disconnected,
        Idle,
        Listen,
        Reset,
        Down,
        Init
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WtsSessionInfo
    {
        public int SessionId;
        public IntPtr WinStationName;
        public WtsConnectState State;
    }

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(IntPtr server, int reserved, int version, out IntPtr sessionInfo, out int count);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);
}
