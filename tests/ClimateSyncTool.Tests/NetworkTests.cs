/*
 * Drives MainForm's network code through reflection against real sockets: a device process started
 * by StandInDevice, small listeners that answer the handshake with fixed text or stay silent, and
 * a listener that resets the connection. The helpers build an unshown form, probe loopback, put
 * the probe result into the device list and click connect, then poll until the tabs are filled
 * from the device. Within a test, whatever listens on the fixed port is stopped before the next
 * listener takes it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ClimateSyncTool.Tests;

/// <summary>
/// Scanning, probing and connecting over the network through MainForm, against the stand-in device on the tool's port 10102
/// (run inside ../shared/isolated, as CI does). The form is not shown, so it scans nothing.
/// </summary>
public class NetworkTests
{
    /// <summary>
    /// ProbeNetworkDeviceAsync returns an entry for the device list, or null when the host is not a
    /// device; this helper is only used where an entry is expected.
    /// </summary>
    private static async Task<object> ProbeAsync(MainForm form) =>
        (await Forms.CallAsync(form, "ProbeNetworkDeviceAsync", IPAddress.Loopback, CancellationToken.None))!;

    // The form as showing it makes it, without Shown (which would scan the subnets).
    internal static MainForm NewMainForm()
    {
        var form = new MainForm();
        // Creating the handle lets the form's code Invoke and BeginInvoke onto this thread, as it
        // would once the form is shown.
        _ = form.Handle;
        _ = form.BindingContext;
        return form;
    }

    // The tabs built after a connect, loaded from the stand-in (zone 1 room 18.6 °C from ls).
    private static bool Loaded(TabControl tabs) =>
        tabs.TabPages.Cast<TabPage>().All(page => page.Text != "Connecting")
        && Forms.Cell(Forms.ControlTable(Forms.Tab(tabs, "Control")), 1, 9) == "18.6 °C";

    private static async Task ConnectAsync(MainForm form)
    {
        var devices = Forms.Find<ComboBox>(form, "cmbNetworkDevices");
        // The probe result goes into the list as a scan would put it there, so connect finds a
        // selected device.
        devices.Items.Add(await ProbeAsync(form));
        devices.SelectedIndex = 0;
        Forms.Call(form, "btnConnectNetwork_Click", form, EventArgs.Empty);
        var tabs = Forms.Find<TabControl>(form, "tabs");
        // The wait also covers the logging check box, so tests start only after the Control tab is
        // fully built.
        await Forms.Until(() => Loaded(tabs) && Forms.Tab(tabs, "Control").Controls.Find("chkLoggingEnabled", true).Length == 1,
            "the connected tabs");
    }

    // A listener on the tool's port that answers the handshake with the given text, or not at all.
    private static TcpListener FakeDevice(string? reply)
    {
        // Binds the port the form probes, so the probe reaches this listener instead of a device.
        var listener = new TcpListener(IPAddress.Loopback, 10102);
        listener.Start();
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            // Reads up to 16 bytes of what the form sends first, then answers.
            await stream.ReadAsync(new byte[16], 0, 16);
            // Length counts characters; in ASCII each is one byte, so all the reply's bytes are
            // written.
            if (reply is not null)
                await stream.WriteAsync(Encoding.ASCII.GetBytes(reply), 0, reply.Length);
            // Holding the connection open for 5 s keeps a silent listener silent past the form's 2
            // s handshake limit instead of closing.
            await Task.Delay(5000);
        });
        return listener;
    }

    [Fact]
    public void ScanProbeListsTheStandInAndDropsOtherHosts() => UiThread.Run(async () =>
    {
        using var form = NewMainForm();
        using (new StandInDevice(10102))
            Assert.Equal("M1 Bench 127.0.0.1 F0:2A:2B:00:00:01", (await ProbeAsync(form)).ToString());

        // A reply with every handshake field but a different MAC is not listed: the probe gives
        // null.
        var other = FakeDevice("MAC : 00:11:22:33:44:55\r\nModbus Slave ID: 1\r\nClimateSync name: X\r\n");
        Assert.Null(await Forms.CallAsync(form, "ProbeNetworkDeviceAsync", IPAddress.Loopback, CancellationToken.None));
        other.Stop();

        // A line break before the first field is tolerated; the entry is built as for a
        // well-formed reply.
        var leadingBreak = FakeDevice("\nMAC : F0:2A:2B:00:00:02\r\nModbus Slave ID: 2\r\nClimateSync name: Attic\r\n");
        Assert.Equal("M2 Attic 127.0.0.1 F0:2A:2B:00:00:02", (await ProbeAsync(form)).ToString());
        leadingBreak.Stop();

        // A host that resets the connection before the handshake is written is no device, and no scan error.
        var resetting = new TcpListener(IPAddress.Loopback, 0);
        resetting.Start();
        using var reset = new TcpClient();
        reset.Connect(IPAddress.Loopback, ((IPEndPoint)resetting.LocalEndpoint).Port);
        // Lingering with a zero timeout makes closing the accepted socket send a reset instead of
        // a normal close.
        using (var accepted = resetting.AcceptTcpClient())
            accepted.LingerState = new LingerOption(true, 0);
        // Gives the reset time to arrive before the handshake is attempted.
        await Task.Delay(300);
        // TryHandshakeAsync is called directly on the reset stream and must return null instead of
        // throwing.
        Assert.Null(await Forms.CallAsync(form, "TryHandshakeAsync", reset.GetStream(), CancellationToken.None));
        resetting.Stop();

        var silent = FakeDevice(null);
        var started = DateTime.UtcNow;
        Assert.Null(await Forms.CallAsync(form, "ProbeNetworkDeviceAsync", IPAddress.Loopback, CancellationToken.None));
        // The 4 s bound leaves room for the connect on top of the 2 s handshake limit.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(4), "the 2 s handshake limit did not hold");
        silent.Stop();
    });

    [Fact]
    public void ScanOfTheIsolatedSubnetListsTheStandInWithinSeconds() => UiThread.Run(async () =>
    {
        // The scan probes every host of each local subnet: only ever run it in ../shared/isolated.
        var local = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
            .Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(u.Address))
            .Select(u => u.Address.ToString())
            .ToList();
        // Any other set of local addresses fails here, before a single probe is sent.
        Assert.True(local.SequenceEqual(new[] { "198.18.0.1" }), "run the tests inside ../shared/isolated, not on " + string.Join(", ", local));

        using var device = new StandInDevice(10102);
        using var form = NewMainForm();
        var started = DateTime.UtcNow;
        await Forms.CallAsync(form, "ScanNetworkDevicesAsync", false);

        // The bound is for scanning the whole subnet, not for one probe.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10), "the scan took too long");
        var devices = Forms.Find<ComboBox>(form, "cmbNetworkDevices");
        // The device is listed under its subnet address, since the scan reaches it through the
        // subnet, not through loopback.
        Assert.Equal("M1 Bench 198.18.0.1 F0:2A:2B:00:00:01", devices.Items.Cast<object>().Single().ToString());
        Assert.True(Forms.Find<Button>(form, "btnConnectNetwork").Enabled);
        await Task.Delay(500); // progress reports still queued must not overwrite the result
        Assert.Equal("Network: Found 1 device(s)", Forms.Find<Label>(form, "lblNetworkStatus").Text);
    });

    [Fact]
    public void ConnectShowsTheDeviceAndDisconnectRestoresThePlaceholders() => UiThread.Run(async () =>
    {
        using var device = new StandInDevice(10102);
        using var form = NewMainForm();
        await ConnectAsync(form);

        var tabs = Forms.Find<TabControl>(form, "tabs");
        // The firmware label joins the MAC, firmware version, slave ID and name read from the
        // connected device.
        Assert.Equal("MAC: F0:2A:2B:00:00:01    Firmware: 0.1.80.11(T)    ID: M1    Name: Bench",
            Forms.Find<Label>(form, "lblFirmwareInfo").Text);
        var control = Forms.ControlTable(Forms.Tab(tabs, "Control"));
        // Column 1 holds each zone's name: row 1 is zone 1, row 8 is zone 8.
        Assert.Equal("Lounge", Forms.Cell(control, 1, 1));
        Assert.Equal("Playroom", Forms.Cell(control, 8, 1));
        var zone1 = Forms.Tab(tabs, "Zone 1");
        Assert.Contains(UiThread.All(zone1).OfType<TextBox>(), box => box.Text == "Lounge");
        // Editors are found by their row label; their values come from the device's registers.
        Assert.Equal(21m, ((NumericUpDown)Forms.Editor(zone1, "Setpoint after power reset.")).Value);
        Assert.Equal(3950m, ((NumericUpDown)Forms.Editor(Forms.Tab(tabs, "Zone 8"), "Floor Sensor B-Value")).Value);
        Assert.Contains(UiThread.All(Forms.Tab(tabs, "Common")).OfType<TextBox>(), box => box.Text == "Bench");

        // After an export or import the connection buttons are as the connection leaves them.
        ((IDisposable)Forms.Call(form, "BeginImportSession")!).Dispose();
        // BeginImportSession returns a scope; disposing it at once must leave only Disconnect
        // Network enabled, as the network connection does.
        Assert.Equal(new[] { false, false, false, true },
            new[] { "btnConnect", "btnDisconnect", "btnConnectNetwork", "btnDisconnectNetwork" }.Select(name => Forms.Find<Button>(form, name).Enabled));

        // Disconnecting restores the placeholders: the Control tab gets its recording button back
        // and the zone tabs lose their editors.
        Forms.Call(form, "btnDisconnectNetwork_Click", form, EventArgs.Empty);

        Assert.Single(Forms.Tab(tabs, "Control").Controls.Find("btnAnalyseRecording", true));
        Assert.Empty(UiThread.All(Forms.Tab(tabs, "Zone 1")).OfType<NumericUpDown>());
        Assert.Equal("Network: Idle", Forms.Find<Label>(form, "lblNetworkStatus").Text);
    });

    [Fact]
    public void TerminalWriteShowsInItsEditorAndRebootReconnects() => UiThread.Run(async () =>
    {
        using var device = new StandInDevice(10102);
        using var form = NewMainForm();
        await ConnectAsync(form);
        var tabs = Forms.Find<TabControl>(form, "tabs");

        // This writes 25 to register 112, the register behind zone 1's power-reset setpoint, which
        // loaded as 21.
        Forms.Find<TextBox>(form, "txtCommand").Text = "WS112,25";
        Forms.Call(form, "btnSend_Click", form, EventArgs.Empty);
        await Forms.Until(() => ((NumericUpDown)Forms.Editor(Forms.Tab(tabs, "Zone 1"), "Setpoint after power reset.")).Value == 25m,
            "the written value in its editor");

        var oldControl = Forms.Tab(tabs, "Control");
        // The old Control tab being disposed shows the tabs were torn down when the reboot dropped
        // the connection.
        Forms.Call(form, "btnReboot_Click", form, EventArgs.Empty);
        await Forms.Until(() => oldControl.IsDisposed, "the reboot to drop the connection");
        // Up to 40 s: the device must come back and the form reconnect and reload on its own.
        await Forms.Until(() => Forms.Find<Label>(form, "lblNetworkStatus").Text == "Network: Connected (127.0.0.1)" && Loaded(tabs),
            "the reconnect after the reboot", 40);
        Assert.Contains("Name: Bench", Forms.Find<Label>(form, "lblFirmwareInfo").Text);
        // No other write-single command reached the device, so the reload after reconnecting wrote
        // nothing back.
        Assert.DoesNotContain(device.Log, line => line.Contains("> WS") && !line.Contains("WS112,25"));

        var reconnected = Forms.Tab(tabs, "Control");
        // Four more seconds with the same Control tab and status show the form does not reconnect
        // again once connected.
        await Task.Delay(4000);
        Assert.Same(reconnected, Forms.Tab(tabs, "Control"));
        Assert.Equal("Network: Connected (127.0.0.1)", Forms.Find<Label>(form, "lblNetworkStatus").Text);
        Forms.Call(form, "btnDisconnectNetwork_Click", form, EventArgs.Empty);
    });
}
