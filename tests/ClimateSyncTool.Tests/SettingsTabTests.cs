/*
 * Checks that setting editors built by UiGenerator write to the device, read the value back and
 * show the status, and that DIP switch and network-mode registers lock the rows they govern. The
 * tests set and check registers directly through DeviceUi's client alongside the UI.
 */
namespace ClimateSyncTool.Tests;

public class SettingsTabTests
{
    /// <summary>
    /// A name box is the one text box with a 20-character limit on a zone tab or the common tab.
    /// </summary>
    private static TextBox NameBox(TabPage tab) =>
        UiThread.All(tab).OfType<TextBox>().Single(box => box.MaxLength == 20);

    [Fact]
    public void ChangesAreWrittenReadBackAndNamed() => UiThread.Run(async () =>
    {
        using var ui = new DeviceUi();
        var zone1 = ui.Add(ui.Generator.BuildZoneTab(1));
        var common = ui.Add(ui.Generator.BuildCommonTab());
        await ui.Generator.LoadAllTabsAsync();

        var lockCombo = (ComboBox)Forms.Editor(zone1, "Lock / Unlock Zone operation");
        // Register 114 holds 0 on the device, so the lock combo shows 0 after loading.
        Assert.Equal(0, lockCombo.SelectedValue);
        var root = (Panel)zone1.Controls[0];
        root.AutoScrollMinSize = System.Drawing.Size.Empty; // stale: a combo's new width sets the tab's scroll width again
        lockCombo.SelectedValue = 1;
        Assert.True(root.AutoScrollMinSize.Width > 0);
        ((NumericUpDown)Forms.Editor(zone1, "Room Sensor B-Value")).Value = 4100;
        // Each change is written: the lock combo as single register 114, the B-value as double
        // register 120.
        await Forms.Until(async () => await ui.Client.ReadSingleAsync(114) == 1, "WS114,1");
        await Forms.Until(async () => await ui.Client.ReadDoubleAsync(120) == 4100, "WD120,4100");
        // Column 3 is the row's status cell, which shows OK once the value was read back.
        await Forms.Until(() => Forms.RowCell(zone1, "Room Sensor B-Value", 3).Text == "OK", "the read-back");
        Assert.Contains(ui.Device.Log, line => line.Contains("> WD120,4100"));
        Assert.Equal("OK", Forms.RowCell(zone1, "Lock / Unlock Zone operation", 3).Text);

        // The common name is typed while zone 1's name awaits its reply (3 s): its reply leaves the typed text.
        NameBox(zone1).Text = "Hall";
        // The box is disabled while its name is being sent and enabled again on the reply.
        await Forms.Until(() => !NameBox(zone1).Enabled, "the zone name to be sent");
        // The common name is typed 2.3 s into the 3 s wait, so zone 1's reply arrives after it.
        await Task.Delay(2300);
        NameBox(common).Text = "Shed";
        await Forms.Until(() => NameBox(zone1).Enabled, "the zone name's reply");
        Assert.Equal("Shed", NameBox(common).Text);
        await Forms.Until(async () =>
        {
            // Both names must be saved on the device, as NAMEL reads them back.
            var names = await ui.Client.RequestLinesAsync("NAMEL", 9, TimeSpan.FromSeconds(3));
            return names.Contains("Zone 1 name: Hall") && names.Contains("ClimateSync name: Shed");
        }, "the names to be saved");
        await Forms.Until(() => UiThread.All(zone1).OfType<Label>().Any(label => label.Text == "OK" && label.Parent is FlowLayoutPanel),
            "the name status");
    });

    [Fact]
    public void DipSwitchesLockTheirRowsAndSwitchesRefreshReReads() => UiThread.Run(async () =>
    {
        using var ui = new DeviceUi();
        await ui.Client.WriteSingleAsync(102, 0); // SWZ1-2 off: no floor limit for zone 1
        await ui.Client.WriteSingleAsync(70, 1);  // static IP: the address rows unlock
        var zone1 = ui.Add(ui.Generator.BuildZoneTab(1));
        var common = ui.Add(ui.Generator.BuildCommonTab());
        var switches = ui.Add(ui.Generator.BuildSwitchesTab());
        await ui.Generator.LoadAllTabsAsync();

        // With SWZ1-2 off, the floor-limit rows show not applicable and are disabled.
        var floorLimit = (ComboBox)Forms.Editor(zone1, "Floor Limit to follow");
        Assert.Equal("N/A (SWZ1-2 is off)", floorLimit.Text);
        Assert.False(floorLimit.Enabled);
        Assert.False(Forms.Editor(zone1, "Individual Floor Temperature Limit (cut-off)").Enabled);
        // The IP fields, the text boxes with a 15-character limit, are enabled because register 70
        // was set to 1.
        Assert.True(UiThread.All(common).OfType<TextBox>().Where(box => box.MaxLength == 15).All(box => box.Enabled));

        // Written behind the UI's back, so only the refresh button can bring 5 into the rotary
        // editor.
        await ui.Client.WriteSingleAsync(27, 5);
        Forms.Click(UiThread.All(switches).OfType<Button>().Single(button => button.Text == "Refresh values"));
        var rotary = (ComboBox)Forms.Editor(switches, "ClimateSync Network Address");
        await Forms.Until(() => Equals(rotary.SelectedValue, 5), "the switches to be read again");
    });
}
