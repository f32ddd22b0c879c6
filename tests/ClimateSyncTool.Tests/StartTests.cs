/*
 * Checks that a new MainForm, before any device connects, shows the thirteen placeholder tabs in
 * order and a port list saying no ports were found.
 */
namespace ClimateSyncTool.Tests;

public class StartTests
{
    [Fact]
    public void MainFormOpensWithThePlaceholderTabs() => UiThread.Run(() =>
    {
        ApplicationConfiguration.Initialize();
        using var form = new MainForm();

        var tabs = (TabControl)form.Controls.Find("tabs", true).Single();
        var titles = tabs.TabPages.Cast<TabPage>().Select(page => page.Text).ToArray();

        Assert.Equal(
            new[] { "Control", "Zone 1", "Zone 2", "Zone 3", "Zone 4", "Zone 5", "Zone 6", "Zone 7", "Zone 8", "Common", "Switches", "Firmware", "Terminal" },
            titles);
        var ports = (ComboBox)form.Controls.Find("cmbPorts", true).Single();
        Assert.Equal("No ClimateSync ports found", ports.Text);
        // The body is synchronous, so it hands UiThread.Run a completed task.
        return Task.CompletedTask;
    });
}
