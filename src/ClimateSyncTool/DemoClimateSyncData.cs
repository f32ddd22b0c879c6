/*
 * Builds an in-memory sample of one climate controller: its device record, zones, system controls,
 * named toggles, an address-to-integer parameter table and a log list. It can also render the
 * zones as a fixed-width text table. CreateDefault is the only way to get an instance: it fills
 * the device and zones from initializers, asks DemoParameterSeeder for a base parameter table,
 * lays the rows of the embedded CSV over that table, then writes seed log entries.
 * UpdateZoneSetpoint, BuildZoneStatusLines and AddLog all serialize on one private lock. The table
 * renderer works in two passes: it first measures each column's width over every row, then pads or
 * centers each cell to that width.
 */
using System.Globalization;

namespace ClimateSyncTool;

/// <summary>
/// The public properties hand out the live collections and objects, so changes made through them
/// bypass _sync; only the three locking methods below coordinate with each other.
/// </summary>
public sealed class DemoClimateSyncData
{
    /// <summary>
    /// Private, so no outside code can take this monitor; UpdateZoneSetpoint, BuildZoneStatusLines
    /// and AddLog contend only with each other through it.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// Private so CreateDefault is the only factory; the arguments are stored as given, so the
    /// collections built there become the instance's live state.
    /// </summary>
    private DemoClimateSyncData(
        DemoDevice device,
        List<DemoZone> zones,
        DemoSystemControls controls,
        Dictionary<string, bool> toggles,
        Dictionary<int, int> parameters,
        List<DemoLogEntry> logs)
    {
        // No null checks are made here; every caller is CreateDefault, which always passes freshly
        // built, non-null values.
        Device = device;
        Zones = zones;
        Controls = controls;
        Toggles = toggles;
        Parameters = parameters;
        Logs = logs;
    }

    public DemoDevice Device { get; }
    public List<DemoZone> Zones { get; }
    public DemoSystemControls Controls { get; }
    /// <summary>
    /// Keys compare case-insensitively because CreateDefault builds this dictionary with
    /// OrdinalIgnoreCase, so "eco mode" and "Eco Mode" reach the same entry.
    /// </summary>
    public Dictionary<string, bool> Toggles { get; }
    /// <summary>
    /// Maps a register address, as read from the CSV Address column, to its integer raw value; for
    /// example address 144 ends up holding 10 for the zone 1 Heat ON Hysteresis row whose display
    /// value is 1.0.
    /// </summary>
    public Dictionary<int, int> Parameters { get; }
    /// <summary>
    /// Plain List, so ordering is insertion order: seed entries first, then whatever AddLog
    /// appends.
    /// </summary>
    public List<DemoLogEntry> Logs { get; }

