/*
 * Records and simulates climate-controller traffic. DataLogger appends each LogRecord as one
 * compact JSON line to a file chosen by device and by the UTC day of the record's timestamp.
 * DemoClimateSyncClient answers every read, write and text command from a shared
 * DemoClimateSyncData after a random delay. Each access to that data's Parameters and zone changes
 * is serialized on one lock. ImportResult is a plain tally of an import pass.
 */
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace ClimateSyncTool;
/// <summary>
/// Summary of values written to the device from an imported CSV file.
/// </summary>
/// <param name="RowsProcessed">Total number of rows read from the file.</param>
/// <param name="ValuesApplied">Number of values written to the device.</param>
/// <param name="RowsSkipped">Number of rows that were ignored.</param>
public readonly record struct ImportResult(int RowsProcessed, int ValuesApplied, int RowsSkipped);
/// <summary>
/// Handles appending climate data records to JSONL log files.
/// </summary>
public sealed class DataLogger
{
    /// <summary>
    /// The arguments are stored without checks, so an empty folder or device ID only fails later,
    /// when Append is called.
    /// </summary>
    public DataLogger(string rootFolder, string deviceId)
    {
        RootFolder = rootFolder;
        DeviceId = deviceId;
    }
    public string RootFolder { get; }
    public string DeviceId { get; }
    /// <summary>
    /// Checks both settings on every call, then picks the file from the record's timestamp
    /// converted to UTC. For example, a record stamped 23:30 at offset -02:00 is 01:30 UTC on the
    /// next day, so it goes into the next day's file.
    /// </summary>
    public void Append(LogRecord record)
    {
        if (string.IsNullOrWhiteSpace(RootFolder))
        {
            throw new InvalidOperationException("Root folder is not set.");
        }
        if (string.IsNullOrWhiteSpace(DeviceId))
        {
            throw new InvalidOperationException("Device ID is not set.");
        }
        var timestampUtc = record.Ts.UtcDateTime;
        var logFile = GetLogFilePath(timestampUtc);
        // The directory must exist before File.AppendAllText, which creates the file but not its
        // folders. This call does nothing if the directory is already there.
        Directory.CreateDirectory(Path.GetDirectoryName(logFile)!);
        // Indentation stays off so each serialized record fits on a single line, which the
        // one-record-per-line .jsonl layout depends on.
        var serializerOptions = new JsonSerializerOptions
        {
            WriteIndented = false
        };
        var json = JsonSerializer.Serialize(record, serializerOptions);
        // Each call opens the file, appends one line and closes it again, so a record is added on
        // each call.
        File.AppendAllText(logFile, json + Environment.NewLine, Encoding.UTF8);
    }
    /// <summary>
    /// Builds RootFolder/ClimateSyncLogs/DeviceId/yyyy-MM-dd.jsonl, which gives one file per device
    /// per UTC day.
    /// </summary>
    private string GetLogFilePath(DateTime dateUtc)
    {
        var folder = Path.Combine(RootFolder, "ClimateSyncLogs", DeviceId);
        var fileName = $"{dateUtc:yyyy-MM-dd}.jsonl";
        return Path.Combine(folder, fileName);
    }
}
/// <summary>
/// In-memory climate sync client used when no real controller is connected.
/// </summary>
public sealed class DemoClimateSyncClient : IClimateSyncClient
{
    public bool IsConnected => true;
    public DemoClimateSyncData Data => _data;
    private readonly DemoClimateSyncData _data;
    private readonly Random _random = new();
    /// <summary>
    /// A single lock guards both the Parameters dictionary and the zone list that the reads, writes
    /// and commands touch.
    /// </summary>
    private readonly object _sync = new();
    public DemoClimateSyncClient(DemoClimateSyncData data)
    {
        _data = data;
    }
    /// <summary>
    /// Returns 0 for an address that has never been written. ReadDoubleAsync behaves in the same
    /// way.
    /// </summary>
    public async Task<int> ReadSingleAsync(int address, CancellationToken ct = default)
    {
        await SimulateLatencyAsync(ct);
        lock (_sync)
        {
            return _data.Parameters.TryGetValue(address, out var value) ? value : 0;
        }
    }
    public async Task<int> ReadDoubleAsync(int address, CancellationToken ct = default)
    {
        await SimulateLatencyAsync(ct);
        lock (_sync)
        {
            return _data.Parameters.TryGetValue(address, out var value) ? value : 0;
        }
    }
    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while other calls keep
    /// writing.
    /// </summary>
    public async Task<IReadOnlyDictionary<int, int>> ReadAllAsync(CancellationToken ct = default)
    {
        await SimulateLatencyAsync(ct);
        lock (_sync)
        {
            return new Dictionary<int, int>(_data.Parameters);
        }
    }
    public async Task WriteSingleAsync(int address, int value, CancellationToken ct = default)
    {
        await SimulateLatencyAsync(ct);
        lock (_sync)
        {
            _data.Parameters[address] = value;
        }
    }
    public async Task WriteDoubleAsync(int address, int value, CancellationToken ct = default)
    {
        await SimulateLatencyAsync(ct);
        lock (_sync)
        {
            _data.Parameters[address] = value;
        }
    }
    /// <summary>
    /// Blank commands, unparsable commands and commands for a zone ID not in Zones all return
    /// without any change or error.
    /// </summary>
    public async Task SendCommandAsync(string command, CancellationToken ct = default)
    {
        await SimulateLatencyAsync(ct);
        if (string.IsNullOrWhiteSpace(command))
        {
            return;
        }
        var trimmed = command.Trim();
        if (TryParseZoneCommand(trimmed, out var zoneId, out var action, out var value))
        {
            lock (_sync)
            {
                var zone = _data.Zones.FirstOrDefault(z => z.Id == zoneId);
                if (zone is null)
                {
                    return;
                }
                switch (action)
                {
                    // ON and OFF change only the status text, to "Heating" or "Idle". MODE and FAN
                    // map the numeric value back to a name.
                    case "ON":
                        zone.Status = "Heating";
                        break;
                    case "OFF":
                        zone.Status = "Idle";
                        break;
                    case "MODE":
                        zone.HvacMode = MapMode(value);
                        break;
                    case "FAN":
                        zone.FanMode = MapFan(value);
                        break;
                    case "SETPOINT":
                        _data.UpdateZoneSetpoint(zoneId, value);
                        break;
                }
            }
        }
    }
    /// <summary>
    /// Reads a parameter through a text command such as "RS12" or "RD 12". The whitespace is
    /// accepted because NumberStyles.Integer allows leading blanks. Any other command, or a missing
    /// address, yields 0.
    /// </summary>
    public async Task<int> RequestValueAsync(string command, CancellationToken ct = default)
    {
        await SimulateLatencyAsync(ct);
        if (string.IsNullOrWhiteSpace(command))
        {
            return 0;
        }
        var trimmed = command.Trim();
        if (trimmed.StartsWith("RS", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("RD", StringComparison.OrdinalIgnoreCase))
        {
            var remainder = trimmed[2..];
            if (int.TryParse(remainder, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var address))
            {
                lock (_sync)
                {
                    return _data.Parameters.TryGetValue(address, out var value) ? value : 0;
                }
            }
        }
        return 0;
    }
    /// <summary>
    /// Only "ls" is answered. The zone status lines are padded with empty strings or cut so the
    /// result has exactly maxLines entries; with 2 lines and maxLines 4, two empty strings are
    /// added.
    /// </summary>
    public async Task<IReadOnlyList<string>> RequestLinesAsync(string command, int maxLines, TimeSpan timeout, CancellationToken ct = default)
    {
        await SimulateLatencyAsync(ct);
        if (command.Trim().Equals("ls", StringComparison.OrdinalIgnoreCase))
        {
            var lines = _data.BuildZoneStatusLines().ToList();
            while (lines.Count < maxLines)
            {
                lines.Add(string.Empty);
            }
            return lines.Take(maxLines).ToList();
        }
        return Array.Empty<string>();
    }
    /// <summary>
    /// Waits 250 to 800 ms, since the upper bound of Next is exclusive. If the token is cancelled,
    /// the delay throws before any data is touched.
    /// </summary>
    private Task SimulateLatencyAsync(CancellationToken ct) => Task.Delay(_random.Next(250, 801), ct);
    /// <summary>
    /// "ON" is tested first. "OFF5" does not start with "ON", so the two prefixes cannot collide.
    /// "ON3" targets zone 3. "FS" and "ST" map to the FAN and SETPOINT actions.
    /// </summary>
    private static bool TryParseZoneCommand(string command, out int zoneId, out string action, out int value)
    {
        zoneId = 0;
        action = string.Empty;
        value = 0;
        if (command.StartsWith("ON", StringComparison.OrdinalIgnoreCase) ||
            command.StartsWith("OFF", StringComparison.OrdinalIgnoreCase))
        {
            action = command.StartsWith("ON", StringComparison.OrdinalIgnoreCase) ? "ON" : "OFF";
            var remainder = command[action.Length..];
            return int.TryParse(remainder, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out zoneId);
        }
        if (command.StartsWith("MODE", StringComparison.OrdinalIgnoreCase))
        {
            action = "MODE";
            return TryParseDelimited(command, "MODE", out zoneId, out value);
        }
        if (command.StartsWith("FS", StringComparison.OrdinalIgnoreCase))
        {
            action = "FAN";
            return TryParseDelimited(command, "FS", out zoneId, out value);
        }
        if (command.StartsWith("ST", StringComparison.OrdinalIgnoreCase))
        {
            action = "SETPOINT";
            return TryParseDelimited(command, "ST", out zoneId, out value);
        }
        return false;
    }
    /// <summary>
    /// Needs exactly two non-empty comma-separated numbers. For "ST 4, 21", the payload "4, 21"
    /// gives zone 4 and value 21. Because empty entries are removed, "4,,21" is accepted too.
    /// </summary>
    private static bool TryParseDelimited(string command, string prefix, out int zoneId, out int value)
    {
        zoneId = 0;
        value = 0;
        var payload = command[prefix.Length..].Trim();
        var pieces = payload.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (pieces.Length != 2)
        {
            return false;
        }
        return int.TryParse(pieces[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out zoneId) &&
               int.TryParse(pieces[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value);
    }
    /// <summary>
    /// Reverse lookup: the first entry of ModeValues whose value matches gives the name, with its "
    /// (Radiant)" or " (Combined)" suffix removed. Unmatched values fall back to "Auto".
    /// </summary>
    private static string MapMode(int value)
    {
        foreach (var entry in CommandMaps.ModeValues)
        {
            if (entry.Value == value)
            {
                return entry.Key.Replace(" (Radiant)", string.Empty)
                    .Replace(" (Combined)", string.Empty);
            }
        }
        return "Auto";
    }
    /// <summary>
    /// Same reverse lookup over FanValues, returning the key as it stands, with "Auto" when nothing
    /// matches.
    /// </summary>
    private static string MapFan(int value)
    {
        foreach (var entry in CommandMaps.FanValues)
        {
            if (entry.Value == value)
            {
                return entry.Key;
            }
        }
        return "Auto";
    }
}
