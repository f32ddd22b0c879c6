/*
 * Locks and unlocks editors whose meaning depends on another parameter, working from a map of
 * parameter address to raw value. The dependencies covered are each zone's floor-limit switch and
 * enable flag, each zone's room temperature source, each Modbus line's type, the heat command
 * switch and the network mode. Bindings are found by scanning every list in _bindingsByTab,
 * matched by zone and key or by address. Most per-row helpers raise the row's SuppressEvents
 * counter while they rewrite the editor and lower it in a finally block. RefreshAddressAsync
 * rereads one address from the connected client and pushes the result into every row bound to it.
 */
namespace ClimateSyncTool;

public sealed partial class UiGenerator
{
    private void ApplyFloorLimitLocks(IReadOnlyDictionary<int, int> values)
    {
        // Zones run 1 to 8 inclusive, and a zone's parameter address is zone * 100 plus the
        // parameter id; for example, zone 3 gives 300 plus the id. A zone whose floor-limit DIP
        // value is absent from the map is skipped, and its editors keep their current state.
        for (var zone = 1; zone <= 8; zone++)
        {
            var floorLimitDipAddress = zone * 100 + ZoneFloorLimitDipParamId;
            if (!values.TryGetValue(floorLimitDipAddress, out var floorLimitDipRaw))
            {
                continue;
            }

            var floorLimitActive = floorLimitDipRaw != 0;
            // The zone's bindings are collected once so that the four key lookups below reuse one
            // list instead of rescanning every tab.
            var floorLimitBindings = _bindingsByTab.Values
                .SelectMany(list => list)
                .Where(rb => rb.Zone == zone)
                .ToList();

            // Each lookup also checks the editor type, so a key bound to a different kind of
            // editor yields null, and the matching helper then does nothing.
            var enableBinding = floorLimitBindings.FirstOrDefault(rb => string.Equals(rb.Item.Key, ZoneFloorLimitEnableKey, StringComparison.OrdinalIgnoreCase) && rb.Editor is ComboBox);
            var limitBinding = floorLimitBindings.FirstOrDefault(rb => string.Equals(rb.Item.Key, ZoneFloorLimitLimitKey, StringComparison.OrdinalIgnoreCase) && rb.Editor is NumericUpDown);
            var dropBinding = floorLimitBindings.FirstOrDefault(rb => string.Equals(rb.Item.Key, ZoneFloorLimitDropKey, StringComparison.OrdinalIgnoreCase) && rb.Editor is NumericUpDown);
            var followSensorBinding = floorLimitBindings.FirstOrDefault(rb => string.Equals(rb.Item.Key, ZoneFloorLimitFollowSensorKey, StringComparison.OrdinalIgnoreCase) && rb.Editor is ComboBox);

            var enableAddress = zone * 100 + ZoneLimitEnabledParamId;
            var limitAddress = zone * 100 + ZoneLimitValueParamId;
            var dropAddress = zone * 100 + ZoneLimitDropParamId;
            var followSensorAddress = zone * 100 + ZoneFloorLimitFollowSensorParamId;

            // An address missing from the map becomes null, and the helpers then leave the
            // editor's current value in place instead of writing one.
            int? enableRaw = values.TryGetValue(enableAddress, out var enableValue) ? enableValue : null;
            int? limitRaw = values.TryGetValue(limitAddress, out var limitValue) ? limitValue : null;
            int? dropRaw = values.TryGetValue(dropAddress, out var dropValue) ? dropValue : null;
            int? followSensorRaw = values.TryGetValue(followSensorAddress, out var followSensorValue) ? followSensorValue : null;

            if (enableBinding?.Editor is ComboBox enableCb)
            {
                // The enable combo is rebuilt before the lock is computed; when the DIP is off,
                // this call also sets LastUiValue to 0, which the fallback below then reads.
                ApplyFloorLimitEnableLockState(enableBinding, enableCb, floorLimitActive, zone, enableRaw);
            }

            // The enable flag comes from the map if present, otherwise from the binding's
            // LastUiValue, otherwise 0. For example, with the DIP on, no enable value in the map
            // and LastUiValue 1, enabled is 1.
            var enabled = enableRaw ?? (enableBinding is not null ? (int)enableBinding.LastUiValue : 0);
            // Limit, drop and follow-sensor are unlocked only when both the DIP value and the
            // enable flag are non-zero.
            var locked = !floorLimitActive || enabled == 0;

            ApplyFloorLimitNumericLockState(limitBinding, locked, limitRaw);
            ApplyFloorLimitNumericLockState(dropBinding, locked, dropRaw);
            ApplyFloorLimitFollowSensorLockState(followSensorBinding, locked, followSensorRaw);
        }
    }

