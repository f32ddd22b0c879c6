using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ClimateSyncTool;

public sealed class ClimateSyncClient : IClimateSyncClient
{
    private readonly IClimateSyncSession _session;
    /// <summary>
    /// Every exchange attaches its own LineReceived handler. Holding this gate keeps a single
    /// waiter per reply, so two concurrent requests never see the same incoming lines.
    /// </summary>
    private readonly SemaphoreSlim _ioGate = new(1, 1); // serialize request/response exchanges

    public bool IsConnected => _session is not null && _session.IsOpen;

    public ClimateSyncClient(IClimateSyncSession session)
    {
        _session = session;
    }

    // ============================
    // High-level API (IClimateSyncClient)
    // ============================
    public Task<int> ReadSingleAsync(int address, CancellationToken ct = default)
        => RequestIntAsync($"RS{address}", ct);

    public Task<int> ReadDoubleAsync(int address, CancellationToken ct = default)
        => RequestIntAsync($"RD{address}", ct);

    public Task<IReadOnlyDictionary<int, int>> ReadAllAsync(CancellationToken ct = default)
        => RequestBulkAsync("L", ct);

    public Task WriteSingleAsync(int address, int value, CancellationToken ct = default)
        => RequestOkAsync($"WS{address},{value}", ct);

    public Task WriteDoubleAsync(int address, int value, CancellationToken ct = default)
        => RequestOkAsync($"WD{address},{value}", ct);

    public async Task SendCommandAsync(string command, CancellationToken ct = default)
    {
        // Only the send is guarded here. No reply is awaited, so the gate is released right after
        // sending.
        await _ioGate.WaitAsync(ct);
        try
        {
            _session.SendCommand(command);
        }
        finally
        {
            _ioGate.Release();
        }
    }

    public Task<int> RequestValueAsync(string command, CancellationToken ct = default) =>
        RequestIntAsync(command, ct);

    /// <summary>
    /// Send a command and collect the next N non-empty lines.
    /// Finishes early if timeout elapses.
    /// </summary>
    public async Task<IReadOnlyList<string>> RequestLinesAsync(string command, int maxLines, TimeSpan timeout, CancellationToken ct = default)
    {
        await _ioGate.WaitAsync(ct);
        Action<string>? handler = null;
        try
        {
            var lines = new List<string>();
            // Continuations run asynchronously, so the awaiting caller does not run on the reader
            // thread inside the LineReceived call. That caller is the code that unsubscribes and
            // releases the gate.
            var tcs = new TaskCompletionSource<IReadOnlyList<string>>(TaskCreationOptions.RunContinuationsAsynchronously);

            // Filter: only accept lines that are NOT the echoed command itself
            var trimmedCmd = command.Trim();

            handler = line =>
            {
                var trimmed = line.Trim();
                if (trimmed.Length == 0) return;

                // Skip echoed command - device may echo the command back as an incoming line
                if (trimmed.Equals(trimmedCmd, StringComparison.OrdinalIgnoreCase))
                    return;

                // The reader thread calls this: once the result is set, the list is the caller's.
                lock (lines)
                {
                    // This is checked under the same lock as the timeout callback, so no line is
                    // added once the list has been handed back. With maxLines of zero or less, the
                    // first accepted line completes the request.
                    if (tcs.Task.IsCompleted) return;
                    lines.Add(trimmed);
                    if (lines.Count >= maxLines)
                    {
                        tcs.TrySetResult(lines);
                    }
                }
            };
            _session.LineReceived += handler;

            // Because this source is linked, caller cancellation also ends the wait with the lines
            // gathered so far, without throwing. A timeout before any line arrives returns an
            // empty list.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);
            using var registration = timeoutCts.Token.Register(() =>
            {
                lock (lines) tcs.TrySetResult(lines);
            });

            // The handler was subscribed above before sending, so a reply that arrives immediately
            // is not missed.
            _session.SendCommand(command);
            return await tcs.Task;
        }
        finally
        {
            if (handler != null) _session.LineReceived -= handler;
            _ioGate.Release();
        }
    }

    // ============================
    // Internal transport
    // ============================
    private async Task<int> RequestIntAsync(string cmd, CancellationToken ct)
    {
        await _ioGate.WaitAsync(ct);
        try
        {
            using var pendingReply = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // WaitForResponseAsync subscribes its handler before its first await, so the handler
            // is in place before the command is sent below. There is no timeout: the wait ends
            // only on a matching line or on cancellation of ct.
            var lineTask = WaitForResponseAsync(
                cmd,
                line =>
                {
                    // A valid response generally contains an integer and is NOT just an echo like "RS5"
                    return IsErrorLine(line) || IsValueLine(cmd, line);
                },
                pendingReply.Token);

            SendOrCancelReply(cmd, pendingReply);

            var line = await lineTask;
            return ParseIntFromLine(cmd, line);
        }
        finally
        {
            _ioGate.Release();
        }
    }

