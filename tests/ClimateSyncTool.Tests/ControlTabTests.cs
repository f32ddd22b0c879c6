namespace ClimateSyncTool.Tests;

public class ControlTabTests
{
    /// <summary>
    /// Column 3 of each row holds the power button, and the row index is the zone number.
    /// </summary>
    private static Button Power(TableLayoutPanel table, int zone) => (Button)table.GetControlFromPosition(3, zone)!;

    [Fact]
    public void RowsShowTheLiveStateAndClicksReachTheDevice() => UiThread.Run(async () =>
    {
        using var ui = new DeviceUi();
        var control = ui.Add(ui.Generator.BuildControlTab());
        var table = Forms.ControlTable(control);
        await Forms.Until(() => Forms.Cell(table, 1, 9) == "18.6 °C", "the zone status from ls");

        // Zone1 ON ON Heat Auto 20.0C 18.6C 24.2C 19.4C 17.8C ----, Zone7 ... 1004
        Assert.Equal(new[] { "⏻ ON", "🔥 Heat", "🔁 Auto", "20 °C", "18.6 °C", "24.2 °C", "19.4 °C", "17.8 °C", "----" },
            new[] { 3, 5, 7, 8, 9, 10, 13, 14, 15 }.Select(column => Forms.Cell(table, 1, column)));
        Assert.Equal("1004", Forms.Cell(table, 7, 15));
        Assert.Equal("⏻ OFF", Forms.Cell(table, 4, 3));

        Forms.Click(Power(table, 4));
        ((ComboBox)table.GetControlFromPosition(8, 2)!).SelectedIndex = 25 - 5;
        Forms.Click(table.GetControlFromPosition(5, 2)!); // Cool -> Heat, sent after the 2 s debounce
        await Forms.Until(async () => (await ui.ZoneRowAsync(2)).Contains(" Heat "), "MODE to reach the device");
        Assert.StartsWith("Zone4 ON ", await ui.ZoneRowAsync(4));
        Assert.Contains(" 25.0C ", await ui.ZoneRowAsync(2));

        // Zone 1 is switched off directly on the device, so only a refresh can bring OFF into the
        // table.
        await ui.Client.SendCommandAsync("OFF1");
        // The refresh-interval combo is found as the only combo with seven items.
        var refresh = UiThread.All(control).OfType<ComboBox>().Single(combo => combo.Items.Count == 7);
        refresh.SelectedIndex = 0; // 10 seconds
        await Forms.Until(() => Forms.Cell(table, 1, 3) == "⏻ OFF", "the timer's refresh", 20);
        Assert.Equal("⏻ ON", Forms.Cell(table, 4, 3));
        Assert.Equal("🔥 Heat", Forms.Cell(table, 2, 5));
        Assert.Equal("25 °C", Forms.Cell(table, 2, 8));
    });

    [Fact]
    public void TemperatureUnitSwitchesTheRowsAndTheControlTab() => UiThread.Run(async () =>
    {
        using var ui = new DeviceUi();
        var table = Forms.ControlTable(ui.Add(ui.Generator.BuildControlTab()));
        var zone1 = ui.Add(ui.Generator.BuildZoneTab(1));
        await ui.Generator.LoadAllTabsAsync();
        await Forms.Until(() => Forms.Cell(table, 1, 9) == "18.6 °C", "the zone status from ls");
        var setpoint = (NumericUpDown)Forms.Editor(zone1, "Setpoint after power reset.");

        // Worked conversions: 18.6 °C × 9/5 + 32 = 65.48, shown as 65.5 °F; 20 °C gives 68 °F; the
        // reset setpoint of 21 °C gives 69.8 °F.
        ui.Generator.SetTemperatureUnit(true);
        Assert.Equal("65.5 °F", Forms.Cell(table, 1, 9));
        Assert.Equal("68 °F", Forms.Cell(table, 1, 8));
        Assert.Equal("°F", Forms.RowCell(zone1, "Setpoint after power reset.", 2).Text);
        Assert.Equal(69.8m, setpoint.Value);

        ui.Generator.SetTemperatureUnit(false);
        Assert.Equal("18.6 °C", Forms.Cell(table, 1, 9));
        Assert.Equal(21m, setpoint.Value);
        // Switching units only converts what is shown, so no WS write may reach the device.
        Assert.DoesNotContain(ui.Device.Log, line => line.Contains("> WS"));
    });
}
