/*
 * Shows a fixed grid of per-zone climate readings and fills it from a flat key/value snapshot. The
 * constructor builds a 13-column table with one header row and eight zone rows, and keeps each
 * row's labels in a ZoneRow keyed by zone number. ApplySnapshot passes the snapshot through
 * NormalizeValues, which trims keys, rewrites undotted zone keys into "ZoneN.Field" form and maps
 * alias field names to canonical ones. It then writes each canonical field's value into its label,
 * or a placeholder when the key is missing or null. GetValueString turns raw values, including
 * JsonElement, into display text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace ClimateSyncTool
{
    public sealed class PlaybackControlsView : UserControl
    {
        private const int TotalZones = 8;
        /// <summary>
        /// Zone number (1 to TotalZones) to that row's labels, filled once in the constructor and
        /// read by every ApplySnapshot call.
        /// </summary>
        private readonly Dictionary<int, ZoneRow> _rows = new();

        public PlaybackControlsView()
        {
            Dock = DockStyle.Fill;
            AutoScroll = true;

            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 13,
                Font = new Font(DefaultFont, FontStyle.Regular),
                Margin = new Padding(0),
            };

            // Widths come from the rendered width of strings of zeros in the table font, so
            // columns scale with font size; the extra 12 pixels leave room for cell margins.
            var fixedColumnWidth = 85;
            var modeTargetColumnWidth = TextRenderer.MeasureText(new string('0', 33), table.Font).Width;
            var setpointColumnWidth = TextRenderer.MeasureText(new string('0', 10), table.Font).Width;
            var numericColumnWidth = TextRenderer.MeasureText("000000000", table.Font).Width + 12;
            var limitColumnWidth = TextRenderer.MeasureText("0000000", table.Font).Width + 12;

            // Columns are added in the same left-to-right order as the header labels in
            // AddHeaderRow and the cells in AddZoneRow, so all three must be changed together.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90)); // Zone
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, fixedColumnWidth));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, fixedColumnWidth));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, modeTargetColumnWidth)); // Mode Target
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, fixedColumnWidth));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, setpointColumnWidth));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, numericColumnWidth));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, numericColumnWidth));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, numericColumnWidth));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, limitColumnWidth));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, numericColumnWidth));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, numericColumnWidth));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, numericColumnWidth));

            // With a fixed-size grid, cells may only go inside the existing rows and columns,
            // which is why AddHeaderRow and AddZoneRow raise RowCount before adding each row's
            // labels.
            table.GrowStyle = TableLayoutPanelGrowStyle.FixedSize;

            AddHeaderRow(table);

            for (var zone = 1; zone <= TotalZones; zone++)
            {
                _rows[zone] = AddZoneRow(table, zone);
            }

            var wrap = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
                Margin = new Padding(0),
            };

            // The table is undocked after being filled so it keeps its own auto-sized width inside
            // the auto-sized wrap panel instead of being stretched, leaving the control's
            // AutoScroll to handle a grid wider than the view.
            table.Dock = DockStyle.None;
            table.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            wrap.Controls.Add(table);
            Controls.Add(wrap);
        }

        /// <summary>
        /// Every zone row is rewritten on each call, so a field absent from this snapshot resets to
        /// "--" (or blank for LimitReached) rather than keeping an older value. Lookups ignore case
        /// because NormalizeValues returns a case-insensitive dictionary, so "zone1.power" also
        /// fills Zone 1's Power cell.
        /// </summary>
        public void ApplySnapshot(Dictionary<string, object> values)
        {
            var normalized = NormalizeValues(values);
            foreach (var (zone, row) in _rows)
            {
                var prefix = $"Zone{zone}.";
                row.Power.Text = GetValueString(normalized, prefix + "Power") ?? "--";
                row.Mode.Text = GetValueString(normalized, prefix + "Mode") ?? "--";
                row.ModeTarget.Text = GetValueString(normalized, prefix + "ModeTarget") ?? "--";
                row.Fan.Text = GetValueString(normalized, prefix + "Fan") ?? "--";
                row.Setpoint.Text = GetValueString(normalized, prefix + "Setpoint") ?? "--";
                row.RoomTemp.Text = GetValueString(normalized, prefix + "RoomTemp") ?? "--";
                row.FloorTemp.Text = GetValueString(normalized, prefix + "FloorTemp") ?? "--";
                row.LimitSet.Text = GetValueString(normalized, prefix + "LimitSet") ?? "--";
                row.LimitReached.Text = GetValueString(normalized, prefix + "LimitReached") ?? string.Empty;
                row.RcTemp.Text = GetValueString(normalized, prefix + "RcTemp") ?? "--";
                row.AcTemp.Text = GetValueString(normalized, prefix + "AcTemp") ?? "--";
                row.ErrorCode.Text = GetValueString(normalized, prefix + "ErrorCode") ?? "--";
            }
        }

        /// <summary>
        /// Keys are trimmed and blank keys dropped; keys that are equal after trimming or case
        /// folding collapse, and the entry enumerated later wins.
        /// </summary>
        private static Dictionary<string, object> NormalizeValues(Dictionary<string, object> values)
        {
            var normalized = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, value) in values)
            {
                if (!string.IsNullOrWhiteSpace(key))
                {
                    normalized[key.Trim()] = value;
                }
            }

            // Some telemetry sources send prefixed keys without a dot
            // (e.g. "Zone1_Power", "Zone1Power" or "Zone2-Power").
            // If no dotted keys are present, rewrite them as "ZoneN.<Field>"
            // and continue normalization.
            if (!normalized.Keys.Any(k => k.Contains('.')))
            {
                var synthesized = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var (key, value) in normalized)
                {
                    var trimmedKey = key.Trim();
                    if (TrySplitZoneKey(trimmedKey, out var zonePrefix, out var suffix))
                    {
                        synthesized[zonePrefix + "." + suffix] = value;
                        continue;
                    }

                    // Reached only when the regex split fails, for example "ZoneA_Power", which
                    // has no digits: splitting on '_' gives ["ZoneA", "Power"] and becomes
                    // "ZoneA.Power". Keys whose first part does not start with "Zone" are kept as
                    // they are.
                    var parts = trimmedKey.Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && parts[0].StartsWith("Zone", StringComparison.OrdinalIgnoreCase))
                    {
                        synthesized[parts[0] + "." + string.Join("_", parts.Skip(1))] = value;
                    }
                    else
                    {
                        synthesized[trimmedKey] = value;
                    }
                }

                normalized = synthesized;
            }

            // Aliases are matched against the field part after TryNormalizeKey has removed spaces
            // and underscores, and the comparer ignores case, so "Zone3.Set_Point" becomes suffix
            // "SetPoint" and then "Zone3.Setpoint". Canonical names such as "Power" are not listed
            // and pass through unchanged.
            var mapping = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["OnOff"] = "Power",
                ["ONOFF"] = "Power",
                ["PowerState"] = "Power",
                ["ModeTargetText"] = "ModeTarget",
                ["Target"] = "ModeTarget",
                ["SetPoint"] = "Setpoint",
                ["Set_Point"] = "Setpoint",
                ["RoomTemperature"] = "RoomTemp",
                ["FloorTemperature"] = "FloorTemp",
                ["LimitSetpoint"] = "LimitSet",
                ["LimitReached"] = "LimitReached",
                ["RcTemperature"] = "RcTemp",
                ["AcTemperature"] = "AcTemp",
                ["Error"] = "ErrorCode",
                ["Error_Code"] = "ErrorCode",
            };

            // If a snapshot holds both an alias and its canonical key for one zone, for example
            // "Zone1.OnOff" and "Zone1.Power", whichever is enumerated later overwrites the other.
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, value) in normalized)
            {
                if (TryNormalizeKey(key, mapping, out var normalizedKey))
                {
                    result[normalizedKey] = value;
                }
                else
                {
                    result[key] = value;
                }
            }

            return result;
        }

        /// <summary>
        /// Splits an undotted key into its zone part and field part, returning false when the key
        /// does not start with "Zone", the pattern fails, or the field part is empty.
        /// </summary>
        private static bool TrySplitZoneKey(string key, out string zonePrefix, out string suffix)
        {
            zonePrefix = string.Empty;
            suffix = string.Empty;

            if (!key.StartsWith("Zone", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The zone group takes "Zone", optional spaces and digits; an optional '.', '_' or '-'
            // separator follows. "Zone2-Power" gives "Zone2" and "Power", and "Zone1Power" gives
            // "Zone1" and "Power".
            var match = System.Text.RegularExpressions.Regex.Match(
                key,
                @"^(Zone\s*\d+)\s*[._-]?\s*(.+)$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (!match.Success)
            {
                return false;
            }

            // Spaces are removed so "Zone 4_Fan" yields "Zone4", matching the "ZoneN." prefix that
            // ApplySnapshot looks up.
            zonePrefix = match.Groups[1].Value.Replace(" ", string.Empty);
            suffix = match.Groups[2].Value.Trim().TrimStart('.', '_', '-');

            return !string.IsNullOrWhiteSpace(suffix);
        }

        /// <summary>
        /// Maps the field part of a dotted key to its canonical name; on false, normalized still
        /// holds the original key, which the caller keeps. Only the field part is changed, so the
        /// zone part must already read "ZoneN" to be found by ApplySnapshot.
        /// </summary>
        private static bool TryNormalizeKey(
            string key,
            Dictionary<string, string> mapping,
            out string normalized)
        {
            normalized = key;

            var trimmedKey = key.Trim();
            if (string.IsNullOrWhiteSpace(trimmedKey))
            {
                return false;
            }

            var separatorIndex = trimmedKey.IndexOf('.');
            // Keys with no dot, a leading dot or a trailing dot are left alone; only the first dot
            // separates zone from field.
            if (separatorIndex <= 0 || separatorIndex == trimmedKey.Length - 1)
            {
                return false;
            }

            var zonePrefix = trimmedKey.Substring(0, separatorIndex);
            var suffix = trimmedKey[(separatorIndex + 1)..]
                .Replace(" ", string.Empty)
                .Replace("_", string.Empty);

            if (!mapping.TryGetValue(suffix, out var mappedSuffix))
            {
                return false;
            }

            normalized = $"{zonePrefix}.{mappedSuffix}";
            return true;
        }

        /// <summary>
        /// Returns null for a missing key or a null value, letting ApplySnapshot supply its
        /// placeholder.
        /// </summary>
        private static string? GetValueString(Dictionary<string, object> values, string key)
        {
            if (!values.TryGetValue(key, out var raw) || raw is null)
            {
                return null;
            }

            if (raw is JsonElement element)
            {
                // Strings are returned without JSON quotes, numbers keep their JSON text, and
                // booleans use "True" and "False" so they read the same as a boxed bool's
                // ToString.
                return element.ValueKind switch
                {
                    JsonValueKind.String => element.GetString(),
                    JsonValueKind.Number => element.ToString(),
                    JsonValueKind.True => "True",
                    JsonValueKind.False => "False",
                    _ => element.ToString()
                };
            }

            return raw.ToString();
        }

        private static void AddHeaderRow(TableLayoutPanel table)
        {
            // The row index is read before RowCount is raised, so the header lands in row 0 and
            // each zone row gets the next free index.
            var row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            table.Controls.Add(MakeHeaderLabel("Zone"), 0, row);
            table.Controls.Add(MakeHeaderLabel("ON/OFF"), 1, row);
            table.Controls.Add(MakeHeaderLabel("Mode"), 2, row);
            table.Controls.Add(MakeHeaderLabel("Mode Target"), 3, row);
            table.Controls.Add(MakeHeaderLabel("Fan"), 4, row);
            table.Controls.Add(MakeHeaderLabel("Setpoint"), 5, row);
            table.Controls.Add(MakeHeaderLabel("Room Temp"), 6, row);
            table.Controls.Add(MakeHeaderLabel("Floor Temp"), 7, row);
            table.Controls.Add(MakeHeaderLabel("Limit Set"), 8, row);
            table.Controls.Add(MakeHeaderLabel("Limit"), 9, row);
            table.Controls.Add(MakeHeaderLabel("RC Temp"), 10, row);
            table.Controls.Add(MakeHeaderLabel("AC Temp"), 11, row);
            table.Controls.Add(MakeHeaderLabel("Error Code"), 12, row);
        }

        private static ZoneRow AddZoneRow(TableLayoutPanel table, int zone)
        {
            // Every cell, including the zone name, gets a minimum width of nine zeros in the
            // default font, so a short value such as "--" does not shrink its cell.
            var textWidth = TextRenderer.MeasureText(new string('0', 9), Control.DefaultFont).Width;
            var minSize = new Size(textWidth, 0);

            var row = new ZoneRow
            {
                Zone = MakeCellLabel($"Zone {zone}", ContentAlignment.MiddleLeft, minSize),
                Power = MakeCellLabel("--", ContentAlignment.MiddleCenter, minSize),
                Mode = MakeCellLabel("--", ContentAlignment.MiddleCenter, minSize),
                ModeTarget = MakeCellLabel("--", ContentAlignment.MiddleCenter, minSize),
                Fan = MakeCellLabel("--", ContentAlignment.MiddleCenter, minSize),
                Setpoint = MakeCellLabel("--", ContentAlignment.MiddleCenter, minSize),
                RoomTemp = MakeCellLabel("--", ContentAlignment.MiddleCenter, minSize),
                FloorTemp = MakeCellLabel("--", ContentAlignment.MiddleCenter, minSize),
                LimitSet = MakeCellLabel("--", ContentAlignment.MiddleCenter, minSize),
                LimitReached = MakeCellLabel(string.Empty, ContentAlignment.MiddleCenter, minSize),
                RcTemp = MakeCellLabel("--", ContentAlignment.MiddleCenter, minSize),
                AcTemp = MakeCellLabel("--", ContentAlignment.MiddleCenter, minSize),
                ErrorCode = MakeCellLabel("--", ContentAlignment.MiddleCenter, minSize),
            };

            // Zone rows are added in the constructor's loop order, so zone N sits in table row N
            // below the header.
            var tableRow = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            table.Controls.Add(row.Zone, 0, tableRow);
            table.Controls.Add(row.Power, 1, tableRow);
            table.Controls.Add(row.Mode, 2, tableRow);
            table.Controls.Add(row.ModeTarget, 3, tableRow);
            table.Controls.Add(row.Fan, 4, tableRow);
            table.Controls.Add(row.Setpoint, 5, tableRow);
            table.Controls.Add(row.RoomTemp, 6, tableRow);
            table.Controls.Add(row.FloorTemp, 7, tableRow);
            table.Controls.Add(row.LimitSet, 8, tableRow);
            table.Controls.Add(row.LimitReached, 9, tableRow);
            table.Controls.Add(row.RcTemp, 10, tableRow);
            table.Controls.Add(row.AcTemp, 11, tableRow);
            table.Controls.Add(row.ErrorCode, 12, tableRow);

            return row;
        }

        private static Label MakeHeaderLabel(string text)
        {
            return new Label
            {
                AutoSize = true,
                Text = text,
                Font = new Font(DefaultFont, FontStyle.Bold),
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 6, 3, 6),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
            };
        }

        /// <summary>
        /// Cell labels fill their cell, so their text alignment decides where the value appears;
        /// the taller vertical margin than the header's spaces out the data rows.
        /// </summary>
        private static Label MakeCellLabel(string text, ContentAlignment alignment, Size minimumSize)
        {
            return new Label
            {
                AutoSize = true,
                MinimumSize = minimumSize,
                Text = text,
                Anchor = AnchorStyles.None,
                Margin = new Padding(3, 8, 3, 8),
                Dock = DockStyle.Fill,
                TextAlign = alignment,
            };
        }

        /// <summary>
        /// Holds one row's 13 labels, one per column, so ApplySnapshot can set text directly
        /// without searching the table. The Zone label is set once at creation and never updated.
        /// </summary>
        private sealed class ZoneRow
        {
            public required Label Zone { get; init; }
            public required Label Power { get; init; }
            public required Label Mode { get; init; }
            public required Label ModeTarget { get; init; }
            public required Label Fan { get; init; }
            public required Label Setpoint { get; init; }
            public required Label RoomTemp { get; init; }
            public required Label FloorTemp { get; init; }
            public required Label LimitSet { get; init; }
            public required Label LimitReached { get; init; }
            public required Label RcTemp { get; init; }
            public required Label AcTemp { get; init; }
            public required Label ErrorCode { get; init; }
        }
    }

    // KeyValuePair<TKey, TValue>.Deconstruct, which .NET Core 2.0+ has and net48 lacks.
    internal static class KeyValuePairExtensions
    {
        /// <summary>
        /// Lets the foreach loops in PlaybackControlsView deconstruct dictionary entries into (key,
        /// value) pairs.
        /// </summary>
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> pair, out TKey key, out TValue value)
        {
            key = pair.Key;
            value = pair.Value;
        }
    }
}
