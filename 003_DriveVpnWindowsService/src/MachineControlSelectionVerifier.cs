/*
 * Lets a caller wait for an enrollment, keyed by its Guid, to be confirmed or rejected. BeginAsync
 * registers a completion source, Confirm or Reject completes and removes it, and the wait also
 * ends on timeout or cancellation.
 */
using System.Collections.Concurrent;

namespace Drive.Vpn.Windows.Service;

public sealed class MachineControlSelectionVerifier
{
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource> pending = new();

    public Task BeginAsync(Guid enrollmentId, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The waiter's continuation runs asynchronously, so it never runs inline on the thread
        // that calls Confirm or Reject.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // A second BeginAsync for the same id replaces the entry, so Confirm or Reject then
        // reaches only the newest waiter.
        pending[enrollmentId] = completion;
        return WaitAsync(enrollmentId, completion, timeout, cancellationToken);
    }

    public void Confirm(Guid enrollmentId)
    {
        // Ids that are unknown or already removed are ignored.
        if (pending.TryRemove(enrollmentId, out var completion))
        {
            completion.TrySetResult();
        }
    }

    public void Reject(Guid enrollmentId, string reason)
    {
        if (pending.TryRemove(enrollmentId, out var completion))
        {
            completion.TrySetException(new InvalidOperationException(reason));
        }
    }

    private async Task WaitAsync(
        Guid enrollmentId,
        TaskCompletionSource completion,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        try
        {
            await completion.Task.WaitAsync(timeout, cancellationToken);
        }
        finally
        {
            // Removes the entry only while it still maps to this completion, so an older wait that
            // timed out cannot drop a newer registration for the same id.
            pending.TryRemove(new KeyValuePair<Guid, TaskCompletionSource>(enrollmentId, completion));
        }
    }
}
