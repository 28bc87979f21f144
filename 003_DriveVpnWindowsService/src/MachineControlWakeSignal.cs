/*
 * Wakes background loops early. Set releases the main and tunnel semaphores, and
 * RequestOrganizationRefresh also records a deployment id and releases the passive one. Each wait
 * returns on a release or when its timeout runs out, and each semaphore holds at most one release,
 * so a burst of signals becomes one wake.
 */
using System.Collections.Concurrent;

namespace Drive.Vpn.Windows.Service;

public sealed class MachineControlWakeSignal
{
    private readonly SemaphoreSlim signal = new(0, 1);
    private readonly SemaphoreSlim passiveSignal = new(0, 1);
    // The tunnel upkeep has its own wake, so it never takes one meant for the check-in loops.
    private readonly SemaphoreSlim tunnelSignal = new(0, 1);
    /// <summary>
    /// Used as a set whose byte value is ignored, so repeated requests for an id before it is
    /// consumed stay one entry.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> organizationRefreshes = new();

    public void RequestOrganizationRefresh(Guid deploymentId)
    {
        organizationRefreshes[deploymentId] = 0;
        Set();
        // A full semaphore already has a wake pending, so the exception is dropped.
        try
        {
            passiveSignal.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }

    /// <summary>
    /// Returns true at most once for each recorded request, clearing it.
    /// </summary>
    public bool ConsumeOrganizationRefresh(Guid deploymentId)
        => organizationRefreshes.TryRemove(deploymentId, out _);

    public async Task WaitPassiveAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The bool result is discarded, so callers cannot tell a signal from a timeout, while
        // cancellation throws.
        await passiveSignal.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
    }

    public void Set()
    {
        try
        {
            signal.Release();
        }
        catch (SemaphoreFullException)
        {
        }
        try
        {
            tunnelSignal.Release();
        }
        catch (SemaphoreFullException)
        {
        }
    }

    public async Task WaitTunnelAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        await tunnelSignal.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
    }

    public async Task WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        await signal.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
    }
}
