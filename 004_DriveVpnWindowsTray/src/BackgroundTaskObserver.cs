namespace Drive.Vpn.Windows.Tray;

internal static class BackgroundTaskObserver
{
    /// <summary>
    /// Watches a task that is not awaited and writes its failure to the crash log under the given
    /// name. Cancellation is not a failure.
    /// </summary>
    public static void Observe(Task task, string name)
    {
        task.ContinueWith(
            static (completed, state) => ClientCrashLog.Write((string)state!, completed.Exception!.GetBaseException()),
            name,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
