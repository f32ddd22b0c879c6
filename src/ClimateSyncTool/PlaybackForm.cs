/*
 * Loads timestamped JSON-line records, either from per-day files under a root folder and device ID
 * or, in import mode, from files the user picks, sorts them by time and steps a
 * PlaybackControlsView through them one snapshot at a time. The shared _records list and
 * _currentIndex drive everything: the trackbar's range mirrors the list, and dragging it,
 * Prev/Next, Go To and the play timer all end in ApplyRecordAt. Each load must sort the list
 * before the timeline and the Go To search use it, because FindIndexAtOrBefore relies on ascending
 * timestamps. In import mode the range controls are disabled and the file dialog opens once the
 * form is shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace ClimateSyncTool;

public partial class PlaybackForm : Form
{
    /// <summary>
    /// Combined with _deviceId into the daily log path; the import-mode constructor passes empty
    /// strings, and LoadRecords returns early in that mode.
    /// </summary>
    private readonly string _rootFolder;
    private readonly string _deviceId;
    /// <summary>
    /// Kept in ascending Ts order after each load, so a list index equals the trackbar value for
    /// the same record.
    /// </summary>
    private readonly List<LogRecord> _records = new();
    private readonly System.Windows.Forms.Timer _playTimer;
    private bool _isPlaying;
    /// <summary>
    /// Set only by ApplyRecordAt; StepBy and AdvancePlayback step from it.
    /// </summary>
    private int _currentIndex;
    private readonly PlaybackLaunchMode _mode;

    public PlaybackForm(string rootFolder, string deviceId)
        : this(rootFolder, deviceId, PlaybackLaunchMode.Normal)
    {
    }

    public PlaybackForm(PlaybackLaunchMode mode)
        : this(string.Empty, string.Empty, mode)
    {
    }

    public PlaybackForm(string rootFolder, string deviceId, PlaybackLaunchMode mode)
    {
        _rootFolder = rootFolder;
        _deviceId = deviceId;
        _mode = mode;

        // Creates the controls and the components container, so it must run before the formats,
        // items and timer below touch them.
        InitializeComponent();

        // Friendly display formats
        dtFrom.CustomFormat = "dd-MMM-yyyy HH:mm:ss";
        dtTo.CustomFormat = "dd-MMM-yyyy HH:mm:ss";
        dtGoTo.CustomFormat = "dd-MMM-yyyy HH:mm:ss";

        // Speed choices
        cmbSpeed.Items.AddRange(new object[] { "0.5x", "1x", "2x", "5x", "10x" });
        // The SelectedIndexChanged handler is not wired yet and the timer does not exist, which is
        // why UpdatePlaybackSpeed is called explicitly at the end.
        cmbSpeed.SelectedIndex = 1; // 1x

        _playTimer = new System.Windows.Forms.Timer(components!) { Interval = 1000 }; // disposed with the form
        _playTimer.Tick += (_, __) => AdvancePlayback();

        // Event wiring
        btnLoad.Click += (_, __) => LoadRecords();
        btnLast24h.Click += (_, __) => SetRange(TimeSpan.FromHours(24));
        btnLast7d.Click += (_, __) => SetRange(TimeSpan.FromDays(7));
        btnLast30d.Click += (_, __) => SetRange(TimeSpan.FromDays(30));
        btnGoTo.Click += (_, __) => GoToSelected();
        btnPrev.Click += (_, __) => StepBy(-1);
        btnNext.Click += (_, __) => StepBy(1);
        btnPlayPause.Click += (_, __) => TogglePlay();
        // ValueChanged fires only when the value actually changes, so the direct ApplyRecordAt
        // calls elsewhere are what refresh the view when the index stays the same.
        trkTimeline.ValueChanged += (_, __) => ApplyRecordAt(trkTimeline.Value);
        cmbSpeed.SelectedIndexChanged += (_, __) => UpdatePlaybackSpeed();

        if (_mode == PlaybackLaunchMode.ImportRecording)
        {
            DisableRangeControls();
            // Deferred to Shown so the dialog opens over the visible form and ImportJsonlFlow can
            // Close it.
            Shown += (_, __) => ImportJsonlFlow();
        }

        UpdatePlaybackSpeed();
    }

    private void SetRange(TimeSpan span)
    {
        // Only moves the pickers; the user still has to press Load. For 7 days, To is now and From
        // is now minus 7 days.
        dtTo.Value = DateTime.Now;
        dtFrom.Value = DateTime.Now - span;
    }

    private void LoadRecords()
    {
        if (_mode == PlaybackLaunchMode.ImportRecording)
            return;

        StopPlayback();
        _records.Clear();

        // The pickers hold local time; the resulting offsets are zero, so comparisons with
        // record.Ts are on UTC instants.
        var fromUtc = new DateTimeOffset(dtFrom.Value.ToUniversalTime());
        var toUtc = new DateTimeOffset(dtTo.Value.ToUniversalTime());

        if (toUtc < fromUtc)
        {
            MessageBox.Show("The 'To' date must be after the 'From' date.",
                "Playback Range", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // These are UTC calendar dates, so daily files are looked up by UTC day; at UTC+2, a From
        // of 01:00 local is 23:00 UTC on the previous day, and that day's file is read.
        var fromDay = fromUtc.Date;
        var toDay = toUtc.Date;

        foreach (var day in EachDay(fromDay, toDay))
        {
            var filePath = GetLogFilePath(day);
            if (!File.Exists(filePath))
                continue;

            foreach (var line in File.ReadLines(filePath))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                try
                {
                    var record = DeserializeRecord(line);
                    if (record is null)
                        continue;

                    // Inclusive range; boundary-day files contain records outside it, which are
                    // dropped here.
                    if (record.Ts < fromUtc || record.Ts > toUtc)
                        continue;

                    _records.Add(record);
                }
                catch
                {
                    // Ignore corrupt lines
                }
            }
        }

        // Files are read day by day and lines may be out of order, and the binary search in
        // GoToSelected needs ascending timestamps.
        _records.Sort((a, b) => a.Ts.CompareTo(b.Ts));

        UpdateRangeSummary();
        UpdateTimeline();

        if (_records.Count > 0)
        {
            ApplyRecordAt(0);
            trkTimeline.Value = 0;
            dtGoTo.Value = _records[0].Ts.ToLocalTime().DateTime;
        }
    }

    private void UpdateRangeSummary()
    {
        lblLoadedCount.Text = $"Loaded: {_records.Count} records";

        if (_records.Count == 0)
        {
            lblRangeSummary.Text = "No records loaded.";
            return;
        }

        // First and Last are the earliest and latest only because the list is sorted.
        var first = _records.First().Ts.ToLocalTime();
        var last = _records.Last().Ts.ToLocalTime();
        var deviceSummary = GetDeviceSummary();

        lblRangeSummary.Text =
            $"First: {first:dd-MMM-yyyy HH:mm:ss}    Last: {last:dd-MMM-yyyy HH:mm:ss}    Device: {deviceSummary}";
    }

    private void UpdateTimeline()
    {
        if (_records.Count == 0)
        {
            trkTimeline.Enabled = false;
            trkTimeline.Minimum = 0;
            trkTimeline.Maximum = 0;
        }
        else
        {
            trkTimeline.Enabled = true;
            trkTimeline.Minimum = 0;
            trkTimeline.Maximum = _records.Count - 1;
            // One tenth of the count, at least 1: 250 records give 25, 5 records give 1.
            trkTimeline.LargeChange = Math.Max(1, _records.Count / 10);
        }
    }

    private void GoToSelected()
    {
        if (_records.Count == 0)
            return;

        var target = new DateTimeOffset(dtGoTo.Value.ToUniversalTime());
        // With records at 10:00, 10:05 and 10:10, a target of 10:07 gives index 1, and a target
        // before 10:00 gives 0.
        var idx = FindIndexAtOrBefore(_records, target);

        ApplyRecordAt(idx);
        trkTimeline.Value = idx;
    }

    private void StepBy(int delta)
    {
        if (_records.Count == 0)
            return;

        // Clamped to the list, so Next on the last record stays on it.
        var newIndex = Math.Max(0, Math.Min(_currentIndex + delta, _records.Count - 1));
        ApplyRecordAt(newIndex);
        trkTimeline.Value = newIndex;
    }

    private void TogglePlay()
    {
        if (_records.Count == 0)
            return;

        if (_isPlaying)
            StopPlayback();
        else
        {
            _isPlaying = true;
            btnPlayPause.Text = "Pause";
            _playTimer.Start();
        }
    }

    private void StopPlayback()
    {
        _isPlaying = false;
        btnPlayPause.Text = "Play";
        _playTimer.Stop();
    }

    private void AdvancePlayback()
    {
        if (_records.Count == 0)
        {
            StopPlayback();
            return;
        }

        // Playback stops at the last record instead of wrapping around.
        if (_currentIndex >= _records.Count - 1)
        {
            StopPlayback();
            return;
        }

        StepBy(1);
    }

    private void UpdatePlaybackSpeed()
    {
        // An unknown or missing selection falls back to 1x.
        double speed = cmbSpeed.SelectedItem?.ToString() switch
        {
            "0.5x" => 0.5,
            "2x" => 2.0,
            "5x" => 5.0,
            "10x" => 10.0,
            _ => 1.0
        };

        // Interval is 1000 ms divided by the speed, with a floor of 100 ms: 0.5x gives 2000, 2x
        // gives 500, 10x gives 100.
        _playTimer.Interval = (int)Math.Max(100, 1000 / speed);
    }

    private void ApplyRecordAt(int index)
    {
        // Out-of-range indexes, including any index on an empty list, are ignored.
        if (index < 0 || index >= _records.Count)
            return;

        _currentIndex = index;
        var record = _records[index];

        playbackControlsView.ApplySnapshot(record.Values);

        var localTs = record.Ts.ToLocalTime();
        lblCurrentTime.Text = $"Current: {localTs:dd-MMM-yyyy HH:mm:ss}";

        var target = new DateTimeOffset(dtGoTo.Value.ToUniversalTime());
        // Positive when the current record is later than the Go To time.
        var delta = record.Ts - target;
        lblDeltaToSelected.Text = "Δ to Go To: " + FormatTimeSpan(delta);
    }

    private static string FormatTimeSpan(TimeSpan span)
    {
        // The sign is taken first because Duration drops it; 90 minutes before prints as
        // "-00.01:30:00".
        var sign = span < TimeSpan.Zero ? "-" : "+";
        span = span.Duration();
        return $"{sign}{span:dd\\.hh\\:mm\\:ss}";
    }

    // Finds the index of the record whose timestamp is <= target,
    // or 0 if target is before the first record.
    private static int FindIndexAtOrBefore(List<LogRecord> records, DateTimeOffset targetUtc)
    {
        // result stays 0 when every record is later than the target.
        int lo = 0, hi = records.Count - 1, result = 0;

        while (lo <= hi)
        {
            int mid = lo + (hi - lo) / 2;
            var ts = records[mid].Ts;

            // With duplicate timestamps any one of the matching indexes may be returned.
            if (ts == targetUtc)
                return mid;
            else if (ts < targetUtc)
            {
                // Remembers this candidate and keeps searching to the right for a later record
                // still at or before the target.
                result = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return result;
    }

    private static LogRecord? DeserializeRecord(string line)
    {
        // Parse throws on malformed JSON; both callers catch per line.
        using var doc = JsonDocument.Parse(line);
        var root = doc.RootElement;

        // A line without Ts yields null and is skipped without counting as an error.
        if (!root.TryGetProperty("Ts", out var tsElement))
            return null;

        DateTimeOffset ts;
        if (tsElement.ValueKind == JsonValueKind.String)
        {
            var s = tsElement.GetString();
            if (!DateTimeOffset.TryParse(s, out ts))
                return null;
        }
        else
        {
            // GetDateTimeOffset throws for non-string values, so such a line ends in the caller's
            // catch.
            ts = tsElement.GetDateTimeOffset();
        }

        string deviceId = string.Empty;
        if (root.TryGetProperty("DeviceId", out var deviceIdEl))
            deviceId = deviceIdEl.GetString() ?? string.Empty;

        if (!root.TryGetProperty("Values", out var valuesEl) || valuesEl.ValueKind != JsonValueKind.Object)
            return null;

        // Keys match case-insensitively; if names differ only by case, the later value wins.
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        foreach (var prop in valuesEl.EnumerateObject())
        {
            // Cloning detaches the value from doc, which is disposed when this method returns.
            values[prop.Name] = prop.Value.Clone(); // JsonElement
        }

        return new LogRecord
        {
            Ts = ts,
            DeviceId = deviceId,
            Values = values
        };
    }

    private void ImportJsonlFlow()
    {
        using var dlg = new OpenFileDialog
        {
            Filter = "JSONL files (*.jsonl)|*.jsonl|All files (*.*)|*.*",
            Multiselect = true,
            Title = "Import JSONL Recording"
        };

        // Cancelling the dialog closes the playback form.
        if (dlg.ShowDialog(this) != DialogResult.OK)
        {
            Close();
            return;
        }

        // errors counts only lines that threw; lines that parse but yield null are dropped
        // silently.
        var records = LoadJsonlFiles(dlg.FileNames, out var errors);

        if (errors.Count > 0)
        {
            MessageBox.Show(
                $"Some lines could not be parsed ({errors.Count}).",
                "Import Recording",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        if (records.Count == 0)
        {
            MessageBox.Show(
                "No valid records found.",
                "Import Recording",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            Close();
            return;
        }

        StopPlayback();
        _records.Clear();
        _records.AddRange(records);

        UpdateRangeSummary();
        UpdateTimeline();

        trkTimeline.Value = 0;
        ApplyRecordAt(0);
        dtGoTo.Value = _records[0].Ts.ToLocalTime().DateTime;
    }

    private static List<LogRecord> LoadJsonlFiles(IEnumerable<string> paths, out List<string> errors)
    {
        var results = new List<LogRecord>();
        errors = new List<string>();

        foreach (var path in paths)
        {
            // Only per-line parsing is caught, so a file that cannot be read throws out of this
            // loop.
            foreach (var line in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                try
                {
                    var record = DeserializeRecord(line);
                    if (record != null)
                        results.Add(record);
                }
                catch (Exception ex)
                {
                    errors.Add(Path.GetFileName(path) + ": " + ex.Message);
                }
            }
        }

        // Records from several files are merged and sorted as one timeline.
        results.Sort((a, b) => a.Ts.CompareTo(b.Ts));
        return results;
    }

    private void DisableRangeControls()
    {
        dtFrom.Enabled = false;
        dtTo.Enabled = false;
        btnLoad.Enabled = false;
        btnLast24h.Enabled = false;
        btnLast7d.Enabled = false;
        btnLast30d.Enabled = false;
    }

    private string GetDeviceSummary()
    {
        // Blank IDs are ignored and case is folded, so "abc" and "ABC" count once, shown with the
        // casing seen first.
        var deviceIds = _records
            .Select(record => record.DeviceId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (deviceIds.Count == 0)
            return "Unknown";

        if (deviceIds.Count == 1)
            return deviceIds[0];

        return "Mixed Device IDs";
    }

    private string GetLogFilePath(DateTime day)
    {
        // Resulting path is root/ClimateSyncLogs/deviceId/yyyy-MM-dd.jsonl.
        var baseFolder = Path.Combine(_rootFolder, "ClimateSyncLogs", _deviceId);
        var fileName = $"{day:yyyy-MM-dd}.jsonl";
        return Path.Combine(baseFolder, fileName);
    }

    private static IEnumerable<DateTime> EachDay(DateTime from, DateTime to)
    {
        // Both ends are inclusive; when from is after to, nothing is yielded.
        var day = from.Date;
        var last = to.Date;
        while (day <= last)
        {
            yield return day;
            day = day.AddDays(1);
        }
    }
}
