/*
 * Tests TcpSession and ClimateSyncClient against a device process on a free port: register reads
 * and writes, and the status messages that a local close and a remote close give.
 */
using System.Net.Sockets;
using System.Reflection;

namespace ClimateSyncTool.Tests;

public class TcpSessionTests
{
    [Fact]
    public async Task ReadsAndWritesRegistersOfTheDevice()
    {
        using var device = new StandInDevice();
        var (session, client) = device.Connect();
        using var _ = session;

        Assert.Equal(0, await client.ReadSingleAsync(27));
        await client.WriteSingleAsync(27, 3);
        Assert.Equal(3, await client.ReadSingleAsync(27));
        // Reading an unknown register throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.ReadSingleAsync(9999));
        Assert.True((await client.ReadAllAsync()).Count > 300);
    }

    [Fact]
    public async Task CloseIsAPlainDisconnectAndARemoteCloseIsReported()
    {
        using var device = new StandInDevice();
        var (session, client) = device.Connect();
        var statuses = new List<string>();
        session.Status += statuses.Add;

        session.Close();
        await Task.Delay(500);
        // MainForm.HandleNetworkStatusMessage reconnects on "Disconnected" and "RX error": a close says it once.
        Assert.Single(statuses, "Disconnected.");
        Assert.DoesNotContain(statuses, message => message.StartsWith("RX error"));

        var (rebooted, rebootedClient) = device.Connect();
        var lost = new TaskCompletionSource<string>();
        rebooted.Status += message =>
        {
            if (message.StartsWith("Disconnected")) lost.TrySetResult(message);
        };
        // After b the device closes the connection, which the session must report as Disconnected
        // and then mark itself closed.
        await rebootedClient.SendCommandAsync("b");
        // Fails if no Disconnected status arrives within 5 s.
        Assert.Same(lost.Task, await Task.WhenAny(lost.Task, Task.Delay(5000)));
        Assert.False(rebooted.IsOpen);

        // Closing after the remote end closed still releases the connection.
        rebooted.Close();
        // The private stream is read by reflection; CanRead is false once the stream is closed.
        var stream = (NetworkStream)typeof(TcpSession).GetField("_stream", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(rebooted)!;
        Assert.False(stream.CanRead);
    }
}
