/*
 * Runs the device program as a child process on the given port or a free loopback port, collects
 * what it prints into Log, and blocks in the constructor until the port accepts a connection.
 * Connect gives a session and client on it; Dispose kills the process.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ClimateSyncTool.Tests;

/// <summary>Starts the stand-in device (stubs/ClimateSyncDevice) on a port and stops it on Dispose.</summary>
internal sealed class StandInDevice : IDisposable
{
    private readonly Process _process;

    public StandInDevice(int? port = null)
    {
        Port = port ?? FreePort();
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClimateSyncDevice.exe");
        // Under Mono the exe is run through the mono command, with its quoted path as the first
        // argument.
        var onMono = Type.GetType("Mono.Runtime") is not null;
        _process = Process.Start(new ProcessStartInfo(onMono ? "mono" : exe, (onMono ? $"\"{exe}\" " : "") + $"--port {Port}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        _process.OutputDataReceived += (_, e) =>
        {
            // Output lines arrive on a reader thread, so adding to Log is done under a lock on the
            // list.
            lock (Log) Log.Add(e.Data ?? string.Empty);
        };
        _process.BeginOutputReadLine();

        // Tries every 100 ms; once attempt reaches 100, the 101st try about 10 s in, the filter
        // lets the SocketException escape and the constructor fails.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var probe = new TcpClient();
                probe.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException) when (attempt < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    public int Port { get; }

    /// <summary>What the device printed: connections and each command it received.</summary>
    public List<string> Log { get; } = new();

    /// <summary>A TcpSession and ClimateSyncClient on the device, joined as MainForm joins them.</summary>
    public (TcpSession Session, ClimateSyncClient Client) Connect()
    {
        var session = new TcpSession("127.0.0.1", Port);
        session.Open();
        return (session, new ClimateSyncClient(session));
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which is read and then released for the device to
        // take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited; that case is
        // ignored.
        try { _process.Kill(); } catch (InvalidOperationException) { }
        _process.WaitForExit(5000);
        _process.Dispose();
    }
}
