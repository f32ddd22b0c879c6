/*
 * Runs the main window: it lists ClimateSync devices on CH340 serial ports or by probing hosts of
 * the local IPv4 subnets on a fixed TCP port, opens an IClimateSyncSession to the chosen one and
 * hands an IClimateSyncClient to a UiGenerator that builds and fills the Control, Zone, Common and
 * Switches tabs. SetConnectionState and BuildDynamicTabs turn each connection change into enabled
 * controls and rebuilt tabs. Device lines feed the terminal and the info strip, and a dropped
 * network link is reconnected in the background under a single-entry gate. Demo mode swaps in a
 * simulated client; CSV transfer and logging use the current client, while firmware upload goes to
 * the selected COM port.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Ports;
using System.Management;
using ArduinoUploader;
using ArduinoUploader.Hardware;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ClimateSyncTool;

public partial class MainForm : Form
{

    #region Members

    /// <summary>
    /// Active client used by the tabs, CSV and logging paths. It is a ClimateSyncClient over
    /// _session, or in demo mode the same object as _demoClient, and null while disconnected.
    /// UiGenerator reads it through a lambda, so replacing it here takes effect without rebuilding
    /// the tabs.
    /// </summary>
    private IClimateSyncClient? _client;
    /// <summary>
    /// Set only by BuildDynamicTabs(connected: true) and cleared at the start of every rebuild, so
    /// null means the placeholder tabs are showing.
    /// </summary>
    private UiGenerator? _ui;
    /// <summary>
    /// Open transport, a SerialSession or TcpSession; null in demo mode and after Disconnect. Its
    /// Status and LineReceived events are wired right after it is created, before Open is called.
    /// </summary>
    private IClimateSyncSession? _session;
    /// <summary>
    /// Device name shown in the info strip and used in the export file name; "----" is the
    /// placeholder every name normaliser falls back to.
    /// </summary>
    private string _climateSyncName = "----";
    /// <summary>
    /// Zone names keyed 1 to 8 and pre-filled, so a lookup for any zone in that range never misses;
    /// ResetFirmwareInfo and TryApplyNameLines overwrite values but never change the key set.
    /// </summary>
    private readonly Dictionary<int, string> _zoneNames = Enumerable.Range(1, 8)
        .ToDictionary(zone => zone, _ => "----");
    /// <summary>
    /// Baud rate for both the serial session and the port opened during a firmware upload.
    /// </summary>
    private const int DefaultBaudRate = 9600;
    /// <summary>
    /// Created together in EnterDemoModeAsync and cleared together in ExitDemoMode; _demoData is
    /// also passed to UiGenerator.
    /// </summary>
    private DemoClimateSyncClient? _demoClient;
    private DemoClimateSyncData? _demoData;
    /// <summary>
    /// Checked before most connection actions; while true, SetConnectionState disables every
    /// hardware connection control.
    /// </summary>
    private bool _isDemoMode;
    /// <summary>
    /// Running logger; StartLoggingFromUi replaces it and StopLogging stops and clears it.
    /// </summary>
    private LoggingService? _loggingService;
    /// <summary>
    /// These controls live inside the generated Control tab, not the designer form.
    /// WireLoggingControls finds them by name after each rebuild; on the placeholder Control tab
    /// they come back null.
    /// </summary>
    private CheckBox? _chkLoggingEnabled;
    private ComboBox? _cmbLoggingInterval;
    private TextBox? _txtLogFolder;
    private Label? _lblLoggingStatus;
    private Button? _btnBrowseLogFolder;
    private Button? _btnPlayback;
    private Button? _btnAnalyseRecording;
    /// <summary>
    /// True while WireLoggingControls loads the checkbox from saved settings, so
    /// LoggingEnabledChanged ignores that programmatic change instead of starting or stopping
    /// logging.
    /// </summary>
    private bool _isWiringLoggingControls;
    /// <summary>
    /// Parameter id read once per connection by TryLoadClimateSyncIdAsync into _swaAddress.
    /// </summary>
    private const int RotaryAddressParamId = 27;
    /// <summary>
    /// TCP port used both by the scan probes and by TcpSession.
    /// </summary>
    private const int NetworkPort = 10102;
    /// <summary>
    /// Prefix a handshake MAC must start with, compared after colons are removed and ignoring case,
    /// before a scanned host is listed.
    /// </summary>
    private const string ClimateSyncOui = "F02A2B";
    /// <summary>
    /// Sent with a trailing carriage return to each probed host; the reply lines are searched for a
    /// MAC, a slave id and a name.
    /// </summary>
    private const string HandshakeCommand = "i";
    /// <summary>
    /// Filled from the "Fw. :" and "MAC :" lines the device prints, or from demo data;
    /// ResetFirmwareInfo clears both.
    /// </summary>
    private string? _firmwareVersion;
    private string? _macAddress;
    /// <summary>
    /// Raw value read for RotaryAddressParamId; the info strip, file names and logging id show it
    /// plus one, so 0 appears as "M1".
    /// </summary>
    private int? _swaAddress;
    /// <summary>
    /// Written only by SetConnectionState; many enable rules and the reconnect checks read it.
    /// </summary>
    private ConnectionKind _connectionKind = ConnectionKind.None;
    /// <summary>
    /// Cancelled and replaced at the start of each scan, and cancelled on form closing.
    /// </summary>
    private CancellationTokenSource? _networkScanCts;
    /// <summary>
    /// Cancels a pending auto-reconnect; Disconnect, ConnectNetworkDeviceAsync and form closing all
    /// cancel it.
    /// </summary>
    private CancellationTokenSource? _networkReconnectCts;
    /// <summary>
    /// Set around deliberate disconnects (manual, reboot, reconnect teardown) so the "Disconnected"
    /// status they cause does not schedule another reconnect.
    /// </summary>
    private bool _suppressNetworkReconnect;
    /// <summary>
    /// Single-entry gate; the reboot and auto-reconnect sequences run one at a time through
    /// RunExclusiveNetworkTransitionAsync.
    /// </summary>
    private readonly SemaphoreSlim _networkTransitionGate = new(1, 1);
    /// <summary>
    /// Keeps ScheduleNetworkReconnect from starting a second reconnect while one is running.
    /// </summary>
    private bool _isNetworkReconnectInProgress;
    /// <summary>
    /// Device of the current or last network connection. DisconnectNetworkSessionForReconnectAsync
    /// keeps it so reboot and reconnect know where to go; Disconnect and COM or demo connects clear
    /// it.
    /// </summary>
    private NetworkDeviceListItem? _activeNetworkDevice;
    /// <summary>
    /// Nesting count of ImportSessionScope; above zero, the tabs, terminal and connection buttons
    /// are locked.
    /// </summary>
    private int _importSessionDepth;
    /// <summary>
    /// Set first in MainForm_FormClosing; the UI update helpers check it and return, so late
    /// callbacks from sessions do nothing.
    /// </summary>
    private bool _isFormClosing;
    /// <summary>
    /// Lines waiting for the next flush; only touched on the UI thread because LogToTerminal
    /// marshals there first.
    /// </summary>
    private readonly Queue<string> _pendingTerminalLines = new();
    /// <summary>
    /// A WinForms timer, so its ticks run on the UI thread; it runs only while lines are pending.
    /// </summary>
    private readonly System.Windows.Forms.Timer _terminalFlushTimer = new();
    /// <summary>
    /// Lines arriving within the same 50 ms are appended in one AppendText call.
    /// </summary>
    private const int TerminalFlushIntervalMs = 50;
    /// <summary>
    /// Scroll positions within 2 of the maximum still count as being at the bottom.
    /// </summary>
    private const int TerminalBottomTolerance = 2;
    /// <summary>
    /// Bar selector and mask flags passed to GetScrollInfo; SifAll ORs the four flags so one call
    /// fills every field IsTerminalLogAtBottom reads.
    /// </summary>
    private const int SbVert = 1;
    private const uint SifRange = 0x0001;
    private const uint SifPage = 0x0002;
    private const uint SifPos = 0x0004;
    private const uint SifTrackPos = 0x0010;
    private const uint SifAll = SifRange | SifPage | SifPos | SifTrackPos;
    /// <summary>
    /// Message codes sent through SendMessage by GetFirstVisibleLine and RestoreFirstVisibleLine.
    /// </summary>
    private const int EmGetFirstVisibleLine = 0x00CE;
    private const int EmLineScroll = 0x00B6;

    /// <summary>
    /// Label and seconds pairs; labels are matched as text against the interval combo items, and
    /// "1m" sits at index 5, the fallback SelectLoggingInterval uses.
    /// </summary>
    private static readonly (string Label, int Seconds)[] LoggingIntervals =
    {
        ("10s", 10),
        ("20s", 20),
        ("30s", 30),
        ("40s", 40),
        ("50s", 50),
        ("1m", 60),
        ("2m", 120),
        ("5m", 300),
        ("10m", 600),
        ("15m", 900),
        ("30m", 1800)
    };

    /// <summary>
    /// How the form is connected; Demo is set only together with _isDemoMode true.
    /// </summary>
    private enum ConnectionKind
    {
        None,
        Com,
        Network,
        Demo
    }

    /// <summary>
    /// Screen classes chosen from the physical work area; only Uhd gets its own window size in
    /// GetDefaultWindowSize.
    /// </summary>
    private enum ResolutionBucket
    {
        Fhd,
        Qhd,
        Uhd
    }

    /// <summary>
    /// Work area in logical pixels, the scale (DpiX / 96) and the same area in physical pixels.
    /// </summary>
    private readonly record struct DisplayInfo(
        Size LogicalWorkArea,
        float ScaleFactor,
        Size PhysicalWorkArea);

    /// <summary>
    /// Combo item for a found network device; its ToString is the text shown in cmbNetworkDevices.
    /// </summary>
    private sealed class NetworkDeviceListItem
    {
        public NetworkDeviceListItem(IPAddress ipAddress, string macAddress, int? slaveId, string climateSyncName)
        {
            IpAddress = ipAddress;
            MacAddress = macAddress;
            SlaveId = slaveId;
            // Blank names become "----" so the list text always has a name column.
            ClimateSyncName = string.IsNullOrWhiteSpace(climateSyncName) ? "----" : climateSyncName.Trim();
        }

        public IPAddress IpAddress { get; }
        public string MacAddress { get; }
        public int? SlaveId { get; }
        public string ClimateSyncName { get; }

        public override string ToString()
        {
            var slaveLabel = $"M{SlaveId?.ToString(CultureInfo.InvariantCulture) ?? "?"}";
            return $"{slaveLabel} {ClimateSyncName} {IpAddress} {MacAddress}";
        }
    }

    /// <summary>
    /// Reported after each probe: total targets, probes finished so far, and devices found.
    /// </summary>
    private readonly record struct NetworkScanProgress(int Total, int Scanned, int Found);

    /// <summary>
    /// Parsed handshake reply; MacAddress is always set when one is returned, SlaveId may be
    /// missing.
    /// </summary>
    private readonly record struct NetworkHandshakeInfo(string MacAddress, int? SlaveId, string? ClimateSyncName);

    /// <summary>
    /// Locks the UI for the length of a CSV import or export. Creating a scope raises the depth and
    /// refreshes the locks, disposing lowers it, so nested scopes keep the lock until the outermost
    /// one ends.
    /// </summary>
    private sealed class ImportSessionScope : IDisposable
    {
        private readonly MainForm _owner;
        private bool _disposed;

        public ImportSessionScope(MainForm owner)
        {
            _owner = owner;
            _owner._importSessionDepth++;
            _owner.UpdateImportExclusiveUiState();
        }

        public void Dispose()
        {
            // A second Dispose is ignored so one scope never lowers the depth twice.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Clamped so the count never goes negative.
            _owner._importSessionDepth = Math.Max(0, _owner._importSessionDepth - 1);
            _owner.UpdateImportExclusiveUiState();
        }
    }

    /// <summary>
    /// Combo item for a serial port; the suffix marks ports that passed the CH340 name filter,
    /// which RefreshPorts sets on every port it adds.
    /// </summary>
    private sealed class PortListItem
    {
        public PortListItem(string portName)
        {
            PortName = portName;
        }

        public string PortName { get; }
        public bool IsClimateSync { get; set; }

        public override string ToString()
        {
            return IsClimateSync ? $"{PortName} (ClimateSync)" : PortName;
        }
    }

    #endregion

    #region Construction & Init

    /// <summary>
    /// Order matters: designer controls must exist before the font and tab look are touched, and
    /// RefreshPorts runs before SetConnectionState because the Connect button's enabled state is
    /// computed from cmbPorts.Enabled.
    /// </summary>
    public MainForm()
    {
        InitializeComponent();
        // Loaded from the application's base folder.
        Icon = new Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClimateSync_Config_Tool_Final.ico"));
        // Replaces the designer font with the generic monospace family at the same size.
        txtLog.Font = new Font(FontFamily.GenericMonospace, txtLog.Font.Size);
        ConfigureTabsAppearance();
        _client = null;
        _ui = null;
        _session = null;
        _demoClient = null;
        _demoData = null;
        _isDemoMode = false;
        // The flush timer is configured before anything logs; the window layout code below already
        // writes to the terminal.
        _terminalFlushTimer.Interval = TerminalFlushIntervalMs;
        _terminalFlushTimer.Tick += TerminalFlushTimer_Tick;
        // Starts with placeholder tabs, since nothing is connected yet.
        BuildDynamicTabs(connected: false);
        RefreshPorts();
        SetConnectionState(ConnectionKind.None);
        ResetFirmwareInfo();
        ApplyInitialWindowLayoutIfNeeded();
        // Closing cleanup and the first network scan are hooked last; the scan waits for Shown so
        // the window is visible while it runs.
        FormClosing += MainForm_FormClosing;
        Shown += MainForm_Shown;
    }

    #endregion

    /// <summary>
    /// Each tick flushes every queued line; the flush stops the timer once the queue is empty.
    /// </summary>
    private void TerminalFlushTimer_Tick(object? sender, EventArgs e)
    {
        FlushPendingTerminalLines();
    }

    /// <summary>
    /// Sizes and centres the window on first layout. A manual start position that already fits the
    /// work area is kept; otherwise a size is chosen from the DPI and physical resolution and
    /// centred. Example: a 1536x824 logical work area and a 1008x592 window give an offset of 264
    /// from the left and 116 from the top.
    /// </summary>
    private void ApplyInitialWindowLayoutIfNeeded()
    {
        var screen = Screen.FromControl(this);
        var logicalWorkArea = screen.WorkingArea;
        if (StartPosition == FormStartPosition.Manual && IsBoundsWithinWorkArea(Bounds, logicalWorkArea))
        {
            return;
        }

        using var graphics = CreateGraphics(); // Mono's Windows Forms has no DeviceDpi
        var scaleFactor = graphics.DpiX / 96f;
        var displayInfo = GetDisplayInfo(screen, scaleFactor);

        var defaultSize = GetDefaultWindowSize(displayInfo);
        // Math.Max keeps a window as large as the work area from starting above or left of it.
        var defaultLocation = new Point(
            logicalWorkArea.Left + Math.Max(0, (logicalWorkArea.Width - defaultSize.Width) / 2),
            logicalWorkArea.Top + Math.Max(0, (logicalWorkArea.Height - defaultSize.Height) / 2));

        // Manual is set so the computed Location is not replaced by default placement.
        StartPosition = FormStartPosition.Manual;
        Size = defaultSize;
        Location = defaultLocation;
    }

    /// <summary>
    /// Converts the logical work area to physical pixels with the scale. Example: 1536x824 at 1.25
    /// becomes 1920x1030.
    /// </summary>
    private DisplayInfo GetDisplayInfo(Screen screen, float scaleFactor)
    {
        var logicalWorkArea = screen.WorkingArea;
        var physicalWorkArea = new Size(
            (int)Math.Round(logicalWorkArea.Width * scaleFactor),
            (int)Math.Round(logicalWorkArea.Height * scaleFactor));

        LogToTerminal($"Window sizing: scaleFactor={scaleFactor:F2}");
        LogToTerminal($"Window sizing: logicalWorkArea={logicalWorkArea.Width}x{logicalWorkArea.Height}");
        LogToTerminal($"Window sizing: physicalWorkArea={physicalWorkArea.Width}x{physicalWorkArea.Height}");

        return new DisplayInfo(logicalWorkArea.Size, scaleFactor, physicalWorkArea);
    }

    /// <summary>
    /// Picks a physical target by bucket, converts it to logical pixels and clamps it to the work
    /// area. Example: Uhd at scale 2.0 gives 1900x1120 / 2 = 950x560; an Fhd screen at 1.25 gives
    /// 1260x740 / 1.25 = 1008x592.
    /// </summary>
    private Size GetDefaultWindowSize(DisplayInfo displayInfo)
    {
        var bucket = GetResolutionBucket(displayInfo.PhysicalWorkArea);
        // Qhd falls to the default arm, so it gets the same size as Fhd.
        var targetPhysicalSize = bucket switch
        {
            ResolutionBucket.Uhd => new Size(1900, 1120),
            _ => new Size(1260, 740)
        };

        var uncappedLogicalSize = new Size(
            (int)Math.Round(targetPhysicalSize.Width / displayInfo.ScaleFactor),
            (int)Math.Round(targetPhysicalSize.Height / displayInfo.ScaleFactor));

        var appliedSize = ClampToWorkArea(uncappedLogicalSize, displayInfo.LogicalWorkArea);

        LogToTerminal($"Window sizing: bucket={bucket}");
        LogToTerminal($"Window sizing: targetPhysical={targetPhysicalSize.Width}x{targetPhysicalSize.Height}");
        LogToTerminal($"Window sizing: targetLogical={uncappedLogicalSize.Width}x{uncappedLogicalSize.Height}");
        LogToTerminal($"Window sizing: appliedLogical={appliedSize.Width}x{appliedSize.Height}");

        return appliedSize;
    }

    /// <summary>
    /// Width and height must both reach a bucket's limits. Example: 3840x2080 is Uhd, 2560x1400 is
    /// Qhd, and 3840x1200 is Fhd because its height is below 1300.
    /// </summary>
    private static ResolutionBucket GetResolutionBucket(Size physicalWorkArea)
    {
        if (physicalWorkArea.Width >= 3500 && physicalWorkArea.Height >= 2000)
        {
            return ResolutionBucket.Uhd;
        }

        if (physicalWorkArea.Width >= 2400 && physicalWorkArea.Height >= 1300)
        {
            return ResolutionBucket.Qhd;
        }

        return ResolutionBucket.Fhd;
    }

    /// <summary>
    /// Shrinks by the smaller of the two ratios, keeping the aspect. Example: 2000x1000 in a
    /// 1500x1200 area uses min(0.75, 1.2) = 0.75 and gives 1500x750. A size that already fits is
    /// returned unchanged, and neither side drops below 1.
    /// </summary>
    private static Size ClampToWorkArea(Size desired, Size workArea)
    {
        if (desired.Width <= workArea.Width && desired.Height <= workArea.Height)
        {
            return desired;
        }

        var scale = Math.Min(
            workArea.Width / (double)desired.Width,
            workArea.Height / (double)desired.Height);

        return new Size(
            Math.Max(1, (int)Math.Floor(desired.Width * scale)),
            Math.Max(1, (int)Math.Floor(desired.Height * scale)));
    }

    private static bool IsBoundsWithinWorkArea(Rectangle bounds, Rectangle workArea)
    {
        return workArea.Contains(bounds);
    }

    /// <summary>
    /// False once closing has started or the form is being or has been disposed; BuildDynamicTabs
    /// and Disconnect check it before touching controls.
    /// </summary>
    private bool CanUpdateUiNow()
    {
        return !_isFormClosing && !IsDisposed && !Disposing;
    }

    /// <summary>
    /// Copies the page list first because removing pages changes the collection being walked. The
    /// designer's Firmware and Terminal pages are only detached, since BuildDynamicTabs adds them
    /// back; every other page is disposed with its controls.
    /// </summary>
    private void ClearTabPagesSafely()
    {
        var pages = this.tabs.TabPages.Cast<TabPage>().ToList();
        foreach (var page in pages)
        {
            this.tabs.TabPages.Remove(page);
            if (!ReferenceEquals(page, tabFirmware) &&
                !ReferenceEquals(page, tabTerminal))
            {
                page.Dispose();
            }
        }
    }

    #region UI Construction

    /// <summary>
    /// Rebuilds the whole tab strip: placeholders when disconnected, or a fresh UiGenerator and its
    /// pages when connected, followed by Firmware and Terminal. Indices 0 to 10 hold Control, Zone
    /// 1 to 8, Common and Switches in that order. The logging controls are looked up again at the
    /// end because the old Control tab was disposed.
    /// </summary>
    private void BuildDynamicTabs(bool connected)
    {
        if (!CanUpdateUiNow())
        {
            return;
        }

        // Remove all tabs; dynamic ones are disposed, Firmware and Terminal are kept
        ClearTabPagesSafely();

        if (tabFirmware is not null)
        {
            this.tabs.TabPages.Add(tabFirmware);
        }

        if (tabTerminal is not null)
        {
            this.tabs.TabPages.Add(tabTerminal);
        }

        _ui = null;

        // Add dynamic tabs (Control / Zones / Common / Switches)
        if (connected)
        {
            // The client is passed as a lambda so the generator always reads the current _client
            // rather than the one present now.
            _ui = new UiGenerator(this.tabs, () => _client, s => LogToTerminal(s), _demoData);
            _ui.SetTemperatureUnit(chkTempUnit.Checked);
            // Names known so far are handed over without touching controls; ApplyNamesToUi pushes
            // them once the tabs are loaded.
            _ui.SetNames(_climateSyncName, _zoneNames, applyToUi: false);
            // Inserting at 0 puts the page ahead of the re-added Firmware and Terminal pages.
            this.tabs.TabPages.Insert(0, _ui.BuildControlTab("Control"));
            for (var z = 1; z <= 8; z++)
            {
                this.tabs.TabPages.Insert(z, _ui.BuildZoneTab(z));
            }

            this.tabs.TabPages.Insert(9, _ui.BuildCommonTab("Common"));
            this.tabs.TabPages.Insert(10, _ui.BuildSwitchesTab("Switches"));
        }
        else
        {
            this.tabs.TabPages.Insert(0, BuildPlaceholderTab("Control"));
            for (var z = 1; z <= 8; z++)
            {
                this.tabs.TabPages.Insert(z, BuildPlaceholderTab($"Zone {z}"));
            }

            this.tabs.TabPages.Insert(9, BuildPlaceholderTab("Common"));
            this.tabs.TabPages.Insert(10, BuildPlaceholderTab("Switches"));
        }

        // Runs for both branches: the placeholder Control tab carries the Analyse button that
        // needs its click handler.
        WireLoggingControls();
    }

    private void ConfigureTabsAppearance()
    {
        tabs.DrawMode = TabDrawMode.Normal;
        tabs.SizeMode = TabSizeMode.Normal;
        tabs.Appearance = TabAppearance.FlatButtons;
        tabs.HotTrack = true;
        tabs.Padding = new Point(12, 6);

        // Mono's TabControl shows the wrong page when pages are inserted or removed around the
        // selected index (the tabs are rebuilt on connect); reselecting corrects it.
        if (Type.GetType("Mono.Runtime") is not null)
        {
            // BeginInvoke defers the correction until the add or remove has finished and the
            // selection has settled.
            ControlEventHandler showSelectedPage = (_, e) =>
            {
                if (e.Control is TabPage && tabs.IsHandleCreated)
                {
                    tabs.BeginInvoke(new Action(ShowOnlySelectedTabPage));
                }
            };
            tabs.ControlAdded += showSelectedPage;
            tabs.ControlRemoved += showSelectedPage;
        }
    }

    /// <summary>
    /// For each non-selected page that is still visible, selects it and back so the control hides
    /// it again; if the selected page itself is hidden, resets through -1 to force it shown.
    /// </summary>
    private void ShowOnlySelectedTabPage()
    {
        var selected = tabs.SelectedIndex;
        for (var i = 0; i < tabs.TabCount; i++)
        {
            if (i != selected && tabs.TabPages[i].Visible)
            {
                tabs.SelectedIndex = i;
                tabs.SelectedIndex = selected;
            }
        }

        if (selected >= 0 && !tabs.TabPages[selected].Visible)
        {
            tabs.SelectedIndex = -1;
            tabs.SelectedIndex = selected;
        }
    }

    private static TabPage BuildPlaceholderTab(string title)
    {
        var page = new TabPage(title);

        var content = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        var label = new Label
        {
            Text = "Select a COM port or Network device above and connect to a ClimateSync, OR use the button below to load and analyse a ClimateSync offsite JSONL record file",
            AutoSize = true,
            Anchor = AnchorStyles.None,
            Margin = new Padding(0, 16, 0, 0)
        };

        var stack = new FlowLayoutPanel
        {
            AutoSize = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Anchor = AnchorStyles.None
        };
        stack.Controls.Add(label);

        // Case is ignored here, as in WireLoggingControls and SelectControlTab, which also find
        // the Control tab by its text.
        if (title.Equals("Control", StringComparison.OrdinalIgnoreCase))
        {
            var analyseButton = new Button
            {
                Name = "btnAnalyseRecording",
                Text = "Analyse a Recording",
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 0)
            };

            stack.Controls.Add(analyseButton);
        }

        content.Controls.Add(stack);

        // Re-wraps and re-centres on every resize; the wrap width is the panel width minus 40 but
        // never below 100.
        content.Resize += (_, __) =>
        {
            label.MaximumSize = new Size(Math.Max(100, content.ClientSize.Width - 40), 0);
            CenterPlaceholderContent(content, stack);
        };

        // Applied once now as well, for the panel's initial size.
        label.MaximumSize = new Size(Math.Max(100, content.ClientSize.Width - 40), 0);
        CenterPlaceholderContent(content, stack);

        page.Controls.Add(content);
        return page;
    }

    /// <summary>
    /// Example: an 800x600 panel and a 400x100 stack give (200, 250); content larger than the panel
    /// is pinned to 0 instead of a negative offset.
    /// </summary>
    private static void CenterPlaceholderContent(Panel panel, Control content)
    {
        var x = Math.Max(0, (panel.ClientSize.Width - content.Width) / 2);
        var y = Math.Max(0, (panel.ClientSize.Height - content.Height) / 2);
        content.Location = new Point(x, y);
    }

    /// <summary>
    /// Temporary page shown while OnConnected loads data; EndLoadingUi removes it by its
    /// "Connecting" title.
    /// </summary>
    private static TabPage BuildConnectingTab()
    {
        var page = new TabPage("Connecting");
        var container = new Panel { Dock = DockStyle.Fill, Padding = new Padding(30) };
        var label = new Label
        {
            Text = "Connecting to ClimateSync...",
            Dock = DockStyle.Top,
            Height = 40,
            TextAlign = System.Drawing.ContentAlignment.MiddleCenter
        };
        var progress = new ProgressBar
        {
            Dock = DockStyle.Top,
            Height = 20,
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30
        };

        container.Controls.Add(progress);
        container.Controls.Add(label);
        page.Controls.Add(container);
        return page;
    }

    /// <summary>
    /// Reuses an existing "Connecting" page, so repeated calls never stack several.
    /// </summary>
    private void BeginLoadingUi()
    {
        var connecting = tabs.TabPages.Cast<TabPage>()
            .FirstOrDefault(p => p.Text.Equals("Connecting", StringComparison.OrdinalIgnoreCase));
        if (connecting is null)
        {
            tabs.TabPages.Insert(0, BuildConnectingTab());
            connecting = tabs.TabPages[0];
        }

        tabs.SelectedTab = connecting;
    }

    /// <summary>
    /// Walks backwards so RemoveAt does not shift pages not yet checked.
    /// </summary>
    private void EndLoadingUi()
    {
        // Remove the loading tab
        for (var i = tabs.TabPages.Count - 1; i >= 0; i--)
        {
            if (tabs.TabPages[i].Text.Equals("Connecting", StringComparison.OrdinalIgnoreCase))
            {
                tabs.TabPages.RemoveAt(i);
            }
        }

        // Select the Control tab
        var control = tabs.TabPages.Cast<TabPage>()
            .FirstOrDefault(p => p.Text.Equals("Control", StringComparison.OrdinalIgnoreCase));
        if (control is not null)
        {
            tabs.SelectedTab = control;
        }
    }

    #endregion

    #region Connection Lifecycle

    /// <summary>
    /// Runs after a real connection: waits up to 20 s for the boot message, reads the id, names and
    /// all tab values, re-wires logging controls, and always removes the Connecting page. It is
    /// async void and not awaited, so the connect handlers return while it continues on the UI
    /// thread. The _ui and _session captured here serve the boot wait and tab loading; failures are
    /// logged without a dialog.
    /// </summary>
    private async void OnConnected()
    {
        var ui = _ui;
        var session = _session;
        // Demo mode has no session, so demo loading goes through EnterDemoModeAsync instead.
        if (ui is null || session is null)
        {
            return;
        }

        BeginLoadingUi();
        try
        {
            // Wait for the device to report that it has finished booting.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            {
                try
                {
                    UpdateStatus("Waiting for device boot...");
                    // A timeout is not an error: loading continues as if boot had finished.
                    await WaitForBootAsync(session, cts.Token);
                }
                catch (OperationCanceledException)
                {
                    LogToTerminal("Boot wait timed out; proceeding anyway.");
                }
            }

            // Id and names come before tab values; tab loading is last so the logging controls it
            // fills can be wired afterwards.
            await TryLoadClimateSyncIdAsync();
            await TryLoadNamesAsync();
            await ui.LoadAllTabsAsync();
            await ui.UpdateControlTabAsync("Control");
            ApplyNamesToUi();
            WireLoggingControls();
        }
        catch (Exception ex)
        {
            ReportGlobalException(ex, "OnConnected");
        }
        finally
        {
            // Runs after a failure too, so the Connecting page never stays behind.
            EndLoadingUi();
        }
    }

    /// <summary>
    /// Completes when a received line trims to "Done" in any case, or throws when ct is cancelled.
    /// RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
    /// session's LineReceived callback. The handler is detached in finally on every path.
    /// </summary>
    private static async Task WaitForBootAsync(IClimateSyncSession session, CancellationToken ct)
    {
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Action<string> handler = line =>
        {
            if (line.Trim().Equals("Done", StringComparison.OrdinalIgnoreCase))
            {
                tcs.TrySetResult(true);
            }
        };

        session.LineReceived += handler;
        // The registration is disposed on return, so a later cancellation does nothing.
        using var reg = ct.Register(() => tcs.TrySetCanceled(ct));
        try
        {
            await tcs.Task;
        }
        finally
        {
            session.LineReceived -= handler;
        }
    }

    #endregion

    #region Logging (UI-safe)

    /// <summary>
    /// Safe logging entry point for any thread
    /// </summary>
    private void LogToTerminal(string s)
    {
        // Returns silently while closing, so lines produced during shutdown are dropped.
        if (_isFormClosing || IsDisposed || Disposing)
        {
            return;
        }

        if (InvokeRequired)
        {
            try
            {
                // Re-enters on the UI thread; the queue and timer below are only touched there.
                BeginInvoke(new Action<string>(LogToTerminal), s);
            }
            catch (InvalidOperationException)
            {
                // Form already closing/disposed: safe to ignore.
            }

            return;
        }

        // Checked again on the UI thread, as the form may have been disposed between posting and
        // running.
        if (IsDisposed || Disposing)
        {
            return;
        }

        // Lines are queued rather than appended one by one; the timer flushes them in batches.
        _pendingTerminalLines.Enqueue(s);
        if (!_terminalFlushTimer.Enabled)
        {
            _terminalFlushTimer.Start();
        }
    }

    /// <summary>
    /// Appends all queued lines in one call. If the view was at the bottom it stays pinned there;
    /// otherwise the selection and first visible line are saved before the append and restored
    /// after, so someone reading older output is not moved.
    /// </summary>
    private void FlushPendingTerminalLines()
    {
        // During shutdown the queue is dropped and the timer stopped, so ticks do not keep firing.
        if (_isFormClosing || IsDisposed || Disposing)
        {
            _terminalFlushTimer.Stop();
            _pendingTerminalLines.Clear();
            return;
        }

        if (_pendingTerminalLines.Count == 0)
        {
            _terminalFlushTimer.Stop();
            return;
        }

        // Measured before appending, since the append itself moves the scroll position.
        var wasAtBottom = IsTerminalLogAtBottom();
        var firstVisibleLine = 0;
        var selectionStart = 0;
        var selectionLength = 0;

        if (!wasAtBottom)
        {
            firstVisibleLine = GetFirstVisibleLine(txtLog);
            selectionStart = txtLog.SelectionStart;
            selectionLength = txtLog.SelectionLength;
        }

        var builder = new StringBuilder();
        while (_pendingTerminalLines.Count > 0)
        {
            builder.Append(_pendingTerminalLines.Dequeue());
            builder.Append(Environment.NewLine);
        }

        txtLog.AppendText(builder.ToString());

        if (wasAtBottom)
        {
            ScrollTerminalLogToBottom();
            return;
        }

        // The saved selection is restored only if it still lies inside the text.
        if (selectionStart <= txtLog.TextLength)
        {
            txtLog.SelectionStart = selectionStart;
            txtLog.SelectionLength = selectionLength;
        }

        RestoreFirstVisibleLine(txtLog, firstVisibleLine);
    }

    /// <summary>
    /// Reads the vertical scroll range with GetScrollInfo. The last reachable position is nMax -
    /// nPage + 1, never below nMin. Example: nMin 0, nMax 500 and nPage 40 give 461, so positions
    /// from 459 count as bottom. No handle or any failure answers true, which also keeps the
    /// SendMessage helpers unused where user32 is missing.
    /// </summary>
    private bool IsTerminalLogAtBottom()
    {
        if (!txtLog.IsHandleCreated)
        {
            return true;
        }

        var info = new ScrollInfo
        {
            cbSize = (uint)Marshal.SizeOf<ScrollInfo>(),
            fMask = SifAll
        };

        try
        {
            if (!GetScrollInfo(txtLog.Handle, SbVert, ref info))
            {
                return true;
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return true; // no user32 (Mono): keep to the plain scroll-to-bottom path
        }

        // nPage is unsigned and is cast before the subtraction.
        var maxScrollPos = info.nMax - (int)info.nPage + 1;
        maxScrollPos = Math.Max(info.nMin, maxScrollPos);

        return info.nPos >= maxScrollPos - TerminalBottomTolerance;
    }

    /// <summary>
    /// Returns 0 before the handle exists.
    /// </summary>
    private static int GetFirstVisibleLine(TextBox textBox)
    {
        if (!textBox.IsHandleCreated)
        {
            return 0;
        }

        return (int)SendMessage(textBox.Handle, EmGetFirstVisibleLine, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Scrolls by the difference between the saved and current first line. Example: saved 120 and
    /// current 95 after the append scroll 25 lines down; a difference of zero sends nothing.
    /// </summary>
    private static void RestoreFirstVisibleLine(TextBox textBox, int targetFirstVisibleLine)
    {
        if (!textBox.IsHandleCreated)
        {
            return;
        }

        var currentFirstVisibleLine = GetFirstVisibleLine(textBox);
        var delta = targetFirstVisibleLine - currentFirstVisibleLine;
        if (delta == 0)
        {
            return;
        }

        SendMessage(textBox.Handle, EmLineScroll, IntPtr.Zero, (IntPtr)delta);
    }

    /// <summary>
    /// Moving the caret to the end and scrolling to it pins the view to the newest line.
    /// </summary>
    private void ScrollTerminalLogToBottom()
    {
        txtLog.SelectionStart = txtLog.TextLength;
        txtLog.SelectionLength = 0;
        txtLog.ScrollToCaret();
    }
    #endregion

    #region Ports
    /// <summary>
    /// Lists only serial ports whose Plug and Play name contains "ch340" in any case, sorted by
    /// name. With none, a placeholder text is shown and the combo and Connect button are disabled;
    /// GetSelectedPortName treats that text as no port.
    /// </summary>
    private void RefreshPorts()
    {
        var friendlyNames = GetPortFriendlyNames();
        // Ports without a WMI name, which is every port when WMI is unavailable, are left out.
        var ports = SerialPort.GetPortNames()
            .OrderBy(name => name)
            .Where(port => friendlyNames.TryGetValue(port, out var friendly)
                           && friendly.Contains("ch340", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        cmbPorts.Items.Clear();

        if (ports.Length == 0)
        {
            cmbPorts.Items.Add("No ClimateSync ports found");
            cmbPorts.SelectedIndex = 0;
            cmbPorts.Enabled = false;
            btnConnect.Enabled = false;
            return;
        }

        foreach (var port in ports)
        {
            // Every listed port has passed the filter, so each is marked.
            var item = new PortListItem(port) { IsClimateSync = true };
            cmbPorts.Items.Add(item);
        }

        cmbPorts.SelectedIndex = 0;
        cmbPorts.Enabled = true;
        btnConnect.Enabled = true;
    }

    // Port name -> Plug and Play name (e.g. "COM3" -> "USB-SERIAL CH340 (COM3)"), read from WMI.
    private static Dictionary<string, string> GetPortFriendlyNames()
    {
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Only entries whose name contains "(COM" are queried.
            using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
            foreach (var device in searcher.Get())
            {
                var name = device["Name"]?.ToString() ?? string.Empty;
                // The port name must be in brackets at the very end of the name; the captured
                // group becomes the key, compared case-insensitively.
                var match = Regex.Match(name, @"\((COM\d+)\)\s*$", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    // A later entry for the same port overwrites an earlier one.
                    names[match.Groups[1].Value] = name;
                }
            }
        }
        catch (Exception ex) when (ex is NotImplementedException or ManagementException)
        {
            // No WMI here (Mono): no port can be recognised as a ClimateSync port.
        }

        return names;
    }

    private async void btnScanNetwork_Click(object sender, EventArgs e)
    {
        await ScanNetworkDevicesAsync(showWarnings: true);
    }

    /// <summary>
    /// Scans only outside demo mode and while disconnected; showWarnings decides whether those
    /// refusals are shown, so the silent start-up scan never pops a dialog. A running scan is
    /// cancelled first, the network controls are disabled during the scan, and the results replace
    /// the combo items.
    /// </summary>
    private async Task ScanNetworkDevicesAsync(bool showWarnings)
    {
        if (_isDemoMode)
        {
            if (showWarnings)
            {
                MessageBox.Show("Exit Demo mode before scanning for network devices.", "Demo Mode",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            return;
        }

        if (_connectionKind != ConnectionKind.None)
        {
            if (showWarnings)
            {
                MessageBox.Show("Disconnect before scanning for network devices.", "Network Scan",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            return;
        }

        // Cancels any earlier scan still running before a new token is made.
        _networkScanCts?.Cancel();
        _networkScanCts = new CancellationTokenSource();

        btnScanNetwork.Enabled = false;
        btnConnectNetwork.Enabled = false;
        cmbNetworkDevices.Enabled = false;
        cmbNetworkDevices.Items.Clear();
        UpdateNetworkStatus("Network: Scanning...");

        // Reports are posted to the UI thread and can arrive after the scan's own last status.
        var scanEnded = false;
        // Progress posts each report to the UI thread captured here, so reports can land after the
        // scan's final status; scanEnded drops those.
        var progress = new Progress<NetworkScanProgress>(p =>
        {
            if (!scanEnded)
            {
                UpdateNetworkStatus($"Network: Scanning... {p.Scanned}/{p.Total} (Found {p.Found})");
            }
        });

        try
        {
            // The result is already sorted; PopulateNetworkDevices adds it as is.
            var devices = await ScanNetworkAsync(progress, _networkScanCts.Token);
            PopulateNetworkDevices(devices);
            UpdateNetworkStatus(devices.Count == 0 ? "Network: No devices found" : $"Network: Found {devices.Count} device(s)");
        }
        catch (OperationCanceledException)
        {
            UpdateNetworkStatus("Network: Scan canceled");
        }
        catch (Exception ex)
        {
            UpdateNetworkStatus("Network: Scan failed");
            LogToTerminal("Network scan error: " + ex.Message);
        }
        finally
        {
            scanEnded = true;
            // Re-enabled only if nothing connected meanwhile.
            btnScanNetwork.Enabled = _connectionKind == ConnectionKind.None;
        }
    }

    /// <summary>
    /// Selects the first device when any exist and enables the combo and Connect button only while
    /// disconnected; an empty list keeps both disabled.
    /// </summary>
    private void PopulateNetworkDevices(IReadOnlyList<NetworkDeviceListItem> devices)
    {
        cmbNetworkDevices.Items.Clear();
        foreach (var device in devices)
        {
            cmbNetworkDevices.Items.Add(device);
        }

        if (devices.Count == 0)
        {
            cmbNetworkDevices.Enabled = false;
            btnConnectNetwork.Enabled = false;
            return;
        }

        cmbNetworkDevices.SelectedIndex = 0;
        cmbNetworkDevices.Enabled = _connectionKind == ConnectionKind.None;
        btnConnectNetwork.Enabled = _connectionKind == ConnectionKind.None;
    }

    private async Task<IReadOnlyList<NetworkDeviceListItem>> ScanNetworkAsync(
        IProgress<NetworkScanProgress> progress,
        CancellationToken ct)
    {
        var targets = GetNetworkTargets();
        var results = new ConcurrentBag<NetworkDeviceListItem>();
        var total = targets.Count;
        var scanned = 0;
        var found = 0;
        // Limits open connections; the slot is released in finally so a failing probe never holds
        // one.
        using var semaphore = new SemaphoreSlim(30);

        await Task.WhenAll(targets.Select(async ip =>
        {
            await semaphore.WaitAsync(ct);
            try
            {
                var device = await ProbeNetworkDeviceAsync(ip, ct);
                if (device is not null)
                {
                    results.Add(device);
                    // Interlocked because probes finish on different threads.
                    Interlocked.Increment(ref found);
                }
            }
            finally
            {
                var current = Interlocked.Increment(ref scanned);
                progress.Report(new NetworkScanProgress(total, current, found));
                semaphore.Release();
            }
        }).ToList());

        return results
            .OrderBy(item => item.SlaveId ?? int.MaxValue)
            .ThenBy(item => item.IpAddress.ToString())
            .ToList();
    }

    /// <summary>
    /// Collects the hosts of every up interface's IPv4 addresses that have a mask, skipping
    /// loopback; the set removes hosts shared by several interfaces, and the result is sorted as
    /// text.
    /// </summary>
    private static IReadOnlyList<IPAddress> GetNetworkTargets()
    {
        var hosts = new HashSet<IPAddress>();

        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up)
            {
                continue;
            }

            var props = ni.GetIPProperties();
            foreach (var unicast in props.UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }

                if (IPAddress.IsLoopback(unicast.Address) || unicast.IPv4Mask is null)
                {
                    continue;
                }

                foreach (var host in EnumerateNetwork(unicast.Address, unicast.IPv4Mask))
                {
                    hosts.Add(host);
                }
            }
        }

        return hosts.OrderBy(ip => ip.ToString()).ToList();
    }

    private static IEnumerable<IPAddress> EnumerateNetwork(IPAddress address, IPAddress mask)
    {
        var addr = ToUint(address);
        var m = ToUint(mask);
        var network = addr & m;
        var broadcast = network | ~m;

        // Also keeps the host count below from underflowing when there is no host range.
        if (broadcast <= network + 1)
        {
            yield break;
        }

        var hostCount = broadcast - network - 1;
        if (hostCount > 1024)
        {
            m = 0xFFFFFF00;
            network = addr & m;
            broadcast = network | 0x000000FF;
        }

        // The loop stops before broadcast, so the counter never wraps past the top of the range.
        for (var ip = network + 1; ip < broadcast; ip++)
        {
            yield return FromUint(ip);
        }
    }

    private static uint ToUint(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes);
        }

        return BitConverter.ToUInt32(bytes, 0);
    }

    /// <summary>
    /// Inverse of ToUint.
    /// </summary>
    private static IPAddress FromUint(uint value)
    {
        var bytes = BitConverter.GetBytes(value);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(bytes);
        }

        return new IPAddress(bytes);
    }

    /// <summary>
    /// Returns an item only for a host that accepts a TCP connection within 400 ms, answers the
    /// handshake with a MAC, and whose MAC starts with ClimateSyncOui; every failure returns null
    /// so the scan goes on.
    /// </summary>
    private async Task<NetworkDeviceListItem?> ProbeNetworkDeviceAsync(IPAddress ipAddress, CancellationToken ct)
    {
        using var client = new TcpClient();
        using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Linked, so a cancelled scan also stops this connect.
        connectCts.CancelAfter(TimeSpan.FromMilliseconds(400));

        try
        {
            // WaitAsync abandons the connect at the timeout; any error, including the timeout,
            // counts as no device.
            await client.ConnectAsync(ipAddress, NetworkPort).WaitAsync(connectCts.Token);
        }
        catch
        {
            return null;
        }

        if (!client.Connected)
        {
            return null;
        }

        using var stream = client.GetStream();
        // Millisecond limits for synchronous stream calls.
        stream.ReadTimeout = 1000;
        stream.WriteTimeout = 1000;

        var handshake = await TryHandshakeAsync(stream, ct);
        if (handshake is null || string.IsNullOrWhiteSpace(handshake.Value.MacAddress))
        {
            return null;
        }

        // Normalising first makes the prefix check independent of separator style and case.
        var macAddress = NormalizeMac(handshake.Value.MacAddress);
        if (!macAddress.Replace(":", string.Empty).StartsWith(ClimateSyncOui, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return new NetworkDeviceListItem(ipAddress, macAddress, handshake.Value.SlaveId, NormalizeDisplayName(handshake.Value.ClimateSyncName));
    }

    /// <summary>
    /// Sends the handshake, then reads and parses lines for up to 2 s. It stops early once a MAC, a
    /// slave id and a real name are known, or when the peer closes. Only the first MAC found on a
    /// line mentioning "MAC" and the first slave id are kept; a later name replaces an earlier one.
    /// Without a MAC the result is null.
    /// </summary>
    private async Task<NetworkHandshakeInfo?> TryHandshakeAsync(NetworkStream stream, CancellationToken ct)
    {
        using var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        handshakeCts.CancelAfter(TimeSpan.FromSeconds(2));

        var command = Encoding.ASCII.GetBytes($"{HandshakeCommand}\r");
        try
        {
            await stream.WriteAsync(command, 0, command.Length, handshakeCts.Token);
            await stream.FlushAsync(handshakeCts.Token);
        }
        catch
        {
            // A host that resets or stalls the connection is no device; the scan goes on.
            return null;
        }

        var buffer = new byte[512];
        var builder = new StringBuilder();
        string? macAddress = null;
        int? slaveId = null;
        string climateSyncName = "----";

        while (!handshakeCts.IsCancellationRequested)
        {
            int read;
            try
            {
                // The read has no token of its own, so WaitAsync is what applies the 2 s limit.
                read = await stream.ReadAsync(buffer, 0, buffer.Length).WaitAsync(handshakeCts.Token);
            }
            catch (OperationCanceledException)
            {
                // A timeout ends reading but keeps what was parsed so far.
                break;
            }
            catch
            {
                // Any other read error means the host is not usable.
                return null;
            }

            if (read <= 0)
            {
                break;
            }

            // A partial line stays in the builder until a later chunk completes it.
            builder.Append(Encoding.ASCII.GetString(buffer, 0, read));
            while (TryExtractLine(builder, out var line))
            {
                if (macAddress is null && IsMacLine(line) && TryExtractMacAddress(line, out var extractedMac))
                {
                    macAddress = extractedMac;
                }

                if (slaveId is null && TryExtractSlaveId(line, out var extractedSlaveId))
                {
                    slaveId = extractedSlaveId;
                }

                if (TryExtractClimateSyncName(line, out var extractedName))
                {
                    climateSyncName = NormalizeDisplayName(extractedName);
                }
            }

            // "----" means no real name has been seen yet, so reading goes on.
            if (macAddress is not null && slaveId is not null && climateSyncName != "----")
            {
                break;
            }
        }

        return macAddress is null ? null : new NetworkHandshakeInfo(macAddress, slaveId, climateSyncName);
    }

    /// <summary>
    /// Removes and returns the first non-empty line. Example: "\r\nMAC: x\r\nFw" hits a break at
    /// index 0, removes "\r\n", then recurses to return "MAC: x" and leaves "Fw" for later. Returns
    /// false when no break remains.
    /// </summary>
    private static bool TryExtractLine(StringBuilder buffer, out string line)
    {
        // The device may respond with CRLF, LF, or CR; split on any run of them.
        for (var i = 0; i < buffer.Length; i++)
        {
            if (buffer[i] is '\r' or '\n')
            {
                line = buffer.ToString(0, i);
                var removeLength = i + 1;
                // A run of breaks is removed with the line, so "a\r\n\r\nb\n" yields "a" and then
                // "b" with no empty line between.
                while (removeLength < buffer.Length && buffer[removeLength] is '\r' or '\n')
                {
                    removeLength++;
                }

                buffer.Remove(0, removeLength);
                // A chunk that starts with a line break holds no line before it: take the next one.
                return line.Length > 0 || TryExtractLine(buffer, out line);
            }
        }

        line = string.Empty;
        return false;
    }

    /// <summary>
    /// Finds six hex pairs separated by ":" or "-" anywhere in the line and returns them as
    /// written.
    /// </summary>
    private static bool TryExtractMacAddress(string line, out string macAddress)
    {
        macAddress = string.Empty;
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        var match = Regex.Match(line, @"([0-9A-Fa-f]{2}[:-]){5}[0-9A-Fa-f]{2}");
        if (!match.Success)
        {
            return false;
        }

        macAddress = match.Value;
        return true;
    }

    private static bool IsMacLine(string line)
    {
        return line.Contains("MAC", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Parses the number after "Modbus Slave ID:" in any case; the value is kept unshifted.
    /// </summary>
    private static bool TryExtractSlaveId(string line, out int slaveId)
    {
        slaveId = 0;
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        var match = Regex.Match(line, @"Modbus\s+Slave\s+ID:\s*(\d+)", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return false;
        }

        return int.TryParse(match.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out slaveId);
    }

    /// <summary>
    /// Upper-cases, strips everything but hex digits and rejoins pairs with colons. Example:
    /// "01-23-45-67-89-ab" becomes "01:23:45:67:89:AB". Input that does not yield exactly 12 digits
    /// is returned trimmed but otherwise unchanged.
    /// </summary>
    private static string NormalizeMac(string mac)
    {
        if (string.IsNullOrWhiteSpace(mac))
        {
            return string.Empty;
        }

        var cleaned = Regex.Replace(mac.ToUpperInvariant(), "[^0-9A-F]", string.Empty);
        if (cleaned.Length != 12)
        {
            return mac.Trim();
        }

        return string.Join(":", Enumerable.Range(0, 6).Select(i => cleaned.Substring(i * 2, 2)));
    }

    /// <summary>
    /// Matches a whole line "ClimateSync name: ..." and returns the trimmed rest, which may be
    /// empty.
    /// </summary>
    private static bool TryExtractClimateSyncName(string line, out string climateSyncName)
    {
        climateSyncName = string.Empty;
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        var match = Regex.Match(line, @"^\s*ClimateSync\s+name\s*:\s*(.*)$", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return false;
        }

        climateSyncName = match.Groups[1].Value.Trim();
        return true;
    }

    #endregion

    #region Connection State

    /// <summary>
    /// Records the connection kind and derives the connection-related enable and visibility rules
    /// from it and _isDemoMode. Demo mode locks every hardware connection control; otherwise COM
    /// and network controls are enabled only while disconnected, and each Disconnect button only
    /// for its own kind. Going to None also clears the firmware info strip.
    /// </summary>
    private void SetConnectionState(ConnectionKind kind)
    {
        _connectionKind = kind;
        var isConnected = kind != ConnectionKind.None;

        if (_isDemoMode)
        {
            cmbPorts.Enabled = false;
            btnConnect.Enabled = false;
            btnDisconnect.Enabled = false;
            btnRefreshPorts.Enabled = false;
            cmbNetworkDevices.Enabled = false;
            btnScanNetwork.Enabled = false;
            btnConnectNetwork.Enabled = false;
            btnDisconnectNetwork.Enabled = false;
            // In demo mode the Demo kind counts as connected, so CSV and the terminal stay usable
            // with the simulated client.
            btnExportCsv.Enabled = isConnected;
            btnImportCsv.Enabled = isConnected;
            btnSend.Enabled = isConnected;
            txtCommand.Enabled = isConnected;
            lblStatus.Text = isConnected ? "Status: Demo Mode" : "Status: Idle";
            btnBrowseFirmware.Enabled = false;
            btnUploadFirmware.Enabled = false;
        }
        else
        {
            var comConnected = kind == ConnectionKind.Com;
            var networkConnected = kind == ConnectionKind.Network;

            cmbPorts.Enabled = !isConnected;
            // Connect stays off when RefreshPorts disabled the combo because no port was found.
            btnConnect.Enabled = !isConnected && cmbPorts.Enabled;
            btnDisconnect.Enabled = comConnected;
            btnRefreshPorts.Enabled = !isConnected;

            // An empty device list keeps the combo and network Connect disabled even while idle.
            cmbNetworkDevices.Enabled = !isConnected && cmbNetworkDevices.Items.Count > 0;
            btnScanNetwork.Enabled = !isConnected;
            btnConnectNetwork.Enabled = !isConnected && cmbNetworkDevices.Enabled;
            btnDisconnectNetwork.Enabled = networkConnected;

            btnExportCsv.Enabled = isConnected;
            btnImportCsv.Enabled = isConnected;
            btnSend.Enabled = isConnected;
            txtCommand.Enabled = isConnected;
            lblStatus.Text = isConnected ? (comConnected ? "Status: Connected (COM)" : "Status: Connected (Network)") : "Status: Idle";
            // Outside demo these stay enabled even when disconnected, since the upload only needs
            // a selected COM port.
            btnBrowseFirmware.Enabled = true;
            btnUploadFirmware.Enabled = true;
        }

        // The Demo button and helper hide while connected or in demo; the Exit button, badge and
        // terminal caption show only in demo.
        btnDemo.Enabled = !_isDemoMode && !isConnected;
        btnDemo.Visible = !_isDemoMode && !isConnected;
        lblDemoHelper.Visible = !_isDemoMode && !isConnected;
        btnExitDemo.Visible = _isDemoMode;
        lblDemoBadge.Visible = _isDemoMode;
        lblTerminalMode.Visible = _isDemoMode;

        if (!isConnected)
        {
            ResetFirmwareInfo();
        }

        UpdateNetworkStatus(kind switch
        {
            ConnectionKind.Network => "Network: Connected" + FormatNetworkTarget(),
            ConnectionKind.Com => "Network: Idle (COM connected)",
            ConnectionKind.Demo => "Network: Idle (Demo mode)",
            _ => "Network: Idle"
        });
    }

    /// <summary>
    /// Marshals to the UI thread, then shows the text after "Status: ". The bare word "Connected"
    /// is expanded by kind. Example: with a COM connection it shows "Status: Connected (COM)"; in
    /// demo mode it stays "Status: Connected".
    /// </summary>
    private void UpdateStatus(string status)
    {
        if (_isFormClosing || IsDisposed || Disposing)
        {
            return;
        }

        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action<string>(UpdateStatus), status);
            }
            catch (InvalidOperationException)
            {
                // Form already closing/disposed: safe to ignore.
            }

            return;
        }

        var statusLabel = status;
        if (status.Equals("Connected", StringComparison.OrdinalIgnoreCase))
        {
            statusLabel = _connectionKind switch
            {
                ConnectionKind.Com => "Connected (COM)",
                ConnectionKind.Network => "Connected (Network)",
                _ => status
            };
        }

        lblStatus.Text = $"Status: {statusLabel}";
    }

    /// <summary>
    /// Same thread handling as UpdateStatus, but the text is shown exactly as given.
    /// </summary>
    private void UpdateNetworkStatus(string status)
    {
        if (_isFormClosing || IsDisposed || Disposing)
        {
            return;
        }

        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action<string>(UpdateNetworkStatus), status);
            }
            catch (InvalidOperationException)
            {
                // Form already closing/disposed: safe to ignore.
            }

            return;
        }

        lblNetworkStatus.Text = status;
    }

    /// <summary>
    /// Reacts to TcpSession status messages by prefix: "Connected" refreshes the label with the IP,
    /// while "Disconnected" and "RX error" also request a reconnect. Other messages change nothing
    /// here.
    /// </summary>
    private void HandleNetworkStatusMessage(string message)
    {
        if (message.StartsWith("Connected", StringComparison.OrdinalIgnoreCase))
        {
            UpdateNetworkStatus("Network: Connected" + FormatNetworkTarget());
            return;
        }

        if (message.StartsWith("Disconnected", StringComparison.OrdinalIgnoreCase))
        {
            UpdateNetworkStatus("Network: Disconnected");
            ScheduleNetworkReconnect(message);
            return;
        }

        if (message.StartsWith("RX error", StringComparison.OrdinalIgnoreCase))
        {
            UpdateNetworkStatus("Network: " + message);
            ScheduleNetworkReconnect(message);
            return;
        }
    }

    private string FormatNetworkTarget()
    {
        if (_activeNetworkDevice is null)
        {
            return string.Empty;
        }

        return $" ({_activeNetworkDevice.IpAddress})";
    }

    #endregion

    #region Connection Events

    private void btnRefreshPorts_Click(object sender, EventArgs e)
    {
        RefreshPorts();
    }

    /// <summary>
    /// Opens a COM session on the selected port. An open network session can be replaced after
    /// confirmation; an open COM session is refused. Events are wired before Open so early output
    /// is not missed, and state is set before the tabs are built so OnConnected finds _ui and
    /// _session ready. On failure the placeholder tabs and idle state return.
    /// </summary>
    private void btnConnect_Click(object sender, EventArgs e)
    {
        if (_isDemoMode)
        {
            MessageBox.Show("Exit Demo mode before connecting to hardware.", "Demo Mode",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (_session is not null && _session.IsOpen)
        {
            if (_connectionKind == ConnectionKind.Network)
            {
                var switchConfirm = MessageBox.Show("A Network connection is active. Disconnect and connect via COM instead?",
                    "Connect", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (switchConfirm != DialogResult.Yes)
                {
                    return;
                }

                // Disconnect runs synchronously here on the UI thread, so the old session is gone
                // before the new one opens.
                Disconnect();
            }
            else
            {
                MessageBox.Show("Already connected.", "Connect", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }

        var portName = GetSelectedPortName();

        if (string.IsNullOrWhiteSpace(portName))
        {
            MessageBox.Show("Please select a valid COM port.", "Connect", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // Disposes any session left over, such as one that is no longer open.
            _session?.Dispose();
            _session = new SerialSession(portName, DefaultBaudRate);
            _session.Status += msg =>
            {
                LogToTerminal(msg);
                UpdateStatus(msg);
            };
            _session.LineReceived += line =>
            {
                LogToTerminal(line);
                // Each line may also update the info strip when it matches a known line.
                TryUpdateFirmwareInfo(line);
            };
            // Cleared before Open so values from an earlier device do not carry over.
            ResetFirmwareInfo();

            _session.Open();
            _client = new ClimateSyncClient(_session);
            _activeNetworkDevice = null;
            SetConnectionState(ConnectionKind.Com);
            BuildDynamicTabs(connected: true);
            // Not awaited; loading continues after this handler returns.
            OnConnected();
        }
        catch (Exception ex)
        {
            LogToTerminal("Connection error: " + ex.Message);
            UpdateStatus("Error");
            MessageBox.Show($"Failed to connect to {portName}: {ex.Message}", "Connect", MessageBoxButtons.OK,
                MessageBoxIcon.Error);

            BuildDynamicTabs(connected: false);
            SetConnectionState(ConnectionKind.None);
        }
    }

    private void btnDisconnect_Click(object sender, EventArgs e)
    {
        Disconnect();
    }

    /// <summary>
    /// Mirrors the COM connect: an open COM session can be replaced after confirmation, and the
    /// selected item must be a scanned device.
    /// </summary>
    private async void btnConnectNetwork_Click(object sender, EventArgs e)
    {
        if (_isDemoMode)
        {
            MessageBox.Show("Exit Demo mode before connecting to hardware.", "Demo Mode",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (_session is not null && _session.IsOpen)
        {
            if (_connectionKind == ConnectionKind.Com)
            {
                var switchConfirm = MessageBox.Show("A COM connection is active. Disconnect and connect via Network instead?",
                    "Connect", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (switchConfirm != DialogResult.Yes)
                {
                    return;
                }

                Disconnect();
            }
            else
            {
                MessageBox.Show("Already connected.", "Connect", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
        }

        // The type pattern also rejects an empty selection.
        if (cmbNetworkDevices.SelectedItem is not NetworkDeviceListItem selected)
        {
            MessageBox.Show("Please select a network device.", "Connect", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        await ConnectNetworkDeviceAsync(selected, showErrors: true);
    }

    private void btnDisconnectNetwork_Click(object sender, EventArgs e)
    {
        Disconnect();
    }

    /// <summary>
    /// Opens in the folder of the current path when that folder exists; choosing a file updates the
    /// status text.
    /// </summary>
    private void btnBrowseFirmware_Click(object sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "Hex files (*.hex)|*.hex|All files (*.*)|*.*",
            Title = "Select Firmware (.hex)"
        };

        if (!string.IsNullOrWhiteSpace(txtFirmwarePath.Text))
        {
            var directory = Path.GetDirectoryName(txtFirmwarePath.Text);
            if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
            {
                dialog.InitialDirectory = directory;
            }
        }

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            txtFirmwarePath.Text = dialog.FileName;
            lblFirmwareStatus.Text = "Ready to update firmware.";
        }
    }

    /// <summary>
    /// Uploads a .hex file through the selected COM port. Refused in demo mode, without an existing
    /// file or without a port; an open session of either kind must be disconnected first. Browse
    /// and upload buttons are off during the upload and come back in finally.
    /// </summary>
    private async void btnUploadFirmware_Click(object sender, EventArgs e)
    {
        if (_isDemoMode)
        {
            MessageBox.Show("Firmware updates are unavailable in Demo mode.", "Firmware Update",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var filePath = txtFirmwarePath.Text.Trim();
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            MessageBox.Show("Please select a valid .hex firmware file.", "Firmware Update", MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        var portName = GetSelectedPortName();
        if (string.IsNullOrWhiteSpace(portName))
        {
            MessageBox.Show("Please select a valid COM port before updating.", "Firmware Update",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (_session is not null && _session.IsOpen)
        {
            var confirm = MessageBox.Show("The device must be disconnected to update firmware. Disconnect now?",
                "Firmware Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            Disconnect();
        }

        btnBrowseFirmware.Enabled = false;
        btnUploadFirmware.Enabled = false;
        lblFirmwareStatus.Text = "Updating firmware...";
        UpdateStatus("Updating firmware");

        try
        {
            LogToTerminal("Firmware update started for " + portName + " using " + Path.GetFileName(filePath));
            LogToTerminal("Step 1/3: Opening COM port...");
            // Opening the port first makes an unavailable port fail here, at a clearly logged
            // step.
            using var port = new SerialPort(portName, DefaultBaudRate);
            port.Open();
            LogToTerminal("Step 1/3: COM port opened successfully.");
            try
            {
                // Task.Run keeps the blocking upload off the UI thread.
                await Task.Run(() =>
                {
                    LogToTerminal("Step 2/3: Uploading firmware...");
                    var uploader = new ArduinoSketchUploader(
                        new ArduinoSketchUploaderOptions
                        {
                            FileName = filePath,
                            PortName = portName,
                            ArduinoModel = ArduinoModel.Mega2560
                        });
                    // The form's handle on the port is closed before the upload; the uploader is
                    // given only the port name.
                    port.Close();
                    uploader.UploadSketch();
                });
            }
            finally
            {
                // Closing again in finally covers a failure before the close inside the task.
                port.Close();
                LogToTerminal("Step 3/3: COM port closed.");
            }

            LogToTerminal("Firmware upload completed.");
            lblFirmwareStatus.Text = "Firmware update completed successfully.";
            UpdateStatus("Firmware update complete");
        }
        catch (Exception ex)
        {
            lblFirmwareStatus.Text = "Firmware update failed. Check the terminal for details.";
            LogToTerminal("Firmware update failed: " + ex.Message);
            UpdateStatus("Firmware update failed");
            MessageBox.Show("Firmware update failed: " + ex.Message, "Firmware Update", MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            // In demo mode SetConnectionState keeps these disabled, so they are not turned back
            // on.
            if (!_isDemoMode)
            {
                btnBrowseFirmware.Enabled = true;
                btnUploadFirmware.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Exports all settings to a chosen CSV file. The import scope locks the UI and suspends
    /// generated-tab communication during the export so no other traffic interleaves. Identity
    /// fields are passed along for the file.
    /// </summary>
    private async void btnExportCsv_Click(object sender, EventArgs e)
    {
        if (_client is null || !_client.IsConnected)
        {
            MessageBox.Show("Please connect to a ClimateSync device before exporting.", "Export CSV",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using var dialog = new SaveFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            FileName = GetExportCsvFileName()
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            using var importSession = BeginImportSession();
            btnExportCsv.Enabled = false;
            UpdateStatus("Exporting...");
            var deviceInfo = new CsvSettingsSerializer.DeviceInfo(
                _macAddress,
                _firmwareVersion,
                _swaAddress,
                _climateSyncName,
                _zoneNames);
            // LogToTerminal is passed as the progress sink.
            await CsvSettingsSerializer.ExportAsync(dialog.FileName, _client, LogToTerminal, deviceInfo);
            MessageBox.Show("Settings exported successfully.", "Export CSV", MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to export settings: {ex.Message}", "Export CSV", MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            // UpdateStatus expands "Connected" into the kind-specific text.
            UpdateStatus("Connected");
            btnExportCsv.Enabled = _client is not null && _client.IsConnected;
        }
    }

    /// <summary>
    /// Builds "&lt;MAC without colons&gt;-M&lt;id+1&gt;-&lt;name&gt;-&lt;stamp&gt;.csv". Example:
    /// MAC "01:23:45:67:89:AB", raw id 0 and name "Office" give "0123456789AB-M1-Office-" followed
    /// by the yyyyMMdd-HHmm stamp. Missing parts become "UnknownMAC", "M?" and
    /// "UnknownClimateSync".
    /// </summary>
    private string GetExportCsvFileName()
    {
        var macSegment = (_macAddress ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(macSegment))
        {
            macSegment = "UnknownMAC";
        }
        macSegment = macSegment.Replace(":", string.Empty);

        var idSegment = _swaAddress is int id ? $"M{id + 1}" : "M?";

        var nameSegment = SanitizeFileNameSegment(_climateSyncName, "UnknownClimateSync");
        var dateSegment = DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture);
        return $"{macSegment}-{idSegment}-{nameSegment}-{dateSegment}.csv";
    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with "_"; a blank value uses the
    /// fallback.
    /// </summary>
    private static string SanitizeFileNameSegment(string value, string fallback)
    {
        var text = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        foreach (var c in Path.GetInvalidFileNameChars())
        {
            text = text.Replace(c, '_');
        }

        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }

    private bool IsImportSessionActive => _importSessionDepth > 0;

    private IDisposable BeginImportSession()
    {
        return new ImportSessionScope(this);
    }

    /// <summary>
    /// Applies the import lock to every control it covers. Connect and Disconnect buttons are
    /// recomputed with the same rules SetConnectionState uses, so ending the session restores them
    /// for the current connection.
    /// </summary>
    private void UpdateImportExclusiveUiState()
    {
        var isSessionActive = IsImportSessionActive;

        _ui?.SetCommunicationSuspended(isSessionActive);

        tabs.Enabled = !isSessionActive;
        txtCommand.Enabled = !isSessionActive;
        btnSend.Enabled = !isSessionActive;
        btnFactoryReset.Enabled = !isSessionActive;
        btnReboot.Enabled = !isSessionActive;

        // Keep connection and session controls locked while an import is running,
        // including demo mode, until the session scope is disposed.
        btnExportCsv.Enabled = !isSessionActive && _client is not null && _client.IsConnected;
        btnImportCsv.Enabled = !isSessionActive && _client is not null && _client.IsConnected;
        // As SetConnectionState leaves them for the current connection.
        btnConnect.Enabled = !isSessionActive && !_isDemoMode && _connectionKind == ConnectionKind.None && cmbPorts.Enabled;
        btnConnectNetwork.Enabled = !isSessionActive && !_isDemoMode && _connectionKind == ConnectionKind.None && cmbNetworkDevices.Enabled;
        btnDisconnect.Enabled = !isSessionActive && !_isDemoMode && _connectionKind == ConnectionKind.Com;
        btnDisconnectNetwork.Enabled = !isSessionActive && !_isDemoMode && _connectionKind == ConnectionKind.Network;
        btnDemo.Enabled = !isSessionActive;
        btnExitDemo.Enabled = !isSessionActive;
    }

    /// <summary>
    /// Imports settings from a chosen CSV after confirmation, under the import lock. The using
    /// scope ends when the try block is left, before finally runs, so the name reload and tab
    /// refresh in finally are not blocked by the import check; they run after a failed import too,
    /// showing what the device now holds.
    /// </summary>
    private async void btnImportCsv_Click(object sender, EventArgs e)
    {
        if (_client is null || !_client.IsConnected)
        {
            MessageBox.Show("Please connect to a ClimateSync device before importing.", "Import CSV",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        using var dialog = new OpenFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*"
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        var proceed = MessageBox.Show(
            "Importing will overwrite the current device settings. Do you want to continue?",
            "Import CSV",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        if (proceed != DialogResult.Yes)
        {
            return;
        }

        try
        {
            using var importSession = BeginImportSession();
            btnImportCsv.Enabled = false;
            UpdateStatus("Importing...");
            var result = await CsvSettingsSerializer.ImportAsync(dialog.FileName, _client, LogToTerminal);
            MessageBox.Show(
                $"Import complete.\n\nRows processed: {result.RowsProcessed}\nValues applied: {result.ValuesApplied}\nSkipped: {result.RowsSkipped}",
                "Import CSV",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to import settings: {ex.Message}", "Import CSV", MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        finally
        {
            UpdateStatus("Connected");
            btnImportCsv.Enabled = _client is not null && _client.IsConnected;
            if (_client is not null && _client.IsConnected)
            {
                // TryLoadNamesAsync returns at once while an import session is active; the scope
                // has closed by now.
                await TryLoadNamesAsync();
                if (_ui is not null)
                {
                    await _ui.LoadAllTabsAsync();
                }
            }
        }
    }

    private async void btnSend_Click(object sender, EventArgs e)
    {
        await SendTerminalCommandAsync();
    }

    /// <summary>
    /// After confirmation sends "default" and waits 10 s. Over the network the reboot sequence
    /// follows, dropping and re-creating the session; otherwise "b" is sent, the boot message
    /// awaited, then "l" with a full tab reload.
    /// </summary>
    private async void btnFactoryReset_Click(object sender, EventArgs e)
    {
        var confirm = MessageBox.Show(
            "WARNING - this action will restore all configuration settings to factory default.\n\nConfirm that you understand this will set all configuration parameters to factory default.",
            "Factory Reset",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);

        if (confirm != DialogResult.Yes)
        {
            return;
        }

        // Outside demo, a network link must be re-created after the reboot, so it takes
        // RunNetworkRebootSequenceAsync instead of waiting for boot on the same session.
        if (_connectionKind == ConnectionKind.Network && !_isDemoMode)
        {
            await RunTerminalActionAsync(async () =>
            {
                await ExecuteTerminalCommandAsync("default", refreshAfterWrite: false);
                await Task.Delay(TimeSpan.FromSeconds(10));
                await RunNetworkRebootSequenceAsync();
            });
            return;
        }

        await RunTerminalActionAsync(async () =>
        {
            await ExecuteTerminalCommandAsync("default", refreshAfterWrite: false);
            await Task.Delay(TimeSpan.FromSeconds(10));
            await ExecuteTerminalCommandAsync("b", refreshAfterWrite: false);
            await WaitForBootIfPossibleAsync();
            await ExecuteTerminalCommandAsync("l", refreshAfterWrite: true);
        });
    }

    /// <summary>
    /// Network connections use the reboot sequence with reconnect; COM and demo send "b", wait for
    /// boot where a session exists, then "l" with a tab reload.
    /// </summary>
    private async void btnReboot_Click(object sender, EventArgs e)
    {
        if (_connectionKind == ConnectionKind.Network && !_isDemoMode)
        {
            await RunTerminalActionAsync(RunNetworkRebootSequenceAsync);
            return;
        }

        await RunTerminalActionAsync(async () =>
        {
            await ExecuteTerminalCommandAsync("b", refreshAfterWrite: false);
            await WaitForBootIfPossibleAsync();
            await ExecuteTerminalCommandAsync("l", refreshAfterWrite: true);
        });
    }

    /// <summary>
    /// Enter sends the command; suppressing the key press keeps the text box from acting on it.
    /// </summary>
    private async void txtCommand_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            e.SuppressKeyPress = true;
            await SendTerminalCommandAsync();
        }
    }

    #endregion

    /// <summary>
    /// Wraps terminal actions with state management and exception handling.
    /// Ensures the action buttons are disabled while the action runs.
    /// Cancellations and expected IO errors are logged, not shown to the user.
    /// </summary>
    private async Task RunTerminalActionAsync(Func<Task> action)
    {
        // Demo actions run directly, without the button lock or the error handling below.
        if (_isDemoMode)
        {
            await action();
            return;
        }

        if (_session is null || !_session.IsOpen)
        {
            LogToTerminal("Not connected.");
            return;
        }

        // Both action buttons are off while an action runs and come back in finally, whatever the
        // outcome.
        btnFactoryReset.Enabled = false;
        btnReboot.Enabled = false;
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            LogToTerminal("Network action cancelled (expected during reconnect/disconnect).");
        }
        catch (IOException ex)
        {
            LogToTerminal("Network I/O error (treated as disconnect): " + ex.Message);
            UpdateNetworkStatus("Network: Disconnected");
        }
        catch (SocketException ex)
        {
            LogToTerminal("Socket error (treated as disconnect): " + ex.Message);
            UpdateNetworkStatus("Network: Disconnected");
        }
        catch (InvalidOperationException ex)
        {
            LogToTerminal("Operation interrupted: " + ex.Message);
        }
        catch (Exception ex)
        {
            ReportGlobalException(ex, "Terminal action", showDialog: true);
        }
        finally
        {
            btnFactoryReset.Enabled = true;
            btnReboot.Enabled = true;
        }
    }

    /// <summary>
    /// Sends the typed command. Refused during an import; in demo mode it goes to the simulated
    /// handler. On a real session, a recognised WS or WD write refreshes that address in the tabs.
    /// The text is cleared only after a successful send.
    /// </summary>
    private async Task SendTerminalCommandAsync()
    {
        if (IsImportSessionActive)
        {
            LogToTerminal("Import in progress: terminal commands are temporarily disabled.");
            return;
        }

        var text = txtCommand.Text.Trim();
        if (text.Length == 0)
        {
            return;
        }

        if (_isDemoMode)
        {
            txtCommand.Clear();
            txtCommand.Focus();
            await HandleDemoTerminalCommandAsync(text);
            return;
        }

        if (_session is null || !_session.IsOpen)
        {
            LogToTerminal("Not connected.");
            return;
        }

        try
        {
            _session.SendCommand(text);
            txtCommand.Clear();
            txtCommand.Focus();
            if (_ui is not null && TryParseWriteCommand(text, out var writeAddress))
            {
                await _ui.RefreshAddressAsync(writeAddress);
            }
        }
        catch (Exception ex)
        {
            LogToTerminal("Send error: " + ex.Message);
        }
    }

    /// <summary>
    /// Sends one step of an action sequence. During an import it returns without error, so the
    /// sequence continues with blocked steps. With refreshAfterWrite all tabs are reloaded and the
    /// logging controls looked up again. Send errors are logged and rethrown so the sequence stops.
    /// </summary>
    private async Task ExecuteTerminalCommandAsync(string command, bool refreshAfterWrite)
    {
        if (IsImportSessionActive)
        {
            LogToTerminal("Import in progress: command blocked.");
            return;
        }

        if (_isDemoMode)
        {
            await HandleDemoTerminalCommandAsync(command);
            if (refreshAfterWrite && _ui is not null)
            {
                await _ui.LoadAllTabsAsync();
                await _ui.UpdateControlTabAsync("Control");
                WireLoggingControls();
            }

            return;
        }

        if (_session is null || !_session.IsOpen)
        {
            LogToTerminal("Not connected.");
            return;
        }

        try
        {
            _session.SendCommand(command);
            if (refreshAfterWrite && _ui is not null)
            {
                await _ui.LoadAllTabsAsync();
                await _ui.UpdateControlTabAsync("Control");
                WireLoggingControls();
            }
        }
        catch (Exception ex)
        {
            LogToTerminal("Send error: " + ex.Message);
            // The caller's sequence (reset, reboot, reload) stops here; RunTerminalActionAsync reports it.
            throw;
        }
    }

    /// <summary>
    /// Waits up to 30 s for "Done"; without an open session, as in demo mode, it returns at once.
    /// </summary>
    private async Task WaitForBootIfPossibleAsync()
    {
        if (_session is null || !_session.IsOpen)
        {
            return;
        }

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await WaitForBootAsync(_session, cts.Token);
        }
        catch (OperationCanceledException)
        {
            LogToTerminal("Boot wait timed out; proceeding anyway.");
        }
    }

    /// <summary>
    /// Closes the current connection from any thread. Demo mode is left through ExitDemoMode. For
    /// network links reconnect is suppressed and cancelled before disposal, so the "Disconnected"
    /// status disposal raises starts no new connect. Finally always stops logging and clears
    /// session, client and device, and rebuilds the UI only when the form is not closing.
    /// </summary>
    private void Disconnect()
    {
        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(Disconnect));
            }
            catch (InvalidOperationException)
            {
                // Form already closing/disposed: safe to ignore.
            }

            return;
        }

        try
        {
            if (_isDemoMode)
            {
                ExitDemoMode();
                return;
            }

            if (_connectionKind == ConnectionKind.Network)
            {
                _suppressNetworkReconnect = true;
                _networkReconnectCts?.Cancel();
            }

            _session?.Dispose();
        }
        catch (Exception ex)
        {
            LogToTerminal("Disconnect error: " + ex.Message);
        }
        finally
        {
            StopLogging();
            _session = null;
            _client = null;
            _activeNetworkDevice = null;

            if (CanUpdateUiNow())
            {
                BuildDynamicTabs(connected: false);
                SetConnectionState(ConnectionKind.None);
            }
            // Cleared at the end; a reconnect request still queued will find _connectionKind None
            // and return.
            _suppressNetworkReconnect = false;
        }
    }

    /// <summary>
    /// Runs fire-and-forget background tasks with exception logging.
    /// Used for network reconnect.
    /// Expected cancellations are logged, unexpected exceptions are reported.
    /// </summary>
    private void StartBackgroundTask(Func<Task> taskFactory, string operationName)
    {
        // The factory runs synchronously on the calling thread, so an async method started here
        // runs on that thread up to its first await; a throw before any task exists is reported at
        // once.
        Task task;
        try
        {
            task = taskFactory();
        }
        catch (Exception ex)
        {
            ReportGlobalException(ex, operationName);
            return;
        }

        // The continuation runs on the thread pool, so it only calls helpers that marshal to the
        // UI thread themselves.
        _ = task.ContinueWith(
            t =>
            {
                if (t.IsCanceled)
                {
                    LogToTerminal(operationName + " cancelled (expected).");
                    return;
                }

                if (t.Exception is null)
                {
                    return;
                }

                // Faults are unwrapped so a cancellation wrapped in an AggregateException is still
                // logged as expected.
                var ex = t.Exception.GetBaseException();
                if (ex is OperationCanceledException)
                {
                    LogToTerminal(operationName + " cancelled (expected).");
                }
                else
                {
                    ReportGlobalException(ex, operationName);
                }
            },
            TaskScheduler.Default);
    }

    /// <summary>
    /// Acquires the network transition gate and runs the transition logic.
    /// Prevents races between manual connect/disconnect and
    /// automatic reconnect operations by serializing access.
    /// </summary>
    private async Task<T> RunExclusiveNetworkTransitionAsync<T>(string operationName, Func<Task<T>> action)
    {
        // The gate is not reentrant: an action that called RunExclusiveNetworkTransitionAsync
        // again would wait on itself forever.
        await _networkTransitionGate.WaitAsync();
        try
        {
            LogToTerminal("Network transition start: " + operationName);
            return await action();
        }
        finally
        {
            LogToTerminal("Network transition end: " + operationName);
            _networkTransitionGate.Release();
        }
    }

    /// <summary>
    /// Adapts an action without a result to the generic overload by returning null.
    /// </summary>
    private Task RunExclusiveNetworkTransitionAsync(string operationName, Func<Task> action)
    {
        return RunExclusiveNetworkTransitionAsync(operationName, async () =>
        {
            await action();
            return (object?)null;
        });
    }

    /// <summary>
    /// Runs the action on the UI thread and returns a task that completes once it has run. If the
    /// form is disposed, or posting fails because the handle is gone, the task completes without
    /// running it; an exception in the action faults the task.
    /// </summary>
    private Task RunOnUiThreadAsync(Action action)
    {
        if (IsDisposed || Disposing)
        {
            return Task.CompletedTask;
        }

        if (InvokeRequired)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (!IsDisposed && !Disposing)
                        {
                            action();
                        }

                        tcs.TrySetResult(true);
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                }));
            }
            catch (InvalidOperationException)
            {
                tcs.TrySetResult(true);
            }

            return tcs.Task;
        }

        action();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Teardown for reboot and reconnect: like Disconnect, but it leaves _activeNetworkDevice set
    /// because the caller reconnects to it next, and it leaves the suppression flag to the caller.
    /// </summary>
    private Task DisconnectNetworkSessionForReconnectAsync()
    {
        return RunOnUiThreadAsync(() =>
        {
            try
            {
                _session?.Dispose();
            }
            catch (Exception ex)
            {
                LogToTerminal("Disconnect error: " + ex.Message);
            }
            finally
            {
                StopLogging();
                _session = null;
                _client = null;
                BuildDynamicTabs(connected: false);
                SetConnectionState(ConnectionKind.None);
            }
        });
    }

    /// <summary>
    /// Reboots a network device and reconnects: sends "b", waits 1 s, tears the session down, waits
    /// 5 s, then connects to the same device. Reconnect is suppressed for the whole sequence so the
    /// dropped link starts no second connect.
    /// </summary>
    private async Task RunNetworkRebootSequenceAsync()
    {
        if (_activeNetworkDevice is null)
        {
            LogToTerminal("No network device selected.");
            return;
        }

        await RunExclusiveNetworkTransitionAsync("reboot", async () =>
        {
            _suppressNetworkReconnect = true;
            try
            {
                LogToTerminal("Network reboot sequence: sending reboot command.");
                await ExecuteTerminalCommandAsync("b", refreshAfterWrite: false);
                await Task.Delay(TimeSpan.FromSeconds(1));

                LogToTerminal("Network reboot sequence: disconnecting session.");
                await DisconnectNetworkSessionForReconnectAsync();
                await Task.Delay(TimeSpan.FromSeconds(5));

                LogToTerminal("Network reboot sequence: reconnecting.");
                // Still set, because DisconnectNetworkSessionForReconnectAsync keeps it.
                var reconnected = await ConnectNetworkDeviceAsync(_activeNetworkDevice, showErrors: false);
                if (!reconnected)
                {
                    UpdateNetworkStatus("Network: Disconnected");
                }
            }
            finally
            {
                _suppressNetworkReconnect = false;
            }
        });
    }

    /// <summary>
    /// Entry for "Disconnected" and "RX error" messages. Marshals to the UI thread and starts a
    /// reconnect only for a live network connection outside demo that is not being closed on
    /// purpose, and only when none is already running.
    /// </summary>
    private void ScheduleNetworkReconnect(string reason)
    {
        if (IsDisposed || Disposing)
        {
            return;
        }

        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action<string>(ScheduleNetworkReconnect), reason);
            }
            catch (InvalidOperationException)
            {
                // Form already closing/disposed: safe to ignore.
            }

            return;
        }

        if (_suppressNetworkReconnect || _isDemoMode || _activeNetworkDevice is null)
        {
            return;
        }

        if (_connectionKind != ConnectionKind.Network)
        {
            return;
        }

        if (_isNetworkReconnectInProgress)
        {
            return;
        }

        StartBackgroundTask(() => AttemptNetworkReconnectAsync(_activeNetworkDevice, reason), "network reconnect");
    }

    /// <summary>
    /// Reconnects after a drop: waits 2 s, tears down the session and connects again, all inside
    /// the transition gate. The in-progress flag is set before the first await, so further drop
    /// messages meanwhile are ignored. Cancelling the delay, from Disconnect or form closing,
    /// abandons the attempt.
    /// </summary>
    private async Task AttemptNetworkReconnectAsync(NetworkDeviceListItem device, string reason)
    {
        _networkReconnectCts?.Cancel();
        _networkReconnectCts = new CancellationTokenSource();

        _isNetworkReconnectInProgress = true;
        try
        {
            await RunExclusiveNetworkTransitionAsync("auto-reconnect", async () =>
            {
                UpdateNetworkStatus("Network: Reconnecting" + FormatNetworkTarget());
                // Task.Delay throws when the token is cancelled; the check below covers a cancel
                // that lands as the delay completes.
                await Task.Delay(TimeSpan.FromSeconds(2), _networkReconnectCts.Token);
                if (_networkReconnectCts.IsCancellationRequested)
                {
                    return;
                }

                // The teardown raises a "Disconnected" status itself; suppression keeps that from
                // scheduling another reconnect.
                _suppressNetworkReconnect = true;
                try
                {
                    await DisconnectNetworkSessionForReconnectAsync();
                }
                finally
                {
                    _suppressNetworkReconnect = false;
                }

                var connected = await ConnectNetworkDeviceAsync(device, showErrors: false);
                if (!connected)
                {
                    UpdateNetworkStatus("Network: Reconnect failed (" + reason + ")");
                }
            });
        }
        catch (OperationCanceledException)
        {
            LogToTerminal("Network reconnect cancelled (expected).");
        }
        catch (IOException ex)
        {
            LogToTerminal("Reconnect I/O error (treated as disconnect): " + ex.Message);
            UpdateNetworkStatus("Network: Disconnected");
        }
        catch (SocketException ex)
        {
            LogToTerminal("Reconnect socket error (treated as disconnect): " + ex.Message);
            UpdateNetworkStatus("Network: Disconnected");
        }
        finally
        {
            _isNetworkReconnectInProgress = false;
        }
    }

    /// <summary>
    /// Opens a TCP session to the device and brings the UI up just like the COM path, returning
    /// true on success. Its work is synchronous; the Task return only fits the awaiting callers.
    /// Any failure restores placeholder tabs and idle state and returns false; showErrors adds a
    /// dialog only for unexpected errors.
    /// </summary>
    private Task<bool> ConnectNetworkDeviceAsync(NetworkDeviceListItem device, bool showErrors)
    {
        // A pending auto-reconnect delay is cancelled before the session is replaced.
        _networkReconnectCts?.Cancel();

        try
        {
            _session?.Dispose();
            _session = new TcpSession(device.IpAddress.ToString(), NetworkPort);
            _session.Status += msg =>
            {
                LogToTerminal(msg);
                UpdateStatus(msg);
                // Network status messages also drive the reconnect logic.
                HandleNetworkStatusMessage(msg);
            };
            _session.LineReceived += line =>
            {
                LogToTerminal(line);
                TryUpdateFirmwareInfo(line);
            };
            ResetFirmwareInfo();

            _session.Open();
            _client = new ClimateSyncClient(_session);
            _activeNetworkDevice = device;
            SetConnectionState(ConnectionKind.Network);
            BuildDynamicTabs(connected: true);
            OnConnected();
            return Task.FromResult(true);
        }
        catch (OperationCanceledException)
        {
            LogToTerminal("Network connect cancelled (expected).");
        }
        catch (IOException ex)
        {
            LogToTerminal("Network I/O error (treated as disconnect): " + ex.Message);
            UpdateNetworkStatus("Network: Disconnected");
        }
        catch (SocketException ex)
        {
            LogToTerminal("Network socket error (treated as disconnect): " + ex.Message);
            UpdateNetworkStatus("Network: Disconnected");
        }
        catch (Exception ex)
        {
            LogToTerminal("Network connection error: " + ex.Message);
            UpdateStatus("Error");
            if (showErrors)
            {
                MessageBox.Show($"Failed to connect to {device.IpAddress}: {ex.Message}", "Connect", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        BuildDynamicTabs(connected: false);
        SetConnectionState(ConnectionKind.None);
        return Task.FromResult(false);
    }

    /// <summary>
    /// Scans quietly once the window is visible.
    /// </summary>
    private async void MainForm_Shown(object? sender, EventArgs e)
    {
        await ScanNetworkDevicesAsync(showWarnings: false);
    }

    /// <summary>
    /// Returns the selected item's port, or null when the combo is disabled, empty, or shows a
    /// placeholder text.
    /// </summary>
    private string? GetSelectedPortName()
    {
        if (cmbPorts.SelectedItem is null || !cmbPorts.Enabled)
        {
            return null;
        }

        var portName = cmbPorts.SelectedItem is PortListItem item ? item.PortName : cmbPorts.SelectedItem.ToString();
        if (string.IsNullOrWhiteSpace(portName) ||
            portName.Equals("No ClimateSync ports found", StringComparison.OrdinalIgnoreCase) ||
            portName.Equals("No ports found", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return portName;
    }

    #region Firmware Info

    /// <summary>
    /// Clears identity, names and the info strip; called on each connect before Open and whenever
    /// the state returns to None.
    /// </summary>
    private void ResetFirmwareInfo()
    {
        _firmwareVersion = null;
        _macAddress = null;
        _swaAddress = null;
        _climateSyncName = "----";
        for (var zone = 1; zone <= 8; zone++)
        {
            _zoneNames[zone] = "----";
        }

        UpdateFirmwareInfoLabel();
    }

    /// <summary>
    /// Watches device lines for "Fw. :", "MAC :" and "ClimateSync name:" and stores the text after
    /// the colon; the first matching pattern wins. It runs on whatever thread raised the event, and
    /// the label helpers marshal. A MAC line also refreshes the logging status, since the MAC is
    /// the preferred logging id.
    /// </summary>
    private void TryUpdateFirmwareInfo(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        var trimmed = line.Trim();

        // Expected format from device:
        // Fw. : VX.Y.Z
        var fwMatch = Regex.Match(trimmed, @"^Fw\.\s*:\s*(.+)$", RegexOptions.IgnoreCase);
        if (fwMatch.Success)
        {
            _firmwareVersion = fwMatch.Groups[1].Value.Trim();
            UpdateFirmwareInfoLabel();
            return;
        }

        var macMatch = Regex.Match(trimmed, @"^MAC\s*:\s*(.+)$", RegexOptions.IgnoreCase);
        if (macMatch.Success)
        {
            _macAddress = macMatch.Groups[1].Value.Trim();
            UpdateFirmwareInfoLabel();
            UpdateLoggingStatus();
            return;
        }

        var nameMatch = Regex.Match(trimmed, @"^ClimateSync\s+name\s*:\s*(.*)$", RegexOptions.IgnoreCase);
        if (nameMatch.Success)
        {
            _climateSyncName = NormalizeDisplayName(nameMatch.Groups[1].Value);
            ApplyNamesToUi();
            UpdateFirmwareInfoLabel();
            return;
        }
    }

    /// <summary>
    /// Reads the id with a 5 s limit; skipped during an import or when not connected, and a failure
    /// is only logged.
    /// </summary>
    private async Task TryLoadClimateSyncIdAsync()
    {
        if (IsImportSessionActive)
        {
            return;
        }

        var client = _client;
        if (client is null || !client.IsConnected)
        {
            return;
        }

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // Stored raw; displays add one.
            _swaAddress = await client.ReadSingleAsync(RotaryAddressParamId, cts.Token);
            UpdateFirmwareInfoLabel();
            UpdateLoggingStatus();
        }
        catch (Exception ex)
        {
            LogToTerminal($"Failed to read SWA address: {ex.Message}");
        }
    }

    /// <summary>
    /// Requests the "NAMEL" block up to three times, 250 ms apart, applying it only when complete.
    /// A dropped client aborts at once; an active import skips the whole load.
    /// </summary>
    private async Task TryLoadNamesAsync()
    {
        if (IsImportSessionActive)
        {
            return;
        }

        const int maxAttempts = 3;
        // Used only in the log text.
        var connectionLabel = _connectionKind == ConnectionKind.Network ? "Network" : "COM";
        LogToTerminal($"NAMEL requested ({connectionLabel})");

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                var client = _client;
                if (client is null || !client.IsConnected)
                {
                    LogToTerminal("NAMEL aborted: client disconnected.");
                    return;
                }

                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                // The client stops after 5 s or 40 lines; the 6 s token is a backstop.
                var lines = await client.RequestLinesAsync("NAMEL", maxLines: 40, timeout: TimeSpan.FromSeconds(5), ct: cts.Token);
                if (TryApplyNameLines(lines, out var summary))
                {
                    LogToTerminal("NAMEL parsed: " + summary);
                    ApplyNamesToUi();
                    LogToTerminal("NAMEL applied to UI");
                    return;
                }

                LogToTerminal($"NAMEL parse incomplete (attempt {attempt}/{maxAttempts}); retrying...");
            }
            catch (Exception ex)
            {
                LogToTerminal($"Failed to read names (NAMEL) attempt {attempt}/{maxAttempts}: {ex.Message}");
            }

            if (attempt < maxAttempts)
            {
                await Task.Delay(250);
            }
        }
    }

    /// <summary>
    /// Parses a NAMEL reply into copies of the current names and commits them only if the
    /// ClimateSync name line and all eight zone lines appeared. Example: lines for zones 1 to 7
    /// leave every stored name unchanged and return false. Zones outside 1 to 8 are ignored, and a
    /// repeated zone takes the later value.
    /// </summary>
    private bool TryApplyNameLines(IReadOnlyList<string> lines, out string summary)
    {
        var parsedName = _climateSyncName;
        var parsedZones = Enumerable.Range(1, 8).ToDictionary(zone => zone, zone => _zoneNames[zone]);
        var foundClimateSync = false;
        var foundZones = new HashSet<int>();

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            var climateMatch = Regex.Match(line, @"^\s*ClimateSync\s+name\s*:\s*(.*)$", RegexOptions.IgnoreCase);
            if (climateMatch.Success)
            {
                parsedName = NormalizeDisplayName(climateMatch.Groups[1].Value);
                foundClimateSync = true;
                continue;
            }

            var zoneMatch = Regex.Match(line, @"^\s*Zone\s+(\d+)\s+name\s*:\s*(.*)$", RegexOptions.IgnoreCase);
            if (!zoneMatch.Success)
            {
                continue;
            }

            if (!int.TryParse(zoneMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var zone))
            {
                continue;
            }

            if (zone < 1 || zone > 8)
            {
                continue;
            }

            parsedZones[zone] = NormalizeDisplayName(zoneMatch.Groups[2].Value);
            foundZones.Add(zone);
        }

        // The HashSet counts each zone once, so a duplicated zone line cannot stand in for a
        // missing one.
        if (!foundClimateSync || foundZones.Count < 8)
        {
            summary = "(incomplete NAMEL block)";
            return false;
        }

        _climateSyncName = NormalizeDisplayName(parsedName);
        for (var zone = 1; zone <= 8; zone++)
        {
            _zoneNames[zone] = parsedZones.TryGetValue(zone, out var name)
                ? NormalizeDisplayName(name)
                : "----";
        }

        // Example: "CS=Office, Z1=Kitchen, Z2=----, ..." for the terminal log.
        summary = "CS=" + _climateSyncName + ", " + string.Join(", ", Enumerable.Range(1, 8)
            .Select(zone => $"Z{zone}={_zoneNames[zone]}"));
        return true;
    }

    /// <summary>
    /// Pushes the stored names into the generated tabs and refreshes the info strip, on the UI
    /// thread.
    /// </summary>
    private void ApplyNamesToUi()
    {
        if (_isFormClosing || IsDisposed || Disposing)
        {
            return;
        }

        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(ApplyNamesToUi));
            }
            catch (InvalidOperationException)
            {
                // Form already closing/disposed: safe to ignore.
            }

            return;
        }

        _ui?.SetNames(_climateSyncName, _zoneNames, applyToUi: true);
        UpdateFirmwareInfoLabel();
    }

    /// <summary>
    /// Trims the value and maps null, empty or whitespace to "----".
    /// </summary>
    private static string NormalizeDisplayName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "----";
        }

        var trimmed = value.Trim();
        return trimmed.Length == 0 ? "----" : trimmed;
    }

    /// <summary>
    /// Example: MAC "01:23:45:67:89:AB", firmware "V1.2.3", raw id 2 and name "Office" give "MAC:
    /// 01:23:45:67:89:AB    Firmware: V1.2.3    ID: M3    Name: Office"; missing values show "—".
    /// </summary>
    private void UpdateFirmwareInfoLabel()
    {
        if (_isFormClosing || IsDisposed || Disposing)
        {
            return;
        }

        if (InvokeRequired)
        {
            try
            {
                BeginInvoke(new Action(UpdateFirmwareInfoLabel));
            }
            catch (InvalidOperationException)
            {
                // Form already closing/disposed: safe to ignore.
            }

            return;
        }

        var mac = string.IsNullOrWhiteSpace(_macAddress) ? "—" : _macAddress;
        var version = string.IsNullOrWhiteSpace(_firmwareVersion) ? "—" : _firmwareVersion;
        var swaId = _swaAddress is int id ? $"M{id + 1}" : "—";
        var deviceName = NormalizeDisplayName(_climateSyncName);
        lblFirmwareInfo.Text = $"MAC: {mac}    Firmware: {version}    ID: {swaId}    Name: {deviceName}";
    }

    /// <summary>
    /// Finds the logging and recording controls inside the current Control tab by name and attaches
    /// handlers, removing each first so repeated calls never attach it twice. The Analyse button is
    /// wired before the completeness check because the placeholder Control tab has only that
    /// button. With all logging controls present, the saved folder, interval and enabled flag are
    /// loaded.
    /// </summary>
    private void WireLoggingControls()
    {
        var controlTab = tabs.TabPages.Cast<TabPage>().FirstOrDefault(page =>
            page.Text.Equals("Control", StringComparison.OrdinalIgnoreCase));

        if (controlTab is null)
        {
            return;
        }

        _isWiringLoggingControls = true;
        // Find with true searches every nested control of the tab.
        _chkLoggingEnabled = controlTab.Controls.Find("chkLoggingEnabled", true).FirstOrDefault() as CheckBox;
        _cmbLoggingInterval = controlTab.Controls.Find("cmbLoggingInterval", true).FirstOrDefault() as ComboBox;
        _txtLogFolder = controlTab.Controls.Find("txtLogFolder", true).FirstOrDefault() as TextBox;
        _lblLoggingStatus = controlTab.Controls.Find("lblLoggingStatus", true).FirstOrDefault() as Label;
        _btnBrowseLogFolder = controlTab.Controls.Find("btnBrowseLogFolder", true).FirstOrDefault() as Button;
        _btnPlayback = controlTab.Controls.Find("btnPlayback", true).FirstOrDefault() as Button;
        _btnAnalyseRecording = controlTab.Controls.Find("btnAnalyseRecording", true).FirstOrDefault() as Button;
        if (_btnAnalyseRecording is not null)
        {
            _btnAnalyseRecording.Click -= AnalyseRecordingClicked;
            _btnAnalyseRecording.Click += AnalyseRecordingClicked;
        }

        if (_chkLoggingEnabled is null || _cmbLoggingInterval is null || _txtLogFolder is null
            || _lblLoggingStatus is null || _btnPlayback is null || _btnBrowseLogFolder is null)
        {
            _isWiringLoggingControls = false;
            return;
        }

        // Saved settings, not the running logger, set the controls; StopLogging saves
        // LoggingEnabled false, so after a disconnect the checkbox comes back unchecked.
        _txtLogFolder.Text = Properties.Settings.Default.LogFolder;
        SelectLoggingInterval(Properties.Settings.Default.LoggingIntervalSeconds);

        _chkLoggingEnabled.CheckedChanged -= LoggingEnabledChanged;
        _chkLoggingEnabled.CheckedChanged += LoggingEnabledChanged;
        _cmbLoggingInterval.SelectedIndexChanged -= LoggingIntervalChanged;
        _cmbLoggingInterval.SelectedIndexChanged += LoggingIntervalChanged;
        _btnBrowseLogFolder.Click -= BrowseLogFolderClicked;
        _btnBrowseLogFolder.Click += BrowseLogFolderClicked;
        _btnPlayback.Click -= PlaybackClicked;
        _btnPlayback.Click += PlaybackClicked;
        // Set last, after the handlers are attached, while _isWiringLoggingControls still blocks
        // LoggingEnabledChanged.
        _chkLoggingEnabled.Checked = Properties.Settings.Default.LoggingEnabled;

        UpdateLoggingStatus();
        _isWiringLoggingControls = false;
    }

    /// <summary>
    /// Opens in the current folder if it exists; a chosen folder is saved to settings at once.
    /// </summary>
    private void BrowseLogFolderClicked(object? sender, EventArgs e)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Select a folder for ClimateSync logs"
        };

        if (!string.IsNullOrWhiteSpace(_txtLogFolder?.Text) && Directory.Exists(_txtLogFolder.Text))
        {
            dialog.SelectedPath = _txtLogFolder.Text;
        }

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            if (_txtLogFolder is not null)
            {
                _txtLogFolder.Text = dialog.SelectedPath;
            }

            Properties.Settings.Default.LogFolder = dialog.SelectedPath;
            Properties.Settings.Default.Save();
        }
    }

    /// <summary>
    /// Starts or stops logging for user changes only; changes made during wiring are ignored.
    /// </summary>
    private void LoggingEnabledChanged(object? sender, EventArgs e)
    {
        if (_chkLoggingEnabled is null)
        {
            return;
        }

        if (_isWiringLoggingControls)
        {
            return;
        }

        if (_chkLoggingEnabled.Checked)
        {
            StartLoggingFromUi();
        }
        else
        {
            StopLogging();
        }
    }

    /// <summary>
    /// Saves the new interval and restarts a running logger so it uses the new period.
    /// </summary>
    private void LoggingIntervalChanged(object? sender, EventArgs e)
    {
        if (_cmbLoggingInterval is null)
        {
            return;
        }

        var interval = GetSelectedLoggingInterval();
        if (interval.HasValue)
        {
            Properties.Settings.Default.LoggingIntervalSeconds = (int)interval.Value.TotalSeconds;
            Properties.Settings.Default.Save();
        }

        if (_loggingService?.IsRunning == true)
        {
            StartLoggingFromUi();
        }
    }

    /// <summary>
    /// Opens playback for this device's logs; needs a folder and a device id.
    /// </summary>
    private void PlaybackClicked(object? sender, EventArgs e)
    {
        var logFolder = _txtLogFolder?.Text;
        if (string.IsNullOrWhiteSpace(logFolder))
        {
            MessageBox.Show("Please choose a log folder first.", "Playback", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var deviceId = GetDeviceIdForLogging();
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            MessageBox.Show("Device ID is not available yet. Connect and try again.", "Playback", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var playbackForm = new PlaybackForm(logFolder, deviceId);
        playbackForm.Show(this);
    }

    /// <summary>
    /// Opens the playback window in import mode, which needs no connection.
    /// </summary>
    private void AnalyseRecordingClicked(object? sender, EventArgs e)
    {
        var playbackForm = new PlaybackForm(PlaybackLaunchMode.ImportRecording);
        playbackForm.Show(this);
    }

    /// <summary>
    /// Checks folder, connection, device id and interval, unticking the checkbox on any failure. On
    /// success the settings are saved, any running logger is stopped, and a new DataLogger and
    /// LoggingService start, reading values through CaptureSnapshotSafe.
    /// </summary>
    private void StartLoggingFromUi()
    {
        if (_cmbLoggingInterval is null || _txtLogFolder is null || _chkLoggingEnabled is null)
        {
            return;
        }

        var logFolder = _txtLogFolder.Text.Trim();
        if (string.IsNullOrWhiteSpace(logFolder))
        {
            MessageBox.Show("Please choose a log folder.", "Data Logging", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _chkLoggingEnabled.Checked = false;
            return;
        }

        if (_ui is null)
        {
            MessageBox.Show("Connect to a device before enabling logging.", "Data Logging", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _chkLoggingEnabled.Checked = false;
            return;
        }

        var deviceId = GetDeviceIdForLogging();
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            MessageBox.Show("Device ID is not available yet. Connect and try again.", "Data Logging", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _chkLoggingEnabled.Checked = false;
            return;
        }

        var interval = GetSelectedLoggingInterval();
        if (!interval.HasValue)
        {
            MessageBox.Show("Please select a logging interval.", "Data Logging", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _chkLoggingEnabled.Checked = false;
            return;
        }

        Properties.Settings.Default.LogFolder = logFolder;
        Properties.Settings.Default.LoggingIntervalSeconds = (int)interval.Value.TotalSeconds;
        Properties.Settings.Default.LoggingEnabled = true;
        Properties.Settings.Default.Save();

        _loggingService?.Stop();

        var logger = new DataLogger(logFolder, deviceId);
        _loggingService = new LoggingService(logger);
        _loggingService.CaptureSnapshot = CaptureSnapshotSafe;
        _loggingService.Start(interval.Value);
        UpdateLoggingStatus();
    }

    /// <summary>
    /// May be called from the logging service's thread, so it re-runs itself with Invoke, which
    /// blocks until the snapshot is taken on the UI thread. Without generated tabs an empty
    /// case-insensitive dictionary is returned.
    /// </summary>
    private Dictionary<string, object> CaptureSnapshotSafe()
    {
        if (InvokeRequired)
        {
            return (Dictionary<string, object>)Invoke(new Func<Dictionary<string, object>>(CaptureSnapshotSafe));
        }

        var snapshot = _ui?.CaptureControlSnapshot();
        if (snapshot is not null && snapshot.Count > 0)
        {
            return snapshot;
        }

        return snapshot ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Also saves LoggingEnabled as false, so a disconnect or demo exit clears the saved flag.
    /// </summary>
    private void StopLogging()
    {
        _loggingService?.Stop();
        _loggingService = null;
        Properties.Settings.Default.LoggingEnabled = false;
        Properties.Settings.Default.Save();
        UpdateLoggingStatus();
    }

    /// <summary>
    /// Shows "Running every &lt;interval&gt;" or "Idle". Example: a running logger with the 120 s
    /// entry selected shows "Running every 2m".
    /// </summary>
    private void UpdateLoggingStatus()
    {
        if (_lblLoggingStatus is null)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke(new Action(UpdateLoggingStatus));
            return;
        }

        if (_loggingService?.IsRunning == true)
        {
            var interval = GetSelectedLoggingInterval();
            _lblLoggingStatus.Text = interval.HasValue
                ? "Running every " + FormatInterval(interval.Value)
                : "Running";
        }
        else
        {
            _lblLoggingStatus.Text = "Idle";
        }
    }

    /// <summary>
    /// Selects the combo entry for the saved seconds. FirstOrDefault yields a tuple with a null
    /// label when nothing matches, so an unknown value, or one absent from the combo, falls back to
    /// index 5.
    /// </summary>
    private void SelectLoggingInterval(int seconds)
    {
        if (_cmbLoggingInterval is null)
        {
            return;
        }

        var labelMatch = LoggingIntervals.FirstOrDefault(item => item.Seconds == seconds).Label;
        if (labelMatch is not null && _cmbLoggingInterval.Items.Contains(labelMatch))
        {
            _cmbLoggingInterval.SelectedItem = labelMatch;
            return;
        }

        // default to 1m
        _cmbLoggingInterval.SelectedIndex = 5;
    }

    /// <summary>
    /// Maps the selected label back to seconds; an unknown label gives the default tuple with 0
    /// seconds and so null.
    /// </summary>
    private TimeSpan? GetSelectedLoggingInterval()
    {
        if (_cmbLoggingInterval?.SelectedItem is null)
        {
            return null;
        }

        var label = _cmbLoggingInterval.SelectedItem.ToString() ?? string.Empty;
        var match = LoggingIntervals.FirstOrDefault(item => item.Label.Equals(label, StringComparison.OrdinalIgnoreCase));
        return match.Seconds > 0 ? TimeSpan.FromSeconds(match.Seconds) : null;
    }

    /// <summary>
    /// Whole minutes print as minutes, anything else as seconds. Example: 120 s gives "2m", 90 s
    /// gives "90s", 30 s gives "30s".
    /// </summary>
    private static string FormatInterval(TimeSpan interval)
    {
        if (interval.TotalMinutes >= 1 && interval.TotalSeconds % 60 == 0)
        {
            return $"{interval.TotalMinutes:0}m";
        }

        return $"{interval.TotalSeconds:0}s";
    }

    /// <summary>
    /// Uses the MAC, else "M&lt;id+1&gt;", else empty; characters the platform forbids in file
    /// names become "_". On Windows ":" is one of them, so "01:23:45:67:89:AB" becomes
    /// "01_23_45_67_89_AB".
    /// </summary>
    private string GetDeviceIdForLogging()
    {
        var deviceId = _macAddress;
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            deviceId = _swaAddress is int id ? $"M{id + 1}" : string.Empty;
        }

        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return string.Empty;
        }

        foreach (var c in Path.GetInvalidFileNameChars())
        {
            deviceId = deviceId.Replace(c, '_');
        }

        return deviceId;
    }

    #endregion

    #region Temperature Unit

    /// <summary>
    /// The checkbox shows the unit it selects: checked means Fahrenheit.
    /// </summary>
    private void chkTempUnit_CheckedChanged(object sender, EventArgs e)
    {
        var useFahrenheit = chkTempUnit.Checked;
        chkTempUnit.Text = useFahrenheit ? "°F" : "°C";
        _ui?.SetTemperatureUnit(useFahrenheit);
    }

    #endregion

    #region Demo Mode

    /// <summary>
    /// Switches to the simulated device: demo data and client replace the real ones, tabs are built
    /// on them and the Demo state is set, then the terminal is filled with demo log entries and the
    /// tabs are loaded. OnConnected is not used here because it needs a session.
    /// </summary>
    private async Task EnterDemoModeAsync()
    {
        if (_isDemoMode)
        {
            return;
        }

        _demoData = DemoClimateSyncData.CreateDefault();
        _demoClient = new DemoClimateSyncClient(_demoData);
        _client = _demoClient;
        _session = null;
        _isDemoMode = true;
        // DemoModeStore is told too; ExitDemoMode clears it again.
        DemoModeStore.SetEnabled(true);
        _activeNetworkDevice = null;

        BuildDynamicTabs(connected: true);
        UpdateDemoFirmwareInfo();
        SetConnectionState(ConnectionKind.Demo);

        PopulateDemoLogs();
        tabTerminal.Text = "Demo Terminal";

        SelectControlTab();

        if (_ui is not null)
        {
            await _ui.LoadAllTabsAsync();
            await _ui.UpdateControlTabAsync("Control");
            WireLoggingControls();
            SelectControlTab();
        }
    }

    /// <summary>
    /// Drops the simulated client, stops logging, restores placeholder tabs and idle state, clears
    /// the terminal and re-lists COM ports.
    /// </summary>
    private void ExitDemoMode()
    {
        if (!_isDemoMode)
        {
            return;
        }

        _demoClient = null;
        _demoData = null;
        _client = null;
        _isDemoMode = false;
        DemoModeStore.SetEnabled(false);
        _activeNetworkDevice = null;

        StopLogging();
        BuildDynamicTabs(connected: false);
        SetConnectionState(ConnectionKind.None);
        txtLog.Clear();
        tabTerminal.Text = "Terminal";
        RefreshPorts();
    }

    /// <summary>
    /// Copies the demo MAC and firmware into the info fields; a blank MAC is stored as null and no
    /// id is set.
    /// </summary>
    private void UpdateDemoFirmwareInfo()
    {
        if (_demoData is null)
        {
            return;
        }

        _macAddress = string.IsNullOrWhiteSpace(_demoData.Device.MacAddress) ? null : _demoData.Device.MacAddress;
        _firmwareVersion = _demoData.Device.FirmwareVersion;
        _swaAddress = null;
        UpdateFirmwareInfoLabel();
        UpdateLoggingStatus();
    }

    private void SelectControlTab()
    {
        var controlTab = tabs.TabPages.Cast<TabPage>()
            .FirstOrDefault(page => page.Text.Equals("Control", StringComparison.OrdinalIgnoreCase));
        if (controlTab is not null)
        {
            tabs.SelectedTab = controlTab;
        }
    }

    /// <summary>
    /// Clears the terminal and queues a prompt plus one formatted line per demo log entry.
    /// </summary>
    private void PopulateDemoLogs()
    {
        if (_demoData is null)
        {
            return;
        }

        txtLog.Clear();
        LogToTerminal("Demo terminal (simulated). Type 'help' for commands.");
        foreach (var log in _demoData.Logs)
        {
            LogToTerminal(FormatDemoLog(log));
        }
    }

    /// <summary>
    /// Time as HH:mm:ss, then the level in brackets, then the message.
    /// </summary>
    private static string FormatDemoLog(DemoLogEntry entry)
    {
        return $"{entry.Timestamp:HH:mm:ss} [{entry.Level}] {entry.Message}";
    }

    /// <summary>
    /// Interprets a command for the simulated device and echoes it with "&gt; ". Order matters:
    /// "help", "L" and "ls" are exact matches tried first, then read, write and zone prefixes. A
    /// command matching nothing is only echoed. Writes and zone commands refresh the affected tabs.
    /// </summary>
    private async Task HandleDemoTerminalCommandAsync(string command)
    {
        if (_demoData is null)
        {
            return;
        }

        LogToTerminal("> " + command);

        var trimmed = command.Trim();
        if (trimmed.Equals("help", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("?", StringComparison.OrdinalIgnoreCase))
        {
            LogToTerminal("Demo commands (simulated device syntax):");
            LogToTerminal(" - RS<addr> / RD<addr>");
            LogToTerminal(" - WS<addr>,<value> / WD<addr>,<value>");
            LogToTerminal(" - L (bulk read)");
            LogToTerminal(" - ls (zone status)");
            LogToTerminal(" - ON<zone> / OFF<zone>");
            LogToTerminal(" - MODE<zone>,<value>");
            LogToTerminal(" - FS<zone>,<value>");
            LogToTerminal(" - ST<zone>,<value>");
            return;
        }

        if (trimmed.Equals("L", StringComparison.OrdinalIgnoreCase))
        {
            if (_demoClient is not null)
            {
                var values = await _demoClient.ReadAllAsync();
                LogToTerminal($"Bulk read complete. {values.Count} parameters loaded.");
            }
            return;
        }

        if (trimmed.Equals("ls", StringComparison.OrdinalIgnoreCase))
        {
            if (_demoClient is not null)
            {
                var lines = await _demoClient.RequestLinesAsync("ls", maxLines: 9, timeout: TimeSpan.FromSeconds(1));
                foreach (var line in lines.Where(l => !string.IsNullOrWhiteSpace(l)))
                {
                    LogToTerminal(line);
                }
            }
            return;
        }

        if (TryParseDemoReadCommand(trimmed, out var readAddress))
        {
            if (_demoClient is not null)
            {
                // The prefix decides between the double-width and single read.
                var readValue = trimmed.StartsWith("RD", StringComparison.OrdinalIgnoreCase)
                    ? await _demoClient.ReadDoubleAsync(readAddress)
                    : await _demoClient.ReadSingleAsync(readAddress);
                LogToTerminal($"{trimmed.ToUpperInvariant()} = {readValue}");
            }
            return;
        }

        if (TryParseDemoWriteCommand(trimmed, out var writeAddress, out var writeValue))
        {
            if (_demoClient is not null)
            {
                if (trimmed.StartsWith("WD", StringComparison.OrdinalIgnoreCase))
                {
                    await _demoClient.WriteDoubleAsync(writeAddress, writeValue);
                }
                else
                {
                    await _demoClient.WriteSingleAsync(writeAddress, writeValue);
                }
            }

            LogToTerminal($"{trimmed.ToUpperInvariant()} OK");
            if (_ui is not null)
            {
                await _ui.RefreshAddressAsync(writeAddress);
            }
            return;
        }

        if (TryParseZoneCommand(trimmed, out var zoneId, out var action, out var value))
        {
            if (_demoClient is not null)
            {
                await _demoClient.SendCommandAsync(trimmed);
            }

            // Example: "ST3,22" logs "Zone 3: SETPOINT 22"; "ON3" logs "Zone 3: ON", the trailing
            // space trimmed.
            LogToTerminal($"Zone {zoneId}: {action} {(action == "SETPOINT" ? value.ToString(CultureInfo.InvariantCulture) : string.Empty)}".Trim());

            if (_ui is not null)
            {
                await _ui.UpdateControlTabAsync("Control");
                WireLoggingControls();
            }
            return;
        }
    }

    /// <summary>
    /// Example: "RS12" and "rd12" both give address 12; anything but an integer after the prefix
    /// fails.
    /// </summary>
    private static bool TryParseDemoReadCommand(string command, out int address)
    {
        address = 0;
        if (command.StartsWith("RS", StringComparison.OrdinalIgnoreCase) ||
            command.StartsWith("RD", StringComparison.OrdinalIgnoreCase))
        {
            return int.TryParse(command[2..], NumberStyles.Integer, CultureInfo.InvariantCulture, out address);
        }

        return false;
    }

    /// <summary>
    /// Example: "WS12,5" gives address 12 and value 5; "WS12" and "WS12,5,6" fail because exactly
    /// two parts are required.
    /// </summary>
    private static bool TryParseDemoWriteCommand(string command, out int address, out int value)
    {
        address = 0;
        value = 0;
        if (command.StartsWith("WS", StringComparison.OrdinalIgnoreCase) ||
            command.StartsWith("WD", StringComparison.OrdinalIgnoreCase))
        {
            var parts = command[2..].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
            {
                return false;
            }

            return int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out address) &&
                   int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        return false;
    }

    /// <summary>
    /// ON and OFF take a zone only; MODE, FS and ST take "zone,value". Example: "OFF2" gives zone 2
    /// with action OFF, while "ON" alone fails since nothing follows to parse.
    /// </summary>
    private static bool TryParseZoneCommand(string command, out int zoneId, out string action, out int value)
    {
        zoneId = 0;
        action = string.Empty;
        value = 0;

        if (command.StartsWith("ON", StringComparison.OrdinalIgnoreCase) ||
            command.StartsWith("OFF", StringComparison.OrdinalIgnoreCase))
        {
            action = command.StartsWith("ON", StringComparison.OrdinalIgnoreCase) ? "ON" : "OFF";
            var zoneText = command[action.Length..];
            return int.TryParse(zoneText, NumberStyles.Integer, CultureInfo.InvariantCulture, out zoneId);
        }

        if (command.StartsWith("MODE", StringComparison.OrdinalIgnoreCase))
        {
            action = "MODE";
            return TryParseDelimited(command, "MODE", out zoneId, out value);
        }

        if (command.StartsWith("FS", StringComparison.OrdinalIgnoreCase))
        {
            action = "FAN";
            return TryParseDelimited(command, "FS", out zoneId, out value);
        }

        if (command.StartsWith("ST", StringComparison.OrdinalIgnoreCase))
        {
            action = "SETPOINT";
            return TryParseDelimited(command, "ST", out zoneId, out value);
        }

        return false;
    }

    /// <summary>
    /// Example: "MODE 2,1" trims to "2,1" and gives zone 2, value 1.
    /// </summary>
    private static bool TryParseDelimited(string command, string prefix, out int zoneId, out int value)
    {
        zoneId = 0;
        value = 0;
        var parts = command[prefix.Length..].Trim().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2)
        {
            return false;
        }

        return int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out zoneId) &&
               int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    #endregion

    #region Global Exceptions

    /// <summary>
    /// Central error sink: unwraps aggregates, logs cancellations as expected and I/O or socket
    /// errors as a network disconnect, and logs anything else in full. Only that last kind may show
    /// a dialog, only when asked and not closing; it is posted with BeginInvoke because callers may
    /// be on a pool thread.
    /// </summary>
    public void ReportGlobalException(Exception ex, string source, bool showDialog = false)
    {
        if (ex is AggregateException agg)
        {
            ex = agg.GetBaseException();
        }

        if (ex is OperationCanceledException or TaskCanceledException)
        {
            LogToTerminal("[" + source + "] operation cancelled (expected).");
            return;
        }

        if (ex is IOException or SocketException)
        {
            LogToTerminal("[" + source + "] network error (treated as disconnect): " + ex.Message);
            UpdateNetworkStatus("Network: Disconnected");
            return;
        }

        LogToTerminal($"[{source}] unexpected error: {ex}");

        if (!showDialog || _isFormClosing || IsDisposed || Disposing)
        {
            return;
        }

        try
        {
            BeginInvoke(new Action(() =>
            {
                // Checked again when the post runs, since closing may have started meanwhile.
                if (_isFormClosing || IsDisposed || Disposing)
                {
                    return;
                }

                MessageBox.Show(
                    this,
                    "An unexpected error occurred, but the app recovered.\n\n" + ex.Message,
                    "ClimateSync Tool",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }));
        }
        catch (InvalidOperationException)
        {
            // Form already closing/disposed: safe to ignore.
        }
    }

    /// <summary>
    /// The closing flag is set first so UI helpers ignore late callbacks; pending output is
    /// dropped, scans and reconnects are cancelled, and Disconnect then skips the tab rebuild
    /// because CanUpdateUiNow is false.
    /// </summary>
    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        _isFormClosing = true;
        _terminalFlushTimer.Stop();
        _pendingTerminalLines.Clear();
        _networkReconnectCts?.Cancel();
        _networkScanCts?.Cancel();
        Disconnect();
    }

    /// <summary>
    /// EnterDemoModeAsync returns at once when already in demo mode.
    /// </summary>
    private async void btnDemo_Click(object sender, EventArgs e)
    {
        await EnterDemoModeAsync();
    }

    private void btnExitDemo_Click(object sender, EventArgs e)
    {
        ExitDemoMode();
    }

    #endregion

    /// <summary>
    /// Used only by IsTerminalLogAtBottom, which catches the errors raised when user32 is missing.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetScrollInfo(IntPtr hWnd, int nBar, ref ScrollInfo lpsi);

    /// <summary>
    /// Used to read and set the terminal's first visible line.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Sequential layout so the fields marshal in declaration order; cbSize is set to the
    /// marshalled size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ScrollInfo
    {
        public uint cbSize;
        public uint fMask;
        public int nMin;
        public int nMax;
        public uint nPage;
        public int nPos;
        public int nTrackPos;
    }

    /// <summary>
    /// Spots a typed write so its address can be refreshed. Example: " ws 12,5" gives 12; spaces
    /// before and after the prefix are allowed, and only the digits right after it are read.
    /// </summary>
    private static bool TryParseWriteCommand(string command, out int address)
    {
        address = 0;
        if (string.IsNullOrWhiteSpace(command))
        {
            return false;
        }

        var match = Regex.Match(command, @"^\s*W[SD]\s*(\d+)", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return false;
        }

        return int.TryParse(match.Groups[1].Value, out address);
    }
}
