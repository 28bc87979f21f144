/*
 * Starts the tray as a single instance per session, or runs one of the command-line modes that do
 * their work and exit. Elevated termination, enrollment and machine enrollment actions are checked
 * first. Otherwise a named mutex decides whether this process becomes the tray. A later launch
 * forwards an invitation link or a bare activation over one of two named pipes, and the first
 * instance listens on both in loops until its main window is closed. Preview mode uses a
 * per-process mutex and a temporary state file, so it runs beside the normal tray without blocking
 * it or being blocked by it.
 */
using System.Security.Principal;
using System.IO.Pipes;
using Drive.Vpn.Windows.Contracts;

namespace Drive.Vpn.Windows.Tray;

static class Program
{
    /// <summary>
    /// The Local\ prefix scopes the mutex to the current logon session, so different sessions each
    /// get their own tray.
    /// </summary>
    const string SingleInstanceMutexName = @"Local\Drive.Vpn.Windows.Tray";
    const string InvitationPipeName = "Drive.Vpn.Windows.Tray.Invitation";
    const string ActivationPipeName = "Drive.Vpn.Windows.Tray.Activation";

    [STAThread]
    static void Main(string[] args)
    {
        // Elevated commands are checked before the single-instance mutex so they can run alongside
        // a running tray. Each one needs its exact number of arguments, and a match ends the
        // process.
        if (TryHandleElevatedTermination(args))
        {
            return;
        }

        if (TryHandleElevatedEnrollment(args))
        {
            return;
        }

        if (TryHandleElevatedMachineEnrollmentAction(args))
        {
            return;
        }

        // The return value is not needed: invitationLink stays null unless the arguments are
        // exactly --accept-invitation and an absolute drivevpn URI.
        TryGetProtocolLink(args, out var invitationLink);
        var uiPreview = args.Contains("--ui-preview", StringComparer.OrdinalIgnoreCase);
        // When the mutex already exists, isFirstInstance is false and this process does not take
        // ownership.
        using var instanceMutex = new Mutex(
            initiallyOwned: true,
            uiPreview
                ? @"Local\Drive.Vpn.Windows.Tray.Preview." + Environment.ProcessId
                : SingleInstanceMutexName,
            out var isFirstInstance);
        // A second launch with a link forwards the link. Without one it asks the tray to open,
        // except for a --startup launch, which exits without forwarding anything.
        if (!isFirstInstance)
        {
            if (invitationLink is not null)
            {
                ForwardInvitationLink(invitationLink);
            }
            else if (!args.Contains("--startup", StringComparer.OrdinalIgnoreCase))
            {
                ForwardActivationRequest();
            }
            return;
        }

        try
        {
            ConfigureUnhandledExceptionLogging();
            var previewStatePath = uiPreview
                ? Path.Combine(Path.GetTempPath(), $"drive-vpn-ui-preview-{Environment.ProcessId}.json")
                : null;
            // Declared before the client so the callback captures the variable; the callback
            // returns IntPtr.Zero until the window is assigned below.
            MainWindow? mainWindow = null;
            var controlPlane = new ControlPlaneClient(
                previewStatePath,
                () => mainWindow?.GetAuthenticationParentWindow() ?? IntPtr.Zero,
                null);
            var startupSnapshot = controlPlane.GetSnapshot();
            // Only a non-preview launch whose AuthorizationState starts with "Authorized" starts
            // hidden; the match is ordinal and case-sensitive.
            var startHidden = !uiPreview &&
                startupSnapshot.AuthorizationState.StartsWith("Authorized", StringComparison.Ordinal);

            // With OnExplicitShutdown the application keeps running while no window is shown,
            // until Shutdown is called.
            var application = new App { ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown };
            application.DispatcherUnhandledException += (_, eventArgs) =>
            {
                ClientCrashLog.Write("UI dispatcher", eventArgs.Exception);
                // Marking the exception handled keeps the dispatcher running after it is logged.
                eventArgs.Handled = true;
            };
            mainWindow = new MainWindow(controlPlane, uiPreview);
            // Preview instances own no pipes, so second launches always reach the normal tray.
            if (!uiPreview)
            {
                BackgroundTaskObserver.Observe(
                    ListenForSecondLaunchesAsync(mainWindow, ActivationPipeName),
                    "Activation listener");
                BackgroundTaskObserver.Observe(
                    ListenForSecondLaunchesAsync(mainWindow, InvitationPipeName),
                    "Invitation listener");
            }
            // A link passed to this first launch is accepted directly, the same way a forwarded
            // one is.
            if (invitationLink is not null)
            {
                BackgroundTaskObserver.Observe(
                    mainWindow.AcceptInvitationLinkAsync(invitationLink),
                    "Invitation activation");
            }
            if (!startHidden)
            {
                mainWindow.Show();
            }

            application.Run();
        }
        catch (Exception exception)
        {
            ClientCrashLog.Write("Startup", exception);
            ShowFatalError();
        }
        finally
        {
            // Only the first instance gets here, because the other paths return before the try
            // block.
            instanceMutex.ReleaseMutex();
        }
    }

