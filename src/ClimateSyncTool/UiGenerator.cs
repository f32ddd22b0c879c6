namespace ClimateSyncTool;

public sealed partial class UiGenerator
{
    private readonly TabControl _tabs;
    private readonly Func<IClimateSyncClient?> _clientGetter;
    private readonly Action<string> _log;
    private readonly ToolTip _toolTip;
    private readonly Dictionary<TabPage, List<RowBinding>> _bindingsByTab = new();
    private readonly Dictionary<int, TextBox> _zoneNameTextBoxes = new();
    private readonly Dictionary<int, Label> _zoneNameStatusLabels = new();
    private readonly Dictionary<TextBox, System.Windows.Forms.Timer> _nameDebounceTimers = new();
    /// <summary>
    /// Zones 1 to 8 always have an entry, starting at the placeholder, so lookups by zone find a
    /// value before any name is read.
    /// </summary>
    private readonly Dictionary<int, string> _zoneNames = Enumerable.Range(1, 8).ToDictionary(zone => zone, _ => PlaceholderName);
    private string _climateSyncName = PlaceholderName;
    private TextBox? _climateSyncNameTextBox;
    private Label? _climateSyncNameStatusLabel;
    private bool _suppressNameTextEvents;
    private bool _nameValuesConfirmed;
    /// <summary>
    /// Zone ids are offsets added to zone * 100 (for example zone 3's enable flag is at 301). The
    /// common ids reuse numbers such as 27 and 40 for other settings, so the same number means
    /// different things in each set.
    /// </summary>
    private const int ZoneEnableParamId = 1;
    private const int ZoneFloorLimitDipParamId = 2;
    private const int ZoneHeatingTypeDipParamId = 3;
    private const int ZoneLimitEnabledParamId = 26;
    private const int ZoneLimitValueParamId = 27;
    private const int ZoneLimitDropParamId = 28;
    private const int ZoneFloorLimitFollowSensorParamId = 39;
    private const int ZoneRoomTempSourceParamId = 38;
    private const int ZoneTempFollowSensorParamId = 40;
    private const int ZoneApplicationTypeParamId = 18;
    private const int CommonLimitValueParamId = 40;
    private const int CommonRotaryAddressParamId = 27;
    private const int CommonAutoModeDipParamId = 19;
    private const int CommonHeatCommandDipParamId = 21;
    private const int CommonHeatCommandTargetParamId = 28;
    private const int CommonNetworkModeParamId = 70;
    private const int ModbusLineTypeParamStart = 12;
    private const int ModbusLineTableParamStart = 15;
    private const int ModbusLineCount = 3;
    private const int ModbusLineMasterValue = 1;
    private const int ControlButtonWidth = 80;
    private const int ControlButtonGap = 5;
    private const int SetpointColumnWidthCharacters = 10;
    private const int ModeButtonWidth = 90;
    private const int ModeTargetColumnWidthCharacters = 33;
    private const int RelayStateColumnWidthCharacters = 6;
    private const string ZoneApplicationTypeKey = "z.apptype";
    private const string ZoneFloorLimitEnableKey = "z.floorLimit.enableIndividual";
    private const string ZoneFloorLimitLimitKey = "z.floorLimit.limitTemp";
    private const string ZoneFloorLimitDropKey = "z.floorLimit.dropBeforeReOn";
    private const string ZoneFloorLimitFollowSensorKey = "z.floorLimit.followSensor";
    private const string ZoneTempSourceKey = "z.temp.source";
    private const string ZoneTempFollowSensorKey = "z.temp.followZoneSensor";
    private const string ZoneAutoModeKeyPrefix = "z.auto.";
    private const string ModbusLineTypeKeyPrefix = "c.line";
    private const string HeatCommandTargetKey = "c.heatcmd.target";
    private const string NetworkModeKey = "c.network.mode";
    private const string NetworkIpKey = "c.network.ip";
    private const string NetworkSubnetKey = "c.network.subnet";
    private const string NetworkGatewayKey = "c.network.gateway";
    private List<ZoneControlState>? _controlZoneStates;
    private IReadOnlyDictionary<int, int>? _cachedAllParams;
    private bool _useFahrenheit;
    /// <summary>
    /// Read at the start of every name send and set from outside the name handlers, so each send
    /// sees the latest value.
    /// </summary>
    private volatile bool _communicationSuspended;
    private const string PlaceholderName = "----";
    private const int NameMaxLength = 20;
    private const string NameStatusNeutralText = "--";
    private const string NameStatusPendingText = "...";
    private readonly SemaphoreSlim _zoneStatusGate = new(1, 1);

