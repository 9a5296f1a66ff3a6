/*
 * Shows a message box as a WPF control hosted in a Windows Forms form. The constructor reads the
 * Buttons value to choose which buttons appear, their translated captions and the default one. It
 * reads Icons to choose an image or to switch to the layout without one. OnLoaded, run on the
 * Loaded event, walks the same branches to put keyboard focus on that default button, so both
 * methods must keep their branch order in step. Three mouse handlers share the moving flags and
 * saved points to drag the host form across the screen while the left button is held.
 */
using Dravonor.Synapse.Win32;
using Dravonor.Synapse.XAML.Interfaces;
using Dravonor.Synapse.XAML.Properties;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using Form = System.Windows.Forms.Form;
using Point = System.Drawing.Point;
using Cursor = Dravonor.Synapse.Win32.Cursor;

namespace Dravonor.Synapse.XAML.MessageBox
{
    public partial class MessageBoxDisplay : UserControl
    {
        /// <summary>
        /// Host form whose Location the drag handler changes; it is assigned last in the
        /// constructor, after the mouse handlers are attached.
        /// </summary>
        public Form Form { get; private set; }
        /// <summary>
        /// Raw Buttons value, kept so OnLoaded can pick the same layout the constructor built.
        /// </summary>
        private Buttons buttons;
        private Icons icon;
        /// <summary>
        /// Set on left button down and cleared on button up; a drag only runs while it is true.
        /// </summary>
        bool moving = false;
        private Bitmap bitmap = Properties.Resources.Info;
        /// <summary>
        /// These six flags report which answers the shown layout offers; YesNoBtn covers both Yes
        /// and No.
        /// </summary>
        public bool YesNoBtn { get; private set; }
        public bool CancelBtn { get; private set; }
        public bool OkBtn { get; private set; }
        public bool RetryBtn { get; private set; }
        public bool AbortBtn { get; private set; }
        public bool IgnoreBtn { get; private set; }
        public MessageBoxDisplay(Form parentForm,
                                 Buttons buttons,
                                 Icons icon,
                                 ITranslator translator)
        {
            this.buttons = buttons;
            this.icon = icon;
            InitializeComponent();

            VersionLabel.Content = Translate("BalloonTitle", "Synapse Desktop Agent", translator);
            // Only an exact match of one of the four icon values shows an image. Any other value,
            // such as None, ProductSynapse or a combination, hides the icon and the message beside
            // it and shows MessageNoIcon instead.
            if (icon == Icons.Information)
                Icon.Source = Properties.Resources.Info.ToImageSource();
            else if (icon == Icons.Question)
                Icon.Source = Properties.Resources.Question.ToImageSource();
            else if (icon == Icons.Warning)
                Icon.Source = Properties.Resources.Warning.ToImageSource();
            else if (icon == Icons.Error)
                Icon.Source = Properties.Resources.Error.ToImageSource();
            else
            {
                Icon.Visibility = System.Windows.Visibility.Hidden;
                Message.Visibility = System.Windows.Visibility.Hidden;
                MessageNoIcon.Visibility = System.Windows.Visibility.Visible;
            }

            // Ok is zero, so no mask can test for it and exact equality is used. Ok combined with
            // a default-button flag therefore matches none of the branches below.
            if (buttons == Buttons.Ok)
            {
                OkBtn = true;
                OkRightBtn.Content = new AccessText { Text = Translate("OkBtn", Properties.Resources.OkBtn, translator) };
                OkRightBtn.Visibility = System.Windows.Visibility.Visible;
                // The corner cancel button is hidden in layouts that have no Cancel answer;
                // layouts with Cancel leave it as the markup sets it.
                CancelBtnCorner.Visibility = System.Windows.Visibility.Hidden;
            }
            else if ((buttons & Buttons.RetryCancel) == Buttons.RetryCancel)
            {
                RetryBtn = true;
                CancelBtn = true;

                RetryCenterBtn.Content = new AccessText { Text = Translate("RetryBtn", Properties.Resources.RetryBtn, translator) };
                CancelRightBtn.Content = new AccessText { Text = Translate("CancelBtn2", Properties.Resources.CancelBtn, translator) };
                RetryCenterBtn.Visibility = System.Windows.Visibility.Visible;
                CancelRightBtn.Visibility = System.Windows.Visibility.Visible;

                // DefButton2 makes the second (right) button the default; otherwise the first one
                // is.
                if ((buttons & Buttons.DefButton2) == Buttons.DefButton2)
                {
                    RetryCenterBtn.IsDefault = false;
                    CancelRightBtn.IsDefault = true;
                }
                else
                {
                    CancelRightBtn.IsDefault = false;
                    RetryCenterBtn.IsDefault = true;
                }
            }
            else if ((buttons & Buttons.YesNo) == Buttons.YesNo)
            {
                YesNoBtn = true;

                YesCenterBtn.Content = new AccessText { Text = Translate("YesBtn", Properties.Resources.YesBtn, translator) };
                NoRightBtn.Content = new AccessText { Text = Translate("NoBtn", Properties.Resources.NoBtn, translator) };
                YesCenterBtn.Visibility = System.Windows.Visibility.Visible;
                NoRightBtn.Visibility = System.Windows.Visibility.Visible;
                CancelBtnCorner.Visibility = System.Windows.Visibility.Hidden;

                if ((buttons & Buttons.DefButton2) == Buttons.DefButton2)
                {
                    YesCenterBtn.IsDefault = false;
                    NoRightBtn.IsDefault = true;
                }
                else
                {
                    NoRightBtn.IsDefault = false;
                    YesCenterBtn.IsDefault = true;
                }
            }
            else if ((buttons & Buttons.YesNoCancel) == Buttons.YesNoCancel)
            {
                YesNoBtn = true;
                CancelBtn = true;
                YesLeftBtn.Content = new AccessText { Text = Translate("YesBtn", Properties.Resources.YesBtn, translator) };
                NoCenterBtn.Content = new AccessText { Text = Translate("NoBtn", Properties.Resources.NoBtn, translator) };
                CancelRightBtn.Content = new AccessText { Text = Translate("CancelBtn2", Properties.Resources.CancelBtn, translator) };
                YesLeftBtn.Visibility = System.Windows.Visibility.Visible;
                NoCenterBtn.Visibility = System.Windows.Visibility.Visible;
                CancelRightBtn.Visibility = System.Windows.Visibility.Visible;

                // DefButton3 is tested before DefButton2, so if both bits are set the third button
                // wins.
                if ((buttons & Buttons.DefButton3) == Buttons.DefButton3)
                {
                    YesLeftBtn.IsDefault = false;
                    NoCenterBtn.IsDefault = false;
                    CancelRightBtn.IsDefault = true;
                }
                else if ((buttons & Buttons.DefButton2) == Buttons.DefButton2)
                {
                    YesLeftBtn.IsDefault = false;
                    CancelRightBtn.IsDefault = false;
                    NoCenterBtn.IsDefault = true;
                }
                else
                {
                    NoCenterBtn.IsDefault = false;
                    CancelRightBtn.IsDefault = false;
                    YesLeftBtn.IsDefault = true;
                }
            }
            else if ((buttons & Buttons.AbortRetryIgnore) == Buttons.AbortRetryIgnore)
            {
                AbortBtn = true;
                RetryBtn = true;
                IgnoreBtn = true;

                AbortLeftBtn.Content = new AccessText { Text = Translate("AbortBtn", Properties.Resources.AbortBtn, translator) };
                RetryCenterBtn.Content = new AccessText { Text = Translate("RetryBtn", Properties.Resources.RetryBtn, translator) };
                IgnoreRightBtn.Content = new AccessText { Text = Translate("IgnoreBtn", Properties.Resources.IgnoreBtn, translator) };
                AbortLeftBtn.Visibility = System.Windows.Visibility.Visible;
                RetryCenterBtn.Visibility = System.Windows.Visibility.Visible;
                IgnoreRightBtn.Visibility = System.Windows.Visibility.Visible;
                CancelBtnCorner.Visibility = System.Windows.Visibility.Hidden;

                if ((buttons & Buttons.DefButton3) == Buttons.DefButton3)
                {
                    AbortLeftBtn.IsDefault = false;
                    RetryCenterBtn.IsDefault = false;
                    IgnoreRightBtn.IsDefault = true;
                }
                else if ((buttons & Buttons.DefButton2) == Buttons.DefButton2)
                {
                    IgnoreRightBtn.IsDefault = false;
                    AbortLeftBtn.IsDefault = false;
                    RetryCenterBtn.IsDefault = true;
                }
                else
                {
                    RetryCenterBtn.IsDefault = false;
                    IgnoreRightBtn.IsDefault = false;
                    AbortLeftBtn.IsDefault = true;
                }
            }
            else if ((buttons & Buttons.OkCancel) == Buttons.OkCancel)
            {
                OkBtn = true;
                CancelBtn = true;
                OkCenterBtn.Content = new AccessText { Text = Translate("OkBtn", Properties.Resources.OkBtn, translator) };
                CancelRightBtn.Content = new AccessText { Text = Translate("CancelBtn2", Properties.Resources.CancelBtn, translator) };
                OkCenterBtn.Visibility = System.Windows.Visibility.Visible;
                CancelRightBtn.Visibility = System.Windows.Visibility.Visible;

                if ((buttons & Buttons.DefButton2) == Buttons.DefButton2)
                {
                    OkCenterBtn.IsDefault = false;
                    CancelRightBtn.IsDefault = true;
                }
                else
                {
                    CancelRightBtn.IsDefault = false;
                    OkCenterBtn.IsDefault = true;
                }
            }

            // Focus is deferred to the Loaded event, once the controls are part of the displayed
            // tree.
            Loaded += OnLoaded;

            // These handlers are attached to the whole control, so pressing the left button on any
            // part that leaves the event unhandled begins a drag of the host form.
            MouseMove += (LogoMouseMove);
            MouseLeftButtonDown += (LogoMouseButtonDown);
            MouseLeftButtonUp += (LogoMouseButtonUp);
            Form = parentForm;
        }
        public void Activate()
        {
        }
        /// <summary>
        /// Repeats the constructor's branch tests on the stored Buttons value. In each sequence
        /// only the last Keyboard.Focus call decides where focus ends, and that is always the
        /// button the constructor made default. If no branch matches, focus is left unchanged.
        /// </summary>
        public void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (buttons == Buttons.Ok)
                Keyboard.Focus(OkRightBtn);
            else if ((buttons & Buttons.RetryCancel) == Buttons.RetryCancel)
            {
                if ((buttons & Buttons.DefButton2) == Buttons.DefButton2)
                {
                    Keyboard.Focus(RetryCenterBtn);
                    Keyboard.Focus(CancelRightBtn);
                }
                else
                {
                    Keyboard.Focus(CancelRightBtn);
                    Keyboard.Focus(RetryCenterBtn);
                }
            }
            else if ((buttons & Buttons.YesNo) == Buttons.YesNo)
            {
                if ((buttons & Buttons.DefButton2) == Buttons.DefButton2)
                {
                    Keyboard.Focus(YesCenterBtn);
                    Keyboard.Focus(NoRightBtn);
                }
                else
                {
                    Keyboard.Focus(NoRightBtn);
                    Keyboard.Focus(YesCenterBtn);
                }
            }
            else if ((buttons & Buttons.YesNoCancel) == Buttons.YesNoCancel)
            {
                if ((buttons & Buttons.DefButton3) == Buttons.DefButton3)
                {
                    Keyboard.Focus(YesLeftBtn);
                    Keyboard.Focus(NoCenterBtn);
                    Keyboard.Focus(CancelRightBtn);
                }
                else if ((buttons & Buttons.DefButton2) == Buttons.DefButton2)
                {
                    Keyboard.Focus(CancelRightBtn);
                    Keyboard.Focus(YesLeftBtn);
                    Keyboard.Focus(NoCenterBtn);
                }
                else
                {
                    Keyboard.Focus(CancelRightBtn);
                    Keyboard.Focus(NoCenterBtn);
                    Keyboard.Focus(YesLeftBtn);
                }
            }
            else if ((buttons & Buttons.AbortRetryIgnore) == Buttons.AbortRetryIgnore)
            {
                if ((buttons & Buttons.DefButton3) == Buttons.DefButton3)
                {
                    Keyboard.Focus(AbortLeftBtn);
                    Keyboard.Focus(RetryCenterBtn);
                    Keyboard.Focus(IgnoreRightBtn);
                }
                else if ((buttons & Buttons.DefButton2) == Buttons.DefButton2)
                {
                    Keyboard.Focus(IgnoreRightBtn);
                    Keyboard.Focus(AbortLeftBtn);
                    Keyboard.Focus(RetryCenterBtn);
                }
                else
                {
                    Keyboard.Focus(RetryCenterBtn);
                    Keyboard.Focus(IgnoreRightBtn);
                    Keyboard.Focus(AbortLeftBtn);
                }
            }
            else if ((buttons & Buttons.OkCancel) == Buttons.OkCancel)
            {
                if ((buttons & Buttons.DefButton2) == Buttons.DefButton2)
                {
                    Keyboard.Focus(OkCenterBtn);
                    Keyboard.Focus(CancelRightBtn);
                }
                else
                {
                    Keyboard.Focus(CancelRightBtn);
                    Keyboard.Focus(OkCenterBtn);
                }
            }
        }
        /// <summary>
        /// Arms a drag; startMoving tells the next move event to record the starting points instead
        /// of moving the form.
        /// </summary>
        private void LogoMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            moving = true;
            startMoving = true;
        }
        /// <summary>
        /// Ends the drag; the form stays where the last move event put it.
        /// </summary>
        private void LogoMouseButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (moving)
            {
                moving = false;
                startMoving = false;
            }
        }
        /// <summary>
        /// Form location and screen cursor position captured on the first move event of a drag.
        /// Every later offset is measured from them, not from the previous event, so the form
        /// follows the total cursor travel.
        /// </summary>
        Point originalLocation;
        Point originalCursorPosition;
        /// <summary>
        /// Last cursor position acted on, used to skip events in which the cursor has not moved.
        /// </summary>
        Point previousCursorPosition;
        bool startMoving = false;
        private void LogoMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The LeftButton check keeps a drag from continuing once the button is released, even
            // if this control never saw the button-up event.
            if (moving && e.LeftButton == MouseButtonState.Pressed)
            {
                POINT newCursorPosition = new POINT();
                // Screen coordinates are read from the cursor because the control moves with the
                // form, so positions relative to the control would shift as the form moves.
                Win32.Cursor.GetCursorPos(ref newCursorPosition);

                Point cursorPosition = new Point(newCursorPosition.x, newCursorPosition.y);

                // The first event after button down only records the starting state; the form does
                // not move on it.
                if (startMoving)
                {
                    originalLocation = Form.Location;
                    originalCursorPosition = new Point(newCursorPosition.x, newCursorPosition.y);
                    previousCursorPosition = originalCursorPosition;
                }

                if (!startMoving)
                {
                    if (previousCursorPosition.X != cursorPosition.X || previousCursorPosition.Y != cursorPosition.Y)
                    {
                        // Example: the form is at (100, 200) and the cursor at (500, 300) at the
                        // start; the cursor at (520, 290) gives diff (20, -10) and moves the form
                        // to (120, 190).
                        Point diff = new Point(cursorPosition.X - originalCursorPosition.X, cursorPosition.Y - originalCursorPosition.Y);

                        // Detached while Location is set, so a MouseMove raised during the move
                        // does not run this handler again.
                        this.MouseMove -= LogoMouseMove;

                        Form.Location = new Point(originalLocation.X + diff.X, originalLocation.Y + diff.Y);

                        previousCursorPosition = cursorPosition;

                        this.MouseMove += LogoMouseMove;
                    }
                }

                // Cleared after the first pass so that later events take the moving branch.
                startMoving = false;
            }
        }
        /// <summary>
        /// Without a translator the built-in default text is used; otherwise the translator gets
        /// the key and the same default to return.
        /// </summary>
        private string Translate(string key, string defMessage, ITranslator translator)
        {
            if(translator == null)
            {
                return defMessage;
            }

            return translator.Translate(key, defMessage);
        }
        /// <summary>
        /// Version information of the file holding the executing assembly, read only on the first
        /// access to Value and then shared by every instance.
        /// </summary>
        static Lazy<FileVersionInfo> fileInfo = new Lazy<FileVersionInfo>(() =>
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
        });

    }
}
