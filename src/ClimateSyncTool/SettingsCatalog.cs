/*
 * Defines, as static data, the settings the tool shows for the controller, in three lists:
 * per-zone settings, common settings, and read-only DIP and rotary switch readings. Each group
 * builder returns a SettingGroup whose SettingItems carry a parameter id, a UI kind, bounds or
 * dropdown options, and a pair of converters between the raw register integer and the value shown
 * in the UI. Most converters are identity. Tenth-of-a-degree items divide or multiply by ten. The
 * OFF hysteresis and the room offsets store negative tenths as 256 minus their size, the former
 * through a lazily built lookup table. The three public lists are filled once by static
 * initializers in declaration order, and two iterators walk the zone or common lists to yield
 * register addresses.
 */
using System.Globalization;

namespace ClimateSyncTool
{
    /// <summary>
    /// Everything here is static, so the first access to any member runs every static field
    /// initializer in textual order and builds all group lists at once. An exception thrown inside
    /// any builder, such as a missing table key, surfaces as a TypeInitializationException and
    /// leaves the type unusable for the rest of the process.
    /// </summary>
    public static class SettingsCatalog
    {
        // ---- shared conversions (generic) ----
        private static Func<int, decimal> RawToUi_Scaled10 => raw => raw / 10m;
        /// <summary>
        /// Inverse of the converter above: multiplies by ten and rounds halves away from zero, so
        /// 0.25 becomes 3 and -0.25 becomes -3. No clamping happens here, and the cast to int
        /// throws OverflowException for a value whose tenths do not fit in an int.
        /// </summary>
        private static Func<decimal, int> UiToRaw_Scaled10 => ui => (int)Math.Round(ui * 10m, MidpointRounding.AwayFromZero);


        /// <summary>
        /// Cache mapping an OFF hysteresis UI value in degrees to its raw byte. It stays null until
        /// OffHysUiToRaw is first read, which happens during static initialization when the
        /// hysteresis group builds its dropdown options.
        /// </summary>
        private static Dictionary<decimal, int>? offHysUiToRaw;
        /// <summary>
        /// Reverse cache, raw byte to UI value, filled on the first raw-to-UI conversion by
        /// inverting the forward table.
        /// </summary>
        private static Dictionary<int, decimal>? offHysRawToUi;

        private static Dictionary<decimal, int> OffHysUiToRaw => offHysUiToRaw ??= BuildOffHysUiToRaw();
        /// <summary>
        /// ToDictionary swaps keys and values and would throw on a repeated raw value. The two raw
        /// ranges, 0..100 and 236..255, never overlap, so all 121 entries invert cleanly. Reading
        /// this property also builds the forward table if it is still null.
        /// </summary>
        private static Dictionary<int, decimal> OffHysRawToUi => offHysRawToUi ??= OffHysUiToRaw.ToDictionary(kv => kv.Value, kv => kv.Key);

        /// <summary>
        /// Builds the 121-entry table for OFF hysteresis: 101 steps from 0.0 upward and 20 negative
        /// steps, where a negative value is kept as the low byte of its tenths in two's complement.
        /// </summary>
        private static Dictionary<decimal, int> BuildOffHysUiToRaw()
        {
            // UI: -2.0 .. +10.0 step 0.1
            var map = new Dictionary<decimal, int>();

            // Positive: 0.0..10.0 => raw 0..100
            for (int x = 0; x <= 100; x++)
            {
                // x/10m gives keys 0.0, 0.1 … 10.0, with raw equal to the count of tenths, e.g.
                // 2.5 -> 25. Decimal keys compare by numeric value, so a lookup with 2.50 finds
                // the same entry as 2.5.
                map[x / 10m] = x;
            }

            // Negative: -0.1..-2.0 => raw 255..236
            for (int k = 1; k <= 20; k++)
            {
                // k counts tenths below zero: k=1 gives -0.1 and k=20 gives -2.0.
                var ui = -k / 10m;
                // Subtracting from 256 is the one-byte two's-complement form of -k, so raw 250
                // stands for -0.6 and the lowest stored byte is 236.
                var raw = (256 - k); // -1=255, -2=254, ... -20=236
                map[ui] = raw;
            }

            return map;
        }

        /// <summary>
        /// Turns (raw value, label) pairs into dropdown options and keeps the given order. That
        /// order is what the options list holds, even where the raw values are not ascending.
        /// </summary>
        private static IReadOnlyList<EnumOption> MakeEnum(params (int value, string label)[] options)
            => options.Select(o => new EnumOption(o.value, o.label)).ToList();

        private static IReadOnlyList<EnumOption> MakeTempList(decimal min, decimal max, decimal step, string suffix = "°C")
        {
            var list = new List<EnumOption>();
            for (var ui = min; ui <= max + 0.0001m; ui += step)
            {
                var label = $"{ui.ToString("0.0", CultureInfo.InvariantCulture)} {suffix}";
                var raw = (int)(ui * 10m); // UI tenths -> raw
                list.Add(new EnumOption(raw, label));
            }
            return list;
        }

        /// <summary>
        /// Dropdown list for OFF hysteresis in ascending UI order, -2.0 first and 10.0 last, 121
        /// options in all. Raw values are read from the shared table rather than recomputed, so the
        /// options agree with the OffHys converters.
        /// </summary>
        private static IReadOnlyList<EnumOption> BuildOffHysteresisOptions()
        {
            var list = new List<EnumOption>();

            // Negative values: -2.0 .. -0.1 (raw 236..255)
            for (int k = 20; k >= 1; k--)
            {
                var ui = (-k) / 10m;
                // The key is computed exactly as in BuildOffHysUiToRaw, so it is present for every
                // k from 1 to 20. If the ranges in the two places differ, the indexer throws
                // KeyNotFoundException during static initialization.
                var raw = OffHysUiToRaw[ui];
                // The invariant culture fixes the decimal separator as a dot whatever the
                // machine's regional settings, giving labels such as "-0.3 °C".
                list.Add(new EnumOption(raw, $"{ui.ToString("0.0", CultureInfo.InvariantCulture)} °C"));
            }

            // Positive values: 0.0 .. 10.0 (raw 0..100)
            for (int x = 0; x <= 100; x++)
            {
                var ui = x / 10m;
                // Same lookup for 0.0 to 10.0; here raw equals x, so 10.0 resolves to 100.
                var raw = OffHysUiToRaw[ui];
                list.Add(new EnumOption(raw, $"{ui.ToString("0.0", CultureInfo.InvariantCulture)} °C"));
            }

            return list;
        }


        /// <summary>
        /// Raw-to-UI for OFF hysteresis: a byte found in the reverse table maps straight back, so
        /// 236 gives -2.0 and 100 gives 10.0. A byte outside both ranges, such as 150, is not in
        /// the table and falls back to plain division, showing 15.0.
        /// </summary>
        private static decimal OffHys_RawToUi(int raw)
        {
            // raw is stored as 256 + (-x) => convert back to signed tenths
            // e.g. raw=254 (-2 tenths) => -0.2
            return OffHysRawToUi.TryGetValue(raw, out var ui) ? ui : raw / 10m; // fallback
        }

        /// <summary>
        /// UI-to-raw for OFF hysteresis. In-range values are rounded to one decimal and looked up,
        /// so -0.25 rounds to -0.3 and is stored as 253. Values outside -2.0..10.0 are clamped
        /// below.
        /// </summary>
        private static int OffHys_UiToRaw(decimal ui)
        {
            // Rounding first lets a typed value such as 0.34 hit the table key 0.3. Halves go away
            // from zero, so 0.35 becomes 0.4 and -0.35 becomes -0.4.
            ui = decimal.Round(ui, 1, MidpointRounding.AwayFromZero);

            // After rounding, every value from -2.0 to 10.0 is a key, so only out-of-range input
            // goes past this lookup.
            if (OffHysUiToRaw.TryGetValue(ui, out var raw))
                return raw;

            // fallback if user types a value not in the dropdown
            if (ui < 0m) ui = 0m;
            // Clamping only covers the non-negative range. Input below -2.0, say -2.5, ends at raw
            // 0, and input above 10.0, say 12.0, ends at raw 100.
            if (ui > 10.0m) ui = 10.0m;
            // ui now lies between 0.0 and 10.0 with one decimal, so multiplying by ten gives an
            // exact whole number of tenths before the cast.
            return (int)(ui * 10m);
        }
        /// <summary>
        /// Options for the room temperature offsets: -10.0 to -0.1 stored as 156 to 255, then 0.0
        /// to 10.0 stored as 0 to 100, 201 options in ascending UI order. Unlike OFF hysteresis,
        /// the raw values are computed inline, with no lookup table.
        /// </summary>
        private static IReadOnlyList<EnumOption> BuildRoomTempOffsetOptions()
        {
            var list = new List<EnumOption>();

            // 156..255 => negative
            for (int x = 100; x >= 1; x--)
            {
                var ui = (-x) / 10m;
                // x=100 gives raw 156 for -10.0, and x=1 gives raw 255 for -0.1.
                var raw = (256 - x);
                list.Add(new EnumOption(raw, $"{ui.ToString("0.0", CultureInfo.InvariantCulture)} °C"));
            }

            // 0..100 => positive
            for (int x = 0; x <= 100; x++)
            {
                var ui = x / 10m;
                // Non-negative offsets are stored as their plain count of tenths, so 2.5 °C is raw
                // 25.
                var raw = x;
                list.Add(new EnumOption(raw, $"{ui.ToString("0.0", CultureInfo.InvariantCulture)} °C"));
            }

            return list;
        }


