/*
 * Runs as a second instance of the service executable, started with a recovery switch and an
 * installer process id. It waits up to fifteen minutes for that installer to exit and then brings
 * the named Windows service back to Running. TryGetInstallerProcessId recognizes exactly the
 * argument pair that Start passes. RunAsync returns 0 once the service is running and 1 when it
 * can't confirm that.
 */
using System.Diagnostics;
using System.Globalization;
using System.ServiceProcess;

namespace Drive.Vpn.Windows.Service;

/// <summary>
/// Restores the tunnel service after a client update. This short-lived helper waits for the
/// installer process launched by the service to exit, then makes sure the service is running again.
/// </summary>
internal static class ClientUpdateServiceRecovery
{
    private const string ArgumentName = "--recover-service-after-update";
    private const string ServiceName = "DriveVpnTunnelService";

    /// <summary>
    /// Accepts exactly two arguments: the switch in any letter case and a positive integer. For
    /// example, [--recover-service-after-update, 4120] yields 4120, and any other shape returns
    /// false.
    /// </summary>
    public static bool TryGetInstallerProcessId(string[] args, out int processId)
    {
        processId = 0;
        return args.Length == 2
            && string.Equals(args[0], ArgumentName, StringComparison.OrdinalIgnoreCase)
            && int.TryParse(args[1], out processId)
            && processId > 0;
    }

    public static async Task<int> RunAsync(int installerProcessId)
    {
        try
        {
            try
            {
                using Process installer = Process.GetProcessById(installerProcessId);
                using CancellationTokenSource installerTimeout = new(TimeSpan.FromMinutes(15));
                // A timeout throws OperationCanceledException, which the outer catch turns into 1
                // without touching the service.
                await installer.WaitForExitAsync(installerTimeout.Token);
            }
            catch (ArgumentException)
            {
                // The installer already exited before monitoring could attach.
            }

            // The service registration can disappear briefly during installation,
            // so tolerate transient absence for a bounded period.
            for (int attempt = 0; attempt < 12; attempt++)
            {
                try
                {
                    using ServiceController service = new(ServiceName);
                    service.Refresh();
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        return 0;
                    }

                    // Only Stopped triggers Start; a pending state is simply waited on, for up to
                    // 15 seconds.
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        service.Start();
                    }
                    service.WaitForStatus(
                        ServiceControllerStatus.Running,
                        TimeSpan.FromSeconds(15)
                    );
                    return 0;
                }
                catch (Exception error)
                    when (error
                        is InvalidOperationException
                            or System.ComponentModel.Win32Exception
                            or System.ServiceProcess.TimeoutException
                    )
                {
                    // Twelve attempts with 5-second pauses between them give 55 seconds of delay,
                    // plus any status waits, before giving up with 1.
                    if (attempt == 11)
                    {
                        return 1;
                    }
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
            }
        }
        catch (OperationCanceledException)
        {
            return 1;
        }

        return 1;
    }

    public static Process? Start(int installerProcessId)
    {
        string executablePath =
            Environment.ProcessPath
            ?? throw new InvalidOperationException(
                "The tunnel service executable path is unavailable."
            );
        // ArgumentList quotes each item separately, and the invariant culture keeps the id as
        // plain digits for int.TryParse in the helper.
        return Process.Start(
            new ProcessStartInfo
            {
                FileName = executablePath,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList =
                {
                    ArgumentName,
                    installerProcessId.ToString(CultureInfo.InvariantCulture),
                },
            }
        );
    }
}