    private async Task RequestOkAsync(string cmd, CancellationToken ct)
    {
        await _ioGate.WaitAsync(ct);
        try
        {
            using var pendingReply = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Success is an OK line, or an exact address/value echo of the write. An ERR line also
            // ends the wait and is turned into an exception below.
            var lineTask = WaitForResponseAsync(
                cmd,
                line => IsErrorLine(line) || IsOkLine(line) || IsWriteAckLine(cmd, line),
                pendingReply.Token);

            SendOrCancelReply(cmd, pendingReply);

            var line = await lineTask;
            if (IsErrorLine(line))
                throw new InvalidOperationException($"Device returned error for '{cmd}': {line}");
        }
        finally
        {
            _ioGate.Release();
        }
    }

    private async Task<IReadOnlyDictionary<int, int>> RequestBulkAsync(string cmd, CancellationToken ct)
    {
        await _ioGate.WaitAsync(ct);
        try
        {
            var data = new Dictionary<int, int>();
            using var pendingReply = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The handler fills data on the reader thread. It is read here only after the wait has
            // ended and the handler has been removed.
            var collectTask = WaitForBulkResponseAsync(cmd, data, pendingReply.Token);

            SendOrCancelReply(cmd, pendingReply);

            // Cancellation with no entries collected rethrows. An ERR line throws
            // InvalidOperationException even if entries were already stored.
            try
            {
                await collectTask;
            }
            catch (OperationCanceledException) when (data.Count > 0)
            {
                // We already have some data; treat as complete.
                return data;
            }
            return data;
        }
        finally
        {
            _ioGate.Release();
        }
    }

    // A command that could not be sent gets no reply: end the wait, so that its line handler is removed.
    private void SendOrCancelReply(string cmd, CancellationTokenSource pendingReply)
    {
        try
        {
            _session.SendCommand(cmd);
        }
        catch
        {
            pendingReply.Cancel();
            throw;
        }
    }

    private async Task<string> WaitForResponseAsync(string cmd, Func<string, bool> predicate, CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var trimmedCmd = cmd.Trim();

        void Handler(string line)
        {
            var trimmed = line.Trim();

            // Ignore echoed command lines.
            // Example: cmd "RS5" then receive "RS5" again as an incoming line → should NOT match.
            if (trimmed.Equals(trimmedCmd, StringComparison.OrdinalIgnoreCase))
                return;

            if (predicate(trimmed))
                tcs.TrySetResult(trimmed);
        }

        _session.LineReceived += Handler;

        // Cancellation surfaces as an OperationCanceledException to the awaiting caller, which is
        // what the filter in RequestBulkAsync catches.
        using var registration = ct.Register(() => tcs.TrySetCanceled(ct));
        try
        {
            return await tcs.Task;
        }
        finally
        {
            // The handler is removed on every exit path, including cancellation, so a finished
            // wait cannot match later replies.
            _session.LineReceived -= Handler;
        }
    }

    private async Task WaitForBulkResponseAsync(string cmd, IDictionary<int, int> data, CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var trimmedCmd = cmd.Trim();

        void Handler(string line)
        {
            var trimmed = line.Trim();

            // Ignore echoed command
            if (trimmed.Equals(trimmedCmd, StringComparison.OrdinalIgnoreCase))
                return;

            // Errors terminate the wait
            if (IsErrorLine(trimmed))
            {
                tcs.TrySetException(new InvalidOperationException($"Device returned error for '{cmd}': {trimmed}"));
                return;
            }

            // OK ends the listing
            if (IsOkLine(trimmed))
            {
                tcs.TrySetResult(true);
                return;
            }

            // Prefer strict pair parsing for bulk
            foreach (var (addr, val) in ParseAddressValuePairs(trimmed))
            {
                // A repeated address overwrites the earlier value.
                data[addr] = val;
            }
        }

        _session.LineReceived += Handler;

        using var registration = ct.Register(() => tcs.TrySetCanceled(ct));
        try
        {
            await tcs.Task;
        }
        finally
        {
            _session.LineReceived -= Handler;
        }
    }