    private void ApplyZoneTempFollowSensorLocks(IReadOnlyDictionary<int, int> values)
    {
        for (var zone = 1; zone <= 8; zone++)
        {
            var followSensorBinding = _bindingsByTab.Values
                .SelectMany(list => list)
                .FirstOrDefault(rb => rb.Zone == zone && string.Equals(rb.Item.Key, ZoneTempFollowSensorKey, StringComparison.OrdinalIgnoreCase) && rb.Editor is ComboBox);

            if (followSensorBinding?.Editor is not ComboBox cb)
            {
                continue;
            }

            var roomTempSourceAddress = zone * 100 + ZoneRoomTempSourceParamId;
            var followSensorAddress = zone * 100 + ZoneTempFollowSensorParamId;
            int? roomTempSourceRaw = values.TryGetValue(roomTempSourceAddress, out var roomTempSourceValue) ? roomTempSourceValue : null;
            int? followSensorRaw = values.TryGetValue(followSensorAddress, out var followSensorValue) ? followSensorValue : null;

            // Only source values 0 and 1 enable the combo; a missing source is null, fails the
            // pattern, and so disables it.
            var zoneFollowsSensor = roomTempSourceRaw is 0 or 1;
            // The raw value is applied with the counter raised, and the counter is lowered in
            // finally even if SetFromRaw throws.
            Interlocked.Increment(ref followSensorBinding.SuppressEvents);
            try
            {
                if (followSensorRaw.HasValue)
                {
                    followSensorBinding.SetFromRaw(followSensorRaw.Value);
                }

                // A read-only item is never enabled, whatever the source says.
                cb.Enabled = zoneFollowsSensor && !followSensorBinding.Item.IsReadOnly;
            }
            finally
            {
                Interlocked.Decrement(ref followSensorBinding.SuppressEvents);
            }
        }
    }

    private void ApplyFloorLimitEnableLockState(RowBinding rb, ComboBox cb, bool floorLimitActive, int zone, int? enableRaw)
    {
        Interlocked.Increment(ref rb.SuppressEvents);
        try
        {
            // With the DIP off, the real options are replaced by a single placeholder with value 0
            // whose label includes the zone number, and the combo is disabled.
            if (!floorLimitActive)
            {
                cb.DisplayMember = "Label";
                cb.ValueMember = "Value";
                cb.DataSource = new List<EnumOption> { new(0, $"N/A (SWZ{zone}-2 is off)") };
                cb.SelectedIndex = 0;
                cb.Enabled = false;
                rb.LastUiValue = 0;
                return;
            }

            // ToList copies BaseOptions, so later rebinding never alters the stored list; when
            // BaseOptions is null, the combo gets an empty list.
            var options = rb.BaseOptions?.ToList() ?? new List<EnumOption>();
            cb.DisplayMember = "Label";
            cb.ValueMember = "Value";
            cb.DataSource = options;
            // Without a raw value, the selection is whatever the combo picks after rebinding, and
            // LastUiValue is left unchanged.
            if (enableRaw.HasValue)
            {
                cb.SelectedValue = enableRaw.Value;
                rb.LastUiValue = enableRaw.Value;
            }

            cb.Enabled = !rb.Item.IsReadOnly;
        }
        finally
        {
            // Widths are recomputed in finally, so they also run after the early return for the
            // placeholder.
            UpdateComboBoxWidths(cb);
            Interlocked.Decrement(ref rb.SuppressEvents);
        }
    }

