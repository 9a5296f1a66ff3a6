/*
 * User settings tab for one TomTec instance. It edits the application path and the monitor number
 * (1-9), both stored per user in the registry under the plug-in's name. Initialize must run before
 * InitializeLocal, because it creates the controls that InitializeLocal labels. Initialize loads
 * the stored values and falls back to the instance settings, or to "1" for the monitor. IsDirty
 * compares the text boxes with the loaded values. Save validates through CanSave, writes only the
 * changed values, notifies TomTecSettingsSynchronizer and marks a restart as pending, which
 * NeedRestart reports once.
 */
using Dravonor.Synapse.Agent.CV.TomTec;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using XamlMessageBox = Dravonor.Synapse.XAML.MessageBox;
using XamlMessageBoxButtons = Dravonor.Synapse.XAML.MessageBox.Buttons;
using XamlMessageBoxIcons = Dravonor.Synapse.XAML.MessageBox.Icons;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Microsoft.Win32;
using Dravonor.Synapse.Helper.Model;

namespace Dravonor.Synapse.Agent.CV.TabPages
{
    /// <summary>
    /// User settings page for the TomTec ImageCom application.
    /// </summary>
    [PlugInContract("TomTec")]
    public class TomTecPage : PlugInUserSettingsTabPageBase, IPlugInUserSettingsPage
    {
        #region Constructors and Destructor

        public TomTecPage(IAgent agent, String instanceName) : base(agent, instanceName)
        {
            // Settings come from the synchronizer by instance name and may be null when no
            // application matches.
            settings = (AnalysisIntegrationInstanceSettings)TomTecSettingsSynchronizer.GetSettings(base.ContractName, instanceName);
        }

        #endregion

        #region IPlugInUserSettingsPage Members Implementation

        public void Initialize()
        {
            // Creates the controls, so InitializeLocal and the other members fail if they run
            // before this call.
            InitializeComponent();

            //Initialize Private data.
            originalPath = null;
            originalMonitor = null;
            needsRestart = false;

            // CreateSubKey opens the key or creates it when it is missing, so a first run leaves
            // empty keys behind.
            RegistryKey regkey = Registry.CurrentUser.CreateSubKey(Dravonor.Synapse.Agent.Helper.RegistryKeys.PlugIns);
            if (regkey != null)
            {
                using (regkey)
                {
                    RegistryKey regkeyApp = regkey.CreateSubKey(this.PlugInName);
                    if (regkeyApp != null)
                    {
                        using (regkeyApp)
                        {
                            // A missing value reads as "", which the fallbacks below treat as not
                            // set.
                            originalPath = Program.Text = regkeyApp.GetValue("Program", "").ToString();
                            originalMonitor = Monitor.Text = regkeyApp.GetValue("Monitor", "").ToString();
                            regkeyApp.Close();
                        }
                    }
                    regkey.Close();
                }
            }

            // No registry key yet created for this app. This is the first time
            // that it has been launched.
            if (String.IsNullOrEmpty(originalPath))
            {
                // Falls back to the configured AppPath, or to "" when it is null.
                originalPath = Program.Text = settings.AppPath ?? "";
            }


            // Monitor order of preference: registry value, then settings.Monitor, then "1".
            if (String.IsNullOrEmpty(originalMonitor))
            {
                if (String.IsNullOrEmpty(settings.Monitor))
                {
                    originalMonitor = Monitor.Text = "1";
                }
                else
                {
                    originalMonitor = Monitor.Text = settings.Monitor;
                }
            }
        }

        public void InitializeLocal()
        {
            // Only labels and titles are set here; stored values are loaded in Initialize.
            this.Text = InstanceName + " - " + Agent.I18N.Translate("TomTecAppTitle", "ImageCom - TomTec:");
            this.ProgramLabel.Text = Agent.I18N.Translate("TomTecProgramLabel", "Application:");
            this.MonitorLabel.Text = Agent.I18N.Translate("TomTecMonitorLabel", "Monitor (1-9):");
            this.ProgramBrowse.Text = Agent.I18N.Translate("TomTecBrowseButton", "Browse");
            
            this.errorMsgTitle = Agent.I18N.Translate("PlugInConfigErrorTitle", "Error");
       }

