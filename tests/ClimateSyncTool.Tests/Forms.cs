using System.Reflection;

namespace ClimateSyncTool.Tests;

/// <summary>Drives the program's forms in tests: finds controls, calls handlers, waits for a state.</summary>
internal static class Forms
{
    /// <summary>
    /// The handlers called by tests are private, so the lookups include non-public members.
    /// </summary>
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    public static T Find<T>(Control root, string name) where T : Control =>
        (T)root.Controls.Find(name, true).Single();

    public static object? Call(object target, string method, params object?[] args) =>
        target.GetType().GetMethod(method, Members)!.Invoke(target, args);

    public static async Task<object?> CallAsync(object target, string method, params object?[] args)
    {
        var task = (Task)Call(target, method, args)!;
        await task;
        // Null when the task's runtime type has no Result property.
        return task.GetType().GetProperty("Result")?.GetValue(task);
    }

    /// <summary>What a user's click does, on a control that is not on screen.</summary>
    public static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", Members)!.Invoke(control, new object[] { EventArgs.Empty });

    public static Task Until(Func<bool> condition, string what, int seconds = 30) =>
        Until(() => Task.FromResult(condition()), what, seconds);

    public static async Task Until(Func<Task<bool>> condition, string what, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // A condition already true returns at once. Otherwise it is polled every 100 ms, and a
        // timeout fails with the awaited state named.
        while (!await condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for " + what);
            await Task.Delay(100);
        }
    }

    public static TabPage Tab(TabControl tabs, string title) =>
        tabs.TabPages.Cast<TabPage>().Single(page => page.Text == title);

    /// <summary>The Control tab's zone table (16 columns, a header row, then one row per zone).</summary>
    public static TableLayoutPanel ControlTable(TabPage controlTab) =>
        UiThread.All(controlTab).OfType<TableLayoutPanel>().Single(table => table.ColumnCount == 16);

    public static string? Cell(TableLayoutPanel table, int row, int column) =>
        table.GetControlFromPosition(column, row)?.Text;

    /// <summary>The editor of a setting row, found by the setting's name.</summary>
    public static Control Editor(TabPage tab, string settingName) => RowCell(tab, settingName, 1);

    public static Control RowCell(TabPage tab, string settingName, int column)
    {
        // The first label with exactly this text is used.
        var label = UiThread.All(tab).OfType<Label>().First(l => l.Text == settingName);
        Control cell = label;
        // The label may sit inside nested panels; the table's direct child gives the setting's
        // row. Column 1 is the editor and column 2 the unit.
        while (cell.Parent is not TableLayoutPanel)
            cell = cell.Parent!;
        var table = (TableLayoutPanel)cell.Parent;
        return table.GetControlFromPosition(column, table.GetRow(cell))!;
    }
}