    private void ApplyFloorLimitNumericLockState(RowBinding? rb, bool locked, int? rawValue)
    {
        if (rb?.Editor is not NumericUpDown nud)
        {
            return;
        }

        Interlocked.Increment(ref rb.SuppressEvents);
        try
        {
            // A locked numeric editor is disabled and its text blanked, and the raw value is not
            // applied.
            if (locked)
            {
                nud.Enabled = false;
                nud.Text = string.Empty;
                return;
            }

            if (rawValue.HasValue)
            {
                rb.SetFromRaw(rawValue.Value);
            }

            nud.Enabled = !rb.Item.IsReadOnly;
        }
        finally
        {
            Interlocked.Decrement(ref rb.SuppressEvents);
        }
    }

    private void ApplyFloorLimitFollowSensorLockState(RowBinding? rb, bool locked, int? rawValue)
    {
        if (rb?.Editor is not ComboBox cb)
        {
            return;
        }

        Interlocked.Increment(ref rb.SuppressEvents);
        try
        {
            // Unlike the numeric editors, the follow-sensor combo takes the raw value even when
            // locked and keeps its options; only Enabled reflects the lock.
            if (rawValue.HasValue)
            {
                rb.SetFromRaw(rawValue.Value);
            }

            cb.Enabled = !locked && !rb.Item.IsReadOnly;
        }
        finally
        {
            UpdateComboBoxWidths(cb);
            Interlocked.Decrement(ref rb.SuppressEvents);
        }
    }

    private void ApplyModbusLineLocks(IReadOnlyDictionary<int, int> values)
    {
        // Line n uses ModbusLineTypeParamStart + n for its type and ModbusLineTableParamStart + n
        // for its table, for n from 0 to ModbusLineCount - 1.
        for (var line = 0; line < ModbusLineCount; line++)
        {
            var lineTypeAddress = ModbusLineTypeParamStart + line;
            var tableAddress = ModbusLineTableParamStart + line;

            // A line whose type is absent from the map is skipped, leaving its table editor
            // unchanged.
            if (!values.TryGetValue(lineTypeAddress, out var selectedLineType))
            {
                continue;
            }

            var binding = _bindingsByTab.Values
                .SelectMany(list => list)
                .FirstOrDefault(rb => rb.Address == tableAddress && rb.Editor is ComboBox);

            if (binding?.Editor is not ComboBox cb)
            {
                continue;
            }

            // Only a type equal to ModbusLineMasterValue unlocks the table; every other value
            // locks it.
            var isMaster = selectedLineType == ModbusLineMasterValue;
            int? tableRaw = values.TryGetValue(tableAddress, out var tableValue) ? tableValue : null;
            ApplyModbusLineLockState(binding, cb, isMaster, tableRaw);
        }
    }

    private void ApplyModbusLineLockFromSelection(RowBinding typeBinding, int lineTypeValue)
    {
        var line = typeBinding.Address - ModbusLineTypeParamStart;
        if (line < 0 || line >= ModbusLineCount)
        {
            return;
        }

        var tableAddress = ModbusLineTableParamStart + line;
        var tableBinding = _bindingsByTab.Values
            .SelectMany(list => list)
            .FirstOrDefault(rb => rb.Address == tableAddress && rb.Editor is ComboBox);

        if (tableBinding?.Editor is not ComboBox cb)
        {
            return;
        }

        // The new type is written into the cache only when the cache is a mutable Dictionary, so
        // later passes that read the cache see the user's selection.
        if (_cachedAllParams is Dictionary<int, int> cached)
        {
            cached[typeBinding.Address] = lineTypeValue;
        }

        var isMaster = lineTypeValue == ModbusLineMasterValue;
        int? tableRaw = null;
        // With no cache or no cached table value, tableRaw stays null and the rebuilt combo keeps
        // whatever selection it gets after rebinding.
        if (_cachedAllParams is not null && _cachedAllParams.TryGetValue(tableAddress, out var raw))
        {
            tableRaw = raw;
        }

        ApplyModbusLineLockState(tableBinding, cb, isMaster, tableRaw);
    }

