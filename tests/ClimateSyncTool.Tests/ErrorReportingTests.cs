/*
 * Checks two error paths of MainForm without showing it. An exception from a task nobody observes
 * must be written to the form's log box once the global handlers are registered. A send that
 * throws inside a command sequence must surface as that exception rather than be swallowed.
 */
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ClimateSyncTool.Tests;

public class ErrorReportingTests
{
    [Fact]
    public void AnUnobservedTaskErrorReachesTheTerminalThroughReportGlobalException() => UiThread.Run(async () =>
    {
        using var form = NetworkTests.NewMainForm();
        typeof(Program).GetMethod("RegisterGlobalExceptionHandlers", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, new object[] { form });

        DropFaultedTask();
        var log = Forms.Find<TextBox>(form, "txtLog");
        await Forms.Until(() =>
        {
            // Each poll forces a collection and waits for finalizers, because the runtime raises
            // an unobserved task exception only when the faulted task is finalized.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return log.Text.Contains("[TaskScheduler] unexpected error: System.InvalidOperationException: lost in a task");
        }, "the report in the terminal");
    });

    [Fact]
    public void ACommandOfASequenceThatCannotBeSentStopsTheSequence() => UiThread.Run(async () =>
    {
        using var form = NetworkTests.NewMainForm();
        // Every command sent through this session throws, so the first send of the sequence fails.
        typeof(MainForm).GetField("_session", BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(form, new ScriptedSession(_ => throw new IOException("connection reset")));

        // Factory reset sends "default", then reboots and reloads: a failed send must reach RunTerminalActionAsync.
        await Assert.ThrowsAsync<IOException>(() => Forms.CallAsync(form, "ExecuteTerminalCommandAsync", "default", false));
    });

    /// <summary>
    /// NoInlining keeps the faulted task out of the test method's frame, so nothing there keeps it
    /// reachable once Wait returns.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void DropFaultedTask() =>
        Task.Run(() => throw new InvalidOperationException("lost in a task")).ContinueWith(_ => { }).Wait();
}
