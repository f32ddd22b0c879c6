/*
 * Holds the nested helper types and static tables that UiGenerator uses to build its settings rows
 * and zone controls. RowBinding ties one setting item to its row of controls and pushes raw
 * register values into whichever editor the item uses. ZoneControlState keeps the last known
 * values and the controls for one zone. The option records and classes feed dropdowns and buttons,
 * and the static helpers build the command caption and the refresh button row.
 */
using System.Globalization;

namespace ClimateSyncTool;

public sealed partial class UiGenerator
{
    /// <summary>
    /// One settings row. It holds the item, its address or addresses, the row's controls, the
    /// temperature limits and the conversions between stored UI values and displayed values.
    /// </summary>
    private sealed class RowBinding
    {
        /// <summary>
        /// Counts programmatic updates in progress. SetFromRawValues raises it for its whole body
        /// and lowers it in finally, so the count returns to its prior value even if a control
        /// setter throws. Interlocked lets overlapping updates stack correctly.
        /// </summary>
        public int SuppressEvents;
        /// <summary>
        /// For dropdowns this holds the raw value, and for numeric editors it holds the UI value
        /// before display conversion and clamping. The IP path leaves it unchanged.
        /// </summary>
        public decimal LastUiValue;
        public CancellationTokenSource? PendingWriteCts;
        public TextBox? IpTextBox;
        public bool IsHeatingTypeLocked;

        public SettingItem Item { get; init; } = null!;
        public IReadOnlyList<int> Addresses { get; init; } = Array.Empty<int>();
        public int Address { get; init; }
        public ParamWidth Width { get; init; }
        public int? Zone { get; init; }
        public Control NameCell { get; init; } = null!;
        public Label NameLabel { get; init; } = null!;
        public string OriginalName { get; init; } = string.Empty;
        public Control Editor { get; init; } = null!;
        public Label UnitsLabel { get; init; } = null!;
        public string OriginalUnits { get; init; } = string.Empty;
        public Label CommandLabel { get; init; } = null!;
        public Label StatusLabel { get; init; } = null!;
        public bool IsTemperature { get; init; }
        public bool IsTemperatureDelta { get; init; }
        public decimal? MinCelsius { get; set; }
        public decimal? MaxCelsius { get; set; }
        public decimal? StepCelsius { get; set; }
        public int BaseDecimalPlaces { get; init; } = 0;
        public IReadOnlyList<EnumOption>? BaseOptions { get; init; } = null;
        /// <summary>
        /// Both conversions default to identity. SetFromRawValues applies UiToDisplay before
        /// clamping to the editor's range.
        /// </summary>
        public Func<decimal, decimal> UiToDisplay { get; set; } = value => value;
        public Func<decimal, decimal> DisplayToUi { get; set; } = value => value;

        public void SetStatus(string s)
        {
            StatusLabel.Text = s;
            // Only the exact, case-sensitive texts "OK" and "ERR" get green or red, and every
            // other status is shown in gray.
            StatusLabel.ForeColor = s == "OK" ? Color.DarkGreen : s == "ERR" ? Color.DarkRed : Color.DimGray;
        }

        public void SetFromRaw(int raw)
        {
            // Wraps the single value so that every editor kind goes through the same path.
            SetFromRawValues(new[] { raw });
        }