        /// <summary>
        /// Bytes below 156 read as positive tenths and bytes from 156 up as negative, so 250
        /// becomes (250-256)/10 = -0.6. Raw values 101 to 155, which no option produces, read as
        /// 10.1 to 15.5.
        /// </summary>
        private static decimal SignedTenths_RawToUi(int raw)
            => raw < 156 ? raw / 10m : (raw - 256) / 10m;

        /// <summary>
        /// Encodes a signed offset into one byte: round to whole tenths, clamp to ±100 tenths, then
        /// store negatives as 256 plus the tenths. Tracing -0.55: -5.5 rounds away from zero to -6,
        /// then 256-6 = 250, which SignedTenths_RawToUi reads back as -0.6.
        /// </summary>
        private static int SignedTenths_UiToRaw(decimal ui)
        {
            // The cast to int runs before the clamp below, so only values whose tenths fit in an
            // int reach it. Larger ones throw OverflowException here.
            var tenths = (int)Math.Round(ui * 10m, MidpointRounding.AwayFromZero);
            // For example, 12.3 becomes 123 tenths and is cut to 100, stored as raw 100; -15.0
            // becomes -150, is cut to -100, and is stored as 156.
            if (tenths < -100) tenths = -100;
            if (tenths > 100) tenths = 100;

            // This early return is needed: without it zero would fall past the positive check into
            // the last line and give 256 + 0 = 256, outside a byte.
            if (tenths == 0) return 0;
            if (tenths > 0) return tenths;
            return 256 + tenths; // -1 => 255
        }

        // ====== ZONE GROUPS ======
        private static readonly IReadOnlyList<EnumOption> SensorResistanceOptions = MakeEnum(
    (2, "2kΩ"), (3, "3kΩ"), (5, "5kΩ"), (10, "10kΩ"), (15, "15kΩ"), (20, "20kΩ"),
    (30, "30kΩ"), (47, "47kΩ"), (50, "50kΩ"), (100, "100kΩ"));



        /// <summary>
        /// Per-zone state restored after a power reset, plus the lock flag, ParamIds 10 to 14. All
        /// are Single width and use identity converters, so the raw number is the option value, or
        /// the setpoint in whole degrees from 1 to 85.
        /// </summary>
        private static SettingGroup BuildResetStateAndLockGroup()
        {
            return new SettingGroup
            {
                Header = "Reset State && Lock",
                Tooltip = "Function:\r\n Operation state after power reset\r\nhere you set for each zone, the zone operation state after power reset",
                Note = "Note:\r\nIf locked, Operation state / Mode / SetPoint / FanSpeed are fixed.",
                Items = new List<SettingItem>
                {
                    new()
                    {
                        // Identity converters: raw 1 is handed to the UI as 1, which matches the
                        // option whose value is 1. UiToRaw casts with (int), so a fractional UI
                        // value loses its fraction. The same pair recurs on most items below.
                        Key = "z.reset.opstate",
                        Name = "Operation state after power reset",
                        Description = "Defines if zone returns OFF/ON after restart.",
                        IsZoneParam = true,
                        ParamId = 10, Width = ParamWidth.Single,
                        Ui = UiKind.EnumDropdown,
                        Options = MakeEnum((0,"OFF"),(1,"ON")),
                        RawToUi = raw => raw, UiToRaw = ui => (int)ui
                    },
                    new()
                    {
                        Key = "z.reset.mode",
                        Name = "Operation mode after power reset.",
                        IsZoneParam = true,
                        ParamId = 11, Width = ParamWidth.Single,
                        Ui = UiKind.EnumDropdown,
                        Options = MakeEnum((0,"Cool"),(1,"Heat"),(2,"Auto"),(3,"Dry"),(4,"HAUX (Radiant)"),(5,"Fan"),(6,"HH (Combined)")),
                        RawToUi = raw => raw, UiToRaw = ui => (int)ui
                    },
                    new()
                    {
                        Key = "z.reset.setpoint",
                        Name = "Setpoint after power reset.",
                        IsZoneParam = true,
                        ParamId = 12, Width = ParamWidth.Single,
                        Ui = UiKind.IntNumber, Min = 1, Max = 85, Step = 1, Units = "°C",
                        RawToUi = raw => raw, UiToRaw = ui => (int)ui
                    },
                    new()
                    {
                        Key = "z.reset.fan",
                        Name = "Fan speed after power reset.",
                        IsZoneParam = true,
                        ParamId = 13, Width = ParamWidth.Single,
                        Ui = UiKind.EnumDropdown,
                        Options = MakeEnum((0,"Low"),(1,"Medium"),(2,"High"),(3,"Auto"),(4,"Top"),(5,"Very Low")),
                        RawToUi = raw => raw, UiToRaw = ui => (int)ui
                    },
                    new()
                    {
                        Key = "z.lock",
                        Name = "Lock / Unlock Zone operation",
                        Description = "Locks local user control.",
                        IsZoneParam = true,
                        ParamId = 14, Width = ParamWidth.Single,
                        Ui = UiKind.EnumDropdown,
                        Options = MakeEnum((0,"Unlocked"),(1,"Locked")),
                        RawToUi = raw => raw, UiToRaw = ui => (int)ui
                    }
                }
            };
        }

        /// <summary>
        /// Offers raw values 1 to 3 only; there is no option with value 0 in this dropdown.
        /// </summary>
        private static SettingGroup BuildApplicationTypeGroup()
        {
            return new SettingGroup
            {
                Header = "Heating Application Type",
                Tooltip = "Function:\r\n  Defines the zone heating application type. \r\nOptions: \r\n WET UFH (Radiant Heat) - zone demand will also trigger the Boiler & Pump Relays.\r\n ELECTRIC UFH (Radiant Heat) - zone demand will NOT trigger the Boiler & Pump Relays.\r\n RADIATOR - zone demand will also trigger the Boiler Relay.\r\n ON/OFF only - zone locked in FAN mode (no temperature control).",
                Note = "if DIP Wsitch SWZ*-3 is OFF, application type will be WET floor radiant heat (UFH). if DIP Wsitch SWZ*-3 is ON, here you will select the application type",
                Items = new List<SettingItem>
                {


                    new()
                    {
                        // ParamId 18 is the zone parameter x18 that the Zone Heating Type switch
                        // tooltip refers to, and the options carry the same values 1, 2 and 3 that
                        // the tooltip lists.
                        Key = "z.apptype",
                        Name = "Zone Application Type (when DIP switch SWZ*-3=ON)",
                        IsZoneParam = true,
                        ParamId = 18, Width = ParamWidth.Single,
                        Ui = UiKind.EnumDropdown,
                        Options = MakeEnum((1,"Electric UFH"),(2,"Radiator"),(3,"ON/OFF only")),
                        RawToUi = raw => raw, UiToRaw = ui => (int)ui
                    }
                }
            };
        }

