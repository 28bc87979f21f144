using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Drive.Vpn.Windows.Contracts;

/// <summary>
/// Lists the Windows sessions of this machine that have a signed-in user, for the service's and the
/// tray's check-ins. The console session is the foreground one.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsSessionInventoryCollector
{
    private const int WtsUserName = 5;
    private const int WtsDomainName = 7;

    /// <summary>
    /// Returns null when the sessions cannot be enumerated, which callers report as unavailable.
    /// </summary>
    public IReadOnlyList<MachineUserSessionReport>? Collect()
    {
        try
        {
            if (!WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out var sessionInfo, out var count))
                return null;
            try
            {
                var consoleSessionId = WTSGetActiveConsoleSessionId();
                var sessions = new List<MachineUserSessionReport>();
                var size = Marshal.SizeOf<WtsSessionInfo>();
                for (var index = 0; index < count; index++)
                {
                    var session = Marshal.PtrToStructure<WtsSessionInfo>(sessionInfo + index * size);
                    var userName = QuerySessionText(session.SessionId, WtsUserName);
                    if (string.IsNullOrEmpty(userName))
                        continue;
                    var domainName = QuerySessionText(session.SessionId, WtsDomainName);
                    var principalName = string.IsNullOrEmpty(domainName) ? userName : $@"{domainName}\{userName}";
                    sessions.Add(new MachineUserSessionReport(
                        principalName,
                        TranslateToSecurityIdentifier(principalName),
                        session.SessionId,
                        session.State.ToString(),
                        (uint)session.SessionId == consoleSessionId));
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
    /// An account that no longer resolves has no identifier.
    /// </summary>
    private static string? TranslateToSecurityIdentifier(string principalName)
    {
        try
        {
            return new NTAccount(principalName).Translate(typeof(SecurityIdentifier)).Value;
        }
        catch (IdentityNotMappedException)
        {
            return null;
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

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();
}