    // ============================
    // Parsing / heuristics
    // ============================
    private static bool IsWriteAckLine(string cmd, string line)
    {
        // Expect commands like "WS57,1046" or "WD57,1046"
        if (!cmd.StartsWith("WS", StringComparison.OrdinalIgnoreCase) &&
            !cmd.StartsWith("WD", StringComparison.OrdinalIgnoreCase))
            return false;

        // Parse requested addr, val
        var commandMatch = Regex.Match(
            cmd,
            @"^(WS|WD)\s*(-?\d+)\s*,\s*(-?\d+)\s*$",
            RegexOptions.IgnoreCase);

        if (!commandMatch.Success) return false;

        int reqAddr = int.Parse(commandMatch.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
        int reqVal = int.Parse(commandMatch.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);

        // Accept if the returned line is exactly "addr=val" or "addr:val" or "addr,val" etc.
        var replyMatch = Regex.Match(
            line,
            @"^\s*(-?\d+)\s*[:=,]\s*(-?\d+)\s*$",
            RegexOptions.CultureInvariant);

        if (!replyMatch.Success) return false;

        int gotAddr = int.Parse(replyMatch.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        int gotVal = int.Parse(replyMatch.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);

        // Both numbers must match. "57=1046" acknowledges "WS57,1046", but "57=1045" does not.
        return gotAddr == reqAddr && gotVal == reqVal;
    }

    private static bool IsOkLine(string line)
    {
        // "OK", "ok 3" and "OK:done" match. "OKAY" does not, because no word boundary follows the
        // K.
        return Regex.IsMatch(line, @"^OK(\b|[:=,])", RegexOptions.IgnoreCase);
    }

    private static bool IsErrorLine(string line)
    {
        // Same shape as IsOkLine: "ERR" and "ERR:4" match, "ERROR" does not.
        return Regex.IsMatch(line, @"^ERR(\b|[:=,])", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// The fallback accepts any line holding an integer unless it is shaped like a command, so the
    /// first such line after sending is taken as the reply.
    /// </summary>
    private static bool IsValueLine(string cmd, string line)
    {
        // Try strict extraction of "CMD<addr> ... <value>" first
        if (TryParseValueForCommand(cmd, line, out _)) return true;

        // Fallback: some devices may respond without echoing the beginning (e.g., just a number)
        if (TryParseLastInt(line, out _))
        {
            // but only treat as a value if it is NOT just an echoed command
            return !LooksLikeCommandEcho(line);
        }

        return false;
    }

    private static int ParseIntFromLine(string cmd, string line)
    {
        // Errors are checked first because a line such as "ERR 5" holds an integer that the
        // fallbacks below would return as a value.
        if (IsErrorLine(line))
            throw new InvalidOperationException($"Device returned error for '{cmd}': {line}");

        // Prefer strict per-command parsing
        if (TryParseValueForCommand(cmd, line, out var v)) return v;

        // Fallback: last integer on the line
        if (TryParseLastInt(line, out v)) return v;

        throw new FormatException($"No numeric value found in response '{line}' for '{cmd}'.");
    }

    /// <summary>
    /// This matches any of the four command shapes, not just the current request, so an echo of
    /// another command is not read as a value.
    /// </summary>
    private static bool LooksLikeCommandEcho(string line)
    {
        // Echo often is exactly the request, e.g. "RS5" or "WS5,1234"
        return Regex.IsMatch(line, @"^(RS|RD|WS|WD)\s*-?\d+(?:\s*,\s*-?\d+)?$", RegexOptions.IgnoreCase);
    }

    private static bool TryParseValueForCommand(string cmd, string line, out int value)
    {
        // Commands shorter than three characters, such as "L", never match here.
        value = 0;

        // Commands are like RS<addr>, RD<addr>, L
        if (cmd.Length < 3) return false;
        // For "RS5" the prefix is "RS" and the address part is "5". The \b below stops "RS57=1046"
        // from matching a request for address 5.
        var prefix = cmd.Substring(0, 2);
        var addrPart = cmd[2..];

        if (!Regex.IsMatch(line, $@"^{Regex.Escape(prefix)}\s*{Regex.Escape(addrPart)}\b", RegexOptions.IgnoreCase))
            return false;

        // Prefer "addr ... value" patterns by extracting the last two integers.
        var ms = Regex.Matches(line, @"-?\d+");
        // Two numbers are required because the address counts as one. "RS5=1046" yields 5 and
        // 1046, so the value is 1046; a bare "RS5" fails.
        if (ms.Count < 2) return false;

        // (address, value) — value is the last number on the line
        value = int.Parse(ms[^1].Value, System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }

    private static bool TryParseLastInt(string line, out int value)
    {
        var ms = Regex.Matches(line, @"-?\d+");
        if (ms.Count == 0)
        {
            value = 0;
            return false;
        }

        value = int.Parse(ms[^1].Value, System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }

    private static IEnumerable<(int Addr, int Value)> ParseAddressValuePairs(string line)
    {
        // Handles: "57=1046", "57 1046", "57: 1046", "57,1046", "57;1046"
        // Extract ALL integers and pair them sequentially: (n0,n1), (n2,n3), ...
        var ms = Regex.Matches(line, @"-?\d+");
        // Numbers pair in order, so an odd trailing number is dropped: "57=1046 58" gives only
        // (57,1046). A hyphen is read as the next number's sign: "10-20" gives (10,-20).
        if (ms.Count < 2) yield break;

        for (int i = 0; i + 1 < ms.Count; i += 2)
        {
            // int.Parse throws OverflowException for a digit run outside the int range.
            var addr = int.Parse(ms[i].Value, System.Globalization.CultureInfo.InvariantCulture);
            var val = int.Parse(ms[i + 1].Value, System.Globalization.CultureInfo.InvariantCulture);
            yield return (addr, val);
        }
    }
}
