namespace ClimateSyncTool;

/// <summary>
/// Task.WaitAsync(CancellationToken) as .NET 6+ has it, for net48, whose socket and stream
/// calls ignore a token once they have started. The abandoned task's fault is observed.
/// </summary>
internal static class TaskExtensions
{
    public static async Task WaitAsync(this Task task, CancellationToken ct)
    {
        _ = task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (ct.Register(() => cancelled.TrySetCanceled(ct)))
        {
            await await Task.WhenAny(task, cancelled.Task);
        }
    }

    public static async Task<T> WaitAsync<T>(this Task<T> task, CancellationToken ct)
    {
        await ((Task)task).WaitAsync(ct);
        return task.Result;
    }
}
