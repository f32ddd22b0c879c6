/*
 * Drives the per-zone row of the generated UI: it colours the power, mode and fan buttons and a
 * relay dot from a ZoneControlState, works out what the selected mode will run from cached
 * parameters, debounces outgoing zone commands and polls the device for zone status. Status comes
 * in through RefreshZoneStatusAsync, is parsed by TryParseZoneStatus and is handed to
 * ApplyZoneStatusSafe, which moves to the UI thread before ApplyZoneStatus updates the state and
 * then the controls. Shared state is the _cachedAllParams lookup (common ids used as keys
 * directly, zone ids as zone*100+id), the _communicationSuspended flag and _zoneStatusGate, which
 * lets only one status poll run at a time.
 */
using System.Linq;

namespace ClimateSyncTool;

public sealed partial class UiGenerator
{
    /// <summary>
    /// Rebuilds the power button's text and colours from state.IsOn, so it must be called after
    /// IsOn changes.
    /// </summary>
    private static void UpdatePowerButton(ZoneControlState state)
    {
        state.PowerButton.Text = state.IsOn ? "⏻ ON" : "⏻ OFF";
        state.PowerButton.BackColor = state.IsOn ? System.Drawing.Color.SeaGreen : System.Drawing.Color.LightGray;
        state.PowerButton.ForeColor = state.IsOn ? System.Drawing.Color.White : System.Drawing.Color.Black;
    }

    /// <summary>
    /// The label has a fixed width and a height of 16, and shows "-" until a Color is put in Tag.
    /// Its Paint handler then draws a 10-pixel filled circle in the centre: at width 40 and height
    /// 16 the circle starts at x=15, y=3.
    /// </summary>
    private static global::System.Windows.Forms.Label MakeRelayIndicatorLabel(int columnWidth)
    {
        var label = new global::System.Windows.Forms.Label
        {
            AutoSize = false,
            MinimumSize = new System.Drawing.Size(columnWidth, 16),
            MaximumSize = new System.Drawing.Size(columnWidth, 16),
            Text = "-",
            Anchor = global::System.Windows.Forms.AnchorStyles.None,
            Margin = new global::System.Windows.Forms.Padding(3, 8, 3, 8),
            Dock = global::System.Windows.Forms.DockStyle.Fill,
            TextAlign = global::System.Drawing.ContentAlignment.MiddleCenter
        };
        label.Paint += (_, e) =>
        {
            // With no Color in Tag, nothing is drawn over the default text.
            if (label.Tag is not System.Drawing.Color color)
            {
                return;
            }

            e.Graphics.SmoothingMode = global::System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Integer division centres the 10-pixel circle, rounding down on odd spare space.
            var x = (label.Width - 10) / 2;
            var y = (label.Height - 10) / 2;
            using var brush = new global::System.Drawing.SolidBrush(color);
            e.Graphics.FillEllipse(brush, new global::System.Drawing.Rectangle(x, y, 10, 10));
        };
        return label;
    }

    /// <summary>
    /// Null means the relay state is unknown, which shows the dash and no dot. True gives a
    /// Firebrick dot and false a Gray dot, and the text is cleared so it does not overlap the dot.
    /// </summary>
    private static void UpdateRelayIndicator(global::System.Windows.Forms.Label label, bool? relayOn)
    {
        if (!relayOn.HasValue)
        {
            label.Tag = null;
            label.Text = "-";
        }
        else
        {
            label.Tag = relayOn.Value ? System.Drawing.Color.Firebrick : System.Drawing.Color.Gray;
            label.Text = string.Empty;
        }

        // A change to Tag alone does not repaint a label, so Invalidate makes the Paint handler
        // run again with the new colour.
        label.Invalidate();
    }