    static void ConfigureUnhandledExceptionLogging()
    {
        // CatchException sends Windows Forms UI-thread exceptions to the ThreadException handler
        // below instead of ending the process.
        System.Windows.Forms.Application.SetUnhandledExceptionMode(
            System.Windows.Forms.UnhandledExceptionMode.CatchException);
        System.Windows.Forms.Application.ThreadException += (_, eventArgs) =>
        {
            ClientCrashLog.Write("UI", eventArgs.Exception);
            ShowFatalError();
            System.Windows.Forms.Application.ExitThread();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
        {
            // ExceptionObject need not be an Exception, so anything else is wrapped so the crash
            // log always gets one.
            var exception = eventArgs.ExceptionObject as Exception ??
                new InvalidOperationException("An unknown process exception occurred.");
            ClientCrashLog.Write("Process", exception);
        };
        TaskScheduler.UnobservedTaskException += (_, eventArgs) =>
        {
            ClientCrashLog.Write("Background task", eventArgs.Exception);
            // Marking it observed stops the runtime from escalating the unobserved exception after
            // it is logged.
            eventArgs.SetObserved();
        };
    }

    static void ShowFatalError()
    {
        // This runs inside exception handlers, so any failure to show the message box is
        // swallowed.
        try
        {
            System.Windows.MessageBox.Show(
                "DRIVE VPN encountered an unexpected error and will close. A diagnostic record was saved to %LOCALAPPDATA%\\DRIVE VPN\\logs\\client-crash.log.",
                "DRIVE VPN",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
        }
        catch
        {
        }
    }

    static bool TryGetProtocolLink(string[] args, out string? invitationLink)
    {
        invitationLink = null;
        // Exactly two arguments are required, so extra arguments mean this is not a protocol
        // launch.
        if (args.Length != 2 ||
            !string.Equals(args[0], "--accept-invitation", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The scheme check is case-insensitive, and the raw argument is kept rather than the
        // parsed Uri.
        if (!Uri.TryCreate(args[1], UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, "drivevpn", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        invitationLink = args[1];
        return true;
    }

    static void ForwardInvitationLink(string invitationLink)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(
                ".", InvitationPipeName, PipeDirection.Out);
            // Waits at most one second; a timeout or I/O error drops the link without any message.
            pipe.Connect(1000);
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            // Closing the pipe ends the stream, and the listener reads to the end, so the link
            // needs no delimiter.
            writer.Write(invitationLink);
        }
        catch (IOException)
        {
        }
        catch (TimeoutException)
        {
        }
    }

    static void ForwardActivationRequest()
    {
        try
        {
            using var pipe = new NamedPipeClientStream(
                ".", ActivationPipeName, PipeDirection.Out);
            // The connection alone is the request, so nothing is written.
            pipe.Connect(1000);
        }
        catch (IOException)
        {
        }
        catch (TimeoutException)
        {
        }
    }

    static async Task ListenForSecondLaunchesAsync(MainWindow mainWindow, string pipeName)
    {
        // Checked before each pipe is created, so a closed window stops the loop at the next
        // iteration.
        while (!mainWindow.IsClosed)
        {
            try
            {
                // A new single-instance pipe is created for each iteration, so every connection is
                // one request.
                await using var pipe = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.In,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync();
                // An activation is the connection alone. A second launch with a link writes it
                // and closes; the client checks the link.
                if (pipeName == ActivationPipeName)
                {
                    // Opening the pipe is the whole signal, so no data is read here.
                    mainWindow.OpenFromSecondLaunch();
                }
                else
                {
                    using var reader = new StreamReader(pipe);
                    // Reads until the client closes the pipe. A blank or whitespace-only read is
                    // ignored.
                    var invitationLink = await reader.ReadToEndAsync();
                    if (!string.IsNullOrWhiteSpace(invitationLink))
                    {
                        BackgroundTaskObserver.Observe(
                            mainWindow.AcceptInvitationLinkAsync(invitationLink),
                            "Invitation activation");
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
                // Waits five seconds before trying to create the pipe again, instead of retrying
                // in a tight loop.
                await Task.Delay(TimeSpan.FromSeconds(5));
            }
            catch (InvalidOperationException) when (mainWindow.IsClosed)
            {
                break;
            }
        }
    }

    static bool TryHandleElevatedEnrollment(string[] args)
    {
        if (args.Length != 2 ||
            !string.Equals(args[0], ControlPlaneClient.ElevatedEnrollmentArgument, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Runs the async enrollment synchronously on the STA thread, and its integer result
        // becomes the process exit code.
        Environment.ExitCode = ControlPlaneClient
            .RunElevatedEnrollmentAsync(args[1])
            .GetAwaiter()
            .GetResult();
        return true;
    }

    static bool TryHandleElevatedMachineEnrollmentAction(string[] args)
    {
        // Needs exactly three arguments and one of the two action arguments; args[0] is passed on
        // so the callee can tell selection from removal.
        if (args.Length != 3 ||
            (!string.Equals(args[0], ControlPlaneClient.ElevatedSelectionArgument, StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(args[0], ControlPlaneClient.ElevatedRemovalArgument, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        Environment.ExitCode = ControlPlaneClient
            .RunElevatedMachineEnrollmentActionAsync(args[0], args[1], args[2])
            .GetAwaiter()
            .GetResult();
        return true;
    }

    static bool TryHandleElevatedTermination(string[] args)
    {
        // A non-numeric process id returns false, so the launch falls through to normal startup.
        if (args.Length != 2 ||
            !string.Equals(args[0], "--terminate-process", StringComparison.OrdinalIgnoreCase) ||
            !int.TryParse(args[1], out var processId))
        {
            return false;
        }

        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
        {
            // Returning true without killing still ends this process, so a non-administrator run
            // does nothing.
            return true;
        }

        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(processId);
            var executablePath = process.MainModule?.FileName;
            // Kills the target only when its executable path equals this process's own path after
            // GetFullPath, ignoring case, so only processes of the same program are ended.
            if (executablePath is not null &&
                Environment.ProcessPath is { } expectedPath &&
                string.Equals(
                    Path.GetFullPath(executablePath),
                    Path.GetFullPath(expectedPath),
                    StringComparison.OrdinalIgnoreCase))
            {
                process.Kill();
            }
        }
        catch (ArgumentException)
        {
        }
        catch (InvalidOperationException)
        {
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }

        // Any well-formed termination request ends the process, whether or not anything was
        // killed.
        return true;
    }
}