        /// <summary>
        /// Two tenth-degree items. ON hysteresis uses the plain ×10 converters with a 0.1..10.0
        /// number box. OFF hysteresis uses the OffHys dropdown and converters, so it can go below
        /// zero.
        /// </summary>
        private static SettingGroup BuildHysteresisGroup()
        {

            // Note:
            // units are in °C with 0.1 resolution and you can select a negative value for the OFF hysteresys:
            //     - values go from -2.0°C ~ +10.0°C max, 
            //     - OFF hysteresis negative values must be set using this table.

            return new SettingGroup
            {
                Header = "Heat Demand Hysteresis",
                Tooltip = "Function:\r\n On/Off Hysteresis (for heat demand).\r\nThe hysteresis defines how much the room temperature can vary around the set point before the heating relay switches on or off.\r\nThis prevents frequent relay switching and ensures stable temperature control.\r\nExample:\r\n a set point of 23 °C, an ON hysteresis of 0.5 °C, and an OFF hysteresis of 0.5 °C:\r\n• The relay switches ON when the temperature drops to 22.5 °C\r\n• The relay switches OFF when the temperature rises to 23.5 °C",
                Note = "Values are in °C with 0.1 resolution. OFF hysteresis supports negative values via special mapping.",
                Items = new List<SettingItem>
                {
                    new()
                    {
                        // Entered as a number from 0.1 to 10.0 in steps of 0.1: 0.5 is stored as
                        // raw 5, and raw 5 shows as 0.5.
                        Key = "z.hys.on",
                        Name = "Heat ON Hysteresis",
                        IsZoneParam = true,
                        ParamId = 44, Width = ParamWidth.Single,
                        Ui = UiKind.DecimalNumber,
                        Min = 0.1m, Max = 10.0m, Step = 0.1m,
                        Units = "°C",
                        RawToUi = RawToUi_Scaled10,
                        UiToRaw = UiToRaw_Scaled10
                    },

                    new()
                {
                    Key = "z.hys.off",
                    Name = "Heat OFF Hysteresis",
                    IsZoneParam = true,
                    ParamId = 45, Width = ParamWidth.Single,
                    Ui = UiKind.EnumDropdown,
                    Options = BuildOffHysteresisOptions(),
                    RawToUi = OffHys_RawToUi,
                    UiToRaw = OffHys_UiToRaw,
                    Units = "°C"
                }
                }
            };
        }

        /// <summary>
        /// Holds one common read-only item, the AUTO mode state with IsZoneParam false, inside this
        /// zone group. The other three are per-zone tenths of a degree: ΔT cool and ΔT heat run
        /// 1.0..3.0, stored as 10..30, and the judgment offset runs 0.1..3.0, stored as 1..30.
        /// </summary>
        private static SettingGroup BuildAutoModeDeadbandGroup()
        {
            return new SettingGroup
            {
                Header = "ClimateSync AUTO Mode",
                Tooltip = "ClimateSync offers two options for AUTO Operation Mode:\r\n\r\nAC AUTO:          the AC will Cool or Heat based on set point (deadband by AC Logic).\r\nClimateSync AUTO: ClimateSync to automatically switch between floor radiant heat (or Radiator) and air conditioning, based on the set point and room temperature.\r\n\r\nthe Auto mode type will follow DIP switch SWC-1:\r\n\r\nOFF=AC AUTO,\r\nON=ClimateSync AUTO\r\n\r\nif set as ClimateSync AUTO: you can define a ΔT (delta T) value. This is the temperature difference from the set point that triggers the mode switch.\r\nExample: a set point of 23 °C and both ΔT set to 3 °C, the system will:\r\n• Start cooling if the room reaches 26 °C\r\n• Start heating if the room drops to 20 °C\r\nBetween these points, the system maintains comfort using normal relay on/off control around the set point (ON/OFF Hysteresis).\r\n\r\nClimateSync AUTO Mode Judgment\r\n\r\nWhen the system mode changes from another mode to AUTO, or when a zone is switched ON after being OFF, ClimateSync performs an AUTO Mode Judgment to determine whether to start with cooling or heating, based on the following settings:\r\n\r\nJudgment to COOL: if after start, the Room Temp first reaches 1°C above set point, ClimateSync Auto will set the zone to Cool Mode.\r\n\r\nJudgment to HEAT: if after start, the Room Temp first reaches the value set here below ON HYSTERESYS, ClimateSync Auto will set the zone to heat",
                Note = "To enable ClimateSync Auto mode, DIP switch SWC-1 must be set to ON",
                Items = new List<SettingItem>
                {
                    new()
                    {
                        // Read-only. Its ParamId 19 is also used by the common Heat Source for
                        // AUTO Mode switch item, and by the per-zone room sensor resistance item.
                        Key = "c.auto.mode.state",
                        Name = "Climate Sync Auto Mode State",
                        IsZoneParam = false,
                        ParamId = 19, Width = ParamWidth.Single,
                        Ui = UiKind.EnumDropdown,
                        Options = MakeEnum((0,"DISABLED"),(1,"ENABLED")),
                        RawToUi = raw => raw, UiToRaw = ui => (int)ui,
                        IsReadOnly = true
                    },
                    new()
                    {
                        Key = "z.auto.deltaCool",
                        Name = "ΔT to COOL (Changeover Deadband)",
                        IsZoneParam = true,
                        ParamId = 47, Width = ParamWidth.Single,
                        Ui = UiKind.DecimalNumber,
                        Min = 1.0m, Max = 3.0m, Step = 0.1m,
                        Units = "°C",
                        RawToUi = RawToUi_Scaled10,
                        UiToRaw = UiToRaw_Scaled10
                    },
                    new()
                    {
                        Key = "z.auto.deltaHeat",
                        Name = "ΔT to HEAT (Changeover Deadband)",
                        IsZoneParam = true,
                        ParamId = 48, Width = ParamWidth.Single,
                        Ui = UiKind.DecimalNumber,
                        Min = 1.0m, Max = 3.0m, Step = 0.1m,
                        Units = "°C",
                        RawToUi = RawToUi_Scaled10,
                        UiToRaw = UiToRaw_Scaled10
                    },
                    new()
                    {
                        Key = "z.auto.judgement",
                        Name = "Judgment to heat below ON hysteresis",
                        IsZoneParam = true,
                        ParamId = 49, Width = ParamWidth.Single,
                        Ui = UiKind.DecimalNumber,
                        Min = 0.1m, Max = 3.0m, Step = 0.1m,
                        Units = "°C",
                        RawToUi = RawToUi_Scaled10,
                        UiToRaw = UiToRaw_Scaled10
                    }
                }
            };
        }

        /// <summary>
        /// Room and floor sensors each get a nominal resistance dropdown and a B-value number. The
        /// resistance raw value is the kΩ figure itself, so 47 means 47kΩ.
        /// </summary>
        private static SettingGroup BuildSensorsGroup()
        {
            // B-values are whole numbers from 0 up to 9999, matching the four-digit rule in the
            // group note. The two B-value items are the only ones in this file marked
            // ParamWidth.Double.
            var max = 9999; var step = 1;

            return new SettingGroup
            {
                Header = "Temperature Sensor resistance and B value",
                Tooltip = "Function:\r\nRoom & Floor Temperature Sensor setup\r\n\r\nThe ClimateSync supports NTC type temperature sensors.\r\nBy default the sensor resistance value is 10KΩ. However, you can set individual Resistance and B-value for each sensor.",
                Note = "B-Value must be 4-digit",
                Items = new List<SettingItem>
        {
            new()
            {
                // Both resistance items reference the same SensorResistanceOptions instance rather
                // than separate copies, and only the ten listed kΩ values are offered.
                Key = "z.sensor.roomR",
                Name = "Room Sensor Resistance (Nominal)",
                IsZoneParam = true,
                ParamId = 19, Width = ParamWidth.Single,
                Ui = UiKind.EnumDropdown,
                Options = SensorResistanceOptions,
                RawToUi = raw => raw,
                UiToRaw = ui => (int)ui
            },
            new()
            {
                Key = "z.sensor.roomB",
                Name = "Room Sensor B-Value",
                IsZoneParam = true,
                ParamId = 20, Width = ParamWidth.Double,
                Ui = UiKind.IntNumber,
                Min = 0, Max = max, Step = step,
                Units = "",
                RawToUi = raw => raw,
                UiToRaw = ui => (int)ui
            },

            new()
            {
                Key = "z.sensor.floorR",
                Name = "Floor Sensor Resistance (Nominal)",
                IsZoneParam = true,
                ParamId = 22, Width = ParamWidth.Single,
                Ui = UiKind.EnumDropdown,
                Options = SensorResistanceOptions,
                RawToUi = raw => raw,
                UiToRaw = ui => (int)ui
            },
            new()
            {
                Key = "z.sensor.floorB",
                Name = "Floor Sensor B-Value",
                IsZoneParam = true,
                ParamId = 23, Width = ParamWidth.Double,
                Ui = UiKind.IntNumber,
                Min = 0, Max = max, Step = step,
                Units = "",
                RawToUi = raw => raw,
                UiToRaw = ui => (int)ui
            }
        }
            };
        }


