namespace ClimateSyncTool;

partial class PlaybackForm
{
    private System.ComponentModel.IContainer? components = null;

    private System.Windows.Forms.Panel panelRange = null!;
    private System.Windows.Forms.Label lblFrom = null!;
    private System.Windows.Forms.Label lblTo = null!;
    private System.Windows.Forms.DateTimePicker dtFrom = null!;
    private System.Windows.Forms.DateTimePicker dtTo = null!;
    private System.Windows.Forms.Button btnLoad = null!;
    private System.Windows.Forms.Button btnLast24h = null!;
    private System.Windows.Forms.Button btnLast7d = null!;
    private System.Windows.Forms.Button btnLast30d = null!;
    private System.Windows.Forms.Label lblLoadedCount = null!;
    private System.Windows.Forms.Label lblRangeSummary = null!;

    private System.Windows.Forms.Panel panelGoTo = null!;
    private System.Windows.Forms.Label lblGoTo = null!;
    private System.Windows.Forms.DateTimePicker dtGoTo = null!;
    private System.Windows.Forms.Button btnGoTo = null!;

    private System.Windows.Forms.Panel panelPlayback = null!;
    private System.Windows.Forms.Button btnPrev = null!;
    private System.Windows.Forms.Button btnPlayPause = null!;
    private System.Windows.Forms.Button btnNext = null!;
    private System.Windows.Forms.ComboBox cmbSpeed = null!;
    private System.Windows.Forms.Label lblCurrentTime = null!;
    private System.Windows.Forms.Label lblDeltaToSelected = null!;
    private System.Windows.Forms.TrackBar trkTimeline = null!;

    private PlaybackControlsView playbackControlsView = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();

        // panelRange
        this.panelRange = new System.Windows.Forms.Panel();
        this.lblFrom = new System.Windows.Forms.Label();
        this.dtFrom = new System.Windows.Forms.DateTimePicker();
        this.lblTo = new System.Windows.Forms.Label();
        this.dtTo = new System.Windows.Forms.DateTimePicker();
        this.btnLoad = new System.Windows.Forms.Button();
        this.btnLast24h = new System.Windows.Forms.Button();
        this.btnLast7d = new System.Windows.Forms.Button();
        this.btnLast30d = new System.Windows.Forms.Button();
        this.lblLoadedCount = new System.Windows.Forms.Label();
        this.lblRangeSummary = new System.Windows.Forms.Label();

        // panelGoTo
        this.panelGoTo = new System.Windows.Forms.Panel();
        this.lblGoTo = new System.Windows.Forms.Label();
        this.dtGoTo = new System.Windows.Forms.DateTimePicker();
        this.btnGoTo = new System.Windows.Forms.Button();

        // panelPlayback
        this.panelPlayback = new System.Windows.Forms.Panel();
        this.btnPrev = new System.Windows.Forms.Button();
        this.btnPlayPause = new System.Windows.Forms.Button();
        this.btnNext = new System.Windows.Forms.Button();
        this.cmbSpeed = new System.Windows.Forms.ComboBox();
        this.lblCurrentTime = new System.Windows.Forms.Label();
        this.lblDeltaToSelected = new System.Windows.Forms.Label();
        this.trkTimeline = new System.Windows.Forms.TrackBar();

