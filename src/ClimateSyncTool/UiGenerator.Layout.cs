/*
 * Builds the WinForms layout for the climate UI. It provides a scrolling root panel, section group
 * boxes with a custom header and an optional wrapping note, and auto-sized tables. It also builds
 * one control row per zone and a data-logging box. Layout relies on WinForms docking order: among
 * Dock.Top siblings, the control at the highest child index is placed topmost. That is why
 * sections are added in reverse, headers are pinned to the last index and notes to index 0. Zone
 * row buttons and the setpoint combo write into a shared ZoneControlState and send text commands
 * through SendZoneCommandAsync. A counter on that state mutes setpoint events while the list is
 * repopulated.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ClimateSyncTool;

public sealed partial class UiGenerator
{
    /// <summary>
    /// Root container for a tab. AutoScroll lets it scroll when sections are wider than the window,
    /// and the 15px padding on each side adds 30 to the scroll width that UpdateScrollMinSize
    /// computes.
    /// </summary>
    private static Panel MakeRootPanel()
    {
        return new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(15) };
    }

    private static Label MakeTabDescription(string text)
    {
        return new Label
        {
            Text = text,
            AutoSize = true,
            Dock = DockStyle.Top,
            Font = new Font(Control.DefaultFont, FontStyle.Bold),
            Padding = new Padding(0, 0, 0, 10)
        };
    }

    /// <summary>
    /// The group box caption is left empty and the title is drawn by a label in a header flow
    /// panel, so an information icon can sit beside it. The header panel is stored in Tag so
    /// EnsureHeaderOnTop can find it again. When a tooltip is given, it is attached to the box,
    /// title, icon and note alike.
    /// </summary>
    private GroupBox MakeGroupBox(string title, string note, string tooltip)
    {
        var gb = new GroupBox { Text = string.Empty, AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(10), Margin = new Padding(0, 0, 0, 20), Font = new Font(Control.DefaultFont, FontStyle.Bold) };
        if (!string.IsNullOrWhiteSpace(tooltip))
        {
            _toolTip.SetToolTip(gb, tooltip);
        }
        // Controls added after the header get higher child indexes and would dock above it.
        // Re-pinning the header on every paint keeps it topmost whatever is added later.
        gb.Paint += (s, e) => { EnsureHeaderOnTop(gb); };

        var headerPanel = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Top, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0), Padding = new Padding(0) };
        var titleLbl = new Label { Text = title, AutoSize = true, Font = new Font(Control.DefaultFont, FontStyle.Bold), Margin = new Padding(0, 0, 4, 0) };
        headerPanel.Controls.Add(titleLbl);
        if (!string.IsNullOrWhiteSpace(tooltip))
        {
            // The information icon is only created when there is a tooltip to show. It is forced
            // to 32x32 by stretching the system icon bitmap.
            var infoIcon = new PictureBox
            {
                Image = SystemIcons.Information.ToBitmap(),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Size = new Size(32, 32),
                Cursor = Cursors.Hand,
                Margin = new Padding(0)
            };
            _toolTip.SetToolTip(infoIcon, tooltip);
            _toolTip.SetToolTip(titleLbl, tooltip);
            headerPanel.Controls.Add(infoIcon);
        }
        gb.Controls.Add(headerPanel);
        gb.Tag = headerPanel;

        if (!string.IsNullOrWhiteSpace(note))
        {
            // Multi-line notes: the label's maximum width follows the group box so the text wraps
            // instead of clipping at the current window width.
            Label noteLbl = new Label
            {
                Text = note,
                AutoSize = true,
                ForeColor = Color.DimGray,
                Dock = DockStyle.Top, // docked last, below the table (see ControlAdded); Mono's GroupBox grows without end around a bottom-docked child
                Padding = new Padding(5, 5, 5, 10),
                Font = new Font(Control.DefaultFont, FontStyle.Regular)
            };
            // Re-applied on every resize so the wrap width tracks the box. It is also called once
            // now, because the box may never be resized before it is shown.
            gb.SizeChanged += (_, _) => UpdateNoteLabelMaxWidth();
            UpdateNoteLabelMaxWidth();
            if (!string.IsNullOrWhiteSpace(tooltip))
            {
                _toolTip.SetToolTip(noteLbl, tooltip);
            }
            gb.Controls.Add(noteLbl);
            // Each later addition, such as the table, would otherwise sit below the note in index
            // order. Moving the note back to index 0 keeps it docked last, at the bottom.
            gb.ControlAdded += (_, e) => gb.Controls.SetChildIndex(noteLbl, 0);

            // Declared after use, which C# allows for local functions. noteLbl is assigned before
            // the first call. Example: a client width of 600 with padding 10+10 gives a max width
            // of 580. Math.Max stops a tiny box from producing a negative width, and the height of
            // 0 leaves the height unlimited.
            void UpdateNoteLabelMaxWidth()
            {
                int maxWidth = Math.Max(0, gb.ClientSize.Width - gb.Padding.Horizontal);
                noteLbl.MaximumSize = new Size(maxWidth, 0);
            }
        }
        return gb;
    }

    /// <summary>
    /// Index Count-1 is the last child, which docks first and therefore appears at the top. If Tag
    /// holds no control, for example on a box not made by MakeGroupBox, nothing happens.
    /// </summary>
    private static void EnsureHeaderOnTop(GroupBox gb)
    {
        if (gb.Tag is Control header)
        {
            gb.Controls.SetChildIndex(header, gb.Controls.Count - 1);
        }
    }

    /// <summary>
    /// Sections are added last to first, so sections[0] ends at the highest index and docks
    /// topmost; the list order becomes the on-screen order. Scroll width is only recalculated when
    /// the root is a Panel.
    /// </summary>
    private static void AddSections(Control root, IReadOnlyList<Control> sections)
    {
        for (int i = sections.Count - 1; i >= 0; i--)
        {
            sections[i].Dock = DockStyle.Top;
            root.Controls.Add(sections[i]);
        }

        if (root is Panel p)
        {
            UpdateScrollMinSize(p, sections);
        }
    }

    /// <summary>
    /// Only the horizontal minimum is set; height 0 leaves vertical scrolling to the docked
    /// content. Example: sections preferring 800 and 640px with zero horizontal margins, plus root
    /// padding 15+15, give a minimum of 830.
    /// </summary>
    private static void UpdateScrollMinSize(Panel root, IReadOnlyList<Control> sections)
    {
        int maxWidth = 0;
        foreach (var section in sections)
        {
            // An unbounded width constraint asks each section for its natural single-line width
            // instead of the width it currently has.
            Size pref = section.GetPreferredSize(new Size(int.MaxValue, 0));
            int total = pref.Width + section.Margin.Horizontal;
            maxWidth = Math.Max(maxWidth, total);
        }

        int pad = root.Padding.Horizontal;
        root.AutoScrollMinSize = new Size(maxWidth + pad, 0);
    }

    /// <summary>
    /// Performs the same width calculation as UpdateScrollMinSize, but from any nested control. It
    /// measures every direct child of the nearest scrolling Panel instead of a given list. It does
    /// nothing if no ancestor is an AutoScroll Panel.
    /// </summary>
    private static void UpdateScrollMinSizeFromChild(Control control)
    {
        Control? parent = control.Parent;
        // Walk up to find the panel that owns scrolling. sections are direct children of that panel.
        // Table and flow layout panels are Panels too, but they do not scroll.
        while (parent != null && parent is not Panel { AutoScroll: true })
        {
            parent = parent.Parent;
        }

        // The loop ends either at null or at an AutoScroll Panel, so this guard returns only in
        // the null case.
        if (parent is not Panel panel || !panel.AutoScroll)
        {
            return;
        }

        int maxWidth = 0;
        foreach (Control child in panel.Controls)
        {
            Size pref = child.GetPreferredSize(new Size(int.MaxValue, 0));
            int total = pref.Width + child.Margin.Horizontal;
            maxWidth = Math.Max(maxWidth, total);
        }

        int pad = panel.Padding.Horizontal;
        panel.AutoScrollMinSize = new Size(maxWidth + pad, 0);
    }

    /// <summary>
    /// Five auto-sized columns, which matches the five cells AddRow places per row.
    /// </summary>
    private static TableLayoutPanel MakeTable()
    {
        var t = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            // AutoSize lets the parent section GroupBox (and the enclosing root Panel's
            // AutoScroll) grow exactly as wide as this table's natural width.
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = 5,
            Font = new Font(Control.DefaultFont, FontStyle.Regular)
        };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        return t;
    }

    /// <summary>
    /// RowCount++ yields the old count as the new row index. Example: with RowCount 2, the cells go
    /// into row 2 and RowCount becomes 3. Each row gets its own AutoSize style so its height
    /// follows its tallest cell.
    /// </summary>
    private static void AddRow(TableLayoutPanel t, RowBinding rb)
    {
        int r = t.RowCount++;
        t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        t.Controls.Add(rb.NameCell, 0, r);
        t.Controls.Add(rb.Editor, 1, r);
        t.Controls.Add(rb.UnitsLabel, 2, r);
        t.Controls.Add(rb.StatusLabel, 3, r);
        t.Controls.Add(rb.CommandLabel, 4, r);
    }

    /// <summary>
    /// Places sixteen headers, in columns 0 to 15, in the same order BuildZoneControlRow fills its
    /// cells. A header and its cells must be changed together to stay aligned.
    /// </summary>
    private static void AddControlHeaderRow(TableLayoutPanel table)
    {
        int row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        table.Controls.Add(MakeHeaderLabel("Zone"), 0, row);
        table.Controls.Add(MakeHeaderLabel("Zone Name"), 1, row);
        table.Controls.Add(MakeHeaderLabel("Zone ID"), 2, row);
        table.Controls.Add(MakeHeaderLabel("On/Off"), 3, row);
        table.Controls.Add(MakeHeaderLabel("Relay\nState"), 4, row);
        table.Controls.Add(MakeHeaderLabel("Mode"), 5, row);
        table.Controls.Add(MakeHeaderLabel("Mode Target"), 6, row);
        table.Controls.Add(MakeHeaderLabel("Fan"), 7, row);
        table.Controls.Add(MakeHeaderLabel("Setpoint"), 8, row);
        table.Controls.Add(MakeHeaderLabel("Room Temp"), 9, row);
        table.Controls.Add(MakeHeaderLabel("Floor Temp"), 10, row);
        table.Controls.Add(MakeHeaderLabel("Limit Set"), 11, row);
        table.Controls.Add(MakeHeaderLabel("Limit"), 12, row);
        table.Controls.Add(MakeHeaderLabel("RC Temp"), 13, row);
        table.Controls.Add(MakeHeaderLabel("AC Temp"), 14, row);
        table.Controls.Add(MakeHeaderLabel("Error Code"), 15, row);
    }

    /// <summary>
    /// The inner controls are neither stored nor wired here; their Name values are what identifies
    /// them in the returned box. SelectedIndex 5 makes "1m" the default interval.
    /// </summary>
    private static GroupBox MakeLoggingGroupBox()
    {
        var gb = new GroupBox { Text = "Data Logging", AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(10) };

        var settingsRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Dock = DockStyle.Top, Margin = new Padding(0, 0, 0, 6) };
        var enabledCheck = new CheckBox { Name = "chkLoggingEnabled", Text = "Enable logging", AutoSize = true, Margin = new Padding(0, 6, 12, 0) };
        var intervalCombo = new ComboBox { Name = "cmbLoggingInterval", DropDownStyle = ComboBoxStyle.DropDownList, MinimumSize = new Size(140, 0), Margin = new Padding(0, 2, 12, 0) };
        intervalCombo.Items.AddRange(new object[] { "10s", "20s", "30s", "40s", "50s", "1m", "2m", "5m", "10m", "15m", "30m" });
        intervalCombo.SelectedIndex = 5;
        var folderBox = new TextBox
        {
            Name = "txtLogFolder",
            ReadOnly = true,
            Width = 280,
            Margin = new Padding(0, 2, 6, 0)
        };
        var browseButton = new Button { Name = "btnBrowseLogFolder", Text = "Browse…", AutoSize = true, Margin = new Padding(0, 0, 12, 0) };
        settingsRow.Controls.Add(enabledCheck);
        settingsRow.Controls.Add(intervalCombo);
        settingsRow.Controls.Add(folderBox);
        settingsRow.Controls.Add(browseButton);

        var statusRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Dock = DockStyle.Top, Margin = new Padding(0) };
        var statusLabel = new Label { Name = "lblLoggingStatus", AutoSize = true, Text = "Idle", Margin = new Padding(0, 6, 12, 0) };
        var playbackButton = new Button { Name = "btnPlayback", Text = "📼 Playback / History", AutoSize = true };
        statusRow.Controls.Add(statusLabel);
        statusRow.Controls.Add(playbackButton);

        // The status row is added first and the settings row last, so the settings row gets the
        // higher index and docks above the status row.
        gb.Controls.Add(statusRow);
        gb.Controls.Add(settingsRow);
        return gb;
    }

    /// <summary>
    /// Builds the cells for one zone in the next table row and a ZoneControlState holding them,
    /// then wires the click and selection handlers. Widths come from measuring runs of '0'
    /// characters, so columns line up across rows whatever the text. Each button's minimum and
    /// maximum width are set to the same value, so its width is fixed.
    /// </summary>
    private UiGenerator.ZoneControlState BuildZoneControlRow(
        TableLayoutPanel table,
        int zone,
        int? moduleNumber,
        int zoneNameColumnWidth,
        int zoneIdColumnWidth)
    {
        Font compactFont = new Font("Segoe UI Symbol", 8.75f, FontStyle.Regular);
        int setpointMinWidth = TextRenderer.MeasureText(new string('0', SetpointColumnWidthCharacters), table.Font).Width;

        Size buttonSize = new Size(ControlButtonWidth, 38);
        Size fanButtonSize = new Size(ControlButtonWidth, 38);
        Size modeButtonSize = new Size(ModeButtonWidth, 38);
        Padding buttonMargin = new Padding(0, 4, 5, 4);

        // Nine '0' glyphs wide: the common minimum width for the temperature, limit and error
        // labels.
        Size labelMinSize = new Size(TextRenderer.MeasureText(new string('0', 9), Control.DefaultFont).Width, 0);

        var powerButton = new Button
        {
            Size = buttonSize,
            MinimumSize = new Size(ControlButtonWidth, 0),
            MaximumSize = new Size(ControlButtonWidth, 0),
            AutoSize = false,
            Font = compactFont,
            Margin = buttonMargin,
            Padding = new Padding(1),
            Dock = DockStyle.Fill
        };
        powerButton.UseCompatibleTextRendering = true;
        powerButton.UseVisualStyleBackColor = false;

        var relayIndicatorLabel = MakeRelayIndicatorLabel(TextRenderer.MeasureText(new string('0', RelayStateColumnWidthCharacters), table.Font).Width);

        int modeTargetWidth = TextRenderer.MeasureText(new string('0', ModeTargetColumnWidthCharacters), table.Font).Width;
        var modeTargetBox = new TextBox
        {
            ReadOnly = true,
            TabStop = false,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = SystemColors.Window,
            MinimumSize = new Size(modeTargetWidth, 0),
            MaximumSize = new Size(modeTargetWidth, 0),
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 6, 5, 6),
        };

        var modeButton = new Button
        {
            Size = modeButtonSize,
            MinimumSize = new Size(ModeButtonWidth, 0),
            MaximumSize = new Size(ModeButtonWidth, 0),
            AutoSize = false,
            Font = compactFont,
            Margin = buttonMargin,
            Padding = new Padding(1),
            Dock = DockStyle.Fill,
            UseCompatibleTextRendering = true,
            TextAlign = ContentAlignment.MiddleLeft
        };

        var fanButton = new Button
        {
            Size = fanButtonSize,
            MinimumSize = new Size(ControlButtonWidth, 0),
            MaximumSize = new Size(ControlButtonWidth, 0),
            AutoSize = false,
            Font = compactFont,
            Margin = buttonMargin,
            Padding = new Padding(1),
            Dock = DockStyle.Fill,
            UseCompatibleTextRendering = true,
            TextAlign = ContentAlignment.MiddleLeft
        };

        var setpointCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            FormattingEnabled = true,
            MinimumSize = new Size(setpointMinWidth, 0),
            Margin = new Padding(0, 6, 0, 6),
            Padding = new Padding(1),
            Dock = DockStyle.Fill,
            Anchor = AnchorStyles.Left
        };

        var roomTempLabel = new Label { AutoSize = true, MinimumSize = labelMinSize, Text = NameStatusNeutralText, Anchor = AnchorStyles.None, Margin = new Padding(3, 8, 3, 8), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        var floorTempLabel = new Label { AutoSize = true, MinimumSize = labelMinSize, Text = NameStatusNeutralText, Anchor = AnchorStyles.None, Margin = new Padding(3, 8, 3, 8), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        // Fixed-size star that starts hidden. It is placed in the "Limit" column, while
        // limitSetLabel goes into "Limit Set".
        var floorAlertLabel = new Label { AutoSize = false, Text = "★", ForeColor = Color.Firebrick, Anchor = AnchorStyles.None, Margin = new Padding(0, 8, 0, 8), Visible = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        var limitSetLabel = new Label { AutoSize = true, MinimumSize = labelMinSize, Text = NameStatusNeutralText, Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 3, 8), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        var rcTempLabel = new Label { AutoSize = true, MinimumSize = labelMinSize, Text = NameStatusNeutralText, Anchor = AnchorStyles.None, Margin = new Padding(3, 8, 3, 8), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        var acTempLabel = new Label { AutoSize = true, MinimumSize = labelMinSize, Text = NameStatusNeutralText, Anchor = AnchorStyles.None, Margin = new Padding(3, 8, 3, 8), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        var errorCodeLabel = new Label { AutoSize = true, MinimumSize = labelMinSize, Text = PlaceholderName, Anchor = AnchorStyles.None, TextAlign = ContentAlignment.MiddleCenter, Margin = new Padding(6, 8, 6, 8), Dock = DockStyle.Fill };
        var zoneLabel = new Label { AutoSize = true, Text = $"Zone {zone}", Anchor = AnchorStyles.Left, Margin = new Padding(3, 8, 3, 8), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        // Min and max width are equal and AutoSize is off, so a long zone name cannot widen its
        // column. Zones with no entry in _zoneNames show PlaceholderName.
        var zoneNameLabel = new Label
        {
            AutoSize = false,
            Text = _zoneNames.TryGetValue(zone, out string? name) ? NormalizeDisplayName(name) : PlaceholderName,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 8, 3, 8),
            Dock = DockStyle.Fill,
            MinimumSize = new Size(zoneNameColumnWidth, 0),
            MaximumSize = new Size(zoneNameColumnWidth, 0),
            TextAlign = ContentAlignment.MiddleLeft
        };
        var zoneIdLabel = new Label
        {
            AutoSize = true,
            Text = GetZoneIdText(moduleNumber, zone),
            Anchor = AnchorStyles.None,
            Margin = new Padding(3, 8, 3, 8),
            Dock = DockStyle.Fill,
            MinimumSize = new Size(zoneIdColumnWidth, 0),
            TextAlign = ContentAlignment.MiddleCenter
        };

        // Row index is taken the same way as in AddRow, and the column order below matches
        // AddControlHeaderRow.
        int row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        table.Controls.Add(zoneLabel, 0, row);
        table.Controls.Add(zoneNameLabel, 1, row);
        table.Controls.Add(zoneIdLabel, 2, row);
        table.Controls.Add(powerButton, 3, row);
        table.Controls.Add(relayIndicatorLabel, 4, row);
        table.Controls.Add(modeButton, 5, row);
        table.Controls.Add(modeTargetBox, 6, row);
        table.Controls.Add(fanButton, 7, row);
        table.Controls.Add(setpointCombo, 8, row);
        table.Controls.Add(roomTempLabel, 9, row);
        table.Controls.Add(floorTempLabel, 10, row);
        table.Controls.Add(limitSetLabel, 11, row);
        table.Controls.Add(floorAlertLabel, 12, row);
        table.Controls.Add(rcTempLabel, 13, row);
        table.Controls.Add(acTempLabel, 14, row);
        table.Controls.Add(errorCodeLabel, 15, row);

        // Starts with the zone off, the first mode and fan options, and 22°C. The Update calls
        // below render these values into the controls before any handler can fire.
        var state = new ZoneControlState
        {
            Zone = zone,
            IsOn = false,
            ModeIndex = 0,
            FanIndex = 0,
            SetpointCelsius = 22,
            ZoneLabel = zoneLabel,
            ZoneNameLabel = zoneNameLabel,
            PowerButton = powerButton,
            RelayIndicatorLabel = relayIndicatorLabel,
            ModeButton = modeButton,
            ModeTargetBox = modeTargetBox,
            FanButton = fanButton,
            SetpointCombo = setpointCombo,
            RoomTempLabel = roomTempLabel,
            FloorTempLabel = floorTempLabel,
            LimitSetLabel = limitSetLabel,
            FloorAlertLabel = floorAlertLabel,
            RcTempLabel = rcTempLabel,
            AcTempLabel = acTempLabel,
            ErrorCodeLabel = errorCodeLabel
        };

        UpdatePowerButton(state);
        UpdateModeButton(state);
        UpdateFanButton(state);
        UpdateModeTargetLabel(state);
        UpdateSetpointOptions(state, _useFahrenheit);

        // Power toggles are not debounced. The state and button flip before sending, so the UI
        // shows the new value even while the command is in flight. Example: zone 3 turning on
        // sends "ON3".
        powerButton.Click += async (_, __) =>
        {
            state.IsOn = !state.IsOn;
            UpdatePowerButton(state);
            await SendZoneCommandAsync(state, state.IsOn ? $"ON{state.Zone}" : $"OFF{state.Zone}");
        };

        modeButton.Click += (_, __) =>
        {
            // For a zone whose parameters mark it as fan-only, the click does not advance the mode
            // and sends nothing. Mode locks are applied again instead.
            if (IsZoneFanOnly(
                    GetZoneParamValue(state.Zone, ZoneHeatingTypeDipParamId),
                    GetZoneParamValue(state.Zone, ZoneApplicationTypeParamId)))
            {
                ApplyZoneModeLocks(state);
                UpdateModeTargetLabel(state);
                return;
            }

            // The index wraps around: with four options, index 3 goes back to 0. Example: zone 3
            // with an option value of 2 sends "MODE3,2".
            state.ModeIndex = (state.ModeIndex + 1) % ModeOptions.Count;
            UpdateModeButton(state);
            UpdateModeTargetLabel(state);

            // Debounce rapid clicks: cancel any prior pending command so only the final
            // value reaches the port.
            DebounceZoneCommand(
                () => state.ModeCommandCts,
                cts => state.ModeCommandCts = cts,
                async ct =>
                {
                    // The mode value is read when the debounced action runs, not when the click
                    // happens, so it reflects the latest click.
                    int modeValue = ModeOptions[state.ModeIndex].Value;
                    await SendZoneCommandAsync(state, $"MODE{state.Zone},{modeValue}", ct);
                });
        };

        fanButton.Click += (_, __) =>
        {
            // The fan cycles and wraps in the same way as the mode. Example: zone 2 with fan value
            // 1 sends "FS2,1".
            state.FanIndex = (state.FanIndex + 1) % FanOptions.Count;
            UpdateFanButton(state);

            DebounceZoneCommand(
                () => state.FanCommandCts,
                cts => state.FanCommandCts = cts,
                async ct =>
                {
                    int fanValue = FanOptions[state.FanIndex].Value;
                    await SendZoneCommandAsync(state, $"FS{state.Zone},{fanValue}", ct);
                });
        };

        setpointCombo.SelectedIndexChanged += async (_, __) =>
        {
            // A positive count means UpdateSetpointOptions is repopulating the list. Selection
            // changes made in code must not send a setpoint command.
            if (state.SuppressSetpointEvents > 0)
            {
                return;
            }

            if (setpointCombo.SelectedItem is SetpointOption option)
            {
                state.SetpointCelsius = option.Celsius;
                UpdateComboBoxWidths(setpointCombo);
                // The command always carries Celsius, even when the list shows Fahrenheit.
                // Example: choosing 22°C in zone 1 sends "ST1,22".
                await SendZoneCommandAsync(state, $"ST{state.Zone},{option.Celsius}");
            }
        };

        return state;
    }

    private static Label MakeHeaderLabel(string text)
    {
        return new Label
        {
            AutoSize = true,
            Text = text,
            Font = new Font(Control.DefaultFont, FontStyle.Bold),
            Anchor = AnchorStyles.Left,
            Margin = new Padding(3, 6, 3, 6),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        };
    }

    /// <summary>
    /// Fills the combo with one SetpointOption per whole degree Celsius from 5 to 85, which is 81
    /// entries, each labelled in the chosen unit. If selectedCelsius is outside that range, the
    /// first entry, 5°C, is selected.
    /// </summary>
    private static void PopulateSetpointOptions(ComboBox comboBox, bool useFahrenheit, int selectedCelsius)
    {
        // BeginUpdate and EndUpdate keep the list from repainting once for each of the 81
        // additions.
        comboBox.BeginUpdate();
        comboBox.Items.Clear();

        for (int c = 5; c <= 85; c++)
        {
            comboBox.Items.Add(new SetpointOption(c, useFahrenheit));
        }

        comboBox.EndUpdate();

        // Match by Celsius so toggling the temp unit never loses the selected setpoint.
        var match = comboBox.Items.OfType<SetpointOption>().FirstOrDefault(opt => opt.Celsius == selectedCelsius);
        if (match != null)
        {
            comboBox.SelectedItem = match;
        }
        else if (comboBox.Items.Count > 0)
        {
            comboBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Clearing and refilling the combo raises SelectedIndexChanged. The counter, which the
    /// setpoint handler checks, is raised for that time so no command is sent. A counter rather
    /// than a flag stays correct if calls nest. The finally block restores it even if population
    /// throws.
    /// </summary>
    private static void UpdateSetpointOptions(ZoneControlState state, bool useFahrenheit)
    {
        state.SuppressSetpointEvents++;
        try
        {
            PopulateSetpointOptions(state.SetpointCombo, useFahrenheit, state.SetpointCelsius);
            UpdateComboBoxWidths(state.SetpointCombo);
        }
        finally
        {
            state.SuppressSetpointEvents--;
        }
    }
}