        /// <summary>
        /// Two per-zone dropdowns: where the room temperature is taken from, and which zone's
        /// sensor port to follow.
        /// </summary>
        private static SettingGroup BuildTempSourceGroup()
        {
            return new SettingGroup
            {
                Header = "Room Temperature Source",
                Tooltip = "Function:\r\n Temperature Source (Room Temperature)\r\nBy default, The ClimateSync follows a room temperature sensor connected to the ClimateSync's zone temperature sensor terminal.\r\nHere you can set other temperature sensing options",
                Note = "Note:\r\nfor the AC to follow another sensor, the AC must support temperature feed.",
                Items = new List<SettingItem>
        {
            new()
            {
                // The options are listed in display order, not value order: raw 4 sits second and
                // raw 1 fourth. A position in the list is therefore not the raw value; each option
                // carries its own value.
                Key = "z.temp.source",
                Name = "Room Temperature Source Selection",
                IsZoneParam = true,
                ParamId = 38, Width = ParamWidth.Single,
                Ui = UiKind.EnumDropdown,
                Options = MakeEnum(
                    (0, "UFH & AC by ClimateSync sensor"),
                    (4, "UFH & AC by RC sensor"),
                    (2, "UFH & AC by AC sensor"),
                    (1, "UFH by ClimateSync / AC by AC sensor"),
                    (3, "UFH by RC / AC by AC sensor")
                ),
                RawToUi = raw => raw, UiToRaw = ui => (int)ui
            },
            new()
            {
                Key = "z.temp.followZoneSensor",
                Name = "ClimateSync Zone Sensor to follow",
                Tooltip = "if the Room Temperature Source selection above is set to ClimateSync, by default, the zone will follow the zone's own room temperature sensor port. However, it is possible to set the zone to follow a temperature sensor connected to another zone. Here you can configure that.",
                IsZoneParam = true,
                ParamId = 40, Width = ParamWidth.Single,
                Ui = UiKind.EnumDropdown,
                Options = MakeEnum(
                    (1, "Zone 1 ClimateSync Room Sensor"),
                    (2, "Zone 2 ClimateSync Room Sensor"),
                    (3, "Zone 3 ClimateSync Room Sensor"),
                    (4, "Zone 4 ClimateSync Room Sensor"),
                    (5, "Zone 5 ClimateSync Room Sensor"),
                    (6, "Zone 6 ClimateSync Room Sensor"),
                    (7, "Zone 7 ClimateSync Room Sensor"),
                    (8, "Zone 8 ClimateSync Room Sensor")
                ),
                RawToUi = raw => raw, UiToRaw = ui => (int)ui
            }
        }
            };
        }


        private static SettingGroup BuildFloorTempLimitGroup()
        {
            // Combines per-zone limit items with a read-only common item showing the SWT-2 rotary
            // limit. That item uses the same option builder and ParamId 40 as the rotary switch
            // group.
            return new SettingGroup
            {
                Header = "Floor Temperature Limit",
                Tooltip = "Function:\r\n Defines whether the ClimateSync should apply a floor temperature protection limit to prevent overheating of the floor surface.\r\n This feature ensures that the floor temperature remains within safe and comfortable limits when underfloor heating is in operation.\r\n\r\nBy default, all zones with Floor Temp Limit Enabled (SWZx-2 ON) follow a common floor temperature limit, which is set using the rotary switch SWT-2.\r\n\r\nIf you prefer to set an individual floor temperature limit for a specific zone, you can disable the zoneÕs participation in the global limit and enable its individual floor limit control. to do so, set zone Parameter ID x26 to ON (1). \r\n\r\nOnce individual control is enabled, the next two settings allow you to configure:\r\nZone-specific temperature limit (Zone Parameter ID x27) Ð When the floor sensor reaches this temperature, the zone relay will switch OFF.\r\nRelay reactivation point (Zone Parameter ID x28) Ð Defines how much the floor temperature must drop (below the limit) before the relay switches ON again. The default drop is 1°C",
                Note = "Floor limit is only active if DIP switch SWZ*-2 is ON",
                Items = new List<SettingItem>
        {
            new()
            {
                // Raw 0 follows the common rotary limit; raw 1 switches this zone to the
                // individual cut-off and the re-on drop items of this group. Those items take
                // whole degrees, 0..85 and 0..20. The follow-sensor dropdown offers zones 1 to 8
                // with no 0 value.
                Key = "z.floorLimit.enableIndividual",
                Name = "Floor Limit to follow",
                IsZoneParam = true,
                ParamId = 26, Width = ParamWidth.Single,
                Ui = UiKind.EnumDropdown,
                Options = MakeEnum(
                    (0, "SWT-2 Rotary Switch"),
                    (1, "Use individual (zone)")
                ),
                RawToUi = raw => raw, UiToRaw = ui => (int)ui
            },
            new()
            {
                Key = "z.floorLimit.currentRotary",
                Name = "Current SWT-2 Floor Limit Temp",
                IsZoneParam = false,
                ParamId = 40, Width = ParamWidth.Single,
                Ui = UiKind.EnumDropdown,
                Options = BuildRotaryFloorLimitOptions(),
                RawToUi = raw => raw, UiToRaw = ui => (int)ui,
                IsReadOnly = true
            },
            new()
            {
                Key = "z.floorLimit.limitTemp",
                Name = "Individual Floor Temperature Limit (cut-off)",
                IsZoneParam = true,
                ParamId = 27,Width = ParamWidth.Single,
                Ui = UiKind.IntNumber,
                Min = 0, Max = 85, Step = 1,
                Units = "°C",
                RawToUi = raw => raw, UiToRaw = ui => (int)ui
            },
            new()
            {
                Key = "z.floorLimit.dropBeforeReOn",
                Name = "Individual °C Drop below limit before relay on again",
                IsZoneParam = true,
                ParamId = 28, Width = ParamWidth.Single,
                Ui = UiKind.IntNumber,
                Min = 0, Max = 20, Step = 1,
                Units = "°C",
                RawToUi = raw => raw, UiToRaw = ui => (int)ui
            }
            ,
    new()
    {
        Key = "z.floorLimit.followSensor",
        Name = "ClimateSync Zone Floor limit Sensor to follow",
        Tooltip =
            "When a zone is set to Use Individual Zone Floor Limit, it will, by default, use the floor limit temperature sensor connected to that zone.\r\n" +
            "You can override this behavior and configure the zone to use a floor temperature sensor connected to a different zone.\r\n" +
            "This is commonly used when an outdoor temperature sensor is connected to a zone’s floor limit input and the zone is configured as second-stage heating that operates only when the outdoor temperature drops below a defined threshold. Other zones can then be set to follow the same outdoor sensor.\r\n" +
            "Additionally, an SSH zone can be configured to follow the same room temperature sensor as the primary heating zone (see Room Temperature Source setting).",

        IsZoneParam = true,
        ParamId = 39, Width = ParamWidth.Single,
        Ui = UiKind.EnumDropdown,
        Options = MakeEnum(
            (1, "Zone 1 Floor Sensor"),
            (2, "Zone 2 Floor Sensor"),
            (3, "Zone 3 Floor Sensor"),
            (4, "Zone 4 Floor Sensor"),
            (5, "Zone 5 Floor Sensor"),
            (6, "Zone 6 Floor Sensor"),
            (7, "Zone 7 Floor Sensor"),
            (8, "Zone 8 Floor Sensor")
        ),
        RawToUi = raw => raw,
        UiToRaw = ui => (int)ui
    }
        }
            };
        }

