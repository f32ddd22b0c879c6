/*
 * Builds the zone Control tab and keeps its values in step with the device, and also loads
 * parameter values into every tab's row bindings. BuildControlTab lays out a 16-column zone table,
 * creates one ZoneControlState per active zone and wires a refresh timer. Each tick tries one bulk
 * read and otherwise falls back to per-address reads for each zone. Both paths merge values into
 * the shared _cachedAllParams dictionary and update row bindings, temperature labels and editor
 * locks. LoadTabAsync and LoadAllTabsAsync follow the same bulk-then-per-parameter pattern.
 * CaptureControlSnapshot turns the visible zone state into "Zone{n}.Field" keys plus a "Unit" key.
 */
using System.Globalization;

namespace ClimateSyncTool;

public sealed partial class UiGenerator
{
    /// <summary>
    /// Works out a zone's floor limit from raw parameters addressed as zone * 100 + parameter id.
    /// It returns null when there is no dictionary, or when the zone's floor-limit DIP is present
    /// and 0. If the zone's limit-enabled flag is 1, the zone's own value is used. Otherwise the
    /// common value is used. For zone 2 with the enabled flag at 200 + ZoneLimitEnabledParamId
    /// equal to 1, the result is the value at 200 + ZoneLimitValueParamId. If that value is
    /// missing, the result is null and does not fall back to the common value.
    /// </summary>
    private static decimal? GetLimitSetCelsius(int zone, IReadOnlyDictionary<int, int>? values)
    {
        if (values == null)
        {
            return null;
        }

        var floorLimitDipAddress = zone * 100 + ZoneFloorLimitDipParamId;
        // A missing DIP value does not block the limit; only an explicit 0 does.
        if (values.TryGetValue(floorLimitDipAddress, out var floorLimitDip) && floorLimitDip == 0)
        {
            return null;
        }

        var enabledAddress = zone * 100 + ZoneLimitEnabledParamId;
        var manualAddress = zone * 100 + ZoneLimitValueParamId;
        if (values.TryGetValue(enabledAddress, out var enabled) && enabled == 1)
        {
            return values.TryGetValue(manualAddress, out var manualValue) ? manualValue : null;
        }

        return values.TryGetValue(CommonLimitValueParamId, out var sharedValue) ? sharedValue : null;
    }

    /// <summary>
    /// Creates the tab and registers its zone states in _controlZoneStates, which
    /// CaptureControlSnapshot reads. The timers created here live until the tab is disposed.
    /// </summary>
    private TabPage BuildControlTab(string title, IReadOnlyList<int> activeZones)
    {
        var tab = new TabPage(title);
        var root = MakeRootPanel();
        tab.Controls.Add(root);

        var sections = new List<Control>
        {
            MakeTabDescription("Zone control panel (ON/OFF, Mode, Fan, Setpoint, and live temperatures).")
        };

        // ColumnCount must stay 16: FindControlTable locates this table by that count, and
        // CaptureControlSnapshotFromTable reads cells by column index 0 to 15.
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 16,
            Font = new Font(Control.DefaultFont, FontStyle.Regular),
            Margin = new Padding(0)
        };

        // Widths are measured as runs of '0' in the table font, so columns scale with the font
        // instead of using fixed pixels.
        var nameColumnWidth = TextRenderer.MeasureText(new string('0', 22), table.Font).Width;
        var idColumnWidth = TextRenderer.MeasureText(new string('0', 6), table.Font).Width;
        var buttonColumnMinimumWidth = 85;
        var powerTextWidth = TextRenderer.MeasureText("On/Off0", table.Font).Width + 5;
        // The power column never goes below the 85-pixel button minimum, even when the measured
        // "On/Off0" text is narrower.
        var powerColumnWidth = Math.Max(buttonColumnMinimumWidth, powerTextWidth);
        var modeColumnWidth = 95;
        var relayStateColumnWidth = TextRenderer.MeasureText(new string('0', RelayStateColumnWidthCharacters), table.Font).Width;
        var modeTargetColumnWidth = TextRenderer.MeasureText(new string('0', ModeTargetColumnWidthCharacters), table.Font).Width;
        var setpointColumnWidth = TextRenderer.MeasureText(new string('0', SetpointColumnWidthCharacters), table.Font).Width;
        var standardWidePartColumnWidth = TextRenderer.MeasureText("000000000", table.Font).Width + 12;
        var narrowWidePartColumnWidth = TextRenderer.MeasureText("0000000", table.Font).Width + 12;