    /// <summary>
    /// Embedded seed table read only by ApplyCsvOverrides, with the first line as header and
    /// columns found by header name. Reordering columns is harmless as long as the names stay.
    /// Value holds display text and RawValue the integer that gets stored; rows where neither
    /// parses as an integer change nothing. As a raw string literal, the doubled ampersands and
    /// doubled quotes are literal text; the quote pairs are resolved later by ParseCsvLine.
    /// </summary>
    private const string DemoSeedCsv = """
Scope,Zone,Group,Parameter,Key,Address,Width,Units,Value,RawValue,Description
Device,,Info,MAC Address,,,,,F0:2A:2B:8A:00:F6,,
Device,,Info,Firmware Version,,,,,0.1.80.11(T),,
Device,,Info,ClimateSync ID,,,,,M1,,
Common,,Modbus Lines Activation and setup,Line 1 State,c.line1.type,12,Single,,Unused,2,
Common,,Modbus Lines Activation and setup,Line 2 State,c.line2.type,13,Single,,Unused,2,
Common,,Modbus Lines Activation and setup,Line 3 State,c.line3.type,14,Single,,Slave,0,
Common,,Modbus Lines Activation and setup,Line 1 Application Type (if Master),c.line1.table,15,Single,,CG5,3,
Common,,Modbus Lines Activation and setup,Line 2 Application Type (if Master),c.line2.table,16,Single,,0,0,
Common,,Modbus Lines Activation and setup,Line 3 Application Type (if Master),c.line3.table,17,Single,,0,0,
Common,,Automation Heat Command Target,"Target heat source for ""HEAT"" Command",c.heatcmd.target,28,Single,,HAUX (Radiant floor / radiator),0,
Common,,Global Floor Limit Reactivation Drop,°C Drop below limit before relay on again,c.floorLimit.drop,41,Single,°C,2,2,
Common,,Network Settings,Network Mode,c.network.mode,70,Single,,DHCP,0,
Common,,Network Settings,IP Address,c.network.ip,71,Single,,192,192,
Common,,Network Settings,IP Address,c.network.ip,72,Single,,168,168,
Common,,Network Settings,IP Address,c.network.ip,73,Single,,1,1,
Common,,Network Settings,IP Address,c.network.ip,74,Single,,100,100,
Common,,Network Settings,Subnet Mask,c.network.subnet,79,Single,,255,255,
Common,,Network Settings,Subnet Mask,c.network.subnet,80,Single,,255,255,
Common,,Network Settings,Subnet Mask,c.network.subnet,81,Single,,255,255,
Common,,Network Settings,Subnet Mask,c.network.subnet,82,Single,,0,0,
Common,,Network Settings,Default Gateway,c.network.gateway,75,Single,,192,192,
Common,,Network Settings,Default Gateway,c.network.gateway,76,Single,,168,168,
Common,,Network Settings,Default Gateway,c.network.gateway,77,Single,,1,1,
Common,,Network Settings,Default Gateway,c.network.gateway,78,Single,,1,1,
Zone,1,Reset State && Lock,Operation state after power reset,z.reset.opstate,110,Single,,OFF,0,Defines if zone returns OFF/ON after restart.
Zone,1,Reset State && Lock,Operation mode after power reset.,z.reset.mode,111,Single,,HAUX (Radiant),4,
Zone,1,Reset State && Lock,Setpoint after power reset.,z.reset.setpoint,112,Single,°C,23,23,
Zone,1,Reset State && Lock,Fan speed after power reset.,z.reset.fan,113,Single,,Low,0,
Zone,1,Reset State && Lock,Lock / Unlock Zone operation,z.lock,114,Single,,Unlocked,0,Locks local user control.
Zone,1,Heating Application Type,Zone Application Type (when DIP switch SWZ*-3=ON),z.apptype,118,Single,,Electric UFH,1,
Zone,1,Heat Demand Hysteresis,Heat ON Hysteresis,z.hys.on,144,Single,°C,1.0,10,
Zone,1,Heat Demand Hysteresis,Heat OFF Hysteresis,z.hys.off,145,Single,°C,0.0 °C,0,
Zone,1,ClimateSync AUTO Mode,ΔT to COOL (Changeover Deadband),z.auto.deltaCool,147,Single,°C,3.0,30,
Zone,1,ClimateSync AUTO Mode,ΔT to HEAT (Changeover Deadband),z.auto.deltaHeat,148,Single,°C,3.0,30,
Zone,1,ClimateSync AUTO Mode,Judgment to heat below ON hysteresis,z.auto.judgement,149,Single,°C,0.1,1,
Zone,1,Temperature Sensor resistance and B value,Room Sensor Resistance (Nominal),z.sensor.roomR,119,Single,,10kΩ,10,
Zone,1,Temperature Sensor resistance and B value,Room Sensor B-Value,z.sensor.roomB,120,Double,,3880,3880,
Zone,1,Temperature Sensor resistance and B value,Floor Sensor Resistance (Nominal),z.sensor.floorR,122,Single,,10kΩ,10,
Zone,1,Temperature Sensor resistance and B value,Floor Sensor B-Value,z.sensor.floorB,123,Double,,3880,3880,
Zone,1,Room Temperature Source,Room Temperature Source Selection,z.temp.source,138,Single,,UFH & AC by ClimateSync sensor,0,
Zone,1,Floor Temperature Limit,Enable Individual Floor Limit,z.floorLimit.enableIndividual,126,Single,,Use global (rotary),0,
Zone,1,Floor Temperature Limit,Individual Floor Temperature Limit (cut-off),z.floorLimit.limitTemp,127,Single,°C,27,27,
Zone,1,Floor Temperature Limit,Individual °C Drop below limit before relay on again,z.floorLimit.dropBeforeReOn,128,Single,°C,1,1,
Zone,1,Freeze Protection,Enable Freeze Protection,z.freeze.enable,151,Single,,Disabled,0,
Zone,1,Freeze Protection,Trigger Temperature,z.freeze.trigger,152,Single,°C,5,5,
Zone,1,Freeze Protection,Deactivate Temperature,z.freeze.deactivate,153,Single,°C,12,12,
Zone,1,Freeze Protection,Heat Source,z.freeze.heatSource,154,Single,,Floor heating,0,
Zone,1,Setback (Overheat Protection),Enable Setback,z.setback.enable,155,Single,,Disabled,0,
Zone,1,Setback (Overheat Protection),Trigger Temperature,z.setback.trigger,156,Single,°C,30,30,
Zone,1,Setback (Overheat Protection),Deactivate Temperature,z.setback.deactivate,157,Single,°C,26,26,
Zone,1,Room Temperature Setpoint Range,Minimum Allowed Setpoint,z.range.min,135,Single,°C,5,5,
Zone,1,Room Temperature Setpoint Range,Maximum Allowed Setpoint,z.range.max,136,Single,°C,35,35,
Zone,2,Reset State && Lock,Operation state after power reset,z.reset.opstate,210,Single,,OFF,0,Defines if zone returns OFF/ON after restart.
Zone,2,Reset State && Lock,Operation mode after power reset.,z.reset.mode,211,Single,,HAUX (Radiant),4,
Zone,2,Reset State && Lock,Setpoint after power reset.,z.reset.setpoint,212,Single,°C,23,23,
Zone,2,Reset State && Lock,Fan speed after power reset.,z.reset.fan,213,Single,,Low,0,
Zone,2,Reset State && Lock,Lock / Unlock Zone operation,z.lock,214,Single,,Unlocked,0,Locks local user control.
Zone,2,Heating Application Type,Zone Application Type (when DIP switch SWZ*-3=ON),z.apptype,218,Single,,Electric UFH,1,
Zone,2,Heat Demand Hysteresis,Heat ON Hysteresis,z.hys.on,244,Single,°C,1.0,10,
Zone,2,Heat Demand Hysteresis,Heat OFF Hysteresis,z.hys.off,245,Single,°C,0.0 °C,0,
Zone,2,ClimateSync AUTO Mode,ΔT to COOL (Changeover Deadband),z.auto.deltaCool,247,Single,°C,3.0,30,
Zone,2,ClimateSync AUTO Mode,ΔT to HEAT (Changeover Deadband),z.auto.deltaHeat,248,Single,°C,3.0,30,
Zone,2,ClimateSync AUTO Mode,Judgment to heat below ON hysteresis,z.auto.judgement,249,Single,°C,0.1,1,
Zone,2,Temperature Sensor resistance and B value,Room Sensor Resistance (Nominal),z.sensor.roomR,219,Single,,10kΩ,10,
Zone,2,Temperature Sensor resistance and B value,Room Sensor B-Value,z.sensor.roomB,220,Double,,3880,3880,
Zone,2,Temperature Sensor resistance and B value,Floor Sensor Resistance (Nominal),z.sensor.floorR,222,Single,,10kΩ,10,
Zone,2,Temperature Sensor resistance and B value,Floor Sensor B-Value,z.sensor.floorB,223,Double,,3880,3880,
Zone,2,Room Temperature Source,Room Temperature Source Selection,z.temp.source,238,Single,,UFH & AC by ClimateSync sensor,0,
Zone,2,Floor Temperature Limit,Enable Individual Floor Limit,z.floorLimit.enableIndividual,226,Single,,Use global (rotary),0,
Zone,2,Floor Temperature Limit,Individual Floor Temperature Limit (cut-off),z.floorLimit.limitTemp,227,Single,°C,27,27,
Zone,2,Floor Temperature Limit,Individual °C Drop below limit before relay on again,z.floorLimit.dropBeforeReOn,228,Single,°C,1,1,
Zone,2,Freeze Protection,Enable Freeze Protection,z.freeze.enable,251,Single,,Disabled,0,
Zone,2,Freeze Protection,Trigger Temperature,z.freeze.trigger,252,Single,°C,5,5,
Zone,2,Freeze Protection,Deactivate Temperature,z.freeze.deactivate,253,Single,°C,12,12,
Zone,2,Freeze Protection,Heat Source,z.freeze.heatSource,254,Single,,Floor heating,0,
Zone,2,Setback (Overheat Protection),Enable Setback,z.setback.enable,255,Single,,Disabled,0,
Zone,2,Setback (Overheat Protection),Trigger Temperature,z.setback.trigger,256,Single,°C,30,30,
Zone,2,Setback (Overheat Protection),Deactivate Temperature,z.setback.deactivate,257,Single,°C,26,26,
Zone,2,Room Temperature Setpoint Range,Minimum Allowed Setpoint,z.range.min,235,Single,°C,5,5,
Zone,2,Room Temperature Setpoint Range,Maximum Allowed Setpoint,z.range.max,236,Single,°C,35,35,
Zone,3,Reset State && Lock,Operation state after power reset,z.reset.opstate,310,Single,,OFF,0,Defines if zone returns OFF/ON after restart.
Zone,3,Reset State && Lock,Operation mode after power reset.,z.reset.mode,311,Single,,HAUX (Radiant),4,
Zone,3,Reset State && Lock,Setpoint after power reset.,z.reset.setpoint,312,Single,°C,23,23,
Zone,3,Reset State && Lock,Fan speed after power reset.,z.reset.fan,313,Single,,Low,0,
Zone,3,Reset State && Lock,Lock / Unlock Zone operation,z.lock,314,Single,,Unlocked,0,Locks local user control.
Zone,3,Heating Application Type,Zone Application Type (when DIP switch SWZ*-3=ON),z.apptype,318,Single,,Electric UFH,1,
Zone,3,Heat Demand Hysteresis,Heat ON Hysteresis,z.hys.on,344,Single,°C,1.0,10,
Zone,3,Heat Demand Hysteresis,Heat OFF Hysteresis,z.hys.off,345,Single,°C,0.0 °C,0,
Zone,3,ClimateSync AUTO Mode,ΔT to COOL (Changeover Deadband),z.auto.deltaCool,347,Single,°C,3.0,30,
Zone,3,ClimateSync AUTO Mode,ΔT to HEAT (Changeover Deadband),z.auto.deltaHeat,348,Single,°C,3.0,30,
Zone,3,ClimateSync AUTO Mode,Judgment to heat below ON hysteresis,z.auto.judgement,349,Single,°C,0.1,1,
Zone,3,Temperature Sensor resistance and B value,Room Sensor Resistance (Nominal),z.sensor.roomR,319,Single,,10kΩ,10,
Zone,3,Temperature Sensor resistance and B value,Room Sensor B-Value,z.sensor.roomB,320,Double,,3880,3880,
Zone,3,Temperature Sensor resistance and B value,Floor Sensor Resistance (Nominal),z.sensor.floorR,322,Single,,10kΩ,10,
Zone,3,Temperature Sensor resistance and B value,Floor Sensor B-Value,z.sensor.floorB,323,Double,,3880,3880,
Zone,3,Room Temperature Source,Room Temperature Source Selection,z.temp.source,338,Single,,UFH & AC by ClimateSync sensor,0,
Zone,3,Floor Temperature Limit,Enable Individual Floor Limit,z.floorLimit.enableIndividual,326,Single,,Use global (rotary),0,
Zone,3,Floor Temperature Limit,Individual Floor Temperature Limit (cut-off),z.floorLimit.limitTemp,327,Single,°C,27,27,
Zone,3,Floor Temperature Limit,Individual °C Drop below limit before relay on again,z.floorLimit.dropBeforeReOn,328,Single,°C,1,1,
Zone,3,Freeze Protection,Enable Freeze Protection,z.freeze.enable,351,Single,,Disabled,0,
Zone,3,Freeze Protection,Trigger Temperature,z.freeze.trigger,352,Single,°C,5,5,
Zone,3,Freeze Protection,Deactivate Temperature,z.freeze.deactivate,353,Single,°C,12,12,
Zone,3,Freeze Protection,Heat Source,z.freeze.heatSource,354,Single,,Floor heating,0,
Zone,3,Setback (Overheat Protection),Enable Setback,z.setback.enable,355,Single,,Disabled,0,
Zone,3,Setback (Overheat Protection),Trigger Temperature,z.setback.trigger,356,Single,°C,30,30,
Zone,3,Setback (Overheat Protection),Deactivate Temperature,z.setback.deactivate,357,Single,°C,26,26,
Zone,3,Room Temperature Setpoint Range,Minimum Allowed Setpoint,z.range.min,335,Single,°C,5,5,
Zone,3,Room Temperature Setpoint Range,Maximum Allowed Setpoint,z.range.max,336,Single,°C,35,35,
Zone,4,Reset State && Lock,Operation state after power reset,z.reset.opstate,410,Single,,OFF,0,Defines if zone returns OFF/ON after restart.
Zone,4,Reset State && Lock,Operation mode after power reset.,z.reset.mode,411,Single,,HAUX (Radiant),4,
Zone,4,Reset State && Lock,Setpoint after power reset.,z.reset.setpoint,412,Single,°C,23,23,
Zone,4,Reset State && Lock,Fan speed after power reset.,z.reset.fan,413,Single,,Low,0,
Zone,4,Reset State && Lock,Lock / Unlock Zone operation,z.lock,414,Single,,Unlocked,0,Locks local user control.
Zone,4,Heating Application Type,Zone Application Type (when DIP switch SWZ*-3=ON),z.apptype,418,Single,,Electric UFH,1,
Zone,4,Heat Demand Hysteresis,Heat ON Hysteresis,z.hys.on,444,Single,°C,1.0,10,
Zone,4,Heat Demand Hysteresis,Heat OFF Hysteresis,z.hys.off,445,Single,°C,0.0 °C,0,
Zone,4,ClimateSync AUTO Mode,ΔT to COOL (Changeover Deadband),z.auto.deltaCool,447,Single,°C,3.0,30,
Zone,4,ClimateSync AUTO Mode,ΔT to HEAT (Changeover Deadband),z.auto.deltaHeat,448,Single,°C,3.0,30,
Zone,4,ClimateSync AUTO Mode,Judgment to heat below ON hysteresis,z.auto.judgement,449,Single,°C,0.1,1,
Zone,4,Temperature Sensor resistance and B value,Room Sensor Resistance (Nominal),z.sensor.roomR,419,Single,,10kΩ,10,
Zone,4,Temperature Sensor resistance and B value,Room Sensor B-Value,z.sensor.roomB,420,Double,,3880,3880,
Zone,4,Temperature Sensor resistance and B value,Floor Sensor Resistance (Nominal),z.sensor.floorR,422,Single,,10kΩ,10,
Zone,4,Temperature Sensor resistance and B value,Floor Sensor B-Value,z.sensor.floorB,423,Double,,3880,3880,
Zone,4,Room Temperature Source,Room Temperature Source Selection,z.temp.source,438,Single,,UFH & AC by ClimateSync sensor,0,
Zone,4,Floor Temperature Limit,Enable Individual Floor Limit,z.floorLimit.enableIndividual,426,Single,,Use global (rotary),0,
Zone,4,Floor Temperature Limit,Individual Floor Temperature Limit (cut-off),z.floorLimit.limitTemp,427,Single,°C,27,27,
Zone,4,Floor Temperature Limit,Individual °C Drop below limit before relay on again,z.floorLimit.dropBeforeReOn,428,Single,°C,1,1,
Zone,4,Freeze Protection,Enable Freeze Protection,z.freeze.enable,451,Single,,Disabled,0,
Zone,4,Freeze Protection,Trigger Temperature,z.freeze.trigger,452,Single,°C,5,5,
Zone,4,Freeze Protection,Deactivate Temperature,z.freeze.deactivate,453,Single,°C,12,12,
Zone,4,Freeze Protection,Heat Source,z.freeze.heatSource,454,Single,,Floor heating,0,
Zone,4,Setback (Overheat Protection),Enable Setback,z.setback.enable,455,Single,,Disabled,0,
Zone,4,Setback (Overheat Protection),Trigger Temperature,z.setback.trigger,456,Single,°C,30,30,
Zone,4,Setback (Overheat Protection),Deactivate Temperature,z.setback.deactivate,457,Single,°C,26,26,
Zone,4,Room Temperature Setpoint Range,Minimum Allowed Setpoint,z.range.min,435,Single,°C,5,5,
Zone,4,Room Temperature Setpoint Range,Maximum Allowed Setpoint,z.range.max,436,Single,°C,35,35,
Zone,5,Reset State && Lock,Operation state after power reset,z.reset.opstate,510,Single,,OFF,0,Defines if zone returns OFF/ON after restart.
Zone,5,Reset State && Lock,Operation mode after power reset.,z.reset.mode,511,Single,,HAUX (Radiant),4,
Zone,5,Reset State && Lock,Setpoint after power reset.,z.reset.setpoint,512,Single,°C,23,23,
Zone,5,Reset State && Lock,Fan speed after power reset.,z.reset.fan,513,Single,,Low,0,
Zone,5,Reset State && Lock,Lock / Unlock Zone operation,z.lock,514,Single,,Unlocked,0,Locks local user control.
Zone,5,Heating Application Type,Zone Application Type (when DIP switch SWZ*-3=ON),z.apptype,518,Single,,Electric UFH,1,
Zone,5,Heat Demand Hysteresis,Heat ON Hysteresis,z.hys.on,544,Single,°C,1.0,10,
Zone,5,Heat Demand Hysteresis,Heat OFF Hysteresis,z.hys.off,545,Single,°C,0.0 °C,0,
Zone,5,ClimateSync AUTO Mode,ΔT to COOL (Changeover Deadband),z.auto.deltaCool,547,Single,°C,3.0,30,
Zone,5,ClimateSync AUTO Mode,ΔT to HEAT (Changeover Deadband),z.auto.deltaHeat,548,Single,°C,3.0,30,
Zone,5,ClimateSync AUTO Mode,Judgment to heat below ON hysteresis,z.auto.judgement,549,Single,°C,0.1,1,
Zone,5,Temperature Sensor resistance and B value,Room Sensor Resistance (Nominal),z.sensor.roomR,519,Single,,10kΩ,10,
Zone,5,Temperature Sensor resistance and B value,Room Sensor B-Value,z.sensor.roomB,520,Double,,3880,3880,
Zone,5,Temperature Sensor resistance and B value,Floor Sensor Resistance (Nominal),z.sensor.floorR,522,Single,,10kΩ,10,
Zone,5,Temperature Sensor resistance and B value,Floor Sensor B-Value,z.sensor.floorB,523,Double,,3880,3880,
Zone,5,Room Temperature Source,Room Temperature Source Selection,z.temp.source,538,Single,,UFH & AC by ClimateSync sensor,0,
Zone,5,Floor Temperature Limit,Enable Individual Floor Limit,z.floorLimit.enableIndividual,526,Single,,Use global (rotary),0,
Zone,5,Floor Temperature Limit,Individual Floor Temperature Limit (cut-off),z.floorLimit.limitTemp,527,Single,°C,27,27,
Zone,5,Floor Temperature Limit,Individual °C Drop below limit before relay on again,z.floorLimit.dropBeforeReOn,528,Single,°C,1,1,
Zone,5,Freeze Protection,Enable Freeze Protection,z.freeze.enable,551,Single,,Disabled,0,
Zone,5,Freeze Protection,Trigger Temperature,z.freeze.trigger,552,Single,°C,5,5,
Zone,5,Freeze Protection,Deactivate Temperature,z.freeze.deactivate,553,Single,°C,12,12,
Zone,5,Freeze Protection,Heat Source,z.freeze.heatSource,554,Single,,Floor heating,0,
Zone,5,Setback (Overheat Protection),Enable Setback,z.setback.enable,555,Single,,Disabled,0,
Zone,5,Setback (Overheat Protection),Trigger Temperature,z.setback.trigger,556,Single,°C,30,30,
Zone,5,Setback (Overheat Protection),Deactivate Temperature,z.setback.deactivate,557,Single,°C,26,26,
Zone,5,Room Temperature Setpoint Range,Minimum Allowed Setpoint,z.range.min,535,Single,°C,5,5,
Zone,5,Room Temperature Setpoint Range,Maximum Allowed Setpoint,z.range.max,536,Single,°C,35,35,
Zone,6,Reset State && Lock,Operation state after power reset,z.reset.opstate,610,Single,,OFF,0,Defines if zone returns OFF/ON after restart.
Zone,6,Reset State && Lock,Operation mode after power reset.,z.reset.mode,611,Single,,HAUX (Radiant),4,
Zone,6,Reset State && Lock,Setpoint after power reset.,z.reset.setpoint,612,Single,°C,23,23,
Zone,6,Reset State && Lock,Fan speed after power reset.,z.reset.fan,613,Single,,Low,0,
Zone,6,Reset State && Lock,Lock / Unlock Zone operation,z.lock,614,Single,,Unlocked,0,Locks local user control.
Zone,6,Heating Application Type,Zone Application Type (when DIP switch SWZ*-3=ON),z.apptype,618,Single,,Electric UFH,1,
Zone,6,Heat Demand Hysteresis,Heat ON Hysteresis,z.hys.on,644,Single,°C,1.0,10,
Zone,6,Heat Demand Hysteresis,Heat OFF Hysteresis,z.hys.off,645,Single,°C,0.0 °C,0,
Zone,6,ClimateSync AUTO Mode,ΔT to COOL (Changeover Deadband),z.auto.deltaCool,647,Single,°C,3.0,30,
Zone,6,ClimateSync AUTO Mode,ΔT to HEAT (Changeover Deadband),z.auto.deltaHeat,648,Single,°C,3.0,30,
Zone,6,ClimateSync AUTO Mode,Judgment to heat below ON hysteresis,z.auto.judgement,649,Single,°C,0.1,1,
Zone,6,Temperature Sensor resistance and B value,Room Sensor Resistance (Nominal),z.sensor.roomR,619,Single,,10kΩ,10,
Zone,6,Temperature Sensor resistance and B value,Room Sensor B-Value,z.sensor.roomB,620,Double,,3880,3880,
Zone,6,Temperature Sensor resistance and B value,Floor Sensor Resistance (Nominal),z.sensor.floorR,622,Single,,10kΩ,10,
Zone,6,Temperature Sensor resistance and B value,Floor Sensor B-Value,z.sensor.floorB,623,Double,,3880,3880,
Zone,6,Room Temperature Source,Room Temperature Source Selection,z.temp.source,638,Single,,UFH & AC by ClimateSync sensor,0,
Zone,6,Floor Temperature Limit,Enable Individual Floor Limit,z.floorLimit.enableIndividual,626,Single,,Use global (rotary),0,
Zone,6,Floor Temperature Limit,Individual Floor Temperature Limit (cut-off),z.floorLimit.limitTemp,627,Single,°C,27,27,
Zone,6,Floor Temperature Limit,Individual °C Drop below limit before relay on again,z.floorLimit.dropBeforeReOn,628,Single,°C,1,1,
Zone,6,Freeze Protection,Enable Freeze Protection,z.freeze.enable,651,Single,,Disabled,0,
Zone,6,Freeze Protection,Trigger Temperature,z.freeze.trigger,652,Single,°C,5,5,
Zone,6,Freeze Protection,Deactivate Temperature,z.freeze.deactivate,653,Single,°C,12,12,
Zone,6,Freeze Protection,Heat Source,z.freeze.heatSource,654,Single,,Floor heating,0,
Zone,6,Setback (Overheat Protection),Enable Setback,z.setback.enable,655,Single,,Disabled,0,
Zone,6,Setback (Overheat Protection),Trigger Temperature,z.setback.trigger,656,Single,°C,30,30,
Zone,6,Setback (Overheat Protection),Deactivate Temperature,z.setback.deactivate,657,Single,°C,26,26,
Zone,6,Room Temperature Setpoint Range,Minimum Allowed Setpoint,z.range.min,635,Single,°C,5,5,
Zone,6,Room Temperature Setpoint Range,Maximum Allowed Setpoint,z.range.max,636,Single,°C,35,35,
Zone,7,Reset State && Lock,Operation state after power reset,z.reset.opstate,710,Single,,OFF,0,Defines if zone returns OFF/ON after restart.
Zone,7,Reset State && Lock,Operation mode after power reset.,z.reset.mode,711,Single,,HAUX (Radiant),4,
Zone,7,Reset State && Lock,Setpoint after power reset.,z.reset.setpoint,712,Single,°C,23,23,
Zone,7,Reset State && Lock,Fan speed after power reset.,z.reset.fan,713,Single,,Low,0,
Zone,7,Reset State && Lock,Lock / Unlock Zone operation,z.lock,714,Single,,Unlocked,0,Locks local user control.
Zone,7,Heating Application Type,Zone Application Type (when DIP switch SWZ*-3=ON),z.apptype,718,Single,,Electric UFH,1,
Zone,7,Heat Demand Hysteresis,Heat ON Hysteresis,z.hys.on,744,Single,°C,1.0,10,
Zone,7,Heat Demand Hysteresis,Heat OFF Hysteresis,z.hys.off,745,Single,°C,0.0 °C,0,
Zone,7,ClimateSync AUTO Mode,ΔT to COOL (Changeover Deadband),z.auto.deltaCool,747,Single,°C,3.0,30,
Zone,7,ClimateSync AUTO Mode,ΔT to HEAT (Changeover Deadband),z.auto.deltaHeat,748,Single,°C,3.0,30,
Zone,7,ClimateSync AUTO Mode,Judgment to heat below ON hysteresis,z.auto.judgement,749,Single,°C,0.1,1,
Zone,7,Temperature Sensor resistance and B value,Room Sensor Resistance (Nominal),z.sensor.roomR,719,Single,,10kΩ,10,
Zone,7,Temperature Sensor resistance and B value,Room Sensor B-Value,z.sensor.roomB,720,Double,,3880,3880,
Zone,7,Temperature Sensor resistance and B value,Floor Sensor Resistance (Nominal),z.sensor.floorR,722,Single,,10kΩ,10,
Zone,7,Temperature Sensor resistance and B value,Floor Sensor B-Value,z.sensor.floorB,723,Double,,3880,3880,
Zone,7,Room Temperature Source,Room Temperature Source Selection,z.temp.source,738,Single,,UFH & AC by ClimateSync sensor,0,
Zone,7,Floor Temperature Limit,Enable Individual Floor Limit,z.floorLimit.enableIndividual,726,Single,,Use global (rotary),0,
Zone,7,Floor Temperature Limit,Individual Floor Temperature Limit (cut-off),z.floorLimit.limitTemp,727,Single,°C,27,27,
Zone,7,Floor Temperature Limit,Individual °C Drop below limit before relay on again,z.floorLimit.dropBeforeReOn,728,Single,°C,1,1,
Zone,7,Freeze Protection,Enable Freeze Protection,z.freeze.enable,751,Single,,Disabled,0,
Zone,7,Freeze Protection,Trigger Temperature,z.freeze.trigger,752,Single,°C,5,5,
Zone,7,Freeze Protection,Deactivate Temperature,z.freeze.deactivate,753,Single,°C,12,12,
Zone,7,Freeze Protection,Heat Source,z.freeze.heatSource,754,Single,,Floor heating,0,
Zone,7,Setback (Overheat Protection),Enable Setback,z.setback.enable,755,Single,,Disabled,0,
Zone,7,Setback (Overheat Protection),Trigger Temperature,z.setback.trigger,756,Single,°C,30,30,
Zone,7,Setback (Overheat Protection),Deactivate Temperature,z.setback.deactivate,757,Single,°C,26,26,
Zone,7,Room Temperature Setpoint Range,Minimum Allowed Setpoint,z.range.min,735,Single,°C,5,5,
Zone,7,Room Temperature Setpoint Range,Maximum Allowed Setpoint,z.range.max,736,Single,°C,35,35,
Zone,8,Reset State && Lock,Operation state after power reset,z.reset.opstate,810,Single,,OFF,0,Defines if zone returns OFF/ON after restart.
Zone,8,Reset State && Lock,Operation mode after power reset.,z.reset.mode,811,Single,,HAUX (Radiant),4,
Zone,8,Reset State && Lock,Setpoint after power reset.,z.reset.setpoint,812,Single,°C,23,23,
Zone,8,Reset State && Lock,Fan speed after power reset.,z.reset.fan,813,Single,,Low,0,
Zone,8,Reset State && Lock,Lock / Unlock Zone operation,z.lock,814,Single,,Unlocked,0,Locks local user control.
Zone,8,Heating Application Type,Zone Application Type (when DIP switch SWZ*-3=ON),z.apptype,818,Single,,Electric UFH,1,
Zone,8,Heat Demand Hysteresis,Heat ON Hysteresis,z.hys.on,844,Single,°C,1.0,10,
Zone,8,Heat Demand Hysteresis,Heat OFF Hysteresis,z.hys.off,845,Single,°C,0.0 °C,0,
Zone,8,ClimateSync AUTO Mode,ΔT to COOL (Changeover Deadband),z.auto.deltaCool,847,Single,°C,3.0,30,
Zone,8,ClimateSync AUTO Mode,ΔT to HEAT (Changeover Deadband),z.auto.deltaHeat,848,Single,°C,3.0,30,
Zone,8,ClimateSync AUTO Mode,Judgment to heat below ON hysteresis,z.auto.judgement,849,Single,°C,0.1,1,
Zone,8,Temperature Sensor resistance and B value,Room Sensor Resistance (Nominal),z.sensor.roomR,819,Single,,10kΩ,10,
Zone,8,Temperature Sensor resistance and B value,Room Sensor B-Value,z.sensor.roomB,820,Double,,3880,3880,
Zone,8,Temperature Sensor resistance and B value,Floor Sensor Resistance (Nominal),z.sensor.floorR,822,Single,,10kΩ,10,
Zone,8,Temperature Sensor resistance and B value,Floor Sensor B-Value,z.sensor.floorB,823,Double,,3880,3880,
Zone,8,Room Temperature Source,Room Temperature Source Selection,z.temp.source,838,Single,,UFH & AC by ClimateSync sensor,0,
Zone,8,Floor Temperature Limit,Enable Individual Floor Limit,z.floorLimit.enableIndividual,826,Single,,Use global (rotary),0,
Zone,8,Floor Temperature Limit,Individual Floor Temperature Limit (cut-off),z.floorLimit.limitTemp,827,Single,°C,27,27,
Zone,8,Floor Temperature Limit,Individual °C Drop below limit before relay on again,z.floorLimit.dropBeforeReOn,828,Single,°C,1,1,
Zone,8,Freeze Protection,Enable Freeze Protection,z.freeze.enable,851,Single,,Disabled,0,
Zone,8,Freeze Protection,Trigger Temperature,z.freeze.trigger,852,Single,°C,5,5,
Zone,8,Freeze Protection,Deactivate Temperature,z.freeze.deactivate,853,Single,°C,12,12,
Zone,8,Freeze Protection,Heat Source,z.freeze.heatSource,854,Single,,Floor heating,0,
Zone,8,Setback (Overheat Protection),Enable Setback,z.setback.enable,855,Single,,Disabled,0,
Zone,8,Setback (Overheat Protection),Trigger Temperature,z.setback.trigger,856,Single,°C,30,30,
Zone,8,Setback (Overheat Protection),Deactivate Temperature,z.setback.deactivate,857,Single,°C,26,26,
Zone,8,Room Temperature Setpoint Range,Minimum Allowed Setpoint,z.range.min,835,Single,°C,5,5,
Zone,8,Room Temperature Setpoint Range,Maximum Allowed Setpoint,z.range.max,836,Single,°C,35,35,
Zone,1,Zone DIP,Zone Enable/Disable,sw.zone.enable,101,Single,,Zone in use,1,Zone usage state.
Zone,2,Zone DIP,Zone Enable/Disable,sw.zone.enable,201,Single,,Zone in use,1,Zone usage state.
Zone,3,Zone DIP,Zone Enable/Disable,sw.zone.enable,301,Single,,Zone in use,1,Zone usage state.
Zone,4,Zone DIP,Zone Enable/Disable,sw.zone.enable,401,Single,,Zone in use,1,Zone usage state.
Zone,5,Zone DIP,Zone Enable/Disable,sw.zone.enable,501,Single,,Zone in use,1,Zone usage state.
Zone,6,Zone DIP,Zone Enable/Disable,sw.zone.enable,601,Single,,Zone in use,1,Zone usage state.
Zone,7,Zone DIP,Zone Enable/Disable,sw.zone.enable,701,Single,,Zone in use,1,Zone usage state.
Zone,8,Zone DIP,Zone Enable/Disable,sw.zone.enable,801,Single,,Zone in use,1,Zone usage state.
Zone,1,Zone DIP,Floor Temp Limit Enable/Disable,sw.zone.floorlimit,102,Single,,Floor limit required,1,Floor limit requirement.
Zone,2,Zone DIP,Floor Temp Limit Enable/Disable,sw.zone.floorlimit,202,Single,,Floor limit not required,0,Floor limit requirement.
Zone,3,Zone DIP,Floor Temp Limit Enable/Disable,sw.zone.floorlimit,302,Single,,Floor limit not required,0,Floor limit requirement.
Zone,4,Zone DIP,Floor Temp Limit Enable/Disable,sw.zone.floorlimit,402,Single,,Floor limit not required,0,Floor limit requirement.
Zone,5,Zone DIP,Floor Temp Limit Enable/Disable,sw.zone.floorlimit,502,Single,,Floor limit not required,0,Floor limit requirement.
Zone,6,Zone DIP,Floor Temp Limit Enable/Disable,sw.zone.floorlimit,602,Single,,Floor limit not required,0,Floor limit requirement.
Zone,7,Zone DIP,Floor Temp Limit Enable/Disable,sw.zone.floorlimit,702,Single,,Floor limit not required,0,Floor limit requirement.
Zone,8,Zone DIP,Floor Temp Limit Enable/Disable,sw.zone.floorlimit,802,Single,,Floor limit not required,0,Floor limit requirement.
Zone,1,Zone DIP,Zone Heating Type,sw.zone.heatingtype,103,Single,,WET UFH,0,Defines zone heating application type.
Zone,2,Zone DIP,Zone Heating Type,sw.zone.heatingtype,203,Single,,WET UFH,0,Defines zone heating application type.
Zone,3,Zone DIP,Zone Heating Type,sw.zone.heatingtype,303,Single,,WET UFH,0,Defines zone heating application type.
Zone,4,Zone DIP,Zone Heating Type,sw.zone.heatingtype,403,Single,,WET UFH,0,Defines zone heating application type.
Zone,5,Zone DIP,Zone Heating Type,sw.zone.heatingtype,503,Single,,WET UFH,0,Defines zone heating application type.
Zone,6,Zone DIP,Zone Heating Type,sw.zone.heatingtype,603,Single,,WET UFH,0,Defines zone heating application type.
Zone,7,Zone DIP,Zone Heating Type,sw.zone.heatingtype,703,Single,,WET UFH,0,Defines zone heating application type.
Zone,8,Zone DIP,Zone Heating Type,sw.zone.heatingtype,803,Single,,WET UFH,0,Defines zone heating application type.
Common,,Common DIP,Heat Source for AUTO Mode,sw.common.autoheat,19,Single,,AC AUTO,0,Auto mode heat source selection.
Common,,Common DIP,Heat source for HEAT mode,sw.common.heatsource,21,Single,,AC Heat,0,Heat command target.
Common,,Common DIP,Filter warning Sign Meaning,sw.common.filtersign,24,Single,,Floor temp limit reached,1,Meaning of the ! sign.
Common,,Common DIP,USB ASCII Communication,sw.common.usb,26,Single,,Enabled,1,USB-C communication port state.
Common,,Rotary,Global Floor Temperature Limit,sw.rotary.floorlimit,40,Single,,F (42°C),42,Global floor temperature limit (rotary).
Common,,Rotary,ClimateSync Network Address,sw.rotary.address,27,Single,,0 (1),0,ClimateSync network address.
""";

