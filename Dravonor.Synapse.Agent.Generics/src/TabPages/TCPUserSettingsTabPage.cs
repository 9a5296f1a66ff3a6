/*
 * Provides the TCP tab of the user settings dialog. It shows the instance's default host and ports
 * read-only and lets the user store an override host and port list under the current user's
 * registry. Initialize builds the controls, sizes them to the parent and loads the stored
 * override, remembering the loaded values as originals. InitializeLocal then replaces the captions
 * with translated text, so it needs the controls Initialize created. IsDirty compares the controls
 * with the originals and reaches the Dirty event through OnToggleChanged and OnTextChanged. Save
 * writes the three values back and calls SettingSynchroniser.Update for this contract and
 * instance.
 */
using Dravonor.Synapse.Agent.Generics.Properties;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Controls;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Helper;
using Dravonor.Synapse.Helper.Model;
using Microsoft.Win32;
using System;
using System.Drawing;
using System.Resources;
using System.Windows.Forms;

namespace Dravonor.Synapse.Agent.Generics.TabPages
{
    [PlugInContract( "TCP" )]
    public class TCPUserSettingsTabPage : PlugInUserSettingsTabPageBase, IPlugInUserSettingsPage
    {
        #region Constructor / Destructor

        public TCPUserSettingsTabPage( IAgent agent, string instanceName )
          : base( agent, instanceName )
        {
            // The defaults shown on the page come from SettingSynchroniser, looked up by contract
            // and instance name, not from the registry.
            this.settings = (TCPInstanceSettings) SettingSynchroniser.GetSettings( ContractName, instanceName );
        }

        #endregion

        #region Load Data

        public void Initialize()
        {
            InitializeComponent();

            // Set Values
            this.DefaultHostName.Text = this.settings.Host;
            this.DefaultPorts.Text = this.settings.Port;

            // Parent must be set before Initialize, because both group boxes are sized from its
            // display area. The width leaves 6 px on each side of boxes placed at x=6. The
            // override box height subtracts the 102 px default box and 18 px of margins (6 above,
            // 6 between, 6 below). For example, a 500x400 area gives 488x102 and 488x280.
            this.DefaultValuesGroupBox.Size = new System.Drawing.Size( ( this.Parent.DisplayRectangle.Width - 12 ), 102 );
            this.UserOverridesGroupBox.Size = new System.Drawing.Size( ( this.Parent.DisplayRectangle.Width - 12 ), ( this.Parent.DisplayRectangle.Height - this.DefaultValuesGroupBox.Size.Height - 18 ) );

            // User
            using(var hklm = Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns))
            {
                if(hklm is not null)
                {
                    using(var appKey = hklm.CreateSubKey(this.PlugInName))
                    {
                        if(appKey is not null)
                        {
                            // Each chained assignment sets the control first and then records the
                            // same value as the original that IsDirty compares against.
                            this.overrideDefaultsOriginalValue = this.OverrideDefaults.On = Convert.ToBoolean( appKey.GetValue( RegistryValues.PlugIn.TCP.OverrideDefaults, false ) );
                            this.userHostNameOriginalValue = this.UserHostName.Text         = appKey.GetValue( RegistryValues.PlugIn.TCP.HostName, "" ).ToString();
                            this.userPortsOriginalValue = this.UserPorts.Text      = appKey.GetValue( RegistryValues.PlugIn.TCP.Ports, "" ).ToString();

                            appKey.Close();
                        }
                    }

                    hklm.Close();
                }
            }
        }

