namespace ClimateSyncTool;

partial class MainForm
{
    private System.ComponentModel.IContainer components = null;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
        panelConnection = new Panel();
        lblPort = new Label();
        lblNetworkDevices = new Label();
        cmbPorts = new ComboBox();
        cmbNetworkDevices = new ComboBox();
        btnRefreshPorts = new Button();
        btnScanNetwork = new Button();
        btnConnect = new Button();
        btnConnectNetwork = new Button();
        btnDisconnect = new Button();
        btnDisconnectNetwork = new Button();
        btnExportCsv = new Button();
        btnImportCsv = new Button();
        btnDemo = new Button();
        lblDemoHelper = new Label();
        lblDemoBadge = new Label();
        btnExitDemo = new Button();
        lblStatus = new Label();
        lblNetworkStatus = new Label();
        lblFirmwareSeparator = new Label();
        panelFirmware = new Panel();
        lblFirmwareInfo = new Label();
        chkTempUnit = new CheckBox();
        tabs = new TabControl();
        tabFirmware = new TabPage();
        layoutFirmwareMain = new TableLayoutPanel();
        layoutFirmwareRow = new TableLayoutPanel();
        lblFirmwareStatus = new Label();
        lblFirmwareNote = new Label();
        btnUploadFirmware = new Button();
        btnBrowseFirmware = new Button();
        txtFirmwarePath = new TextBox();
        lblFirmwareInstructions = new Label();
        tabTerminal = new TabPage();
        panelTerminalActions = new Panel();
        btnFactoryReset = new Button();
        btnReboot = new Button();
        lblTerminalMode = new Label();
        panelTerminalInput = new Panel();
        btnSend = new Button();
        txtCommand = new TextBox();
        txtLog = new TextBox();
        panelConnection.SuspendLayout();
        panelFirmware.SuspendLayout();
        tabs.SuspendLayout();
        tabFirmware.SuspendLayout();
        layoutFirmwareMain.SuspendLayout();
        layoutFirmwareRow.SuspendLayout();
        tabTerminal.SuspendLayout();
        panelTerminalInput.SuspendLayout();
        SuspendLayout();
        // 
        // panelConnection
        // 
        panelConnection.Controls.Add(panelFirmware);
        panelConnection.Controls.Add(lblFirmwareSeparator);
        panelConnection.Controls.Add(lblNetworkStatus);
        panelConnection.Controls.Add(lblStatus);
        panelConnection.Controls.Add(chkTempUnit);
        panelConnection.Controls.Add(btnImportCsv);
        panelConnection.Controls.Add(btnExportCsv);
        panelConnection.Controls.Add(btnDisconnectNetwork);
        panelConnection.Controls.Add(btnDisconnect);
        panelConnection.Controls.Add(btnConnectNetwork);
        panelConnection.Controls.Add(btnConnect);
        panelConnection.Controls.Add(btnScanNetwork);
        panelConnection.Controls.Add(btnRefreshPorts);
        panelConnection.Controls.Add(cmbNetworkDevices);
        panelConnection.Controls.Add(cmbPorts);
        panelConnection.Controls.Add(lblNetworkDevices);
        panelConnection.Controls.Add(lblPort);
        panelConnection.Controls.Add(btnDemo);
        panelConnection.Controls.Add(lblDemoHelper);
        panelConnection.Controls.Add(btnExitDemo);
        panelConnection.Controls.Add(lblDemoBadge);
        panelConnection.Dock = DockStyle.Top;
        panelConnection.Location = new Point(0, 0);
        panelConnection.Name = "panelConnection";
        panelConnection.Size = new Size(1300, 330);
        panelConnection.TabIndex = 0;
        // 
        // lblPort
        // 
        lblPort.AutoSize = true;
        lblPort.Location = new Point(12, 54);
        lblPort.Name = "lblPort";
        lblPort.Size = new Size(110, 32);
        lblPort.TabIndex = 0;
        lblPort.Text = "COM Port:";
        // 
        // lblNetworkDevices
        // 
        lblNetworkDevices.AutoSize = true;
        lblNetworkDevices.Location = new Point(12, 114);
        lblNetworkDevices.Name = "lblNetworkDevices";
        lblNetworkDevices.Size = new Size(170, 32);
        lblNetworkDevices.TabIndex = 1;
        lblNetworkDevices.Text = "Network Devices:";
        // 
        // cmbPorts
        // 
        cmbPorts.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbPorts.FormattingEnabled = true;
        cmbPorts.Location = new Point(140, 50);
        cmbPorts.Name = "cmbPorts";
        cmbPorts.Size = new Size(290, 40);
        cmbPorts.TabIndex = 2;
        // 
        // cmbNetworkDevices
        // 
        cmbNetworkDevices.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbNetworkDevices.FormattingEnabled = true;
        cmbNetworkDevices.Location = new Point(190, 110);
        cmbNetworkDevices.Name = "cmbNetworkDevices";
        cmbNetworkDevices.Size = new Size(650, 40);
        cmbNetworkDevices.TabIndex = 3;
        // 
        // btnRefreshPorts
        // 
        btnRefreshPorts.Location = new Point(450, 46);
        btnRefreshPorts.Name = "btnRefreshPorts";
        btnRefreshPorts.Size = new Size(120, 50);
        btnRefreshPorts.TabIndex = 4;
        btnRefreshPorts.Text = "Refresh";
        btnRefreshPorts.UseVisualStyleBackColor = true;
        btnRefreshPorts.Click += btnRefreshPorts_Click;
        // 
        // btnScanNetwork
        // 
        btnScanNetwork.Location = new Point(850, 106);
        btnScanNetwork.Name = "btnScanNetwork";
        btnScanNetwork.Size = new Size(120, 50);
        btnScanNetwork.TabIndex = 5;
        btnScanNetwork.Text = "Refresh";
        btnScanNetwork.UseVisualStyleBackColor = true;
        btnScanNetwork.Click += btnScanNetwork_Click;
        // 
        // btnConnect
        // 
        btnConnect.Location = new Point(580, 46);
        btnConnect.Name = "btnConnect";
        btnConnect.Size = new Size(120, 50);
        btnConnect.TabIndex = 6;
        btnConnect.Text = "Connect";
        btnConnect.UseVisualStyleBackColor = true;
        btnConnect.Click += btnConnect_Click;
        // 
        // btnConnectNetwork
        // 
        btnConnectNetwork.Location = new Point(980, 106);
        btnConnectNetwork.Name = "btnConnectNetwork";
        btnConnectNetwork.Size = new Size(120, 50);
        btnConnectNetwork.TabIndex = 7;
        btnConnectNetwork.Text = "Connect";
        btnConnectNetwork.UseVisualStyleBackColor = true;
        btnConnectNetwork.Click += btnConnectNetwork_Click;
        // 
        // btnDisconnect
        // 
        btnDisconnect.Location = new Point(710, 46);
        btnDisconnect.Name = "btnDisconnect";
        btnDisconnect.Size = new Size(140, 50);
        btnDisconnect.TabIndex = 8;
        btnDisconnect.Text = "Disconnect";
        btnDisconnect.UseVisualStyleBackColor = true;
        btnDisconnect.Click += btnDisconnect_Click;
        // 
        // btnDisconnectNetwork
        // 
        btnDisconnectNetwork.Location = new Point(1110, 106);
        btnDisconnectNetwork.Name = "btnDisconnectNetwork";
        btnDisconnectNetwork.Size = new Size(140, 50);
        btnDisconnectNetwork.TabIndex = 9;
        btnDisconnectNetwork.Text = "Disconnect";
        btnDisconnectNetwork.UseVisualStyleBackColor = true;
        btnDisconnectNetwork.Click += btnDisconnectNetwork_Click;
        // 
        // btnExportCsv
        // 
        btnExportCsv.Location = new Point(860, 46);
        btnExportCsv.Name = "btnExportCsv";
        btnExportCsv.Size = new Size(120, 50);
        btnExportCsv.TabIndex = 5;
        btnExportCsv.Text = "Export CSV";
        btnExportCsv.UseVisualStyleBackColor = true;
        btnExportCsv.Click += btnExportCsv_Click;
        // 
        // btnImportCsv
        // 
        btnImportCsv.Location = new Point(990, 46);
        btnImportCsv.Name = "btnImportCsv";
        btnImportCsv.Size = new Size(120, 50);
        btnImportCsv.TabIndex = 6;
        btnImportCsv.Text = "Import CSV";
        btnImportCsv.UseVisualStyleBackColor = true;
        btnImportCsv.Click += btnImportCsv_Click;
        // 
        // btnDemo
        // 
        btnDemo.AutoSize = true;
        btnDemo.Location = new Point(590, 170);
        btnDemo.Name = "btnDemo";
        btnDemo.Size = new Size(120, 48);
        btnDemo.TabIndex = 7;
        btnDemo.Text = "Demo Mode";
        btnDemo.UseVisualStyleBackColor = true;
        btnDemo.Click += btnDemo_Click;
        // 
        // lblDemoHelper
        // 
        lblDemoHelper.AutoSize = true;
        lblDemoHelper.Location = new Point(730, 178);
        lblDemoHelper.Name = "lblDemoHelper";
        lblDemoHelper.Size = new Size(468, 32);
        lblDemoHelper.TabIndex = 8;
        lblDemoHelper.Text = "Explore ClimateSync with simulated data (no hardware required).";
        // 
        // btnExitDemo
        // 
        btnExitDemo.Location = new Point(555, 4);
        btnExitDemo.Margin = new Padding(2, 1, 2, 1);
        btnExitDemo.Name = "btnExitDemo";
        btnExitDemo.Size = new Size(65, 19);
        btnExitDemo.TabIndex = 10;
        btnExitDemo.Text = "Exit Demo";
        btnExitDemo.UseVisualStyleBackColor = true;
        btnExitDemo.Visible = false;
        // 
        // lblDemoBadge
        // 
        lblDemoBadge.AutoSize = true;
        lblDemoBadge.BackColor = Color.Goldenrod;
        lblDemoBadge.BorderStyle = BorderStyle.FixedSingle;
        lblDemoBadge.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
        lblDemoBadge.ForeColor = Color.White;
        lblDemoBadge.Location = new Point(1170, 12);
        lblDemoBadge.Name = "lblDemoBadge";
        lblDemoBadge.Padding = new Padding(6, 2, 6, 2);
        lblDemoBadge.Size = new Size(77, 34);
        lblDemoBadge.TabIndex = 9;
        lblDemoBadge.Text = "DEMO";
        lblDemoBadge.Visible = false;
        // 
        // btnExitDemo
        // 
        btnExitDemo.AutoSize = true;
        btnExitDemo.Location = new Point(1030, 8);
        btnExitDemo.Name = "btnExitDemo";
        btnExitDemo.Size = new Size(120, 40);
        btnExitDemo.TabIndex = 10;
        btnExitDemo.Text = "Exit Demo";
        btnExitDemo.UseVisualStyleBackColor = true;
        btnExitDemo.Visible = false;
        btnExitDemo.Click += btnExitDemo_Click;
        // 
        // lblStatus
        // 
        lblStatus.AutoSize = true;
        lblStatus.Location = new Point(1184, 54);
        lblStatus.Name = "lblStatus";
        lblStatus.Size = new Size(125, 32);
        lblStatus.TabIndex = 11;
        lblStatus.Text = "Status: Idle";
        // 
        // lblNetworkStatus
        // 
        lblNetworkStatus.AutoSize = true;
        lblNetworkStatus.Location = new Point(1250, 114);
        lblNetworkStatus.Name = "lblNetworkStatus";
        lblNetworkStatus.Size = new Size(149, 32);
        lblNetworkStatus.TabIndex = 12;
        lblNetworkStatus.Text = "Network: Idle";
        // 
        // lblFirmwareSeparator
        // 
        lblFirmwareSeparator.BorderStyle = BorderStyle.Fixed3D;
        lblFirmwareSeparator.Location = new Point(12, 230);
        lblFirmwareSeparator.Name = "lblFirmwareSeparator";
        lblFirmwareSeparator.Size = new Size(1276, 2);
        lblFirmwareSeparator.TabIndex = 13;
        // 
        // panelFirmware
        // 
        panelFirmware.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        panelFirmware.Controls.Add(lblFirmwareInfo);
        panelFirmware.Location = new Point(0, 236);
        panelFirmware.Name = "panelFirmware";
        panelFirmware.Padding = new Padding(12, 6, 12, 0);
        panelFirmware.Size = new Size(1300, 54);
        panelFirmware.TabIndex = 14;
        // 
        // lblFirmwareInfo
        // 
        lblFirmwareInfo.AutoSize = true;
        lblFirmwareInfo.Dock = DockStyle.Left;
        lblFirmwareInfo.Name = "lblFirmwareInfo";
        lblFirmwareInfo.Size = new Size(290, 32);
        lblFirmwareInfo.TabIndex = 0;
        lblFirmwareInfo.Text = "MAC: —    Firmware: —    ID: —    Name: ----";
        // 
        // chkTempUnit
        // 
        chkTempUnit.Appearance = Appearance.Button;
        chkTempUnit.AutoSize = false;
        chkTempUnit.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        chkTempUnit.Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
        chkTempUnit.Location = new Point(1120, 46);
        chkTempUnit.Name = "chkTempUnit";
        chkTempUnit.Padding = new Padding(0);
        chkTempUnit.Size = new Size(50, 50);
        chkTempUnit.TabIndex = 1;
        chkTempUnit.Text = "°C";
        chkTempUnit.TextAlign = ContentAlignment.MiddleCenter;
        chkTempUnit.UseCompatibleTextRendering = true;
        chkTempUnit.UseVisualStyleBackColor = true;
        chkTempUnit.CheckedChanged += chkTempUnit_CheckedChanged;
        // 
        // tabs
        // 
        tabs.Controls.Add(tabFirmware);
        tabs.Controls.Add(tabTerminal);
        tabs.Dock = DockStyle.Fill;
        tabs.Location = new Point(0, 330);
        tabs.Name = "tabs";
        tabs.SelectedIndex = 0;
        tabs.Size = new Size(1300, 703);
        tabs.TabIndex = 1;
        // 
        // tabFirmware
        // 
        tabFirmware.Controls.Add(layoutFirmwareMain);
        tabFirmware.Location = new Point(4, 24);
        tabFirmware.Margin = new Padding(2, 1, 2, 1);
        tabFirmware.Name = "tabFirmware";
        tabFirmware.Padding = new Padding(12);
        tabFirmware.Size = new Size(692, 325);
        tabFirmware.TabIndex = 1;
        tabFirmware.Text = "Firmware";
        tabFirmware.AutoScroll = true;
        tabFirmware.UseVisualStyleBackColor = true;
        // 
        // layoutFirmwareMain
        // 
        layoutFirmwareMain.AutoSize = true;
        layoutFirmwareMain.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        layoutFirmwareMain.ColumnCount = 1;
        layoutFirmwareMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layoutFirmwareMain.Controls.Add(lblFirmwareInstructions, 0, 0);
        layoutFirmwareMain.Controls.Add(layoutFirmwareRow, 0, 1);
        layoutFirmwareMain.Controls.Add(lblFirmwareStatus, 0, 2);
        layoutFirmwareMain.Controls.Add(lblFirmwareNote, 0, 3);
        layoutFirmwareMain.Dock = DockStyle.Top;
        layoutFirmwareMain.Location = new Point(12, 12);
        layoutFirmwareMain.Margin = new Padding(0);
        layoutFirmwareMain.Name = "layoutFirmwareMain";
        layoutFirmwareMain.RowCount = 4;
        layoutFirmwareMain.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layoutFirmwareMain.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layoutFirmwareMain.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layoutFirmwareMain.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layoutFirmwareMain.Size = new Size(668, 144);
        layoutFirmwareMain.TabIndex = 0;
        // 
        // layoutFirmwareRow
        // 
        layoutFirmwareRow.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        layoutFirmwareRow.AutoSize = true;
        layoutFirmwareRow.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        layoutFirmwareRow.ColumnCount = 3;
        layoutFirmwareRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layoutFirmwareRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layoutFirmwareRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layoutFirmwareRow.Controls.Add(txtFirmwarePath, 0, 0);
        layoutFirmwareRow.Controls.Add(btnBrowseFirmware, 1, 0);
        layoutFirmwareRow.Controls.Add(btnUploadFirmware, 2, 0);
        layoutFirmwareRow.Location = new Point(0, 35);
        layoutFirmwareRow.Margin = new Padding(0, 12, 0, 0);
        layoutFirmwareRow.Name = "layoutFirmwareRow";
        layoutFirmwareRow.RowCount = 1;
        layoutFirmwareRow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layoutFirmwareRow.Size = new Size(668, 44);
        layoutFirmwareRow.TabIndex = 1;
        // 
        // lblFirmwareStatus
        // 
        lblFirmwareStatus.AutoSize = true;
        lblFirmwareStatus.Location = new Point(0, 91);
        lblFirmwareStatus.Margin = new Padding(0, 8, 0, 0);
        lblFirmwareStatus.Name = "lblFirmwareStatus";
        lblFirmwareStatus.Size = new Size(166, 15);
        lblFirmwareStatus.TabIndex = 2;
        lblFirmwareStatus.Text = "Select a firmware file to begin.";
        // 
        // lblFirmwareNote
        // 
        lblFirmwareNote.AutoSize = true;
        lblFirmwareNote.ForeColor = SystemColors.GrayText;
        lblFirmwareNote.Location = new Point(0, 114);
        lblFirmwareNote.Margin = new Padding(0, 8, 0, 0);
        lblFirmwareNote.Name = "lblFirmwareNote";
        lblFirmwareNote.Size = new Size(588, 15);
        lblFirmwareNote.TabIndex = 3;
        lblFirmwareNote.Text = "Note: firmware update may require to follow with a Factory Reset and reapply all settings. it is highly recommended to do so.";
        // 
        // btnUploadFirmware
        // 
        btnUploadFirmware.AutoSize = true;
        btnUploadFirmware.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        btnUploadFirmware.Location = new Point(502, 0);
        btnUploadFirmware.Margin = new Padding(8, 0, 0, 0);
        btnUploadFirmware.MinimumSize = new Size(160, 40);
        btnUploadFirmware.Name = "btnUploadFirmware";
        btnUploadFirmware.Size = new Size(160, 40);
        btnUploadFirmware.TabIndex = 2;
        btnUploadFirmware.Text = "Update Firmware";
        btnUploadFirmware.UseVisualStyleBackColor = true;
        btnUploadFirmware.Click += btnUploadFirmware_Click;
        // 
        // btnBrowseFirmware
        // 
        btnBrowseFirmware.AutoSize = true;
        btnBrowseFirmware.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        btnBrowseFirmware.Location = new Point(394, 0);
        btnBrowseFirmware.Margin = new Padding(8, 0, 0, 0);
        btnBrowseFirmware.MinimumSize = new Size(110, 40);
        btnBrowseFirmware.Name = "btnBrowseFirmware";
        btnBrowseFirmware.Size = new Size(110, 40);
        btnBrowseFirmware.TabIndex = 1;
        btnBrowseFirmware.Text = "Browse...";
        btnBrowseFirmware.UseVisualStyleBackColor = true;
        btnBrowseFirmware.Click += btnBrowseFirmware_Click;
        // 
        // txtFirmwarePath
        // 
        txtFirmwarePath.Dock = DockStyle.Fill;
        txtFirmwarePath.Location = new Point(0, 2);
        txtFirmwarePath.Margin = new Padding(0, 6, 8, 6);
        txtFirmwarePath.MinimumSize = new Size(0, 40);
        txtFirmwarePath.Name = "txtFirmwarePath";
        txtFirmwarePath.Size = new Size(390, 40);
        txtFirmwarePath.TabIndex = 0;
        // 
        // lblFirmwareInstructions
        // 
        lblFirmwareInstructions.AutoSize = true;
        lblFirmwareInstructions.Location = new Point(0, 0);
        lblFirmwareInstructions.Margin = new Padding(0);
        lblFirmwareInstructions.Name = "lblFirmwareInstructions";
        lblFirmwareInstructions.Size = new Size(403, 15);
        lblFirmwareInstructions.TabIndex = 0;
        lblFirmwareInstructions.Text = "Select a .hex firmware file for the Arduino Mega and click Update Firmware.";
        // 
        // tabTerminal
        // 
        tabTerminal.Controls.Add(txtLog);
        tabTerminal.Controls.Add(panelTerminalActions);
        tabTerminal.Controls.Add(lblTerminalMode);
        tabTerminal.Controls.Add(panelTerminalInput);
        tabTerminal.Location = new Point(8, 46);
        tabTerminal.Name = "tabTerminal";
        tabTerminal.Padding = new Padding(3);
        tabTerminal.Size = new Size(1284, 869);
        tabTerminal.TabIndex = 0;
        tabTerminal.Text = "Terminal";
        tabTerminal.UseVisualStyleBackColor = true;
        // 
        // panelTerminalActions
        // 
        panelTerminalActions.Controls.Add(btnReboot);
        panelTerminalActions.Controls.Add(btnFactoryReset);
        panelTerminalActions.Dock = DockStyle.Top;
        panelTerminalActions.Location = new Point(3, 3);
        panelTerminalActions.Name = "panelTerminalActions";
        panelTerminalActions.Padding = new Padding(6);
        panelTerminalActions.Size = new Size(1278, 60);
        panelTerminalActions.TabIndex = 3;
        // 
        // btnFactoryReset
        // 
        btnFactoryReset.BackColor = Color.Firebrick;
        btnFactoryReset.Dock = DockStyle.Left;
        btnFactoryReset.ForeColor = Color.White;
        btnFactoryReset.Location = new Point(6, 6);
        btnFactoryReset.Name = "btnFactoryReset";
        btnFactoryReset.Size = new Size(220, 48);
        btnFactoryReset.TabIndex = 0;
        btnFactoryReset.Text = "FACTORY RESET";
        btnFactoryReset.UseVisualStyleBackColor = false;
        btnFactoryReset.Click += btnFactoryReset_Click;
        // 
        // btnReboot
        // 
        btnReboot.AutoSize = true;
        btnReboot.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        btnReboot.BackColor = Color.Gold;
        btnReboot.Dock = DockStyle.Left;
        btnReboot.Location = new Point(226, 6);
        btnReboot.MinimumSize = new Size(220, 48);
        btnReboot.Name = "btnReboot";
        btnReboot.Size = new Size(220, 48);
        btnReboot.TabIndex = 1;
        btnReboot.Text = "REBOOT & RELOAD";
        btnReboot.UseVisualStyleBackColor = false;
        btnReboot.Click += btnReboot_Click;
        // 
        // lblTerminalMode
        // 
        lblTerminalMode.Dock = DockStyle.Top;
        lblTerminalMode.Font = new Font("Segoe UI", 9F, FontStyle.Italic, GraphicsUnit.Point);
        lblTerminalMode.Location = new Point(3, 63);
        lblTerminalMode.Name = "lblTerminalMode";
        lblTerminalMode.Padding = new Padding(4, 4, 4, 4);
        lblTerminalMode.Size = new Size(1278, 32);
        lblTerminalMode.TabIndex = 2;
        lblTerminalMode.Text = "Demo Terminal (simulated)";
        lblTerminalMode.Visible = false;
        // 
        // panelTerminalInput
        // 
        panelTerminalInput.Controls.Add(btnSend);
        panelTerminalInput.Controls.Add(txtCommand);
        panelTerminalInput.Dock = DockStyle.Bottom;
        panelTerminalInput.Location = new Point(3, 806);
        panelTerminalInput.Name = "panelTerminalInput";
        panelTerminalInput.Padding = new Padding(6);
        panelTerminalInput.Size = new Size(1278, 60);
        panelTerminalInput.TabIndex = 1;
        // 
        // btnSend
        // 
        btnSend.Dock = DockStyle.Right;
        btnSend.Location = new Point(1148, 6);
        btnSend.Name = "btnSend";
        btnSend.Size = new Size(124, 48);
        btnSend.TabIndex = 1;
        btnSend.Text = "Send";
        btnSend.UseVisualStyleBackColor = true;
        btnSend.Click += btnSend_Click;
        // 
        // txtCommand
        // 
        txtCommand.Dock = DockStyle.Fill;
        txtCommand.Location = new Point(6, 6);
        txtCommand.Name = "txtCommand";
        txtCommand.Size = new Size(1142, 39);
        txtCommand.TabIndex = 0;
        txtCommand.KeyDown += txtCommand_KeyDown;
        // 
        // txtLog
        // 
        txtLog.Dock = DockStyle.Fill;
        txtLog.Font = new Font("Consolas", 10F, FontStyle.Regular, GraphicsUnit.Point);
        txtLog.Location = new Point(3, 95);
        txtLog.Multiline = true;
        txtLog.Name = "txtLog";
        txtLog.ScrollBars = ScrollBars.Vertical;
        txtLog.Size = new Size(1278, 711);
        txtLog.TabIndex = 0;
        // 
        // MainForm
        // 
        AcceptButton = btnSend;
        AutoScaleDimensions = new SizeF(13F, 32F);
        AutoScaleMode = AutoScaleMode.Font;
        Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
        ClientSize = new Size(1300, 983);
        Controls.Add(tabs);
        Controls.Add(panelConnection);
        Name = "MainForm";
        Text = "ClimateSync Tool 1.0.23";
        panelFirmware.ResumeLayout(false);
        panelFirmware.PerformLayout();
        panelConnection.ResumeLayout(false);
        panelConnection.PerformLayout();
        tabs.ResumeLayout(false);
        layoutFirmwareMain.ResumeLayout(false);
        layoutFirmwareMain.PerformLayout();
        layoutFirmwareRow.ResumeLayout(false);
        layoutFirmwareRow.PerformLayout();
        tabFirmware.ResumeLayout(false);
        tabFirmware.PerformLayout();
        tabTerminal.ResumeLayout(false);
        tabTerminal.PerformLayout();
        panelTerminalInput.ResumeLayout(false);
        panelTerminalInput.PerformLayout();
        ResumeLayout(false);
    }

    #endregion

    private Panel panelConnection;
    private Label lblPort;
    private Label lblNetworkDevices;
    private ComboBox cmbPorts;
    private ComboBox cmbNetworkDevices;
    private Button btnRefreshPorts;
    private Button btnScanNetwork;
    private Button btnConnect;
    private Button btnConnectNetwork;
    private Button btnDisconnect;
    private Button btnDisconnectNetwork;
    private Button btnExportCsv;
    private Button btnImportCsv;
    private Button btnDemo;
    private Label lblDemoHelper;
    private Label lblDemoBadge;
    private Button btnExitDemo;
    private Label lblStatus;
    private Label lblNetworkStatus;
    private Label lblFirmwareSeparator;
    private Panel panelFirmware;
    private Label lblFirmwareInfo;
    private CheckBox chkTempUnit;
    private TabControl tabs;
    private TabPage tabFirmware;
    private Label lblFirmwareInstructions;
    private TableLayoutPanel layoutFirmwareMain;
    private TableLayoutPanel layoutFirmwareRow;
    private TextBox txtFirmwarePath;
    private Button btnBrowseFirmware;
    private Button btnUploadFirmware;
    private Label lblFirmwareStatus;
    private Label lblFirmwareNote;
    private TabPage tabTerminal;
    private Panel panelTerminalActions;
    private Button btnFactoryReset;
    private Button btnReboot;
    private Label lblTerminalMode;
    private Panel panelTerminalInput;
    private Button btnSend;
    private TextBox txtCommand;
    private TextBox txtLog;
}
