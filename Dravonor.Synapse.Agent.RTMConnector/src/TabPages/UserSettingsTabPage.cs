/*
 * Provides the per-user settings tab for one connector instance, where the host name and ports are
 * edited. The constructor fetches the shared instance settings. Initialize needs the page to be
 * parented already; it builds the controls and records their starting values, and InitializeLocal
 * applies translated captions. Either box changing re-reports dirty state. CanSave validates the
 * input, then Save writes both values to the current user's registry and asks SettingSynchroniser
 * to reload them and notify the plug-in.
 */
namespace Dravonor.Synapse.Agent.RTMConnector.TabPages
{
    using Dravonor.Synapse.Agent.PlugIn;
    using Dravonor.Synapse.Agent.PlugIn.Controls;
    using Dravonor.Synapse.Agent.PlugIn.Interfaces;
    using Dravonor.Synapse.Agent.RTMConnector.Properties;
    using Dravonor.Synapse.Helper.Model;
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using Microsoft.Win32;
    using System.Linq;
    using PlugIn.Extensions;
    using Helper;
    using XAML;

    [PlugInContract("RTM Connector")]
    public class UserSettingsTabPage : PlugInUserSettingsTabPageBase, IPlugInUserSettingsPage
    {
        const int VerticalElementShift = 27;
        const int VerticalElementShift2 = VerticalElementShift + 8;

        /// <summary>
        /// Used as the group box height in both InitializeComponent and Initialize: 99 + 3 = 102
        /// pixels.
        /// </summary>
        const int UserOverridesVerticalLocation = 99;

        private RTMConnectorInstanceSettings settings;

        private GroupBox ValuesGroupBox;
        private Label HostNameLabel;
        private TextBox UserHostName;
        private Label PortsLabel;
        private PortsTextBox UserPorts;

        /// <summary>
        /// Captured in Initialize; IsDirty compares the boxes against these, and Save does not
        /// refresh them.
        /// </summary>
        private string userHostNameOriginalValue = "";
        private string userPortsOriginalValue = "";

        #region Constructor, Initialize

        public UserSettingsTabPage(IAgent agent, string instanceName) 
            : base(agent, instanceName)
        {
            // Receives the same object that SettingSynchroniser.Update overwrites, so host and
            // ports reloaded after a save show up here.
            settings = (RTMConnectorInstanceSettings)SettingSynchroniser.GetSettings(base.ContractName, instanceName);
        }

        public void Initialize()
        {
            this.InitializeComponent();

            // Width is the parent's display area minus 12, which leaves 6 pixels each side given
            // the group box's X of 6.
            ValuesGroupBox.Size = new Size(this.Parent.DisplayRectangle.Width - 12, UserOverridesVerticalLocation + 3);

            userHostNameOriginalValue = UserHostName.Text = settings.Host;
            userPortsOriginalValue= UserPorts.Text = settings.Ports;
        }

        public void InitializeLocal()
        {
            this.Text = this.InstanceName;
            ValuesGroupBox.Text = Agent.I18N.Translate("ValuesGroupBox", "Values");
            HostNameLabel.Text = Agent.I18N.Translate("UserHostNameLabel", "Host Name:");
            PortsLabel.Text = Agent.I18N.Translate("UserPortLabel", "Ports:");
        }

        #endregion

        #region IPlugInUserSettingsPage

        public bool CanSave
        {
            get
            {
                // Has side effects when a box is blank: it brings this tab to the front, shows an
                // error, fills each blank box with its configured default and focuses it, then
                // returns false so the user can review before saving again.
                if (String.IsNullOrWhiteSpace(UserHostName.Text) || String.IsNullOrWhiteSpace(UserPorts.Text))
                {
                    TabControl parent = this.Parent as TabControl;
                    parent.Select();
                    int newTabIndex = parent.TabPages.IndexOf(this);
                    parent.SelectedIndex = newTabIndex;

                    this.Agent.MessageBox.Show(this.Agent.I18N.Translate("RTMSettingsError", Resource.RTMSettingsError), this.Agent.I18N.Translate("PlugInConfigErrorTitle", Resource.PlugInConfigErrorTitle));

                    if (String.IsNullOrWhiteSpace(UserHostName.Text))
                    {
                        UserHostName.Text = Configuration.Config.DefaultHost;
                        UserHostName.SelectAll();
                        UserHostName.Focus();

                    }
                    if (String.IsNullOrWhiteSpace(UserPorts.Text))
                    {
                        // The default ports are joined with commas into one string for the box.
                        UserPorts.Text = String.Join(",", Configuration.Config.DefaultPorts);
                        UserPorts.SelectAll();
                        UserPorts.Focus();
                    }

                    return false;
                }

                return true;
            }
        }

        public bool IsDirty
        {
            get { return userHostNameOriginalValue != UserHostName.Text || userPortsOriginalValue != UserPorts.Text; }
        }

