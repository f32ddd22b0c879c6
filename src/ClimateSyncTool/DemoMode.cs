/*
 * Supplies the data behind the tool's demo mode: plain classes for zones, devices, log entries and
 * system controls, a seeder that builds a map from parameter address to value, and a store that
 * keeps one on/off flag in a JSON file under local application data. The seeder fills one
 * dictionary in passes, and a later pass overwrites any address an earlier one set. The store's
 * two methods share only the file path, and callers never see their I/O or parse failures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace ClimateSyncTool;

public sealed class DemoZone
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal TemperatureCelsius { get; set; }
    public int HumidityPercent { get; set; }
    public int SetpointCelsius { get; set; }
    public string HvacMode { get; set; } = string.Empty;
    public string FanMode { get; set; } = string.Empty;
    public string Occupancy { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool ScheduleEnabled { get; set; }
    public decimal FloorTempCelsius { get; set; }
    public decimal RcTempCelsius { get; set; }
    public decimal AcTempCelsius { get; set; }
    public string ErrorCode { get; set; } = "----";
    public bool HasAlert { get; set; }
}

public sealed class DemoDevice
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string FirmwareVersion { get; set; } = string.Empty;
    public bool Online { get; set; }
    public DateTimeOffset LastSeen { get; set; }
    public string SignalQuality { get; set; } = string.Empty;
    public string Health { get; set; } = string.Empty;
    public List<string> Alerts { get; set; } = new();
    public string MacAddress { get; set; } = string.Empty;
}

public sealed class DemoLogEntry
{
    public DateTimeOffset Timestamp { get; set; }
    public string Level { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}

public sealed class DemoSystemControls
{
    public string SystemMode { get; set; } = "Auto";
    public bool EcoMode { get; set; }
    public bool AwayMode { get; set; }
    public int SetpointMin { get; set; }
    public int SetpointMax { get; set; }
    public bool HumidityControlEnabled { get; set; }
    public bool LockoutEnabled { get; set; }
    public bool MaintenanceReminderEnabled { get; set; }
}

internal static class DemoParameterSeeder
{
    /// <summary>
    /// Because the dictionary indexer replaces existing keys, duplicate addresses never throw, and
    /// the last pass to touch an address decides its value.
    /// </summary>
    public static Dictionary<int, int> BuildDefaultParameters(List<DemoZone> zones)
    {
        var values = new Dictionary<int, int>();

        // Zones 1 to 8 are always seeded, whether or not the zones list contains them.
        for (var zone = 1; zone <= 8; zone++)
        {
            foreach (var address in SettingsCatalog.GetAllZoneAddresses(zone))
            {
                values[address] = 0;
            }
        }

        foreach (var address in SettingsCatalog.GetAllCommonAddresses())
        {
            values[address] = 0;
        }

        foreach (var switchItem in SettingsCatalog.SwitchGroups.SelectMany(group => group.Items))
        {
            var address = switchItem.ComputeAddress(1);
            // A switch with null or empty Options gets 0; otherwise it takes the value of its
            // first option.
            values[address] = switchItem.Options?.FirstOrDefault()?.Value ?? 0;
        }

        // Ids outside 1 to 8 are ignored by the loop below, and repeated ids collapse in the set.
        var availableZones = new HashSet<int>(zones.Select(z => z.Id));
        for (var zone = 1; zone <= 8; zone++)
        {
            // Addresses are zone * 100 plus an offset. For zone 3 this gives 301 (1 if a zone with
            // Id 3 exists, else 0), 302 set to 1 and 303 set to 0; only zone 4 gets 1 at its 403.
            var zoneEnableAddress = zone * 100 + 1;
            values[zoneEnableAddress] = availableZones.Contains(zone) ? 1 : 0;

            var floorLimitDipAddress = zone * 100 + 2;
            values[floorLimitDipAddress] = zone == 3 ? 1 : 0;

            var heatingTypeDipAddress = zone * 100 + 3;
            values[heatingTypeDipAddress] = zone == 4 ? 1 : 0;
        }

        // These fixed entries are written last, so they replace anything an earlier pass wrote at
        // the same addresses.
        values[19] = 1;
        values[21] = 1;
        values[24] = 1;
        values[26] = 1;
        values[40] = 34;
        values[27] = 2;

        return values;
    }
}

public static class DemoModeStore
{
    /// <summary>
    /// Only SetEnabled creates this folder; IsEnabled just reads the file.
    /// </summary>
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ClimateSyncTool",
        "demo-mode.json");

    /// <summary>
    /// Returns false when the file is missing, unreadable or malformed, or deserializes to null,
    /// and it never throws.
    /// </summary>
    public static bool IsEnabled()
    {
        try
        {
            if (!File.Exists(StorePath))
            {
                return false;
            }

            var json = File.ReadAllText(StorePath);
            var parsed = JsonSerializer.Deserialize<DemoModeState>(json);
            return parsed?.DemoEnabled ?? false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Rewrites the whole file each time, for example {"DemoEnabled":true}. Any failure is
    /// swallowed without telling the caller, so IsEnabled may keep returning the old value.
    /// </summary>
    public static void SetEnabled(bool enabled)
    {
        try
        {
            var folder = Path.GetDirectoryName(StorePath);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                Directory.CreateDirectory(folder);
            }

            var state = new DemoModeState { DemoEnabled = enabled };
            var json = JsonSerializer.Serialize(state);
            File.WriteAllText(StorePath, json);
        }
        catch
        {
        }
    }

    private sealed class DemoModeState
    {
        public bool DemoEnabled { get; set; }
    }
}