        public void SetFromRawValues(IReadOnlyList<int> raws)
        {
            Interlocked.Increment(ref SuppressEvents);
            try
            {
                // An empty list is treated as a raw value of 0. Only the IP path reads beyond the
                // first element.
                var raw = raws.Count > 0 ? raws[0] : 0;
                // With no RawToUi converter, the raw value is used unchanged as the UI value.
                var ui = Item.RawToUi is null ? raw : Item.RawToUi(raw);

                if (Item.Ui == UiKind.EnumDropdown && Editor is ComboBox combo)
                {
                    // If we have a data source, rely on binding/SelectedValue
                    if (combo.DataSource is not null)
                    {
                        combo.SelectedValue = raw;
                    }
                    else
                    {
                        // fallback for manual items
                        combo.SelectedItem = Item.Options?.FirstOrDefault(o => o.Value == raw);
                    }

                    UpdateComboBoxWidths(combo);
                    // Dropdowns store the raw value here, not the converted UI value.
                    LastUiValue = raw;
                }
                else if (Item.Ui == UiKind.IpAddress && IpTextBox is not null)
                {
                    // Take up to 4 values, clamp each into the byte range and pad missing octets with 0.
                    var octets = raws.Take(4)
                        .Select(rawValue => Math.Max(0, Math.Min(255, rawValue)))
                        .ToArray();
                    if (octets.Length < 4)
                    {
                        Array.Resize(ref octets, 4);
                    }

                    IpTextBox.Text = string.Join(".", octets);
                }
                else if (Editor is NumericUpDown ud)
                {
                    var display = UiToDisplay(ui);
                    // The value is clamped because setting NumericUpDown.Value outside
                    // Minimum..Maximum throws. For example, a display value of 120 with Maximum
                    // 100 shows 100, while LastUiValue keeps the unclamped UI value.
                    ud.Value = Math.Max(ud.Minimum, Math.Min(ud.Maximum, display));
                    LastUiValue = ui;
                }
            }
            finally
            {
                Interlocked.Decrement(ref SuppressEvents);
            }
        }

    }
    private static readonly EnumOption WetUfhOption = new(0, "WET UFH");
    private static readonly EnumOption AcHeatOption = new(0, "AC HEAT");
    /// <summary>
    /// Builds the row's caption from the item and the address. For example, a zone parameter with
    /// ParamId 5 at address 1234 and a non-Single width gives "Param x05 • Addr 1234 (RD/WD)". D2
    /// pads the ParamId to two digits.
    /// </summary>
    private static string BuildCommandInfo(SettingItem item, int address)
    {
        var widthText = (item.Width == ParamWidth.Single) ? "RS/WS" : "RD/WD";
        var paramText = item.IsZoneParam
            ? $"x{item.ParamId:D2}"
            : item.ParamId.ToString(CultureInfo.InvariantCulture);
        return $"Param {paramText} • Addr {address} ({widthText})";
    }

    /// <summary>
    /// Builds a fixed-height panel docked at the top with one button that awaits the supplied
    /// refresh callback on each click. Clicks are not blocked while a refresh is still running.
    /// </summary>
    private static Control MakeRefreshRow(Func<Task> onRefresh)
    {
        var panel = new Panel { Dock = DockStyle.Top, Height = 60 };
        var btn = new Button
        {
            Text = "Refresh values",
            Width = 180,
            Height = 35,
            Left = 0,
            Top = 15
        };
        panel.Controls.Add(btn);
        btn.Click += async (_, _) => await onRefresh();
        return panel;
    }