    public UiGenerator(
        TabControl tabs,
        Func<IClimateSyncClient?> clientGetter,
        Action<string> log,
        DemoClimateSyncData? demoData = null)
    {
        _tabs = tabs;
        _clientGetter = clientGetter;
        _log = log;
        // ShowAlways lets tooltips appear even when the form is not the active window. A tip stays
        // up for 20 s and appears 400 ms after hovering.
        _toolTip = new ToolTip
        {
            AutoPopDelay = 20000,
            InitialDelay = 400,
            ReshowDelay = 200,
            ShowAlways = true
        };
    }

    public void SetTemperatureUnit(bool useFahrenheit)
    {
        _useFahrenheit = useFahrenheit;
        UpdateTemperatureUnits();
        UpdateControlTabTemperatureDisplay();
    }

    public void SetCommunicationSuspended(bool suspended)
    {
        _communicationSuspended = suspended;
        if (!suspended)
        {
            return;
        }

        // Stopping the timers drops any name edit still waiting for its debounce. Resuming does
        // not resend it. A stopped timer also no longer counts as a pending edit, so the next
        // refresh overwrites that text box.
        foreach (var timer in _nameDebounceTimers.Values)
        {
            timer.Stop();
        }
    }

    private void UpdateTemperatureUnits()
    {
        foreach (var binding in _bindingsByTab.SelectMany(pair => pair.Value))
        {
            if (!binding.IsTemperature)
            {
                continue;
            }

            UpdateTemperatureBinding(binding);
        }
    }

    /// <summary>
    /// Stays null until the control tab has built its zone states.
    /// </summary>
    private void UpdateControlTabTemperatureDisplay()
    {
        if (_controlZoneStates == null)
        {
            return;
        }

        foreach (var state in _controlZoneStates)
        {
            UpdateSetpointOptions(state, _useFahrenheit);
            UpdateTemperatureLabels(state, _useFahrenheit);
        }
    }

    private void UpdateControlTabModeTargets()
    {
        if (_controlZoneStates == null)
        {
            return;
        }

        foreach (var state in _controlZoneStates)
        {
            ApplyZoneModeLocks(state);
            UpdateModeTargetLabel(state);
        }
    }