    /// <summary>
    /// Order matters here. The parameter table is seeded from the zones before the CSV overrides
    /// run, so CSV rows win for any address both define. The logs come last because they read names
    /// from the finished device and zone list.
    /// </summary>
    public static DemoClimateSyncData CreateDefault()
    {
        // LastSeen is computed at call time as twelve seconds before now; the FirmwareVersion set
        // here is replaced by the CSV Device row's Firmware Version value during
        // ApplyCsvOverrides.
        var device = new DemoDevice
        {
            Id = "CS-2719",
            Name = "ClimateSync Showroom",
            Model = "CS-Pro 4Z",
            FirmwareVersion = "v3.6.2",
            Online = true,
            LastSeen = DateTimeOffset.Now.AddSeconds(-12),
            SignalQuality = "Excellent",
            Health = "Healthy",
            Alerts = ["Filter warning in Basement zone"]
        };

        // Six zones with Ids 1 to 6; BuildZoneStatusLines looks zones up by Id from 1 to 8, so 7
        // and 8 render as unused rows, and BuildSeedLogs reads zones[3], which needs at least four
        // entries here.
        var zones = new List<DemoZone>
        {
            new()
            {
                // Status values are seeded directly and are not recomputed until
                // UpdateZoneSetpoint touches the zone; Living Room at 21.6 °C against a setpoint
                // of 22 is seeded as Heating, which matches that method's rule.
                Id = 1,
                Name = "Living Room",
                TemperatureCelsius = 21.6m,
                HumidityPercent = 43,
                SetpointCelsius = 22,
                HvacMode = "Heat",
                FanMode = "Auto",
                ScheduleEnabled = true,
                Occupancy = "Occupied",
                Status = "Heating",
                FloorTempCelsius = 25.8m,
                RcTempCelsius = 23.0m,
                AcTempCelsius = 18.7m,
                HasAlert = false,
                ErrorCode = "----"
            },
            new()
            {
                Id = 2,
                Name = "Bedroom",
                TemperatureCelsius = 19.8m,
                HumidityPercent = 38,
                SetpointCelsius = 20,
                HvacMode = "Auto",
                FanMode = "Low",
                ScheduleEnabled = true,
                Occupancy = "Sleeping",
                Status = "Idle",
                FloorTempCelsius = 23.4m,
                RcTempCelsius = 21.1m,
                AcTempCelsius = 17.2m,
                HasAlert = false,
                ErrorCode = "----"
            },
            new()
            {
                Id = 3,
                Name = "Office",
                TemperatureCelsius = 24.2m,
                HumidityPercent = 46,
                SetpointCelsius = 23,
                HvacMode = "Cool",
                FanMode = "Medium",
                ScheduleEnabled = false,
                Occupancy = "Occupied",
                Status = "Cooling",
                FloorTempCelsius = 27.4m,
                RcTempCelsius = 25.1m,
                AcTempCelsius = 16.9m,
                HasAlert = true,
                ErrorCode = "0451"
            },
            new()
            {
                Id = 4,
                Name = "Basement",
                TemperatureCelsius = 18.9m,
                HumidityPercent = 52,
                SetpointCelsius = 19,
                HvacMode = "Heat",
                FanMode = "High",
                ScheduleEnabled = true,
                Occupancy = "Unoccupied",
                Status = "Heating",
                FloorTempCelsius = 28.6m,
                RcTempCelsius = 20.2m,
                AcTempCelsius = 17.9m,
                HasAlert = true,
                ErrorCode = "2310"
            },
            new()
            {
                Id = 5,
                Name = "Kitchen",
                TemperatureCelsius = 22.4m,
                HumidityPercent = 41,
                SetpointCelsius = 22,
                HvacMode = "Heat",
                FanMode = "Auto",
                ScheduleEnabled = false,
                Occupancy = "Occupied",
                Status = "Idle",
                FloorTempCelsius = 24.8m,
                RcTempCelsius = 22.9m,
                AcTempCelsius = 19.3m,
                HasAlert = false,
                ErrorCode = "----"
            },
            new()
            {
                Id = 6,
                Name = "Guest Suite",
                TemperatureCelsius = 20.5m,
                HumidityPercent = 40,
                SetpointCelsius = 21,
                HvacMode = "Auto",
                FanMode = "Auto",
                ScheduleEnabled = true,
                Occupancy = "Unoccupied",
                Status = "Idle",
                FloorTempCelsius = 23.9m,
                RcTempCelsius = 21.5m,
                AcTempCelsius = 18.3m,
                HasAlert = false,
                ErrorCode = "----"
            }
        };

        // SetpointMin and SetpointMax are stored values only; UpdateZoneSetpoint does not compare
        // against them, so any int setpoint is accepted there.
        var controls = new DemoSystemControls
        {
            SystemMode = "Auto",
            EcoMode = true,
            AwayMode = false,
            SetpointMin = 18,
            SetpointMax = 26,
            HumidityControlEnabled = true,
            LockoutEnabled = false,
            MaintenanceReminderEnabled = true
        };

        // These switches share names with several DemoSystemControls properties but are separate
        // storage; nothing in this class copies a change from one to the other.
        var toggles = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
        {
            ["Eco Mode"] = true,
            ["Away Mode"] = false,
            ["Humidity Control"] = true,
            ["Schedules"] = true,
            ["Night Mode"] = false,
            ["Maintenance Reminder"] = true,
            ["Lockout"] = false
        };

        // The seeder receives the zone list; its result is then overwritten address by address
        // from the CSV.
        var parameters = DemoParameterSeeder.BuildDefaultParameters(zones);
        // Mutates both arguments in place: the device's MAC address and firmware from Device rows,
        // and parameter entries keyed by register address from all other rows.
        ApplyCsvOverrides(device, parameters);
        // Log messages are built from the same device and zone objects stored on the instance,
        // using device.Name and the fourth zone's Name.
        var logs = BuildSeedLogs(device, zones);

        return new DemoClimateSyncData(device, zones, controls, toggles, parameters, logs);
    }