        /// <summary>
        /// Gets value indicating if this page has unsaved changes.
        /// </summary>
        public bool IsDirty { get { return ((this.originalMonitor != Monitor.Text) || (this.originalPath != Program.Text)); } }

        /// <summary>
        /// Gets value indicating if the changes made in this page required the plugin
        /// that this page represents to be restarted for them to take effect.
        /// </summary>

        public bool NeedRestart
        {
            get
            {
                // Reading this clears needsRestart. After a Save, the first read returns true, and
                // later reads return true only while the page is dirty.
                if (IsDirty || needsRestart)
                {
                    needsRestart = false;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Validate page and return flag inidicating if page is ready
        /// to be saved.
        /// </summary>
        public bool CanSave
        {
            get
            {
                bool val = true;

                // Only changed fields are checked, so an unchanged blank value still passes. Each
                // failing check shows its own message box, and false is returned if any check
                // fails.
                if (originalMonitor != Monitor.Text)
                {
                    if (Monitor.Text.Length == 0)
                    {
                        Agent.MessageBox.Show(Agent.I18N.Translate("TomTecMonitorEmpty", "TomTec ImageCom Monitor field cannot be blank."), errorMsgTitle,
                                            XamlMessageBoxButtons.Ok, XamlMessageBoxIcons.None, XamlMessageBox.Styles.GrayScale);
                        val = false;
                    }
                }

                // An application path must be non-empty and name an existing file. Any exception
                // during the checks is shown and logged, and also blocks saving.
                if (originalPath != Program.Text)
                {
                    try
                    {
                        if (Program.Text.Length == 0)
                        {
                            Agent.MessageBox.Show(Agent.I18N.Translate("TomTecProgramEmpty", "TomTec ImageCom Application field cannot be blank."), errorMsgTitle,
                                                XamlMessageBoxButtons.Ok, XamlMessageBoxIcons.None, XamlMessageBox.Styles.GrayScale);
                            val = false;
                        }
                        else if (!File.Exists(Program.Text))
                        {
                            Agent.MessageBox.Show(Agent.I18N.Translate("TomTecProgramWrong", "TomTec ImageCom Application is not accessible.  Please select an existing accessible application."), errorMsgTitle,
                                                XamlMessageBoxButtons.Ok, XamlMessageBoxIcons.None, XamlMessageBox.Styles.GrayScale);
                            val = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Agent.MessageBox.Show(Agent.I18N.Translate("TomTecProgramError", "There was an error validating the TomTec ImageCom Application."), errorMsgTitle,
                                            XamlMessageBoxButtons.Ok, XamlMessageBoxIcons.None, XamlMessageBox.Styles.GrayScale);
                        Trace.TraceError("Error TomTec Program Setting.\r\n{0}", ex);
                        val = false;
                    }
                }
                return val;
            }
        }

        /// <summary>
        /// Save changes made in this page.
        /// </summary>
        public void Save()
        {
            // A page with no changes returns early without showing any validation messages.
            if (!IsDirty)
            {
                return;
            }

            if (!CanSave)
            {
                return;
            }

            RegistryKey regkey = Registry.CurrentUser.CreateSubKey(Dravonor.Synapse.Agent.Helper.RegistryKeys.PlugIns);
            if (regkey != null)
            {
                using (regkey)
                {
                    RegistryKey regkeyApp = regkey.CreateSubKey(this.PlugInName);
                    if (regkeyApp != null)
                    {
                        using (regkeyApp)
                        {
                            // Only changed values are written; an unchanged value keeps what the
                            // registry already holds.
                            if (originalMonitor != Monitor.Text)
                            {
                                regkeyApp.SetValue("Monitor", this.Monitor.Text, RegistryValueKind.String);
                            }
                            if (originalPath != Program.Text)
                            {
                                regkeyApp.SetValue("Program", this.Program.Text, RegistryValueKind.String);
                            }
                            regkeyApp.Close();
                        }
                    }
                    regkey.Close();
                }
            }
            // The running plug-in is notified after the registry write, so its update reads the
            // new values.
            TomTec.TomTecSettingsSynchronizer.Update(ContractName, InstanceName);
            // Resetting the originals clears IsDirty, and needsRestart keeps a single restart
            // request pending for NeedRestart.
            originalMonitor = Monitor.Text;
            originalPath = Program.Text;
            needsRestart = true;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Opens browse dialog and sets browse text box text with file path
        /// selected in browse dialog.
        /// </summary>
        private void OnBrosweClicked(object sender, EventArgs e)
        {
            string appName = Agent.I18N.Translate("DefaultAppNameInBrowseFilter", "ImageCom.exe");
            // A path that points to an existing file also decides the filter name and the starting
            // folder.
            bool isProgramTextExist = !string.IsNullOrWhiteSpace(Program.Text) && System.IO.File.Exists(Program.Text);

            // {0} is used twice, giving for example "ImageCom Application
            // (ImageCom.exe)|ImageCom.exe", so only files with that exact name are listed.
            string filter = string.Format(Agent.I18N.Translate("TomTecBrowseFilter", "ImageCom Application ({0})|{0}"),
                                isProgramTextExist ? System.IO.Path.GetFileName(Program.Text) : appName);

            OpenFileDialog browse = new OpenFileDialog();
            if (isProgramTextExist)
            {
                //If Program already set to valid path, set initial directory to its folder.
                browse.InitialDirectory = System.IO.Path.GetDirectoryName(Program.Text);
            }

            browse.Filter = filter;
            browse.FilterIndex = 1;
            // Restores the process's current directory after the dialog closes.
            browse.RestoreDirectory = true;
            if (browse.ShowDialog() == DialogResult.OK)
            {
                Program.Text = browse.FileName;
            }
        }

        private void OnProgramTextChanged(object sender, EventArgs e)
        {
            SetDirty(this.IsDirty);
        }

        private void OnMonitorTextChanged(object sender, EventArgs e)
        {
            // The Monitor box holds at most one character, so this allows only '1' to '9'.
            // Anything else is cleared with a beep, and clearing raises this handler again with
            // empty text.
            if (Monitor.Text.Length > 0)
            {
                if (!Char.IsDigit(Monitor.Text[0]) || Monitor.Text[0] == '0')
                {
                    Monitor.Text = "";
                    Console.Beep();
                }
            }
            SetDirty(this.IsDirty);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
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

        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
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
            // TomTecPage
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

        #region Private Members

        /// <summary>
        /// Values as loaded or last saved, used by IsDirty and CanSave to detect edits.
        /// </summary>
        private string originalPath;
        private string originalMonitor;
        private string errorMsgTitle;
        /// <summary>
        /// Instance settings from the synchronizer, read in Initialize only as fallbacks when the
        /// registry has no value.
        /// </summary>
        public AnalysisIntegrationInstanceSettings settings = null;

        /// <summary>
        /// Indicates if the changes made in this page require the plugin to be restarted
        /// for them to take effect.
        /// </summary>
        private bool needsRestart;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label ProgramLabel;
        private System.Windows.Forms.TextBox Program;
        private System.Windows.Forms.Button ProgramBrowse;
        private System.Windows.Forms.Label MonitorLabel;
        private System.Windows.Forms.TextBox Monitor;

        #endregion
        #region IPlugInUserSettingsPage Members Refactored

        #region IPlugInUserSettingsPage Members

        /// <summary>
        /// The explicit interface members forward to the base class's Dirty event, Page and
        /// PlugInName.
        /// </summary>
        event DirtyEventHandler IPlugInUserSettingsPage.Dirty
        {
            add { base.Dirty += value; }
            remove { base.Dirty -= value; }
        }

        TabPage IPlugInUserSettingsPage.Page
        {
            get { return base.Page; }
        }

        string IPlugInUserSettingsPage.PlugInName
        {
            get { return base.PlugInName; }
        }

        #endregion

        #endregion
    }
}
