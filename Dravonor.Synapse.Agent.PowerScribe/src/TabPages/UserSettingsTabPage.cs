/*
 * Shows the per-user PowerScribe options and RadPortal connection values on a settings tab built
 * in code. It loads them from HKCU and the RadPortal subkey, then keeps a newline-joined snapshot
 * of all fields to tell whether anything changed. Save writes only when the snapshot differs,
 * stores the RadPortal user name and password DPAPI-protected for the current user, then refreshes
 * the snapshot and notifies SettingSynchroniser. Initialize must run after the page has a Parent,
 * and InitializeLocal after Initialize, since both use controls that Initialize creates.
 */
namespace Dravonor.Synapse.Agent.PowerScribe.TabPages
{
    using Dravonor.Synapse.Agent.Helper;
    using Dravonor.Synapse.Agent.PlugIn;
    using Dravonor.Synapse.Agent.PlugIn.Interfaces;
    using Dravonor.Synapse.Helper;
    using Microsoft.Win32;
    using System;
    using System.Drawing;
    using System.Security.Cryptography;
    using System.Windows.Forms;

    /// <summary>
    /// Per-user PowerScribe settings, kept in the plug-in's key under HKCU PlugIns; the RadPortal
    /// values go to its RadPortal subkey, with the user name and password DPAPI-protected.
    /// </summary>
    [PlugInContract("PowerScribe")]
    public class UserSettingsTabPage : PlugInUserSettingsTabPageBase, IPlugInUserSettingsPage
    {
        /// <summary>
        /// Entropy for the DPAPI-protected RadPortal credentials (RPU/RPP).
        /// </summary>
        internal static readonly byte[] Enthropy = { 0x50, 0x53, 0x33, 0x36, 0x30, 0x52, 0x50, 0x17, 0x2A, 0x91, 0x4C, 0xE3, 0x08, 0x6D, 0xB5, 0x72 };

        /// <summary>
        /// These controls are created by InitializeComponent, which Initialize calls, and are null
        /// until then.
        /// </summary>
        private GroupBox ValuesGroupBox;
        private CheckBox AlwaysOnTop;
        private CheckBox AutoLaunchOnStartup;
        private CheckBox UseDesktopCredentials;
        private CheckBox UseRadPortalCredentials;
        private GroupBox RadPortalGroupBox;
        private CheckBox UseHttp;
        private CheckBox DetectHost;
        private Label HostLabel;
        private TextBox Host;
        private Label PortalLabel;
        private TextBox Portal;
        private Label UserLabel;
        private TextBox User;
        private Label PasswordLabel;
        private TextBox Password;
        private Label SystemIdLabel;
        private TextBox SystemId;

        /// <summary>
        /// Holds the CurrentValues string from load or from the last save; IsDirty compares against
        /// it.
        /// </summary>
        private string originalValues = "";

        #region Constructor, Initialize

        /// <summary>
        /// No controls exist yet; Initialize builds them.
        /// </summary>
        public UserSettingsTabPage(IAgent agent, string instanceName)
            : base(agent, instanceName)
        {
        }

