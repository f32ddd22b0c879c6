/*
 * Implements IClimateSyncSession for tests without a device: each command sent is recorded in Sent
 * and answered with the lines the script function gives for it, raised on LineReceived from a pool
 * thread.
 */
namespace ClimateSyncTool.Tests;

/// <summary>A session whose replies come from a script: command -> reply lines.</summary>
internal sealed class ScriptedSession : IClimateSyncSession
{
    private readonly Func<string, IEnumerable<string>> _reply;

    public ScriptedSession(Func<string, IEnumerable<string>> reply) => _reply = reply;

    public List<string> Sent { get; } = new();
    public int LineListeners => LineReceived?.GetInvocationList().Length ?? 0;
    public bool IsOpen { get; private set; } = true;
    public event Action<string>? LineReceived;
    public event Action<string>? RawReceived;
    public event Action<string>? Status;

    public void Open() => IsOpen = true;
    public void Close() => IsOpen = false;
    public void Dispose() => Close();

    public void SendCommand(string cmd)
    {
        Sent.Add(cmd);
        // ToList runs the script at once, so a script that throws makes SendCommand itself throw,
        // as the sequence error test needs.
        var lines = _reply(cmd).ToList();
        Task.Run(() =>
        {
            foreach (var line in lines)
                LineReceived?.Invoke(line);
        });
    }
}
