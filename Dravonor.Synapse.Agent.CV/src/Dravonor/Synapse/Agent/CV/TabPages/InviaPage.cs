/*
 * Lets the user edit two per-user settings for one INVIA 4DM plug-in instance: the application
 * path and a single-digit monitor number. Initialize creates the controls and loads both values
 * from the current user's registry, falling back to the synchronized instance settings, and keeps
 * them as originals. IsDirty compares the text boxes against those originals. Save validates
 * through CanSave, writes only the changed values back to the registry, calls
 * InviaSettingsSynchronizer.Update and resets the originals. Initialize must run before any member
 * that reads the text boxes, because the controls are only created there.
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
using Dravonor.Synapse.Agent.CV.Invia;
using MessageBox = Dravonor.Synapse.XAML.MessageBox;
namespace Dravonor.Synapse.Agent.CV.TabPages
{
    [PlugInContract("Invia")]
    public class InviaPage : PlugInUserSettingsTabPageBase, IPlugInUserSettingsPage
    {
        #region Private Members
        /// <summary>
        /// Last loaded or saved application path; IsDirty, CanSave and Save compare Program.Text
        /// against it to decide what changed.
        /// </summary>
        private string originalPath = null;
        /// <summary>
        /// Last loaded or saved monitor value, compared against Monitor.Text in the same way.
        /// </summary>
        private string originalMonitor = null;
        /// <summary>
        /// Caption for the validation dialogs; it stays null until InitializeLocal runs.
        /// </summary>
        private string errorMsgTitle = null;
        public AnalysisIntegrationInstanceSettings settings;
        /// <summary>
        /// Set by Save and consumed by NeedRestart, so a completed save still reports a restart
        /// after IsDirty has gone back to false.
        /// </summary>
        private bool needsRestart = false;
        #endregion

        #region Constructor
        public InviaPage(IAgent agent, string instanceName)
            : base(agent, instanceName)
        {
            // The instance settings are fetched once here and are used only as fallbacks in
            // Initialize when the registry holds no value.
            settings = (AnalysisIntegrationInstanceSettings)InviaSettingsSynchronizer.GetSettings(ContractName, instanceName);
        }

        #endregion

        #region Initializing
        public void Initialize()
        {
            // Creates the text boxes; before this call Program and Monitor are null.
            InitializeComponent();
            originalPath = null;
            originalMonitor = null;

            needsRestart = false;

            // CreateSubKey opens the key or creates it if missing, so a first run leaves empty
            // keys under the plug-in's name instead of failing.
            using (RegistryKey itemInfoKey = Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns))
            {
                if (itemInfoKey != null)
                {
                    using (RegistryKey plugInKey = itemInfoKey.CreateSubKey(PlugInName))
                    {
                        if (plugInKey != null)
                        {
                            // A missing value yields the "" default, which the fallbacks below
                            // then replace.
                            originalPath = Program.Text = plugInKey.GetValue("Program", "").ToString();
                            originalMonitor = Monitor.Text = plugInKey.GetValue("Monitor", "").ToString();
                            plugInKey.Close();
                        }
                    }
                    itemInfoKey.Close();
                }
            }

            // An empty registry path falls back to the settings' AppPath, or to "" when that is
            // null as well.
            if (string.IsNullOrEmpty(originalPath))
                originalPath = Program.Text = settings.AppPath ?? "";

            // Monitor fallback order is registry value, then settings.Monitor, then "1"; an empty
            // registry value and a null settings.Monitor give "1" for both the original and the
            // text box.
            if (string.IsNullOrEmpty(originalMonitor))
            {
                if (string.IsNullOrEmpty(settings.Monitor))
                    originalMonitor = Monitor.Text = "1";
                else
                    originalMonitor = Monitor.Text = settings.Monitor;
            }
        }

        /// <summary>
        /// Applies translated captions, with the second Translate argument as the default text, and
        /// sets the dialog title that CanSave uses.
        /// </summary>
        public void InitializeLocal()
        {
            Text = InstanceName + " - " + Agent.I18N.Translate("InviaAppTitle", "INVIA 4DM");
            ProgramLabel.Text = Agent.I18N.Translate("InviaProgramLabel", "Application:");
            MonitorLabel.Text = Agent.I18N.Translate("InviaMonitorLabel", "Monitor (1-9):");
            ProgramBrowse.Text = Agent.I18N.Translate("InviaBrowseButton", "Browse");
            errorMsgTitle = Agent.I18N.Translate("PlugInConfigErrorTitle", "Error");
        }
        #endregion

        #region Save Logic
        public bool IsDirty
        {
            // Plain string comparison, so a value that is changed and then typed back to its
            // original counts as clean again.
            get { return (originalMonitor != Monitor.Text || originalPath != Program.Text); }
        }

        public bool NeedRestart
        {
            // Reading this clears needsRestart, so after a save the first read returns true and
            // later reads return false unless the text boxes still differ from the originals.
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

        public bool CanSave
        {
            // Checks only fields that differ from their originals, so an unchanged value passes
            // even if its file has since gone. Every check runs, so a blank monitor together with
            // a missing file produces two dialogs.
            get
            {
                bool valid = true;
                if (originalMonitor != Monitor.Text)
                {
                    if (Monitor.Text.Length == 0)
                    {
                        Agent.MessageBox.Show(Agent.I18N.Translate("InviaMonitorEmpty", "The INVIA 4DM Monitor field cannot be blank."),
                                       errorMsgTitle,
                                       MessageBox.Buttons.OK,
                                       MessageBox.Icons.Error,
                                       MessageBox.Styles.NativeOsStyle);
                        valid = false;
                    }
                }
                // An empty path is reported before the existence check, and any exception raised
                // while checking is shown and traced instead of propagating.
                if (originalPath != Program.Text)
                {
                    try
                    {
                        if (Program.Text.Length == 0)
                        {
                            Agent.MessageBox.Show(Agent.I18N.Translate("InviaProgramEmpty", "INVIA 4DM Application field cannot be blank."),
                                        errorMsgTitle,
                                        MessageBox.Buttons.OK,
                                        MessageBox.Icons.Error,
                                        MessageBox.Styles.NativeOsStyle);
                            valid = false;
                        }
                        else if (!File.Exists(Program.Text))
                        {
                            Agent.MessageBox.Show(Agent.I18N.Translate("InviaProgramWrong", "INVIA 4DM Application is not accessible.  Please select an existing accessible application."),
                                        errorMsgTitle,
                                        MessageBox.Buttons.OK,
                                        MessageBox.Icons.Error,
                                        MessageBox.Styles.NativeOsStyle);
                            valid = false;
                        }
                    }
                    catch (Exception e)
                    {
                        Agent.MessageBox.Show(Agent.I18N.Translate("InviaProgramError", "An error occurred while validating the INVIA 4DM Application."),
                                       errorMsgTitle,
                                       MessageBox.Buttons.OK,
                                       MessageBox.Icons.Error,
                                       MessageBox.Styles.NativeOsStyle);
                        Trace.TraceError("Error Invia Program Setting.\r\n{0}", e);
                        valid = false;
                    }
                }
                return valid;
            }
        }

        public void Save()
        {
            // Checking IsDirty first means an unchanged page returns without showing any
            // validation dialog.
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
                            // Only differing values are written, so an untouched registry value
                            // keeps whatever was stored before.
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
            // Called after the registry writes, and also when plugInKey could not be opened.
            InviaSettingsSynchronizer.Update(ContractName, InstanceName);

            // Resetting the originals makes IsDirty false until the user edits again.
            originalMonitor = Monitor.Text;
            originalPath = Program.Text;

            needsRestart = true; // settings are saved to registry, but not used until restart
        }
        #endregion

        #region Events
        /// <summary>
        /// Builds a filter that matches one exact file name: the current file's name when it
        /// exists, otherwise the translated default. With Program.Text pointing at an existing
        /// D:\Apps\tool.exe, the filter becomes "INVIA 4DM Application (tool.exe)|tool.exe" and the
        /// dialog opens in D:\Apps.
        /// </summary>
        private void OnBrosweClicked(object sender, EventArgs e)
        {
            string defaultAppName = Agent.I18N.Translate("InviaDefaultAppNameInBrowseFilter", "dicomwebretrieve.exe");
            bool programFileInfoPresent = false;

            if (!string.IsNullOrWhiteSpace(Program.Text) && File.Exists(Program.Text))
            {
                programFileInfoPresent = true;
            }
            string filter = string.Format(Agent.I18N.Translate("InviaBrowseFilter", "INVIA 4DM Application ({0})|{0}"), programFileInfoPresent ? Path.GetFileName(Program.Text) : defaultAppName);

            var openFileDialog = new OpenFileDialog();
            if (programFileInfoPresent)
                openFileDialog.InitialDirectory = Path.GetDirectoryName(Program.Text);
            openFileDialog.Filter = filter;
            openFileDialog.FilterIndex = 1;
            // RestoreDirectory puts the process's current directory back after the dialog closes.
            openFileDialog.RestoreDirectory = true;
            // Cancelling leaves Program.Text unchanged; choosing a file raises TextChanged and
            // with it the dirty notification.
            if (openFileDialog.ShowDialog() == DialogResult.OK)
                Program.Text = openFileDialog.FileName;
        }
        private void OnProgramTextChanged(object sender, EventArgs e)
        {
            // Reports the current dirty state to the base page on every edit, including edits that
            // restore the original value.
            SetDirty(IsDirty);
        }

        /// <summary>
        /// Together with MaxLength = 1, this keeps the monitor to a single digit from 1 to 9: a
        /// non-digit or '0' clears the box and beeps. Clearing the text fires this handler again
        /// with an empty box, which then only updates the dirty state.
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
        /// InitializeComponent never assigns components, so here only the base disposal does any
        /// work.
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
        /// Lays out the label, text box and button rows at fixed pixel positions; InitializeLocal
        /// later replaces the design-time captions.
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
            // InviaPage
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
        /// Explicit interface members that forward to the base page's Dirty event, Page and
        /// PlugInName.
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
