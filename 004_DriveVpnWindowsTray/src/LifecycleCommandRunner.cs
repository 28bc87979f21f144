using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;

namespace Drive.Vpn.Windows.Tray;

/// <summary>
/// Keeps the same lifecycle hook from running more than once at a time and bounds how long
/// a lifecycle command process may run.
/// </summary>
internal sealed class LifecycleCommandRunner
{
    // A lifecycle command needs a deterministic deadline: bound its wall-clock time and forcibly
    // end its process tree, so a hung command cannot pin the VPN connect/disconnect workflow.
    internal static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(660);

    /// <summary>
    /// Used as a concurrent set; the byte value is never read.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid?, Guid, string), byte> running = new();

    /// <summary>
    /// Runs the supplied lifecycle action once. Returns false if the same identified hook is already running.
    /// </summary>
    public async Task<bool> TryRunAsync(Guid? deployment, Guid profile, string phase, Func<Task> action)
    {
        // The deployment may be unknown, but the phase/profile still prevent duplicate concurrent runs.
        var key = (deployment, profile, phase);
        // TryAdd is atomic, so of two concurrent callers with the same key only one runs the
        // action.
        if (!running.TryAdd(key, 0))
        {
            return false;
        }

        try
        {
            await action().ConfigureAwait(false);
            return true;
        }
        finally
        {
            // The key is released even when the action throws. The exception still propagates to
            // the caller.
            running.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Waits for a lifecycle command up to an explicit deadline. A timed-out process is terminated
    /// through its entire tree. If the process cannot be killed, the result reports whether it has exited.
    /// </summary>
    internal static async Task<LifecycleCommandExit> WaitAsync(Process process, TimeSpan? timeout = null)
    {
        // The default of 660 seconds is 11 minutes.
        using var deadline = new CancellationTokenSource(timeout ?? CommandTimeout);
        try
        {
            await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            return new LifecycleCommandExit(TimedOut: false, process.ExitCode, ProcessExited: true);
        }
        catch (OperationCanceledException) when (deadline.IsCancellationRequested)
        {
            // The deadline can fire just as the process exits. That case is reported as a normal
            // exit with its code.
            if (process.HasExited)
            {
                return new LifecycleCommandExit(TimedOut: false, process.ExitCode, ProcessExited: true);
            }

            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch (Exception error) when (error is InvalidOperationException or Win32Exception)
            {
                // Kill can fail if the process exited meanwhile or access is denied. TimedOut
                // stays true, and ProcessExited reflects the current state.
                return new LifecycleCommandExit(TimedOut: true, ExitCode: null, process.HasExited);
            }

            // There is a 5-second grace period for the killed tree to exit. If it is still
            // running, ProcessExited comes back false.
            using var cleanupDeadline = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            try
            {
                await process.WaitForExitAsync(cleanupDeadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cleanupDeadline.IsCancellationRequested)
            {
            }

            return new LifecycleCommandExit(TimedOut: true, ExitCode: null, process.HasExited);
        }
    }
}

internal sealed record LifecycleCommandExit(bool TimedOut, int? ExitCode, bool ProcessExited);
