/*
 * Shows a borderless Windows Forms dialog that hosts a WPF message layout, one dialog at a time,
 * and returns the button that closed it. The static Show serializes callers on a lock and returns
 * the default result at once when display is blocked. Otherwise it runs the form modally on a new
 * STA thread and joins it, so the caller waits until the dialog closes. CloseAndBlock clears a
 * shared flag so later calls return defaults, then marshals CloseAndReturnDefault onto the open
 * dialog's thread. On Load the form wires the buttons named by the Buttons flags, switches to a
 * wrapping caption when the label is too narrow, and grows the window to fit the message.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using WF = System.Windows.Forms;
using Dravonor.Synapse.XAML.Interfaces;
using Dravonor.Synapse.Win32;
using System.Threading;
using System.Windows.Media;
using System.Globalization;
using IO = System.IO;
using System.Windows.Interop;
using System.Drawing.Imaging;

namespace Dravonor.Synapse.XAML.MessageBox
{
    /// <summary>
    /// The static members coordinate dialogs across threads; each instance is one dialog shown by
    /// Show.
    /// </summary>
    public class MessageBox : System.Windows.Forms.Form
    {
        /// <summary>
        /// WPF content built in MessageBox_Load and hosted in elementHost; it stays null until Load
        /// runs.
        /// </summary>
        MessageBoxDisplay display;

        #region Parameters
        private string text;
        private string caption;
        private Buttons buttons;
        private Icons icon;

        /// <summary>
        /// Result returned when the dialog closes without a click, as computed by GetDefaultResult
        /// from the Buttons flags. It is also the initial DialogResult.
        /// </summary>
        WF.DialogResult DefaultDialogResults { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Held for the whole of Show, so later callers wait until the current dialog is closed and
        /// cleaned up.
        /// </summary>
        private static object DlgLock = new object();
        /// <summary>
        /// True from the moment Show starts its dialog thread until cleanup finishes; read under
        /// visibleLock like every other access.
        /// </summary>
        public static bool IsVisible()
        {
            lock (visibleLock)
            {
                return visible;
            }
        }

        private static void SetVisible(bool visible)
        {
            lock (visibleLock)
            {
                MessageBox.visible = visible;
            }
        }

        private static object visibleLock = new object();
        private static object canDisplayLock = new object();
        private static bool visible = false;
        /// <summary>
        /// Cleared by CloseAndBlock and restored only by Reset. While it is false, Show returns the
        /// default without creating a form, and Load closes any form that gets that far.
        /// </summary>
        private static bool canDisplay = true;

        private static void BlockDisplay()
        {
            lock (canDisplayLock)
            {
                canDisplay = false;
            }
        }

        /// <summary>
        /// Re-enables display after CloseAndBlock; calls that were blocked in the meantime are not
        /// shown again.
        /// </summary>
        public static void Reset()
        {
            lock (canDisplayLock)
            {
                canDisplay = true;
            }
        }

        public static bool CanDisplay()
        {
            lock (canDisplayLock)
            {
                return canDisplay;
            }
        }

        /// <summary>
        /// May be null; Translate then falls back to the default text.
        /// </summary>
        private ITranslator translator;

        /// <summary>
        /// Example: with YesNo and DefButton2 while display is blocked, the call returns No without
        /// showing anything.
        /// </summary>
        public static WF.DialogResult Show(string text, string caption, ITranslator translator, Buttons buttons = Buttons.Ok, Icons icon = Icons.None, Styles styles = Styles.TopMost)
        {
            WF.DialogResult result;
            lock (DlgLock)
            {
                // Computed before the blocked check, so a blocked call returns the same value the
                // dialog would give if closed without a click.
                result = MessageBox.GetDefaultResult(buttons);
                if (!MessageBox.CanDisplay())
                {
                    return result;
                }

                MessageBox.SetVisible(true);

                // ShowDialog runs its own message loop on this thread, and the STA apartment lets
                // the hosted WPF content run there. The static messageBox is assigned here so
                // CloseAndBlock can reach the form from another thread.
                Thread StaThread = new Thread(() =>
                        {
                            using (MessageBox.messageBox = new MessageBox(text, caption, translator, buttons, icon, styles))
                            {
                                result = messageBox.ShowDialog();
                            }
                        });
                StaThread.SetApartmentState(ApartmentState.STA);
                StaThread.Start();
                // Join keeps DlgLock held until the dialog thread ends, and ensures the result
                // assigned inside the lambda is read only after that thread has finished.
                StaThread.Join();

                // Clearing the static reference leaves CloseAndBlock no form to close once this
                // dialog is done.
                messageBox?.Dispose();
                messageBox = null;
                MessageBox.SetVisible(false);
            }
            return result;

        }

        private static MessageBox messageBox;
        /// <summary>
        /// Only the first call after a Reset acts. It blocks display before it reads messageBox, so
        /// a Show that has not started its thread yet returns the default instead. Invoke runs
        /// CloseAndReturnDefault on the dialog's STA thread.
        /// </summary>
        public static void CloseAndBlock()
        {
            if (MessageBox.CanDisplay())
            {
                MessageBox.BlockDisplay();
                MessageBox box = messageBox;
                if (box != null)
                {
                    try
                    {
                        box.Invoke(new WF.MethodInvoker(() =>
                        {
                            box.CloseAndReturnDefault();
                        }));
                    }
                    catch (System.InvalidOperationException)
                    {
                        // No handle yet (Load then closes it) or already closed and disposed.
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Caller flags: TopMost is applied in the constructor, and SetForeground is checked at the
        /// end of Load.
        /// </summary>
        Styles styles = Styles.TopMost;
        /// <summary>
        /// An empty or whitespace caption is replaced by the translated "Error" key, which falls
        /// back to "Error". DialogResult is preset to the default so that a close without a click
        /// returns it.
        /// </summary>
        internal MessageBox(string text, string caption, ITranslator translator, Buttons buttons = Buttons.Ok, Icons icon = Icons.None, Styles styles = Styles.TopMost)
        {
            this.translator = translator;

            this.text = text;
            this.caption = string.IsNullOrWhiteSpace(caption) ? this.Translate("Error", "Error") : caption;
            this.buttons = buttons;
            this.icon = icon;
            this.styles = styles;

            this.TopMost = (styles & Styles.TopMost) == Styles.TopMost;

            this.InitializeComponent();
            this.DialogResult = this.DefaultDialogResults = GetDefaultResult(buttons);
        }

        /// <summary>
        /// Returns the base creation parameters unchanged.
        /// </summary>
        protected override WF.CreateParams CreateParams
        {
            get
            {
                return base.CreateParams;
            }
        }

        /// <summary>
        /// Runs on the dialog thread when ShowDialog first shows the form. It checks the flag again
        /// because CloseAndBlock may have run after Show checked it but before the form had a
        /// handle to Invoke on.
        /// </summary>
        private void MessageBox_Load(object sender, System.EventArgs e)
        {
            if (!MessageBox.CanDisplay())
            {
                this.CloseAndReturnDefault();
                return;
            }
            this.display = new MessageBoxDisplay(this, this.buttons, this.icon, this.translator);
            this.elementHost.Child = this.display;

            this.display.CaptionL.Content = this.caption;
            this.display.CaptionT.Text = this.caption;
            // CaptionL holds a single line. If the measured caption is wider than the label, the
            // TextBlock CaptionT is shown instead.
            if (this.RequiredStringWidth(display.CaptionL) > this.display.CaptionL.Width)
            {
                this.display.CaptionL.Visibility = Visibility.Hidden;
                this.display.CaptionT.Visibility = Visibility.Visible;
            }

            TextBlock textblock;
            // The icon and no-icon layouts each have their own message block, and the chosen block
            // is the one measured for height below.
            if (this.icon == Icons.None)
            {
                textblock = this.display.MessageNoIcon;
            }
            else
            {
                textblock = this.display.Message;
            }

            textblock.Text = this.text;

            // Ok is matched exactly. The other combinations are matched when all of their bits are
            // set, tested in the same order as in GetDefaultResult, so a value that contains
            // several combinations wires the first one listed.
            if (this.buttons == Buttons.Ok)
            {
                this.display.OkRightBtn.Click += this.OkBtn_Click;
            }
            else if ((this.buttons & Buttons.RetryCancel) == Buttons.RetryCancel)
            {
                this.display.RetryCenterBtn.Click += this.RetryBtn_Click;
                this.display.CancelRightBtn.Click += this.CancelBtn_Click;
            }
            else if ((this.buttons & Buttons.YesNo) == Buttons.YesNo)
            {
                this.display.YesCenterBtn.Click += this.YesBtn_Click;
                this.display.NoRightBtn.Click += this.NoBtn_Click;
            }
            else if ((this.buttons & Buttons.YesNoCancel) == Buttons.YesNoCancel)
            {
                this.display.YesLeftBtn.Click += this.YesBtn_Click;
                this.display.NoCenterBtn.Click += this.NoBtn_Click;
                this.display.CancelRightBtn.Click += this.CancelBtn_Click;
            }
            else if ((this.buttons & Buttons.AbortRetryIgnore) == Buttons.AbortRetryIgnore)
            {
                this.display.AbortLeftBtn.Click += this.AbortBtn_Click;
                this.display.RetryCenterBtn.Click += this.RetryBtn_Click;
                this.display.IgnoreRightBtn.Click += this.IgnoreBtn_Click;
            }
            else if ((this.buttons & Buttons.OkCancel) == Buttons.OkCancel)
            {
                this.display.OkCenterBtn.Click += this.OkBtn_Click;
                this.display.CancelRightBtn.Click += this.CancelBtn_Click;
            }

            // The corner button always reports Cancel, whatever set of buttons is shown.
            this.display.CancelBtnCorner.Click += this.CancelBtn_Click;

            this.display.KeyUp += this.SignOnForm_KeyUp;

            //Expand message box height to string size if necessary
            int minHeightText = this.RequiredStringHeight(textblock);
            // Example: a measured height of 95 against a block 60 high gives a margin of 45. The
            // window, border container, separator and every button border move down by 45, and the
            // block becomes 95 high.
            if (minHeightText > textblock.Height)
            {
                int margin = (int)(minHeightText - textblock.Height) + 10;
                this.Height += margin;
                this.display.BorderContainer.Height += margin;
                var top3 = Canvas.GetTop(this.display.Separator);
                Canvas.SetTop(this.display.Separator, top3 + margin);

                textblock.Height = minHeightText;

                // Every button border is moved, shown or not, so whichever set is visible ends up
                // below the enlarged text.
                var top2 = Canvas.GetTop(this.display.OkRightBtnBorder) + margin;
                Canvas.SetTop(this.display.OkRightBtnBorder, top2);
                Canvas.SetTop(this.display.OkCenterBtnBorder, top2);
                Canvas.SetTop(this.display.RetryCenterBtnBorder, top2);
                Canvas.SetTop(this.display.CancelRightBtnBorder, top2);
                Canvas.SetTop(this.display.YesCenterBtnBorder, top2);
                Canvas.SetTop(this.display.NoRightBtnBorder, top2);
                Canvas.SetTop(this.display.YesLeftBtnBorder, top2);
                Canvas.SetTop(this.display.NoCenterBtnBorder, top2);
                Canvas.SetTop(this.display.AbortLeftBtnBorder, top2);
                Canvas.SetTop(this.display.IgnoreRightBtnBorder, top2);
            }

            // The form handle goes to the Win32 SetForegroundWindow wrapper only when
            // Styles.SetForeground is set.
            this.Activate();
            if ((this.styles & Styles.SetForeground) == Styles.SetForeground)
            {
                Windows.SetForegroundWindow(this.Handle);
            }
        }

        /// <summary>
        /// Measures the label content as a single unwrapped line in the label's own font; the width
        /// is truncated to a whole number.
        /// </summary>
        private int RequiredStringWidth(Label label)
        {
            FormattedText ft = new FormattedText(
                    label.Content.ToString(),
                    CultureInfo.CurrentCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    new Typeface(
                        label.FontFamily,
                        label.FontStyle,
                        label.FontWeight,
                        label.FontStretch
                    ),
                    label.FontSize,
                    System.Windows.Media.Brushes.Black,
                    new NumberSubstitution(),
                    TextFormattingMode.Display
                );
            return (int)ft.Width;
        }
        /// <summary>
        /// Measures the text wrapped at the block's width and adds 15 units; Load compares the
        /// result with the block's current Height.
        /// </summary>
        private int RequiredStringHeight(TextBlock textBlock)
        {
            FormattedText ft = new FormattedText(
                    textBlock.Text.ToString(),
                    CultureInfo.CurrentCulture,
                    System.Windows.FlowDirection.LeftToRight,
                    new Typeface(
                        textBlock.FontFamily,
                        textBlock.FontStyle,
                        textBlock.FontWeight,
                        textBlock.FontStretch
                    ),
                    textBlock.FontSize,
                    System.Windows.Media.Brushes.Black,
                    new NumberSubstitution(),
                    TextFormattingMode.Ideal
                )
            { MaxTextWidth = textBlock.Width };

            return (int)(ft.Height + 15);
        }

        /// <summary>
        /// Attached to the hosted WPF content. Escape closes with Cancel only when
        /// display.CancelBtn is true; other keys are ignored.
        /// </summary>
        private void SignOnForm_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Is escape key pressed when a cancel button is present ?
            if (e.Key == Key.Escape && this.display.CancelBtn)
            {
                this.DialogResult = WF.DialogResult.Cancel;
                Close();
            }
        }

        /// <summary>
        /// Each click handler sets DialogResult before Close, so ShowDialog returns that value
        /// instead of the preset default.
        /// </summary>
        private void OkBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = WF.DialogResult.OK;
            Close();
        }

        private void YesBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = WF.DialogResult.Yes;
            Close();
        }

        private void NoBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = WF.DialogResult.No;
            Close();
        }

        private void AbortBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = WF.DialogResult.Abort;
            Close();
        }

        private void RetryBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = WF.DialogResult.Retry;
            Close();
        }
        private void IgnoreBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = WF.DialogResult.Ignore;
            Close();
        }

        private void CancelBtn_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = WF.DialogResult.Cancel;
            Close();
        }

        /// <summary>
        /// Called by Load when display is blocked and by CloseAndBlock through Invoke, so it runs
        /// on the form's own thread.
        /// </summary>
        public void CloseAndReturnDefault()
        {
            this.DialogResult = this.DefaultDialogResults;
            this.Close();
        }

        /// <summary>
        /// Maps the flags to the answer given without a click: the first button, unless DefButton2
        /// or DefButton3 picks another. DefButton3 is tested before DefButton2. Example:
        /// YesNoCancel with DefButton3 gives Cancel, and a value that matches no combination also
        /// gives Cancel.
        /// </summary>
        private static WF.DialogResult GetDefaultResult(Buttons buttons)
        {
            if (buttons == Buttons.Ok)
            {
                return WF.DialogResult.OK;
            }

            if ((buttons & Buttons.RetryCancel) == Buttons.RetryCancel)
            {
                if ((buttons & Buttons.DefButton2) == Buttons.DefButton2)
                {
                    return WF.DialogResult.Cancel;
                }
                return WF.DialogResult.Retry;
            }

            if ((buttons & Buttons.YesNo) == Buttons.YesNo)
            {
                if ((buttons & Buttons.DefButton2) == Buttons.DefButton2)
                {
                    return WF.DialogResult.No;
                }
                return WF.DialogResult.Yes;
            }

            if ((buttons & Buttons.YesNoCancel) == Buttons.YesNoCancel)
            {
                if ((buttons & Buttons.DefButton3) == Buttons.DefButton3)
                {
                    return WF.DialogResult.Cancel;
                }
                if ((buttons & Buttons.DefButton2) == Buttons.DefButton2)
                {
                    return WF.DialogResult.No;
                }
                return WF.DialogResult.Yes;
            }

            if ((buttons & Buttons.AbortRetryIgnore) == Buttons.AbortRetryIgnore)
            {
                if ((buttons & Buttons.DefButton3) == Buttons.DefButton3)
                {
                    return WF.DialogResult.Ignore;
                }

                if ((buttons & Buttons.DefButton2) == Buttons.DefButton2)
                {
                    return WF.DialogResult.Retry;
                }
                return WF.DialogResult.Abort;
            }

            if ((buttons & Buttons.OkCancel) == Buttons.OkCancel)
            {
                if ((buttons & Buttons.DefButton2) == Buttons.DefButton2)
                {
                    return WF.DialogResult.Cancel;
                }
                return WF.DialogResult.OK;
            }

            return WF.DialogResult.Cancel;
        }

        private string Translate(string key, string defMessage)
        {
            if (this.translator == null)
            {
                return defMessage;
            }
            return this.translator.Translate(key, defMessage);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.elementHost = new WF.Integration.ElementHost();
            this.SuspendLayout();
            // 
            // elementHost
            // 
            this.elementHost.BackColorTransparent = true;
            this.elementHost.Dock = System.Windows.Forms.DockStyle.Fill;
            this.elementHost.Location = new System.Drawing.Point(0, 0);
            this.elementHost.Name = "elementHost";
            this.elementHost.Size = new System.Drawing.Size(524, 238);
            this.elementHost.TabIndex = 0;
            this.elementHost.Text = "elementHost";
            this.elementHost.Child = null;
            // 
            // MessageBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(524, 238);
            this.Controls.Add(this.elementHost);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MessageBox";
            this.ShowIcon = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "MessageBox";
            this.Load += this.MessageBox_Load;
            this.ResumeLayout(false);

        }

        private System.ComponentModel.IContainer components;

        private WF.Integration.ElementHost elementHost;
    }
}