        // The order of these 16 styles matches the cell columns the snapshot fallback reads: 3
        // power, 4 relay, 5 mode, 6 mode target, 7 fan, 8 setpoint, 9 to 11 room/floor/limit set,
        // 12 limit-reached marker, 13 to 15 RC/AC/error.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, nameColumnWidth));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, idColumnWidth));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, powerColumnWidth));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, relayStateColumnWidth));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, modeColumnWidth));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, modeTargetColumnWidth));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, buttonColumnMinimumWidth));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, setpointColumnWidth));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, standardWidePartColumnWidth));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, standardWidePartColumnWidth));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, standardWidePartColumnWidth));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, narrowWidePartColumnWidth));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, standardWidePartColumnWidth));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, standardWidePartColumnWidth));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, standardWidePartColumnWidth));

        AddControlHeaderRow(table);

        var zoneStates = new List<ZoneControlState>();
        // The module number comes from cached parameters and can be null. Each row's ID column
        // depends on it (see GetZoneIdText).
        var cachedModuleNumber = GetClimateSyncModuleNumber(_cachedAllParams);
        foreach (var zone in activeZones)
        {
            var state = BuildZoneControlRow(table, zone, cachedModuleNumber, nameColumnWidth, idColumnWidth);

            // Pre-populate limit setpoint from cached params.
            state.LimitSetCelsius = GetLimitSetCelsius(zone, _cachedAllParams);
            UpdateTemperatureLabels(state, _useFahrenheit);
            zoneStates.Add(state);
        }