    /// <summary>
    /// ModeIndex indexes ModeOptions directly, so it must be in range here. The colour is picked by
    /// the upper-cased label, and any label not listed falls back to system colours.
    /// </summary>
    private static void UpdateModeButton(ZoneControlState state)
    {
        var option = ModeOptions[state.ModeIndex];
        state.ModeButton.Text = $"{option.Icon} {option.Label}";
        // BackColor only shows while UseVisualStyleBackColor is false; the default branch turns it
        // back on to restore the themed look.
        state.ModeButton.UseVisualStyleBackColor = false;
        switch (option.Label.ToUpperInvariant())
        {
            case "COOL":
                state.ModeButton.BackColor = System.Drawing.Color.SteelBlue;
                state.ModeButton.ForeColor = System.Drawing.Color.White;
                break;
            case "HEAT":
                state.ModeButton.BackColor = System.Drawing.Color.Orange;
                state.ModeButton.ForeColor = System.Drawing.Color.Black;
                break;
            case "HAUX":
                state.ModeButton.BackColor = System.Drawing.Color.Firebrick;
                state.ModeButton.ForeColor = System.Drawing.Color.White;
                break;
            case "HH":
                state.ModeButton.BackColor = System.Drawing.Color.SaddleBrown;
                state.ModeButton.ForeColor = System.Drawing.Color.White;
                break;
            case "AUTO":
                state.ModeButton.BackColor = System.Drawing.Color.MediumPurple;
                state.ModeButton.ForeColor = System.Drawing.Color.White;
                break;
            case "FAN":
                state.ModeButton.BackColor = System.Drawing.Color.LightGray;
                state.ModeButton.ForeColor = System.Drawing.Color.Black;
                break;
            default:
                state.ModeButton.BackColor = System.Drawing.SystemColors.Control;
                state.ModeButton.ForeColor = System.Drawing.SystemColors.ControlText;
                state.ModeButton.UseVisualStyleBackColor = true;
                break;
        }
    }

    /// <summary>
    /// Only the text changes for the fan button; its colours are left as they are.
    /// </summary>
    private static void UpdateFanButton(ZoneControlState state)
    {
        var option = FanOptions[state.FanIndex];
        state.FanButton.Text = $"{option.Icon} {option.Label}";
    }

    private void UpdateModeTargetLabel(ZoneControlState state)
    {
        state.ModeTargetBox.Text = GetModeTargetText(state);
    }

    /// <summary>
    /// Returns the neutral text until parameters are cached. A fan-only zone gets "I/O Relay only"
    /// whatever the mode; otherwise the selected mode, the common DIP values and the zone's type
    /// values pick a string. Example: HEAT with heatCommandDip 1, heatCommandTarget 1,
    /// zoneHeatingType 1 and zoneApplicationType 2 gives "AC Heat &amp; Radiator".
    /// </summary>
    private string GetModeTargetText(ZoneControlState state)
    {
        if (_cachedAllParams == null)
        {
            return NameStatusNeutralText;
        }

        // ElementAtOrDefault turns an out-of-range ModeIndex into an empty label, which matches no
        // case and ends in the neutral text.
        var selectedMode = ModeOptions.ElementAtOrDefault(state.ModeIndex)?.Label ?? string.Empty;
        var autoModeDip = GetCommonParamValue(CommonAutoModeDipParamId);
        var heatCommandDip = GetCommonParamValue(CommonHeatCommandDipParamId);
        var heatCommandTarget = GetCommonParamValue(CommonHeatCommandTargetParamId);
        var zoneHeatingType = GetZoneParamValue(state.Zone, ZoneHeatingTypeDipParamId);
        var zoneApplicationType = GetZoneParamValue(state.Zone, ZoneApplicationTypeParamId);

        // Checked before the mode, so a fan-only zone shows this text even when its mode is COOL
        // or HEAT.
        if (IsZoneFanOnly(zoneHeatingType, zoneApplicationType))
        {
            return "I/O Relay only";
        }

        switch (selectedMode.ToUpperInvariant())
        {
            case "COOL":
                return "AC Cool";
            // AUTO depends on autoModeDip: 0 gives the AC pair, 1 depends on the zone's types, and
            // any other value or a missing one breaks out to the neutral text.
            case "AUTO":
                if (autoModeDip == 0)
                {
                    return "Auto AC Cool / AC Heat";
                }

                if (autoModeDip == 1)
                {
                    if (zoneHeatingType == 0)
                    {
                        return "Auto AC Cool / W. UFH";
                    }

                    if (zoneHeatingType == 1 && zoneApplicationType == 1)
                    {
                        return "Auto AC Cool / E. UFH";
                    }

                    if (zoneHeatingType == 1 && zoneApplicationType == 2)
                    {
                        return "Auto AC Cool / Radiator";
                    }
                }

                break;
            // HEAT uses heatCommandDip 0 for AC heat only. With 1, heatCommandTarget chooses
            // between the zone's own heating alone (0) and that heating combined with AC heat (1).
            case "HEAT":
                if (heatCommandDip == 0)
                {
                    return "AC Heat";
                }

                if (heatCommandDip == 1)
                {
                    if (heatCommandTarget == 0)
                    {
                        if (zoneHeatingType == 0)
                        {
                            return "Wet Floor Heating";
                        }

                        if (zoneHeatingType == 1 && zoneApplicationType == 1)
                        {
                            return "Electric Floor Heating";
                        }

                        if (zoneHeatingType == 1 && zoneApplicationType == 2)
                        {
                            return "Radiator";
                        }
                    }
                    else if (heatCommandTarget == 1)
                    {
                        if (zoneHeatingType == 0)
                        {
                            return "AC Heat & Wet Floor Heating";
                        }

                        if (zoneHeatingType == 1 && zoneApplicationType == 1)
                        {
                            return "AC Heat & Electric Floor Heating";
                        }

                        if (zoneHeatingType == 1 && zoneApplicationType == 2)
                        {
                            return "AC Heat & Radiator";
                        }
                    }
                }

                break;
            // HAUX reads the same DIP the other way round from HEAT: 1 gives "AC Heat" and 0 gives
            // the zone's own heating.
            case "HAUX":
                if (heatCommandDip == 1)
                {
                    return "AC Heat";
                }

                if (heatCommandDip == 0)
                {
                    if (zoneHeatingType == 0)
                    {
                        return "Wet Floor Heating";
                    }

                    if (zoneHeatingType == 1 && zoneApplicationType == 1)
                    {
                        return "Electric Floor Heating";
                    }

                    if (zoneHeatingType == 1 && zoneApplicationType == 2)
                    {
                        return "Radiator";
                    }
                }

                break;
            // FAN shows "AC FAN" for every listed zone type except heating type 1 with application
            // type 3.
            case "FAN":
                if (zoneHeatingType == 0)
                {
                    return "AC FAN";
                }

                if (zoneHeatingType == 1 && (zoneApplicationType == 1 || zoneApplicationType == 2))
                {
                    return "AC FAN";
                }

                if (zoneHeatingType == 1 && zoneApplicationType == 3)
                {
                    return "I/O Relay only";
                }

                break;
            // HH does not look at the common DIPs; only the zone's heating and application types
            // decide the text.
            case "HH":
                if (zoneHeatingType == 0)
                {
                    return "AC Heat & Wet Floor Heating";
                }

                if (zoneHeatingType == 1 && zoneApplicationType == 1)
                {
                    return "AC Heat & Electric Floor Heating";
                }

                if (zoneHeatingType == 1 && zoneApplicationType == 2)
                {
                    return "AC Heat & Radiator";
                }

                break;
        }

        // Reached for unknown or missing parameter values and for combinations the switch does not
        // list.
        return NameStatusNeutralText;
    }

