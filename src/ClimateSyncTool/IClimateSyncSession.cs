/*
 * Declares a disposable session that opens, closes, sends text commands and raises events for
 * received lines, raw text and status.
 */
namespace ClimateSyncTool;

public interface IClimateSyncSession : IDisposable
{
    bool IsOpen { get; }
    event Action<string> LineReceived;
    event Action<string> RawReceived;
    event Action<string> Status;
    void Open();
    void Close();
    void SendCommand(string cmd);
}
