namespace ClimateSyncTool.Tests;

/// <summary>
/// A UiGenerator on a form's TabControl, with a TcpSession and ClimateSyncClient on the stand-in
/// device, in the order MainForm builds them (the form's binding context exists before any tab).
/// </summary>
internal sealed class DeviceUi : IDisposable
{
    private readonly Form _form = new();
    private readonly TcpSession _session;

    public DeviceUi()
    {
        Tabs = new TabControl();
        _form.Controls.Add(Tabs);
        // Forcing the handle makes Invoke onto this thread possible, and the binding context must
        // exist before any tab binds to it.
        _ = _form.Handle;
        _ = _form.BindingContext;
        (_session, Client) = Device.Connect();
        // The client is passed as a getter and read only when a tab needs it.
        Generator = new UiGenerator(Tabs, () => Client, _ => { });
    }

    public StandInDevice Device { get; } = new();
    public ClimateSyncClient Client { get; }
    public TabControl Tabs { get; }
    public UiGenerator Generator { get; }

    public TabPage Add(TabPage page)
    {
        Tabs.TabPages.Add(page);
        return page;
    }

    /// <summary>The device's own `ls` row of a zone.</summary>
    public async Task<string> ZoneRowAsync(int zone) =>
        (await Client.RequestLinesAsync("ls", 9, TimeSpan.FromSeconds(3))).Single(line => line.StartsWith($"Zone{zone} "));

    public void Dispose()
    {
        // The session is closed before the device it is connected to.
        _session.Dispose();
        Device.Dispose();
        _form.Dispose();
    }
}