        var controlTablePanel = new Panel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            Margin = new Padding(0)
        };
        // The table is undocked and anchored top-left inside an autosizing panel, so it keeps its
        // summed column widths instead of being stretched to the panel width.
        table.Dock = DockStyle.None;
        table.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        controlTablePanel.Controls.Add(table);
        sections.Add(controlTablePanel);

        var refreshRow = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0, 10, 0, 0)
        };

        var refreshLabel = new Label { AutoSize = true, Text = "Refresh rate:", Margin = new Padding(0, 8, 6, 0) };
        var refreshCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            MinimumSize = new Size(140, 0)
        };
        refreshCombo.Items.AddRange(
        [
            new RefreshIntervalOption("10 seconds", 10000, isOff: false),
            new RefreshIntervalOption("20 seconds", 20000, isOff: false),
            new RefreshIntervalOption("30 seconds", 30000, isOff: false),
            new RefreshIntervalOption("40 seconds", 40000, isOff: false),
            new RefreshIntervalOption("50 seconds", 50000, isOff: false),
            new RefreshIntervalOption("60 seconds", 60000, isOff: false),
            RefreshIntervalOption.Off
        ]);
        // Set before the SelectedIndexChanged handler is attached, so it does not trigger that
        // handler. The explicit block after the handler applies this initial choice.
        refreshCombo.SelectedIndex = 1; // default: 20 seconds

        var refreshStatus = new Label { AutoSize = true, Text = "Last refresh: --", Margin = new Padding(0, 8, 0, 0) };

        var clockLabel = new Label { AutoSize = true, Text = "Current time: --:--:--", Margin = new Padding(0, 2, 0, 0) };

        // Stacked panel for status + clock
        var statusStack = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = new Padding(12, 0, 0, 0)
        };
        statusStack.Controls.Add(refreshStatus);
        statusStack.Controls.Add(clockLabel);

        refreshRow.Controls.Add(refreshLabel);
        refreshRow.Controls.Add(refreshCombo);
        refreshRow.Controls.Add(statusStack);
        sections.Add(refreshRow);

        // Add logging groupbox with Save Log button
        sections.Add(MakeLoggingGroupBox());

        AddSections(root, sections);

        // Start clock timer
        var refreshTimer = new System.Windows.Forms.Timer { Interval = 20000 };
        var clockTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        // These captured flags are shared by the tick, the combo handler and the finally block.
        // They are only touched on the UI thread, because WinForms timers tick there.
        var refreshInProgress = false;
        var autoRefreshEnabled = true;

        // Refresh clock every second
        void UpdateClock()
        {
            var now = DateTime.Now;
            clockLabel.Text = $"Current time: {now:HH:mm:ss}";
        }

        UpdateClock();
        clockTimer.Tick += (_, _) => UpdateClock();
        clockTimer.Start();

        // Wire timer tick — skip if previous round-robin is still running
        refreshTimer.Tick += async (_, _) =>
        {
            // Skips ticks while auto refresh is off or a previous refresh is still awaiting. It
            // also returns quietly when there is no connected client.
            if (!autoRefreshEnabled || refreshInProgress) return;
            var client = _clientGetter();
            if (client == null || !client.IsConnected) return;
            refreshInProgress = true;
            // The timer is stopped for the whole refresh, so a slow round cannot queue overlapping
            // ticks. The finally block restarts it only if refresh is still enabled.
            refreshTimer.Stop();
            try
            {
                const int readTimeoutMs = 10000;
                IReadOnlyDictionary<int, int>? bulkValues = null;
                try
                {
                    using var bulkCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    // A failed or timed-out bulk read leaves bulkValues null and switches to the
                    // per-zone fallback below.
                    bulkValues = await client.ReadAllAsync(bulkCts.Token);
                }
                catch { bulkValues = null; }

                if (bulkValues != null)
                {
                    foreach (var zoneState in zoneStates)
                    {
                        // Each zone gets only its own address block, for example keys 300 to 399
                        // for zone 3. The full bulk map is still used for the limit, which can
                        // need the common value.
                        var zoneRawValues = BuildZoneRawValueMap(zoneState.Zone, bulkValues);
                        UpdateZoneControlState(zoneState, zoneRawValues);
                        zoneState.LimitSetCelsius = GetLimitSetCelsius(zoneState.Zone, bulkValues);
                        UpdateTemperatureLabels(zoneState, _useFahrenheit);
                        // Every binding on every tab belonging to this zone is updated. Bindings
                        // whose addresses are not all in the bulk map keep their previous values
                        // and status.
                        foreach (var rb in _bindingsByTab.Values.SelectMany(x => x))
                        {
                            if (rb.Zone == zoneState.Zone && TryGetBulkRawValues(bulkValues, rb, out var raws))
                            {
                                rb.SetFromRawValues(raws);
                                rb.SetStatus("OK");
                            }
                        }
                    }

                    // Locks and mode targets are applied once, after all zones, using the complete
                    // bulk map.
                    ApplyLockedStateFromValues(bulkValues);
                    UpdateControlTabModeTargets();
                }
                else
                {
                    foreach (var zoneState in zoneStates)
                    {
                        // Zones are read one after another, each read with a 10-second timeout per
                        // address.
                        await RefreshControlZoneAsync(client, zoneState, readTimeoutMs);
                    }
                }
                await RefreshZoneStatusAsync(zoneStates, _useFahrenheit);
                // Reached only if nothing above threw, so the timestamp shows the last refresh
                // that finished. Exceptions are swallowed so the timer keeps running.
                refreshStatus.Text = $"Last refresh: {DateTime.Now:HH:mm:ss}";
            }
            catch { }
            finally
            {
                refreshInProgress = false;
                if (autoRefreshEnabled)
                    refreshTimer.Start();
            }
        };
        // Any non-Off option sets the interval and starts the timer. Off, or no selection, stops
        // it and blocks ticks through autoRefreshEnabled.
        refreshCombo.SelectedIndexChanged += (_, _) =>
        {
            if (refreshCombo.SelectedItem is RefreshIntervalOption option && !option.IsOff)
            {
                refreshTimer.Interval = option.IntervalMs;
                autoRefreshEnabled = true;
                refreshTimer.Start();
            }
            else
            {
                autoRefreshEnabled = false;
                refreshTimer.Stop();
            }
        };

        if (refreshCombo.SelectedItem is RefreshIntervalOption initialOption && !initialOption.IsOff)
        {
            refreshTimer.Interval = initialOption.IntervalMs;
            autoRefreshEnabled = true;
            refreshTimer.Start();
        }
        else
        {
            autoRefreshEnabled = false;
        }

        // Read the ClimateSync module configuration once when the tab is built;
        // merged on the UI thread, where the refreshes write the same cache.
        var uiContext = SynchronizationContext.Current;
        // The bulk read runs on a pool thread with a 5-second timeout. Only the merge is posted
        // back to the captured UI context.
        _ = Task.Run(async () =>
        {
            var client = _clientGetter();
            if (client == null || !client.IsConnected) return;
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                var csValues = await client.ReadAllAsync(cts.Token);
                if (csValues != null)
                {
                    uiContext.Post(_ =>
                    {
                        // The merge builds a new dictionary from the cache plus the read values,
                        // with read values winning on duplicate keys. It then swaps the reference,
                        // so the old dictionary is not changed in place.
                        var merged = _cachedAllParams != null
                            ? _cachedAllParams.ToDictionary(pair => pair.Key, pair => pair.Value)
                            : new Dictionary<int, int>();
                        foreach (var kv in csValues)
                            merged[kv.Key] = kv.Value;
                        _cachedAllParams = merged;
                    }, null);
                }
            }
            catch { }
        });

        // Release timers when the tab is disposed
        tab.Disposed += (_, _) =>
        {
            // Both timers are stopped and disposed with the tab so they stop ticking against
            // disposed controls.
            refreshTimer.Stop();
            refreshTimer.Dispose();
            clockTimer.Stop();
            clockTimer.Dispose();
        };

        _controlZoneStates = zoneStates; // Store reference for save/restore operations.
        RefreshNameControlsFromState();
        // The initial status refresh is started without awaiting, so the tab is returned at once.
        _ = RefreshZoneStatusAsync(zoneStates, _useFahrenheit);
        return tab;
    }

    /// <summary>
    /// Captures the current control tab state snapshot for persistence/reload.
    /// Falls back to reading the control table when no zone states are stored.
    /// </summary>
    public Dictionary<string, object>? CaptureControlSnapshot()
    {
        // Keys compare case-insensitively, so "zone1.power" finds "Zone1.Power".
        var snapshot = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // Find the control tab controls and capture their state
        if (_controlZoneStates == null)
        {
            return CaptureControlSnapshotFromTable(snapshot);
        }

        foreach (var zoneState in _controlZoneStates)
        {
            var prefix = $"Zone{zoneState.Zone}.";
            snapshot[prefix + "Power"] = zoneState.IsOn ? "On" : "Off";
            snapshot[prefix + "Relay"] = zoneState.RelayOn is null ? "-" : zoneState.RelayOn.Value ? "On" : "Off";
            // ModeIndex and FanIndex are used directly as indexes into the option lists, so they
            // must be in range.
            snapshot[prefix + "Mode"] = ModeOptions[zoneState.ModeIndex].Label;
            snapshot[prefix + "ModeTarget"] = zoneState.ModeTargetBox.Text;
            snapshot[prefix + "Fan"] = FanOptions[zoneState.FanIndex].Label;
            snapshot[prefix + "Setpoint"] = zoneState.SetpointCombo.Text;
            snapshot[prefix + "RoomTemp"] = zoneState.RoomTempLabel.Text;
            snapshot[prefix + "FloorTemp"] = zoneState.FloorTempLabel.Text;
            snapshot[prefix + "LimitSet"] = zoneState.LimitSetLabel.Text;
            // The limit-reached entry holds the star only while the alert label is visible,
            // otherwise an empty string.
            snapshot[prefix + "LimitReached"] = zoneState.FloorAlertLabel.Visible ? "★" : string.Empty;
            snapshot[prefix + "RcTemp"] = zoneState.RcTempLabel.Text;
            snapshot[prefix + "AcTemp"] = zoneState.AcTempLabel.Text;
            snapshot[prefix + "ErrorCode"] = zoneState.ErrorCodeLabel.Text;
        }

        snapshot["Unit"] = _useFahrenheit ? "F" : "C";
        return snapshot;
    }

    /// <summary>
    /// Rebuilds the same keys by reading cells of the "Control" tab's 16-column table. If the tab
    /// or table is not found, the empty snapshot is returned without a "Unit" key.
    /// </summary>
    private Dictionary<string, object>? CaptureControlSnapshotFromTable(Dictionary<string, object> snapshot)
    {
        var controlTab = _tabs.TabPages.Cast<TabPage>().FirstOrDefault(page => page.Text.Equals("Control", StringComparison.OrdinalIgnoreCase));
        if (controlTab == null)
        {
            return snapshot;
        }

        var table = FindControlTable(controlTab);
        if (table == null)
        {
            return snapshot;
        }

        // Row 0 is the header row. Rows whose column-0 label does not end in a zone number are
        // skipped.
        for (var row = 1; row < table.RowCount; row++)
        {
            if (table.GetControlFromPosition(0, row) is not Label idLabel || !TryParseZoneNumber(idLabel.Text, out var zone))
            {
                continue;
            }

            var prefix = $"Zone{zone}.";
            snapshot[prefix + "Power"] = (table.GetControlFromPosition(3, row) as Button)?.Text;
            snapshot[prefix + "Relay"] = (table.GetControlFromPosition(4, row) as Label)?.Text;
            snapshot[prefix + "Mode"] = (table.GetControlFromPosition(5, row) as Button)?.Text;
            snapshot[prefix + "ModeTarget"] = (table.GetControlFromPosition(6, row) as TextBox)?.Text;
            snapshot[prefix + "Fan"] = (table.GetControlFromPosition(7, row) as Button)?.Text;
            snapshot[prefix + "Setpoint"] = (table.GetControlFromPosition(8, row) as ComboBox)?.Text;
            snapshot[prefix + "RoomTemp"] = (table.GetControlFromPosition(9, row) as Label)?.Text;
            snapshot[prefix + "FloorTemp"] = (table.GetControlFromPosition(10, row) as Label)?.Text;
            snapshot[prefix + "LimitSet"] = (table.GetControlFromPosition(11, row) as Label)?.Text;
            var limitReachedLabel = table.GetControlFromPosition(12, row) as Label;
            snapshot[prefix + "LimitReached"] = limitReachedLabel?.Visible == true ? limitReachedLabel.Text : string.Empty;
            snapshot[prefix + "RcTemp"] = (table.GetControlFromPosition(13, row) as Label)?.Text;
            snapshot[prefix + "AcTemp"] = (table.GetControlFromPosition(14, row) as Label)?.Text;
            snapshot[prefix + "ErrorCode"] = (table.GetControlFromPosition(15, row) as Label)?.Text;
        }

        snapshot["Unit"] = _useFahrenheit ? "F" : "C";
        return snapshot;
    }

    /// <summary>
    /// Depth-first search through the control tree that returns the first TableLayoutPanel with 16
    /// columns, or null.
    /// </summary>
    private static TableLayoutPanel? FindControlTable(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            if (child is TableLayoutPanel childTable && childTable.ColumnCount == 16)
            {
                return childTable;
            }

            var nested = FindControlTable(child);
            if (nested != null)
            {
                return nested;
            }
        }

        return null;
    }

    /// <summary>
    /// Takes the last space-separated token as the zone number, using invariant culture. "Zone 7"
    /// gives 7. "7" alone fails because at least two tokens are required.
    /// </summary>
    private static bool TryParseZoneNumber(string? text, out int zone)
    {
        zone = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return false;
        }

        return int.TryParse(parts[^1], NumberStyles.Integer, CultureInfo.InvariantCulture, out zone);
    }

    /// <summary>
    /// The raw rotary value is zero-based, so raw 0 becomes module 1. Without cached values the
    /// result is null.
    /// </summary>
    private static int? GetClimateSyncModuleNumber(IReadOnlyDictionary<int, int>? values)
    {
        return values != null && values.TryGetValue(CommonRotaryAddressParamId, out var rawValue) ? rawValue + 1 : null;
    }

    /// <summary>
    /// Each module covers a block of ten zones. For module 2 and zone 4 the result is (2 - 1) * 10
    /// + 4 = 14, formatted as "014". An unknown or non-positive module shows "---".
    /// </summary>
    private static string GetZoneIdText(int? moduleNumber, int zone)
    {
        if (!moduleNumber.HasValue || moduleNumber.Value < 1)
        {
            return "---";
        }

        var physicalZone = (moduleNumber.Value - 1) * 10 + zone;
        return physicalZone.ToString("D3", CultureInfo.InvariantCulture);
    }

    public async Task LoadTabAsync(TabPage tab)
    {
        if (_communicationSuspended) return;
        var client = _clientGetter();
        if (client == null || !client.IsConnected) return;
        // Nothing is read for a tab with no bindings, while communication is suspended, or without
        // a connected client.
        if (!_bindingsByTab.TryGetValue(tab, out var rows) || rows.Count == 0) return;

        _log($"Reading values for '{tab.Text}'...");
        // The tab stays disabled while its rows are read in sequence. A failing row is marked
        // "ERR" and the loop moves on. The finally block always re-enables the tab.
        tab.Enabled = false;
        try
        {
            foreach (var rb in rows)
            {
                try
                {
                    var raws = await ReadRawValuesAsync(client, rb);
                    rb.SetFromRawValues(raws);
                    rb.SetStatus("OK");
                }
                catch { rb.SetStatus("ERR"); }
            }
        }
        finally { tab.Enabled = true; }
    }

    public async Task LoadAllTabsAsync()
    {
        if (_communicationSuspended) return;
        var client = _clientGetter();
        if (client == null || !client.IsConnected) return;

        _log("Reading values for all tabs...");
        _tabs.Enabled = false;
        try
        {
            // Attempt a single bulk read of all parameters.
            // Falls back to per-parameter reads if the bulk read fails.
            IReadOnlyDictionary<int, int>? bulkValues = null;
            // One 10-second token covers the whole bulk read.
            using var bulkCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                bulkValues = await client.ReadAllAsync(bulkCts.Token);
            }
            catch
            {
                _log("Bulk read failed; falling back to per-parameter reads.");
                bulkValues = null;
            }

            // A null or empty bulk result skips this block, so every binding then goes through the
            // per-parameter loop. On success the cache is replaced with a copy of the bulk map,
            // not merged.
            if (bulkValues != null && bulkValues.Count > 0)
            {
                _cachedAllParams = bulkValues.ToDictionary(pair => pair.Key, pair => pair.Value);
                foreach (var rows in _bindingsByTab.Values)
                {
                    foreach (var rb in rows)
                    {
                        if (TryGetBulkRawValues(bulkValues, rb, out var raws))
                        {
                            rb.SetFromRawValues(raws);
                            rb.SetStatus("OK");
                        }
                    }
                }

                ApplyLockedStateFromValues(bulkValues);
                UpdateControlTabModeTargets();
            }

            // Per-parameter fallback for anything not covered by bulk read
            foreach (var rb in _bindingsByTab.Values.SelectMany(x => x))
            {
                // Bindings fully covered by the bulk map are skipped. A binding missing even one
                // address is read from the device one address at a time.
                if (bulkValues != null && TryGetBulkRawValues(bulkValues, rb, out _)) continue;
                try
                {
                    var raws = await ReadRawValuesAsync(client, rb);
                    rb.SetFromRawValues(raws);
                    rb.SetStatus("OK");
                }
                catch { rb.SetStatus("ERR"); }
            }
        }
        finally { _tabs.Enabled = true; }
    }

    /// <summary>
    /// All or nothing: if any address of the binding is missing, the result is false with an empty
    /// list. A binding with no addresses also returns false. Values keep the order of rb.Addresses.
    /// </summary>
    private static bool TryGetBulkRawValues(IReadOnlyDictionary<int, int> bulkValues, RowBinding rb, out IReadOnlyList<int> raws)
    {
        var values = new List<int>();
        foreach (var address in rb.Addresses)
        {
            if (!bulkValues.TryGetValue(address, out var value))
            {
                raws = Array.Empty<int>();
                return false;
            }
            values.Add(value);
        }
        raws = values;
        return values.Count > 0;
    }

    /// <summary>
    /// Keeps only keys from zone * 100 to zone * 100 + 99. Zone 1 keeps 100 to 199.
    /// </summary>
    private static Dictionary<int, int> BuildZoneRawValueMap(int zone, IReadOnlyDictionary<int, int> values)
    {
        return values
            .Where(pair => pair.Key >= zone * 100 && pair.Key <= zone * 100 + 99)
            .ToDictionary(pair => pair.Key, pair => pair.Value);
    }

    private void MergeCachedParams(IReadOnlyDictionary<int, int> values)
    {
        // If the cache already is a Dictionary<int, int>, it is changed in place. Otherwise a copy
        // is made, or a new dictionary when the cache is null. Incoming values overwrite existing
        // keys.
        var cached = _cachedAllParams as Dictionary<int, int>
            ?? _cachedAllParams?.ToDictionary(pair => pair.Key, pair => pair.Value)
            ?? new Dictionary<int, int>();
        foreach (var pair in values)
        {
            cached[pair.Key] = pair.Value;
        }

        _cachedAllParams = cached;
    }

    private void UpdateZoneControlState(ZoneControlState state, IReadOnlyDictionary<int, int> zoneValues)
    {
        // The values are merged into the shared cache before the follow-sensor lookups and the
        // lock and label updates run.
        MergeCachedParams(zoneValues);
        state.RoomTempFollowZone = GetFollowedZone(state.Zone, ZoneTempFollowSensorParamId);
        state.FloorTempFollowZone = GetFollowedZone(state.Zone, ZoneFloorLimitFollowSensorParamId);
        ApplyZoneModeLocks(state);
        UpdateModeTargetLabel(state);
    }

    private void ApplyLockedStateFromValues(IReadOnlyDictionary<int, int> values)
    {
        // The values are merged first, then each lock pass gets the same values. This runs for the
        // full bulk map after Control-tab refreshes and LoadAllTabsAsync.
        MergeCachedParams(values);
        ApplyHeatingTypeLocks(values);
        ApplyAutoModeLocks(values);
        ApplyFloorLimitLocks(values);
        ApplyZoneTempFollowSensorLocks(values);
        ApplyModbusLineLocks(values);
        ApplyHeatCommandTargetLock(values);
        ApplyNetworkSettingsLock(values);
    }

    // Per-parameter fallback of the Control tab timer for one zone, when the bulk read fails.
    private async Task RefreshControlZoneAsync(IClimateSyncClient client, ZoneControlState state, int timeoutMs)
    {
        try
        {
            var zoneValues = new Dictionary<int, int>();
            // Reads every binding of this zone from every tab. Successful reads are collected by
            // address, using the index alignment between raws and rb.Addresses. Failed rows are
            // marked "ERR" and left out of the map.
            foreach (var rb in _bindingsByTab.Values.SelectMany(x => x).Where(rb => rb.Zone == state.Zone))
            {
                try
                {
                    var raws = await ReadRawValuesAsync(client, rb, timeoutMs);
                    rb.SetFromRawValues(raws);
                    rb.SetStatus("OK");
                    for (var i = 0; i < raws.Count; i++)
                    {
                        zoneValues[rb.Addresses[i]] = raws[i];
                    }
                }
                catch { rb.SetStatus("ERR"); }
            }

            UpdateZoneControlState(state, zoneValues);
            // The merged cache is passed instead of zoneValues because the limit can depend on the
            // common limit value, which zoneValues may not hold.
            state.LimitSetCelsius = GetLimitSetCelsius(state.Zone, _cachedAllParams);
            UpdateTemperatureLabels(state, _useFahrenheit);
        }
        catch (Exception ex)
        {
            _log($"Zone {state.Zone} refresh failed. {ex.Message}");
        }
    }

    /// <summary>
    /// Addresses are read one after another, each with its own timeout. The total wait can reach
    /// timeoutMs times the number of addresses. The binding's Width selects a single or a double
    /// read for every address.
    /// </summary>
    private static async Task<IReadOnlyList<int>> ReadRawValuesAsync(IClimateSyncClient client, RowBinding rb, int timeoutMs = 6000)
    {
        var values = new List<int>();
        foreach (var address in rb.Addresses)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(timeoutMs));
            var raw = rb.Width == ParamWidth.Single
                ? await client.ReadSingleAsync(address, cts.Token)
                : await client.ReadDoubleAsync(address, cts.Token);
            values.Add(raw);
        }
        return values;
    }

    /// <summary>
    /// Enforces the Floor/Room heating-type locks on each zone's application-type
    /// editor, based on the zone's control mode and its current application type.
    /// </summary>
    private void ApplyHeatingTypeLocks(IReadOnlyDictionary<int, int> values)
    {
        // Only zone bindings for the application-type key whose editor is a ComboBox are
        // considered.
        foreach (var rb in _bindingsByTab.Values.SelectMany(x => x))
        {
            if (rb.Zone is not int zone
                || !string.Equals(rb.Item.Key, ZoneApplicationTypeKey, StringComparison.OrdinalIgnoreCase)
                || rb.Editor is not ComboBox combo)
            {
                continue;
            }

            var heatingTypeDipAddress = zone * 100 + ZoneHeatingTypeDipParamId; // Var_param[N*100+3]: off=floor control, on=room control
            // Without the zone's heating-type DIP value the editor's lock state is left unchanged.
            if (!values.TryGetValue(heatingTypeDipAddress, out var heatingTypeDip))
            {
                continue;
            }

            var isFloorControl = heatingTypeDip == 0;
            var applicationTypeAddress = zone * 100 + ZoneApplicationTypeParamId; // Var_param[N*100+18]
            // The application type may be missing from the values; null is passed on in that case.
            int? applicationType = values.TryGetValue(applicationTypeAddress, out var rawValue) ? rawValue : null;
            ApplyHeatingTypeLockState(rb, combo, isFloorControl, applicationType);
        }
    }

    /// <summary>
    /// Enforces the common auto-mode DIP lock on the zone auto-mode editors.
    /// </summary>
    private void ApplyAutoModeLocks(IReadOnlyDictionary<int, int> values)
    {
        // If the common auto-mode DIP is absent, editor states are left as they are.
        if (!values.TryGetValue(CommonAutoModeDipParamId, out var autoModeDip))
        {
            return;
        }

        var autoModeFixedOff = autoModeDip == 0;
        foreach (var rowBinding in _bindingsByTab.Values.SelectMany(rows => rows))
        {
            if (rowBinding.Zone is not null
                && !string.IsNullOrWhiteSpace(rowBinding.Item.Key)
                && rowBinding.Item.Key.StartsWith(ZoneAutoModeKeyPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // A DIP of 0 disables every zone auto-mode editor. Otherwise an editor is enabled
                // unless its item is read-only.
                rowBinding.Editor.Enabled = !autoModeFixedOff && !rowBinding.Item.IsReadOnly;
            }
        }
    }
}