        public void InitializeLocal()
        {
            this.Text = PlugInName;

            // Text
            this.DefaultValuesGroupBox.Text    = Agent.I18N.Translate( "DefaultValuesGroupBox", Resources.DefaultValuesGroupBox );
            this.DefaultHostNameLabel.Text     = Agent.I18N.Translate( "DefaultHostNameLabel", Resources.DefaultHostNameLabel );
            this.DefaultPortsLabel.Text         = Agent.I18N.Translate( "DefaultPortLabel", Resources.DefaultPortLabel );
            this.UserOverridesGroupBox.Text    = Agent.I18N.Translate( "UserOverridesGroupBox", Resources.UserOverridesGroupBox );
            this.OverrideDefaultsLabel.Text    = Agent.I18N.Translate( "OverrideDefaultsLabel", Resources.OverrideDefaultsLabel );
            this.UserHostNameLabel.Text        = Agent.I18N.Translate( "UserHostNameLabel", Resources.UserHostNameLabel );
            this.UserPortsLabel.Text            = Agent.I18N.Translate( "UserPortLabel", Resources.UserPortLabel );
        }

        #endregion

        #region Properties

        public bool CanSave
        {
            get
            {
                return true;
            }
        }

        public bool IsDirty
        {
            get
            {
                // Dirty needs both a change from the loaded values and a state that can be saved:
                // override off, or override on with host and ports filled in. For example, turning
                // override on and typing only a host gives false, so Save writes nothing until
                // ports are entered.
                return ( 
                    (
                        this.overrideDefaultsOriginalValue != this.OverrideDefaults.On // OverrideValue
                        || this.userHostNameOriginalValue != this.UserHostName.Text
                        || this.userPortsOriginalValue != this.UserPorts.Text
                    ) &&
                    (
                        !this.OverrideDefaults.On
                        ||
                        (
                            this.OverrideDefaults.On
                            && !string.IsNullOrEmpty(this.UserHostName.Text)
                            && !string.IsNullOrEmpty(this.UserPorts.Text)
                        )
                    )
                );
            }
        }

        public bool NeedRestart
        {
            get
            {
                return false;
            }
        }

        public System.Windows.Forms.TabPage Page
        {
            get
            {
                return this;
            }
        }

        /// <summary>
        /// Explicit interface implementation that forwards subscriptions to the base class Dirty
        /// event.
        /// </summary>
        event DirtyEventHandler IPlugInUserSettingsPage.Dirty
        {
            add 
            { 
                base.Dirty += value;
            }
            remove 
            { 
                 base.Dirty -= value;
            }
        }

        #endregion

        #region Save / Reset

