/*
 * Provides a modal Windows Forms dialog that edits the agent's browser choice, local messaging,
 * logging, worklist and plug-in settings, records each starting value in the constructor and saves
 * only the values that differ when OK is pressed. The constructor pulls extra tab pages from the
 * agent's broker through AddPage, localizes all text, fills the controls, and sets the initialized
 * flag last so that control events raised during setup never count as changes. Change handlers
 * call OnSetDirty, which enables OK only while IsDirty finds a value that differs from its
 * recorded start value. Local messaging checks and reconfiguration run as tasks whose
 * continuations return to the UI thread to update the status text. After the dialog closes,
 * callers read NeedReconnect, PlugInsChanged and the local messaging flags to decide what to do
 * next.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.Interfaces;
using Microsoft.Win32;
using PIC = Dravonor.Synapse.Agent.PlugIn.Controls;
using PII = Dravonor.Synapse.Agent.PlugIn.Interfaces;
using PIM = Dravonor.Synapse.Agent.PlugIn.Models;
using ASM = Dravonor.Synapse.Agent.PlugIn.Models.Messages;
using P = Dravonor.Synapse.Agent.Properties;
using XM = Dravonor.Synapse.XAML.MessageBox;
using XR = Dravonor.Synapse.Agent.Helper.RegistryKeys;
using XV = Dravonor.Synapse.Agent.Helper.RegistryValues;
using HM = Dravonor.Synapse.Helper.Model;

namespace Dravonor.Synapse.Agent
{
    /// <summary>
    /// Synapse configuration form
    /// </summary>
    public class Settings : System.Windows.Forms.Form
    {
        #region Properties
        /// <summary>
        /// Browser
        /// </summary>
        /// <value></value>
        public PlugIn.Helper.Browsers Browser
        {
            // Holds the browser of the currently checked radio button; the radio handlers write
            // it. The constructor sets it from the launcher, and it stays at its default when
            // there is no launcher.
            get;
            private set;
        }

        /// <summary>
        /// Use Local Messaging.
        /// </summary>
        /// <returns>true if conversations should use Http or false for Https.</returns>
        public bool UseLocalMessaging
        {
            // Copied from UseLocalMessagingToggle.On each time UseLocalMessagingToggle_Changed
            // runs, so it tracks the toggle rather than the agent's stored value.
            get;
            private set;
        }

        /// <summary>
        /// Use Diagnostic Messaging.
        /// </summary>
        /// <returns>true if conversations should use Http additionally for diagnostic communication or false for Https only.</returns>
        public bool UseDiagnosticMessaging
        {
            // Starts true only when a launcher exists, SynapseVX is installed and SynapseVX is the
            // selected browser. SynapseVXRadioChanged then sets it to the radio's checked state,
            // so leaving the SynapseVX radio clears it.
            get;
            private set;
        }

        /// <summary>
        /// PlugIns changed
        /// </summary>
        /// <value></value>
        public bool PlugInsChanged
        {
            // Written only in OkClick, from PlugIns.IsDirty, before the plug-in list saves its
            // changes; it stays false when the dialog is cancelled.
            get;
            private set;
        }

        /// <summary>
        /// Need Reconnect after saving settings
        /// </summary>
        /// <value></value>
        public bool NeedReconnect
        {
            // Set to true only when the user answers Yes to the connection-change prompt in
            // OkClick.
            get;
            private set;
        }

        /// <summary>
        /// Local messaging permissions have been change
        /// </summary>
        /// <value></value>
        public bool LocalMessagingPermissionsChanged
        {
            // Set when the permissions editor task reports success; the flag forces both the dirty
            // state and the connection-change prompt.
            get;
            private set;
        }

        /// <summary>
        /// Local messaging certificates have been reconfigured
        /// </summary>
        public bool LocalMessagingReconfigured
        {
            // Set after ConfigureAsync completes without fault; like the permissions flag, it
            // forces the connection-change prompt on OK.
            get;
            private set;
        }

        /// <summary>
        /// Plug-In settings pages shown as tabs.
        /// </summary>
        public List<PII.IPlugInUserSettingsPage> PlugInTabPages
        {
            // Filled through AddPage while the broker loads setting pages; the form later iterates
            // the list to lay out, check, dirty-track and save each page.
            get;
            private set;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// The constructor
        /// </summary>
        internal Settings(
            IAgentInternalEx agent,
            Interfaces.IWebLauncher launcher,
            List<Interfaces.IPlugInContainer> plugins,
            ref ConcurrentDictionary<string, string> pluginMessages,
            HM.LocalCommunicationSetting localCommunicationSetting)
        {
            // The agent is dereferenced throughout the constructor and the handlers, so it must be
            // non-null; the launcher may be null, and a null launcher disables the General tab
            // below.
            this.agent = agent;
            this.launcher = launcher;
            this.NeedReconnect = false;
            this.LocalMessagingPermissionsChanged = false;
            this.LocalMessagingReconfigured = false;
            this.PlugInTabPages = new List<PII.IPlugInUserSettingsPage>();

            // Creates every control. The designer already checks the SynapseVX radio and disables
            // OK, and the constructor overwrites both below.
            this.InitializeComponent();

            // These three toggles get their Changed handlers here rather than in the designer. Any
            // event they raise before initialized is set still reaches IsDirty, which returns
            // false.
            this.UseLocalMessagingToggle.Changed += new PIC.ChangedEventHandler(this.UseLocalMessagingToggle_Changed);
            this.EnableSynapseLoggingToggle.Changed += new PIC.ChangedEventHandler(this.EnableSynapseLoggingToggle_Changed);
            this.EnableTraceCommunicationToggle.Changed += new PIC.ChangedEventHandler(this.EnableTraceCommunicationToggle_Changed);

            // Hands the caller's shared plug-in message dictionary to the list view; the ref
            // parameter is only read, never reassigned.
            this.PlugIns.PluginMessages = pluginMessages;
            // The broker calls AddPage once for each page it provides, which fills PlugInTabPages
            // and the tab control before the loop below runs.
            this.agent.Broker.LoadAllSettingPages(this.AddPage);
            // Extra pages take tab indexes that follow the Components tab. For example, if
            // PlugInsTab.TabIndex is 2, the first added page gets 3 and the next gets 4.
            int inc = this.PlugInsTab.TabIndex + 1;
            foreach (PII.IPlugInUserSettingsPage page in this.PlugInTabPages)
            {
                page.Initialize();
                // Copies the General tab's geometry and background style so that the added pages
                // line up with the built-in tabs.
                page.Page.Location = this.GeneralTab.Location;
                page.Page.Padding = this.GeneralTab.Padding;
                page.Page.Size = this.GeneralTab.Size;
                page.Page.TabIndex = inc++;
                page.Page.UseVisualStyleBackColor = this.GeneralTab.UseVisualStyleBackColor;
                // Pages that also act as property bags receive the plug-in list view under the key
                // IPluginSettingsComponents, so that they can reach it.
                PII.IPropertyBag properties = page as PII.IPropertyBag;
                if (properties != null)
                {
                    properties["IPluginSettingsComponents"] = this.PlugIns;
                }

                page.InitializeLocal();
            }

            // Must run before the severity combo boxes get SelectedValue below, because it builds
            // their data source. It must also run before the Default radio text gets its browser
            // suffix, because it resets that text.
            this.InitializeLocal();

            foreach (PII.IPlugInUserSettingsPage page in this.PlugInTabPages)
            {
                // Resumes the layout that AddPage suspended, then subscribes to each page's Dirty
                // event so that page edits refresh the OK button.
                page.Page.ResumeLayout();
                page.Page.PerformLayout();
                ((PII.IPlugInUserSettingsPage)page.Page).Dirty += new PII.DirtyEventHandler(this.OnSetDirty);
            }

            // With HTTP preferred, the permissions button is hidden entirely, not just disabled.
            if (this.agent.PreferHttp)
            {
                this.permissionsButton.Visible = false;
            }

            // Runs the toggle handler once with false, which copies the toggle into
            // UseLocalMessaging, disables the configure and permissions buttons and clears the
            // status text.
            this.UseLocalMessagingToggle_Changed(false);

            // Saved as both the start value and the current value, so IsDirty and OkClick compare
            // the later radio changes against it.
            this.useDiagnosticMessagingInitialValue = this.UseDiagnosticMessaging =
                this.launcher != null && this.launcher.SynapseVXInstalled && this.launcher.SelectedBrowser == PlugIn.Helper.Browsers.SynapseVX;
            // Read from the agent before the policy below overrides the toggle. With policy Always
            // and a stored false, the toggle shows on, so UseLocalMessaging later differs from
            // this start value.
            this.useLocalMessagingInitialValue = agent.UseLocalMessaging;

            this.localMessagingTextInfo.Visible = true;
            this.localMessagingTextInfo.Text = string.Empty;
            // The policy decides the toggle. Disabled forces it off, Always forces it on, and each
            // of these greys only the label and shows a translated explanation. Any other value
            // uses the agent's stored choice.
            if (localCommunicationSetting == HM.LocalCommunicationSetting.Disabled)
            {
                this.UseLocalMessagingToggle.On = false;
                this.UseLocalMessagingLabel.Enabled = false;
                this.localMessagingTextInfo.Text = this.agent.I18N.Translate("LocalMessagingDisabled", P.Resources.LocalMessagingDisabled);
            }
            else if (localCommunicationSetting == HM.LocalCommunicationSetting.Always)
            {
                this.UseLocalMessagingToggle.On = true;
                this.UseLocalMessagingLabel.Enabled = false;
                this.localMessagingTextInfo.Text = this.agent.I18N.Translate("LocalMessagingRequired", P.Resources.LocalMessagingRequired);
            }
            else
            {
                this.UseLocalMessagingToggle.On = this.agent.UseLocalMessaging;
                this.UseLocalMessagingLabel.Enabled = true;
            }

            if (this.launcher != null)
            {
                // Checking radios here raises their CheckedChanged handlers, which set Browser
                // again and call OnSetDirty. IsDirty ignores those calls because initialized is
                // still false.
                this.browserInitialValue = this.Browser = this.launcher.SelectedBrowser;

                this.DefaultRadio.Checked = this.launcher.SelectedBrowser == PlugIn.Helper.Browsers.Default;
                // A radio is enabled only when the launcher reports that browser as available, and
                // it is checked only if it is enabled and selected. For example, a selected Chrome
                // with launcher.Chrome false leaves ChromeRadio unchecked.
                this.ChromeRadio.Enabled = launcher.Chrome;
                this.ChromeRadio.Checked = this.ChromeRadio.Enabled && this.launcher.SelectedBrowser == PlugIn.Helper.Browsers.Chrome;
                this.EdgeRadio.Enabled = launcher.Edge;
                this.EdgeRadio.Checked = this.EdgeRadio.Enabled && this.launcher.SelectedBrowser == PlugIn.Helper.Browsers.Edge;
                this.SynapseVXRadio.Enabled = launcher.SynapseVXInstalled;

                // Appends the workstation default's name to the Default radio. For example, the
                // text "Default browser" becomes "Default browser (Chrome)". Other defaults leave
                // the text unchanged.
                switch (this.launcher.DefaultBrowser)
                {
                    case PlugIn.Helper.Browsers.Chrome:
                        this.DefaultRadio.Text += string.Format(" ({0})", this.agent.I18N.Translate("Chrome", P.Resources.Chrome));
                        break;
                    case PlugIn.Helper.Browsers.Edge:
                        this.DefaultRadio.Text += string.Format(" ({0})", this.agent.I18N.Translate("Edge", P.Resources.Edge));
                        break;
                }
            }
            else
            {
                // Without a launcher no browser can be chosen, so the whole General tab is
                // disabled and Browser keeps its default value.
                this.GeneralTab.Enabled = false;
            }

            if (this.agent.EnterpriseSession.Settings != null && plugins != null)
            {
                // The plug-in list is filled only when the enterprise session has settings and a
                // plug-in list was supplied.
                this.PlugIns.Initialize(this.agent, plugins);
            }

            // When admin rights need elevation, both buttons show the shield icon. Reading Handle
            // creates the window handle if needed, and the nonzero lParam turns the shield on.
            if (SSLConfig.AdminRequiresElevation())
            {
                this.permissionsButton.FlatStyle = this.configureButton.FlatStyle = FlatStyle.System;
                Settings.SendMessage(this.permissionsButton.Handle, Settings.BCM_SETSHIELD, 0, 0xFFFFFFFF);
                Settings.SendMessage(this.configureButton.Handle, Settings.BCM_SETSHIELD, 0, 0xFFFFFFFF);
            }

            // Synapse logging shows as enabled only if local messaging is also on. For example,
            // stored Enabled true with the toggle off gives false here, so saving later stores
            // false.
            this.enableSynapseLogsInitialValue = this.EnableSynapseLoggingToggle.On = this.UseLocalMessagingToggle.On && agent.SynapseLogsSettings.Enabled;
            // SelectedValue works here only because InitializeLocal has already bound the combo to
            // severitySource with Key as the value member.
            this.SynapseLoggingSeverity.SelectedValue = (this.synapseLogsSeverityInitialValue = agent.SynapseLogsSettings.Severity);

            // Re-applies the SynapseVX selection. When it is false, any radio checked above keeps
            // its state and the SynapseVX handler clears UseDiagnosticMessaging.
            this.SynapseVXRadio.Checked = this.useDiagnosticMessagingInitialValue;
            // SynapseVX disables both the communication group and Synapse logging. Any other
            // browser enables Synapse logging only while local messaging is on, the same rule the
            // radio handlers apply.
            this.CommunicationGroup.Enabled = !this.SynapseVXRadio.Checked;
            this.SynapseLoggingGroup.Enabled = !this.SynapseVXRadio.Checked && this.UseLocalMessagingToggle.On;

            // Reads the enterprise settings without the null check used at the plug-in
            // initialization above.
            this.useWorklistOrchestratorInitialValue = this.agent.EnterpriseSession.Settings.UseWorklistOrchestrator;
            this.WorklistOrchestratorToggle.On = this.useWorklistOrchestratorInitialValue;

            this.DesktopAgentLoggingSeverity.SelectedValue = (this.desktopAgentLoggingSeverityInitialValue = agent.DesktopLogSeverity);
            this.EnableTraceCommunicationToggle.On = this.enableTraceCommunicationInitialValue = agent.TraceCommunication;

            this.PlugIns.Width = this.TabControl.Width - 2; // hack added extra width to plugin columns, setting back to control width
            // OK starts disabled, and the first real change re-enables it through OnSetDirty.
            this.OkBtn.Enabled = false;

            // Set last, so every control event raised earlier in the constructor was ignored by
            // IsDirty.
            this.TabControl.SelectedTab.Focus();
            this.initialized = true;
        }

        /// <summary>
        /// Adds a new page to the tab control's collection of tab pages.
        /// </summary>
        private void AddPage(PII.IPlugInUserSettingsPage page)
        {
            // Used as the broker's callback. Each page is recorded, placed on the tab control and
            // kept in suspended layout until the constructor resumes it after positioning.
            this.PlugInTabPages.Add(page);
            this.TabControl.Controls.Add(page.Page);
            page.Page.SuspendLayout();                      // temporarily suspend for performance reasons
        }
        #endregion

        #region Privates variables

        // Reference to the utility function object.
        private IAgentInternalEx agent;
        /// <summary>
        /// May be null; OkClick skips all browser saving and the browser registry write when it is.
        /// </summary>
        private Interfaces.IWebLauncher launcher;

        // Initial values.
        private PlugIn.Helper.Browsers browserInitialValue;
        /// <summary>
        /// Each start value is compared in IsDirty and OkClick against the matching control or
        /// property to decide whether that setting is saved.
        /// </summary>
        private bool useDiagnosticMessagingInitialValue;
        private bool useLocalMessagingInitialValue;
        private bool enableSynapseLogsInitialValue;
        private System.Diagnostics.TraceEventType synapseLogsSeverityInitialValue;
        private TraceEventType desktopAgentLoggingSeverityInitialValue;
        private bool enableTraceCommunicationInitialValue;
        private bool useWorklistOrchestratorInitialValue;
        private bool initialized; // set when in constructor to bypass controls being set during initialization when dirty check is called from those controls
        /// <summary>
        /// Maps each offered severity to its translated label. Both combo boxes bind to it through
        /// separate BindingSource objects, so they share entries but keep independent selections.
        /// </summary>
        private Dictionary<TraceEventType, string> severitySource = new Dictionary<TraceEventType, string>();

        internal const int BCM_FIRST = 0x1600; //Normal button
        /// <summary>
        /// The shield message equals 0x1600 + 0x000C, which is 0x160C.
        /// </summary>
        internal const int BCM_SETSHIELD = (BCM_FIRST + 0x000C); //Elevated button
        #endregion

        #region Local Methods

        /// <summary>
        /// Set the text for all the controls.
        /// </summary>
        private void InitializeLocal()
        {
            // Each Translate call passes a key and the resource string as a fallback text.
            this.Text = this.agent.I18N.Translate("SynapseSessionManagerConfigurationTitle", P.Resources.SynapseSessionManagerConfigurationTitle);

            // Tabs
            this.GeneralTab.Text = this.agent.I18N.Translate("GeneralTab", P.Resources.GeneralTab);

            // General
            this.ClientGroup.Text = this.agent.I18N.Translate("BrowserGroup", P.Resources.BrowserGroup);
            this.DefaultRadio.Text = this.agent.I18N.Translate("DefaultBrowser", P.Resources.DefaultBrowser);
            this.ChromeRadio.Text = this.agent.I18N.Translate("Chrome", P.Resources.Chrome);
            this.EdgeRadio.Text = this.agent.I18N.Translate("Edge", P.Resources.Edge);
            this.SynapseVXRadio.Text = this.agent.I18N.Translate("SynapseVX", P.Resources.SynapseVX);
            this.configureButton.Text = this.agent.I18N.Translate("SettingsConfigureButton", P.Resources.SettingsConfigureButton);
            this.permissionsButton.Text = this.agent.I18N.Translate("SettingsPermissionsButton", P.Resources.SettingsPermissionsButton);
            this.CommunicationGroup.Text = this.agent.I18N.Translate("Communication", P.Resources.Communication);
            this.UseLocalMessagingLabel.Text = this.agent.I18N.Translate("UseLocalMessaging", P.Resources.UseLocalMessaging);

            // Worklist
            this.WorklistTab.Text = this.agent.I18N.Translate("Worklist", P.Resources.Worklist);
            this.WorklistOrchestratorLabel.Text = this.agent.I18N.Translate("WorklistOrchestratorLabel", P.Resources.WorklistOrchestratorLabel);

            // Logging
            this.LoggingTab.Text = this.agent.I18N.Translate("LoggingTab", P.Resources.LoggingTab);

            this.SynapseLoggingGroup.Text = this.agent.I18N.Translate("SynapseLoggingGroup", P.Resources.SynapseLoggingGroup);
            this.EnableSynapseLoggingLabel.Text = this.agent.I18N.Translate("EnableSynapseLoggingCheckbox", P.Resources.EnableSynapseLoggingCheckbox);
            this.SynapseLoggingSeverityLabel.Text = this.agent.I18N.Translate("SynapseLoggingSeverityLabel", P.Resources.SynapseLoggingSeverityLabel);
            // Dictionary.Add throws on a duplicate key, so this method must run only once for each
            // form instance; the constructor calls it once.
            this.severitySource.Add(TraceEventType.Verbose, this.agent.I18N.Translate("VerboseSeverity", P.Resources.VerboseSeverity));
            this.severitySource.Add(TraceEventType.Information, this.agent.I18N.Translate("InformationSeverity", P.Resources.InformationSeverity));
            this.severitySource.Add(TraceEventType.Warning, this.agent.I18N.Translate("WarningSeverity", P.Resources.WarningSeverity));
            this.severitySource.Add(TraceEventType.Error, this.agent.I18N.Translate("ErrorSeverity", P.Resources.ErrorSeverity));
            // DisplayMember Value shows the translated label, and ValueMember Key makes
            // SelectedValue a TraceEventType.
            this.SynapseLoggingSeverity.DataSource = new BindingSource(this.severitySource, null);
            this.SynapseLoggingSeverity.DisplayMember = "Value";
            this.SynapseLoggingSeverity.ValueMember = "Key";

            this.DesktopAgentLoggingGroup.Text = this.agent.I18N.Translate("DesktopAgentLoggingGroup", P.Resources.DesktopAgentLoggingGroup);
            this.DesktopAgentLoggingSeverityLabel.Text = this.agent.I18N.Translate("DesktopAgentLoggingSeverityLabel", P.Resources.DesktopAgentLoggingSeverityLabel);
            this.DesktopAgentLoggingSeverity.DataSource = new BindingSource(this.severitySource, null);
            this.DesktopAgentLoggingSeverity.DisplayMember = "Value";
            this.DesktopAgentLoggingSeverity.ValueMember = "Key";

            this.CommunicationTracingGroup.Text = this.agent.I18N.Translate("CommunicationTracingGroup", P.Resources.CommunicationTracingGroup);
            this.EnableTraceCommunicationLabel.Text = this.agent.I18N.Translate("EnableTraceCommunicationLabel", P.Resources.EnableTraceCommunicationLabel);
            this.LogFolder.Text = this.agent.I18N.Translate("OpenLogFolders", P.Resources.OpenLogFolders);

            // Components
            this.PlugInsTab.Text = this.agent.I18N.Translate("Components", P.Resources.Components);
            // Column 0 is the zero-width checkbox column, so translated headers start at index 1
            // and go up to 6.
            this.PlugIns.Columns[1].Text = this.agent.I18N.Translate("Name", P.Resources.Name);
            this.PlugIns.Columns[2].Text = this.agent.I18N.Translate("Type", P.Resources.Type);
            this.PlugIns.Columns[3].Text = this.agent.I18N.Translate("Manual", P.Resources.Manual);
            this.PlugIns.Columns[4].Text = this.agent.I18N.Translate("Dictation", P.Resources.Dictation);
            this.PlugIns.Columns[5].Text = this.agent.I18N.Translate("Status", P.Resources.Status);
            this.PlugIns.Columns[6].Text = this.agent.I18N.Translate("Enabled", P.Resources.Enabled);

            // OK/Cancel buttons
            this.OkBtn.Text = this.agent.I18N.Translate("OkBtn", P.Resources.OkBtn);
            this.CancelBtn.Text = this.agent.I18N.Translate("CancelBtn", P.Resources.CancelBtn);
        }

        /// <summary>
        /// OK Button was clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OkClick(object sender, EventArgs e)
        {
            // Setting DialogResult to None keeps the dialog open even though the OK button carries
            // the OK result, so a page that cannot save blocks closing.
            if (this.PlugInTabPages.Any(page => !page.CanSave))
            {
                this.DialogResult = DialogResult.None;
                return;
            }

            // With nothing changed, the method returns without saving and leaves the button's OK
            // result in place.
            if (!this.IsDirty())
            {
                return;
            }

            // Stays Cancel when no prompt is shown, so the browser block below then takes the else
            // branch, not the Yes branch.
            DialogResult result = DialogResult.Cancel;

            // The prompt appears only for changes that affect the connection: local messaging on
            // or off, a reconfigure, a permission edit or a switch to or from SynapseVX.
            if (this.useLocalMessagingInitialValue != this.UseLocalMessaging ||
                this.LocalMessagingReconfigured ||
                this.LocalMessagingPermissionsChanged || this.useDiagnosticMessagingInitialValue != this.UseDiagnosticMessaging)
            {
                result = this.agent.MessageBox.Show(
                    this.agent.I18N.Translate("ConnectionChangeWarning", P.Resources.ConnectionChangeWarning).Replace("\\r", "\r").Replace("\\n", "\n"),
                    this.agent.I18N.Translate("ConnectionChangeWarningTitle", P.Resources.ConnectionChangeWarningTitle),
                    XM.Buttons.YesNoCancel, XM.Icons.Question, XM.Styles.Rectangular);

                // Yes flags a reconnect. No saves without a reconnect. Cancel keeps the dialog
                // open and saves nothing.
                if (result == DialogResult.Yes)
                {
                    this.NeedReconnect = true;
                }
                else if (result == DialogResult.Cancel)
                {
                    this.DialogResult = DialogResult.None;
                    return;
                }
            }

            // save settings applicable to all users to per machine configuration
            Configuration perMachineConfiguration = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap()
                {
                    ExeConfigFilename = System.Reflection.Assembly.GetExecutingAssembly().Location + ".config",
                },
                ConfigurationUserLevel.None);

            if (this.launcher != null)
            {
                // Only a Yes answer applies every radio, SynapseVX included, and sets
                // UseDiagnosticViewer when the stored browser name equals SynapseVX, ignoring
                // case.
                if (result == DialogResult.Yes)
                {
                    if (this.DefaultRadio.Checked)
                    {
                        this.launcher.SelectedBrowser = PlugIn.Helper.Browsers.Default;
                    }
                    else if (this.ChromeRadio.Checked)
                    {
                        this.launcher.SelectedBrowser = PlugIn.Helper.Browsers.Chrome;
                    }
                    else if (this.EdgeRadio.Checked)
                    {
                        this.launcher.SelectedBrowser = PlugIn.Helper.Browsers.Edge;
                    }
                    else if (this.SynapseVXRadio.Checked)
                    {
                        this.launcher.SelectedBrowser = PlugIn.Helper.Browsers.SynapseVX;
                    }

                    ((Interfaces.IAgentEnterpriseSettings)this.agent.EnterpriseSession.Settings).Browser = this.launcher.SelectedBrowser.ToString();
                    (this.agent.EnterpriseSession.Settings as Interfaces.IAgentEnterpriseSettings).UseDiagnosticViewer = ((Interfaces.IAgentEnterpriseSettings)this.agent.EnterpriseSession.Settings).Browser.Equals("SynapseVX", StringComparison.CurrentCultureIgnoreCase);
                }
                else if (this.browserInitialValue != PlugIn.Helper.Browsers.SynapseVX)
                {
                    if (this.DefaultRadio.Checked)
                    {
                        this.launcher.SelectedBrowser = PlugIn.Helper.Browsers.Default;
                    }
                    else if (this.ChromeRadio.Checked)
                    {
                        this.launcher.SelectedBrowser = PlugIn.Helper.Browsers.Chrome;
                    }
                    else if (this.EdgeRadio.Checked)
                    {
                        this.launcher.SelectedBrowser = PlugIn.Helper.Browsers.Edge;
                    }

                    ((Interfaces.IAgentEnterpriseSettings)this.agent.EnterpriseSession.Settings).Browser = this.launcher.SelectedBrowser.ToString();
                }
                // OpenSubKey returns null for a missing key, so nothing is written then. When the
                // key exists, Browser, the current radio choice, is written whichever branch ran
                // above.
                using (RegistryKey agentKey = Registry.CurrentUser.OpenSubKey(XR.DesktopAgent, true))
                {
                    if (agentKey != null)
                    {
                        agentKey.SetValue(XV.DesktopAgent.SelectedBrowser, this.Browser.ToString());
                        agentKey.Close();
                    }
                }
            }

            // The local messaging choice goes to the current user's registry key, and only when it
            // differs from its start value.
            if (this.useLocalMessagingInitialValue != this.UseLocalMessaging)
            {
                // save user level settings to Registry, no longer persisting these in app.Config
                using (RegistryKey hkcuKey = Registry.CurrentUser.OpenSubKey(XR.DesktopAgent, true))
                {
                    if (hkcuKey != null)
                    {
                        hkcuKey.SetValue(XV.DesktopAgent.UseLocalMessaging, this.UseLocalMessaging);
                        hkcuKey.Close();
                    }
                }
            }

            perMachineConfiguration.Save();

            // Captured before SaveChanges runs, so callers see whether the plug-in list changed.
            this.PlugInsChanged = this.PlugIns.IsDirty;
            if (this.agent.EnterpriseSession.Settings != null && this.PlugInsChanged)
            {
                this.PlugIns.SaveChanges();
            }

            // Only pages that report themselves dirty are saved. CanSave was already checked for
            // every page at the start.
            foreach (PII.IPlugInUserSettingsPage page in this.PlugInTabPages.Where(page => page.IsDirty))
            {
                page.Save();
            }

            // A change to either the enabled flag or the severity replaces the whole Synapse
            // logging settings object with both current values.
            if (this.enableSynapseLogsInitialValue != this.EnableSynapseLoggingToggle.On  || this.synapseLogsSeverityInitialValue != (TraceEventType)this.SynapseLoggingSeverity.SelectedValue)
            {
                this.agent.SynapseLogsSettings = new PlugIn.Models.Messages.Logging.Settings() { Enabled = this.EnableSynapseLoggingToggle.On, Severity = (TraceEventType)this.SynapseLoggingSeverity.SelectedValue };
            }

            // CreateSubKey opens the logging key or creates it if missing. The agent's severity is
            // updated even if the key comes back null, and it is stored as the enum name in a
            // string value.
            if (this.desktopAgentLoggingSeverityInitialValue != (TraceEventType)this.DesktopAgentLoggingSeverity.SelectedValue)
            {
                using (RegistryKey hkcuKey = Registry.CurrentUser.CreateSubKey(XR.Logging))
                {
                    this.agent.DesktopLogSeverity = (TraceEventType)this.DesktopAgentLoggingSeverity.SelectedValue;
                    if (hkcuKey != null)
                    {
                        hkcuKey.SetValue(XV.DesktopAgent.Severity, this.agent.DesktopLogSeverity.ToString(), RegistryValueKind.String);
                        hkcuKey.Close();
                    }
                }
            }

            // Trace communication goes only to the agent property and has no registry write in
            // this method.
            if (this.EnableTraceCommunicationToggle.On != this.enableTraceCommunicationInitialValue)
            {
                this.agent.TraceCommunication = this.EnableTraceCommunicationToggle.On;
            }

            if (this.useWorklistOrchestratorInitialValue != this.WorklistOrchestratorToggle.On)
            {
                // Opens the agent key, creating it if missing, then also updates the in-memory
                // enterprise settings so the running session sees the new value.
                using (RegistryKey hkcuKey = Registry.CurrentUser.CreateSubKey(XR.DesktopAgent, true))
                {
                    if (hkcuKey != null)
                    {
                        // stored as REG_DWORD, 0 or 0x1
                        hkcuKey.SetValue("SynapseWorklistOrchestrator", Convert.ToInt32(this.WorklistOrchestratorToggle.On));
                        hkcuKey.Close();
                    }
                }

                (this.agent.EnterpriseSession.Settings as EnterpriseSettings).UseWorklistOrchestrator = this.WorklistOrchestratorToggle.On;
            }

            // close form
            this.Close();
        }

        /// <summary>
        /// Looks for changes to the settings.
        /// </summary>
        /// <returns>true if anything is changed.</returns>
        private bool IsDirty()
        {
            // guard against control events occurring between constructing components, but before all controls are initialized
            if (!this.initialized)
            {
                // Returning false here keeps OK disabled for every control event raised while the
                // constructor is still filling the controls.
                return false;
            }

            // The selected items are KeyValuePair entries from severitySource, so Key is the
            // TraceEventType being compared.
            KeyValuePair<TraceEventType, string> synapseLogsSeverity = (KeyValuePair<TraceEventType, string>)this.SynapseLoggingSeverity.SelectedItem;
            KeyValuePair<TraceEventType, string> desktopLogsSeverity = (KeyValuePair<TraceEventType, string>)this.DesktopAgentLoggingSeverity.SelectedItem;

            // UseDiagnosticMessaging is not compared directly, because a move to or from SynapseVX
            // already changes Browser. Any single difference in the list makes the form dirty.
            return this.browserInitialValue != this.Browser ||
                this.useLocalMessagingInitialValue != this.UseLocalMessaging ||
                this.PlugIns.IsDirty               ||
                this.PlugInTabPages.Any(page => page.IsDirty) ||
                this.LocalMessagingPermissionsChanged ||
                this.LocalMessagingReconfigured ||
                this.enableSynapseLogsInitialValue != this.EnableSynapseLoggingToggle.On || this.synapseLogsSeverityInitialValue != synapseLogsSeverity.Key ||
                this.desktopAgentLoggingSeverityInitialValue != desktopLogsSeverity.Key ||
                this.EnableTraceCommunicationToggle.On != this.enableTraceCommunicationInitialValue ||
                this.WorklistOrchestratorToggle.On != this.useWorklistOrchestratorInitialValue;
        }

        /// <summary>
        /// The radio button was clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DefaultRadioChanged(object sender, EventArgs e)
        {
            // CheckedChanged fires on both check and uncheck, so only the radio that became
            // checked acts. Leaving SynapseVX re-enables communication, with Synapse logging
            // following the local messaging toggle.
            RadioButton radio = sender as RadioButton;
            if (radio != null)
            {
                if (radio.Checked)
                {
                    this.Browser = PlugIn.Helper.Browsers.Default;
                    this.CommunicationGroup.Enabled = true;
                    this.SynapseLoggingGroup.Enabled = this.UseLocalMessagingToggle.On;
                    this.OnSetDirty(true);
                }
            }
        }

        /// <summary>
        /// The radio button was clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ChromeRadioChanged(object sender, EventArgs e)
        {
            // Same pattern as the Default radio: acts only when checked and restores the
            // communication and Synapse logging groups that SynapseVX disables.
            RadioButton radio = sender as RadioButton;
            if (radio != null)
            {
                if (radio.Checked)
                {
                    this.Browser = PlugIn.Helper.Browsers.Chrome;
                    this.CommunicationGroup.Enabled = true;
                    this.SynapseLoggingGroup.Enabled = this.UseLocalMessagingToggle.On;
                    this.OnSetDirty(true);
                }
            }
        }

        /// <summary>
        /// The radio button was clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EdgeRadioChanged(object sender, EventArgs e)
        {
            // Same pattern as the Default radio, recording Edge as the browser.
            RadioButton radio = sender as RadioButton;
            if (radio != null)
            {
                if (radio.Checked)
                {
                    this.Browser = PlugIn.Helper.Browsers.Edge;
                    this.CommunicationGroup.Enabled = true;
                    this.SynapseLoggingGroup.Enabled = this.UseLocalMessagingToggle.On;
                    this.OnSetDirty(true);
                }
            }
        }

        /// <summary>
        /// The radio button was clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SynapseVXRadioChanged(object sender, EventArgs e)
        {
            // Unlike the other radios, this handler acts on uncheck as well. Unchecking sets
            // UseDiagnosticMessaging to false and refreshes the dirty state, while checking also
            // disables the communication and Synapse logging groups.
            RadioButton radio = sender as RadioButton;
            if (radio != null)
            {
                if (radio.Checked)
                {
                    this.Browser = PlugIn.Helper.Browsers.SynapseVX;
                    this.CommunicationGroup.Enabled = false;
                    this.SynapseLoggingGroup.Enabled = false;
                }
                this.UseDiagnosticMessaging = radio.Checked;
                this.OnSetDirty(true);
            }
        }

        /// <summary>
        /// PlugIn changed event.
        /// </summary>
        /// <param name="item"></param>
        private void PlugInsItemChanged(int item)
        {
            // The item index is ignored; any plug-in row change re-evaluates the whole form.
            this.OnSetDirty(true);
        }

        /// <summary>
        /// Something changed on the form.
        /// </summary>
        /// <param name="dirty"></param>
        private void OnSetDirty(bool dirty)
        {
            // The argument is ignored, and OK's enabled state always comes from a full IsDirty
            // check.
            this.OkBtn.Enabled = this.IsDirty();
        }

        private void UseLocalMessagingToggle_Changed(bool toggled)
        {
            // The property is copied from the toggle itself, not derived from the toggled
            // argument.
            this.UseLocalMessaging = this.UseLocalMessagingToggle.On;

            // Turning on enables Configure and starts the check that fits the transport: the HTTP
            // reservation check when HTTP is preferred, otherwise the certificate check with
            // Permissions enabled.
            if (toggled)
            {
                this.configureButton.Enabled = true;
                if (this.agent.PreferHttp)
                {
                    this.permissionsButton.Enabled = false;
                    this.CheckLocalHttp();
                }
                else
                {
                    this.permissionsButton.Enabled = true;
                    this.CheckSSLConfig();
                }
            }
            else
            {
                this.permissionsButton.Enabled = false;
                this.configureButton.Enabled = false;
                this.localMessagingTextInfo.Text = string.Empty;
            }

            // Synapse logging is available only with local messaging on and SynapseVX not
            // selected.
            this.SynapseLoggingGroup.Enabled = !this.SynapseVXRadio.Checked && this.UseLocalMessagingToggle.On;

            this.OnSetDirty(true);
        }

        /// <summary>
        /// Check local messaging SSL configuration state.
        /// </summary>
        private void CheckSSLConfig()
        {
            // The task starts before the status shows the checking text. The continuation is
            // scheduled on the synchronization context captured here, so this method must be
            // called on the UI thread to let the continuation update the text box.
            Task certificateGetTask = SSLConfig.VerifyAsync(this.agent.LocalMessagingHostName, this.agent.LocalMessagingAddress,
                this.agent.LocalMessagingPortHttps);
            this.localMessagingTextInfo.Text = this.agent.I18N.Translate("SettingsCheckingLocalMessaging", P.Resources.SettingsCheckingLocalMessaging);
            certificateGetTask.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    // Returning true marks every inner exception handled, so none is rethrown.
                    // Each one overwrites the status text, and the last one processed stays
                    // visible.
                    t.Exception.Handle(e =>
                    {
                        string message;
                        SSLConfigException connectionError = e as SSLConfigException;
                        if (connectionError != null)
                        {
                            const uint InvalidCertificateFlags = 131244u;
                            const uint AccessDeniedFlags = 256u;
                            Trace.TraceError(connectionError.Message);
                            // The access-denied mask is tested first, so it wins when both masks
                            // match. For example, a result with bit 256 set shows the
                            // access-denied text whatever other bits are set.
                            if ((connectionError.VerificationResult & AccessDeniedFlags) != 0) // User privileges issue.
                            {
                                message = this.agent.I18N.Translate("SettingsSSLConfigUrlAccessDenied", P.Resources.SettingsSSLConfigUrlAccessDenied);
                            }
                            else if ((connectionError.VerificationResult & InvalidCertificateFlags) != 0)
                            {
                                message = this.agent.I18N.Translate("SettingsSSLConfigInvalid", P.Resources.SettingsSSLConfigInvalid);
                            }
                            else
                            {
                                message = this.agent.I18N.Translate("SettingsSSLConfigFailedStatusCheck", P.Resources.SettingsSSLConfigFailedStatusCheck);
                            }
                        }
                        else
                        {
                            message = this.agent.I18N.Translate("SettingsSSLConfigFailedStatusCheck", P.Resources.SettingsSSLConfigFailedStatusCheck);
                        }
                        this.localMessagingTextInfo.Text = message;

                        return true;
                    });
                }
                else
                {
                    this.localMessagingTextInfo.Text = this.agent.I18N.Translate("SettingsSSLConfigSuccess", P.Resources.SettingsSSLConfigSuccess);
                }

            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Check local messaging Http configuration state.
        /// </summary>
        private void CheckLocalHttp()
        {
            // A true result shows the HTTP configuration error text and false shows the success
            // text. A fault shows the generic failed-check text.
            Task<bool> isUrlReservationFailedTask = SSLConfig.DoesUrlReservationExistForAddress(this.agent.LocalMessagingAddress,
                this.agent.LocalMessagingPortHttp);
            this.localMessagingTextInfo.Text = this.agent.I18N.Translate("SettingsCheckingLocalMessaging", P.Resources.SettingsCheckingLocalMessaging);
            isUrlReservationFailedTask.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    t.Exception.Handle(e =>
                    {
                        this.localMessagingTextInfo.Text = this.agent.I18N.Translate("SettingsSSLConfigFailedStatusCheck", P.Resources.SettingsSSLConfigFailedStatusCheck);
                        return true;
                    });
                }
                else
                {
                    this.localMessagingTextInfo.Text = t.Result
                        ? this.agent.I18N.Translate("LocalMessagingHttpConfigError", P.Resources.LocalMessagingHttpConfigError)
                        : this.agent.I18N.Translate("SettingsSSLConfigSuccess", P.Resources.SettingsSSLConfigSuccess);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Edit permissions button clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void permissionsButton_Click(object sender, EventArgs e)
        {
            string urlAclName = this.agent.I18N.Translate("SettingsSSLConfigUrlAclName", P.Resources.SettingsSSLConfigUrlAclName);
            string urlAclRight = this.agent.I18N.Translate("SettingsSSLConfigUrlAclRight", P.Resources.SettingsSSLConfigUrlAclRight);
            // Passes this form's window handle along with the translated ACL name and right
            // strings to the permissions editor.
            Task<bool> permissionTask = SSLConfig.EditPermissionsAsync(
                this.Handle, this.agent.LocalMessagingHostName, this.agent.LocalMessagingPortHttps, urlAclName, urlAclRight);
            permissionTask.ContinueWith(t =>
            {
                // Result is read only when there was no exception. A false result without an error
                // changes nothing.
                if (t.Exception != null)
                {
                    string message = this.agent.I18N.Translate("SettingsSSLConfigEditFailure", P.Resources.SettingsSSLConfigEditFailure);
                    string title = this.agent.I18N.Translate("SettingsSSLConfigErrorTitle", P.Resources.SettingsSSLConfigErrorTitle);
                    this.agent.MessageBox.Show(message, title,
                        XM.Buttons.OK, XM.Icons.Error, XM.Styles.Rectangular);
                }
                else if (t.Result)
                {
                    // Marking the change forces the connection prompt on OK, and the SSL check
                    // below refreshes the status line.
                    this.LocalMessagingPermissionsChanged = true;
                    this.OnSetDirty(true);

                    this.CheckSSLConfig();
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Configure button clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void configureButton_Click(object sender, EventArgs args)
        {
            // The HTTPS host name is passed both as the host and as a later argument, next to a
            // fixed resource identifier and the translated certificate friendly name.
            string localMessagingHostNameHttps = this.agent.LocalMessagingHostNameHttps;
            string certificateFriendlyName = this.agent.I18N.Translate("SynapseCertFriendlyName", P.Resources.SynapseCertFriendlyName);
            Task reconfigureTask = SSLConfig.ConfigureAsync(this.agent.LocalMessagingHostNameHttps, this.agent.LocalMessagingAddress,
                this.agent.LocalMessagingPortHttps, P.Resources.SSLConfigSynapseLocalMessaging, localMessagingHostNameHttps,
                certificateFriendlyName);
            // Both buttons stay disabled and the wait cursor shows until the continuation runs on
            // the UI thread. The continuation re-enables both buttons whatever the outcome.
            this.UseWaitCursor = true;
            this.configureButton.Enabled = false;
            this.permissionsButton.Enabled = false;
            this.localMessagingTextInfo.Text = this.agent.I18N.Translate("SettingsConfiguringLocalMessaging", P.Resources.SettingsConfiguringLocalMessaging);
            reconfigureTask.ContinueWith(t =>
            {
                this.configureButton.Enabled = true;
                this.permissionsButton.Enabled = true;
                this.UseWaitCursor = false;
                if (t.IsFaulted)
                {
                    t.Exception.Handle(e =>
                    {
                        // Only an SSLConfigException message is traced, but every failure shows
                        // the same translated configure-failed text.
                        SSLConfigException connectionError = e as SSLConfigException;
                        if (connectionError != null)
                        {
                            Trace.TraceError(connectionError.Message);
                        }
                        string message = this.agent.I18N.Translate("SettingsSSLConfigFailed", P.Resources.SettingsSSLConfigFailed);
                        this.localMessagingTextInfo.Text = message;
                        return true;
                    });
                }
                else
                {
                    // After a successful configure, the status is re-checked with the transport in
                    // use, and Reconfigured is set so that OK prompts for a reconnect.
                    if (this.agent.PreferHttp)
                    {
                        this.CheckLocalHttp();
                    }
                    else
                    {
                        this.CheckSSLConfig();
                    }
                    this.LocalMessagingReconfigured = true;
                    this.OnSetDirty(true);
                }

            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Something changed on the form.
        /// </summary>
        /// <param name="toggled"></param>
        private void EnableSynapseLoggingToggle_Changed(bool toggled)
        {
            // This handler and the three below only re-evaluate dirtiness; the saved value is read
            // from the control when OK is clicked.
            this.OnSetDirty(true);
        }

        /// <summary>
        /// Something changed on the form.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SynapseLoggingSeverity_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Raised as the selection changes, including when the constructor sets SelectedValue;
            // IsDirty ignores it until initialized is set.
            this.OnSetDirty(true);
        }

        /// <summary>
        /// Something changed on the form.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DesktopAgentLoggingSeverity_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Same rule as the Synapse severity handler; the compared value is the combo's Key
            // against the start severity.
            this.OnSetDirty(true);
        }

        /// <summary>
        /// Something changed on the form.
        /// </summary>
        /// <param name="toggled"></param>
        private void EnableTraceCommunicationToggle_Changed(bool toggled)
        {
            // The toggled argument is unused; the current On state is compared in IsDirty.
            this.OnSetDirty(true);
        }

        /// <summary>
        /// Log folder button clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void LogFolder_Click(object sender, EventArgs args)
        {
            // Opens Explorer on a fixed folder under the common application-data folder; the path
            // is built from the system folder and not from settings.
            Process.Start("Explorer", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Dravonor Medical Systems\Synapse\DesktopAgent"));
        }

        /// <summary>
        /// Worklist orchestrator toggle changed.
        /// </summary>
        /// <param name="toggled"></param>
        private void WorklistOrchestratorToggle_Changed(bool toggled)
        {
            // Wired in the designer, unlike the other toggles, and compared against the start
            // value in IsDirty.
            this.OnSetDirty(true);
        }
        #endregion

        #region PInvoke

        /// <summary>
        /// Plain user32 SendMessage with 32-bit arguments; in this form it is called only to set
        /// the shield on the two buttons.
        /// </summary>
        [DllImport("user32", EntryPoint = "SendMessage")]
        public static extern uint SendMessage(IntPtr hWnd, UInt32 msg, UInt32 wParam, UInt32 lParam);
        #endregion

        #region Dispose
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container only on an explicit dispose, then lets the base form
            // release its controls.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Settings));
            this.CancelBtn = new System.Windows.Forms.Button();
            this.OkBtn = new System.Windows.Forms.Button();
            this.DefaultRadio = new System.Windows.Forms.RadioButton();
            this.ChromeRadio = new System.Windows.Forms.RadioButton();
            this.EdgeRadio = new System.Windows.Forms.RadioButton();
            this.SynapseVXRadio = new System.Windows.Forms.RadioButton();
            this.TabControl = new System.Windows.Forms.TabControl();
            this.GeneralTab = new System.Windows.Forms.TabPage();
            this.CommunicationGroup = new System.Windows.Forms.GroupBox();
            this.permissionsButton = new System.Windows.Forms.Button();
            this.configureButton = new System.Windows.Forms.Button();
            this.localMessagingTextInfo = new System.Windows.Forms.TextBox();
            this.UseLocalMessagingLabel = new System.Windows.Forms.Label();
            this.UseLocalMessagingToggle = new Dravonor.Synapse.Agent.PlugIn.Controls.Toggle();
            this.ClientGroup = new System.Windows.Forms.GroupBox();
            this.WorklistTab = new System.Windows.Forms.TabPage();
            this.WorklistGroup = new System.Windows.Forms.GroupBox();
            this.WorklistOrchestratorLabel = new System.Windows.Forms.Label();
            this.WorklistOrchestratorToggle = new Dravonor.Synapse.Agent.PlugIn.Controls.Toggle();
            this.LoggingTab = new System.Windows.Forms.TabPage();
            this.SynapseLoggingGroup = new System.Windows.Forms.GroupBox();
            this.EnableSynapseLoggingLabel = new System.Windows.Forms.Label();
            this.EnableSynapseLoggingToggle = new Dravonor.Synapse.Agent.PlugIn.Controls.Toggle();
            this.SynapseLoggingSeverity = new System.Windows.Forms.ComboBox();
            this.SynapseLoggingSeverityLabel = new System.Windows.Forms.Label();
            this.DesktopAgentLoggingGroup = new System.Windows.Forms.GroupBox();
            this.DesktopAgentLoggingSeverity = new System.Windows.Forms.ComboBox();
            this.DesktopAgentLoggingSeverityLabel = new System.Windows.Forms.Label();
            this.CommunicationTracingGroup = new System.Windows.Forms.GroupBox();
            this.EnableTraceCommunicationLabel = new System.Windows.Forms.Label();
            this.EnableTraceCommunicationToggle = new Dravonor.Synapse.Agent.PlugIn.Controls.Toggle();
            this.LogFolder = new System.Windows.Forms.Button();
            this.PlugInsTab = new System.Windows.Forms.TabPage();
            this.PlugIns = new Dravonor.Synapse.Agent.Controls.PlugInsListView();
            this.checkBox = new System.Windows.Forms.ColumnHeader();
            this.ComponentColumn = new System.Windows.Forms.ColumnHeader();
            this.IntegrationColumn = new System.Windows.Forms.ColumnHeader();
            this.ManualColumn = new System.Windows.Forms.ColumnHeader();
            this.DictationColumn = new System.Windows.Forms.ColumnHeader();
            this.StatusColumn = new System.Windows.Forms.ColumnHeader();
            this.EnabledColumn = new System.Windows.Forms.ColumnHeader();
            this.TabControl.SuspendLayout();
            this.GeneralTab.SuspendLayout();
            this.CommunicationGroup.SuspendLayout();
            this.ClientGroup.SuspendLayout();
            this.WorklistTab.SuspendLayout();
            this.WorklistGroup.SuspendLayout();
            this.LoggingTab.SuspendLayout();
            this.SynapseLoggingGroup.SuspendLayout();
            this.DesktopAgentLoggingGroup.SuspendLayout();
            this.CommunicationTracingGroup.SuspendLayout();
            this.PlugInsTab.SuspendLayout();
            this.SuspendLayout();
            // 
            // CancelBtn
            // 
            this.CancelBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.CancelBtn.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelBtn.Location = new System.Drawing.Point(889, 399);
            this.CancelBtn.Name = "CancelBtn";
            this.CancelBtn.Size = new System.Drawing.Size(119, 30);
            this.CancelBtn.TabIndex = 2;
            this.CancelBtn.Text = "Cancel";
            this.CancelBtn.UseVisualStyleBackColor = false;
            // 
            // OkBtn
            // 
            this.OkBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.OkBtn.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.OkBtn.Enabled = false;
            this.OkBtn.Location = new System.Drawing.Point(764, 399);
            this.OkBtn.Name = "OkBtn";
            this.OkBtn.Size = new System.Drawing.Size(119, 30);
            this.OkBtn.TabIndex = 1;
            this.OkBtn.Text = "Ok";
            this.OkBtn.UseVisualStyleBackColor = false;
            this.OkBtn.Click += new System.EventHandler(this.OkClick);
            // 
            // DefaultRadio
            // 
            this.DefaultRadio.AutoSize = true;
            this.DefaultRadio.Location = new System.Drawing.Point(12, 105);
            this.DefaultRadio.Margin = new System.Windows.Forms.Padding(2);
            this.DefaultRadio.Name = "DefaultRadio";
            this.DefaultRadio.Size = new System.Drawing.Size(200, 21);
            this.DefaultRadio.TabIndex = 3;
            this.DefaultRadio.Text = "Workstation default browser";
            this.DefaultRadio.UseVisualStyleBackColor = true;
            this.DefaultRadio.CheckedChanged += new System.EventHandler(this.DefaultRadioChanged);
            // 
            // ChromeRadio
            // 
            this.ChromeRadio.AutoSize = true;
            this.ChromeRadio.Location = new System.Drawing.Point(12, 78);
            this.ChromeRadio.Margin = new System.Windows.Forms.Padding(2);
            this.ChromeRadio.Name = "ChromeRadio";
            this.ChromeRadio.Size = new System.Drawing.Size(121, 21);
            this.ChromeRadio.TabIndex = 2;
            this.ChromeRadio.Text = "Google Chrome";
            this.ChromeRadio.UseVisualStyleBackColor = true;
            this.ChromeRadio.CheckedChanged += new System.EventHandler(this.ChromeRadioChanged);
            // 
            // EdgeRadio
            // 
            this.EdgeRadio.AutoSize = true;
            this.EdgeRadio.Location = new System.Drawing.Point(12, 51);
            this.EdgeRadio.Margin = new System.Windows.Forms.Padding(2);
            this.EdgeRadio.Name = "EdgeRadio";
            this.EdgeRadio.Size = new System.Drawing.Size(117, 21);
            this.EdgeRadio.TabIndex = 1;
            this.EdgeRadio.Text = "Microsoft Edge";
            this.EdgeRadio.UseVisualStyleBackColor = true;
            this.EdgeRadio.CheckedChanged += new System.EventHandler(this.EdgeRadioChanged);
            // 
            // SynapseVXRadio
            // 
            this.SynapseVXRadio.AutoSize = true;
            this.SynapseVXRadio.Checked = true;
            this.SynapseVXRadio.Location = new System.Drawing.Point(12, 24);
            this.SynapseVXRadio.Margin = new System.Windows.Forms.Padding(2);
            this.SynapseVXRadio.Name = "SynapseVXRadio";
            this.SynapseVXRadio.Size = new System.Drawing.Size(96, 21);
            this.SynapseVXRadio.TabIndex = 0;
            this.SynapseVXRadio.TabStop = true;
            this.SynapseVXRadio.Text = "Synapse VX";
            this.SynapseVXRadio.UseVisualStyleBackColor = true;
            this.SynapseVXRadio.CheckedChanged += new System.EventHandler(this.SynapseVXRadioChanged);
            // 
            // TabControl
            // 
            this.TabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.TabControl.Controls.Add(this.GeneralTab);
            this.TabControl.Controls.Add(this.WorklistTab);
            this.TabControl.Controls.Add(this.LoggingTab);
            this.TabControl.Controls.Add(this.PlugInsTab);
            this.TabControl.Location = new System.Drawing.Point(13, 13);
            this.TabControl.Name = "TabControl";
            this.TabControl.SelectedIndex = 0;
            this.TabControl.Size = new System.Drawing.Size(999, 380);
            this.TabControl.TabIndex = 0;
            // 
            // GeneralTab
            // 
            this.GeneralTab.Controls.Add(this.CommunicationGroup);
            this.GeneralTab.Controls.Add(this.ClientGroup);
            this.GeneralTab.Location = new System.Drawing.Point(4, 26);
            this.GeneralTab.Name = "GeneralTab";
            this.GeneralTab.Padding = new System.Windows.Forms.Padding(3);
            this.GeneralTab.Size = new System.Drawing.Size(991, 350);
            this.GeneralTab.TabIndex = 0;
            this.GeneralTab.Text = "General";
            this.GeneralTab.UseVisualStyleBackColor = true;
            // 
            // CommunicationGroup
            // 
            this.CommunicationGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.CommunicationGroup.Controls.Add(this.permissionsButton);
            this.CommunicationGroup.Controls.Add(this.configureButton);
            this.CommunicationGroup.Controls.Add(this.localMessagingTextInfo);
            this.CommunicationGroup.Controls.Add(this.UseLocalMessagingLabel);
            this.CommunicationGroup.Controls.Add(this.UseLocalMessagingToggle);
            this.CommunicationGroup.Location = new System.Drawing.Point(6, 152);
            this.CommunicationGroup.Name = "CommunicationGroup";
            this.CommunicationGroup.Size = new System.Drawing.Size(979, 97);
            this.CommunicationGroup.TabIndex = 4;
            this.CommunicationGroup.TabStop = false;
            this.CommunicationGroup.Text = "Communication";
            // 
            // permissionsButton
            // 
            this.permissionsButton.Location = new System.Drawing.Point(741, 15);
            this.permissionsButton.Name = "permissionsButton";
            this.permissionsButton.Size = new System.Drawing.Size(143, 30);
            this.permissionsButton.TabIndex = 7;
            this.permissionsButton.Text = "Permissions...";
            this.permissionsButton.UseVisualStyleBackColor = true;
            this.permissionsButton.Click += new System.EventHandler(this.permissionsButton_Click);
            // 
            // configureButton
            // 
            this.configureButton.Location = new System.Drawing.Point(591, 15);
            this.configureButton.Name = "configureButton";
            this.configureButton.Size = new System.Drawing.Size(143, 30);
            this.configureButton.TabIndex = 7;
            this.configureButton.Text = "Configure";
            this.configureButton.UseVisualStyleBackColor = true;
            this.configureButton.Click += new System.EventHandler(this.configureButton_Click);
            // 
            // localMessagingTextInfo
            // 
            this.localMessagingTextInfo.BackColor = System.Drawing.SystemColors.Window;
            this.localMessagingTextInfo.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.localMessagingTextInfo.Location = new System.Drawing.Point(12, 51);
            this.localMessagingTextInfo.Multiline = true;
            this.localMessagingTextInfo.Name = "localMessagingTextInfo";
            this.localMessagingTextInfo.ReadOnly = true;
            this.localMessagingTextInfo.Size = new System.Drawing.Size(961, 33);
            this.localMessagingTextInfo.TabIndex = 8;
            this.localMessagingTextInfo.TabStop = false;
            // 
            // UseLocalMessagingLabel
            // 
            this.UseLocalMessagingLabel.AutoSize = true;
            this.UseLocalMessagingLabel.Location = new System.Drawing.Point(12, 24);
            this.UseLocalMessagingLabel.Name = "UseLocalMessagingLabel";
            this.UseLocalMessagingLabel.Size = new System.Drawing.Size(136, 17);
            this.UseLocalMessagingLabel.TabIndex = 9;
            this.UseLocalMessagingLabel.Text = "Use Local Messaging:";
            // 
            // UseLocalMessagingToggle
            // 
            this.UseLocalMessagingToggle.Location = new System.Drawing.Point(280, 26);
            this.UseLocalMessagingToggle.Name = "UseLocalMessagingToggle";
            this.UseLocalMessagingToggle.On = false;
            this.UseLocalMessagingToggle.Size = new System.Drawing.Size(26, 16);
            this.UseLocalMessagingToggle.TabIndex = 4;
            // 
            // ClientGroup
            // 
            this.ClientGroup.Controls.Add(this.DefaultRadio);
            this.ClientGroup.Controls.Add(this.ChromeRadio);
            this.ClientGroup.Controls.Add(this.EdgeRadio);
            this.ClientGroup.Controls.Add(this.SynapseVXRadio);
            this.ClientGroup.Location = new System.Drawing.Point(6, 6);
            this.ClientGroup.Name = "ClientGroup";
            this.ClientGroup.Size = new System.Drawing.Size(979, 140);
            this.ClientGroup.TabIndex = 3;
            this.ClientGroup.TabStop = false;
            this.ClientGroup.Text = "Client";
            // 
            // WorklistTab
            // 
            this.WorklistTab.Controls.Add(this.WorklistGroup);
            this.WorklistTab.Location = new System.Drawing.Point(4, 26);
            this.WorklistTab.Name = "WorklistTab";
            this.WorklistTab.Padding = new System.Windows.Forms.Padding(3);
            this.WorklistTab.Size = new System.Drawing.Size(991, 350);
            this.WorklistTab.TabIndex = 3;
            this.WorklistTab.Text = "Worklist";
            this.WorklistTab.UseVisualStyleBackColor = true;
            // 
            // WorklistGroup
            // 
            this.WorklistGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.WorklistGroup.Controls.Add(this.WorklistOrchestratorLabel);
            this.WorklistGroup.Controls.Add(this.WorklistOrchestratorToggle);
            this.WorklistGroup.Location = new System.Drawing.Point(6, 6);
            this.WorklistGroup.Name = "WorklistGroup";
            this.WorklistGroup.Size = new System.Drawing.Size(979, 76);
            this.WorklistGroup.TabIndex = 1;
            this.WorklistGroup.TabStop = false;
            // 
            // WorklistOrchestratorLabel
            // 
            this.WorklistOrchestratorLabel.Location = new System.Drawing.Point(12, 24);
            this.WorklistOrchestratorLabel.MaximumSize = new System.Drawing.Size(420, 21);
            this.WorklistOrchestratorLabel.Name = "WorklistOrchestratorLabel";
            this.WorklistOrchestratorLabel.Size = new System.Drawing.Size(317, 21);
            this.WorklistOrchestratorLabel.TabIndex = 0;
            this.WorklistOrchestratorLabel.Text = "Launch Synapse Worklist Orchestrator:";
            // 
            // WorklistOrchestratorToggle
            // 
            this.WorklistOrchestratorToggle.Location = new System.Drawing.Point(347, 26);
            this.WorklistOrchestratorToggle.Name = "WorklistOrchestratorToggle";
            this.WorklistOrchestratorToggle.On = false;
            this.WorklistOrchestratorToggle.Size = new System.Drawing.Size(26, 16);
            this.WorklistOrchestratorToggle.TabIndex = 1;
            this.WorklistOrchestratorToggle.Changed += new Dravonor.Synapse.Agent.PlugIn.Controls.ChangedEventHandler(this.WorklistOrchestratorToggle_Changed);
            // 
            // LoggingTab
            // 
            this.LoggingTab.Controls.Add(this.SynapseLoggingGroup);
            this.LoggingTab.Controls.Add(this.DesktopAgentLoggingGroup);
            this.LoggingTab.Controls.Add(this.CommunicationTracingGroup);
            this.LoggingTab.Location = new System.Drawing.Point(4, 26);
            this.LoggingTab.Name = "LoggingTab";
            this.LoggingTab.Padding = new System.Windows.Forms.Padding(3);
            this.LoggingTab.Size = new System.Drawing.Size(991, 350);
            this.LoggingTab.TabIndex = 1;
            this.LoggingTab.Text = "Logging";
            this.LoggingTab.UseVisualStyleBackColor = true;
            // 
            // SynapseLoggingGroup
            // 
            this.SynapseLoggingGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.SynapseLoggingGroup.Controls.Add(this.EnableSynapseLoggingLabel);
            this.SynapseLoggingGroup.Controls.Add(this.EnableSynapseLoggingToggle);
            this.SynapseLoggingGroup.Controls.Add(this.SynapseLoggingSeverity);
            this.SynapseLoggingGroup.Controls.Add(this.SynapseLoggingSeverityLabel);
            this.SynapseLoggingGroup.Location = new System.Drawing.Point(6, 6);
            this.SynapseLoggingGroup.Name = "SynapseLoggingGroup";
            this.SynapseLoggingGroup.Size = new System.Drawing.Size(979, 76);
            this.SynapseLoggingGroup.TabIndex = 0;
            this.SynapseLoggingGroup.TabStop = false;
            this.SynapseLoggingGroup.Text = "Synapse Client Logging";
            // 
            // EnableSynapseLoggingLabel
            // 
            this.EnableSynapseLoggingLabel.AutoSize = true;
            this.EnableSynapseLoggingLabel.Location = new System.Drawing.Point(20, 24);
            this.EnableSynapseLoggingLabel.Name = "EnableSynapseLoggingLabel";
            this.EnableSynapseLoggingLabel.Size = new System.Drawing.Size(59, 17);
            this.EnableSynapseLoggingLabel.TabIndex = 0;
            this.EnableSynapseLoggingLabel.Text = "Enabled:";
            // 
            // EnableSynapseLoggingToggle
            // 
            this.EnableSynapseLoggingToggle.Location = new System.Drawing.Point(280, 26);
            this.EnableSynapseLoggingToggle.Name = "EnableSynapseLoggingToggle";
            this.EnableSynapseLoggingToggle.On = false;
            this.EnableSynapseLoggingToggle.Size = new System.Drawing.Size(26, 16);
            this.EnableSynapseLoggingToggle.TabIndex = 1;
            // 
            // SynapseLoggingSeverity
            // 
            this.SynapseLoggingSeverity.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.SynapseLoggingSeverity.FormattingEnabled = true;
            this.SynapseLoggingSeverity.Location = new System.Drawing.Point(762, 22);
            this.SynapseLoggingSeverity.Margin = new System.Windows.Forms.Padding(2);
            this.SynapseLoggingSeverity.Name = "SynapseLoggingSeverity";
            this.SynapseLoggingSeverity.Size = new System.Drawing.Size(135, 25);
            this.SynapseLoggingSeverity.TabIndex = 1;
            this.SynapseLoggingSeverity.SelectedIndexChanged += new System.EventHandler(this.SynapseLoggingSeverity_SelectedIndexChanged);
            // 
            // SynapseLoggingSeverityLabel
            // 
            this.SynapseLoggingSeverityLabel.AutoSize = true;
            this.SynapseLoggingSeverityLabel.Location = new System.Drawing.Point(518, 24);
            this.SynapseLoggingSeverityLabel.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.SynapseLoggingSeverityLabel.Name = "SynapseLoggingSeverityLabel";
            this.SynapseLoggingSeverityLabel.Size = new System.Drawing.Size(59, 17);
            this.SynapseLoggingSeverityLabel.TabIndex = 1;
            this.SynapseLoggingSeverityLabel.Text = "Severity:";
            // 
            // DesktopAgentLoggingGroup
            // 
            this.DesktopAgentLoggingGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.DesktopAgentLoggingGroup.Controls.Add(this.DesktopAgentLoggingSeverity);
            this.DesktopAgentLoggingGroup.Controls.Add(this.DesktopAgentLoggingSeverityLabel);
            this.DesktopAgentLoggingGroup.Location = new System.Drawing.Point(6, 84);
            this.DesktopAgentLoggingGroup.Name = "DesktopAgentLoggingGroup";
            this.DesktopAgentLoggingGroup.Size = new System.Drawing.Size(979, 76);
            this.DesktopAgentLoggingGroup.TabIndex = 0;
            this.DesktopAgentLoggingGroup.TabStop = false;
            this.DesktopAgentLoggingGroup.Text = "Synapse Desktop Agent Logging";
            // 
            // DesktopAgentLoggingSeverity
            // 
            this.DesktopAgentLoggingSeverity.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.DesktopAgentLoggingSeverity.FormattingEnabled = true;
            this.DesktopAgentLoggingSeverity.Location = new System.Drawing.Point(762, 22);
            this.DesktopAgentLoggingSeverity.Margin = new System.Windows.Forms.Padding(2);
            this.DesktopAgentLoggingSeverity.Name = "DesktopAgentLoggingSeverity";
            this.DesktopAgentLoggingSeverity.Size = new System.Drawing.Size(135, 25);
            this.DesktopAgentLoggingSeverity.TabIndex = 1;
            this.DesktopAgentLoggingSeverity.SelectedIndexChanged += new System.EventHandler(this.DesktopAgentLoggingSeverity_SelectedIndexChanged);
            // 
            // DesktopAgentLoggingSeverityLabel
            // 
            this.DesktopAgentLoggingSeverityLabel.AutoSize = true;
            this.DesktopAgentLoggingSeverityLabel.Location = new System.Drawing.Point(518, 24);
            this.DesktopAgentLoggingSeverityLabel.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.DesktopAgentLoggingSeverityLabel.Name = "DesktopAgentLoggingSeverityLabel";
            this.DesktopAgentLoggingSeverityLabel.Size = new System.Drawing.Size(59, 17);
            this.DesktopAgentLoggingSeverityLabel.TabIndex = 1;
            this.DesktopAgentLoggingSeverityLabel.Text = "Severity:";
            // 
            // CommunicationTracingGroup
            // 
            this.CommunicationTracingGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.CommunicationTracingGroup.Controls.Add(this.EnableTraceCommunicationLabel);
            this.CommunicationTracingGroup.Controls.Add(this.EnableTraceCommunicationToggle);
            this.CommunicationTracingGroup.Controls.Add(this.LogFolder);
            this.CommunicationTracingGroup.Location = new System.Drawing.Point(6, 162);
            this.CommunicationTracingGroup.Name = "CommunicationTracingGroup";
            this.CommunicationTracingGroup.Size = new System.Drawing.Size(979, 76);
            this.CommunicationTracingGroup.TabIndex = 0;
            this.CommunicationTracingGroup.TabStop = false;
            this.CommunicationTracingGroup.Text = "Communication Tracing";
            // 
            // EnableTraceCommunicationLabel
            // 
            this.EnableTraceCommunicationLabel.AutoSize = true;
            this.EnableTraceCommunicationLabel.Location = new System.Drawing.Point(20, 24);
            this.EnableTraceCommunicationLabel.Name = "EnableTraceCommunicationLabel";
            this.EnableTraceCommunicationLabel.Size = new System.Drawing.Size(59, 17);
            this.EnableTraceCommunicationLabel.TabIndex = 0;
            this.EnableTraceCommunicationLabel.Text = "Enabled:";
            // 
            // EnableTraceCommunicationToggle
            // 
            this.EnableTraceCommunicationToggle.Location = new System.Drawing.Point(280, 26);
            this.EnableTraceCommunicationToggle.Name = "EnableTraceCommunicationToggle";
            this.EnableTraceCommunicationToggle.On = false;
            this.EnableTraceCommunicationToggle.Size = new System.Drawing.Size(26, 16);
            this.EnableTraceCommunicationToggle.TabIndex = 1;
            // 
            // LogFolder
            // 
            this.LogFolder.AutoSize = true;
            this.LogFolder.Location = new System.Drawing.Point(762, 24);
            this.LogFolder.Name = "LogFolder";
            this.LogFolder.Size = new System.Drawing.Size(134, 30);
            this.LogFolder.TabIndex = 2;
            this.LogFolder.Text = "Open Log Folders...";
            this.LogFolder.UseVisualStyleBackColor = false;
            this.LogFolder.Click += new System.EventHandler(this.LogFolder_Click);
            // 
            // PlugInsTab
            // 
            this.PlugInsTab.Controls.Add(this.PlugIns);
            this.PlugInsTab.Location = new System.Drawing.Point(4, 26);
            this.PlugInsTab.Name = "PlugInsTab";
            this.PlugInsTab.Padding = new System.Windows.Forms.Padding(3);
            this.PlugInsTab.Size = new System.Drawing.Size(991, 350);
            this.PlugInsTab.TabIndex = 2;
            this.PlugInsTab.Text = "Components";
            this.PlugInsTab.UseVisualStyleBackColor = true;
            // 
            // PlugIns
            // 
            this.PlugIns.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.PlugIns.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.checkBox,
            this.ComponentColumn,
            this.IntegrationColumn,
            this.ManualColumn,
            this.DictationColumn,
            this.StatusColumn,
            this.EnabledColumn});
            this.PlugIns.GridLines = true;
            this.PlugIns.HideSelection = false;
            this.PlugIns.Location = new System.Drawing.Point(-3, -3);
            this.PlugIns.Margin = new System.Windows.Forms.Padding(0);
            this.PlugIns.MultiSelect = false;
            this.PlugIns.Name = "PlugIns";
            this.PlugIns.OwnerDraw = true;
            this.PlugIns.PluginMessages = null;
            this.PlugIns.Selection = -1;
            this.PlugIns.Size = new System.Drawing.Size(991, 357);
            this.PlugIns.Sorting = System.Windows.Forms.SortOrder.Ascending;
            this.PlugIns.SubItemSelection = -1;
            this.PlugIns.TabIndex = 0;
            this.PlugIns.UseCompatibleStateImageBehavior = false;
            this.PlugIns.View = System.Windows.Forms.View.Details;
            this.PlugIns.OnItemChanged += new Dravonor.Synapse.Agent.Controls.ItemChangedEventHandler(this.PlugInsItemChanged);
            // 
            // checkBox
            // 
            this.checkBox.Width = 0;
            // 
            // ComponentColumn
            // 
            this.ComponentColumn.Text = "Compomnent";
            this.ComponentColumn.Width = 160;
            // 
            // IntegrationColumn
            // 
            this.IntegrationColumn.Text = "Integration";
            this.IntegrationColumn.Width = 160;
            // 
            // ManualColumn
            // 
            this.ManualColumn.Text = "Manual";
            this.ManualColumn.Width = 0;
            // 
            // DictationColumn
            // 
            this.DictationColumn.Text = "Dictation";
            this.DictationColumn.Width = 85;
            // 
            // StatusColumn
            // 
            this.StatusColumn.Text = "Status";
            this.StatusColumn.Width = 422;
            // 
            // EnabledColumn
            // 
            this.EnabledColumn.Text = "Enabled";
            this.EnabledColumn.Width = 81;
            // 
            // Settings
            // 
            this.AcceptButton = this.OkBtn;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.CancelButton = this.CancelBtn;
            this.ClientSize = new System.Drawing.Size(1025, 443);
            this.Controls.Add(this.TabControl);
            this.Controls.Add(this.OkBtn);
            this.Controls.Add(this.CancelBtn);
            this.Font = new System.Drawing.Font("Segoe UI Semibold", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Settings";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Synapse Desktop Agent Configuration";
            this.TabControl.ResumeLayout(false);
            this.GeneralTab.ResumeLayout(false);
            this.CommunicationGroup.ResumeLayout(false);
            this.CommunicationGroup.PerformLayout();
            this.ClientGroup.ResumeLayout(false);
            this.ClientGroup.PerformLayout();
            this.WorklistTab.ResumeLayout(false);
            this.WorklistGroup.ResumeLayout(false);
            this.LoggingTab.ResumeLayout(false);
            this.SynapseLoggingGroup.ResumeLayout(false);
            this.SynapseLoggingGroup.PerformLayout();
            this.DesktopAgentLoggingGroup.ResumeLayout(false);
            this.DesktopAgentLoggingGroup.PerformLayout();
            this.CommunicationTracingGroup.ResumeLayout(false);
            this.CommunicationTracingGroup.PerformLayout();
            this.PlugInsTab.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Designer container released in Dispose. No designer code shown here assigns it, so
        /// Dispose skips it while it is null.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button CancelBtn;
        /// <summary>
        /// Carries DialogResult.OK and starts disabled in the designer; OkClick sets DialogResult
        /// to None to keep the dialog open.
        /// </summary>
        private System.Windows.Forms.Button OkBtn;
        private System.Windows.Forms.RadioButton DefaultRadio;
        private System.Windows.Forms.RadioButton ChromeRadio;
        private System.Windows.Forms.RadioButton EdgeRadio;
        /// <summary>
        /// The designer checks this radio by default; the constructor replaces that with the
        /// launcher's selection.
        /// </summary>
        private System.Windows.Forms.RadioButton SynapseVXRadio;
        private System.Windows.Forms.TabControl TabControl;
        private System.Windows.Forms.TabPage GeneralTab;
        private System.Windows.Forms.TabPage LoggingTab;
        private System.Windows.Forms.TabPage PlugInsTab;
        /// <summary>
        /// Public, unlike the other controls; the constructor hands it to property-bag pages, and
        /// OkClick saves it when dirty.
        /// </summary>
        public Dravonor.Synapse.Agent.Controls.PlugInsListView PlugIns;
        private System.Windows.Forms.ColumnHeader ComponentColumn;
        private System.Windows.Forms.ColumnHeader StatusColumn;
        private System.Windows.Forms.ColumnHeader EnabledColumn;
        /// <summary>
        /// Its width is zero in the designer, so the Manual column is hidden although its header is
        /// still translated.
        /// </summary>
        private System.Windows.Forms.ColumnHeader ManualColumn;
        /// <summary>
        /// Zero-width first column, which is why header translation starts at index 1.
        /// </summary>
        private System.Windows.Forms.ColumnHeader checkBox;
        private System.Windows.Forms.GroupBox ClientGroup;
        private System.Windows.Forms.GroupBox CommunicationGroup;
        private System.Windows.Forms.GroupBox SynapseLoggingGroup;
        private System.Windows.Forms.GroupBox DesktopAgentLoggingGroup;
        private System.Windows.Forms.GroupBox CommunicationTracingGroup;
        private System.Windows.Forms.ColumnHeader IntegrationColumn;
        private System.Windows.Forms.ColumnHeader DictationColumn;
        private System.Windows.Forms.Label UseLocalMessagingLabel;
        /// <summary>
        /// Its Changed handler is wired in the constructor; its value is also overridden there by
        /// the local communication policy.
        /// </summary>
        private Dravonor.Synapse.Agent.PlugIn.Controls.Toggle UseLocalMessagingToggle;
        /// <summary>
        /// Read-only, borderless and multiline; serves as the status line for checks,
        /// reconfiguration and policy messages.
        /// </summary>
        private System.Windows.Forms.TextBox localMessagingTextInfo;
        private System.Windows.Forms.Button permissionsButton;
        private System.Windows.Forms.Button configureButton;
        private System.Windows.Forms.Label EnableSynapseLoggingLabel;
        private Dravonor.Synapse.Agent.PlugIn.Controls.Toggle EnableSynapseLoggingToggle;
        /// <summary>
        /// DropDownList style limits the choices to the severitySource entries, so SelectedItem is
        /// always one of its pairs once bound.
        /// </summary>
        private System.Windows.Forms.ComboBox SynapseLoggingSeverity;
        private System.Windows.Forms.Label SynapseLoggingSeverityLabel;
        /// <summary>
        /// Bound to its own BindingSource over the same dictionary, so its selection is independent
        /// of the Synapse severity combo.
        /// </summary>
        private System.Windows.Forms.ComboBox DesktopAgentLoggingSeverity;
        private System.Windows.Forms.Label DesktopAgentLoggingSeverityLabel;
        private System.Windows.Forms.Label EnableTraceCommunicationLabel;
        private System.Windows.Forms.Button LogFolder;
        /// <summary>
        /// Wired in the constructor; its state goes only to the agent property on OK.
        /// </summary>
        private Dravonor.Synapse.Agent.PlugIn.Controls.Toggle EnableTraceCommunicationToggle;
        private System.Windows.Forms.TabPage WorklistTab;
        private System.Windows.Forms.GroupBox WorklistGroup;
        private System.Windows.Forms.Label WorklistOrchestratorLabel;
        /// <summary>
        /// Its change also updates the enterprise settings object and the registry value in
        /// OkClick.
        /// </summary>
        private Dravonor.Synapse.Agent.PlugIn.Controls.Toggle WorklistOrchestratorToggle;
        #endregion
    }
}