        /// <summary>
        /// The group boxes take the Parent's display width minus 12; for example, a 500-pixel
        /// parent gives 488-pixel boxes.
        /// </summary>
        public void Initialize()
        {
            this.InitializeComponent();

            ValuesGroupBox.Size = new Size(this.Parent.DisplayRectangle.Width - 12, ValuesGroupBox.Height);
            RadPortalGroupBox.Size = new Size(this.Parent.DisplayRectangle.Width - 12, RadPortalGroupBox.Height);

            // Auto-launch comes from PowerScribePlugIn's helper rather than from the plug-in key
            // read below, although Save writes it into that key.
            AutoLaunchOnStartup.Checked = PowerScribePlugIn.GetAutoLaunchOnStartupFromRegistry(Agent, PlugInName);
            // These defaults stay when there is no RadPortal subkey. Portal.Text also serves as
            // the default when the Portal value is missing.
            Portal.Text = "/RadPortal/Services/";
            SystemId.Text = "1";

            // A missing key leaves every check box unchecked and the text defaults in place.
            using (RegistryKey plugin = Registry.CurrentUser.OpenSubKey(RegistryKeys.PlugIns + "\\" + PlugInName))
            {
                if (plugin != null)
                {
                    AlwaysOnTop.Checked = Convert.ToBoolean(plugin.GetValue(RegistryValues.PlugIn.PowerScribe.AlwaysOnTop, false));
                    UseDesktopCredentials.Checked = Convert.ToBoolean(plugin.GetValue(RegistryValues.PlugIn.PowerScribe.UseDesktopCredentials, false));
                    UseRadPortalCredentials.Checked = Convert.ToBoolean(plugin.GetValue(RegistryValues.PlugIn.PowerScribe.UseRadPortalCredentials, false));

                    using (RegistryKey radPortal = plugin.OpenSubKey("RadPortal"))
                    {
                        if (radPortal != null)
                        {
                            // UseHttp is stored as a DWORD 0 or 1, hence the default 0. The other
                            // flags are strings that Convert.ToBoolean turns into booleans.
                            UseHttp.Checked = Convert.ToBoolean(radPortal.GetValue(RegistryValues.PlugIn.PowerScribe.UseHttp, 0));
                            DetectHost.Checked = Convert.ToBoolean(radPortal.GetValue(RegistryValues.PlugIn.PowerScribe.PortalDetectHost, false));
                            Host.Text = radPortal.GetValue(RegistryValues.PlugIn.PowerScribe.Host, "").ToString();
                            Portal.Text = radPortal.GetValue(RegistryValues.PlugIn.PowerScribe.Portal, Portal.Text).ToString();
                            // Both credentials come back as "" when absent, empty or unreadable.
                            User.Text = ReadProtected(radPortal, RegistryValues.PlugIn.PowerScribe.RPU);
                            Password.Text = ReadProtected(radPortal, RegistryValues.PlugIn.PowerScribe.RPP);
                            // SystemID is a DWORD, shown as decimal text; it is 1 when missing.
                            SystemId.Text = Convert.ToUInt32(radPortal.GetValue(RegistryValues.PlugIn.PowerScribe.SystemID, 1)).ToString();
                        }
                    }
                }
            }

            // The snapshot is taken after all values are loaded, so the loaded values count as
            // unchanged.
            originalValues = CurrentValues();
        }

        /// <summary>
        /// Each Translate call passes a resource key and English text. It sets texts on controls
        /// that must already exist.
        /// </summary>
        public void InitializeLocal()
        {
            this.Text = this.InstanceName;
            ValuesGroupBox.Text = Agent.I18N.Translate("PowerScribeValuesGroupBox", "PowerScribe");
            AlwaysOnTop.Text = Agent.I18N.Translate("PowerScribeAlwaysOnTop", "Always on top");
            AutoLaunchOnStartup.Text = Agent.I18N.Translate("PowerScribeAutoLaunchOnStartup", "Launch PowerScribe at startup");
            UseDesktopCredentials.Text = Agent.I18N.Translate("PowerScribeUseDesktopCredentials", "Log on with the desktop credentials");
            UseRadPortalCredentials.Text = Agent.I18N.Translate("PowerScribeUseRadPortalCredentials", "Log on with the RadPortal credentials");
            RadPortalGroupBox.Text = Agent.I18N.Translate("RadPortalGroupBox", "RadPortal");
            UseHttp.Text = Agent.I18N.Translate("RadPortalUseHttp", "Use HTTP");
            DetectHost.Text = Agent.I18N.Translate("RadPortalDetectHost", "Detect host");
            HostLabel.Text = Agent.I18N.Translate("RadPortalHost", "Host:");
            PortalLabel.Text = Agent.I18N.Translate("RadPortalPortal", "Portal:");
            UserLabel.Text = Agent.I18N.Translate("RadPortalUser", "User name:");
            PasswordLabel.Text = Agent.I18N.Translate("RadPortalPassword", "Password:");
            SystemIdLabel.Text = Agent.I18N.Translate("RadPortalSystemId", "System ID:");
        }

        #endregion

        #region IPlugInUserSettingsPage

