/*
 * Covers data logging and playback. LoggingService writes Control tab snapshots through DataLogger
 * into one JSON-lines file per device and day. UiGenerator builds those snapshots from its zone
 * states or, failing that, from the table cells. PlaybackForm reads the files back and steps
 * through the records. Tests write real files under fresh temp folders and delete them at the end,
 * reach private members by reflection, and check that logging choices persist in the application
 * settings and that a repeating logging failure shows a single box.
 */
using System.Reflection;
using System.Text.Json;

namespace ClimateSyncTool.Tests;

public class LoggingAndPlaybackTests
{
    /// <summary>
    /// Each call gives a new, empty folder under the temp path, named with a GUID so tests never
    /// share files.
    /// </summary>
    private static string NewFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "cs-logs-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// A record with two zone 1 values; the room temperature is the value the playback and import
    /// checks read back.
    /// </summary>
    private static LogRecord Record(DateTimeOffset ts, string roomTemp) => new()
    {
        Ts = ts,
        DeviceId = "F0_2A_2B_00_00_01",
        Values = new Dictionary<string, object> { ["Zone1.RoomTemp"] = roomTemp, ["Zone1.Power"] = "On" }
    };

    [Fact]
    public void LoggingTickAppendsTheControlTabSnapshotToTheDaysFile() => UiThread.Run(async () =>
    {
        using var ui = new DeviceUi();
        var table = Forms.ControlTable(ui.Add(ui.Generator.BuildControlTab()));
        // Row 1, column 9 holds zone 1's room temperature; waiting for it means the generator has
        // loaded real values before any snapshot is taken.
        await Forms.Until(() => Forms.Cell(table, 1, 9) == "18.6 °C", "the zone status from ls");
        var folder = NewFolder();

        // As MainForm.StartLoggingFromUi joins them; its CaptureSnapshotSafe invokes the UI thread.
        var service = new LoggingService(new DataLogger(folder, "F0_2A_2B_00_00_01"))
        {
            CaptureSnapshot = () => (Dictionary<string, object>)table.Invoke(new Func<Dictionary<string, object>?>(ui.Generator.CaptureControlSnapshot))!
        };
        // With a one-hour interval, the single-line check below relies on a line written soon
        // after Start, long before a second tick could come.
        service.Start(TimeSpan.FromHours(1));
        var file = Path.Combine(folder, "ClimateSyncLogs", "F0_2A_2B_00_00_01", $"{DateTime.UtcNow:yyyy-MM-dd}.jsonl");
        // Waiting for the trailing newline ensures the read below sees a complete line, not one
        // still being written.
        await Forms.Until(() => File.Exists(file) && File.ReadAllText(file).EndsWith(Environment.NewLine), "the log line");
        service.Stop();

        using var json = JsonDocument.Parse(File.ReadAllLines(file).Single());
        Assert.Equal("F0_2A_2B_00_00_01", json.RootElement.GetProperty("DeviceId").GetString());
        var values = json.RootElement.GetProperty("Values");
        Assert.Equal("18.6 °C", values.GetProperty("Zone1.RoomTemp").GetString());
        // Every zone is in the snapshot, not only zone 1: an off zone, a zone with an error code,
        // and the temperature unit as a top-level key.
        Assert.Equal("Off", values.GetProperty("Zone4.Power").GetString());
        Assert.Equal("1004", values.GetProperty("Zone7.ErrorCode").GetString());
        Assert.Equal("C", values.GetProperty("Unit").GetString());
        Directory.Delete(folder, true);
    });