        public void Save()
        {
            if(IsDirty)
            {
                // User
                using(var hklm = Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns))
                {
                    if(hklm is not null)
                    {
                        using(var appKey = hklm.CreateSubKey(this.PlugInName))
                        {
                            if(appKey is not null)
                            {
                                // The bool is stored as a DWord; readers turn it back with
                                // Convert.ToBoolean, where any non-zero value is true. Host and
                                // ports are stored as typed, even when override is off.
                                appKey.SetValue( RegistryValues.PlugIn.TCP.OverrideDefaults, this.OverrideDefaults.On, RegistryValueKind.DWord );
                                appKey.SetValue( RegistryValues.PlugIn.TCP.HostName, this.UserHostName.Text, RegistryValueKind.String );
                                appKey.SetValue( RegistryValues.PlugIn.TCP.Ports, this.UserPorts.Text, RegistryValueKind.String );
                                appKey.Close();
                            }
                        }

                        hklm.Close();
                    }
                }

                // Runs only when something was written. The original values are not refreshed
                // here, so later IsDirty checks still compare against what Initialize loaded.
                SettingSynchroniser.Update( this.ContractName, this.InstanceName );
            }
        }

        #endregion

        #region Events

        string IPlugInUserSettingsPage.PlugInName => base.PlugInName;


        /// <summary>
        /// The override text boxes can be edited only while the toggle is on; InitializeComponent
        /// creates them disabled.
        /// </summary>
        public void OnToggleChanged( bool toggled )
        {
            this.UserHostName.Enabled = toggled;
            this.UserPorts.Enabled = toggled;

            this.SetDirty( this.IsDirty );
        }

        /// <summary>
        /// Shared by both override text boxes; recomputes IsDirty on every text change.
        /// </summary>
        private void OnTextChanged( object sender, EventArgs eventArgs )
        {
            this.SetDirty( this.IsDirty );
        }

        #endregion

        #region Private Members

        /// <summary>
        /// Labels sit at x=20 and values at x=280, with text boxes placed 2 px above their label's
        /// row. The group box sizes set here are replaced in Initialize once Parent is known.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Text = "TCP";
            this.DefaultValuesGroupBox = new System.Windows.Forms.GroupBox();
            this.DefaultValuesGroupBox.Text = "Default Values";
            this.DefaultValuesGroupBox.Name = "DefaultValuesGroupBox";
            this.DefaultValuesGroupBox.Location = new System.Drawing.Point( 6, 6 );
            this.DefaultValuesGroupBox.Size = new System.Drawing.Size( 200, 102 );
            this.Controls.Add( this.DefaultValuesGroupBox );

            this.DefaultHostNameLabel = new System.Windows.Forms.Label();
            this.DefaultHostNameLabel.Text = "Host Name";
            this.DefaultHostNameLabel.Name = "DefaultHostNameLabel";
            this.DefaultHostNameLabel.Location = new System.Drawing.Point( 20, 24 );
            this.DefaultHostNameLabel.Size = new System.Drawing.Size( 130, 36 );
            this.DefaultValuesGroupBox.Controls.Add( this.DefaultHostNameLabel );
            this.DefaultHostNameLabel.Visible = true;

            this.DefaultHostName = new System.Windows.Forms.Label();
            this.DefaultHostName.Location = new System.Drawing.Point( 280, this.DefaultHostNameLabel.Location.Y );
            this.DefaultHostName.Name = "DefaultHostName";
            this.DefaultHostName.Size = new System.Drawing.Size( 200, 20 );
            this.DefaultHostName.AutoSize = true;
            this.DefaultValuesGroupBox.Controls.Add( this.DefaultHostName );
            this.DefaultHostName.TabIndex = 1;

            this.DefaultPortsLabel = new System.Windows.Forms.Label();
            this.DefaultPortsLabel.Text = "Ports";
            this.DefaultPortsLabel.Name = "DefaultPortLabel";
            this.DefaultPortsLabel.Location = new System.Drawing.Point( 20, 59 );
            this.DefaultPortsLabel.Size = new System.Drawing.Size( 130, 36 );
            this.DefaultValuesGroupBox.Controls.Add( this.DefaultPortsLabel );
            this.DefaultPortsLabel.Visible = true;

            this.DefaultPorts = new System.Windows.Forms.Label();
            this.DefaultPorts.Location = new System.Drawing.Point( 280, this.DefaultPortsLabel.Location.Y );
            this.DefaultPorts.Name = "DefaultPort";
            this.DefaultPorts.Size = new System.Drawing.Size( 100, 20 );
            this.DefaultValuesGroupBox.Controls.Add( this.DefaultPorts );
            this.DefaultPorts.AutoSize = true;
            this.DefaultPorts.TabIndex = 2;

            this.UserOverridesGroupBox = new System.Windows.Forms.GroupBox();
            this.UserOverridesGroupBox.Text = "Workstation User Overrides";
            this.UserOverridesGroupBox.Name = "UserOverridesGroupBox";
            this.UserOverridesGroupBox.Location = new System.Drawing.Point( 6, 114 );
            this.UserOverridesGroupBox.Size = new System.Drawing.Size( 200, 87 );
            this.Controls.Add( this.UserOverridesGroupBox );

            this.OverrideDefaultsLabel = new System.Windows.Forms.Label();
            this.OverrideDefaultsLabel.Text = "Override Defaults";
            this.OverrideDefaultsLabel.Name = "OverrideDefaultsLabel";
            this.OverrideDefaultsLabel.Location = new System.Drawing.Point( 20, 24 );
            this.OverrideDefaultsLabel.Size = new System.Drawing.Size( 240, 36 );
            this.UserOverridesGroupBox.Controls.Add( this.OverrideDefaultsLabel );
            this.OverrideDefaultsLabel.Visible = true;

            this.OverrideDefaults = new Toggle();
            this.OverrideDefaults.Location = new System.Drawing.Point( 280, 26 );
            this.OverrideDefaults.Name = "OverrideDefaults";
            this.OverrideDefaults.Changed += this.OnToggleChanged;
            this.UserOverridesGroupBox.Controls.Add( this.OverrideDefaults );
            this.OverrideDefaults.TabIndex = 3;

            this.UserHostNameLabel = new System.Windows.Forms.Label();
            this.UserHostNameLabel.Text = "Host Name";
            this.UserHostNameLabel.Name = "UserHostNameLabel";
            this.UserHostNameLabel.Location = new System.Drawing.Point( 20, 59 );
            this.UserHostNameLabel.Size = new System.Drawing.Size( 130, 36 );
            this.UserOverridesGroupBox.Controls.Add( this.UserHostNameLabel );
            this.UserHostNameLabel.Visible = true;

            this.UserHostName = new System.Windows.Forms.TextBox();
            this.UserHostName.Location = new System.Drawing.Point( 280, this.UserHostNameLabel.Location.Y -2 );
            this.UserHostName.Name = "UserHostName";
            this.UserHostName.Size = new System.Drawing.Size( 200, 20 );
            this.UserHostName.Enabled = false;
            this.UserHostName.TextChanged += this.OnTextChanged;
            this.UserOverridesGroupBox.Controls.Add( this.UserHostName );
            this.UserHostName.TabIndex = 4;

            this.UserPortsLabel = new System.Windows.Forms.Label();
            this.UserPortsLabel.Text = "Ports";
            this.UserPortsLabel.Name = "UserPortLabel";
            this.UserPortsLabel.Location = new System.Drawing.Point( 20, 94 );
            this.UserPortsLabel.Size = new System.Drawing.Size( 130, 36 );
            this.UserOverridesGroupBox.Controls.Add( this.UserPortsLabel );
            this.UserPortsLabel.Visible = true;

            this.UserPorts = new PortsTextBox();
            this.UserPorts.Location = new System.Drawing.Point( 280, this.UserPortsLabel.Location.Y - 2 );
            this.UserPorts.Name = "UserPort";
            this.UserPorts.Size = new System.Drawing.Size( 200, 20 );
            this.UserPorts.Enabled = false;
            this.UserPorts.TextChanged += this.OnTextChanged;
            this.UserOverridesGroupBox.Controls.Add( this.UserPorts );
            this.UserPorts.TabIndex = 5;

            this.ResumeLayout(false);

        }

        private string userHostNameOriginalValue = "";
        private string userPortsOriginalValue = "";

        private TCPInstanceSettings settings;

        private bool overrideDefaultsOriginalValue;

        private const int VerticalElementShift = 27;
        private const int VerticalElementShift2 = 35;
        private const int UserOverridesVerticalLocation = 99;

        private System.Windows.Forms.GroupBox DefaultValuesGroupBox;
        private System.Windows.Forms.Label DefaultHostNameLabel;
        private System.Windows.Forms.Label DefaultHostName;
        private System.Windows.Forms.Label DefaultPortsLabel;
        private System.Windows.Forms.Label DefaultPorts;
        private System.Windows.Forms.GroupBox UserOverridesGroupBox;
        private System.Windows.Forms.Label OverrideDefaultsLabel;
        private Toggle OverrideDefaults;
        private System.Windows.Forms.Label UserHostNameLabel;
        private System.Windows.Forms.TextBox UserHostName;
        private System.Windows.Forms.Label UserPortsLabel;
        /// <summary>
        /// PortsTextBox is the same type whose SanitiseValue and Separator the plug-in uses to
        /// parse the stored ports text.
        /// </summary>
        private PortsTextBox UserPorts;

        #endregion
    }
}
