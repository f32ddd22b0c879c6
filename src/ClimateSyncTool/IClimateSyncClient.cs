/*
 * Declares the async client contract: integer values are read and written by numeric address in
 * single or double form, or all read at once into an address-to-value map, and text commands can
 * return nothing, one integer, or a list of lines.
 */
namespace ClimateSyncTool;

public interface IClimateSyncClient
{
    bool IsConnected { get; }

    Task<int> ReadSingleAsync(int address, CancellationToken ct = default);
    Task<int> ReadDoubleAsync(int address, CancellationToken ct = default);
    Task<IReadOnlyDictionary<int, int>> ReadAllAsync(CancellationToken ct = default);
    Task WriteSingleAsync(int address, int value, CancellationToken ct = default);
    Task WriteDoubleAsync(int address, int value, CancellationToken ct = default);

    Task SendCommandAsync(string command, CancellationToken ct = default);
    Task<int> RequestValueAsync(string command, CancellationToken ct = default);

    /// <summary>
    /// The caller passes both a maximum line count and a timeout, giving each limit for collecting
    /// the reply to one command.
    /// </summary>
    Task<IReadOnlyList<string>> RequestLinesAsync(
        string command,
        int maxLines,
        TimeSpan timeout,
        CancellationToken ct = default);
}
