/*
 * Lets the user edit two per-user settings for one Pie plug-in instance: the application path and
 * a single-digit monitor number. Initialize creates the controls, reads both values from the
 * current user's registry, falls back to PieSettingsSynchronizer's settings, and records the
 * results as originals. Edits are checked against those originals by IsDirty. Save runs CanSave
 * validation, writes only what changed to the registry, calls PieSettingsSynchronizer.Update and
 * resets the originals. Nothing that touches Program or Monitor works before Initialize, since the
 * controls are created there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Dravonor.Synapse.Helper.Model;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.CV.Pie;
using MessageBox = Dravonor.Synapse.XAML.MessageBox;
namespace Dravonor.Synapse.Agent.CV.TabPages
{
    [PlugInContract("Pie")]
    public class PiePage : PlugInUserSettingsTabPageBase, IPlugInUserSettingsPage
    {
        #region Private Members
        /// <summary>
        /// Baseline application path from the last load or save; differences from Program.Text
        /// drive dirty state, validation and which registry value Save writes.
        /// </summary>
        private string originalPath = null;
        /// <summary>
        /// Baseline monitor value, compared with Monitor.Text in the same way.
        /// </summary>
        private string originalMonitor = null;
        /// <summary>
        /// Title for error dialogs; null until InitializeLocal assigns it.
        /// </summary>
        private string errorMsgTitle = null;
        public AnalysisIntegrationInstanceSettings settings;
        /// <summary>
        /// Raised by Save and cleared on the first NeedRestart read, so a restart is still reported
        /// once after IsDirty has returned to false.
        /// </summary>
        private bool needsRestart = false;
        #endregion

        #region Constructor
        public PiePage(IAgent agent, string instanceName)
            : base(agent, instanceName)
        {
            // Read once at construction; Initialize uses AppPath and Monitor from it only when the
            // registry values are empty.
            settings = (AnalysisIntegrationInstanceSettings)PieSettingsSynchronizer.GetSettings(ContractName, instanceName);
        }

        #endregion

        #region Initializing
        public void Initialize()
        {
            // Program and Monitor are null until this creates them.
            InitializeComponent();
            originalPath = null;
            originalMonitor = null;

            needsRestart = false;

            // CreateSubKey creates missing keys, so the first run yields an empty plug-in key
            // rather than a failure.
            using (RegistryKey itemInfoKey = Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns))
            {
                if (itemInfoKey != null)
                {
                    using (RegistryKey plugInKey = itemInfoKey.CreateSubKey(PlugInName))
                    {
                        if (plugInKey != null)
                        {
                            // GetValue returns the "" default when the value is absent, which
                            // triggers the fallbacks below.
                            originalPath = Program.Text = plugInKey.GetValue("Program", "").ToString();
                            originalMonitor = Monitor.Text = plugInKey.GetValue("Monitor", "").ToString();
                            plugInKey.Close();
                        }
                    }
                    itemInfoKey.Close();
                }
            }

            // A path missing from the registry comes from settings.AppPath, or becomes "" if that
            // is null.
            if (string.IsNullOrEmpty(originalPath))
                originalPath = Program.Text = settings.AppPath ?? "";

            // Monitor resolves from the registry, then settings.Monitor, then "1"; a stored "3" is
            // kept, while an empty registry value with an empty settings.Monitor becomes "1".
            if (string.IsNullOrEmpty(originalMonitor))
            {
                if (string.IsNullOrEmpty(settings.Monitor))
                    originalMonitor = Monitor.Text = "1";
                else
                    originalMonitor = Monitor.Text = settings.Monitor;
            }
        }

        /// <summary>
        /// Sets translated captions, with each Translate call's second argument as fallback text,
        /// and the error title CanSave needs.
        /// </summary>
        public void InitializeLocal()
        {
            Text = InstanceName + " - " + Agent.I18N.Translate("PieAppTitle", "Cass - Pie:");
            ProgramLabel.Text = Agent.I18N.Translate("PieProgramLabel", "Application:");
            MonitorLabel.Text = Agent.I18N.Translate("PieMonitorLabel", "Monitor (1-9):");
            ProgramBrowse.Text = Agent.I18N.Translate("PieBrowseButton", "Browse");
            errorMsgTitle = Agent.I18N.Translate("PlugInConfigErrorTitle", "Error");
        }
        #endregion

        #region Save Logic
        public bool IsDirty
        {
            // Direct string comparison: reverting a field by hand makes the page clean again.
            get { return (originalMonitor != Monitor.Text || originalPath != Program.Text); }
        }

        public bool NeedRestart
        {
            // Side effect on read: needsRestart is reset, so only the first read after a save
            // returns true unless fields are still dirty.
            get
            {
                if (IsDirty ||
                    needsRestart)
                {
                    needsRestart = false;
                    return true;
                }
                return false;
            }

        }

        /// <summary>
        /// Only changed fields are validated, and each failure shows its own dialog; a blank
        /// monitor plus an empty path yields two dialogs and false.
        /// </summary>
        public bool CanSave
        {
            get
            {
                bool valid = true;
                if (originalMonitor != Monitor.Text)
                {
                    if (Monitor.Text.Length == 0)
                    {
                        Agent.MessageBox.Show(Agent.I18N.Translate("PieMonitorEmpty", "Pie Caas Monitor field cannot be blank."),
                                       errorMsgTitle,
                                       MessageBox.Buttons.OK,
                                       MessageBox.Icons.Error,
                                       MessageBox.Styles.NativeOsStyle);
                        valid = false;
                    }
                }
                // The empty check comes before File.Exists, and exceptions from the check are
                // shown and traced rather than thrown to the caller.
                if (originalPath != Program.Text)
                {
                    try
                    {
                        if (Program.Text.Length == 0)
                        {
                            Agent.MessageBox.Show(Agent.I18N.Translate("PieProgramEmpty", "Pie Caas Application field cannot be blank."),
                                        errorMsgTitle,
                                        MessageBox.Buttons.OK,
                                        MessageBox.Icons.Error,
                                        MessageBox.Styles.NativeOsStyle);
                            valid = false;
                        }
                        else if (!File.Exists(Program.Text))
                        {
                            Agent.MessageBox.Show(Agent.I18N.Translate("PieProgramWrong", "Pie Caas Application is not accessible.  Please select an existing accessible application."),
                                        errorMsgTitle,
                                        MessageBox.Buttons.OK,
                                        MessageBox.Icons.Error,
                                        MessageBox.Styles.NativeOsStyle);
                            valid = false;
                        }
                    }
                    catch (Exception e)
                    {
                        Agent.MessageBox.Show(Agent.I18N.Translate("PieProgramError", "There was an error validating the Pie Caas Application."),
                                       errorMsgTitle,
                                       MessageBox.Buttons.OK,
                                       MessageBox.Icons.Error,
                                       MessageBox.Styles.NativeOsStyle);
                        Trace.TraceError("Error Pie Program Setting.\r\n{0}", e);
                        valid = false;
                    }
                }
                return valid;
            }
        }

        public void Save()
        {
            // Returning on a clean page first keeps CanSave from showing dialogs when nothing
            // changed.
            if (!IsDirty) return;
            if (!CanSave) return;

            using (RegistryKey itemInfoKey = Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns))
            {
                if (itemInfoKey != null)
                {
                    using (RegistryKey plugInKey = itemInfoKey.CreateSubKey(PlugInName))
                    {
                        if (plugInKey != null)
                        {
                            // Each value is written only when it differs, leaving other stored
                            // values as they were.
                            if (originalMonitor != Monitor.Text)
                            {
                                plugInKey.SetValue("Monitor", Monitor.Text, RegistryValueKind.String);
                            }
                            if (originalPath != Program.Text)
                            {
                                plugInKey.SetValue("Program", Program.Text, RegistryValueKind.String);
                            }
                            plugInKey.Close();
                        }
                    }
                    itemInfoKey.Close();
                }
            }
            // Runs after the registry block, even when plugInKey could not be opened.
            PieSettingsSynchronizer.Update(ContractName, InstanceName);

            // New baseline: IsDirty is false from here until the next edit.
            originalMonitor = Monitor.Text;
            originalPath = Program.Text;

            needsRestart = true; // settings are saved to registry, but not used until restart
        }
        #endregion

        #region Events
        /// <summary>
        /// Unlike the application label and filter text, the default file name here is not
        /// translated. The filter matches only one exact file name; with an existing
        /// D:\Apps\Caas.exe it reads "Pie-Caas Application (Caas.exe)|Caas.exe" and the dialog
        /// starts in D:\Apps.
        /// </summary>
        private void OnBrosweClicked(object sender, EventArgs e)
        {

            string defaultAppName = "Caas.exe";
            bool programFileInfoPresent = false;

            if (!string.IsNullOrWhiteSpace(Program.Text) && File.Exists(Program.Text))
            {
                programFileInfoPresent = true;
            }
            string filter = string.Format(Agent.I18N.Translate("PieBrowseFilter", "Pie-Caas Application ({0})|{0}"), programFileInfoPresent ? Path.GetFileName(Program.Text) : defaultAppName);

            var openFileDialog = new OpenFileDialog();
            if (programFileInfoPresent)
                openFileDialog.InitialDirectory = Path.GetDirectoryName(Program.Text);
            openFileDialog.Filter = filter;
            openFileDialog.FilterIndex = 1;
            // Restores the process's current directory once the dialog closes.
            openFileDialog.RestoreDirectory = true;
            // On OK the new path raises TextChanged, which updates the dirty state; on cancel
            // nothing changes.
            if (openFileDialog.ShowDialog() == DialogResult.OK)
                Program.Text = openFileDialog.FileName;
        }
        private void OnProgramTextChanged(object sender, EventArgs e)
        {
            // Pushes the dirty state to the base page on every path edit.
            SetDirty(IsDirty);
        }

        /// <summary>
        /// With MaxLength = 1 this limits the monitor to one digit from 1 to 9, clearing the box
        /// and beeping on a non-digit or '0'. The clearing assignment re-enters this handler with
        /// empty text, which only refreshes the dirty state.
        /// </summary>
        private void OnMonitorTextChanged(object sender, EventArgs e)
        {
            if (Monitor.Text.Length > 0)
            {
                if (Char.IsDigit(Monitor.Text[0]) == false ||
                    Monitor.Text[0] == '0')
                {
                    Monitor.Text = "";
                    System.Console.Beep();
                }
            }
            SetDirty(IsDirty);
        }
        #endregion

        #region Dispose
        /// <summary>
        /// components is never assigned by InitializeComponent, so disposal here comes down to the
        /// base call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Component Designer generated code

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label ProgramLabel;
        private System.Windows.Forms.TextBox Program;
        private System.Windows.Forms.Button ProgramBrowse;
        private System.Windows.Forms.Label MonitorLabel;
        private System.Windows.Forms.TextBox Monitor;

        /// <summary>
        /// Places the controls at fixed pixel coordinates; InitializeLocal replaces the design-time
        /// captions.
        /// </summary>
        private void InitializeComponent()
        {
            this.ProgramLabel = new System.Windows.Forms.Label();
            this.Program = new System.Windows.Forms.TextBox();
            this.ProgramBrowse = new System.Windows.Forms.Button();
            this.MonitorLabel = new System.Windows.Forms.Label();
            this.Monitor = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // ProgramLabel
            // 
            this.ProgramLabel.AutoSize = true;
            this.ProgramLabel.Location = new System.Drawing.Point(0, 25);
            this.ProgramLabel.Name = "ProgramLabel";
            this.ProgramLabel.Size = new System.Drawing.Size(150, 13);
            this.ProgramLabel.TabIndex = 0;
            this.ProgramLabel.Text = "ImageCom Application";
            // 
            // Program
            // 
            this.Program.Location = new System.Drawing.Point(260, 20);
            this.Program.Name = "Program";
            this.Program.Size = new System.Drawing.Size(600, 24);
            this.Program.TabIndex = 0;
            this.Program.TextChanged += new System.EventHandler(this.OnProgramTextChanged);
            // 
            // ProgramBrowse
            // 
            this.ProgramBrowse.AutoSize = true;
            this.ProgramBrowse.Location = new System.Drawing.Point(865, 15);
            this.ProgramBrowse.Name = "ProgramBrowse";
            this.ProgramBrowse.Size = new System.Drawing.Size(85, 26);
            this.ProgramBrowse.TabIndex = 0;
            this.ProgramBrowse.Text = "Browse";
            this.ProgramBrowse.UseVisualStyleBackColor = true;
            this.ProgramBrowse.Click += new System.EventHandler(this.OnBrosweClicked);
            // 
            // MonitorLabel
            // 
            this.MonitorLabel.AutoSize = true;
            this.MonitorLabel.Location = new System.Drawing.Point(0, 70);
            this.MonitorLabel.Name = "MonitorLabel";
            this.MonitorLabel.Size = new System.Drawing.Size(42, 13);
            this.MonitorLabel.TabIndex = 0;
            this.MonitorLabel.Text = "Monitor";
            // 
            // Monitor
            // 
            this.Monitor.Location = new System.Drawing.Point(260, 65);
            this.Monitor.MaxLength = 1;
            this.Monitor.Name = "Monitor";
            this.Monitor.Size = new System.Drawing.Size(100, 24);
            this.Monitor.TabIndex = 0;
            this.Monitor.TextChanged += new System.EventHandler(this.OnMonitorTextChanged);
            // 
            // PiePage
            // 
            this.Controls.Add(this.ProgramLabel);
            this.Controls.Add(this.Program);
            this.Controls.Add(this.ProgramBrowse);
            this.Controls.Add(this.MonitorLabel);
            this.Controls.Add(this.Monitor);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        #region IPlugInUserSettingsPage Members


        /// <summary>
        /// Explicit interface implementation forwarding Dirty, Page and PlugInName to the base
        /// page.
        /// </summary>
        event Dravonor.Synapse.Agent.PlugIn.Interfaces.DirtyEventHandler IPlugInUserSettingsPage.Dirty
        {
            add { base.Dirty += value; }
            remove { base.Dirty -= value; }
        }

        System.Windows.Forms.TabPage IPlugInUserSettingsPage.Page
        {
            get { return base.Page; }
        }

        string IPlugInUserSettingsPage.PlugInName
        {
            get { return base.PlugInName; }
        }
        #endregion
    }
}
