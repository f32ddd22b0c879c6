/*
 * Copies device settings between a ClimateSync device and a CSV file in both directions. Export
 * expands the setting catalog into common, per-zone (1 to 8) and switch entries, reads their raw
 * values, and writes a header, optional device info rows, one name row per zone and one row per
 * entry. Import maps header names to column positions and collects name rows. It resolves every
 * other row by its key and zone to a catalog entry and a raw value, then reads the device's
 * current values and names, sends changed names, and writes changed values. It then reads the
 * values again and counts as applied only rows whose value the device now reports, or, when that
 * read-back is missing, whose write succeeded.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ClimateSyncTool;

public sealed class CsvSettingsSerializer
{
    /// <summary>
    /// Column order here must match the field order in ExportAsync and WriteMetadataRowAsync, since
    /// every row is written positionally; import instead finds columns by name through this header.
    /// </summary>
    private const string CsvHeader = "Scope,Zone,Group,Parameter,Key,Address,Width,Units,Value,RawValue,Description";
    /// <summary>
    /// Stands for a blank name on export; on import this exact text, case-sensitive, means no
    /// value, so the row or name is skipped rather than written.
    /// </summary>
    private const string PlaceholderName = "----";
    private const int NameMaxLength = 20;

    public static async Task ExportAsync(string path, IClimateSyncClient client, Action<string> log, DeviceInfo? deviceInfo = null)
    {
        if (client == null)
        {
            throw new ArgumentNullException(nameof(client));
        }

        // Entries are built fresh from the static catalog on every call; their order decides the
        // row order of the file.
        var entries = BuildCatalogEntries();
        var values = await ReadAllValuesAsync(client, entries, log);

        using var writer = new StreamWriter(path, false, Encoding.UTF8);
        await writer.WriteLineAsync(CsvHeader);
        await WriteDeviceInfoRowsAsync(writer, deviceInfo);

        // One name row a zone: switch items run through zones 1 to 8 each.
        var namedZones = new HashSet<int>();
        foreach (var entry in entries)
        {
            // HashSet.Add returns false for a zone already seen, so the name row appears only
            // before that zone's first entry; zone-group entries come before switch entries in the
            // catalog, so switch rows never add a second name row.
            if (entry.Zone.HasValue && namedZones.Add(entry.Zone.Value))
            {
                await WriteMetadataRowAsync(
                    writer,
                    "Zone",
                    entry.Zone.Value.ToString(CultureInfo.InvariantCulture),
                    "Info",
                    "Zone Name",
                    GetZoneNameForExport(deviceInfo?.ZoneNames, entry.Zone.Value));
            }

            var address = entry.Address;
            // A missing address leaves raw at 0, so the ContainsKey checks below decide between an
            // empty cell and a real value instead of trusting raw.
            values.TryGetValue(address, out var raw);
            var scopeText = entry.Zone.HasValue ? "Zone" : "Common";
            var zoneText = entry.Zone.HasValue ? entry.Zone.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;
            var groupText = entry.Group.Header;
            var parameterText = entry.Item.Name;
            var keyText = entry.Item.Key;
            var addressText = entry.Address.ToString(CultureInfo.InvariantCulture);
            var widthText = entry.Item.Width.ToString();
            var unitsText = entry.Item.Units ?? string.Empty;
            var rawText = values.ContainsKey(address) ? raw.ToString(CultureInfo.InvariantCulture) : string.Empty;
            var valueText = values.ContainsKey(address) ? FormatUiValue(entry.Item, raw) : string.Empty;
            var descriptionText = entry.Item.Description ?? string.Empty;

            var fields = new[]
            {
                EscapeCsv(scopeText),
                EscapeCsv(zoneText),
                EscapeCsv(groupText),
                EscapeCsv(parameterText),
                EscapeCsv(keyText),
                EscapeCsv(addressText),
                EscapeCsv(widthText),
                EscapeCsv(unitsText),
                EscapeCsv(valueText),
                EscapeCsv(rawText),
                EscapeCsv(descriptionText)
            };
            await writer.WriteLineAsync(string.Join(",", fields));
        }
    }

    public static async Task<ImportResult> ImportAsync(string path, IClimateSyncClient client, Action<string> log)
    {
        if (client == null)
        {
            throw new ArgumentNullException(nameof(client));
        }

        if (!File.Exists(path))
        {
            throw new FileNotFoundException("CSV file not found.", path);
        }

        // Common entries are keyed with a null zone; ToDictionary throws if the catalog ever
        // yields the same key and zone twice.
        var entriesByKey = BuildCatalogEntries().ToDictionary(entry => (entry.Item.Key, entry.Zone), entry => entry);
        var lines = File.ReadAllLines(path);
        if (lines.Length == 0)
        {
            throw new InvalidOperationException("CSV file is empty.");
        }

        // Header names are trimmed and matched case-insensitively; a header that repeats a name,
        // in any casing, makes ToDictionary throw before any row is read.
        var header = ParseCsvLine(lines[0])
            .Select((name, index) => (name: name.Trim(), index))
            .ToDictionary(pair => pair.name, pair => pair.index, StringComparer.OrdinalIgnoreCase);

        var pendingRows = new List<ImportRow>();
        var importNames = new ImportNames();
        var rowsProcessed = 0;
        var valuesApplied = 0;
        var rowsSkipped = 0;

        for (var rowIndex = 1; rowIndex < lines.Length; rowIndex++)
        {
            if (string.IsNullOrWhiteSpace(lines[rowIndex]))
            {
                continue;
            }

            // Counts every non-blank data row, including name and device info rows, so processed
            // is at least applied plus skipped.
            rowsProcessed++;
            var columns = ParseCsvLine(lines[rowIndex]);
            // Name rows are detected by their Parameter text before the Key check, because
            // metadata rows have an empty Key and would otherwise be counted as skipped.
            if (TryParseNameRow(columns, header, importNames))
            {
                continue;
            }

            if (!TryGetColumn(columns, header, "Key", out var key) || string.IsNullOrWhiteSpace(key))
            {
                rowsSkipped++;
                continue;
            }

            // A missing or non-numeric Zone cell leaves zone null, so the row is matched against
            // the common entries.
            int? zone = null;
            if (TryGetColumn(columns, header, "Zone", out var zoneText) &&
                int.TryParse(zoneText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedZone))
            {
                zone = parsedZone;
            }

            if (!entriesByKey.TryGetValue((key, zone), out var entry))
            {
                log($"CSV row {rowIndex + 1}: Unknown key '{key}' for zone '{zoneText}'. Skipping.");
                rowsSkipped++;
                continue;
            }

            int? rawValue = null;
            var hasValueColumn = TryGetColumn(columns, header, "Value", out var valueText);
            // The placeholder check runs before RawValue is read, so a "----" Value skips the row
            // even when RawValue holds a number.
            if (hasValueColumn && NormalizeComparableText(valueText).Equals(PlaceholderName, StringComparison.Ordinal))
            {
                log($"Import diff: {BuildFieldName(entry)} | CSV=(not provided) | Device=(not compared) | Decision=SKIPPED");
                rowsSkipped++;
                continue;
            }

            // RawValue wins over Value when it parses as an integer; Value is converted through
            // the item's UI rules only as the fallback.
            if (TryGetColumn(columns, header, "RawValue", out var rawText) &&
                int.TryParse(rawText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedRaw))
            {
                rawValue = parsedRaw;
            }
            else if (hasValueColumn)
            {
                rawValue = ParseUiValue(entry.Item, valueText);
            }

            if (!rawValue.HasValue)
            {
                log($"Import diff: {BuildFieldName(entry)} | CSV=(unparseable) | Device=(not compared) | Decision=SKIPPED");
                rowsSkipped++;
                continue;
            }

            pendingRows.Add(new ImportRow(rowIndex + 1, entry, rawValue.Value));
        }

        // SettingCatalogEntry is a record struct, so Distinct collapses rows for the same entry by
        // value and each address is read once.
        var entries = pendingRows.Select(r => r.Entry).Distinct().ToList();
        // Values are read before any name or value write, so later comparisons use the state the
        // device had before the import.
        var initialValues = await ReadCurrentValuesAsync(client, entries, log);
        var currentNames = await ReadCurrentNamesAsync(client, log);
        // Names are sent before any value write; failures inside are logged and do not stop the
        // value writes.
        await ApplyNamesAsync(client, log, importNames, currentNames);

        // Apply writes first. We do NOT decide divergence by comparing our local expectation
        // (e.g. inverse relations) to the device, as that can falsely flag a successful write
        // as diverged. Instead we capture the result after the batch and report only what the
        // device actually returns.
        var successfulWrites = new Dictionary<int, int>();
        foreach (var row in pendingRows)
        {
            var fieldName = BuildFieldName(row.Entry);
            var target = FormatNormalizedValue(row.Entry.Item, row.RawValue);
            // A row whose target already equals the device value is logged and counted as skipped
            // without a write; an unreadable address always gets a write.
            if (initialValues.TryGetValue(row.Entry.Address, out var current) && current == row.RawValue)
            {
                var curText = FormatNormalizedValue(row.Entry.Item, current);
                log($"Import diff: {fieldName} | CSV={target} | Device={curText} | Decision=SKIPPED");
                rowsSkipped++;
                continue;
            }

            var beforeText = initialValues.TryGetValue(row.Entry.Address, out var before)
                ? FormatNormalizedValue(row.Entry.Item, before)
                : "(unavailable)";
            log($"Import diff: {fieldName} | CSV={target} | Device={beforeText} | Decision=APPLIED");

            try
            {
                // Each write gets its own 6-second limit, so one slow address cannot use up the
                // time of the others.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                if (row.Entry.Item.Width == ParamWidth.Single)
                {
                    await client.WriteSingleAsync(row.Entry.Address, row.RawValue, cts.Token);
                }
                else
                {
                    await client.WriteDoubleAsync(row.Entry.Address, row.RawValue, cts.Token);
                }
                // Keyed by address, so when two rows target the same address the last successful
                // write is the one remembered.
                successfulWrites[row.Entry.Address] = row.RawValue;
            }
            catch (Exception ex)
            {
                // A failed write is only logged; the row is still checked against the read-back
                // below and counts as applied if the device shows the target anyway.
                log($"CSV row {row.RowNumber}: Failed to write {row.Entry.Item.Key} at address {row.Entry.Address}. {ex.Message}");
            }
        }

        var finalValues = await ReadCurrentValuesAsync(client, entries, log);
        foreach (var row in pendingRows)
        {
            // Rows skipped as unchanged before the writes were already counted as skipped, so they
            // are left out here.
            if (initialValues.TryGetValue(row.Entry.Address, out var before) && before == row.RawValue)
            {
                continue;
            }

            if (finalValues.TryGetValue(row.Entry.Address, out var afterRaw) && afterRaw == row.RawValue)
            {
                valuesApplied++;
                continue;
            }

            // Used only when the second read has no value for the address: the row counts if the
            // last successful write there carried the same value.
            if (!finalValues.ContainsKey(row.Entry.Address) &&
                successfulWrites.TryGetValue(row.Entry.Address, out var writtenRaw) && writtenRaw == row.RawValue)
            {
                valuesApplied++;
            }
        }

        return new ImportResult(rowsProcessed, valuesApplied, rowsSkipped);
    }

    /// <summary>
    /// Common items and non-zone switch items use their zone-1 address; zone items and zone switch
    /// items get one entry per zone 1 to 8, each with its own computed address.
    /// </summary>
    private static List<SettingCatalogEntry> BuildCatalogEntries()
    {
        var entries = new List<SettingCatalogEntry>();
        foreach (var group in SettingsCatalog.CommonGroups)
        {
            foreach (var item in group.Items)
            {
                entries.Add(new SettingCatalogEntry(null, group, item, item.ComputeAddress(1)));
            }
        }

        for (var zone = 1; zone <= 8; zone++)
        {
            foreach (var group in SettingsCatalog.ZoneGroups)
            {
                foreach (var item in group.Items)
                {
                    entries.Add(new SettingCatalogEntry(zone, group, item, item.ComputeAddress(zone)));
                }
            }
        }

        foreach (var group in SettingsCatalog.SwitchGroups)
        {
            foreach (var item in group.Items)
            {
                if (item.IsZoneParam)
                {
                    for (var zone = 1; zone <= 8; zone++)
                    {
                        entries.Add(new SettingCatalogEntry(zone, group, item, item.ComputeAddress(zone)));
                    }
                }
                else
                {
                    entries.Add(new SettingCatalogEntry(null, group, item, item.ComputeAddress(1)));
                }
            }
        }

        return entries;
    }

    /// <summary>
    /// Writes nothing when no device info is given, so the file then holds only the header, zone
    /// name rows and setting rows.
    /// </summary>
    private static async Task WriteDeviceInfoRowsAsync(StreamWriter writer, DeviceInfo? deviceInfo)
    {
        if (deviceInfo == null)
        {
            return;
        }

        var rows = new[]
        {
            ("MAC Address", deviceInfo.MacAddress),
            ("Firmware Version", deviceInfo.FirmwareVersion),
            ("ClimateSync ID", deviceInfo.ClimateSyncAddress.HasValue ? $"M{deviceInfo.ClimateSyncAddress.Value + 1}" : null)
        };

        foreach (var row in rows)
        {
            await WriteMetadataRowAsync(writer, "Device", string.Empty, "Info", row.Item1, row.Item2 ?? string.Empty);
            // The device name row is placed directly after the ID row; a blank name is written as
            // the placeholder.
            if (row.Item1.Equals("ClimateSync ID", StringComparison.OrdinalIgnoreCase))
            {
                await WriteMetadataRowAsync(
                    writer,
                    "Device",
                    string.Empty,
                    "Info",
                    "ClimateSync Name",
                    NormalizeNameForExport(deviceInfo.ClimateSyncName));
            }
        }
    }

    /// <summary>
    /// Fills Scope, Zone, Group, Parameter and Value and leaves the remaining six columns empty, so
    /// each metadata row has the same 11 fields as the header.
    /// </summary>
    private static async Task WriteMetadataRowAsync(StreamWriter writer, string scope, string zoneText, string group, string parameter, string value)
    {
        var fields = new[]
        {
            EscapeCsv(scope),
            EscapeCsv(zoneText),
            EscapeCsv(group),
            EscapeCsv(parameter),
            EscapeCsv(string.Empty),
            EscapeCsv(string.Empty),
            EscapeCsv(string.Empty),
            EscapeCsv(string.Empty),
            EscapeCsv(value),
            EscapeCsv(string.Empty),
            EscapeCsv(string.Empty)
        };

        await writer.WriteLineAsync(string.Join(",", fields));
    }

    /// <summary>
    /// Returns true for any ClimateSync Name or Zone Name row, even one whose zone is out of range
    /// or whose value is blank, so such rows are consumed without being counted as skipped.
    /// </summary>
    private static bool TryParseNameRow(IReadOnlyList<string> columns, IReadOnlyDictionary<string, int> columnIndex, ImportNames importNames)
    {
        if (!TryGetColumn(columns, columnIndex, "Parameter", out var parameter) || string.IsNullOrWhiteSpace(parameter))
        {
            return false;
        }

        if (!TryGetColumn(columns, columnIndex, "Value", out var value))
        {
            value = string.Empty;
        }

        if (parameter.Equals("ClimateSync Name", StringComparison.OrdinalIgnoreCase))
        {
            // A blank or placeholder value becomes null here, so ApplyNamesAsync leaves the device
            // name unchanged.
            importNames.ClimateSyncName = NormalizeNameForImport(value);
            return true;
        }

        if (!parameter.Equals("Zone Name", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (TryGetColumn(columns, columnIndex, "Zone", out var zoneText) &&
            int.TryParse(zoneText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var zone) &&
            zone >= 1 && zone <= 8)
        {
            // A later row for the same zone replaces an earlier one; zones outside 1 to 8 are
            // ignored.
            importNames.ZoneNames[zone] = NormalizeNameForImport(value);
        }

        return true;
    }

    /// <summary>
    /// Target 0 is the device name and 1 to 8 are zone names; both sides are trimmed and cut to 20
    /// characters before an ordinal, case-sensitive comparison. If the current names could not be
    /// read, they compare as empty, so every given name is sent.
    /// </summary>
    private static async Task ApplyNamesAsync(IClimateSyncClient client, Action<string> log, ImportNames importNames, DeviceNames currentNames)
    {
        if (!string.IsNullOrEmpty(importNames.ClimateSyncName))
        {
            var currentClimateSyncName = NormalizeNameForComparison(currentNames.ClimateSyncName);
            if (!string.Equals(importNames.ClimateSyncName, currentClimateSyncName, StringComparison.Ordinal))
            {
                log($"Import diff: ClimateSync Name | CSV={importNames.ClimateSyncName} | Device={currentClimateSyncName} | Decision=APPLIED");
                await SendNameCommandAsync(client, log, 0, importNames.ClimateSyncName);
            }
            else
            {
                log($"Import diff: ClimateSync Name | CSV={importNames.ClimateSyncName} | Device={currentClimateSyncName} | Decision=SKIPPED");
            }
        }

        for (var zone = 1; zone <= 8; zone++)
        {
            if (!importNames.ZoneNames.TryGetValue(zone, out var zoneName) || string.IsNullOrEmpty(zoneName))
            {
                continue;
            }

            var currentZone = currentNames.ZoneNames.TryGetValue(zone, out var current)
                ? NormalizeNameForComparison(current)
                : string.Empty;
            if (!string.Equals(zoneName, currentZone, StringComparison.Ordinal))
            {
                log($"Import diff: Zone {zone} Name | CSV={zoneName} | Device={currentZone} | Decision=APPLIED");
                await SendNameCommandAsync(client, log, zone, zoneName);
            }
            else
            {
                log($"Import diff: Zone {zone} Name | CSV={zoneName} | Device={currentZone} | Decision=SKIPPED");
            }
        }
    }

    /// <summary>
    /// Best-effort read of the device names (ClimateSync + 8 zones) via NAMEL, normalized the
    /// same way NAMEL output is parsed. Returns empty values when unreadable.
    /// </summary>
    private static async Task<DeviceNames> ReadCurrentNamesAsync(IClimateSyncClient client, Action<string> log)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            // The 6-second token bounds the whole request, while the 5-second value is passed
            // separately to the client.
            var lines = await client.RequestLinesAsync("NAMEL", 40, TimeSpan.FromSeconds(5), cts.Token);
            if (TryParseNames(lines, out var parsed))
            {
                return parsed;
            }

            // Reached when no ClimateSync name line was found; any zone lines parsed in that reply
            // are discarded too.
            log("Import: NAMEL response incomplete; name diff check will treat names as unknown.");
        }
        catch (Exception ex)
        {
            log($"Import: Failed to read names for comparison. {ex.Message}");
        }

        return new DeviceNames(null, new Dictionary<int, string>());
    }

    /// <summary>
    /// Returns true only if a ClimateSync name line was seen; zone lines alone do not count. For
    /// example, "Zone 3 name: Kitchen" stores "Kitchen" under 3, and zones outside 1 to 8 are
    /// ignored.
    /// </summary>
    private static bool TryParseNames(IReadOnlyList<string> lines, out DeviceNames names)
    {
        string? climateSyncName = null;
        var zoneNames = new Dictionary<int, string>();
        var sawName = false;
        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            var nameMatch = Regex.Match(line, @"^\s*ClimateSync\s+name\s*:\s*(.*)$", RegexOptions.IgnoreCase);
            if (nameMatch.Success)
            {
                climateSyncName = NormalizeNameForImport(nameMatch.Groups[1].Value);
                sawName = true;
                continue;
            }

            var zoneMatch = Regex.Match(line, @"^\s*Zone\s+(\d+)\s+name\s*:\s*(.*)$", RegexOptions.IgnoreCase);
            if (zoneMatch.Success &&
                int.TryParse(zoneMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var zone) &&
                zone is >= 1 and <= 8)
            {
                // A placeholder or blank zone name from the device is stored as empty text, not
                // null.
                zoneNames[zone] = NormalizeNameForImport(zoneMatch.Groups[2].Value) ?? string.Empty;
            }
        }

        names = new DeviceNames(climateSyncName, zoneNames);
        return sawName;
    }

    private static string NormalizeNameForComparison(string? value)
    {
        return NormalizeNameForImport(value) ?? string.Empty;
    }

    private static async Task SendNameCommandAsync(IClimateSyncClient client, Action<string> log, int target, string value)
    {
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            // For example, target 3 with value "Kitchen" sends "name3,Kitchen".
            var command = $"name{target},{value}";
            await client.SendCommandAsync(command, cts.Token);
            // The 100 ms pause shares the same token, so it also counts toward the 6-second limit.
            await Task.Delay(100, cts.Token);
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed so that one failed name does not stop the other
            // names or the value writes.
            log($"Failed to apply name{target}: {ex.Message}");
        }
    }

    /// <summary>
    /// Never returns empty: null, whitespace or the placeholder itself all give "----". Export does
    /// not shorten names, unlike import.
    /// </summary>
    private static string NormalizeNameForExport(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return PlaceholderName;
        }

        var cleaned = value.Trim();
        if (cleaned.Length == 0 || cleaned.Equals(PlaceholderName, StringComparison.Ordinal))
        {
            return PlaceholderName;
        }

        return cleaned;
    }

    private static string GetZoneNameForExport(IReadOnlyDictionary<int, string>? zoneNames, int zone)
    {
        if (zoneNames != null && zoneNames.TryGetValue(zone, out var value))
        {
            return NormalizeNameForExport(value);
        }

        return PlaceholderName;
    }

    /// <summary>
    /// The placeholder check comes before truncation and is exact. Names over 20 characters keep
    /// their first 20, so a 25-character name loses its last 5.
    /// </summary>
    private static string? NormalizeNameForImport(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var cleaned = value.Trim();
        if (cleaned.Length == 0 || cleaned.Equals(PlaceholderName, StringComparison.Ordinal))
        {
            return null;
        }

        if (cleaned.Length <= NameMaxLength)
        {
            return cleaned;
        }

        return cleaned[..NameMaxLength];
    }

    /// <summary>
    /// The bulk read gets 10 seconds. Whatever it returns is kept, and only addresses still missing
    /// are read one at a time with 6 seconds each. An address that fails both ways stays absent, so
    /// its export row has empty Value and RawValue.
    /// </summary>
    private static async Task<Dictionary<int, int>> ReadAllValuesAsync(
        IClimateSyncClient client,
        IReadOnlyList<SettingCatalogEntry> entries,
        Action<string> log)
    {
        var values = new Dictionary<int, int>();
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            foreach (var pair in await client.ReadAllAsync(cts.Token))
            {
                values[pair.Key] = pair.Value;
            }
        }
        catch (Exception ex)
        {
            log($"Bulk read failed for export; reading per parameter. {ex.Message}");
        }

        foreach (var entry in entries)
        {
            if (values.ContainsKey(entry.Address))
            {
                continue;
            }

            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                int raw = entry.Item.Width == ParamWidth.Single ? await client.ReadSingleAsync(entry.Address, cts.Token)
                                                : await client.ReadDoubleAsync(entry.Address, cts.Token);
                values[entry.Address] = raw;
            }
            catch (Exception ex)
            {
                log($"Export: Failed to read address {entry.Address}. {ex.Message}");
            }
        }

        return values;
    }

    /// <summary>
    /// Same strategy as ReadAllValuesAsync but with import log text; the result may also hold
    /// bulk-read addresses that no row uses.
    /// </summary>
    private static async Task<Dictionary<int, int>> ReadCurrentValuesAsync(
        IClimateSyncClient client,
        IReadOnlyList<SettingCatalogEntry> entries,
        Action<string> log)
    {
        var values = new Dictionary<int, int>();
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            foreach (var pair in await client.ReadAllAsync(cts.Token))
            {
                values[pair.Key] = pair.Value;
            }
        }
        catch (Exception ex)
        {
            log($"Bulk read failed for import comparison; reading per parameter. {ex.Message}");
        }

        foreach (var entry in entries)
        {
            if (values.ContainsKey(entry.Address))
            {
                continue;
            }

            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                int raw = entry.Item.Width == ParamWidth.Single ? await client.ReadSingleAsync(entry.Address, cts.Token)
                                                : await client.ReadDoubleAsync(entry.Address, cts.Token);
                values[entry.Address] = raw;
            }
            catch (Exception ex)
            {
                log($"Import: Failed to read address {entry.Address} for comparison. {ex.Message}");
            }
        }

        return values;
    }

    /// <summary>
    /// An enum value with no matching option falls through to the numeric path. DecimalNumber items
    /// always show one decimal, so 21 becomes "21.0"; other items use the default invariant format.
    /// </summary>
    private static string FormatUiValue(SettingItem item, int raw)
    {
        if (item.Ui == UiKind.EnumDropdown && item.Options != null)
        {
            var option = item.Options.FirstOrDefault(opt => opt.Value == raw);
            if (option != null)
            {
                return option.Label;
            }
        }

        var value = item.RawToUi != null ? item.RawToUi(raw) : raw;
        return item.Ui == UiKind.DecimalNumber ? value.ToString("0.0", CultureInfo.InvariantCulture) : value.ToString(CultureInfo.InvariantCulture);
    }

    private static int? ParseUiValue(SettingItem item, string value)
    {
        // Collapsing whitespace first lets "Auto  Mode" match an option labelled "Auto Mode".
        var normalizedText = NormalizeComparableText(value);
        if (normalizedText.Length == 0 || normalizedText.Equals(PlaceholderName, StringComparison.Ordinal))
        {
            return null;
        }

        if (item.Ui == UiKind.EnumDropdown && item.Options != null)
        {
            var option = item.Options.FirstOrDefault(opt => string.Equals(NormalizeComparableText(opt.Label), normalizedText, StringComparison.OrdinalIgnoreCase));
            if (option != null)
            {
                return option.Value;
            }

            // Words such as "on" or "no" map to the option with value 1 or 0, but only if the item
            // has such an option.
            if (TryParseBooleanText(normalizedText, out var boolValue))
            {
                var booleanOption = item.Options.FirstOrDefault(opt => opt.Value == (boolValue ? 1 : 0));
                if (booleanOption != null)
                {
                    return booleanOption.Value;
                }
            }
        }

        // Enum text that matched neither a label nor a boolean is still tried as a number, so "2"
        // yields raw 2, through UiToRaw when the item has one.
        if (!TryParseNormalizedDecimal(normalizedText, out var parsed))
        {
            return null;
        }

        if (item.UiToRaw != null)
        {
            return item.UiToRaw(parsed);
        }

        // Without a converter the number is rounded half away from zero, so "2.5" gives 3 and
        // "-2.5" gives -3.
        return (int)Math.Round(parsed, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Builds log text only. An enum value with no option prints "(unknown) [raw=7]"; a plain
    /// number 3 with no converter prints "3 [raw=3]", with up to four decimals kept.
    /// </summary>
    private static string FormatNormalizedValue(SettingItem item, int raw)
    {
        if (item.Ui == UiKind.EnumDropdown && item.Options != null)
        {
            var option = item.Options.FirstOrDefault(opt => opt.Value == raw);
            var label = option != null ? NormalizeComparableText(option.Label) : "(unknown)";
            return $"{label} [raw={raw}]";
        }

        var value = item.RawToUi != null ? item.RawToUi(raw) : raw;
        var text = value.ToString("0.####", CultureInfo.InvariantCulture);
        return $"{text} [raw={raw}]";
    }

    private static string BuildFieldName(SettingCatalogEntry entry)
    {
        return entry.Zone.HasValue
            ? $"Zone {entry.Zone.Value} {entry.Item.Name} ({entry.Item.Key})"
            : $"Common {entry.Item.Name} ({entry.Item.Key})";
    }

    /// <summary>
    /// Tries a whole invariant parse first; on failure it takes the first number found in the text,
    /// with a comma read as a decimal point, so "21.5 °C" gives 21.5.
    /// </summary>
    private static bool TryParseNormalizedDecimal(string text, out decimal value)
    {
        if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
        {
            return true;
        }

        var match = Regex.Match(text, @"[-+]?\d+(?:[\.,]\d+)?", RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            return false;
        }

        return decimal.TryParse(match.Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryParseBooleanText(string value, out bool result)
    {
        // Matching is case-insensitive after trimming; any word not listed reports failure, so the
        // caller tries a numeric parse next.
        switch (value.Trim().ToLowerInvariant())
        {
            case "true":
            case "on":
            case "yes":
            case "enabled":
            case "1":
                result = true;
                return true;
            case "false":
            case "off":
            case "no":
            case "disabled":
            case "0":
                result = false;
                return true;
            default:
                result = false;
                return false;
        }
    }

    /// <summary>
    /// Null or whitespace becomes empty text; otherwise the text is trimmed and each whitespace run
    /// becomes one space.
    /// </summary>
    private static string NormalizeComparableText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        return Regex.Replace(value.Trim(), @"\s+", " ");
    }

    private static string EscapeCsv(string value)
    {
        // Only fields with a comma, quote or line break are quoted, with inner quotes doubled, so
        // a"b is written as "a""b".
        if (value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
        {
            var escaped = value.Replace("\"", "\"\"");
            return $"\"{escaped}\"";
        }

        return value;
    }

    /// <summary>
    /// Quotes switch quoted mode on and off anywhere in a field, and a doubled quote inside quotes
    /// adds one literal quote. The line always yields at least one field, and a trailing comma
    /// yields a final empty field. Fields are not trimmed.
    /// </summary>
    private static List<string> ParseCsvLine(string line)
    {
        var values = new List<string>();
        var sb = new StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (inQuotes)
            {
                if (c == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    sb.Append(c);
                }
            }
            else
            {
                if (c == ',')
                {
                    values.Add(sb.ToString());
                    sb.Clear();
                }
                else if (c == '"')
                {
                    inQuotes = true;
                }
                else
                {
                    sb.Append(c);
                }
            }
        }

        values.Add(sb.ToString());
        return values;
    }

    /// <summary>
    /// Returns false with empty text when the header lacks the column or the row is shorter than
    /// that column's position, so short rows read as missing fields rather than throwing.
    /// </summary>
    private static bool TryGetColumn(IReadOnlyList<string> columns, IReadOnlyDictionary<string, int> index, string name, out string value)
    {
        value = string.Empty;
        if (!index.TryGetValue(name, out var i))
        {
            return false;
        }

        if (i < 0 || i >= columns.Count)
        {
            return false;
        }

        value = columns[i];
        return true;
    }

    /// <summary>
    /// Zone is null for common entries; Address is the zone-specific address computed when the
    /// catalog is built.
    /// </summary>
    private readonly record struct SettingCatalogEntry(int? Zone, SettingGroup Group, SettingItem Item, int Address);
    private readonly record struct ImportRow(int RowNumber, SettingCatalogEntry Entry, int RawValue);
    private readonly record struct DeviceNames(string? ClimateSyncName, IReadOnlyDictionary<int, string> ZoneNames);

    /// <summary>
    /// Collects name rows during the row loop; a null or empty name means the file gave no usable
    /// name, and ApplyNamesAsync then sends nothing for it.
    /// </summary>
    private sealed class ImportNames
    {
        public string? ClimateSyncName { get; set; }
        public Dictionary<int, string> ZoneNames { get; } = new();
    }

    /// <summary>
    /// Export input only. ClimateSyncAddress is written one higher with an "M" prefix, and
    /// ZoneNames is looked up by zone number 1 to 8.
    /// </summary>
    public sealed record DeviceInfo(
        string? MacAddress,
        string? FirmwareVersion,
        int? ClimateSyncAddress,
        string? ClimateSyncName,
        IReadOnlyDictionary<int, string> ZoneNames);
}