        /// <summary>
        /// Heating offset (ParamId 42) and cooling offset (ParamId 41), both signed tenths in one
        /// byte. Each item calls BuildRoomTempOffsetOptions itself, so they hold separate lists of
        /// 201 options.
        /// </summary>
        private static SettingGroup BuildRoomTempSensorOffsetGroup()
        {
            return new SettingGroup
            {
                Header = "Room Temperature Sensor Offset",
                Tooltip = "in some cases, the location where the room temperature sensor is installed does not properly reflect the actual room temperature. Here you can set an offset to the room temperature. Once set, the ClimateSync will control the Heating based on the offset room temp. as well it will FEED this temperature to the AC system (where FEED is supported).",

                Items = new List<SettingItem>
                    {
                        new()
                        {
                            // The options and the converter pair share one encoding: raw 250 shows
                            // as -0.6, and choosing -0.6 writes 250.
                            Key = "z.roomOffset.heating",
                            Name = "Heating Room Temperature Offset",
                            IsZoneParam = true,
                            ParamId = 42, Width = ParamWidth.Single,
                            Ui = UiKind.EnumDropdown,
                            Options = BuildRoomTempOffsetOptions(),
                            RawToUi = SignedTenths_RawToUi,
                            UiToRaw = SignedTenths_UiToRaw,
                            Units = "°C"
                        },
                        new()
                        {
                            Key = "z.roomOffset.cooling",
                            Name = "Cooling (AC) Room Temperature Offset",
                            IsZoneParam = true,
                            ParamId = 41, Width = ParamWidth.Single,
                            Ui = UiKind.EnumDropdown,
                            Options = BuildRoomTempOffsetOptions(),
                            RawToUi = SignedTenths_RawToUi,
                            UiToRaw = SignedTenths_UiToRaw,
                            Units = "°C"
                        }
                    }
            };
        }


        /// <summary>
        /// Per-zone freeze protection: an enable flag, trigger and deactivate temperatures in whole
        /// degrees, and a heat source choice, ParamIds 51 to 54.
        /// </summary>
        private static SettingGroup BuildFreezeProtectionGroup()
        {
            // The trigger caps at 30 °C while the deactivation point can go to 40 °C. Both start
            // at 0 with step 1.
            int maxTriggerTemp = 30; int step = 1;

            int maxDeactivateTemp = 40;

            return new SettingGroup
            {
                Header = "Freeze Protection",
                Tooltip = "Freeze Protection\r\nFreeze Protection ensures the property maintains a minimum indoor temperature. When enabled, you can set the temperature at which freeze protection will activate heating, and the temperature at which it will deactivate once the zone has warmed up.\r\n\r\n  Notes:  \r\n 1. Freeze Protection only activates if the zone is in the OFF state and the room temperature falls below the defined trigger temperature.\r\n 2. The Freeze Protection deactivation temperature must be set lower than any normal operating setpoint, as if the active setpoint is lower than the freeze-protection target temperature, the system may remain in Freeze Protection mode and never reach the deactivation point.",
                Note = "  Note:  \r\n The Freeze Protection deactivation temperature must be set lower than any normal operating setpoint.",
                Items = new List<SettingItem>
        {
            new()
            {
                // A 0/1 dropdown; the temperature items below keep their own values whichever
                // state this holds.
                Key = "z.freeze.enable",
                Name = "Enable Freeze Protection",
                IsZoneParam = true,
                ParamId = 51, Width = ParamWidth.Single,
                Ui = UiKind.EnumDropdown,
                Options = MakeEnum((0,"Disabled"),(1,"Enabled")),
                RawToUi = raw => raw, UiToRaw = ui => (int)ui
            },
            new()
            {
                Key = "z.freeze.trigger",
                Name = "Trigger Temperature",
                IsZoneParam = true,
                ParamId = 52, Width = ParamWidth.Single,
                Ui = UiKind.IntNumber,
                Min = 0, Max = maxTriggerTemp, Step = step,
                Units = "°C",
                RawToUi = raw => raw, UiToRaw = ui => (int)ui
            },
            new()
            {
                Key = "z.freeze.deactivate",
                Name = "Deactivate Temperature",
                IsZoneParam = true,
                ParamId = 53, Width = ParamWidth.Single,
                Ui = UiKind.IntNumber,
                Min = 0, Max = maxDeactivateTemp, Step = step,
                Units = "°C",
                RawToUi = raw => raw, UiToRaw = ui => (int)ui
            },
            new()
{
    Key = "z.freeze.heatSource",
    Name = "Heat Source",
    IsZoneParam = true,
    ParamId = 54, Width = ParamWidth.Single,
    Ui = UiKind.EnumDropdown,
    Options = MakeEnum((0,"Floor heating"),(1,"AC heat")),
    RawToUi = raw => raw, UiToRaw = ui => (int)ui
}
        }
            };
        }

        /// <summary>
        /// Same shape as freeze protection without the heat source item. The trigger and deactivate
        /// temperatures both run 0..85 whole degrees, ParamIds 55 to 57.
        /// </summary>
        private static SettingGroup BuildSetbackGroup()
        {
            int maxTemp = 85; int step = 1;

            return new SettingGroup
            {
                Header = "Setback (Overheat Protection)",
                Tooltip = "Room Overheat protection\r\nSetback is aimed to maintain a maximum indoor temperature. When enabled, you can set the temperature at which Setback will activate cooling operation, and the temperature at which it will deactivate once the zone has cooled down.\r\n\r\n  Notes:  \r\n Setback only activates if the zone is in the OFF state and the room temperature raises above the defined trigger temperature.\r\n The Setback deactivation temperature must be set higher than any normal operating setpoint, as if the active setpoint is higher than the Setback target temperature, the system may remain in Setback cycle and never reach the deactivation point.",
                Note = " The Setback deactivation temperature must be set higher than any normal operating setpoint.",
                Items = new List<SettingItem>
        {
            new()
            {
                Key = "z.setback.enable",
                Name = "Enable Setback",
                IsZoneParam = true,
                ParamId = 55, Width = ParamWidth.Single,
                Ui = UiKind.EnumDropdown,
                Options = MakeEnum((0,"Disabled"),(1,"Enabled")),
                RawToUi = raw => raw, UiToRaw = ui => (int)ui
            },
            new()
            {
                Key = "z.setback.trigger",
                Name = "Trigger Temperature",
                IsZoneParam = true,
                ParamId = 56, Width = ParamWidth.Single,
                Ui = UiKind.IntNumber,
                Min = 0, Max = maxTemp, Step = step,
                Units = "°C",
                RawToUi = raw => raw, UiToRaw = ui => (int)ui
            },
            new()
            {
                Key = "z.setback.deactivate",
                Name = "Deactivate Temperature",
                IsZoneParam = true,
                ParamId = 57, Width = ParamWidth.Single,
                Ui = UiKind.IntNumber,
                Min = 0, Max = maxTemp, Step = step,
                Units = "°C",
                RawToUi = raw => raw, UiToRaw = ui => (int)ui
            }
        }
            };
        }

        /// <summary>
        /// Minimum and maximum allowed setpoint, ParamIds 35 and 36, each a whole-degree number
        /// accepting 1..85 in steps of 1.
        /// </summary>
        private static SettingGroup BuildSetpointRangeGroup()
        {
            int min = 1; int step = 1;
            int max = 85;

            return new SettingGroup
            {
                Header = "Room Temperature Setpoint Range",
                Tooltip = "Temperature Set Point: \r\nAvailable Range: 1°C ~ 85°C  /  34°F ~ 185°F\r\nDefault Range: 5°C ~ 35°C / 41°F ~ 95°F",
                Items = new List<SettingItem>
        {
            new()
            {
                Key = "z.range.min",
                Name = "Minimum Allowed Setpoint",
                IsZoneParam = true,
                ParamId = 35, Width = ParamWidth.Single,
                Ui = UiKind.IntNumber,
                Min = min, Max = max, Step = step,
                Units = "°C",
                RawToUi = raw => raw, UiToRaw = ui => (int)ui
            },
            new()
            {
                Key = "z.range.max",
                Name = "Maximum Allowed Setpoint",
                IsZoneParam = true,
                ParamId = 36, Width = ParamWidth.Single,
                Ui = UiKind.IntNumber,
                Min = min, Max = max, Step = step,
                Units = "°C",
                RawToUi = raw => raw, UiToRaw = ui => (int)ui
            }
        }
            };
        }


        // ====== COMMON GROUPS ======
        private static IReadOnlyList<EnumOption> LineTypeOptions => MakeEnum((2, "Unused"), (1, "Master"), (0, "Slave"));
        /// <summary>
        /// Expression-bodied like LineTypeOptions, so each read builds a fresh list. The raw values
        /// are 3, 11, 12 and 13, not consecutive, and each option carries its own value.
        /// </summary>
        private static IReadOnlyList<EnumOption> LineTableOptions => MakeEnum((3, "CG5"), (11, "TR9"), (12, "TMTSC wall"), (13, "TMTSC FCU"));