    /// <summary>
    /// Keys in this set are matched ignoring case.
    /// </summary>
    private static readonly HashSet<string> DeltaTemperatureKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "z.hys.on",
        "z.hys.off",
        "z.roomOffset.heating",
        "z.roomOffset.cooling",
        "z.auto.deltaCool",
        "z.auto.deltaHeat",
        "z.auto.judgement",
        "z.floorLimit.dropBeforeReOn",
        "c.floorLimit.drop"
    };

    private static readonly TimeSpan NameDebounceDelay = TimeSpan.FromSeconds(1);
    
    /// <summary>
    /// The order of this list sets each option's position. Each indexer throws at type
    /// initialization if CommandMaps lacks that label.
    /// </summary>
    private static readonly IReadOnlyList<ModeOption> ModeOptions = new List<ModeOption>
    {
        new("Cool", "❄", CommandMaps.ModeValues["Cool"]),
        new("Heat", "🔥", CommandMaps.ModeValues["Heat"]),
        new("HAUX", "♨", CommandMaps.ModeValues["HAUX (Radiant)"]),
        new("HH", "🔥", CommandMaps.ModeValues["HH (Combined)"]),
        new("Auto", "🔁", CommandMaps.ModeValues["Auto"]),
        new("Fan", "🌀", CommandMaps.ModeValues["Fan"]),
    };

    /// <summary>
    /// Looked up the same way as ModeOptions, so a missing fan label in CommandMaps also fails at
    /// type initialization.
    /// </summary>
    private static readonly IReadOnlyList<FanOption> FanOptions = new List<FanOption>
    {
        new("Low", "🌬", CommandMaps.FanValues["Low"]),
        new("Medium", "🌬", CommandMaps.FanValues["Medium"]),
        new("High", "🌪", CommandMaps.FanValues["High"]),
        new("Top", "🚀", CommandMaps.FanValues["Top"]),
        new("Auto", "🔁", CommandMaps.FanValues["Auto"]),
    };

    /// <summary>
    /// Holds one zone's last known state, alongside the controls that display it and the
    /// cancellation sources for its pending mode and fan commands.
    /// </summary>
    private sealed class ZoneControlState
    {
        public int Zone { get; init; }
        public bool IsOn { get; set; }
        public int ModeIndex { get; set; }
        public int FanIndex { get; set; }
        public int SetpointCelsius { get; set; }
        public decimal? RoomTempCelsius { get; set; }
        public decimal? FloorTempCelsius { get; set; }
        public decimal? RcTempCelsius { get; set; }
        public decimal? AcTempCelsius { get; set; }
        public decimal? LimitSetCelsius { get; set; }
        public int? RoomTempFollowZone { get; set; }
        public int? FloorTempFollowZone { get; set; }
        public bool FloorTempAlert { get; set; }
        public bool? RelayOn { get; set; }
        /// <summary>
        /// Starts as "----" until a value is assigned.
        /// </summary>
        public string ErrorCode { get; set; } = "----";
        public int SuppressSetpointEvents { get; set; }
        public Label ZoneLabel { get; init; } = null!;
        public Label ZoneNameLabel { get; init; } = null!;
        public Button PowerButton { get; init; } = null!;
        public Label RelayIndicatorLabel { get; init; } = null!;
        public Button ModeButton { get; init; } = null!;
        public TextBox ModeTargetBox { get; init; } = null!;
        public Button FanButton { get; init; } = null!;
        public ComboBox SetpointCombo { get; init; } = null!;
        public Label RoomTempLabel { get; init; } = null!;
        public Label FloorTempLabel { get; init; } = null!;
        public Label LimitSetLabel { get; init; } = null!;
        public Label FloorAlertLabel { get; init; } = null!;
        public Label RcTempLabel { get; init; } = null!;
        public Label AcTempLabel { get; init; } = null!;
        public Label ErrorCodeLabel { get; init; } = null!;
        public CancellationTokenSource? ModeCommandCts { get; set; }
        public CancellationTokenSource? FanCommandCts { get; set; }
    }

    private sealed record ModeOption(string Label, string Icon, int Value);
    private sealed record FanOption(string Label, string Icon, int Value);

    private sealed record ZoneStatus(
        int Zone,
        string Status,
        bool? RelayOn,
        string Mode,
        string Fan,
        decimal SetpointCelsius,
        decimal RoomTempCelsius,
        decimal FloorTempCelsius,
        decimal? RcTempCelsius,
        decimal? AcTempCelsius,
        decimal? UnlabeledTempCelsius,
        string ErrorCode,
        bool FloorAlert);

    /// <summary>
    /// A setpoint dropdown entry that keeps whole Celsius as its value. Only the displayed text
    /// changes with the unit choice. For example, 22 with Celsius shows "22 °C".
    /// </summary>
    private sealed class SetpointOption
    {
        public int Celsius { get; }
        public string Display { get; }

        public SetpointOption(int celsius, bool useFahrenheit)
        {
            Celsius = celsius;
            if (useFahrenheit)
            {
                var fahrenheit = ToFahrenheit(celsius);
                Display = $"{fahrenheit:0} °F";
            }
            else
            {
                Display = $"{celsius:0} °C";
            }
        }

        /// <summary>
        /// ComboBox falls back to ToString when no DisplayMember is set, so the entry shows
        /// Display.
        /// </summary>
        public override string ToString() => Display;
    }

    private sealed class RefreshIntervalOption
    {
        public RefreshIntervalOption(string label, int intervalMs, bool isOff = false)
        {
            Label = label;
            IntervalMs = intervalMs;
            IsOff = isOff;
        }

        public string Label { get; }
        public int IntervalMs { get; }
        public bool IsOff { get; }
        public override string ToString() => Label;
        /// <summary>
        /// A shared entry for the disabled state, with interval 0 and IsOff set.
        /// </summary>
        public static RefreshIntervalOption Off { get; } = new("OFF", 0, isOff: true);
    }
}