        /// <summary>
        /// Only the system ID is checked. uint.TryParse rejects empty text, signs, non-digits and
        /// values above 4294967295, and the user is then shown a message with the field selected.
        /// </summary>
        public bool CanSave
        {
            get
            {
                if (!uint.TryParse(SystemId.Text, out _))
                {
                    this.Agent.MessageBox.Show(this.Agent.I18N.Translate("RadPortalSystemIdError", "The RadPortal system ID must be a number."), this.Agent.I18N.Translate("PlugInConfigErrorTitle", "Configuration error"));
                    SystemId.SelectAll();
                    SystemId.Focus();
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// A plain string compare: a field edited and then set back to its original value no longer
        /// counts as dirty.
        /// </summary>
        public bool IsDirty
        {
            get { return originalValues != CurrentValues(); }
        }

        public bool NeedRestart
        {
            get { return false; }
        }

        public TabPage Page
        {
            get { return this; }
        }

        /// <summary>
        /// Does nothing when nothing changed. CreateSubKey opens the key, or creates it when
        /// missing.
        /// </summary>
        public void Save()
        {
            if (this.IsDirty)
            {
                using (RegistryKey plugin = Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns + "\\" + PlugInName))
                {
                    // Booleans are stored as the strings "True" or "False", which the reads in
                    // Initialize convert back.
                    plugin.SetValue(RegistryValues.PlugIn.PowerScribe.AlwaysOnTop, AlwaysOnTop.Checked.ToString(), RegistryValueKind.String);
                    plugin.SetValue(RegistryValues.PlugIn.PowerScribe.AutoLaunchOnStartup, AutoLaunchOnStartup.Checked.ToString(), RegistryValueKind.String);
                    plugin.SetValue(RegistryValues.PlugIn.PowerScribe.UseDesktopCredentials, UseDesktopCredentials.Checked.ToString(), RegistryValueKind.String);
                    plugin.SetValue(RegistryValues.PlugIn.PowerScribe.UseRadPortalCredentials, UseRadPortalCredentials.Checked.ToString(), RegistryValueKind.String);

                    using (RegistryKey radPortal = plugin.CreateSubKey("RadPortal"))
                    {
                        // A DWORD 1 or 0, matching the integer default used when reading.
                        radPortal.SetValue(RegistryValues.PlugIn.PowerScribe.UseHttp, UseHttp.Checked ? 1 : 0, RegistryValueKind.DWord);
                        radPortal.SetValue(RegistryValues.PlugIn.PowerScribe.PortalDetectHost, DetectHost.Checked.ToString(), RegistryValueKind.String);
                        radPortal.SetValue(RegistryValues.PlugIn.PowerScribe.Host, Host.Text, RegistryValueKind.String);
                        radPortal.SetValue(RegistryValues.PlugIn.PowerScribe.Portal, Portal.Text, RegistryValueKind.String);
                        WriteProtected(radPortal, RegistryValues.PlugIn.PowerScribe.RPU, User.Text);
                        WriteProtected(radPortal, RegistryValues.PlugIn.PowerScribe.RPP, Password.Text);
                        // uint.Parse throws on text that CanSave would reject. unchecked keeps the
                        // same 32 bits for the DWORD; for example, 4294967295 is stored as -1.
                        radPortal.SetValue(RegistryValues.PlugIn.PowerScribe.SystemID, unchecked((int)uint.Parse(SystemId.Text)), RegistryValueKind.DWord);
                    }
                }

                // The snapshot is refreshed so the page reads as clean after saving.
                originalValues = CurrentValues();
                // Called only after the registry values are written.
                SettingSynchroniser.Update(ContractName, InstanceName);
            }
        }

        /// <summary>
        /// Returns "" when the value is not a byte array or has fewer than two bytes. It also
        /// returns "" when Unprotect throws, after tracing the message.
        /// </summary>
        private static string ReadProtected(RegistryKey key, string name)
        {
            if (key.GetValue(name) is byte[] data && data.Length > 1)
            {
                try
                {
                    return DataProtection.Unprotect(data, Enthropy, DataProtectionScope.CurrentUser);
                }
                catch (Exception exception)
                {
                    System.Diagnostics.Trace.TraceError(exception.Message);
                }
            }
            return "";
        }

        private static void WriteProtected(RegistryKey key, string name, string value)
        {
            // An empty value is stored as an empty array, which the plug-in reads as not set.
            key.SetValue(name, string.IsNullOrEmpty(value) ? new byte[0] : DataProtection.Protect(value, Enthropy, DataProtectionScope.CurrentUser), RegistryValueKind.Binary);
        }

        /// <summary>
        /// Check boxes become "True" or "False", and the text boxes add their raw text; all values
        /// are joined with "\n".
        /// </summary>
        private string CurrentValues()
        {
            return string.Join("\n", AlwaysOnTop.Checked, AutoLaunchOnStartup.Checked, UseDesktopCredentials.Checked, UseRadPortalCredentials.Checked,
                UseHttp.Checked, DetectHost.Checked, Host.Text, Portal.Text, User.Text, Password.Text, SystemId.Text);
        }

        /// <summary>
        /// Wired to every check box's CheckedChanged and every text box's TextChanged.
        /// </summary>
        private void OnChanged(object sender, EventArgs eventArgs)
        {
            this.SetDirty(IsDirty);
        }

        #endregion

        #region InitializeComponent

        /// <summary>
        /// Controls sit at fixed coordinates inside the two group boxes; Initialize later widens
        /// the boxes.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Text = "PowerScribe";

            this.ValuesGroupBox = new GroupBox { Text = "PowerScribe", Name = "ValuesGroupBox", Location = new Point(6, 6), Size = new Size(200, 130) };
            this.Controls.Add(this.ValuesGroupBox);
            this.AlwaysOnTop = AddCheckBox(this.ValuesGroupBox, "AlwaysOnTop", 20);
            this.AutoLaunchOnStartup = AddCheckBox(this.ValuesGroupBox, "AutoLaunchOnStartup", 46);
            this.UseDesktopCredentials = AddCheckBox(this.ValuesGroupBox, "UseDesktopCredentials", 72);
            this.UseRadPortalCredentials = AddCheckBox(this.ValuesGroupBox, "UseRadPortalCredentials", 98);

            this.RadPortalGroupBox = new GroupBox { Text = "RadPortal", Name = "RadPortalGroupBox", Location = new Point(6, 142), Size = new Size(200, 240) };
            this.Controls.Add(this.RadPortalGroupBox);
            this.UseHttp = AddCheckBox(this.RadPortalGroupBox, "UseHttp", 20);
            this.DetectHost = AddCheckBox(this.RadPortalGroupBox, "DetectHost", 46);
            this.Host = AddTextBox(this.RadPortalGroupBox, "Host", 74, out this.HostLabel);
            this.Portal = AddTextBox(this.RadPortalGroupBox, "Portal", 106, out this.PortalLabel);
            this.User = AddTextBox(this.RadPortalGroupBox, "User", 138, out this.UserLabel);
            this.Password = AddTextBox(this.RadPortalGroupBox, "Password", 170, out this.PasswordLabel);
            this.Password.UseSystemPasswordChar = true;
            this.SystemId = AddTextBox(this.RadPortalGroupBox, "SystemId", 202, out this.SystemIdLabel);

            this.ResumeLayout(false);
        }

        /// <summary>
        /// The name serves as the text until InitializeLocal translates it. top is the y offset
        /// inside the group box.
        /// </summary>
        private CheckBox AddCheckBox(GroupBox box, string name, int top)
        {
            var checkBox = new CheckBox { Name = name, Text = name, Location = new Point(20, top), Size = new Size(400, 22) };
            checkBox.CheckedChanged += new EventHandler(this.OnChanged);
            box.Controls.Add(checkBox);
            return checkBox;
        }

        /// <summary>
        /// The label sits 2 pixels lower than its text box. It is returned through out so the
        /// caller can keep it in a field.
        /// </summary>
        private TextBox AddTextBox(GroupBox box, string name, int top, out Label label)
        {
            label = new Label { Name = name + "Label", Text = name, Location = new Point(20, top + 2), Size = new Size(130, 22) };
            box.Controls.Add(label);
            var textBox = new TextBox { Name = name, Location = new Point(280, top), Size = new Size(200, 20) };
            textBox.TextChanged += new EventHandler(this.OnChanged);
            box.Controls.Add(textBox);
            return textBox;
        }

        #endregion

        #region IPlugInUserSettingsPage Members

        /// <summary>
        /// Adds and removes handlers on the base class's Dirty event.
        /// </summary>
        event DirtyEventHandler IPlugInUserSettingsPage.Dirty
        {
            add { base.Dirty += value; }
            remove { base.Dirty -= value; }
        }

        /// <summary>
        /// Returns the base class's PlugInName.
        /// </summary>
        string IPlugInUserSettingsPage.PlugInName
        {
            get { return base.PlugInName; }
        }

        #endregion
    }
}