        public bool NeedRestart
        {
            get { return false; }
        }

        public TabPage Page
        {
            get { return this; }
        }

        public void Save()
        {
            // Nothing is written or reloaded when both boxes still match their starting values.
            if (this.IsDirty)
            {
                // Values go under the plug-in's own subkey of the per-user plug-ins key, and both
                // keys are created if absent.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns))
                {
                    if (key != null)
                    {
                        using (RegistryKey plugin = key.CreateSubKey(this.PlugInName))
                        {
                            if (plugin != null)
                            {
                                plugin.SetValue(RegistryValues.PlugIn.RTM.HostName, UserHostName.Text, RegistryValueKind.String);
                                plugin.SetValue(RegistryValues.PlugIn.RTM.Ports, UserPorts.Text, RegistryValueKind.String);
                                plugin.Close();
                            }
                        }
                        key.Close();
                    }
                }

                // Pushes the new host and ports into the shared settings and calls Update on the
                // registered plug-in, if there is one.
                SettingSynchroniser.Update(ContractName, InstanceName);
            }
        }

        /// <summary>
        /// Enables or disables both boxes together; the text is untouched, and the current dirty
        /// state is reported again.
        /// </summary>
        public void OnToggleChanged(bool toggled)
        {
            UserHostName.Enabled = toggled;
            UserPorts.Enabled = toggled;

            this.SetDirty(IsDirty);
        }

        private void OnTextChanged(object sender, EventArgs eventArgs)
        {
            this.SetDirty(IsDirty);
        }

        #endregion

        #region InitializeComponent

        /// <summary>
        /// Each text box sits at X 280, two pixels above its label's Y, and both boxes share
        /// OnTextChanged for dirty tracking.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // UserSettingsTabPage
            //
            this.Text = "RTM Connector";

            //
            // ValuesGroupBox
            //
            this.ValuesGroupBox = new System.Windows.Forms.GroupBox();
            this.ValuesGroupBox.Text = "Values";
            this.ValuesGroupBox.Name = "ValuesGroupBox";
            this.ValuesGroupBox.Location = new System.Drawing.Point(6, 6);
            this.ValuesGroupBox.Size = new System.Drawing.Size(200, UserOverridesVerticalLocation + 3);

            this.Controls.Add(this.ValuesGroupBox);

            //
            // HostNameLabel
            //
            this.HostNameLabel = new System.Windows.Forms.Label();
            this.HostNameLabel.Text = "Host Name";
            this.HostNameLabel.Name = "tHostNameLabel";
            this.HostNameLabel.Location = new System.Drawing.Point(20, 24);
            this.HostNameLabel.Size = new System.Drawing.Size(130, 36);

            this.ValuesGroupBox.Controls.Add(this.HostNameLabel);
            this.HostNameLabel.Visible = true;

            //
            // UserHostName
            //
            this.UserHostName = new System.Windows.Forms.TextBox();
            this.UserHostName.Location = new System.Drawing.Point(280, this.HostNameLabel.Location.Y - 2);
            this.UserHostName.Name = "UserHostName";
            this.UserHostName.Size = new System.Drawing.Size(200, 20);
            this.UserHostName.TextChanged += new EventHandler(this.OnTextChanged);

            this.ValuesGroupBox.Controls.Add(this.UserHostName);
            this.UserHostName.TabIndex = 1;

            // 
            // PortsLabel
            // 
            this.PortsLabel = new System.Windows.Forms.Label();
            this.PortsLabel.Text = "Ports";
            this.PortsLabel.Name = "PortLabels";
            this.PortsLabel.Location = new System.Drawing.Point(20, 59);
            this.PortsLabel.Size = new System.Drawing.Size(130, 36);

            this.ValuesGroupBox.Controls.Add(this.PortsLabel);
            this.PortsLabel.Visible = true;

            // 
            // UserPorts
            // 
            this.UserPorts = new PortsTextBox();
            this.UserPorts.Location = new System.Drawing.Point(280, this.PortsLabel.Location.Y - 2);
            this.UserPorts.Name = "UserPort";
            this.UserPorts.Size = new System.Drawing.Size(200, 20);
            this.UserPorts.TextChanged += new EventHandler(this.OnTextChanged);

            this.ValuesGroupBox.Controls.Add(this.UserPorts);
            this.UserPorts.TabIndex = 2;

            this.ResumeLayout(false);
        }



        #endregion

        #region IPlugInUserSettingsPage Members

        /// <summary>
        /// These explicit interface members forward to the base page's Dirty event and PlugInName.
        /// </summary>
        event DirtyEventHandler IPlugInUserSettingsPage.Dirty
        {
            add { base.Dirty += value; }
            remove { base.Dirty -= value; }
        }

        string IPlugInUserSettingsPage.PlugInName
        {
            get { return base.PlugInName; }
        }

        #endregion
    }

}
