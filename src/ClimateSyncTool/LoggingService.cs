/*
 * Records snapshots of values on a timer. A thread-pool timer calls LogTick, which gets a
 * dictionary from the CaptureSnapshot delegate, stamps it with UTC time and the logger's DeviceId,
 * and appends it through DataLogger. Start and Stop share a lock, so swapping the timer happens as
 * one step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ClimateSyncTool;

public sealed class LoggingService
{
    private readonly DataLogger _logger;
    private System.Threading.Timer? _timer;
    private bool _isRunning;
    private int _errorBoxOpen;
    private readonly object _gate = new();

    public LoggingService(DataLogger logger)
    {
        _logger = logger;
    }

    public Func<Dictionary<string, object>>? CaptureSnapshot { get; set; }

    public void Start(TimeSpan interval)
    {
        lock (_gate)
        {
            Stop();
            // The first tick fires at once and then once per interval, on pool threads rather than
            // the UI thread.
            _timer = new System.Threading.Timer(LogTick, null, TimeSpan.Zero, interval);
            _isRunning = true;
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
            _isRunning = false;
        }
    }

    public bool IsRunning => _isRunning;

    private void LogTick(object? state)
    {
        try
        {
            var snapshot = CaptureSnapshot?.Invoke();
            // If the delegate is unset or the snapshot is null, this tick is skipped without
            // logging.
            if (snapshot is null)
                return;

            var record = new LogRecord
            {
                Ts = DateTimeOffset.UtcNow,
                DeviceId = _logger.DeviceId,
                Values = snapshot
            };

            _logger.Append(record);
        }
        catch (Exception ex)
        {
            // The flag allows only one warning box at a time; errors raised while it is open are
            // dropped. The box blocks this pool thread until it is dismissed.
            if (Interlocked.Exchange(ref _errorBoxOpen, 1) == 1)
                return;

            MessageBox.Show(
                $"Logging error: {ex.Message}",
                "Data Logging",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            Interlocked.Exchange(ref _errorBoxOpen, 0);
        }
    }
}

public sealed class LogRecord
{
    public DateTimeOffset Ts { get; init; }
    public string DeviceId { get; init; } = string.Empty;
    /// <summary>
    /// This case-insensitive default applies only when Values isn't set; LogTick stores the
    /// snapshot dictionary as given.
    /// </summary>
    public Dictionary<string, object> Values { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}
