using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.Properties;
using Dravonor.Synapse.Helper;
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;

namespace Dravonor.Synapse.Agent
{
    /// <summary>
    /// SignOn Panel hosting form.
    /// </summary>
    public partial class SignOnForm : Form
    {
        private IAgentInternalEx agent;
        private SignOnElement signOn;
        private byte[] enthropy;
        private string defaultUserName;

        private bool showInvalidCredentials;
        private bool showInvalidWinCredentials; 

        /// <summary>
        /// Gets the user name.
        /// </summary>
        /// <value>
        /// The user name.
        /// </value>
        public string UserName => signOn.UserName.Text;

        /// <summary>
        /// Gets the encoded password.
        /// </summary>
        /// <value>
        /// The encoded password.
        /// </value>
        public byte[] Password
        {
            // Reads the password box, so it is usable only after Load has created the sign-on
            // element.
            get
            {
                // An empty or whitespace-only password yields null rather than an encrypted blank,
                // so callers must handle null.
                if (string.IsNullOrWhiteSpace(signOn.Password.Password))
                {
                    return null;
                }
                // The password leaves the form only in encrypted form, protected for the current
                // Windows user together with the entropy passed to the constructor, so only that
                // user with the same entropy can decrypt it. A fresh encryption is made on every
                // read of this property.
                return DataProtection.Protect(signOn.Password.Password, enthropy, DataProtectionScope.CurrentUser);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [win authentication].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [win authentication]; otherwise, <c>false</c>.
        /// </value>
        public bool WinAuth { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SignOnForm"/> class.
        /// </summary>
        /// <param name="agent">The agent.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="enthropy">The enthropy.</param>
        /// <param name="showInvalidCredentials"><c>true</c> to show warning for invalid credentials otherwise, <c>false</c>.</param>
        /// <param name="showInvalidWinCredentials"><c>true</c> to show warning for invalid windows credentials, otherwise <c>false</c>.</param>
        public SignOnForm(IAgent agent, string userName, byte[] enthropy, bool showInvalidCredentials = false, bool showInvalidWinCredentials = false)
        {
            this.agent = agent as IAgentInternalEx;
            this.enthropy = enthropy;
            InitializeComponent();
            defaultUserName = userName;
            this.showInvalidCredentials = showInvalidCredentials;
            this.showInvalidWinCredentials = showInvalidWinCredentials;
        }

        /// <summary>
        /// Handles the Load event of the SignOnForm control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void SignOnForm_Load(object sender, EventArgs e)
        {
            // The element is built here rather than in the constructor, so UserName, Password and
            // OnActivated depend on Load having run.
            signOn = new SignOnElement(this, agent);
            signOn.InitializeComponent();
            elementHost.Child = signOn;
            // A missing user name shows as an empty box, and Activate then puts focus on the user
            // name instead of the password.
            signOn.UserName.Text = string.IsNullOrEmpty(defaultUserName) ? string.Empty : defaultUserName;
            signOn.KeyUp += SignOnForm_KeyUp;
            signOn.CancelBtn.Click += CancelBtn_Click;
            signOn.CancelBtn2.Click += CancelBtn_Click;
            signOn.LogInBtn.Click += LogInBtn_Click;
            signOn.WinAuth.Click += WinAuth_Click;
            if (showInvalidWinCredentials)
            {
                signOn.InvalidWinCredentials.Visibility = Visibility.Visible;
            }

            if (showInvalidCredentials)
            {
                signOn.InvalidCredentials.Visibility = Visibility.Visible;
            }

            // The title is translated.
            Text = agent.I18N.Translate("SignOnFormTitle", Resources.SignOnFormTitle);

            // The form is borderless and top-most, so it is activated explicitly to take keyboard
            // focus when shown.
            Activate();
        }

        /// <summary>
        /// 21572 Handles the click event of the 'Win Auth' button control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs" /> instance containing the event data.</param>
        private void WinAuth_Click(object sender, RoutedEventArgs e)
        {
            // Windows sign-on also closes with OK; callers tell the two sign-on paths apart only
            // through WinAuth.
            this.WinAuth = true;
            this.DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Handles the Click event of the LogInBtn control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void LogInBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Handles the Click event of the CancelBtn control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Handles the KeyUp event of the SignOnForm control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.KeyEventArgs"/> instance containing the event data.</param>
        private void SignOnForm_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape is caught on the hosted WPF element because keys pressed in the hosted
            // controls reach this handler and not the form.
            if (e.Key == Key.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
        }

        /// <summary>
        /// Raises the <see cref="E:System.Windows.Forms.Form.Activated" /> event.
        /// </summary>
        /// <param name="e">An <see cref="T:System.EventArgs" /> that contains the event data.</param>
        protected override void OnActivated(EventArgs e)
        {
            // Activated can be raised before Load has created the element, hence the null check.
            signOn?.Activate();
        }

        /// <summary>
        /// Releases the unmanaged resources used by the <see cref="T:System.ComponentModel.Component" /> and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Interaction logic for SignOnElement.xaml
    /// </summary>
    public partial class SignOnElement : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// The file version information
        /// </summary>
        private static Lazy<System.Diagnostics.FileVersionInfo> fileInfo = new Lazy<System.Diagnostics.FileVersionInfo>(() => System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location));

        /// <summary>
        /// The version  function
        /// </summary>
        private static Lazy<Version> assemblyInfo = new Lazy<Version>(() => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);

        /// <summary>
        /// The moving
        /// </summary>
        private bool moving;

        /// <summary>
        /// The original location
        /// </summary>
        private System.Drawing.Point originalLocation;
        /// <summary>
        /// The original cursor position
        /// </summary>
        private System.Drawing.Point originalCursorPosition;
        /// <summary>
        /// The previous cursor position
        /// </summary>
        private System.Drawing.Point previousCursorPosition;
        /// <summary>
        /// The new mouse movement
        /// </summary>
        private bool startMoving;
        /// <summary>
        /// The agent
        /// </summary>
        private IAgentInternalEx agent;

        /// <summary>
        /// Gets the form.
        /// </summary>
        /// <value>
        /// The form.
        /// </value>
        public Form Form { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SignOnElement"/> class.
        /// </summary>
        /// <param name="parentForm">The parent form.</param>
        /// <param name="agent">The agent.</param>
        public SignOnElement(Form parentForm, IAgent agent)
        {
            this.agent = agent as IAgentInternalEx;
            InitializeComponent();
            LogoImage.Source = Win32.BitmapExtensions.ToImageSource(Properties.Resources.Logo);
            InitializeLocal();
            // This controls the enabling / disabling of the sign on button
            UserName.TextChanged += new TextChangedEventHandler(OnTextChangedEventHandler);
            Password.PasswordChanged += new RoutedEventHandler(OnPasswordChangedEventHandler);

            // Version label
            // Remove the redundant 4th position
            VersionLabel.Content = String.Join(".", fileInfo.Value.FileVersion.Split('.'), 0, 3);
            DesktopAgentLabel.Content = agent.I18N.Translate("DesktopAgentLabel", Properties.Resources.DesktopAgentLabel);

            this.Loaded += OnLoaded;

            this.MouseMove += LogoMouseMove;
            this.MouseLeftButtonDown += LogoMouseButtonDown;
            this.MouseLeftButtonUp += LogoMouseButtonUp;
            this.Form = parentForm;

        }

        /// <summary>
        /// Initializes the local.
        /// </summary>
        private void InitializeLocal()
        {
            // Each text falls back to the built-in resource when the agent has no translation for
            // the key.
            UserNameLabel.Content = agent.I18N.Translate("UserNameLabel", Properties.Resources.UserNameLabel);
            PasswordLabel.Content = agent.I18N.Translate("PasswordLabel2", Properties.Resources.PasswordLabel2);
            InvalidCredentials.Text = agent.I18N.Translate("InvalidCredentials", Properties.Resources.InvalidCredentials);
            InvalidWinCredentials.Text= agent.I18N.Translate("InvalidWinCredentials", Properties.Resources.InvalidWinCredentials);
            LogInBtn.Content = agent.I18N.Translate("LogInBtn", Properties.Resources.LogInBtn);
            CancelBtn2.Content = agent.I18N.Translate("CancelBtn", Properties.Resources.CancelBtn);
            WinAuthText.Text = agent.I18N.Translate("WinAuth", Properties.Resources.WinAuth);
        }

        /// <summary>
        /// Activates the specified win authentication.
        /// </summary>
        public void Activate()
        {
            // Focus goes to the password when a user name is already filled in, otherwise to the
            // user name.
            if (UserName.Text.Length > 0)
            {
                Keyboard.Focus(Password);
            }
            else
            {
                Keyboard.Focus(UserName);
            }
        }

        /// <summary>
        /// Called when [loaded].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        public void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Focus ends on the password or user name box, using the same rule as Activate.
            Keyboard.Focus(CancelBtn2);
            if (UserName.Text.Length > 0)
            {
                Keyboard.Focus(Password);
            }
            else
            {
                Keyboard.Focus(UserName);
            }
        }

        /// <summary>
        /// Called when [text changed event handler].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="TextChangedEventArgs"/> instance containing the event data.</param>
        public void OnTextChangedEventHandler(object sender, TextChangedEventArgs e)
        {
            // The sign-on button is enabled only when both fields hold text. It is made focusable
            // only then as well, so a disabled button stays out of the tab order, matching its
            // initial state in the markup.
            LogInBtn.IsEnabled = LogInBtn.Focusable = !string.IsNullOrEmpty(UserName.Text) && !string.IsNullOrEmpty(Password.Password);
        }

        /// <summary>
        /// Called when [password changed event handler].
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        public void OnPasswordChangedEventHandler(object sender, RoutedEventArgs e)
        {
            // Same rule as for user name changes. Both handlers must keep the same condition.
            LogInBtn.IsEnabled = LogInBtn.Focusable = !string.IsNullOrEmpty(UserName.Text) && !string.IsNullOrEmpty(Password.Password);
        }

        /// <summary>
        /// Logoes the mouse button down.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs"/> instance containing the event data.</param>
        private void LogoMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The drag start is recorded on the first move rather than here, because the cursor is
            // read from the screen in the move handler.
            moving = true;
            startMoving = true;
        }

        /// <summary>
        /// Logoes the  mouse button up.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs"/> instance containing the event data.</param>
        private void LogoMouseButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (moving)
            {
                moving = false;
                startMoving = false;
            }
        }

        /// <summary>
        /// Logoes the mouse move.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseEventArgs"/> instance containing the event data.</param>
        private void LogoMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The button state is checked as well as the flag, so a release that happens outside
            // the element, and is never seen by the button-up handler, stops the drag.
            if (moving && e.LeftButton == MouseButtonState.Pressed)
            {
                Win32.POINT point = new Win32.POINT();
                // Screen coordinates are used because positions relative to the element shift as
                // the form moves with it.
                Win32.Cursor.GetCursorPos(ref point);
                System.Drawing.Point mouseForm = new System.Drawing.Point(point.x, point.y);
                // When we first start moving record the original
                // location and the cursor position
                if (startMoving)
                {
                    originalLocation = Form.Location;
                    originalCursorPosition = new System.Drawing.Point(point.x, point.y);
                    previousCursorPosition = originalCursorPosition;
                }
                // Update the location only if the cursor has moved
                if (!startMoving)
                {
                    // Nothing is done when the cursor has not moved, which stops repeated mouse
                    // events from resetting the form location.
                    if (previousCursorPosition.X != mouseForm.X || previousCursorPosition.Y != mouseForm.Y)
                    {
                        // Delta from original cursor position
                        System.Drawing.Point delta =
                            new System.Drawing.Point(mouseForm.X - originalCursorPosition.X, mouseForm.Y - originalCursorPosition.Y);
                        // Remove our undesired mouse events
                        this.MouseMove -= LogoMouseMove;
                        // Calculate our new location
                        Form.Location =
                            new System.Drawing.Point(originalLocation.X + delta.X, originalLocation.Y + delta.Y);
                        // Save the cursor location
                        previousCursorPosition = mouseForm;
                        // Restore our undesired mouse events
                        this.MouseMove += LogoMouseMove;
                    }
                }
                // Cleared after every pressed move, so the start point is recorded once per drag.
                startMoving = false;
            }
        }
    }
}