        this.panelRange.SuspendLayout();
        this.panelGoTo.SuspendLayout();
        this.panelPlayback.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.trkTimeline).BeginInit();
        this.SuspendLayout();

        // Form
        this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.Text = "Playback / History";
        this.Width = 980;
        this.Height = 700;

        // ---- panelRange layout ----
        this.panelRange.Dock = System.Windows.Forms.DockStyle.Top;
        this.panelRange.Height = 70;
        this.panelRange.Padding = new System.Windows.Forms.Padding(10);

        // Row 1: From / To + Load + presets
        this.lblFrom.AutoSize = true;
        this.lblFrom.Text = "From:";
        this.lblFrom.Location = new System.Drawing.Point(12, 12);

        this.dtFrom.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
        this.dtFrom.Location = new System.Drawing.Point(60, 8);
        this.dtFrom.Width = 170;
        this.dtFrom.ShowUpDown = true;

        this.lblTo.AutoSize = true;
        this.lblTo.Text = "To:";
        this.lblTo.Location = new System.Drawing.Point(240, 12);

        this.dtTo.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
        this.dtTo.Location = new System.Drawing.Point(270, 8);
        this.dtTo.Width = 170;
        this.dtTo.ShowUpDown = true;

        this.btnLoad.Text = "Load";
        this.btnLoad.Location = new System.Drawing.Point(450, 6);
        this.btnLoad.Width = 70;

        this.btnLast24h.Text = "Last 24h";
        this.btnLast24h.Location = new System.Drawing.Point(530, 6);
        this.btnLast24h.Width = 80;

        this.btnLast7d.Text = "Last 7d";
        this.btnLast7d.Location = new System.Drawing.Point(620, 6);
        this.btnLast7d.Width = 70;

        this.btnLast30d.Text = "Last 30d";
        this.btnLast30d.Location = new System.Drawing.Point(700, 6);
        this.btnLast30d.Width = 80;

        // Row 2: Loaded count + range summary
        this.lblLoadedCount.AutoSize = true;
        this.lblLoadedCount.Text = "Loaded: 0 records";
        this.lblLoadedCount.Location = new System.Drawing.Point(12, 38);

        this.lblRangeSummary.AutoSize = true;
        this.lblRangeSummary.Text = "No records loaded.";
        this.lblRangeSummary.Location = new System.Drawing.Point(170, 38);

        // Add controls to panelRange
        this.panelRange.Controls.Add(this.lblFrom);
        this.panelRange.Controls.Add(this.dtFrom);
        this.panelRange.Controls.Add(this.lblTo);
        this.panelRange.Controls.Add(this.dtTo);
        this.panelRange.Controls.Add(this.btnLoad);
        this.panelRange.Controls.Add(this.btnLast24h);
        this.panelRange.Controls.Add(this.btnLast7d);
        this.panelRange.Controls.Add(this.btnLast30d);
        this.panelRange.Controls.Add(this.lblLoadedCount);
        this.panelRange.Controls.Add(this.lblRangeSummary);

        // ---- panelGoTo layout ----
        this.panelGoTo.Dock = System.Windows.Forms.DockStyle.Top;
        this.panelGoTo.Height = 45;
        this.panelGoTo.Padding = new System.Windows.Forms.Padding(10, 0, 10, 0);

        this.lblGoTo.AutoSize = true;
        this.lblGoTo.Text = "Go To:";
        this.lblGoTo.Location = new System.Drawing.Point(12, 12);

        this.dtGoTo.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
        this.dtGoTo.Location = new System.Drawing.Point(60, 8);
        this.dtGoTo.Width = 170;
        this.dtGoTo.ShowUpDown = true;

        this.btnGoTo.Text = "Go";
        this.btnGoTo.Location = new System.Drawing.Point(240, 6);
        this.btnGoTo.Width = 60;

        this.panelGoTo.Controls.Add(this.lblGoTo);
        this.panelGoTo.Controls.Add(this.dtGoTo);
        this.panelGoTo.Controls.Add(this.btnGoTo);

        // ---- panelPlayback layout ----
        this.panelPlayback.Dock = System.Windows.Forms.DockStyle.Top;
        this.panelPlayback.Height = 45;
        this.panelPlayback.Padding = new System.Windows.Forms.Padding(10, 0, 10, 0);

        this.btnPrev.Text = "Prev";
        this.btnPrev.Location = new System.Drawing.Point(12, 8);
        this.btnPrev.Width = 60;

        this.btnPlayPause.Text = "Play";
        this.btnPlayPause.Location = new System.Drawing.Point(80, 8);
        this.btnPlayPause.Width = 60;

        this.btnNext.Text = "Next";
        this.btnNext.Location = new System.Drawing.Point(148, 8);
        this.btnNext.Width = 60;

        this.cmbSpeed.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cmbSpeed.Location = new System.Drawing.Point(220, 8);
        this.cmbSpeed.Width = 80;

        this.lblCurrentTime.AutoSize = true;
        this.lblCurrentTime.Text = "Current: --";
        this.lblCurrentTime.Location = new System.Drawing.Point(320, 12);

        this.lblDeltaToSelected.AutoSize = true;
        this.lblDeltaToSelected.Text = "Δ to Go To: --";
        this.lblDeltaToSelected.Location = new System.Drawing.Point(520, 12);

        this.panelPlayback.Controls.Add(this.btnPrev);
        this.panelPlayback.Controls.Add(this.btnPlayPause);
        this.panelPlayback.Controls.Add(this.btnNext);
        this.panelPlayback.Controls.Add(this.cmbSpeed);
        this.panelPlayback.Controls.Add(this.lblCurrentTime);
        this.panelPlayback.Controls.Add(this.lblDeltaToSelected);

        // ---- trkTimeline ----
        this.trkTimeline.Dock = System.Windows.Forms.DockStyle.Top;
        this.trkTimeline.Minimum = 0;
        this.trkTimeline.Maximum = 0;
        this.trkTimeline.Height = 45;
        this.trkTimeline.TickStyle = System.Windows.Forms.TickStyle.None;

        // ---- playbackControlsView ----
        this.playbackControlsView = new PlaybackControlsView();
        this.playbackControlsView.Dock = System.Windows.Forms.DockStyle.Fill;

        // ---- Add everything to form in docking order (fill first, top panels after) ----
        this.Controls.Add(this.playbackControlsView);
        this.Controls.Add(this.trkTimeline);
        this.Controls.Add(this.panelPlayback);
        this.Controls.Add(this.panelGoTo);
        this.Controls.Add(this.panelRange);

        this.panelRange.ResumeLayout(false);
        this.panelRange.PerformLayout();
        this.panelGoTo.ResumeLayout(false);
        this.panelGoTo.PerformLayout();
        this.panelPlayback.ResumeLayout(false);
        this.panelPlayback.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.trkTimeline).EndInit();
        this.ResumeLayout(false);
    }
}