    /// <summary>
    /// A fan-only zone is forced onto the option labelled Fan (when one exists) and its mode button
    /// is disabled; any other zone gets the button re-enabled. Because ApplyZoneStatus calls this
    /// after applying the reported mode, the Fan selection wins over the device's mode.
    /// </summary>
    private void ApplyZoneModeLocks(ZoneControlState state)
    {
        var zoneHeatingType = GetZoneParamValue(state.Zone, ZoneHeatingTypeDipParamId);
        var zoneApplicationType = GetZoneParamValue(state.Zone, ZoneApplicationTypeParamId);
        var isFanOnly = IsZoneFanOnly(zoneHeatingType, zoneApplicationType);

        if (isFanOnly)
        {
            var fanIndex = GetFanModeIndex();
            if (fanIndex >= 0 && state.ModeIndex != fanIndex)
            {
                state.ModeIndex = fanIndex;
                UpdateModeButton(state);
            }
        }

        state.ModeButton.Enabled = !isFanOnly;
    }

    /// <summary>
    /// Comparisons with null are false, so a zone whose parameters are missing never counts as
    /// fan-only.
    /// </summary>
    private static bool IsZoneFanOnly(int? zoneHeatingType, int? zoneApplicationType)
    {
        return zoneHeatingType == 1 && zoneApplicationType == 3;
    }