    private void ApplyModbusLineLockState(RowBinding rb, ComboBox cb, bool isMaster, int? tableRaw)
    {
        Interlocked.Increment(ref rb.SuppressEvents);
        try
        {
            if (!isMaster)
            {
                // DataSource is cleared before Items.Clear because WinForms does not allow
                // changing Items on a data-bound ComboBox; LastUiValue is not changed here.
                cb.DataSource = null;
                cb.Items.Clear();
                cb.Text = string.Empty;
                cb.Enabled = false;
                return;
            }

            var options = rb.BaseOptions?.ToList() ?? new List<EnumOption>();
            cb.DisplayMember = "Label";
            cb.ValueMember = "Value";
            cb.DataSource = options;
            if (tableRaw.HasValue)
            {
                cb.SelectedValue = tableRaw.Value;
                rb.LastUiValue = tableRaw.Value;
            }

            cb.Enabled = !rb.Item.IsReadOnly;
        }
        finally
        {
            UpdateComboBoxWidths(cb);
            Interlocked.Decrement(ref rb.SuppressEvents);
        }
    }

    private void ApplyHeatCommandTargetLock(IReadOnlyDictionary<int, int> values)
    {
        // When the heat command DIP value is absent, the target editor is left as it is.
        if (!values.TryGetValue(CommonHeatCommandDipParamId, out var heatCommandDipValue))
        {
            return;
        }

        var heatCommandTargetBinding = _bindingsByTab.Values
            .SelectMany(list => list)
            .FirstOrDefault(rb => string.Equals(rb.Item.Key, HeatCommandTargetKey, StringComparison.OrdinalIgnoreCase) && rb.Editor is ComboBox);

        if (heatCommandTargetBinding?.Editor is not ComboBox cb)
        {
            return;
        }

        // A DIP value of 0 locks the target to AcHeatOption; any non-zero value restores the full
        // option list.
        var locked = heatCommandDipValue == 0;
        int? targetRaw = values.TryGetValue(CommonHeatCommandTargetParamId, out var targetValue) ? targetValue : null;
        ApplyHeatCommandTargetLockState(heatCommandTargetBinding, cb, locked, targetRaw);
    }

    private void ApplyNetworkSettingsLock(IReadOnlyDictionary<int, int> values)
    {
        if (!values.TryGetValue(CommonNetworkModeParamId, out var networkModeValue))
        {
            return;
        }

        // Mode 0 disables the IP, subnet and gateway editors; any other value enables them unless
        // the item is read-only. Only Enabled changes here, so no values are rewritten and no
        // counter is raised.
        var locked = networkModeValue == 0;
        foreach (var rb in _bindingsByTab.Values.SelectMany(list => list))
        {
            if (string.Equals(rb.Item.Key, NetworkIpKey, StringComparison.OrdinalIgnoreCase)
                || string.Equals(rb.Item.Key, NetworkSubnetKey, StringComparison.OrdinalIgnoreCase)
                || string.Equals(rb.Item.Key, NetworkGatewayKey, StringComparison.OrdinalIgnoreCase))
            {
                rb.Editor.Enabled = !locked && !rb.Item.IsReadOnly;
            }
        }
    }

