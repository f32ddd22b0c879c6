namespace ClimateSyncTool.Tests;

/// <summary>
/// One thread with a Windows Forms message loop, as the program's UI thread: the code under test
/// awaits and then touches controls. Mono's Windows Forms serves a single UI thread per process,
/// so every test that builds controls runs its body here.
/// </summary>
internal static class UiThread
{
    private static readonly Lazy<SynchronizationContext> Context = new(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new Thread(() =>
        {
            // The context is created on the thread it serves, before its message loop starts.
            var context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            // Posts made before Application.Run starts wait in the queue until the loop pumps
            // them.
            ready.SetResult(context);
            Application.Run();
        }) { IsBackground = true };
        // The apartment must be set before Start; Windows Forms needs STA.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Lazy starts one thread for the whole process, on the first Run.
        return ready.Task.Result;
    });

    public static void Run(Func<Task> body, int timeoutSeconds = 90)
    {
        var done = new TaskCompletionSource<bool>();
        Context.Value.Post(_ =>
        {
            Task task;
            try
            {
                task = body();
            }
            catch (Exception ex)
            {
                // A synchronous throw becomes a faulted task, so it is reported the same way as an
                // async one.
                task = Task.FromException(ex);
            }

            task.ContinueWith(t =>
            {
                // Passing the inner exceptions lets GetResult rethrow the first one itself rather
                // than an AggregateException.
                if (t.Exception is not null) done.TrySetException(t.Exception.InnerExceptions);
                else done.TrySetResult(true);
            });
        }, null);

        // Blocks the test thread, not the UI thread; on timeout the body is not cancelled.
        var finished = Task.WhenAny(done.Task, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds))).Result == done.Task;
        Assert.True(finished, "the test body did not finish in time");
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Depth first, each child before its descendants; the root itself is left out.
    /// </summary>
    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));
}