        /// <summary>
        /// Six common items: three line states (ParamIds 12..14) and three table choices (15..17).
        /// Each item reads an option property, so each gets its own new list instance. Line state
        /// raw values run Unused 2, Master 1, Slave 0.
        /// </summary>
        private static SettingGroup BuildModbusLinesGroup()
        {
            // 12..17 are Common Parameters: Modbus line setup steps
            return new SettingGroup
            {
                Header = "Modbus Lines Activation and setup",
                Tooltip = "Function:\r\n Activate and configure Modbus lines L1, L2 L3\r\nhere you activate / deactivate modbus lines and set the modbus table application.\r\n\r\nNotes:\r\nonly one line can be set as a Slave.\r\nno need to set Modbus table for the slave line",
                Note = "Notes:\r\n1. only one line can be set as a Slave.\r\n2. no need to set Modbus table for the slave line",
                Items = new List<SettingItem>
        {
            new()
            {
                Key = "c.line1.type",
                Name = "Line 1 State",
                IsZoneParam = false,
                ParamId = 12, Width = ParamWidth.Single,
                Ui = UiKind.EnumDropdown,
                Options = LineTypeOptions,
                RawToUi = raw => raw, UiToRaw = ui => (int)ui
            },
            new()
            {
                Key = "c.line2.type",
                Name = "Line 2 State",
                IsZoneParam = false,
                ParamId = 13, Width = ParamWidth.Single,
                Ui = UiKind.EnumDropdown,
                Options = LineTypeOptions,
                RawToUi = raw => raw, UiToRaw = ui => (int)ui
            },
            new()
            {
                Key = "c.line3.type",
                Name = "Line 3 State",
                IsZoneParam = false,
                ParamId = 14, Width = ParamWidth.Single,
                Ui = UiKind.EnumDropdown,
                Options = LineTypeOptions,
                RawToUi = raw => raw, UiToRaw = ui => (int)ui
            },
            new()
            {
                Key = "c.line1.table",
                Name = "Line 1 Application Type (if Master)",
                IsZoneParam = false,
                ParamId = 15, Width = ParamWidth.Single,
                Ui = UiKind.EnumDropdown,
                Options = LineTableOptions,
                RawToUi = raw => raw, UiToRaw = ui => (int)ui
            },
            new()
            {
                Key = "c.line2.table",
                Name = "Line 2 Application Type (if Master)",
                IsZoneParam = false,
                ParamId = 16, Width = ParamWidth.Single,
                Ui = UiKind.EnumDropdown,
                Options = LineTableOptions,
                RawToUi = raw => raw, UiToRaw = ui => (int)ui
            },
            new()
            {
                Key = "c.line3.table",
                Name = "Line 3 Application Type (if Master)",
                IsZoneParam = false,
                ParamId = 17, Width = ParamWidth.Single,
                Ui = UiKind.EnumDropdown,
                Options = LineTableOptions,
                RawToUi = raw => raw, UiToRaw = ui => (int)ui
            }
        }
            };
        }



        /// <summary>
        /// Property, so a new two-option list is built per read: raw 0 for DHCP, 1 for a static
        /// address.
        /// </summary>
        private static IReadOnlyList<EnumOption> NetworkModeOptions => MakeEnum((0, "DHCP"), (1, "Static IP"));


        /// <summary>
        /// One common item, ParamId 28, with raw 0 selecting radiant heat only and raw 1 the
        /// combined mode.
        /// </summary>
        private static SettingGroup BuildHeatCommandTargetGroup()
        {
            return new SettingGroup
            {
                Header = "Automation Heat Command Target",
                Tooltip = "Function:\r\nAutomation “heat” command will trigger which mode?\r\n\r\nClimateSync supports three heat modes: \r\nAC Heat (\"heat\" mode), \r\nFloor Radiant Heat (\"haux\" mode), \r\nCombined Floor Radiant Heat & AC Heat (\"hh\" mode).\r\n\r\nBy default, when \"heat\" command is received from an Automation system via the CoolMaster/ CooLinkBridge, the ClimateSync will trigger AC HEAT mode.\r\nsome Automation system drivers only have one heat option (\"heat\" command). Here you can set which of the three options above will be used for \"heat\" mode.",
                Note = "Note: Requires SWC-3=ON. If SWC-3=OFF, HEAT triggers AC Heat.",
                Items = new List<SettingItem>
        {
            new()
            {
                Key = "c.heatcmd.target",
                Name = "Target heat source for \"HEAT\" Command",
                IsZoneParam = false,
                ParamId = 28, Width = ParamWidth.Single,
                Ui = UiKind.EnumDropdown,
                Options = MakeEnum((0,"HAUX (Radiant floor / radiator)"),(1,"HH (Combined)")),
                RawToUi = raw => raw, UiToRaw = ui => (int)ui
            }
        }
            };
        }
        /// <summary>
        /// A single common value, ParamId 41, in whole degrees from 0 to 20.
        /// </summary>
        private static SettingGroup BuildGlobalFloorReactivationDropGroup()
        {
            int maxDrop = 20; int step = 1;

            return new SettingGroup
            {
                Header = "Global Floor Limit Reactivation Drop",
                Tooltip = "By default, all zones with Floor Temp Limit Enabled (SWZx-2 ON) follow a common floor temperature limit, which is set using the rotary switch SWT-2.\r\n\r\nthis setting defines how many °C the floor temperature must drop (below the limit) before the relay switches ON again.",
                Note = "Note: \r\nIndividual zone limits available under zone settings",
                Items = new List<SettingItem>
            {
                new()
                {
                    Key = "c.floorLimit.drop",
                    Name = "°C Drop below limit before relay on again",
                    IsZoneParam = false,
                    ParamId = 41, Width = ParamWidth.Single,
                    Ui = UiKind.IntNumber,
                    Min = 0, Max = maxDrop, Step = step,
                    Units = "°C",
                    RawToUi = raw => raw, UiToRaw = ui => (int)ui
                }
            }
            };
        }

        /// <summary>
        /// One common dropdown, ParamId 37, listing every whole second from 0 to 240.
        /// </summary>
        private static SettingGroup BuildBoilerDelayTimeGroup()
        {
            return new SettingGroup
            {
                Header = "Boiler Delay Time",
                Tooltip = "When the ClimateSync calls for boiler demand, you can set a time delay for the boiler start. This is often used where you wish to first allow for the zone actuators to fully open before the boiler starts heating the water.",
                Items = new List<SettingItem>
        {
            new()
            {
                // Enumerable.Range(0, 241) yields 241 values, 0 through 240 inclusive. Each
                // option's raw value is the seconds count and its label is the same number in
                // invariant digits, so raw 90 is labeled "90".
                Key = "c.boiler.delay",
                Name = "Boiler trigger delay time in seconds",
                IsZoneParam = false,
                ParamId = 37, Width = ParamWidth.Single,
                Ui = UiKind.EnumDropdown,

                // 0..240
                Options = Enumerable.Range(0, 241)
                    .Select(seconds => new EnumOption(seconds, seconds.ToString(CultureInfo.InvariantCulture)))
                    .ToList(),

                DropdownWidthChars = 6,
                Units = "seconds",
                RawToUi = raw => raw,
                UiToRaw = ui => (int)ui
            }
        }
            };
        }

        /// <summary>
        /// Network mode plus three four-part addresses. Each address item lists four ParamIds, one
        /// per octet, and its ParamId equals the first of them. These items set no converters. The
        /// list places subnet (79..82) before gateway (75..78), and that is the order the common
        /// address iterator follows.
        /// </summary>
        private static SettingGroup BuildNetworkSettingsGroup()
        {


            // Each octet is bounded 0..255 with step 1.
            int ipMax = 255; int ipStep = 1;

            return new SettingGroup
            {
                Header = "Network Settings",
                Items = new List<SettingItem>
        {
            new()
            {
                // ParamId 70: raw 0 selects DHCP and raw 1 a static address.
                Key = "c.network.mode",
                Name = "Network Mode",
                IsZoneParam = false,
                ParamId = 70,
                Width = ParamWidth.Single,
                Ui = UiKind.EnumDropdown,
                Options = NetworkModeOptions,
                RawToUi = raw => raw,
                UiToRaw = ui => (int)ui
            },

            new()
            {
                Key = "c.network.ip",
                Name = "IP Address",
                IsZoneParam = false,
                ParamId = 71,
                ParamIds = new[] { 71, 72, 73, 74 },
                Width = ParamWidth.Single,
                Ui = UiKind.IpAddress,
                Min = 0,
                Max = ipMax,
                Step = ipStep
            },
            new()
            {
                Key = "c.network.subnet",
                Name = "Subnet Mask",
                IsZoneParam = false,
                ParamId = 79,
                ParamIds = new[] { 79, 80, 81, 82 },
                Width = ParamWidth.Single,
                Ui = UiKind.IpAddress,
                Min = 0,
                Max = ipMax,
                Step = ipStep
            },
            new()
            {
                Key = "c.network.gateway",
                Name = "Default Gateway",
                IsZoneParam = false,
                ParamId = 75,
                ParamIds = new[] { 75, 76, 77, 78 },
                Width = ParamWidth.Single,
                Ui = UiKind.IpAddress,
                Min = 0,
                Max = ipMax,
                Step = ipStep
            },
        }
            };
        }