    private static string NormalizeDisplayName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return PlaceholderName;
        }

        var trimmed = value.Trim();
        return trimmed.Length == 0 ? PlaceholderName : trimmed;
    }

    private static string NormalizeNameForSend(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var trimmed = value.Trim();
        // The placeholder itself counts as empty, so a name typed as "----" is never sent.
        return trimmed.Equals(PlaceholderName, StringComparison.Ordinal)
            ? string.Empty
            : trimmed;
    }

    public void SetNames(
        string? climateSyncName,
        IReadOnlyDictionary<int, string>? zoneNames,
        bool applyToUi = true,
        bool namesConfirmed = false)
    {
        // Stored even when applyToUi is false, so name boxes wired later start with the matching
        // OK or "--" status.
        _nameValuesConfirmed = namesConfirmed;
        _climateSyncName = NormalizeDisplayName(climateSyncName);

        if (zoneNames != null)
        {
            // A zone absent from zoneNames keeps the name it already had. A null zoneNames leaves
            // all zone names as they were.
            for (var zone = 1; zone <= 8; zone++)
            {
                if (zoneNames.TryGetValue(zone, out var name))
                {
                    _zoneNames[zone] = NormalizeDisplayName(name);
                    continue;
                }

                if (!_zoneNames.ContainsKey(zone))
                {
                    _zoneNames[zone] = PlaceholderName;
                }
            }
        }

        if (!applyToUi)
        {
            return;
        }

        RefreshNameControlsFromState();
        // OK in green only when the caller says the names came confirmed from the device,
        // otherwise the neutral "--".
        var statusText = _nameValuesConfirmed ? "OK" : NameStatusNeutralText;
        var statusColor = _nameValuesConfirmed ? Color.ForestGreen : Color.DimGray;
        SetClimateSyncNameStatus(statusText, statusColor);
        for (var zone = 1; zone <= 8; zone++)
        {
            SetZoneNameStatus(zone, statusText, statusColor);
        }
    }

    public string ClimateSyncNameDisplay => NormalizeDisplayName(_climateSyncName);

    private void RefreshNameControlsFromState()
    {
        // Setting Text below raises TextChanged. This flag keeps those programmatic changes from
        // restarting a debounce and marking the name as pending. The finally block clears it on
        // the early return as well.
        _suppressNameTextEvents = true;
        try
        {
            // A box whose edit still waits for its debounce keeps the user's text.
            if (_climateSyncNameTextBox != null && !HasPendingNameEdit(_climateSyncNameTextBox))
            {
                _climateSyncNameTextBox.Text = ClimateSyncNameDisplay;
            }

            foreach (var kvp in _zoneNameTextBoxes.Where(pair => !HasPendingNameEdit(pair.Value)))
            {
                var name = _zoneNames.TryGetValue(kvp.Key, out var zoneName)
                    ? NormalizeDisplayName(zoneName)
                    : PlaceholderName;
                kvp.Value.Text = name;
            }

            if (_controlZoneStates == null)
            {
                return;
            }

            foreach (var state in _controlZoneStates)
            {
                if (state.ZoneNameLabel != null)
                {
                    // Control tab zone labels follow the same stored names as the zone tabs.
                    state.ZoneNameLabel.Text = _zoneNames.TryGetValue(state.Zone, out var name)
                        ? NormalizeDisplayName(name)
                        : PlaceholderName;
                }
            }
        }
        finally
        {
            _suppressNameTextEvents = false;
        }
    }

    /// <summary>
    /// A running debounce timer means the user typed and the send has not fired yet.
    /// </summary>
    private bool HasPendingNameEdit(TextBox textBox) =>
        _nameDebounceTimers.TryGetValue(textBox, out var timer) && timer.Enabled;

    private void SetNameStatusLabel(Label? label, string text, Color color)
    {
        if (label == null)
        {
            return;
        }

        // The status can be set after an await or from another thread, so the label is updated on
        // its own UI thread.
        if (label.InvokeRequired)
        {
            label.BeginInvoke(() =>
            {
                label.Text = text;
                label.ForeColor = color;
            });
            return;
        }

        label.Text = text;
        label.ForeColor = color;
    }

    private void SetZoneNameStatus(int zone, string text, Color color)
    {
        if (_zoneNameStatusLabels.TryGetValue(zone, out var label))
        {
            SetNameStatusLabel(label, text, color);
        }
    }

    private void SetClimateSyncNameStatus(string text, Color color)
    {
        SetNameStatusLabel(_climateSyncNameStatusLabel, text, color);
    }

    private bool IsNameSavedConfirmation(string line)
    {
        // Matches "Name Saved" anywhere, or a line that starts with OK followed by a word boundary
        // or one of : = ,. For example "OK", "ok:3" and "OK,name1" match, but "OKAY" does not.
        return line.Contains("Name Saved", StringComparison.OrdinalIgnoreCase) ||
               System.Text.RegularExpressions.Regex.IsMatch(
                   line,
                   @"^OK(\b|[:=,])",
                   System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    private static bool IsErrorResponseLine(string line)
    {
        // Matches ERR or ERROR at the start, or FAIL anywhere, so "FAILED" and "Write fail" also
        // count as errors.
        return System.Text.RegularExpressions.Regex.IsMatch(
                   line,
                   @"^(ERR|ERROR)(\b|[:=,])",
                   System.Text.RegularExpressions.RegexOptions.IgnoreCase) ||
               line.Contains("FAIL", StringComparison.OrdinalIgnoreCase);
    }

    private async Task<bool> SendNameCommandAndConfirmAsync(IClimateSyncClient client, string command)
    {
        if (_communicationSuspended)
        {
            return false;
        }

        // The token ends the whole request after 4 s, one second beyond the 3 s timeout passed to
        // the read.
        using var responseCts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
        var lines = await client.RequestLinesAsync(
            command,
            maxLines: 8,
            timeout: TimeSpan.FromSeconds(3),
            responseCts.Token);

        // An error line returns false even if an earlier line confirmed. With no lines, or none
        // that match, the result is false and the caller shows ERR.
        var confirmed = false;
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            if (IsErrorResponseLine(trimmed))
            {
                return false;
            }

            if (IsNameSavedConfirmation(trimmed))
            {
                confirmed = true;
            }
        }

        return confirmed;
    }

    private GroupBox BuildNameGroupBox(
        string title,
        string label,
        string initialValue,
        Action<TextBox> wireEvents,
        Action<Label> wireStatus)
    {
        var group = MakeGroupBox(title, null, null);
        var panel = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Top, // not Fill: Mono's GroupBox grows without end around a filling child
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Margin = new Padding(0)
        };
        var labelControl = new Label
        {
            AutoSize = true,
            Text = label,
            Margin = new Padding(0, 8, 10, 0)
        };
        // Sized for 22 wide 'W' characters, so the widest 20-character name still fits.
        var textWidth = TextRenderer.MeasureText(new string('W', NameMaxLength + 2), Control.DefaultFont).Width;
        var textBox = new TextBox
        {
            MaxLength = NameMaxLength,
            Width = textWidth,
            Text = NormalizeDisplayName(initialValue),
            Margin = new Padding(0, 4, 0, 0)
        };
        var status = new Label
        {
            AutoSize = true,
            Text = NameStatusNeutralText,
            ForeColor = Color.DimGray,
            Margin = new Padding(8, 8, 0, 0)
        };

        wireEvents(textBox);
        wireStatus(status);

        panel.Controls.Add(labelControl);
        panel.Controls.Add(textBox);
        panel.Controls.Add(status);
        group.Controls.Add(panel);
        EnsureHeaderOnTop(group);
        return group;
    }

    private void WireZoneNameTextBox(int zone, TextBox textBox)
    {
        _zoneNameTextBoxes[zone] = textBox;
        SetZoneNameStatus(zone, _nameValuesConfirmed ? "OK" : NameStatusNeutralText, _nameValuesConfirmed ? Color.ForestGreen : Color.DimGray);

        var timer = new System.Windows.Forms.Timer
        {
            Interval = (int)NameDebounceDelay.TotalMilliseconds
        };

        // The timer stops before sending, so each burst of typing sends the name once.
        timer.Tick += async (_, __) =>
        {
            timer.Stop();
            await SendZoneNameAsync(zone, textBox);
        };
        _nameDebounceTimers[textBox] = timer;
        // Removing the timer with its box keeps HasPendingNameEdit and SetCommunicationSuspended
        // from reaching a disposed timer.
        textBox.Disposed += (_, __) =>
        {
            timer.Stop();
            timer.Dispose();
            _nameDebounceTimers.Remove(textBox);
        };

        textBox.TextChanged += (_, __) =>
        {
            if (_suppressNameTextEvents)
            {
                return;
            }

            // Restarting the timer on every change sends the name only NameDebounceDelay after the
            // last keystroke.
            timer.Stop();
            timer.Start();
            SetZoneNameStatus(zone, NameStatusPendingText, Color.DimGray);
        };

        textBox.Leave += (_, __) =>
        {
            if (_suppressNameTextEvents)
            {
                return;
            }

            // Leaving the box empty, or holding only the placeholder, resets it locally and sends
            // nothing. A pending tick then finds the placeholder and also sends nothing.
            if (NormalizeNameForSend(textBox.Text).Length == 0)
            {
                _zoneNames[zone] = PlaceholderName;
                _suppressNameTextEvents = true;
                try
                {
                    textBox.Text = PlaceholderName;
                }
                finally
                {
                    _suppressNameTextEvents = false;
                }

                RefreshNameControlsFromState();
                SetZoneNameStatus(zone, NameStatusNeutralText, Color.DimGray);
            }
        };
    }

    private void WireClimateSyncNameTextBox(TextBox textBox)
    {
        _climateSyncNameTextBox = textBox;
        SetClimateSyncNameStatus(_nameValuesConfirmed ? "OK" : NameStatusNeutralText, _nameValuesConfirmed ? Color.ForestGreen : Color.DimGray);

        var timer = new System.Windows.Forms.Timer
        {
            Interval = (int)NameDebounceDelay.TotalMilliseconds
        };

        timer.Tick += async (_, __) =>
        {
            timer.Stop();
            await SendClimateSyncNameAsync(textBox);
        };
        _nameDebounceTimers[textBox] = timer;
        textBox.Disposed += (_, __) =>
        {
            timer.Stop();
            timer.Dispose();
            _nameDebounceTimers.Remove(textBox);
        };

        textBox.TextChanged += (_, __) =>
        {
            if (_suppressNameTextEvents)
            {
                return;
            }

            timer.Stop();
            timer.Start();
            SetClimateSyncNameStatus(NameStatusPendingText, Color.DimGray);
        };

        textBox.Leave += (_, __) =>
        {
            if (_suppressNameTextEvents)
            {
                return;
            }

            if (NormalizeNameForSend(textBox.Text).Length == 0)
            {
                _climateSyncName = PlaceholderName;
                _suppressNameTextEvents = true;
                try
                {
                    textBox.Text = PlaceholderName;
                }
                finally
                {
                    _suppressNameTextEvents = false;
                }

                SetClimateSyncNameStatus(NameStatusNeutralText, Color.DimGray);
            }
        };
    }

    private async Task SendZoneNameAsync(int zone, TextBox textBox)
    {
        if (_communicationSuspended)
        {
            return;
        }

        // An empty name is never sent. It only resets the zone to the placeholder.
        var text = NormalizeNameForSend(textBox.Text);
        if (text.Length == 0)
        {
            _zoneNames[zone] = PlaceholderName;
            RefreshNameControlsFromState();
            SetZoneNameStatus(zone, NameStatusNeutralText, Color.DimGray);
            return;
        }

        var client = _clientGetter();
        // With no connected client nothing is stored or sent, and the status keeps the "..." set
        // while typing.
        if (client == null || !client.IsConnected)
        {
            return;
        }

        // Disabling the box blocks new edits, and so new debounce ticks, while the reply is
        // awaited.
        textBox.Enabled = false;
        SetZoneNameStatus(zone, NameStatusPendingText, Color.DimGray);
        try
        {
            // Stored before the send, so the local name keeps the new text even when the device
            // answers ERR or the request throws.
            _zoneNames[zone] = text;

            // For example zone 3 named "Kitchen" sends "name3,Kitchen". The device name uses index
            // 0 (see SendClimateSyncNameAsync). Names are trimmed and at most 20 characters
            // because of MaxLength.
            var confirmed = await SendNameCommandAndConfirmAsync(client, $"name{zone},{text}");
            SetZoneNameStatus(
                zone,
                confirmed ? "OK" : "ERR",
                confirmed ? Color.ForestGreen : Color.Firebrick);
        }
        catch (Exception ex)
        {
            _log($"Failed to send zone {zone} name: {ex.Message}");
            SetZoneNameStatus(zone, "ERR", Color.Firebrick);
        }
        finally
        {
            textBox.Enabled = true;
            // The debounce timer was stopped in the tick, so this refresh rewrites the box with
            // the stored, trimmed name.
            RefreshNameControlsFromState();
        }
    }

    private async Task SendClimateSyncNameAsync(TextBox textBox)
    {
        if (_communicationSuspended)
        {
            return;
        }

        var text = NormalizeNameForSend(textBox.Text);
        if (text.Length == 0)
        {
            _climateSyncName = PlaceholderName;
            RefreshNameControlsFromState();
            SetClimateSyncNameStatus(NameStatusNeutralText, Color.DimGray);
            return;
        }

        var client = _clientGetter();
        if (client == null || !client.IsConnected)
        {
            return;
        }

        textBox.Enabled = false;
        SetClimateSyncNameStatus(NameStatusPendingText, Color.DimGray);
        try
        {
            _climateSyncName = text;

            var confirmed = await SendNameCommandAndConfirmAsync(client, $"name0,{text}");
            SetClimateSyncNameStatus(
                confirmed ? "OK" : "ERR",
                confirmed ? Color.ForestGreen : Color.Firebrick);
        }
        catch (Exception ex)
        {
            _log($"Failed to send ClimateSync name: {ex.Message}");
            SetClimateSyncNameStatus("ERR", Color.Firebrick);
        }
        finally
        {
            textBox.Enabled = true;
            RefreshNameControlsFromState();
        }
    }

    public TabPage BuildCommonTab(string title = "Common")
    {
        var tab = new TabPage(title);
        var root = MakeRootPanel();
        tab.Controls.Add(root);

        var bindings = new List<RowBinding>();
        var sections = new List<Control>();

        sections.Add(BuildNameGroupBox(
            "ClimateSync Name",
            "ClimateSync Name",
            _climateSyncName,
            WireClimateSyncNameTextBox,
            status => _climateSyncNameStatusLabel = status));
        sections.Add(MakeTabDescription("Common ClimateSync, Configuration Settings"));

        foreach (var group in SettingsCatalog.CommonGroups)
        {
            var groupBox = MakeGroupBox(group.Header, group.Note, group.Tooltip);
            var table = MakeTable();
            groupBox.Controls.Add(table);
            EnsureHeaderOnTop(groupBox);

            foreach (var item in group.Items)
            {
                var binding = CreateRowBinding(item, null, false);
                bindings.Add(binding);
                AddRow(table, binding);
            }

            sections.Add(groupBox);
        }

        // The bindings are kept per tab so unit changes and reloads can find every row, including
        // temperature rows.
        _bindingsByTab[tab] = bindings;
        // Refresh on the Common and zone tabs reloads every tab. The Switches tab reloads only
        // itself.
        sections.Add(MakeRefreshRow(async () => await LoadAllTabsAsync()));
        AddSections(root, sections);
        return tab;
    }

    public TabPage BuildSwitchesTab(string title = "Switches")
    {
        var tab = new TabPage(title);
        var root = MakeRootPanel();
        tab.Controls.Add(root);

        var bindings = new List<RowBinding>();
        var sections = new List<Control>();

        sections.Add(MakeTabDescription("ClimateSync, DIP and Rotary switches"));

        foreach (var group in SettingsCatalog.SwitchGroups)
        {
            // The single "Zone DIP" group from the catalog becomes eight group boxes, one per
            // zone, each with its own zone-bound rows.
            if (group.Header.Equals("Zone DIP", StringComparison.OrdinalIgnoreCase))
            {
                for (int zone = 1; zone <= 8; zone++)
                {
                    var groupBox = MakeGroupBox($"Zone {zone} DIP", group.Note, group.Tooltip);
                    var table = MakeTable();
                    groupBox.Controls.Add(table);
                    EnsureHeaderOnTop(groupBox);

                    foreach (var item in group.Items)
                    {
                        var binding = CreateRowBinding(item, zone, true);
                        bindings.Add(binding);
                        AddRow(table, binding);
                    }

                    sections.Add(groupBox);
                }
            }
            else
            {
                var groupBox = MakeGroupBox(group.Header, group.Note, group.Tooltip);
                var table = MakeTable();
                groupBox.Controls.Add(table);
                EnsureHeaderOnTop(groupBox);

                foreach (var item in group.Items)
                {
                    var binding = CreateRowBinding(item, null, true);
                    bindings.Add(binding);
                    AddRow(table, binding);
                }

                sections.Add(groupBox);
            }
        }

        _bindingsByTab[tab] = bindings;
        sections.Add(MakeRefreshRow(async () => await LoadTabAsync(tab)));
        AddSections(root, sections);
        return tab;
    }

    public TabPage BuildZoneTab(int zone)
    {
        var tab = new TabPage($"Zone {zone}");
        var root = MakeRootPanel();
        tab.Controls.Add(root);

        var bindings = new List<RowBinding>();
        var sections = new List<Control>();

        var initialZoneName = _zoneNames.TryGetValue(zone, out var zoneName)
            ? zoneName
            : PlaceholderName;
        sections.Add(BuildNameGroupBox(
            "Zone Name",
            "Zone Name",
            initialZoneName,
            textBox => WireZoneNameTextBox(zone, textBox),
            status => _zoneNameStatusLabels[zone] = status));
        sections.Add(MakeTabDescription($"Zone {zone}, ClimateSync, Configuration Settings"));

        foreach (var group in SettingsCatalog.ZoneGroups)
        {
            var groupBox = MakeGroupBox(group.Header, group.Note, group.Tooltip);
            var table = MakeTable();
            groupBox.Controls.Add(table);
            EnsureHeaderOnTop(groupBox);

            foreach (var item in group.Items)
            {
                var binding = CreateRowBinding(item, zone, false);
                bindings.Add(binding);
                AddRow(table, binding);
            }

            sections.Add(groupBox);
        }

        _bindingsByTab[tab] = bindings;
        sections.Add(MakeRefreshRow(async () => await LoadAllTabsAsync()));
        AddSections(root, sections);
        return tab;
    }

    public TabPage BuildControlTab(string title = "Control")
    {
        return BuildControlTab(title, Enumerable.Range(1, 8).ToList());
    }

    public async Task UpdateControlTabAsync(string title = "Control")
    {
        var zones = await GetActiveControlZonesAsync();
        var existing = _tabs.TabPages
            .Cast<TabPage>()
            .FirstOrDefault(page => page.Text.Equals(title, StringComparison.OrdinalIgnoreCase));
        // The index is taken before removal, so the rebuilt tab returns to the old position. With
        // no existing tab it is appended.
        var insertIndex = existing != null ? _tabs.TabPages.IndexOf(existing) : _tabs.TabPages.Count;
        // The replacement is built before the old tab is removed, so the tab strip never loses the
        // page while the new one is built.
        var tab = BuildControlTab(title, zones);
        if (existing != null)
        {
            _tabs.TabPages.Remove(existing);
            existing.Dispose();
        }

        _tabs.TabPages.Insert(insertIndex, tab);
    }

    private async Task<IReadOnlyList<int>> GetActiveControlZonesAsync()
    {
        // After one full read succeeds, later rebuilds reuse its values and do not read the device
        // again.
        if (_cachedAllParams != null)
        {
            return GetActiveZonesFromValues(_cachedAllParams);
        }

        var client = _clientGetter();
        if (client == null || !client.IsConnected)
        {
            // Without a connection, or when the read fails, all eight zones are shown.
            return Enumerable.Range(1, 8).ToList();
        }

        try
        {
            // The whole read is limited to 6 s before it falls back to all zones.
            using var readCts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            var values = await client.ReadAllAsync(readCts.Token);
            _cachedAllParams = values.ToDictionary(pair => pair.Key, pair => pair.Value);
            return GetActiveZonesFromValues(values);
        }
        catch (Exception ex)
        {
            _log($"Zone enable lookup failed; showing all zones. {ex.Message}");
            return Enumerable.Range(1, 8).ToList();
        }
    }

    private static IReadOnlyList<int> GetActiveZonesFromValues(IReadOnlyDictionary<int, int> values)
    {
        var active = new List<int>();
        for (var zone = 1; zone <= 8; zone++)
        {
            // For example zone 5 reads address 501. Only an explicit 0 hides a zone. A missing
            // address counts as enabled.
            var enableAddress = zone * 100 + ZoneEnableParamId;
            if (values.TryGetValue(enableAddress, out var enabled))
            {
                if (enabled != 0)
                {
                    active.Add(zone);
                }
                continue;
            }

            active.Add(zone);
        }

        return active;
    }
}