    [Fact]
    public void SnapshotFromTheTableReadsTheSameColumnsAsTheZoneStates() => UiThread.Run(async () =>
    {
        using var ui = new DeviceUi();
        var table = Forms.ControlTable(ui.Add(ui.Generator.BuildControlTab("Control")));
        await Forms.Until(() => Forms.Cell(table, 1, 9) == "18.6 °C", "the zone status from ls");
        // This snapshot is built from the generator's stored zone states.
        var fromStates = ui.Generator.CaptureControlSnapshot()!;

        // Clearing the private zone states by reflection makes CaptureControlSnapshot fall back to
        // reading the table cells.
        typeof(UiGenerator).GetField("_controlZoneStates", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(ui.Generator, null);
        var fromTable = ui.Generator.CaptureControlSnapshot()!;

        foreach (var field in new[] { "RoomTemp", "FloorTemp", "RcTemp", "AcTemp", "ErrorCode", "ModeTarget", "LimitSet" })
            Assert.Equal(fromStates["Zone7." + field], fromTable["Zone7." + field]);
        // From the table, Power and Setpoint carry the text the cells show.
        Assert.Equal("⏻ OFF", fromTable["Zone4.Power"]);
        Assert.Equal("20 °C", fromTable["Zone1.Setpoint"]);
    });

    [Fact]
    public void PlaybackLoadsTheLoggedRangeAndStepsThroughItInOrder() => UiThread.Run(async () =>
    {
        var folder = NewFolder();
        var logger = new DataLogger(folder, "F0_2A_2B_00_00_01");
        // Records at 2, 30 and 20 hours ago, written out of order: Last 24h keeps the 2 h and 20 h
        // ones, and playback must put the 20 h one first.
        var now = DateTimeOffset.UtcNow;
        logger.Append(Record(now.AddHours(-2), "21.0 °C"));
        logger.Append(Record(now.AddHours(-30), "19.0 °C")); // outside the last 24 h
        logger.Append(Record(now.AddHours(-20), "20.0 °C")); // the day before, in another file

        using var form = new PlaybackForm(folder, "F0_2A_2B_00_00_01");
        // Click runs each button's handler without the form being shown.
        Forms.Click(UiThread.All(form).OfType<Button>().Single(b => b.Text == "Last 24h"));
        Forms.Click(UiThread.All(form).OfType<Button>().Single(b => b.Text == "Load"));

        Assert.Contains(UiThread.All(form).OfType<Label>(), label => label.Text == "Loaded: 2 records");
        var rows = UiThread.All(form).OfType<TableLayoutPanel>().Single(t => t.ColumnCount == 13);
        // Column 6 of row 1 is the room temperature: first the 20-hour-old record, then after Next
        // the 2-hour-old one.
        Assert.Equal("20.0 °C", Forms.Cell(rows, 1, 6));
        Forms.Click(UiThread.All(form).OfType<Button>().Single(b => b.Text == "Next"));
        Assert.Equal("21.0 °C", Forms.Cell(rows, 1, 6));
        Assert.Equal("On", Forms.Cell(rows, 1, 1));

        // Closing the form while it plays stops the playback timer.
        Forms.Click(UiThread.All(form).OfType<Button>().Single(b => b.Text == "Play"));
        // The private playback timer is read by reflection so the test can see that Dispose stops
        // it.
        var timer = (System.Windows.Forms.Timer)typeof(PlaybackForm).GetField("_playTimer", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;
        Assert.True(timer.Enabled);
        form.Dispose();
        Assert.False(timer.Enabled);
        Directory.Delete(folder, true);
        // Nothing here needs awaiting; this keeps the lambda asynchronous as UiThread.Run expects.
        await Task.CompletedTask;
    });

    [Fact]
    public void RecordingImportReadsSeveralFilesAndCountsUnreadableLines()
    {
        var folder = NewFolder();
        var logger = new DataLogger(folder, "A");
        logger.Append(Record(DateTimeOffset.UtcNow.AddDays(-3), "19.0 °C"));
        // Logger A's only file gets a broken line and is then copied, so two files each hold one
        // good and one bad line, and logger B adds a third file with one good line.
        var first = Directory.GetFiles(folder, "*.jsonl", SearchOption.AllDirectories).Single();
        File.AppendAllText(first, "{not json" + Environment.NewLine);
        var second = Path.Combine(folder, "other.jsonl");
        File.Copy(first, second);
        new DataLogger(folder, "B").Append(Record(DateTimeOffset.UtcNow.AddDays(-5), "18.0 °C"));
        var third = Directory.GetFiles(Path.Combine(folder, "ClimateSyncLogs", "B")).Single();

        // The second argument is filled by the call; reflection writes by-reference arguments back
        // into this array, so args[1] then holds the unreadable lines.
        var args = new object?[] { new[] { first, second, third }, null };
        var records = (List<LogRecord>)typeof(PlaybackForm).GetMethod("LoadJsonlFiles", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, args)!;

        // Three good lines, one per file; the broken line in the first file and in its copy make
        // the two errors counted below.
        Assert.Equal(3, records.Count);
        // Logger B's record is five days old, older than A's three, so sorting by time puts it
        // first.
        Assert.Equal("18.0 °C", records[0].Values["Zone1.RoomTemp"].ToString()); // sorted by time
        Assert.Equal(2, ((List<string>)args[1]!).Count);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void LoggingChoicesAreReadFromAndSavedToTheSettings() => UiThread.Run(async () =>
    {
        // These are the shared user settings, saved so the new form reads these values when it
        // builds its logging box.
        var settings = Properties.Settings.Default;
        settings.LogFolder = "/tmp/cs-logs";
        settings.LoggingIntervalSeconds = 300;
        settings.Save();
        using var form = NetworkTests.NewMainForm();
        var tabs = Forms.Find<TabControl>(form, "tabs");
        // Demo mode builds the Control tab with its logging box without a device; the wait polls
        // until the box appears.
        Forms.Call(form, "btnDemo_Click", form, EventArgs.Empty);
        await Forms.Until(() => Forms.Tab(tabs, "Control").Controls.Find("txtLogFolder", true).Length == 1, "the logging box");

        var control = Forms.Tab(tabs, "Control");
        Assert.Equal("/tmp/cs-logs", Forms.Find<TextBox>(control, "txtLogFolder").Text);
        var interval = Forms.Find<ComboBox>(control, "cmbLoggingInterval");
        // 300 seconds are shown as 5m.
        Assert.Equal("5m", interval.Text);
        // Choosing an item must save it at once: Reload rereads the stored settings, so 30 appears
        // only if the choice was saved.
        interval.SelectedItem = "30s";
        settings.Reload();
        Assert.Equal(30, settings.LoggingIntervalSeconds);
        Forms.Call(form, "btnExitDemo_Click", form, EventArgs.Empty);
    });

    [Fact]
    public void ALoggingErrorThatRepeatsKeepsOneBoxOpen() => UiThread.Run(async () =>
    {
        static List<Form> Boxes() => Application.OpenForms.Cast<Form>().Where(form => form.Text == "Data Logging").ToList();
        // A blank root folder makes every write fail, as DataLoggerRefusesAMissingFolder shows, so
        // each 100 ms tick gives an error.
        var service = new LoggingService(new DataLogger(" ", "A")) { CaptureSnapshot = () => new Dictionary<string, object>() };
        service.Start(TimeSpan.FromMilliseconds(100));
        await Forms.Until(() => Boxes().Count > 0, "the error box");
        // About ten more failing ticks run during this second, none of which may open a further
        // box.
        await Task.Delay(1000);
        service.Stop();
        var boxes = Boxes();
        foreach (var box in Enumerable.Reverse(boxes)) // Mono closes the top box first
        {
            // DialogResult is set through BeginInvoke so it runs on the box's own message loop,
            // which ends its modal display.
            box.BeginInvoke(new Action(() => box.DialogResult = DialogResult.OK));
            await Forms.Until(() => !Boxes().Contains(box), "the box to close");
        }
        // The list was taken before any box closed, so one entry means the repeated errors opened
        // no second box.
        Assert.Single(boxes);
    });

    [Fact]
    public void DataLoggerRefusesAMissingFolder()
    {
        // DataLogger rejects a blank root folder when a record is appended.
        var error = Assert.Throws<InvalidOperationException>(() => new DataLogger(" ", "A").Append(Record(DateTimeOffset.UtcNow, "1")));
        Assert.Equal("Root folder is not set.", error.Message);
    }
}