    /// <summary>
    /// Case-insensitive exact match on Name; with duplicate names the first in list order wins, and
    /// null comes back when nothing matches. Unlike the mutating methods it does not take _sync.
    /// </summary>
    public DemoZone? FindZoneByName(string name) =>
        Zones.FirstOrDefault(z => z.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Unknown zone Ids are silently ignored; for a known zone the setpoint is stored without a
    /// range check and Status is recomputed from the current room temperature.
    /// </summary>
    public void UpdateZoneSetpoint(int zoneId, int setpointCelsius)
    {
        lock (_sync)
        {
            // If two zones shared an Id, only the first in list order would be updated.
            var zone = Zones.FirstOrDefault(z => z.Id == zoneId);
            if (zone is null)
                return;

            // Setpoint is written before Status so the status rule below compares against the new
            // value.
            zone.SetpointCelsius = setpointCelsius;
            // Below setpoint always gives Heating regardless of mode. Above setpoint gives Cooling
            // only when HvacMode is not exactly "Heat" (ordinal, case-sensitive); otherwise, and
            // when equal, the result is Idle. The int setpoint is promoted to decimal for these
            // comparisons. Office at 24.2 in Cool with setpoint 23 becomes Cooling; Basement at
            // 18.9 with setpoint 21 becomes Heating; Kitchen at 22.4 in Heat with setpoint 22
            // becomes Idle.
            zone.Status = zone.TemperatureCelsius < setpointCelsius ? "Heating"
                : zone.TemperatureCelsius > setpointCelsius && zone.HvacMode != "Heat" ? "Cooling" : "Idle";
        }
    }

    /// <summary>
    /// Returns one string per row, header first and then exactly eight zone rows, all built while
    /// holding the lock so zone fields are read consistently.
    /// </summary>
    public IReadOnlyList<string> BuildZoneStatusLines()
    {
        lock (_sync)
        {
            // Ten columns, all centered. The five temperature columns are pinned to eight
            // characters so their width does not depend on the values; the others grow to their
            // widest cell.
            var columns = new[]
            {
                new ColumnDefinition("Zone", ColumnAlignment.Center),
                new ColumnDefinition("Status", ColumnAlignment.Center),
                new ColumnDefinition("Mode", ColumnAlignment.Center),
                new ColumnDefinition("FanSpeed", ColumnAlignment.Center),
                new ColumnDefinition("SetPoint", ColumnAlignment.Center, FixedWidth: 8),
                new ColumnDefinition("RoomTemp", ColumnAlignment.Center, FixedWidth: 8),
                new ColumnDefinition("FloorTmp", ColumnAlignment.Center, FixedWidth: 8),
                new ColumnDefinition("RCTemp", ColumnAlignment.Center, FixedWidth: 8),
                new ColumnDefinition("ACTemp", ColumnAlignment.Center, FixedWidth: 8),
                new ColumnDefinition("Error", ColumnAlignment.Center)
            };

            // The header row goes in first so it takes part in width measurement; for example
            // Status widens to 10 because "Not in use" is longer than the header.
            var rows = new List<string[]>
            {
                columns.Select(column => column.GetHeader()).ToArray()
            };

            // Iterates a fixed Id range instead of Zones, so the table always has eight data rows
            // and zones with Ids outside 1 to 8 never appear.
            for (var zoneId = 1; zoneId <= 8; zoneId++)
            {
                // First zone with the Id is shown; later duplicates are ignored.
                var zone = Zones.FirstOrDefault(z => z.Id == zoneId);
                if (zone is null)
                {
                    // Ten cells to match the ten columns; FormatRows indexes every row up to the
                    // column count and would throw on a shorter array.
                    rows.Add([$"Zone{zoneId}", "Not in use", "-", "-", "-", "-", "-", "-", "-", "-"]);
                    continue;
                }

                // Any status other than Idle, in any letter case, shows as ON, so both Heating and
                // Cooling read ON.
                var status = zone.Status.Equals("Idle", StringComparison.OrdinalIgnoreCase) ? "OFF" : "ON";
                // Formats to one decimal with the current culture's separator and appends an
                // asterisk when the zone has an alert; Office shows 27.4C*, six characters,
                // centered within its eight-wide column.
                var floorDisplay = string.Concat($"{zone.FloorTempCelsius:0.0}C", zone.HasAlert ? "*" : string.Empty);
                // Cell order must match the columns array; the int setpoint is shown with one
                // decimal, so 22 becomes 22.0C.
                rows.Add([
                    $"Zone{zone.Id}",
                    status,
                    zone.HvacMode,
                    zone.FanMode,
                    $"{zone.SetpointCelsius:0.0}C",
                    $"{zone.TemperatureCelsius:0.0}C",
                    floorDisplay,
                    $"{zone.RcTempCelsius:0.0}C",
                    $"{zone.AcTempCelsius:0.0}C",
                    zone.ErrorCode
                ]);
            }

            // Formatting runs inside the lock as well, though it only touches the local rows by
            // now.
            return FormatRows(columns, rows);
        }
    }

    /// <summary>
    /// Precondition: every row has at least columns.Count cells. A column's width is its FixedWidth
    /// when set; otherwise it is the larger of its longest cell, header included, and MinWidth.
    /// </summary>
    private static IReadOnlyList<string> FormatRows(IReadOnlyList<ColumnDefinition> columns, IReadOnlyList<string[]> rows)
    {
        // Guards rows.Max below, which throws on an empty sequence.
        if (rows.Count == 0)
            return [];

        var columnCount = columns.Count;
        var widths = new int[columnCount];
        for (var column = 0; column < columnCount; column++)
        {
            // Fixed widths are not reduced to fit content: a longer cell is left intact by
            // CenterValue and pushes that row's later columns right. Unfixed example: the Zone
            // column's cells "Zone" and "Zone1" give width 5.
            widths[column] = columns[column].FixedWidth ?? Math.Max(
                rows.Max(row => row[column].Length),
                columns[column].MinWidth);
        }

        // Capacity matches the row count since exactly one output line is produced per input row.
        var formatted = new List<string>(rows.Count);
        foreach (var row in rows)
        {
            var cells = new string[columnCount];
            for (var column = 0; column < columnCount; column++)
            {
                // Right pads on the left, Center splits the padding, and Left or any other value
                // pads on the right.
                cells[column] = columns[column].Alignment switch
                {
                    ColumnAlignment.Right => row[column].PadLeft(widths[column]),
                    ColumnAlignment.Center => CenterValue(row[column], widths[column]),
                    _ => row[column].PadRight(widths[column])
                };
            }

            // Cells are joined by single spaces. With the current widths (5, 10, 4, 8, five 8s, 5)
            // a line is 72 characters plus 9 separators, giving 81, as long as no cell overflows.
            formatted.Add(string.Join(" ", cells));
        }

        return formatted;
    }

    /// <summary>
    /// Odd padding puts the extra space on the right: "22.0C" in width 8 leaves 3 spaces, 1 on the
    /// left and 2 on the right.
    /// </summary>
    private static string CenterValue(string value, int width)
    {
        // Values at or beyond the width come back unchanged, never truncated.
        if (value.Length >= width)
            return value;

        var totalSpaces = width - value.Length;
        var leftSpaces = totalSpaces / 2;
        var rightSpaces = totalSpaces - leftSpaces;
        return new string(' ', leftSpaces) + value + new string(' ', rightSpaces);
    }

    /// <summary>
    /// Appends under the lock with the current local time; level and message are stored as given,
    /// with no validation or normalization.
    /// </summary>
    public void AddLog(string level, string message)
    {
        lock (_sync)
        {
            Logs.Add(new DemoLogEntry
            {
                Timestamp = DateTimeOffset.Now,
                Level = level,
                Message = message
            });
        }
    }

    /// <summary>
    /// Timestamps run from six minutes to one minute before the call, oldest first, so the list
    /// starts in time order. zones[3] is the fourth zone in list order, not the zone with Id 3. The
    /// zone count in the fourth message is literal text, not computed from the list.
    /// </summary>
    private static List<DemoLogEntry> BuildSeedLogs(DemoDevice device, List<DemoZone> zones)
    {
        var now = DateTimeOffset.Now;

        return new List<DemoLogEntry>
        {
            new() { Timestamp = now.AddMinutes(-6), Level = "INFO", Message = $"{device.Name} connected (demo)." },
            new() { Timestamp = now.AddMinutes(-5), Level = "INFO", Message = "Polling zone sensors..." },
            new() { Timestamp = now.AddMinutes(-4), Level = "WARN", Message = $"{zones[3].Name} filter service reminder." },
            new() { Timestamp = now.AddMinutes(-2), Level = "INFO", Message = "Schedules loaded for 6 zones." },
            new() { Timestamp = now.AddMinutes(-1), Level = "INFO", Message = "System running in AUTO mode." }
        };
    }

    /// <summary>
    /// Reads the embedded CSV line by line; a blank header line means no changes at all. Each later
    /// data row either updates the device or writes at most one parameter entry.
    /// </summary>
    private static void ApplyCsvOverrides(DemoDevice device, Dictionary<int, int> parameters)
    {
        using var reader = new StringReader(DemoSeedCsv);
        // The first line is always treated as the header, so the seed text must not begin with a
        // data row.
        var headerLine = reader.ReadLine();
        if (string.IsNullOrWhiteSpace(headerLine))
            return;

        // Header names are trimmed and mapped case-insensitively to their column positions;
        // ToDictionary throws if two headers share a name under that comparison.
        var headers = ParseCsvLine(headerLine);
        var headerMap = headers
            .Select((name, index) => (name: name.Trim(), index))
            .ToDictionary(item => item.name, item => item.index, StringComparer.OrdinalIgnoreCase);

        for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
        {
            // Blank lines are skipped rather than parsed into a single empty field.
            if (string.IsNullOrWhiteSpace(line))
                continue;

            // Missing columns read as empty strings through GetColumn, so a short row ends up
            // skipped instead of throwing.
            var columns = ParseCsvLine(line);
            var scope = GetColumn(columns, headerMap, "Scope");
            var parameterName = GetColumn(columns, headerMap, "Parameter");
            var address = GetColumn(columns, headerMap, "Address");
            var rawValue = GetColumn(columns, headerMap, "RawValue");
            var value = GetColumn(columns, headerMap, "Value");

            // Device rows never touch parameters; only MAC Address and Firmware Version are
            // applied, and any other Device parameter, such as ClimateSync ID, is dropped.
            if (scope.Equals("Device", StringComparison.OrdinalIgnoreCase))
            {
                if (parameterName.Equals("MAC Address", StringComparison.OrdinalIgnoreCase))
                    device.MacAddress = value;
                else if (parameterName.Equals("Firmware Version", StringComparison.OrdinalIgnoreCase))
                    device.FirmwareVersion = value;

                continue;
            }

            // Rows without an integer address are skipped; NumberStyles.Integer allows surrounding
            // whitespace and a leading sign but no decimal point.
            if (!int.TryParse(address, NumberStyles.Integer, CultureInfo.InvariantCulture, out var registerAddress))
                continue;

            // RawValue takes precedence over Value: a hysteresis row with Value 1.0 and RawValue
            // 10 stores 10. Indexer assignment adds or replaces, so when two rows share an address
            // the later one wins.
            if (int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out var rawIntValue))
            {
                parameters[registerAddress] = rawIntValue;
                continue;
            }

            // Fallback used only when RawValue is not an integer; a Value such as 0.0 °C or 10kΩ
            // fails to parse and the parameter keeps its seeded value.
            if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var scaledIntValue))
                parameters[registerAddress] = scaledIntValue;
        }
    }

    /// <summary>
    /// Returns an empty string when the header name is unknown or the row has fewer cells than that
    /// header's index requires.
    /// </summary>
    private static string GetColumn(IReadOnlyList<string> columns, IReadOnlyDictionary<string, int> headerMap, string name) =>
        headerMap.TryGetValue(name, out var index) && index >= 0 && index < columns.Count
            ? columns[index]
            : string.Empty;

    /// <summary>
    /// Splits one line on commas that are outside double quotes. Quote characters are removed, a
    /// doubled quote inside a quoted field becomes one literal quote, and no trimming is done.
    /// Example: the field "Target heat source for ""HEAT"" Command" yields Target heat source for
    /// "HEAT" Command.
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var values = new List<string>();
        var current = new System.Text.StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (ch == '"')
            {
                // Only a doubled quote while already inside quotes is an escape; every other quote
                // toggles quoted mode, even in the middle of a field.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    // Skips the second quote of the pair so it is not read again as a toggle.
                    i++;
                    continue;
                }

                inQuotes = !inQuotes;
                continue;
            }

            // A comma inside quotes falls through and is kept as field text.
            if (ch == ',' && !inQuotes)
            {
                values.Add(current.ToString());
                current.Clear();
                continue;
            }

            current.Append(ch);
        }

        // The final field is always added, so a trailing comma yields a trailing empty field and
        // an empty line yields one empty field.
        values.Add(current.ToString());
        return values;
    }

    /// <summary>
    /// No shown column uses Left; it is reached through the fallback arm of the switch in
    /// FormatRows.
    /// </summary>
    private enum ColumnAlignment
    {
        Left,
        Right,
        Center
    }

    /// <summary>
    /// MinWidth only matters when FixedWidth is null. FixedWidth both pins the column width in
    /// FormatRows and caps the header text in GetHeader.
    /// </summary>
    private sealed record ColumnDefinition(
        string Header,
        ColumnAlignment Alignment,
        int MinWidth = 0,
        int? FixedWidth = null)
    {
        public string GetHeader()
        {
            // Cuts the header to the fixed width with a range slice; a header "Setpoint C" with
            // width 8 would become "Setpoint". The shown fixed-width headers are all eight
            // characters or fewer, so none are cut.
            if (FixedWidth is { } widthValue && Header.Length > widthValue)
                return Header[..widthValue];

            return Header;
        }
    }
}