        // ====== SWITCHES ======
        private static SettingGroup BuildZoneDipGroup()
        {
            // Three read-only per-zone items, ParamIds 1 to 3, mirroring switches SWZ-1 to SWZ-3.
            // This group lives in SwitchGroups, which neither address iterator visits.
            return new SettingGroup
            {
                Header = "Zone DIP",
                Tooltip = "Zone DIP switch settings (SWZ-1 to SWZ-3) applied per zone.",
                Note = "Applies to zones 1–8 (individual).",
                Items = new List<SettingItem>
                {
                    new()
                    {
                        // Two values only, 0 and 1; IsReadOnly marks it as display-only, like
                        // every item in the switch groups.
                        Key = "sw.zone.enable",
                        Name = "Zone Enable/Disable",
                        Description = "Zone usage state.",
                        Tooltip = "Hover tooltip:\r\n\r\nthis is set by DIP Switch SWZ-1:\r\nOFF = zone not in use\r\nON  = zone in use",
                        IsZoneParam = true,
                        ParamId = 1,
                        Width = ParamWidth.Single,
                        Ui = UiKind.EnumDropdown,
                        Options = MakeEnum((0,"Zone not in use"),(1,"Zone in use")),
                        RawToUi = raw => raw,
                        UiToRaw = ui => (int)ui,
                        IsReadOnly = true
                    },
                    new()
                    {
                        Key = "sw.zone.floorlimit",
                        Name = "Floor Temp Limit Enable/Disable",
                        Description = "Floor limit requirement.",
                        Tooltip = "Hover tooltip:\r\n\r\nthis is set by DIP Switch SWZ-2:\r\nOFF = Floor limit not required\r\nON  = Floor limit required",
                        IsZoneParam = true,
                        ParamId = 2,
                        Width = ParamWidth.Single,
                        Ui = UiKind.EnumDropdown,
                        Options = MakeEnum((0,"Floor limit not required"),(1,"Floor limit required")),
                        RawToUi = raw => raw,
                        UiToRaw = ui => (int)ui,
                        IsReadOnly = true
                    },
                    new()
                    {
                        Key = "sw.zone.heatingtype",
                        Name = "Zone Heating Type",
                        Description = "Defines zone heating application type.",
                        Tooltip = "Hover tooltip:\r\n\r\nFunction:\r\n Defines the zone heating application type.\r\n\r\nOptions:\r\nSWZ*-3 OFF = WET UFH (Radiant Heat) - zone demand will trigger the zone relay + Boiler & Pump Relays.\r\nSWZ*-3 ON + Zone Parameter x18 (value 1) = ELECTRIC UFH (Radiant Heat) - zone demand triggers the zone relay only.\r\nSWZ*-3 ON + Zone Parameter x18 (value 2) = RADIATOR - demand will trigger the zone relay + Boiler Relay.\r\nSWZ*-3 ON + Zone Parameter x18 (value 3) = ON/OFF only - zone locked in FAN mode - zone demand triggers the zone relay only. (no temperature control).\r\n\r\nNote: if SWZ*-3 is ON, proceed to zone settings to select the application type",
                        IsZoneParam = true,
                        ParamId = 3,
                        Width = ParamWidth.Single,
                        Ui = UiKind.EnumDropdown,
                        Options = MakeEnum((0,"WET UFH"),(1,"OTHER (use param x18)")),
                        RawToUi = raw => raw,
                        UiToRaw = ui => (int)ui,
                        IsReadOnly = true
                    },

                }
            };
        }

        private static SettingGroup BuildCommonDipGroup()
        {
            // Four read-only common items for SWC-1, SWC-3, SWC-6 and SWC-8, ParamIds 19, 21, 24
            // and 26, each a 0/1 dropdown with identity converters.
            return new SettingGroup
            {
                Header = "Common DIP",
                Tooltip = "Common DIP switch settings (SWC-1, SWC-3, SWC-6, SWC-8) applied to all zones.",
                Items = new List<SettingItem>
                {
                    new()
                    {
                        Key = "sw.common.autoheat",
                        Name = "Heat Source for AUTO Mode",
                        Description = "Auto mode heat source selection.",
                        Tooltip = "Hover tooltip:\r\n\r\nClimateSync offers two options for AUTO Operation Mode:\r\n AC AUTO: The AC will Cool or Heat based on set point (deadband by AC Logic).\r\n ClimateSync AUTO: ClimateSync automatically switches between floor radiant heat (or Radiator) and air conditioning, based on the set point and room.\r\n\r\nAuto mode type will follow DIP switch SWC-1:\r\nOFF = AC AUTO\r\nON  = ClimateSync AUTO",
                        IsZoneParam = false,
                        ParamId = 19, 
                        Width = ParamWidth.Single,
                        Ui = UiKind.EnumDropdown,
                        Options = MakeEnum((0,"AC AUTO"),(1,"ClimateSync AUTO")),
                        RawToUi = raw => raw, UiToRaw = ui => (int)ui,
                        IsReadOnly = true
                    },
                    new()
                    {
                        Key = "sw.common.heatsource",
                        Name = "Heat source for HEAT mode",
                        Description = "Heat command target.",
                        Tooltip = "Hover tooltip:\r\n\r\nFunction:\r\nAutomation “heat” command will trigger which mode?\r\n\r\nClimateSync supports three heat modes:\r\nAC Heat (“heat” mode), Floor Radiant Heat (“haux” mode), Combined Floor Radiant Heat & AC Heat (“hh” mode).\r\n\r\nBy default, when “heat” command is received from an Automation system via the CoolMaster/CooLinkBridge, the ClimateSync will trigger AC HEAT mode.\r\nSome automation system drivers only have one heat option (“heat” command). If you switch ON DIP switch SWC-3, the “heat” command will trigger UFH or Combined UFH & AC Heat (each zone has a separate parameter for this - Zone parameter 28. You can set that on each zone tab).",
                        IsZoneParam = false,
                        ParamId = 21, 
                        Width = ParamWidth.Single,
                        Ui = UiKind.EnumDropdown,
                        Options = MakeEnum((0,"AC Heat"),(1,"Floor Heat (HAUX) / HH (follow x28)")),
                        RawToUi = raw => raw, UiToRaw = ui => (int)ui,
                        IsReadOnly = true
                    },
                    new()
                    {
                        Key = "sw.common.filtersign",
                        Name = "Filter warning Sign Meaning",
                        Description = "Meaning of the ! sign.",
                        Tooltip = "Hover tooltip:\r\n\r\nThe ! sign displayed in the zone screens on the IoC app or on the automation system may suggest filter cleaning is required or that the floor limit temperature has been reached. To set this, we use DIP switch SWC-6:\r\nOFF = Filter Sign\r\nON  = Floor limit reached sign",
                        IsZoneParam = false,
                        ParamId = 24, 
                        Width = ParamWidth.Single,
                        Ui = UiKind.EnumDropdown,
                        Options = MakeEnum((0,"Clean AC filter"),(1,"Floor temp limit reached")),
                        RawToUi = raw => raw, UiToRaw = ui => (int)ui,
                        IsReadOnly = true
                    },
                    new()
                    {
                        Key = "sw.common.usb",
                        Name = "USB ASCII Communication",
                        Description = "USB-C communication port state.",
                        Tooltip = "Hover tooltip:\r\n\r\nOptions:\r\nSWC-8 OFF = USB-C communication port inactive\r\nSWC-8 ON  = USB-C communication port active",
                        IsZoneParam = false,
                        ParamId = 26, 
                        Width = ParamWidth.Single,
                        Ui = UiKind.EnumDropdown,
                        Options = MakeEnum((0,"Disabled"),(1,"Enabled")),
                        RawToUi = raw => raw, UiToRaw = ui => (int)ui,
                        IsReadOnly = true
                    }
                }
            };
        }

