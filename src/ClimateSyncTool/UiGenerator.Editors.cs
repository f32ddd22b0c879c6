/*
 * Builds one settings row per SettingItem: a name cell, an editor (dropdown, IP text box or
 * numeric spinner), and units, command and status labels. It also wires the editor's change events
 * to device writes. Edits go through WriteAndConfirmAsync or WriteAndConfirmMultiAsync, which
 * write with a six-second timeout and then start VerifyReadbackAsync to reread the device and show
 * what it holds. Numeric and IP edits are debounced by one second through the row's
 * PendingWriteCts, while code that changes controls itself raises row.SuppressEvents so the
 * handlers ignore those changes. UpdateTemperatureBinding switches temperature rows between °C and
 * °F display; UI values stay in Celsius.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace ClimateSyncTool
{
    public sealed partial class UiGenerator
    {
        /// <summary>
        /// Creates the controls and event wiring for one setting. When zone is null the address is
        /// computed as for zone 1. The returned row owns the editor's handlers, so the caller only
        /// has to place its cells in the layout.
        /// </summary>
        private RowBinding CreateRowBinding(SettingItem item, int? zone, bool showTooltipIcon = false)
        {
            int address = zone.HasValue ? item.ComputeAddress(zone.Value) : item.ComputeAddress(1);
            Label nameLabel = new Label
            {
                AutoSize = true,
                Text = item.Name,
                MaximumSize = new Size(380, 0),
                Anchor = AnchorStyles.Left,
                Margin = new Padding(3, 8, 3, 8)
            };

            // Some keys always get the info icon even when the caller did not ask for it: the
            // network mode, any Modbus line key ending in ".type", and the two follow-sensor keys.
            showTooltipIcon = showTooltipIcon || string.Equals(item.Key, NetworkModeKey, StringComparison.OrdinalIgnoreCase) ||
                (item.Key != null && item.Key.StartsWith(ModbusLineTypeKeyPrefix, StringComparison.OrdinalIgnoreCase) && item.Key.EndsWith(".type", StringComparison.OrdinalIgnoreCase)) ||
                string.Equals(item.Key, ZoneTempFollowSensorKey, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.Key, ZoneFloorLimitFollowSensorKey, StringComparison.OrdinalIgnoreCase);
            Control nameCell = nameLabel;
            // The icon appears only when there is tooltip text to show; otherwise the bare label
            // is the name cell.
            if (showTooltipIcon && !string.IsNullOrWhiteSpace(item.Tooltip))
            {
                FlowLayoutPanel nameContainer = new FlowLayoutPanel
                {
                    AutoSize = true,
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = false,
                    Margin = new Padding(0),
                    Padding = new Padding(0)
                };

                // This PictureBox gets its tooltip further down, where it is found again as the
                // only PictureBox inside the container.
                PictureBox infoPictureBox = new PictureBox
                {
                    Image = SystemIcons.Information.ToBitmap(),
                    SizeMode = PictureBoxSizeMode.AutoSize,
                    Size = new Size(18, 18),
                    Cursor = Cursors.Hand,
                    Margin = new Padding(4, 10, 0, 8)
                };

                nameContainer.Controls.Add(nameLabel);
                nameContainer.Controls.Add(infoPictureBox);
                nameCell = nameContainer;
            }

            // Stays 0 for dropdown and IP editors. It is stored as BaseDecimalPlaces, which the
            // Fahrenheit precision is derived from.
            int decimals = 0;
            Control editor;
            TextBox? ipTextBox = null;
            if (item.Ui == UiKind.EnumDropdown)
            {
                ComboBox cb = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    MinimumSize = new Size(140, 0),
                    Anchor = AnchorStyles.Left,
                    FormattingEnabled = true,
                    // Binds the DataSource below at once, before the change handler is attached;
                    // Mono binds nothing without a binding context.
                    BindingContext = new BindingContext()
                };

                // Without Options the dropdown stays empty, and SelectedValue and SelectedItem are
                // null in the handlers below, so nothing is written.
                if (item.Options != null)
                {
                    cb.DisplayMember = "Label";
                    cb.ValueMember = "Value";
                    cb.DataSource = item.Options.ToList();
                }

                // Reserves room for that many '0' characters plus scroll padding. For example, 4
                // measures "0000". Zero or negative counts keep the 140 px minimum.
                if (item.DropdownWidthChars.HasValue)
                {
                    int charCount = item.DropdownWidthChars.Value;
                    if (charCount > 0)
                    {
                        int minWidth = MeasureComboBoxTextWidth(cb, new string('0', charCount));
                        cb.MinimumSize = new Size(minWidth, 0);
                    }
                }

                // Sizes the box once now, and again every time the list is opened, so the widths
                // follow whatever the items and selection currently are.
                UpdateComboBoxWidths(cb);
                cb.DropDown += (_, __) => UpdateComboBoxWidths(cb);

                editor = cb;
            }
            else if (item.Ui == UiKind.IpAddress)
            {
                ipTextBox = new TextBox
                {
                    Width = 185,
                    Anchor = AnchorStyles.Left,
                    TextAlign = HorizontalAlignment.Center,
                    MaxLength = 15,
                    Font = new Font(Control.DefaultFont, FontStyle.Bold)
                };

                editor = ipTextBox;
            }
            else
            {
                // Only DecimalNumber gets one decimal place. Items without limits fall back to
                // Minimum 0, Maximum 9999 and Increment 1.
                decimals = item.Ui == UiKind.DecimalNumber ? 1 : 0;
                NumericUpDown nud = new NumericUpDown
                {
                    Width = 140,
                    Minimum = item.Min ?? 0,
                    Maximum = item.Max ?? 9999,
                    Increment = item.Step ?? 1,
                    DecimalPlaces = decimals,
                    Anchor = AnchorStyles.Left
                };

                editor = nud;
            }

            bool isTemperatureItem = IsTemperatureItem(item);
            bool isTemperatureDelta = isTemperatureItem && IsTemperatureDeltaItem(item);
            // Copy of the original Celsius options, so the °F labels can be regenerated from them
            // on every unit switch instead of converting already converted text.
            List<EnumOption>? baseOptions = item.Options?.ToList();

            // Addresses comes from ParamIds when present, otherwise it holds just the computed
            // address. More than one address routes every write through WriteAndConfirmMultiAsync.
            // MinCelsius, MaxCelsius and StepCelsius keep the item's own limits and may be null.
            var row = new RowBinding
            {
                Item = item,
                Address = address,
                Addresses = item.ParamIds?.ToList() ?? new List<int> { address },
                Width = item.Width,
                Zone = zone,
                NameCell = nameCell,
                NameLabel = nameLabel,
                Editor = editor,
                UnitsLabel = new Label
                {
                    AutoSize = true,
                    Text = item.Units ?? "",
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(3, 8, 3, 8)
                },
                CommandLabel = new Label
                {
                    AutoSize = true,
                    Text = item.IncludeCommandInfo ? BuildCommandInfo(item, address) : string.Empty,
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(3, 8, 3, 8)
                },
                StatusLabel = new Label
                {
                    AutoSize = true,
                    Text = NameStatusNeutralText,
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(3, 8, 3, 8)
                },
                IsTemperature = isTemperatureItem,
                IsTemperatureDelta = isTemperatureDelta,
                OriginalName = item.Name,
                OriginalUnits = item.Units ?? string.Empty,
                MinCelsius = item.Min,
                MaxCelsius = item.Max,
                StepCelsius = item.Step,
                BaseDecimalPlaces = decimals,
                BaseOptions = baseOptions,
                IpTextBox = ipTextBox
            };

            // The same tooltip goes on the label, editor, units label and info icon, and on the
            // command label only when that label shows text.
            if (!string.IsNullOrWhiteSpace(item.Tooltip))
            {
                _toolTip.SetToolTip(nameLabel, item.Tooltip);
                _toolTip.SetToolTip(editor, item.Tooltip);
                _toolTip.SetToolTip(row.UnitsLabel, item.Tooltip);
                if (nameCell is FlowLayoutPanel nameContainer)
                {
                    PictureBox? infoPicture = nameContainer.Controls.OfType<PictureBox>().FirstOrDefault();
                    if (infoPicture is not null)
                    {
                        _toolTip.SetToolTip(infoPicture, item.Tooltip);
                    }
                }

                if (item.IncludeCommandInfo)
                {
                    _toolTip.SetToolTip(row.CommandLabel, item.Tooltip);
                }
            }

            if (item.IsReadOnly)
            {
                editor.Enabled = false;
            }

            // Dropdown choices are written at once, with no debounce. The widths are refreshed
            // even for suppressed, code-driven selection changes.
            if (editor is ComboBox comboEditor)
            {
                comboEditor.SelectedIndexChanged += async (_, __) =>
                {
                    UpdateComboBoxWidths(comboEditor);
                    // CompareExchange with 0 and 0 is an atomic read. A nonzero count means
                    // UpdateTemperatureBinding or another code-driven update is changing the
                    // control, so no write must happen.
                    if (Interlocked.CompareExchange(ref row.SuppressEvents, 0, 0) != 0)
                    {
                        return;
                    }

                    // SelectedValue is an int when the list is bound with ValueMember; otherwise
                    // the EnumOption item itself supplies the value.
                    if (comboEditor.SelectedValue is int selectedValue)
                    {
                        await WriteAndConfirmAsync(row, selectedValue);
                    }
                    else if (comboEditor.SelectedItem is EnumOption opt)
                    {
                        await WriteAndConfirmAsync(row, opt.Value);
                    }
                };
            }
            else if (editor is NumericUpDown nudEditor)
            {
                nudEditor.ValueChanged += async (_, __) =>
                {
                    if (Interlocked.CompareExchange(ref row.SuppressEvents, 0, 0) != 0)
                    {
                        return;
                    }

                    // Each change cancels the previous pending write and restarts a one-second
                    // wait. For example, three arrow clicks 200 ms apart cancel the first two
                    // waits, and a single write goes out about one second after the last click.
                    row.PendingWriteCts?.Cancel();
                    row.PendingWriteCts?.Dispose();
                    row.PendingWriteCts = new CancellationTokenSource();
                    CancellationToken token = row.PendingWriteCts.Token;

                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(1), token);
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        // Converts the shown value back to Celsius on °F temperature rows, then to
                        // the raw device value. Without UiToRaw the cast truncates, so 21.7
                        // becomes 21.
                        decimal uiValue = row.DisplayToUi(nudEditor.Value);
                        int rawValue = item.UiToRaw != null ? item.UiToRaw(uiValue) : (int)uiValue;
                        await WriteAndConfirmAsync(row, rawValue);
                    }
                    catch (OperationCanceledException)
                    {
                        // newer edit replaced this one
                    }
                };
            }
            else if (item.Ui == UiKind.IpAddress && row.IpTextBox is not null)
            {
                // Uses the same one-second debounce as the spinner. Text that does not parse as
                // four octets is never written. The four octets are written to the row's addresses
                // in order, which WriteAndConfirmMultiAsync accepts only when there are exactly
                // four addresses.
                row.IpTextBox.TextChanged += async (_, __) =>
                {
                    if (Interlocked.CompareExchange(ref row.SuppressEvents, 0, 0) != 0)
                    {
                        return;
                    }

                    row.PendingWriteCts?.Cancel();
                    row.PendingWriteCts?.Dispose();
                    row.PendingWriteCts = new CancellationTokenSource();
                    CancellationToken token = row.PendingWriteCts.Token;

                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(1), token);
                        if (token.IsCancellationRequested)
                        {
                            return;
                        }

                        if (TryParseIpAddressText(row.IpTextBox.Text, out int[] octets))
                        {
                            await WriteAndConfirmMultiAsync(row, octets);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // newer edit replaced this one
                    }
                };

                row.IpTextBox.Leave += (_, __) =>
                {
                    if (!TryParseIpAddressText(row.IpTextBox.Text, out int[] octets))
                    {
                        return;
                    }

                    row.IpTextBox.Text = string.Join(".", octets);
                };
            }

            // Brings new temperature rows to the current unit before they are shown.
            if (row.IsTemperature)
            {
                UpdateTemperatureBinding(row);
            }

            // Line-type dropdowns get a second handler that applies the Modbus line locks straight
            // from the selection, without waiting for the write to finish.
            if (item.Key != null &&
                item.Key.StartsWith(ModbusLineTypeKeyPrefix, StringComparison.OrdinalIgnoreCase) &&
                item.Key.EndsWith(".type", StringComparison.OrdinalIgnoreCase) &&
                editor is ComboBox lineTypeCombo)
            {
                lineTypeCombo.SelectedIndexChanged += (_, __) =>
                {
                    if (Interlocked.CompareExchange(ref row.SuppressEvents, 0, 0) != 0)
                    {
                        return;
                    }

                    if (lineTypeCombo.SelectedValue is int selectedValue)
                    {
                        ApplyModbusLineLockFromSelection(row, selectedValue);
                    }
                    else if (lineTypeCombo.SelectedItem is EnumOption opt)
                    {
                        ApplyModbusLineLockFromSelection(row, opt.Value);
                    }
                };
            }

            // Mirrors the new floor-limit choice into the cached parameter snapshot and reapplies
            // the dependent locks. Nothing happens before a snapshot has been cached.
            if (item.Key != null &&
                string.Equals(item.Key, ZoneFloorLimitEnableKey, StringComparison.OrdinalIgnoreCase) &&
                editor is ComboBox floorLimitCombo)
            {
                floorLimitCombo.SelectedIndexChanged += (_, __) =>
                {
                    if (Interlocked.CompareExchange(ref row.SuppressEvents, 0, 0) != 0)
                    {
                        return;
                    }

                    int? selectedValue = floorLimitCombo.SelectedValue as int?;
                    if (!selectedValue.HasValue && floorLimitCombo.SelectedItem is EnumOption selected)
                    {
                        selectedValue = selected.Value;
                    }

                    if (!selectedValue.HasValue || _cachedAllParams is null)
                    {
                        return;
                    }

                    // A cache that is not already a Dictionary is copied once and put back into
                    // _cachedAllParams, so later edits change that same dictionary.
                    Dictionary<int, int> writableSnapshot = _cachedAllParams as Dictionary<int, int>
                        ?? _cachedAllParams.ToDictionary(pair => pair.Key, pair => pair.Value);
                    _cachedAllParams = writableSnapshot;

                    writableSnapshot[row.Address] = selectedValue.Value;
                    ApplyFloorLimitLocks(writableSnapshot);
                };
            }

            // Same snapshot update as for the floor limit, here for the zone temperature source,
            // followed by the follow-sensor locks.
            if (item.Key != null &&
                string.Equals(item.Key, ZoneTempSourceKey, StringComparison.OrdinalIgnoreCase) &&
                editor is ComboBox tempSourceCombo)
            {
                tempSourceCombo.SelectedIndexChanged += (_, __) =>
                {
                    if (Interlocked.CompareExchange(ref row.SuppressEvents, 0, 0) != 0)
                    {
                        return;
                    }

                    int? selectedValue = tempSourceCombo.SelectedValue as int?;
                    if (!selectedValue.HasValue && tempSourceCombo.SelectedItem is EnumOption selected)
                    {
                        selectedValue = selected.Value;
                    }

                    if (!selectedValue.HasValue || _cachedAllParams is null)
                    {
                        return;
                    }

                    Dictionary<int, int> writableSnapshot = _cachedAllParams as Dictionary<int, int>
                        ?? _cachedAllParams.ToDictionary(pair => pair.Key, pair => pair.Value);
                    _cachedAllParams = writableSnapshot;

                    writableSnapshot[row.Address] = selectedValue.Value;
                    ApplyZoneTempFollowSensorLocks(writableSnapshot);
                };
            }

            // Same snapshot update for the network mode, followed by the network settings lock.
            if (item.Key != null &&
                string.Equals(item.Key, NetworkModeKey, StringComparison.OrdinalIgnoreCase) &&
                editor is ComboBox networkModeCombo)
            {
                networkModeCombo.SelectedIndexChanged += (_, __) =>
                {
                    if (Interlocked.CompareExchange(ref row.SuppressEvents, 0, 0) != 0)
                    {
                        return;
                    }

                    int? selectedValue = networkModeCombo.SelectedValue as int?;
                    if (!selectedValue.HasValue && networkModeCombo.SelectedItem is EnumOption selected)
                    {
                        selectedValue = selected.Value;
                    }

                    if (!selectedValue.HasValue || _cachedAllParams is null)
                    {
                        return;
                    }

                    Dictionary<int, int> writableSnapshot = _cachedAllParams as Dictionary<int, int>
                        ?? _cachedAllParams.ToDictionary(pair => pair.Key, pair => pair.Value);
                    _cachedAllParams = writableSnapshot;

                    writableSnapshot[row.Address] = selectedValue.Value;
                    ApplyNetworkSettingsLock(writableSnapshot);
                };
            }

            return row;
        }

        /// <summary>
        /// Rewrites a row's labels, limits, value or options for the current unit. SuppressEvents
        /// stays raised for the whole update, so the Value and DataSource changes made here never
        /// trigger a device write. The finally block lowers it again even on exceptions.
        /// </summary>
        private void UpdateTemperatureBinding(RowBinding rb)
        {
            Interlocked.Increment(ref rb.SuppressEvents);
            try
            {
                rb.NameLabel.Text = _useFahrenheit ? ConvertCelsiusTextToFahrenheit(rb.OriginalName, rb.IsTemperatureDelta) : rb.OriginalName;
                rb.UnitsLabel.Text = _useFahrenheit ? ConvertCelsiusTextToFahrenheit(rb.OriginalUnits, rb.IsTemperatureDelta) : rb.OriginalUnits;

                if (rb.Editor is NumericUpDown nud)
                {
                    if (_useFahrenheit)
                    {
                        // Delta settings (differences) are only scaled; absolute temperatures go
                        // through the full conversion.
                        rb.UiToDisplay = rb.IsTemperatureDelta ? ToFahrenheitDelta : ToFahrenheit;
                        rb.DisplayToUi = rb.IsTemperatureDelta ? ToCelsiusDelta : ToCelsius;
                    }
                    else
                    {
                        rb.UiToDisplay = value => value;
                        rb.DisplayToUi = value => value;
                    }

                    // Without a setting's own limits, keep the editor's first (°C) ones, not those of the last unit.
                    decimal displayMin = rb.MinCelsius ??= nud.Minimum;
                    decimal displayMax = rb.MaxCelsius ??= nud.Maximum;
                    decimal displayStep = rb.StepCelsius ??= nud.Increment;
                    int dp = rb.BaseDecimalPlaces;

                    if (_useFahrenheit)
                    {
                        // Limits are always converted from the stored Celsius values, so switching
                        // units back and forth does not drift. The step is a difference and always
                        // uses the delta form; for example, a step of 1 °C becomes 1.8 °F.
                        displayMin = rb.IsTemperatureDelta ? ToFahrenheitDelta(displayMin) : ToFahrenheit(displayMin);
                        displayMax = rb.IsTemperatureDelta ? ToFahrenheitDelta(displayMax) : ToFahrenheit(displayMax);
                        displayStep = ToFahrenheitDelta(displayStep);
                        // For example, step 1.8 with base 0 places gives max(1, 1) = 1 decimal
                        // place.
                        dp = GetFahrenheitDecimalPlaces(displayStep, dp);
                    }

                    nud.DecimalPlaces = dp;
                    nud.Minimum = displayMin;
                    nud.Maximum = displayMax;
                    nud.Increment = displayStep;

                    // Re-displays the last Celsius value in the new unit, clamped into the new
                    // range, because NumericUpDown throws when Value is outside Minimum..Maximum.
                    decimal effective = rb.UiToDisplay(rb.LastUiValue);
                    nud.Value = Math.Max(nud.Minimum, Math.Min(nud.Maximum, effective));
                }
                else if (rb.Editor is ComboBox cb && rb.BaseOptions != null)
                {
                    // The selection is captured before the DataSource is replaced and restored by
                    // value, since option values are the same in both units and only the labels
                    // change.
                    int? selected = cb.SelectedValue as int?;
                    if (!selected.HasValue && cb.SelectedItem is EnumOption selectedOption)
                    {
                        selected = selectedOption.Value;
                    }

                    cb.DisplayMember = "Label";
                    cb.ValueMember = "Value";
                    cb.DataSource = (_useFahrenheit ? ConvertEnumOptionsToFahrenheit(rb.BaseOptions, rb.IsTemperatureDelta) : rb.BaseOptions).ToList();
                    if (selected.HasValue)
                    {
                        cb.SelectedValue = selected.Value;
                    }

                    UpdateComboBoxWidths(cb);
                }
            }
            finally
            {
                Interlocked.Decrement(ref rb.SuppressEvents);
            }
        }

        /// <summary>
        /// A setting counts as a temperature when "°C" appears in its units, its name or any option
        /// label.
        /// </summary>
        private static bool IsTemperatureItem(SettingItem item)
        {
            if (HasCelsiusText(item.Units) || HasCelsiusText(item.Name))
            {
                return true;
            }

            return item.Options?.Any(opt => HasCelsiusText(opt.Label)) == true;
        }

        /// <summary>
        /// Whether a temperature is a difference is decided only by the key's membership in
        /// DeltaTemperatureKeys; a blank key is never a delta.
        /// </summary>
        private static bool IsTemperatureDeltaItem(SettingItem item)
        {
            if (string.IsNullOrWhiteSpace(item.Key))
            {
                return false;
            }

            return DeltaTemperatureKeys.Contains(item.Key);
        }

        private static bool HasCelsiusText(string? text)
        {
            return !string.IsNullOrWhiteSpace(text) && text.Contains("°C", StringComparison.Ordinal);
        }

        private static IReadOnlyList<EnumOption> ConvertEnumOptionsToFahrenheit(IReadOnlyList<EnumOption> options, bool useDeltaConversion)
        {
            return options
                .Select(opt => new EnumOption(opt.Value, ConvertCelsiusTextToFahrenheit(opt.Label, useDeltaConversion)))
                .ToList();
        }

        /// <summary>
        /// Converts every number followed by "°C" (optional spaces between) and shows it with one
        /// more decimal place than written. For example, "5 °C" as a delta becomes "9.0 °F". Any
        /// "°C" left without a number, as in "Temp (°C)", is then relabeled to "°F".
        /// </summary>
        private static string ConvertCelsiusTextToFahrenheit(string text, bool useDeltaConversion)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            string converted = Regex.Replace(text, @"(-?\d+(?:\.\d+)?)\s*°C", match =>
            {
                string numberText = match.Groups[1].Value;
                // If the matched digits do not parse, only the unit text is swapped and the number
                // is kept as written.
                if (!decimal.TryParse(numberText, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal celsius))
                {
                    return match.Value.Replace("°C", "°F");
                }

                int placesFromNumberText = GetDecimalPlaces(numberText);
                int placesToUse = placesFromNumberText == 0 ? 1 : placesFromNumberText + 1;
                string format = "0." + new string('0', placesToUse);

                decimal fahrenheit = useDeltaConversion ? ToFahrenheitDelta(celsius) : ToFahrenheit(celsius);
                return fahrenheit.ToString(format, CultureInfo.InvariantCulture) + " °F";
            });

            return converted.Replace("°C", "°F");
        }

        /// <summary>
        /// Counts the characters after the first '.': "12.50" gives 2 and "12" gives 0.
        /// </summary>
        private static int GetDecimalPlaces(string numberText)
        {
            int decimalPointIndex = numberText.IndexOf('.');
            return decimalPointIndex < 0 ? 0 : numberText.Length - decimalPointIndex - 1;
        }

        /// <summary>
        /// The invariant string of a decimal keeps its scale, so 1.80m counts as 2 places.
        /// </summary>
        private static int GetDecimalPlaces(decimal number)
        {
            return GetDecimalPlaces(number.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Scales a temperature difference without the 32-degree offset; for example, 2 °C becomes
        /// 3.6 °F.
        /// </summary>
        private static decimal ToFahrenheitDelta(decimal celsius)
        {
            return celsius * 9m / 5m;
        }

        private static bool TryParseIpAddressText(string? text, out int[] octets)
        {
            octets = Array.Empty<int>();

            string input = (text ?? string.Empty).Trim();
            if (input.Length == 0)
            {
                return false;
            }

            string[] parts = input.Split('.');
            if (parts.Length != 4)
            {
                return false;
            }

            int[] parsed = new int[4];
            for (int i = 0; i < 4; i++)
            {
                if (!int.TryParse(parts[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                {
                    return false;
                }

                if (value < 0 || value > 255)
                {
                    return false;
                }

                parsed[i] = value;
            }

            octets = parsed;
            return true;
        }

        /// <summary>
        /// Uses one more place than the Celsius editor had (at least 1), or more if the converted
        /// step needs it.
        /// </summary>
        private static int GetFahrenheitDecimalPlaces(decimal fahrenheitStep, int baseDecimalPlaces)
        {
            int stepPlaces = GetDecimalPlaces(fahrenheitStep);
            int basePlaces = baseDecimalPlaces == 0 ? 1 : baseDecimalPlaces + 1;
            return Math.Max(stepPlaces, basePlaces);
        }

        /// <summary>
        /// Writes one value and reports progress in the status label. Rows with several addresses
        /// delegate, writing the same value to each. The call does nothing while communication is
        /// suspended or no client is connected. The editor is disabled during the write and
        /// re-enabled in finally.
        /// </summary>
        private async Task WriteAndConfirmAsync(RowBinding rb, int rawToWrite)
        {
            if (rb.Addresses.Count > 1)
            {
                await WriteAndConfirmMultiAsync(rb, Enumerable.Repeat(rawToWrite, rb.Addresses.Count).ToArray());
                return;
            }

            if (_communicationSuspended)
            {
                return;
            }

            IClimateSyncClient? client = _clientGetter();
            if (client is null || !client.IsConnected)
            {
                return;
            }

            rb.Editor.Enabled = false;
            rb.SetStatus(NameStatusPendingText);

            try
            {
                using CancellationTokenSource writeCts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                // Width picks a single or double register write to the same start address.
                if (rb.Width == ParamWidth.Single)
                {
                    await client.WriteSingleAsync(rb.Address, rawToWrite, writeCts.Token);
                }
                else
                {
                    await client.WriteDoubleAsync(rb.Address, rawToWrite, writeCts.Token);
                }

                // On success the row shows the written value and "OK" right away. The read-back
                // started next may replace them with what the device actually holds.
                rb.SetFromRawValues(new[] { rawToWrite });
                rb.SetStatus("OK");

                // Not awaited, so the editor is re-enabled without waiting out the read-back
                // delay.
                _ = VerifyReadbackAsync(rb, client);
            }
            catch (OperationCanceledException ex)
            {
                // A timeout does not prove the write failed, so the status returns to pending and
                // the read-back decides what is shown.
                _log($"Write timed out for {rb.Address}; verifying read-back. {ex.Message}");
                rb.SetStatus(NameStatusPendingText);
                _ = VerifyReadbackAsync(rb, client);
            }
            catch (Exception ex)
            {
                // Any other failure shows "ERR" and skips the read-back, leaving the editor's
                // current value on screen.
                _log($"Write failed for {rb.Address}. {ex.Message}");
                rb.SetStatus("ERR");
            }
            finally
            {
                rb.Editor.Enabled = true;
            }
        }

        /// <summary>
        /// Writes one value per address, in order. A count mismatch, suspended communication or no
        /// connected client returns without touching the row.
        /// </summary>
        private async Task WriteAndConfirmMultiAsync(RowBinding rb, IReadOnlyList<int> rawValues)
        {
            if (_communicationSuspended)
            {
                return;
            }

            IClimateSyncClient? client = _clientGetter();
            if (client is null || !client.IsConnected)
            {
                return;
            }

            if (rawValues.Count != rb.Addresses.Count)
            {
                return;
            }

            rb.Editor.Enabled = false;
            rb.SetStatus(NameStatusPendingText);

            try
            {
                // Each write gets its own six-second timeout. If one fails, the earlier writes
                // stay done and the rest are skipped.
                for (int i = 0; i < rb.Addresses.Count; i++)
                {
                    using CancellationTokenSource writeCts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                    if (rb.Width == ParamWidth.Single)
                    {
                        await client.WriteSingleAsync(rb.Addresses[i], rawValues[i], writeCts.Token);
                    }
                    else
                    {
                        await client.WriteDoubleAsync(rb.Addresses[i], rawValues[i], writeCts.Token);
                    }
                }

                rb.SetFromRawValues(rawValues);
                rb.SetStatus("OK");
                _ = VerifyReadbackAsync(rb, client);
            }
            catch (Exception ex)
            {
                _log("Write failed for composite setting " + string.Join(",", rb.Addresses) + ". " + ex.Message);
                rb.SetStatus("ERR");
            }
            finally
            {
                rb.Editor.Enabled = true;
            }
        }

        /// <summary>
        /// Waits 300 ms, rereads the row's raw values and shows them. Failures are only logged, so
        /// the row keeps whatever it showed before.
        /// </summary>
        private async Task VerifyReadbackAsync(RowBinding rb, IClimateSyncClient client)
        {
            if (_communicationSuspended)
            {
                return;
            }

            try
            {
                await Task.Delay(300);
                if (!client.IsConnected)
                {
                    return;
                }

                IReadOnlyList<int> rawRead = await ReadRawValuesAsync(client, rb);

                ApplyReadback(rb, rawRead);
            }
            catch (OperationCanceledException ex)
            {
                _log($"Read-back timed out for {rb.Address}; keeping current value. {ex.Message}");
            }
            catch (Exception ex)
            {
                // Keep the last known/current value if read-back fails.
                _log($"Read-back failed for {rb.Address}; showing last value. {ex.Message}");
            }
        }

        private static void ApplyReadback(RowBinding rb, IReadOnlyList<int> rawRead)
        {
            // The row's controls may have been disposed while the read-back was pending, for
            // example when the page was rebuilt; then the result is dropped.
            if (rb.StatusLabel.IsDisposed)
            {
                return;
            }

            rb.SetFromRawValues(rawRead);
            rb.SetStatus("OK");
        }

        /// <summary>
        /// The box width follows the selected text, but never goes below MinimumSize. The drop-down
        /// list is as wide as the widest item, and never narrower than the box. The scroll minimum
        /// size is then refreshed to match.
        /// </summary>
        private static void UpdateComboBoxWidths(ComboBox comboBox)
        {
            int maxWidth = 0;
            foreach (object item in comboBox.Items)
            {
                string? text = comboBox.GetItemText(item);
                maxWidth = Math.Max(maxWidth, MeasureComboBoxTextWidth(comboBox, text ?? string.Empty));
            }

            // Mono's GetItemText throws on null (no selection yet) where .NET returns "".
            string selectedText = comboBox.SelectedItem is null ? string.Empty : comboBox.GetItemText(comboBox.SelectedItem) ?? string.Empty;
            int selectedWidth = Math.Max(MeasureComboBoxTextWidth(comboBox, selectedText), comboBox.MinimumSize.Width);
            // Stays 0 only with no selected text and no minimum width; the current width is then
            // kept.
            if (selectedWidth > 0)
            {
                comboBox.Width = selectedWidth;
            }

            comboBox.DropDownWidth = Math.Max(maxWidth, comboBox.Width);
            UpdateScrollMinSizeFromChild(comboBox);
        }

        private static int MeasureComboBoxTextWidth(ComboBox comboBox, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }

            // Adds room for the scroll bar and arrow to the measured text; empty text gets no
            // padding and measures 0.
            int scrollPadding = SystemInformation.VerticalScrollBarWidth + 24;
            return TextRenderer.MeasureText(text, comboBox.Font).Width + scrollPadding;
        }
    }
}
