/*
 * Runs MainForm in demo mode. It calls the form's button handlers by name through Forms.Call,
 * waits until the thirteen tabs show the demo data, and checks the demo log. Terminal commands are
 * then sent, and the test confirms that each one shows up in the matching editor, Control cell or
 * log line. Leaving demo mode must bring back the placeholder Control tab, the Terminal tab and
 * the idle status.
 */
namespace ClimateSyncTool.Tests;

public class DemoModeTests
{
    [Fact]
    public void DemoFillsTheTabsAnswersTheTerminalAndExitRestoresThePlaceholders() => UiThread.Run(async () =>
    {
        using var form = NetworkTests.NewMainForm();
        var tabs = Forms.Find<TabControl>(form, "tabs");
        Forms.Call(form, "btnDemo_Click", form, EventArgs.Empty);
        // All four conditions are waited on together, because the tabs are added and filled over
        // time rather than in one step.
        await Forms.Until(() => tabs.TabPages.Count == 13
                                && Forms.Tab(tabs, "Control").Controls.Find("chkLoggingEnabled", true).Length == 1
                                && Forms.Cell(Forms.ControlTable(Forms.Tab(tabs, "Control")), 1, 9) == "21.6 °C"
                                && Forms.Editor(Forms.Tab(tabs, "Common"), "Line 3 State").Text == "Slave",
            "the demo tabs");

        // Zone 3 of the demo: Cool, Medium, setpoint 23, room 24.2, floor 27.4 (alert), error 0451
        var control = Forms.ControlTable(Forms.Tab(tabs, "Control"));
        Assert.Equal(new[] { "⏻ ON", "❄ Cool", "🌬 Medium", "23 °C", "24.2 °C", "27.4 °C", "0451" },
            new[] { 3, 5, 7, 8, 9, 10, 15 }.Select(column => Forms.Cell(control, 3, column)));
        Assert.StartsWith("MAC: F0:2A:2B:8A:00:F6    Firmware: 0.1.80.11(T)", Forms.Find<Label>(form, "lblFirmwareInfo").Text);
        Assert.Equal("AC AUTO", Forms.Editor(Forms.Tab(tabs, "Switches"), "Heat Source for AUTO Mode").Text);
        var log = Forms.Find<TextBox>(form, "txtLog");
        await Forms.Until(() => log.Text.Contains("[WARN] Basement filter service reminder."), "the demo log");

        var command = Forms.Find<TextBox>(form, "txtCommand");
        // This sets register 114 of zone 1 (its lock) to 1, which the Zone 1 editor must then show
        // as Locked.
        command.Text = "WS114,1";
        Forms.Call(form, "btnSend_Click", form, EventArgs.Empty);
        await Forms.Until(() => Forms.Editor(Forms.Tab(tabs, "Zone 1"), "Lock / Unlock Zone operation").Text == "Locked",
            "the demo write in its editor");
        // OFF1 has no register, so the change can only show through the demo's zone status on the
        // Control tab.
        command.Text = "OFF1";
        Forms.Call(form, "btnSend_Click", form, EventArgs.Empty);
        await Forms.Until(() => Forms.Cell(Forms.ControlTable(Forms.Tab(tabs, "Control")), 1, 3) == "⏻ OFF",
            "the demo zone command on the Control tab");
        command.Text = "ST4,18"; // Basement, Heat, room 18.9 °C: above the setpoint, so nothing to do
        Forms.Call(form, "btnSend_Click", form, EventArgs.Empty);
        await Forms.Until(() => Forms.Cell(Forms.ControlTable(Forms.Tab(tabs, "Control")), 4, 8) == "18 °C", "the demo setpoint");
        // Changing the setpoint must not turn zone 4's power on, so its cell stays OFF.
        Assert.Equal("⏻ OFF", Forms.Cell(Forms.ControlTable(Forms.Tab(tabs, "Control")), 4, 3));
        command.Text = "RS114";
        Forms.Call(form, "btnSend_Click", form, EventArgs.Empty);
        // A terminal read is logged as the command followed by "=" and the value that the earlier
        // write set.
        await Forms.Until(() => log.Text.Contains("RS114 = 1"), "the demo read");

        // After exit, the Control tab holds the recording-analysis button again, tab 12 is
        // Terminal, and the status label is back to idle.
        Forms.Call(form, "btnExitDemo_Click", form, EventArgs.Empty);
        Assert.Single(Forms.Tab(tabs, "Control").Controls.Find("btnAnalyseRecording", true));
        Assert.Equal("Terminal", tabs.TabPages[12].Text);
        Assert.Equal("Status: Idle", Forms.Find<Label>(form, "lblStatus").Text);
    });
}
