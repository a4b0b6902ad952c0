/*
 * Runs a Windows Forms front end that scans a range of bus addresses for detectors, lists them,
 * and programs the checked ones with a data file through a FlashLoader.FlashLoader instance. Six
 * State objects drive the form. Button clicks and loader events feed string inputs to
 * AdvanceState, each state's input handler picks the next state, and each enter handler sets the
 * controls and starts, selects on or cancels the loader. The loader's event handlers mostly reach
 * controls through Invoke, and the log buffer is appended under a lock. Settings are restored on
 * load and saved on entering Scanning and on closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using Memory;
using FlashLoader;
using ELMEVO.Commons.Configuration;

namespace FlashLoaderGui
{
    public class FlashLoaderForm : Form
    {
        /// <summary>
        /// Set only by DisplayFileInfo and read by m_fld_DetectorFound to judge each detector it
        /// reports. Scanning calls DisplayFileInfo on entry, so this is not null by the time
        /// detectors are reported.
        /// </summary>
        private FlashLoader.Version m_currentFileVersion = null;
        private System.Windows.Forms.Label lblFile;
        private System.Windows.Forms.Label lblPort;
        private System.Windows.Forms.Label lblProfile;
        private System.Windows.Forms.Button btnOpenFile;
        private System.Windows.Forms.ComboBox cmbPort;
        private System.Windows.Forms.ComboBox cmbProfile;
        private System.Windows.Forms.GroupBox grpSettings;
        private System.Windows.Forms.Label lblRangeLower;
        private System.Windows.Forms.TextBox txtLower;
        private System.Windows.Forms.TextBox txtUpper;
        private System.Windows.Forms.Label lblRangeUpper;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.TextBox txtFilename;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label lblVersion;
        private System.Windows.Forms.Label lblVersionLabel;
        /// <summary>
        /// The loader of the current run. It is created fresh on each entry to Scanning with its
        /// events wired to this form, and set to null on entry to Idle, which
        /// stCancelling_EnterEvent checks.
        /// </summary>
        private FlashLoader.FlashLoader m_fld;
        private System.Windows.Forms.Label lblState;
        private System.Windows.Forms.Button btnAdvanceState;
        /// <summary>
        /// lower and upper are parsed and ordered by stIdle_InputEvent before Scanning is chosen,
        /// then cast to byte for Start; the checks there keep both within 1 to 254, so the casts
        /// keep their values.
        /// </summary>
        private int lower;
        private int upper;
        private Button btnShowLog;
        private ProgressBar prgFrames;
        /// <summary>
        /// Text shown by the Show log button; Log appends to it under a lock, and LogReset replaces
        /// it when a new file is chosen.
        /// </summary>
        private StringBuilder sbLog;
        private Panel panel1;
        private ListView tlDetectors;
        private ColumnHeader colAddress;
        private ColumnHeader colProgram;
        private ColumnHeader colHardwareID;
        private ColumnHeader colFLDID;
        private ColumnHeader colCKID;
        private ColumnHeader colStatus;
        private State stIdle;
        private State stScanning;
        private State stKeepAlive;
        private State stProgramming;
        private State stError;
        private State stCancelling;
        /// <summary>
        /// Null until SetupStateMachine runs at the end of a successful load;
        /// FlashLoaderForm_Closing uses that to skip cancelling and saving.
        /// </summary>
        private State stCurrent ;
        /// <summary>
        /// Typed dataset whose Detector rows are added in step with tlDetectors items, so row n and
        /// list item n describe the same detector; stProgramming_EnterEvent relies on that pairing.
        /// </summary>
        private Detectors detectors1;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem aboutToolStrip;


        /// <summary>
        /// Both flags come only from the configuration in RestoreSettings. The first is handed to
        /// each new loader after it is built, the second to the loader's constructor.
        /// </summary>
        private bool glbBugFixOldFLD = false;
        private bool rts = false;

        private UserConfiguration ConfigSettings =
            new UserConfiguration("FlashLoader");

        /// <summary>
        /// Only the controls and log buffer are made here; ports, profiles, settings and the state
        /// machine come in FlashLoaderForm_Load.
        /// </summary>
        public FlashLoaderForm()
        {
            InitializeComponent();
            sbLog = new StringBuilder();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and places the controls. The list view's columns are added in the order Program,
        /// Address, HW ID, FLDID, CodeKey, Status, and sub-items fill them in that order whatever
        /// DisplayIndex shows, with the checkbox in the first column. The txtUpper default of 254
        /// is later overwritten by RestoreSettings.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FlashLoaderForm));
            this.lblFile = new System.Windows.Forms.Label();
            this.lblPort = new System.Windows.Forms.Label();
            this.lblProfile = new System.Windows.Forms.Label();
            this.txtFilename = new System.Windows.Forms.TextBox();
            this.btnOpenFile = new System.Windows.Forms.Button();
            this.cmbPort = new System.Windows.Forms.ComboBox();
            this.cmbProfile = new System.Windows.Forms.ComboBox();
            this.grpSettings = new System.Windows.Forms.GroupBox();
            this.lblVersionLabel = new System.Windows.Forms.Label();
            this.lblRangeUpper = new System.Windows.Forms.Label();
            this.txtUpper = new System.Windows.Forms.TextBox();
            this.txtLower = new System.Windows.Forms.TextBox();
            this.lblRangeLower = new System.Windows.Forms.Label();
            this.lblVersion = new System.Windows.Forms.Label();
            this.btnAdvanceState = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.prgFrames = new System.Windows.Forms.ProgressBar();
            this.lblState = new System.Windows.Forms.Label();
            this.btnShowLog = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.tlDetectors = new System.Windows.Forms.ListView();
            this.colProgram = new System.Windows.Forms.ColumnHeader();
            this.colAddress = new System.Windows.Forms.ColumnHeader();
            this.colHardwareID = new System.Windows.Forms.ColumnHeader();
            this.colFLDID = new System.Windows.Forms.ColumnHeader();
            this.colCKID = new System.Windows.Forms.ColumnHeader();
            this.colStatus = new System.Windows.Forms.ColumnHeader();
            this.detectors1 = new FlashLoaderGui.Detectors();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.aboutToolStrip = new System.Windows.Forms.ToolStripMenuItem();
            this.grpSettings.SuspendLayout();
            this.panel1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.detectors1)).BeginInit();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblFile
            // 
            this.lblFile.Location = new System.Drawing.Point(8, 24);
            this.lblFile.Name = "lblFile";
            this.lblFile.Size = new System.Drawing.Size(40, 16);
            this.lblFile.TabIndex = 2;
            this.lblFile.Text = "File";
            // 
            // lblPort
            // 
            this.lblPort.Location = new System.Drawing.Point(352, 48);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new System.Drawing.Size(40, 16);
            this.lblPort.TabIndex = 3;
            this.lblPort.Text = "Port";
            // 
            // lblProfile
            // 
            this.lblProfile.Location = new System.Drawing.Point(352, 72);
            this.lblProfile.Name = "lblProfile";
            this.lblProfile.Size = new System.Drawing.Size(48, 16);
            this.lblProfile.TabIndex = 4;
            this.lblProfile.Text = "Profile";
            // 
            // txtFilename
            // 
            this.txtFilename.Location = new System.Drawing.Point(56, 24);
            this.txtFilename.Name = "txtFilename";
            this.txtFilename.Size = new System.Drawing.Size(576, 20);
            this.txtFilename.TabIndex = 5;
            // 
            // btnOpenFile
            // 
            this.btnOpenFile.Location = new System.Drawing.Point(640, 24);
            this.btnOpenFile.Name = "btnOpenFile";
            this.btnOpenFile.Size = new System.Drawing.Size(24, 20);
            this.btnOpenFile.TabIndex = 6;
            this.btnOpenFile.Text = "...";
            this.btnOpenFile.Click += new System.EventHandler(this.btnOpenFile_Click);
            // 
            // cmbPort
            // 
            this.cmbPort.Location = new System.Drawing.Point(400, 48);
            this.cmbPort.Name = "cmbPort";
            this.cmbPort.Size = new System.Drawing.Size(104, 21);
            this.cmbPort.TabIndex = 7;
            // 
            // cmbProfile
            // 
            this.cmbProfile.Location = new System.Drawing.Point(400, 72);
            this.cmbProfile.Name = "cmbProfile";
            this.cmbProfile.Size = new System.Drawing.Size(104, 21);
            this.cmbProfile.TabIndex = 8;
            this.cmbProfile.SelectedIndexChanged += new System.EventHandler(this.cmbProfile_SelectedIndexChanged);
            // 
            // grpSettings
            // 
            this.grpSettings.Controls.Add(this.lblVersionLabel);
            this.grpSettings.Controls.Add(this.lblRangeUpper);
            this.grpSettings.Controls.Add(this.txtUpper);
            this.grpSettings.Controls.Add(this.txtLower);
            this.grpSettings.Controls.Add(this.lblRangeLower);
            this.grpSettings.Controls.Add(this.cmbPort);
            this.grpSettings.Controls.Add(this.lblProfile);
            this.grpSettings.Controls.Add(this.txtFilename);
            this.grpSettings.Controls.Add(this.cmbProfile);
            this.grpSettings.Controls.Add(this.lblPort);
            this.grpSettings.Controls.Add(this.lblFile);
            this.grpSettings.Controls.Add(this.btnOpenFile);
            this.grpSettings.Controls.Add(this.lblVersion);
            this.grpSettings.Location = new System.Drawing.Point(8, 8);
            this.grpSettings.Name = "grpSettings";
            this.grpSettings.Size = new System.Drawing.Size(680, 101);
            this.grpSettings.TabIndex = 9;
            this.grpSettings.TabStop = false;
            this.grpSettings.Text = "Settings";
            // 
            // lblVersionLabel
            // 
            this.lblVersionLabel.Location = new System.Drawing.Point(8, 48);
            this.lblVersionLabel.Name = "lblVersionLabel";
            this.lblVersionLabel.Size = new System.Drawing.Size(48, 16);
            this.lblVersionLabel.TabIndex = 14;
            this.lblVersionLabel.Text = "Version";
            // 
            // lblRangeUpper
            // 
            this.lblRangeUpper.Location = new System.Drawing.Point(590, 72);
            this.lblRangeUpper.Name = "lblRangeUpper";
            this.lblRangeUpper.Size = new System.Drawing.Size(16, 16);
            this.lblRangeUpper.TabIndex = 12;
            this.lblRangeUpper.Text = "to";
            // 
            // txtUpper
            // 
            this.txtUpper.Location = new System.Drawing.Point(616, 72);
            this.txtUpper.Name = "txtUpper";
            this.txtUpper.Size = new System.Drawing.Size(48, 20);
            this.txtUpper.TabIndex = 11;
            this.txtUpper.Text = "254";
            this.txtUpper.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // txtLower
            // 
            this.txtLower.Location = new System.Drawing.Point(616, 48);
            this.txtLower.Name = "txtLower";
            this.txtLower.Size = new System.Drawing.Size(48, 20);
            this.txtLower.TabIndex = 10;
            this.txtLower.Text = "1";
            this.txtLower.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // lblRangeLower
            // 
            this.lblRangeLower.Location = new System.Drawing.Point(512, 48);
            this.lblRangeLower.Name = "lblRangeLower";
            this.lblRangeLower.Size = new System.Drawing.Size(103, 16);
            this.lblRangeLower.TabIndex = 9;
            this.lblRangeLower.Text = "Address range from";
            // 
            // lblVersion
            // 
            this.lblVersion.Location = new System.Drawing.Point(56, 48);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(272, 16);
            this.lblVersion.TabIndex = 13;
            // 
            // btnAdvanceState
            // 
            this.btnAdvanceState.Location = new System.Drawing.Point(8, 112);
            this.btnAdvanceState.Name = "btnAdvanceState";
            this.btnAdvanceState.Size = new System.Drawing.Size(88, 23);
            this.btnAdvanceState.TabIndex = 10;
            this.btnAdvanceState.Text = "Scan";
            this.btnAdvanceState.Click += new System.EventHandler(this.btnAdvanceState_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Enabled = false;
            this.btnCancel.Location = new System.Drawing.Point(104, 112);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(88, 23);
            this.btnCancel.TabIndex = 12;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // prgFrames
            // 
            this.prgFrames.Location = new System.Drawing.Point(296, 112);
            this.prgFrames.Name = "prgFrames";
            this.prgFrames.Size = new System.Drawing.Size(232, 23);
            this.prgFrames.TabIndex = 13;
            // 
            // lblState
            // 
            this.lblState.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblState.Location = new System.Drawing.Point(536, 112);
            this.lblState.Name = "lblState";
            this.lblState.Size = new System.Drawing.Size(152, 23);
            this.lblState.TabIndex = 14;
            this.lblState.Text = "Idle";
            // 
            // btnShowLog
            // 
            this.btnShowLog.Location = new System.Drawing.Point(200, 112);
            this.btnShowLog.Name = "btnShowLog";
            this.btnShowLog.Size = new System.Drawing.Size(88, 23);
            this.btnShowLog.TabIndex = 15;
            this.btnShowLog.Text = "Show log";
            this.btnShowLog.Click += new System.EventHandler(this.btnShowLog_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.grpSettings);
            this.panel1.Controls.Add(this.btnAdvanceState);
            this.panel1.Controls.Add(this.btnCancel);
            this.panel1.Controls.Add(this.prgFrames);
            this.panel1.Controls.Add(this.lblState);
            this.panel1.Controls.Add(this.btnShowLog);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(0, 24);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(688, 143);
            this.panel1.TabIndex = 16;
            // 
            // tlDetectors
            // 
            this.tlDetectors.CheckBoxes = true;
            this.tlDetectors.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colProgram,
            this.colAddress,
            this.colHardwareID,
            this.colFLDID,
            this.colCKID,
            this.colStatus});
            this.tlDetectors.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlDetectors.Location = new System.Drawing.Point(0, 167);
            this.tlDetectors.Name = "tlDetectors";
            this.tlDetectors.Size = new System.Drawing.Size(688, 366);
            this.tlDetectors.TabIndex = 17;
            this.tlDetectors.UseCompatibleStateImageBehavior = false;
            this.tlDetectors.View = System.Windows.Forms.View.Details;
            // 
            // colProgram
            // 
            this.colProgram.DisplayIndex = 1;
            this.colProgram.Text = "Program";
            // 
            // colAddress
            // 
            this.colAddress.DisplayIndex = 0;
            this.colAddress.Text = "Address";
            // 
            // colHardwareID
            // 
            this.colHardwareID.Text = "HW ID";
            // 
            // colFLDID
            // 
            this.colFLDID.DisplayIndex = 4;
            this.colFLDID.Text = "FLDID";
            // 
            // colCKID
            // 
            this.colCKID.DisplayIndex = 5;
            this.colCKID.Text = "CodeKey";
            // 
            // colStatus
            // 
            this.colStatus.DisplayIndex = 3;
            this.colStatus.Text = "Status";
            // 
            // detectors1
            // 
            this.detectors1.DataSetName = "Detectors";
            this.detectors1.Locale = new System.Globalization.CultureInfo("en-US");
            this.detectors1.SchemaSerializationMode = System.Data.SchemaSerializationMode.IncludeSchema;
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutToolStrip});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(688, 24);
            this.menuStrip1.TabIndex = 18;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // aboutToolStrip
            // 
            this.aboutToolStrip.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.aboutToolStrip.Name = "aboutToolStrip";
            this.aboutToolStrip.Size = new System.Drawing.Size(52, 20);
            this.aboutToolStrip.Text = "&About";
            this.aboutToolStrip.Click += new System.EventHandler(this.btn_about_click);
            // 
            // FlashLoaderForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.AutoValidate = System.Windows.Forms.AutoValidate.EnablePreventFocusChange;
            this.ClientSize = new System.Drawing.Size(688, 533);
            this.Controls.Add(this.tlDetectors);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.menuStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(704, 2000);
            this.MinimumSize = new System.Drawing.Size(704, 360);
            this.Name = "FlashLoaderForm";
            this.Text = "Britelio PRO-E Flash Loader";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FlashLoaderForm_Closing);
            this.Load += new System.EventHandler(this.FlashLoaderForm_Load);
            this.grpSettings.ResumeLayout(false);
            this.grpSettings.PerformLayout();
            this.panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.detectors1)).EndInit();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // STAThread on Main keeps the GUI thread in a single-threaded apartment, which Windows
            // Forms common dialogs such as OpenFileDialog need.
            Application.Run(new FlashLoaderForm());
        }

        /// <summary>
        /// Writes the five user settings in order. Any exception, including one from a null
        /// SelectedItem on an empty combo box, is swallowed. The keys before the failing one stay
        /// written, and the ones after it, such as Filename, are not written on that call.
        /// </summary>
        private void SaveSettings()
        {

            try
            {
                ConfigSettings.WriteSetting("Scan-Range-From", txtLower.Text);
                ConfigSettings.WriteSetting("Scan-Range-To", txtUpper.Text);
                ConfigSettings.WriteSetting("Communication-Profile", cmbProfile.SelectedItem.ToString());
                ConfigSettings.WriteSetting("Communication-Port", cmbPort.SelectedItem.ToString());
                ConfigSettings.WriteSetting("Filename", txtFilename.Text);
            }
            catch (Exception ex)
            {
                ex.ToString();
            }

        }

        private void RestoreSettings()
        {
            // The bug-fix flag adds a note to the window title, which FlashLoaderForm_Load set
            // just before calling this method.
            if (ConfigSettings.ReadBoolean("Bugfix-OldFLD", false))
            {
                glbBugFixOldFLD = true;
                this.Text += " für alten FLD";
            }
            // Missing keys give the range 1 to 10, which passes the scan checks because the
            // difference is 9.
            txtLower.Text = ConfigSettings.ReadString("Scan-Range-From", "1");
            txtUpper.Text = ConfigSettings.ReadString("Scan-Range-To", "10");

            // The saved profile and port are selected again; if no item matches, the first one
            // stays selected.
            string c_prof = ConfigSettings.ReadString("Communication-Profile", "Radio");
            string c_port = ConfigSettings.ReadString("Communication-Port", "COM1");
            // Each loop keeps going after a match, so if several items share the saved text, the
            // last one ends up selected.
            for (int i = 0; i < cmbProfile.Items.Count; i++ )
            {
                if (cmbProfile.Items[i].ToString() == c_prof)
                    cmbProfile.SelectedIndex = i;
            }
            for (int i = 0; i < cmbPort.Items.Count; i++)
            {
                if (cmbPort.Items[i].ToString() == c_port)
                    cmbPort.SelectedIndex = i;
            }
            txtFilename.Text = ConfigSettings.ReadString("Filename", "");
            // The version label is filled only for a file that exists. If the file is missing,
            // m_currentFileVersion stays null until a file is chosen or scanned.
            if (System.IO.File.Exists(txtFilename.Text))
                DisplayFileInfo();
            // Read last; it only takes effect when the next loader is built in
            // stScanning_EnterEvent.
            rts = ConfigSettings.ReadBoolean("Communication-RTS", false);
        }

       

        /// <summary>
        /// Each of the seven values is read on its own, and a read that throws falls back to that
        /// value's default. Any one successful read makes the whole profile custom. For example,
        /// with only Profile-Custom-WaitBetweenFrames set to 300, the result is Custom with 150,
        /// 10, 100, 500, 1500, 300 and 200. With no key readable it returns null, and no Custom
        /// entry is offered.
        /// </summary>
        private CommunicationProfile LoadCustomProfile()
        {
            int frameSize, askRounds, waitAfterInit, waitAfterStopWatchdog,
                waitAfterClearFlash, waitBetweenFrames, waitBetweenWaitFrames;
            bool customProfile = false;

            try
            {
                frameSize = ConfigSettings.ReadInt("Profile-Custom-FrameSize");
                customProfile = true;
            }
            catch
            {
                frameSize = 150;
            }
            try
            {
                askRounds = ConfigSettings.ReadInt("Profile-Custom-AskRounds");
                customProfile = true;
            }
            catch
            {
                askRounds = 10;
            }
            try
            {
                waitAfterInit = ConfigSettings.ReadInt("Profile-Custom-WaitAfterInit");
                customProfile = true;
            }
            catch
            {
                waitAfterInit = 100;
            }
            try
            {
                waitAfterStopWatchdog = ConfigSettings.ReadInt("Profile-Custom-WaitAfterStopWatchdog");
                customProfile = true;
            }
            catch
            {
                waitAfterStopWatchdog = 500;
            }
            try
            {
                waitAfterClearFlash = ConfigSettings.ReadInt("Profile-Custom-WaitAfterClearFlash");
                customProfile = true;
            }
            catch
            {
                waitAfterClearFlash = 1500;
            }
            try
            {
                waitBetweenFrames = ConfigSettings.ReadInt("Profile-Custom-WaitBetweenFrames");
                customProfile = true;
            }
            catch
            {
                waitBetweenFrames = 150;
            }
            try
            {
                waitBetweenWaitFrames = ConfigSettings.ReadInt("Profile-Custom-WaitBetweenWaitFrames");
                customProfile = true;
            }
            catch { waitBetweenWaitFrames = 200; }
            if (customProfile)
                return new CommunicationProfile("Custom", frameSize, askRounds,
                    waitAfterInit, waitAfterStopWatchdog, waitAfterClearFlash,
                    waitBetweenFrames, waitBetweenWaitFrames);
            return null;
        }


        #region FormEvents

        #region Events
        /// <summary>
        /// Logs the loader's error and feeds "error". No state handles that input by name, so each
        /// state's default branch leads to Error, and Error stays there.
        /// </summary>
        void m_fld_Error(object sender, FlashLoader.ErrorEventArgs e)
        {
            LogLine("Error: " + e.Error);
            AdvanceState("error");
        }

        /// <summary>
        /// Only the two listed statuses act; any other is ignored. "finished" leads to Idle from
        /// KeepAlive or Programming, and to Error from any other state. Only a successful finish is
        /// logged and turns the state label green.
        /// </summary>
        void m_fld_Finished(object source, FinishedEventArgs e)
        {
            switch (e.Status)
            {
                case FinishedEventArgs.STATUS_NODETFOUND: AdvanceState("finished"); break;
                case FinishedEventArgs.STATUS_OK:
                    {
                        LogLine("Finished");
                        AdvanceState("finished");
                        lblState.Invoke((MethodInvoker)delegate() {lblState.BackColor = System.Drawing.Color.Green; });
                    } break;
            }
        }

        /// <summary>
        /// The loader confirms cancellation; only Cancelling maps "fldcancelled" to Idle, and every
        /// other state goes to Error.
        /// </summary>
        void m_fld_Cancel(object sender, FlashLoader.CancelEventArgs e)
        {
            AdvanceState("fldcancelled");
        }



        /// <summary>
        /// Address 0 marks the end of the scan and moves Scanning to KeepAlive. For any other
        /// address, the item's own text stays empty, so the sub-items fill Address, HW ID, FLDID,
        /// CodeKey and Status, and the same values go into a dataset row. A hardware id of 255
        /// shows as 0xFF.
        /// </summary>
        void m_fld_DetectorFound(object sender, DetectorFoundEventArgs e)
        {
            ListViewItem lvi = new ListViewItem();
            if( e.address != 0 ) {
                lvi.Tag = e;
                lvi.SubItems.Add(e.address.ToString());
                lvi.SubItems.Add("0x" + e.hwid.ToString("X"));
                lvi.SubItems.Add(e.fldid.ToString());
                lvi.SubItems.Add(e.codekeyid.ToString());

                Detectors.DetectorRow dr = detectors1.Detector.NewDetectorRow();
                dr.Address = e.address;
                dr.Program = false;
                dr.HardwareID = "0x" + e.hwid.ToString("X");
                dr.FldID = e.fldid.ToString();
                dr.CodeKeyID = e.codekeyid.ToString();

                // With a valid file the ids are checked in the order hardware, FLDID, code key,
                // and the first mismatch names the status. Only a full match gives "found", the
                // one status that stProgramming_EnterEvent will program.
                if (m_currentFileVersion.Valid)
                {
                    if (m_currentFileVersion.HWIDMatch(e.hwid))
                    {
                        if (m_currentFileVersion.FLDIDMatch(e.fldid))
                        {
                            if (m_currentFileVersion.CodeKeyIDMatch(e.codekeyid))
                            {
                                dr.Status = "found";
                                lvi.SubItems.Add("found");
                            }
                            else
                            {
                                dr.Status = "CODEKEYID mismatch";
                                lvi.SubItems.Add("CODEKEYID mismatch");
                            }
                               
                        }
                        else
                        {
                            dr.Status = "FLDID mismatch";
                            lvi.SubItems.Add("FLDID mismatch");
                        }
                    }
                    else
                    {
                        dr.Status = "HWID mismatch";  
                        lvi.SubItems.Add("HWID mismatch");
                    }


                }
                else
                {//filetype invalid, code key unknown (0) -> due to old files being used
                    if (e.codekeyid == 0)
                    {
                        dr.Status = "found";
                        lvi.SubItems.Add("found");
                    }
                    else
                    {
                        dr.Status = "CODEKEYID mismatch or invalid file";
                        lvi.SubItems.Add("CODEKEYID mismatch or invalid file");
                    }
                }
                // The row and the list item are added together here so their indexes stay paired.
                // The list add goes through Invoke on the list control.
                detectors1.Detector.AddDetectorRow(dr);
                tlDetectors.Invoke((MethodInvoker)delegate()
                {
                    tlDetectors.Items.Add(lvi);
                });
                
                
            }
            else
                AdvanceState("keepalive");
        }

        /// <summary>
        /// Sets the bar's minimum, then its maximum, then its value, each through Invoke. The value
        /// comes last because ProgressBar rejects a value outside its range. With 40 packets in a
        /// round and packet 12 sent, the bar shows 12 of 40.
        /// </summary>
        void m_fld_PacketSent(object sender, PacketSentEventArgs e)
        {

            prgFrames.Invoke((MethodInvoker)delegate()
            {
                // running on the GUI thread
                if (prgFrames.Minimum != 0)
                    prgFrames.Minimum = 0;
            });
            prgFrames.Invoke((MethodInvoker)delegate()
            {
                // running on the GUI thread
                if (prgFrames.Maximum != e.PacketsInRound)
                    prgFrames.Maximum = e.PacketsInRound;
            });
            prgFrames.Invoke((MethodInvoker)delegate()
           {
               // running on the GUI thread
               prgFrames.Value = e.PacketInRound;
           });
        }

        /// <summary>
        /// A log line for a detector also replaces that detector's dataset Status with the log
        /// text; the list item is not changed. Programming picks only rows still marked "found", so
        /// a checked detector that has logged anything before then counts as a wrong selection. A
        /// missing row throws on lis[0], and the exception is ignored.
        /// </summary>
        void m_fld_Log(object sender, LogEventArgs e)
        {
            LogLine(e.Detector, e.Log);
            if (e.Detector != 0)
            {
                try
                {
                    Detectors.DetectorRow[] lis = (Detectors.DetectorRow[])detectors1.Detector.Select("Address = " + e.Detector.ToString());
                    tlDetectors.BeginUpdate();
                    lis[0].Status = e.Log;
                    tlDetectors.EndUpdate();
                }
                catch
                { }
            }
            else
            {
                
            }
            
        }

        #endregion

        #region GUIControls

        /// <summary>
        /// The Cancel button is enabled from Scanning on, and disabled again on entering Idle or
        /// Cancelling.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            AdvanceState("cancel");
        }

        

        /// <summary>
        /// Closing goes through the state machine first so a running loader is told to cancel, and
        /// the settings are then saved. When the load ended before the state machine was set up
        /// (no port), nothing runs and nothing was restored, so nothing is saved.
        /// </summary>
        private void FlashLoaderForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (stCurrent == null) return;
            // From Idle, "cancel" stays in Idle. From a running state it enters Cancelling, and
            // from Cancelling itself it leads to Error.
            AdvanceState("cancel");
            SaveSettings();
        }

        /// <summary>
        /// The dialog result is not checked; an empty FileName is taken as no choice. A chosen file
        /// resets the log, the progress bar and the state colour for a fresh run.
        /// </summary>
        private void btnOpenFile_Click(object sender, EventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "TI-Text files (*.txt)|*.txt";
            ofd.ShowDialog();
            if (ofd.FileName != null && ofd.FileName.Length > 0)
            {
                txtFilename.Text = ofd.FileName;
                DisplayFileInfo();
                LogReset();
                prgFrames.Invoke((MethodInvoker)delegate
                {
                    prgFrames.Value = 0;
                });
                lblState.BackColor = System.Drawing.SystemColors.Control;
            }


        }

        /// <summary>
        /// Parses the named file into a Version that is kept for detector matching; the label shows
        /// its text or an invalid-file note.
        /// </summary>
        private void DisplayFileInfo()
        {
            m_currentFileVersion = new FlashLoader.Version(txtFilename.Text);
            if (m_currentFileVersion.Valid)
            {
                lblVersion.Text = m_currentFileVersion.ToString();
            }
            else
            {
                lblVersion.Text = "Invalid data file";
            }
           
        }

        /// <summary>
        /// The order matters: ports and profiles must be in the combo boxes before RestoreSettings
        /// can reselect the saved ones, and SetupStateMachine comes last. Any exception, including
        /// the one thrown when no COM port exists, ends the application and leaves stCurrent null.
        /// </summary>
        private void FlashLoaderForm_Load(object sender, EventArgs e)
        {
            try
            {
                Text = "GALNOTRO PRO-E Flash Loader " + GetType().Assembly.GetName().Version.ToString(2);
                cmbPort.Items.AddRange(Port.EnumAvailPorts());
                if (cmbPort.Items.Count > 0)
                {
                    cmbPort.SelectedIndex = 0;
                }
                else
                {
                    MessageBox.Show("No COM-Ports available");
                    throw new Exception();
                }
                cmbProfile.Items.AddRange(CommunicationProfile.DefaultProfiles);

                // check for custom profile in settings
                CommunicationProfile cp = LoadCustomProfile();
                if (cp != null)
                    cmbProfile.Items.Add(cp);

                if (cmbProfile.Items.Count > 0)
                    cmbProfile.SelectedIndex = 0;

                RestoreSettings();

                SetupStateMachine();
            }
            catch
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// The button's own text is the input, so its labels Scan, Program and Reset must match the
        /// case labels in the input handlers.
        /// </summary>
        private void btnAdvanceState_Click(object sender, EventArgs e)
        {
            AdvanceState(btnAdvanceState.Text);
        }
        #endregion
        #region DisplayControl

        private void btnShowLog_Click(object sender, EventArgs e)
        {
            new LogForm() { Log = sbLog.ToString() }.ShowDialog();
        }

        /// <summary>
        /// The lock keeps appends from different callers apart. Each entry is a time such as
        /// 14:05:09.37, followed by the text and CRLF.
        /// </summary>
        private void Log(string log)
        {
            string time;
            lock(this) {
                time = DateTime.Now.ToString("HH:mm:ss.ff", System.Globalization.DateTimeFormatInfo.InvariantInfo);
                sbLog.Append(time + log + "\r\n");
            }


        }

        private void LogLine(string log)
        {
            Log(";    > " + log);
        }

        /// <summary>
        /// Detector 0 means no detector and uses the plain prefix. Other detectors get a
        /// three-digit address, so detector 7 with "ok" logs as 14:05:09.37; 007&gt; ok.
        /// </summary>
        private void LogLine(int detector, string log)
        {
            if (detector == 0)
            {
                LogLine(log);
            }
            else
            {
                Log("; " + detector.ToString("d3") + "> " + log);
            }
        }

        /// <summary>
        /// Replaces the buffer rather than clearing it; this runs when a file is chosen, not on
        /// each scan.
        /// </summary>
        private void LogReset()
        {
            sbLog = new StringBuilder();
        }
        #endregion
        #endregion

        #region State Machine

        /// <summary>
        /// Creates the six states, wires each one's enter and input handlers, and enters Idle with
        /// no predecessor, which sets the controls for a new run.
        /// </summary>
        private void SetupStateMachine()
        {
            stIdle = new State("Idle");
            stScanning = new State("Scanning");
            stKeepAlive = new State("KeepAlive");
            stProgramming = new State("Programming");
            stError = new State("Error");
            stCancelling = new State("Cancelling");
            stCurrent = stIdle;

            stIdle.EnterEvent += new State.EnterHandler(stIdle_EnterEvent);
            stIdle.InputEvent += new State.InputHandler(stIdle_InputEvent);

            stScanning.EnterEvent += new State.EnterHandler(stScanning_EnterEvent);
            stScanning.InputEvent += new State.InputHandler(stScanning_InputEvent);

            stKeepAlive.EnterEvent += new State.EnterHandler(stKeepAlive_EnterEvent);
            stKeepAlive.InputEvent += new State.InputHandler(stKeepAlive_InputEvent);

            stProgramming.EnterEvent += new State.EnterHandler(stProgramming_EnterEvent);
            stProgramming.InputEvent += new State.InputHandler(stProgramming_InputEvent);

            stError.EnterEvent += new State.EnterHandler(stError_EnterEvent);
            stError.InputEvent += new State.InputHandler(stError_InputEvent);

            stCancelling.EnterEvent += new State.EnterHandler(stCancelling_EnterEvent);
            stCancelling.InputEvent += new State.InputHandler(stCancelling_InputEvent);

            stIdle.Enter(null);
        }

        /// <summary>
        /// The next state is chosen and stored in stCurrent before its Enter runs. An enter handler
        /// that calls AdvanceState itself, as Scanning and Cancelling do, therefore moves on from
        /// the new state.
        /// </summary>
        private void AdvanceState(object input)

        {
            State old_state = stCurrent;
            stCurrent = stCurrent.Input(stCurrent, input);
            Console.WriteLine("Entering state {0}", stCurrent.Name);
            stCurrent.Enter(old_state);
        }

        #region StateIdle

        /// <summary>
        /// Idle is entered from loader event handlers as well as from clicks, so control changes go
        /// through Invoke. An Invoke failure is swallowed, so m_fld is still cleared.
        /// </summary>
        private void stIdle_EnterEvent(State ancestor, State current)
        {
            try
            {
            lblState.Invoke((MethodInvoker)delegate(){lblState.Text = "Idle";});
            txtFilename.Invoke((MethodInvoker)delegate() { txtFilename.Enabled = true; });
            btnOpenFile.Invoke((MethodInvoker)delegate() { btnOpenFile.Enabled = true; });
            cmbPort.Invoke((MethodInvoker)delegate() { cmbPort.Enabled = true; });
            cmbProfile.Invoke((MethodInvoker)delegate() { cmbProfile.Enabled = true; });
            txtLower.Invoke((MethodInvoker)delegate() { txtLower.Enabled = true; });
            txtUpper.Invoke((MethodInvoker)delegate() { txtUpper.Enabled = true; });
            btnAdvanceState.Invoke((MethodInvoker)delegate() { btnAdvanceState.Enabled = true; btnAdvanceState.Text = "Scan";});
            btnCancel.Invoke((MethodInvoker)delegate() { btnCancel.Enabled = false; });
            }
            catch{ }
            m_fld = null;
            
        }

        /// <summary>
        /// Only Scan does work here. A range given in reverse is swapped, so 20 to 15 becomes 15 to
        /// 20. The range must lie within 1 to 254 with upper minus lower below 10: 1 to 10 passes,
        /// 1 to 11 is refused. Parse errors land in the same catch.
        /// </summary>
        private State stIdle_InputEvent(State current, Object input)
        {
            if ((input is string) && (current == stIdle))
            {
                switch ((string)input)
                {
                    case "Scan":
                        if (txtFilename.Text == "") 
                        {
                            MessageBox.Show("Please select file first");
                            return stIdle;
                        }
                        if (!File.Exists(txtFilename.Text))
                        {
                            MessageBox.Show("File not found");
                            return stIdle;
                        }
                        try
                        {
                            lower = int.Parse(txtLower.Text);
                            upper = int.Parse(txtUpper.Text);
                            if (upper-lower<0)
                            {
                                int t = lower;
                                lower = upper;
                                upper = t;
                            }
                            if (lower < 1 || upper > 254)
                                throw new Exception();
                            if (upper - lower >= 10)
                                throw new Exception();
                        }
                        catch
                        {
                            MessageBox.Show("Invalid address range. Must be numeric, between 1 and 254 and  \n(0 < (upper - lower) <= 10)");
                            return stIdle;
                        }
                        return stScanning;
                    case "cancel":
                        return stIdle;
                    default:
                        return stError;
                }
            }
            else
                return stError;
        }
        #endregion

        #region StateScanning

        /// <summary>
        /// Entered only from the Scan button, so controls are set directly. Settings are saved
        /// first. The loader is then built from the selected port number, the RTS flag and the
        /// profile, and all its events are wired before Start is called.
        /// </summary>
        private void stScanning_EnterEvent(State ancestor, State current)
        {

            lblState.Text = "Scanning";
            lblState.BackColor = System.Drawing.SystemColors.Control;
            btnAdvanceState.Enabled = false;
            btnCancel.Enabled = true;
            SaveSettings();
            // The detectors are matched to this file, also when its name was typed in.
            DisplayFileInfo();
            txtFilename.Enabled = false;
            btnOpenFile.Enabled = false;
            cmbPort.Enabled = false;
            cmbProfile.Enabled = false;
            txtLower.Enabled = false;
            txtUpper.Enabled = false;
            m_fld = new FlashLoader.FlashLoader(((Port.PortDesc)cmbPort.SelectedItem).Number, rts ,(CommunicationProfile)cmbProfile.SelectedItem);
            m_fld.BugfixOldFLD = glbBugFixOldFLD;
            m_fld.Error += new FlashLoader.ErrorEventHandler(m_fld_Error);
            m_fld.Finished += new FinishedEventHandler(m_fld_Finished);
            m_fld.Cancel += new FlashLoader.CancelEventHandler(m_fld_Cancel);
            m_fld.DetectorFound += new DetectorFoundEventHandler(m_fld_DetectorFound);
            m_fld.PacketSent += new PacketSentEventHandler(m_fld_PacketSent);
            m_fld.Log += new LogEventHandler(m_fld_Log);
            // The list and the dataset are cleared together so that their indexes stay paired for
            // the new scan.
            tlDetectors.Items.Clear();
            detectors1.Clear();
            try
            {
                // If reading or starting throws, a State object rather than a string is passed on,
                // and Scanning's input handler turns any non-string into Error.
                TITextReader tir = new TITextReader(txtFilename.Text);
                m_fld.SetData(tir.Read());
                m_fld.Start((byte)lower, (byte)upper);
            }
            catch (Exception) 
            {
                LogLine("Invalid TI-Text-File");
                AdvanceState(stError);
            }
        }

        /// <summary>
        /// During the scan, only cancel and the address-0 keepalive report are valid inputs.
        /// </summary>
        private State stScanning_InputEvent(State current, object input)
        {
            if ((input is string) && (current == stScanning))
            {
                switch ((string)input)
                {
                    case "cancel":
                        return stCancelling;
                    case "keepalive":
                        return stKeepAlive;
                    default:
                        return stError;
                }
            }
            else
                return stError;
        }
        #endregion

        #region StateKeepAlive

        /// <summary>
        /// Relabels the button so its next click sends Program; the detectors found are now listed
        /// and can be checked.
        /// </summary>
        private void stKeepAlive_EnterEvent(State ancestor, State current)
        {
            lblState.Invoke((MethodInvoker) delegate () { lblState.Text = "Keep alive"; });
            btnAdvanceState.Invoke((MethodInvoker)delegate()
            {
                btnAdvanceState.Text = "Program";
                btnAdvanceState.Enabled = true;
            });
            
        }

        private State stKeepAlive_InputEvent(State current, object input)
        {
            if ((input is string) && (current == stKeepAlive))
            {
                switch ((string)input)
                {
                    case "cancel":
                        return stCancelling;
                    case "Program":
                        return stProgramming;
                    case "finished":
                        return stIdle;
                    default:
                        return stError;
                }
            }
            else
                return stError;
        }
        #endregion






        #region StateProgramming

        /// <summary>
        /// Walks dataset rows and list items by the same index. A checked row still marked found
        /// goes to SelectDetector and is marked programming. A checked row with any other status
        /// sets the wrong-selection flag, and an unchecked row clears all_selected. For example,
        /// with rows checked-found, unchecked and checked-HWID-mismatch, only the first is
        /// selected, all_selected is false and smth_wrong_selected is true.
        /// </summary>
        private void stProgramming_EnterEvent(State ancestor, State current)
        {
            lblState.Text = "Programming";
            bool all_selected = true;
            bool smth_wrong_selected = false;

            tlDetectors.BeginUpdate();
            int i = 0;
            foreach (Detectors.DetectorRow dr in detectors1.Detector.Rows)
            {
                ListViewItem lvi = tlDetectors.Items[i];
                if (lvi.Checked && dr.Status == "found")
                {
                    m_fld.SelectDetector((byte)dr.Address);
                    dr.Status = "programming";
                    all_selected &= true;
                }
                else if (lvi.Checked && dr.Status != "found")
                {
                    smth_wrong_selected = true;
                }
                else
                {
                    all_selected &= false;
                }
                i++;
            }
            tlDetectors.EndUpdate();
            btnAdvanceState.Enabled = false;
            m_fld.EndDetectorSelection(all_selected, smth_wrong_selected);
        }

        /// <summary>
        /// Only cancel and the loader's finished report are expected while programming.
        /// </summary>
        private State stProgramming_InputEvent(State current, object input)
        {
            if ((input is string) && (current == stProgramming))
            {
                switch ((string)input)
                {
                    case "cancel":
                        return stCancelling;
                    case "finished":
                        return stIdle;
                    default:
                        return stError;
                }
            }
            else
                return stError;
        }
        #endregion

        #region StateError

        /// <summary>
        /// Error can be entered from the loader's error event, so the change runs through Invoke
        /// and failures are swallowed. The red label stays until cancel or Reset leaves this state.
        /// </summary>
        private void stError_EnterEvent(State ancestor, State current)
        {
            try
            {
                lblState.Invoke((MethodInvoker)delegate()
                {
                    lblState.Text = "Error";
                    lblState.BackColor = System.Drawing.Color.Red;
                    btnAdvanceState.Enabled = false;
                });
            }
            catch { }
        }

        /// <summary>
        /// Cancel or Reset returns to Idle with the normal label colour; any other input keeps the
        /// form in Error.
        /// </summary>
        private State stError_InputEvent(State current, object input)
        {
            if ((input is string) && (current == stError))
            {
                switch ((string)input)
                {
                    case "cancel":
                        lblState.BackColor = System.Drawing.SystemColors.Control;
                        return stIdle;
                    case "Reset":
                        lblState.BackColor = System.Drawing.SystemColors.Control;
                        return stIdle;
                    default:
                        return stError;
                }
            }
            else
                return stError;
        }
        #endregion

        #region StateCancelling

        /// <summary>
        /// With no loader, the state completes at once through a nested fldcancelled input.
        /// Otherwise the form waits in Cancelling for the loader's Cancel event.
        /// </summary>
        private void stCancelling_EnterEvent(State ancestor, State current)
        {
            btnAdvanceState.Text = "Reset";
            btnCancel.Enabled = false;
            LogLine("Cancelling...");
            if (m_fld != null)
                m_fld.CancelFlashLoader();
            else
                AdvanceState("fldcancelled");
        }

        /// <summary>
        /// A second cancel, as from closing the window while cancelling, leads to Error. Reset and
        /// the loader's confirmation both log the end of the job and return to Idle.
        /// </summary>
        private State stCancelling_InputEvent(State current, object input)
        {
            if ((input is string) && (current == stCancelling))
            {
                switch ((string)input)
                {
                    case "cancel":
                        return stError;
                    case "Reset":
                        LogLine("Job cancelled");
                        lblState.BackColor = System.Drawing.SystemColors.Control;
                        return stIdle;
                    case "fldcancelled":
                        LogLine("Job cancelled");
                        lblState.BackColor = System.Drawing.SystemColors.Control;
                        return stIdle;
                    default:
                        return stError;
                }
            }
            else
                return stError;
        }
        #endregion


        #endregion

        private void cmbProfile_SelectedIndexChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Shown modeless, so the main form stays usable while the box is open.
        /// </summary>
        private void btn_about_click(object sender, EventArgs e)
        {
            AboutBox ab = new AboutBox();
            ab.Show();
        }

    }
}