    /// <summary>
    /// The label is compared without regard to case. It returns -1 when no Fan option exists, and
    /// then ApplyZoneModeLocks keeps the current mode but still disables the button.
    /// </summary>
    private static int GetFanModeIndex()
    {
        for (var i = 0; i < ModeOptions.Count; i++)
        {
            if (ModeOptions[i].Label.Equals("Fan", StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Gives null both when nothing is cached and when the id is absent, so callers cannot tell the
    /// two apart.
    /// </summary>
    private int? GetCommonParamValue(int paramId)
    {
        if (_cachedAllParams != null && _cachedAllParams.TryGetValue(paramId, out var value))
        {
            return value;
        }

        return null;
    }

    /// <summary>
    /// Zone parameters are stored under zone*100+paramId; zone 2 with paramId 15 looks up key 215.
    /// Keys stay distinct only while paramId is below 100.
    /// </summary>
    private int? GetZoneParamValue(int zone, int paramId)
    {
        if (_cachedAllParams == null)
        {
            return null;
        }

        var key = zone * 100 + paramId;
        if (_cachedAllParams.TryGetValue(key, out var value))
        {
            return value;
        }

        return null;
    }

    /// <summary>
    /// Cancels and disposes any pending token source returned by getCts and stores a new one
    /// through setCts. It then waits on the thread pool (2 seconds by default) before running the
    /// command. A burst of calls therefore sends only the last one: calls at 0 s and 1 s cancel the
    /// first, and the second runs at about 3 s.
    /// </summary>
    private static void DebounceZoneCommand(
        Func<CancellationTokenSource?> getCts,
        Action<CancellationTokenSource?> setCts,
        Func<CancellationToken, Task> command,
        TimeSpan? delay = null)
    {
        CancellationTokenSource? previous = getCts();
        // Cancel has to come before Dispose, because cancelling a disposed source throws
        // ObjectDisposedException.
        previous?.Cancel();
        previous?.Dispose();

        var cts = new CancellationTokenSource();
        // The new source is stored before the task starts, so an immediate next call can find and
        // cancel it.
        setCts(cts);
        var token = cts.Token;
        var delayTime = delay ?? TimeSpan.FromSeconds(2);

        // The task is not awaited, so the command runs off the UI thread, and only
        // OperationCanceledException is caught here.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delayTime, token);
                // Covers a cancellation that arrives just as the delay finishes without throwing.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                await command(token);
            }
            catch (OperationCanceledException)
            {
                // canceled by a newer command
            }
        });
    }

    /// <summary>
    /// Returns quietly while communication is suspended or no connected client exists. Send errors,
    /// a cancelled send among them, are logged rather than rethrown, so debounced callers never see
    /// an exception from here.
    /// </summary>
    private async Task SendZoneCommandAsync(ZoneControlState state, string command, CancellationToken ct = default)
    {
        if (_communicationSuspended)
        {
            return;
        }

        var client = _clientGetter();
        if (client == null || !client.IsConnected)
        {
            return;
        }

        try
        {
            await client.SendCommandAsync(command, ct);
            _log($"Sent {command} (Zone {state.Zone}).");
        }
        catch (Exception ex)
        {
            _log($"Failed to send {command} (Zone {state.Zone}). {ex.Message}");
        }
    }

    /// <summary>
    /// Each poll sends "ls" and updates every state whose zone number matches a parsed line. Lines
    /// for zones with no state are ignored.
    /// </summary>
    private async Task RefreshZoneStatusAsync(IReadOnlyList<ZoneControlState> states, bool useFahrenheit)
    {
        if (_communicationSuspended)
        {
            return;
        }

        // Wait(0) does not block, so a poll that overlaps a running one returns at once. The
        // Release in finally is reached only after this wait has succeeded.
        if (!_zoneStatusGate.Wait(0))
        {
            return; // skip if a previous status request is still running
        }

        try
        {
            var client = _clientGetter();
            if (client == null || !client.IsConnected)
            {
                return;
            }

            IReadOnlyList<string> lines;
            try
            {
                // The 4-second token puts an upper limit on the whole request.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                lines = await client.RequestLinesAsync("ls", 9, TimeSpan.FromSeconds(3), cts.Token);
            }
            catch (Exception ex)
            {
                _log($"Zone status read failed. {ex.Message}");
                return;
            }

            foreach (var line in lines)
            {
                if (!TryParseZoneStatus(line, out var status))
                {
                    continue;
                }

                // When several states share a zone number, only the first is updated.
                var state = states.FirstOrDefault(s => s.Zone == status.Zone);
                if (state == null)
                {
                    continue;
                }

                // After the await this may run on a pool thread, so the Safe wrapper moves the
                // update to the UI thread.
                ApplyZoneStatusSafe(state, status, useFahrenheit);
            }
        }
        finally
        {
            _zoneStatusGate.Release();
        }
    }

    /// <summary>
    /// Example: "Zone 3 ON OFF COOL LOW 24C 23.5C 19.0C* 1203" gives zone 3, status ON, relay off,
    /// mode COOL, fan LOW, setpoint 24, room 23.5 and floor 19.0. The star sets the floor alert and
    /// the error code is "1203". Returns false with a null status for any line it cannot use.
    /// </summary>
    private static bool TryParseZoneStatus(string line, out ZoneStatus? status)
    {
        status = null;
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        // Skips the listing's header row, which starts with "Zone" and contains "Status".
        if (line.StartsWith("Zone", StringComparison.OrdinalIgnoreCase) &&
            line.Contains("Status", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var headerMatch = System.Text.RegularExpressions.Regex.Match(
            line,
            @"^Zone\s*(\d+)\s+(.*)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!headerMatch.Success)
        {
            return false;
        }

        // Only digits reach TryParse, so it fails only on a number too large for int.
        if (!int.TryParse(headerMatch.Groups[1].Value, global::System.Globalization.NumberStyles.Integer, global::System.Globalization.CultureInfo.InvariantCulture, out var zoneNumber))
        {
            return false;
        }

        var remainder = headerMatch.Groups[2].Value.Trim();
        if (string.IsNullOrWhiteSpace(remainder))
        {
            return false;
        }

        // Zone status format is whitespace-separated, typically:
        // Status Relay Mode Fan Setpoint RoomTemp FloorTemp [°C*/°C*] [Temp2] [Temp3] ErrorCode
        var tokens = remainder.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // A usable line needs at least a status, a mode and a fan token.
        if (tokens.Length < 3)
        {
            return false;
        }

        var zoneStatus = tokens[0];
        bool? relayOn = null;
        var offset = 1;
        // The second token is taken as the relay state only when it reads ON or OFF and at least
        // four tokens exist. In a three-token line it is always the mode.
        if (tokens.Length >= 4 && IsOnOffToken(tokens[1]))
        {
            relayOn = tokens[1].Equals("ON", StringComparison.OrdinalIgnoreCase);
            offset = 2;
        }

        // Makes sure both the mode and the fan tokens are present after the optional relay token.
        if (tokens.Length <= offset + 1)
        {
            return false;
        }

        var mode = tokens[offset];
        var fan = tokens[offset + 1];
        var valueIndex = offset + 2;
        var valueTokens = tokens.Skip(valueIndex).ToArray();
        if (valueTokens.Length == 0)
        {
            return false;
        }

        // Each temperature keeps its position in valueTokens so the missing-marker search can look
        // between positions later.
        var temps = new List<(decimal Value, int Index, TempSensor? Sensor)>();
        bool floorAlert = false;
        for (var i = 0; i < valueTokens.Length; i++)
        {
            // Takes a number directly followed by C or c, such as "-3C" or "23.5C*". Tokens like
            // "1203" or "--" produce no temperature.
            var temp = System.Text.RegularExpressions.Regex.Match(valueTokens[i], @"-?\d+(?:\.\d+)?(?=C)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!temp.Success || !decimal.TryParse(temp.Value, global::System.Globalization.NumberStyles.Number, global::System.Globalization.CultureInfo.InvariantCulture, out var value))
            {
                continue;
            }

            var sensor = GetTempSensor(valueTokens[i]);
            temps.Add((value, i, sensor));
            // The floor alert is first sought on the third temperature: a star inside its token,
            // or a separate "*" or "a*" token right after it.
            if (temps.Count == 3)
            {
                if (valueTokens[i].Contains("*", StringComparison.OrdinalIgnoreCase))
                {
                    floorAlert = true;
                }
                else if (i + 1 < valueTokens.Length && valueTokens[i + 1].Equals("*", StringComparison.OrdinalIgnoreCase))
                {
                    floorAlert = true;
                }
                else if (i + 1 < valueTokens.Length && valueTokens[i + 1].Equals("a*", StringComparison.OrdinalIgnoreCase))
                {
                    floorAlert = true;
                }
            }
        }

        // Setpoint, room and floor are required, so fewer than three temperatures rejects the
        // line.
        if (temps.Count < 3)
        {
            return false;
        }

        var setpoint = temps[0].Value;
        var roomTemp = temps[1].Value;
        var floorTemp = temps[2].Value;

        // As a fallback, a star in any value token sets the alert.
        if (!floorAlert)
        {
            if (valueTokens.Any(token => token.Contains("*", StringComparison.OrdinalIgnoreCase)))
            {
                floorAlert = true;
            }
        }

        decimal? rcTemp = null;
        decimal? acTemp = null;
        decimal? unlabeledTemp = null;

        // Temperatures after the third are sorted by their label. The first RC-labelled one
        // becomes rcTemp and the first AC-labelled one becomes acTemp; any repeats and unlabelled
        // values go to unlabeledTemps.
        var additionalTemps = temps.Skip(3).ToList();
        var unlabeledTemps = new List<(decimal Value, int Index)>();
        foreach (var temp in additionalTemps)
        {
            switch (temp.Sensor)
            {
                case TempSensor.Rc when rcTemp == null:
                    rcTemp = temp.Value;
                    break;
                case TempSensor.Ac when acTemp == null:
                    acTemp = temp.Value;
                    break;
                default:
                    unlabeledTemps.Add((temp.Value, temp.Index));
                    break;
            }
        }

        // A single unlabelled value with neither labelled one is placed by the missing markers
        // around it. With "24C 23C 19C -- 21C" the marker on its left makes 21 the AC value, and a
        // marker only on its right makes it RC. If the markers are on both sides or neither, it
        // stays unlabelled for NormalizeRcAcTemps. With one labelled value already present, the
        // single unlabelled value fills the empty slot, and with both present it is dropped.
        if (unlabeledTemps.Count > 0)
        {
            if (unlabeledTemps.Count == 1)
            {
                if (rcTemp == null && acTemp == null)
                {
                    var hasMissingLeft = HasMissingTempToken(valueTokens, temps[2].Index, unlabeledTemps[0].Index);
                    var hasMissingRight = HasMissingTempToken(valueTokens, unlabeledTemps[0].Index, valueTokens.Length);
                    if (hasMissingLeft && !hasMissingRight)
                    {
                        acTemp = unlabeledTemps[0].Value;
                    }
                    else if (hasMissingRight && !hasMissingLeft)
                    {
                        rcTemp = unlabeledTemps[0].Value;
                    }
                    else
                    {
                        unlabeledTemp = unlabeledTemps[0].Value;
                    }
                }
                else if (rcTemp == null)
                {
                    rcTemp = unlabeledTemps[0].Value;
                }
                else if (acTemp == null)
                {
                    acTemp = unlabeledTemps[0].Value;
                }
            }
            else
            {
                // With several unlabelled values, the first fills an empty RC slot and the second
                // fills an empty AC slot.
                if (rcTemp == null)
                {
                    rcTemp = unlabeledTemps[0].Value;
                }

                if (acTemp == null && unlabeledTemps.Count > 1)
                {
                    acTemp = unlabeledTemps[1].Value;
                }
            }
        }

        var errorCode = FindErrorCode(valueTokens);

        status = new ZoneStatus(
            zoneNumber,
            zoneStatus,
            relayOn,
            mode,
            fan,
            setpoint,
            roomTemp,
            floorTemp,
            rcTemp,
            acTemp,
            unlabeledTemp,
            errorCode,
            floorAlert);
        return true;
    }

    /// <summary>
    /// RC is tested first, so a token containing both RC and AC counts as Rc.
    /// </summary>
    private static TempSensor? GetTempSensor(string token)
    {
        if (token.Contains("RC", StringComparison.OrdinalIgnoreCase))
        {
            return TempSensor.Rc;
        }

        if (token.Contains("AC", StringComparison.OrdinalIgnoreCase))
        {
            return TempSensor.Ac;
        }

        return null;
    }

    private static bool IsOnOffToken(string token)
    {
        return token.Equals("ON", StringComparison.OrdinalIgnoreCase) ||
               token.Equals("OFF", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both ends are exclusive, so only tokens strictly between the two positions are checked, and
    /// an empty range gives false.
    /// </summary>
    private static bool HasMissingTempToken(IReadOnlyList<string> tokens, int startIndex, int endIndex)
    {
        if (endIndex <= startIndex)
        {
            return false;
        }

        for (var i = startIndex + 1; i < endIndex; i++)
        {
            if (IsMissingTempToken(tokens[i]))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// These placeholders mark a temperature slot the device left blank.
    /// </summary>
    private static bool IsMissingTempToken(string token)
    {
        return token.Equals("-", StringComparison.OrdinalIgnoreCase) ||
               token.Equals("--", StringComparison.OrdinalIgnoreCase) ||
               token.Equals("---", StringComparison.OrdinalIgnoreCase) ||
               token.Equals("NA", StringComparison.OrdinalIgnoreCase) ||
               token.Equals("N/A", StringComparison.OrdinalIgnoreCase) ||
               token.Equals("NULL", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unknown mode or fan strings leave the earlier selection in place. ApplyZoneModeLocks runs
    /// after the mode is set and may change it to Fan. UpdateModeTargetLabel runs last, so it
    /// describes the final mode.
    /// </summary>
    private void ApplyZoneStatus(ZoneControlState state, ZoneStatus status, bool useFahrenheit)
    {
        state.IsOn = status.Status.Equals("ON", StringComparison.OrdinalIgnoreCase);
        UpdatePowerButton(state);

        state.RelayOn = status.RelayOn;
        UpdateRelayIndicator(state.RelayIndicatorLabel, status.RelayOn);

        var modeIndex = FindModeIndex(status.Mode);
        if (modeIndex >= 0)
        {
            state.ModeIndex = modeIndex;
            UpdateModeButton(state);
        }

        var fanIndex = FindFanIndex(status.Fan);
        if (fanIndex >= 0)
        {
            state.FanIndex = fanIndex;
            UpdateFanButton(state);
        }

        // Rounds away from zero, so 22.5 becomes 23 and -0.5 becomes -1.
        state.SetpointCelsius = (int)Math.Round(status.SetpointCelsius, MidpointRounding.AwayFromZero);
        UpdateSetpointOptions(state, useFahrenheit);
        state.RoomTempCelsius = status.RoomTempCelsius;
        state.FloorTempCelsius = status.FloorTempCelsius;
        (state.RcTempCelsius, state.AcTempCelsius) = NormalizeRcAcTemps(state.Zone, status);
        state.ErrorCode = NormalizeErrorCode(status.ErrorCode);
        state.FloorTempAlert = status.FloorAlert;
        UpdateTemperatureLabels(state, useFahrenheit);
        ApplyZoneModeLocks(state);
        UpdateModeTargetLabel(state);
    }

    /// <summary>
    /// A disposed power button stops the whole update, since it stands in for the row's controls.
    /// BeginInvoke queues the update on the UI thread without waiting for it.
    /// </summary>
    private void ApplyZoneStatusSafe(ZoneControlState state, ZoneStatus status, bool useFahrenheit)
    {
        if (state.PowerButton.IsDisposed)
        {
            return;
        }

        if (state.PowerButton.InvokeRequired)
        {
            state.PowerButton.BeginInvoke(new Action(() => ApplyZoneStatus(state, status, useFahrenheit)));
        }
        else
        {
            ApplyZoneStatus(state, status, useFahrenheit);
        }
    }

    /// <summary>
    /// Compares the trimmed text with each label without regard to case and returns -1 when nothing
    /// matches.
    /// </summary>
    private static int FindModeIndex(string mode)
    {
        var value = mode.Trim();
        for (var i = 0; i < ModeOptions.Count; i++)
        {
            if (string.Equals(ModeOptions[i].Label, value, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        if (value.Equals("Haux", StringComparison.OrdinalIgnoreCase))
        {
            for (var i = 0; i < ModeOptions.Count; i++)
            {
                if (ModeOptions[i].Label.Equals("HAUX", StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
        }

        return -1;
    }

    /// <summary>
    /// Unlike FindModeIndex, the fan text is not trimmed before comparing.
    /// </summary>
    private static int FindFanIndex(string fan)
    {
        for (var i = 0; i < FanOptions.Count; i++)
        {
            if (string.Equals(FanOptions[i].Label, fan, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Works out the followed zones again on each call, so a parameter change shows on the next
    /// refresh. The error code is normalised again here because it can be set elsewhere.
    /// </summary>
    private void UpdateTemperatureLabels(ZoneControlState state, bool useFahrenheit)
    {
        state.RoomTempFollowZone = GetFollowedZone(state.Zone, ZoneTempFollowSensorParamId);
        state.FloorTempFollowZone = GetFollowedZone(state.Zone, ZoneFloorLimitFollowSensorParamId);
        state.RoomTempLabel.Text = FormatTemperatureWithFollowedZone(state.RoomTempCelsius, state.RoomTempFollowZone, useFahrenheit);
        state.FloorTempLabel.Text = FormatTemperatureWithFollowedZone(state.FloorTempCelsius, state.FloorTempFollowZone, useFahrenheit);
        state.LimitSetLabel.Text = FormatTemperature(state.LimitSetCelsius, useFahrenheit);
        state.RcTempLabel.Text = FormatTemperature(state.RcTempCelsius, useFahrenheit);
        state.AcTempLabel.Text = FormatTemperature(state.AcTempCelsius, useFahrenheit);
        state.ErrorCodeLabel.Text = NormalizeErrorCode(state.ErrorCode);
        state.FloorAlertLabel.Visible = state.FloorTempAlert;
    }

    /// <summary>
    /// A followed zone adds a suffix, for example "21.5 °C (Z3)".
    /// </summary>
    private static string FormatTemperatureWithFollowedZone(decimal? celsius, int? followedZone, bool useFahrenheit)
    {
        var tempText = FormatTemperature(celsius, useFahrenheit);
        if (followedZone == null)
        {
            return tempText;
        }

        return $"{tempText} (Z{followedZone.Value})";
    }

    /// <summary>
    /// Only values from 1 to 8 that point to another zone count. A zone that follows itself, or has
    /// an out-of-range value, gets no suffix.
    /// </summary>
    private int? GetFollowedZone(int zone, int paramId)
    {
        var followed = GetZoneParamValue(zone, paramId);
        if (followed == null)
        {
            return null;
        }

        if (followed.Value < 1 || followed.Value > 8)
        {
            return null;
        }

        return followed.Value != zone ? followed.Value : null;
    }

    /// <summary>
    /// Formats to one decimal place, so 21.5 °C shown in Fahrenheit becomes "70.7 °F". Null gives
    /// the neutral text.
    /// </summary>
    private static string FormatTemperature(decimal? celsius, bool useFahrenheit)
    {
        if (celsius == null)
        {
            return NameStatusNeutralText;
        }

        if (!useFahrenheit)
        {
            return $"{celsius.Value:0.0} °C";
        }

        var fahrenheit = ToFahrenheit(celsius.Value);
        return $"{fahrenheit:0.0} °F";
    }

    private static decimal ToFahrenheit(decimal celsius)
    {
        // Example: 100 gives 100*9/5+32 = 212.
        return celsius * 9m / 5m + 32m;
    }

    private static decimal ToCelsius(decimal fahrenheit)
    {
        // Example: 212 gives (212-32)*5/9 = 100.
        return (fahrenheit - 32m) * 5m / 9m;
    }

    private static decimal ToCelsiusDelta(decimal fahrenheit)
    {
        // Converts a temperature difference with no 32-degree offset, so a 9 °F step becomes 5 °C.
        return fahrenheit * 5m / 9m;
    }

    /// <summary>
    /// Only resolves the case where the parser left one unlabelled value and neither labelled one.
    /// A room temperature source of 0 makes it AC, and any other value, or no value, makes it RC.
    /// </summary>
    private (decimal? Rc, decimal? Ac) NormalizeRcAcTemps(int zone, ZoneStatus status)
    {
        var rc = status.RcTempCelsius;
        var ac = status.AcTempCelsius;
        var unlabeled = status.UnlabeledTempCelsius;

        if (unlabeled != null && rc == null && ac == null)
        {
            var roomTempSource = GetZoneParamValue(zone, ZoneRoomTempSourceParamId);
            if (roomTempSource == 0)
            {
                ac = unlabeled;
            }
            else
            {
                rc = unlabeled;
            }
        }

        return (rc, ac);
    }

    /// <summary>
    /// Skips every token containing C, which covers temperatures and words like "Cool", and returns
    /// the first standalone run of exactly four digits. Returns PlaceholderName when none is found.
    /// </summary>
    private static string FindErrorCode(IReadOnlyList<string> tokens)
    {
        foreach (var token in tokens)
        {
            if (token.IndexOf("C", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                continue;
            }

            var match = System.Text.RegularExpressions.Regex.Match(token, @"\b\d{4}\b");
            if (match.Success)
            {
                return match.Value;
            }
        }

        return PlaceholderName;
    }

    /// <summary>
    /// Keeps only digits, takes the last four and pads on the left: "E12" becomes "0012" and
    /// "123456" becomes "3456". Empty text or text with no digits gives PlaceholderName.
    /// </summary>
    private static string NormalizeErrorCode(string errorCode)
    {
        if (string.IsNullOrWhiteSpace(errorCode))
        {
            return PlaceholderName;
        }

        var digits = new string(errorCode.Where(char.IsDigit).ToArray());
        if (digits.Length == 0)
        {
            return PlaceholderName;
        }

        if (digits.Length > 4)
        {
            digits = digits[^4..];
        }

        return digits.PadLeft(4, '0');
    }

    /// <summary>
    /// Labels that GetTempSensor recognises on extra temperature tokens.
    /// </summary>
    private enum TempSensor
    {
        Rc,
        Ac
    }
}
