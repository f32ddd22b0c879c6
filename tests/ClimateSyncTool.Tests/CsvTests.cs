namespace ClimateSyncTool.Tests;

public class CsvTests
{
    /// <summary>
    /// The eleven columns every row must follow; export writes this header line first.
    /// </summary>
    private static readonly string[] Header = { "Scope", "Zone", "Group", "Parameter", "Key", "Address", "Width", "Units", "Value", "RawValue", "Description" };

    [Fact]
    public async Task ExportOfTheDemoDataHoldsDeviceNamesAndOneRowPerSetting()
    {
        var path = Path.GetTempFileName();
        // Only zone 2 gets a real name, so its row can be told apart from the seven "----" rows.
        var names = Enumerable.Range(1, 8).ToDictionary(zone => zone, zone => zone == 2 ? "Bedroom" : "----");
        var info = new CsvSettingsSerializer.DeviceInfo("F0:2A:2B:8A:00:F6", "0.1.80.11(T)", 0, "Showroom", names);

        await CsvSettingsSerializer.ExportAsync(path, new DemoClimateSyncClient(DemoClimateSyncData.CreateDefault()), _ => { }, info);

        var lines = File.ReadAllLines(path);
        Assert.Equal(string.Join(",", Header), lines[0]);
        // The four device-info rows follow the header directly; the 0 passed in the DeviceInfo
        // comes out as M1 in the ID row.
        Assert.Equal(new[]
        {
            "Device,,Info,MAC Address,,,,,F0:2A:2B:8A:00:F6,,",
            "Device,,Info,Firmware Version,,,,,0.1.80.11(T),,",
            "Device,,Info,ClimateSync ID,,,,,M1,,",
            "Device,,Info,ClimateSync Name,,,,,Showroom,,",
        }, lines.Skip(1).Take(4));
        Assert.Contains("Zone,2,Info,Zone Name,,,,,Bedroom,,", lines);
        Assert.Equal(8, lines.Count(line => line.Contains(",Zone Name,")));
        Assert.Contains("Common,,Modbus Lines Activation and setup,Line 3 State,c.line3.type,14,Single,,Slave,0,", lines);
        Assert.Contains("Zone,1,Reset State && Lock,Lock / Unlock Zone operation,z.lock,114,Single,,Unlocked,0,Locks local user control.", lines);
        Assert.Contains("Zone,4,Heat Demand Hysteresis,Heat ON Hysteresis,z.hys.on,444,Single,°C,1.0,10,", lines);
        // Common items appear once, zone items once per zone (8 times), and switch items 8 times
        // when they are zone parameters and once otherwise.
        var settingRows = SettingsCatalog.CommonGroups.Sum(g => g.Items.Count) + 8 * SettingsCatalog.ZoneGroups.Sum(g => g.Items.Count)
            + SettingsCatalog.SwitchGroups.SelectMany(g => g.Items).Sum(item => item.IsZoneParam ? 8 : 1);
        // Zone Name rows also start with "Zone," and are excluded so that only setting rows are
        // counted.
        Assert.Equal(settingRows, lines.Count(line => line.StartsWith("Common,") || (line.StartsWith("Zone,") && !line.Contains(",Zone Name,"))));
        File.Delete(path);
    }

    [Fact]
    public async Task ImportWritesTheChangedValuesAndNamesAndSkipsTheRest()
    {
        using var device = new StandInDevice();
        var (session, client) = device.Connect();
        using var _ = session;
        var path = Path.GetTempFileName();
        // Six data rows: a name, a label-only value, a raw value, an unchanged value, an
        // unparseable value and an unknown key.
        File.WriteAllLines(path, new[]
        {
            string.Join(",", Header),
            "Zone,3,Info,Zone Name,,,,,Den,,",
            "Zone,1,Reset State && Lock,Lock / Unlock Zone operation,z.lock,114,Single,,Locked,,",              // label, no raw
            "Zone,2,Reset State && Lock,Setpoint after power reset.,z.reset.setpoint,212,Single,°C,26,26,",   // raw
            "Zone,2,Reset State && Lock,Fan speed after power reset.,z.reset.fan,213,Single,,Auto,3,",        // unchanged
            "Zone,4,Heat Demand Hysteresis,Heat ON Hysteresis,z.hys.on,444,Single,°C,abc,,",                  // unparseable
            "Zone,1,Nothing,Nothing,z.nothing,199,Single,,1,1,",                                             // unknown key
        });
        var log = new List<string>();

        var result = await CsvSettingsSerializer.ImportAsync(path, client, log.Add);

        // The first count, 6, equals the number of data rows in the file.
        Assert.Equal(new ImportResult(6, 2, 3), result);
        // The row for 114 had no raw value, so "Locked" had to be turned into the raw 1 through
        // its label.
        Assert.Equal(1, await client.ReadSingleAsync(114));
        Assert.Equal(26, await client.ReadSingleAsync(212));
        Assert.Contains("Zone 3 name: Den", await client.RequestLinesAsync("NAMEL", 9, TimeSpan.FromSeconds(3)));
        Assert.Contains(log, line => line.Contains("CSV=(unparseable)"));
        Assert.Contains(log, line => line.Contains("Unknown key 'z.nothing'"));
        // The device log proves that the unchanged row (213) and the unparseable row (444) sent no
        // write.
        Assert.DoesNotContain(device.Log, line => line.Contains("WS213") || line.Contains("WS444"));
        File.Delete(path);
    }
}