    private void ApplyHeatCommandTargetLockState(RowBinding rb, ComboBox cb, bool locked, int? targetRaw)
    {
        Interlocked.Increment(ref rb.SuppressEvents);
        try
        {
            // When locked, the combo offers only AcHeatOption, selects it and records it as
            // LastUiValue, so the row reflects the forced value.
            if (locked)
            {
                cb.DisplayMember = "Label";
                cb.ValueMember = "Value";
                cb.DataSource = new List<EnumOption> { AcHeatOption };
                cb.SelectedValue = AcHeatOption.Value;
                cb.Enabled = false;
                rb.LastUiValue = AcHeatOption.Value;
                return;
            }

            var options = rb.BaseOptions?.ToList() ?? new List<EnumOption>();
            cb.DisplayMember = "Label";
            cb.ValueMember = "Value";
            cb.DataSource = options;
            if (targetRaw.HasValue)
            {
                cb.SelectedValue = targetRaw.Value;
                rb.LastUiValue = targetRaw.Value;
            }

            cb.Enabled = !rb.Item.IsReadOnly;
        }
        finally
        {
            UpdateComboBoxWidths(cb);
            Interlocked.Decrement(ref rb.SuppressEvents);
        }
    }

    private void ApplyHeatingTypeLockState(RowBinding rb, ComboBox cb, bool locked, int? appTypeRaw)
    {
        Interlocked.Increment(ref rb.SuppressEvents);
        try
        {
            // This follows the same pattern as the heat command target, forcing WetUfhOption when
            // locked, and also records the lock in IsHeatingTypeLocked.
            if (locked)
            {
                cb.DisplayMember = "Label";
                cb.ValueMember = "Value";
                cb.DataSource = new List<EnumOption> { WetUfhOption };
                cb.SelectedValue = WetUfhOption.Value;
                cb.Enabled = false;
                rb.LastUiValue = WetUfhOption.Value;
                rb.IsHeatingTypeLocked = true;
            }
            else
            {
                var options = rb.BaseOptions?.ToList() ?? new List<EnumOption>();
                cb.DisplayMember = "Label";
                cb.ValueMember = "Value";
                cb.DataSource = options;
                if (appTypeRaw.HasValue)
                {
                    cb.SelectedValue = appTypeRaw.Value;
                    rb.LastUiValue = appTypeRaw.Value;
                }

                cb.Enabled = !rb.Item.IsReadOnly;
                rb.IsHeatingTypeLocked = false;
            }

            // Here the widths are updated inside try rather than in finally, so they are skipped
            // if an earlier step throws.
            UpdateComboBoxWidths(cb);
        }
        finally
        {
            Interlocked.Decrement(ref rb.SuppressEvents);
        }
    }

    public async Task RefreshAddressAsync(int address)
    {
        var client = _clientGetter();
        // Nothing happens without a connected client, and no row status changes in that case.
        if (client == null || !client.IsConnected)
        {
            return;
        }

        var matches = _bindingsByTab.Values.SelectMany(list => list)
            .Where(rb => rb.Address == address)
            .ToList();
        if (matches.Count == 0)
        {
            return;
        }

        foreach (var rb in matches)
        {
            // Every row bound to the address shows the pending status while the read is in flight.
            rb.SetStatus(NameStatusPendingText);
        }

        try
        {
            // The read starts after a 300 ms pause and is cancelled by the token if it takes
            // longer than 6 seconds.
            await Task.Delay(300);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            // The first match's width decides between a single and a double read, and every match
            // receives that same raw value.
            var raw = matches[0].Width == ParamWidth.Single
                ? await client.ReadSingleAsync(address, cts.Token)
                : await client.ReadDoubleAsync(address, cts.Token);
            foreach (var rb in matches)
            {
                rb.SetFromRaw(raw);
                rb.SetStatus("OK");
            }
        }
        catch
        {
            foreach (var rb in matches)
            {
                rb.SetStatus("ERR");
            }
        }
    }
}