        private static SettingGroup BuildRotarySwitchGroup()
        {
            // Two read-only common items: the SWT-2 floor limit (ParamId 40) and the SWA address
            // (ParamId 27).
            return new SettingGroup
            {
                Header = "Rotary",
                Tooltip = "Rotary switch settings for global floor limit (SWT-2) and network address (SWA).",
                Items = new List<SettingItem>
                {

                    new()
                    {
                        // Its raw value is the limit in °C, 27 to 42, not the switch position,
                        // because BuildRotaryFloorLimitOptions stores the temperature as each
                        // option's value.
                        Key = "sw.rotary.floorlimit",
                        Name = "Global Floor Temperature Limit",
                        Description = "Global floor temperature limit (rotary).",
                        Tooltip = "Hover tooltip:\r\n\r\nFollows rotary switch SWT-2.\r\nPositions 0–F => 27–42°C",
                        IsZoneParam = false,
                        ParamId = 40,
                        Width = ParamWidth.Single,
                        Ui = UiKind.EnumDropdown,
                        Options = BuildRotaryFloorLimitOptions(),
                        RawToUi = raw => raw,
                        UiToRaw = ui => (int)ui,
                        IsReadOnly = true
                    },
                    new()
                    {
                        Key = "sw.rotary.address",
                        Name = "ClimateSync Network Address",
                        Description = "ClimateSync network address.",
                        Tooltip = "Hover tooltip:\r\n\r\nClimateSync Address: up to 16 ClimateSyncs can be daisy chained as one network (Rotary switch SWA: addresses 0~F)\r\n\r\nNote: the zone addresses for each ClimateSync will follow SWA address as below:\r\nSWA Address 0 = 001, 002, 003,...008\r\nSWA Address 1 = 011, 012, 013,...018\r\nSWA Address 2 = 021, 022, 023,...028\r\nSWA Address 3 = 031, 032, 033,...038\r\nSWA Address 4 = 041, 042, 043,...048\r\nSWA Address 5 = 051, 052, 053,...058\r\nSWA Address 6 = 061, 062, 063,...068\r\nSWA Address 7 = 071, 072, 073,...078\r\nSWA Address 8 = 081, 082, 083,...088\r\nSWA Address 9 = 091, 092, 093,...098\r\nSWA Address A = 101, 102, 103,...108\r\nSWA Address B = 111, 112, 113,...118\r\nSWA Address C = 121, 122, 123,...128\r\nSWA Address D = 131, 132, 133,...138\r\nSWA Address E = 141, 142, 143,...148\r\nSWA Address F = 151, 152, 153,...158",
                        IsZoneParam = false,
                        ParamId = 27, 
                        Width = ParamWidth.Single,
                        Ui = UiKind.EnumDropdown,
                        Options =BuildHexAddressOptions(),
                        RawToUi = raw => raw,
                        UiToRaw = ui => (int)ui,
                        IsReadOnly = true
                    }
                }
            };
        }


        // ---- Rotary options (SWT-2) ----
        // Position values (0–F) and their temperatures.
        private static IReadOnlyList<EnumOption> BuildRotaryFloorLimitOptions()
        {
            // Sixteen options, one per rotary position 0..F, each one degree warmer than the
            // previous.
            var list = new List<EnumOption>();
            // Position 0 starts at 27 °C, so position F (15) ends at 42 °C.
            int temp = 27;

            for (int pos = 0; pos <= 15; pos++)
            {
                // Fahrenheit is only for the label and rounds half away from zero: 27 °C gives
                // 80.6, shown as 81 °F, and 42 °C gives 107.6, shown as 108 °F.
                int f = (int)Math.Round((temp * 9.0 / 5.0) + 32.0, MidpointRounding.AwayFromZero);
                // {pos:X} prints the position as one uppercase hex digit, e.g. "Position A (37°C /
                // 99°F)".
                var label = $"Position {pos:X} ({temp}°C / {f}°F)";
                // The stored value is temp, not pos; a raw value from the device is matched
                // against degrees.
                list.Add(new EnumOption(temp, label));
                temp++;
            }

            return list;
        }

        /// <summary>
        /// Sixteen options whose raw value is the position 0..15 itself. The label shows the hex
        /// digit and then the position counted from one, so raw 10 is labeled "A (11)".
        /// </summary>
        private static IReadOnlyList<EnumOption> BuildHexAddressOptions()
        {
            var list = new List<EnumOption>();

            for (int pos = 0; pos <= 15; pos++)
            {
                // e.g. "0 (1)", "F (16)"
                var label = $"{pos:X} ({pos + 1})";
                list.Add(new EnumOption(pos, label));
            }

            return list;
        }


        /// <summary>
        /// Static fields initialize in textual order, so SensorResistanceOptions, declared earlier,
        /// is already set when BuildSensorsGroup runs inside this initializer. A static field
        /// declared after this one would still be null at that point. This list order is also the
        /// order GetAllZoneAddresses walks.
        /// </summary>
        public static readonly IReadOnlyList<SettingGroup> ZoneGroups = new List<SettingGroup>
        {
            BuildResetStateAndLockGroup(),
            BuildApplicationTypeGroup(),
            BuildHysteresisGroup(),
            BuildAutoModeDeadbandGroup(),
            BuildSensorsGroup(),

            BuildTempSourceGroup(),
            BuildRoomTempSensorOffsetGroup(),
            BuildFloorTempLimitGroup(),
            BuildFreezeProtectionGroup(),
            BuildSetbackGroup(),
            BuildSetpointRangeGroup()
         
        };

        /// <summary>
        /// Common groups in the order GetAllCommonAddresses walks them; like ZoneGroups, the
        /// builders run once, during type initialization.
        /// </summary>
        public static readonly IReadOnlyList<SettingGroup> CommonGroups = new List<SettingGroup>
        {
            BuildModbusLinesGroup(),
            BuildHeatCommandTargetGroup(),
            BuildBoilerDelayTimeGroup(),
            BuildGlobalFloorReactivationDropGroup(),
            BuildNetworkSettingsGroup()
        };


        /// <summary>
        /// Switch readings only; neither address iterator reads this list.
        /// </summary>
        public static readonly IReadOnlyList<SettingGroup> SwitchGroups = new List<SettingGroup>
        {
            BuildZoneDipGroup(),
            BuildCommonDipGroup(),
            BuildRotarySwitchGroup()
        };


        /// <summary>
        /// A lazy iterator: nothing runs until it is enumerated. Each item yields one address, or
        /// one per entry in ParamIds as zone*100 plus the id, so zone 2 with id 71 gives 271. Items
        /// without ParamIds defer to ComputeAddress(zone). No deduplication is done, so items
        /// sharing a ParamId each contribute their own address.
        /// </summary>
        public static IEnumerable<int> GetAllZoneAddresses(int zone)
        {
            foreach (var g in ZoneGroups)
                foreach (var it in g.Items)
                {
                    // A null ParamIds and an empty one both fall to the single ComputeAddress
                    // call, so an empty array still yields one address for its item.
                    if (it.ParamIds != null && it.ParamIds.Count > 0)
                    {
                        foreach (var pid in it.ParamIds)
                            yield return (zone * 100) + pid;
                    }
                    else
                    {
                        yield return it.ComputeAddress(zone);
                    }
                }
        }



        /// <summary>
        /// Same walk over CommonGroups, but ParamIds are yielded unchanged. The IP item gives 71,
        /// 72, 73, 74, then the subnet 79..82, then the gateway 75..78, in item order.
        /// </summary>
        public static IEnumerable<int> GetAllCommonAddresses()
        {
            foreach (var g in CommonGroups)
                foreach (var it in g.Items)
                {
                    if (it.ParamIds != null && it.ParamIds.Count > 0)
                    {
                        foreach (var pid in it.ParamIds)
                            yield return pid;
                    }
                    else
                    {
                        // Common items without ParamIds call ComputeAddress with 1 as the
                        // argument.
                        yield return it.ComputeAddress(1);
                    }
                }
        }


    }
}
