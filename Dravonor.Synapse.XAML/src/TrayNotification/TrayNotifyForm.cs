/*
 * Shows a borderless, topmost WinForms window next to the taskbar tray, hosting a WPF
 * TrayNotifyElement with a title, text and hide button. Setting Content, or enabling AllowDisplay,
 * sizes the window to the measured text, places it beside the tray, shows it and restarts a fade
 * countdown. When fadeTimer fires, fadingTimer lowers Opacity step by step until the window hides.
 * The property accessors and IToolTip members reach the controls through Invoke, so the window
 * handle must already exist; the XamlTools Create methods arrange this by showing and then hiding
 * the form once. Subscribers registered through IConnectionPoint are told each time the window is
 * shown or hidden.
 */
using Dravonor.Synapse.XAML.Interfaces;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Dravonor.Synapse.XAML.TrayNotification
{
    partial class TrayNotifyForm : System.Windows.Forms.Form, ITrayNotification, IToolTip, IConnectionPoint
    {
        /// <summary>
        /// Seconds the window stays fully visible before fading starts; ResetTimer turns 3 into a
        /// 3000 ms fadeTimer interval.
        /// </summary>
        public uint Timeout { get; set; } = 3;
        /// <summary>
        /// Seconds a whole fade takes: with FadingStep 0.05, each fadingTimer tick is 0.5 * 1000 *
        /// 0.05 = 25 ms, and about 1 / 0.05 = 20 steps take Opacity from 1 to the point where the
        /// window hides.
        /// </summary>
        public double FadingTime { get; set; } = 0.5;

        /// <summary>
        /// Opacity removed per fade tick; it also sets the tick length, so a smaller step gives
        /// more, shorter ticks over the same FadingTime.
        /// </summary>
        public double FadingStep { get; set; } = 0.05;

        /// <summary>
        /// Lower bound, in WPF units, for the content area width in ShowWindow.
        /// </summary>
        public int MinContentWidth { get; } = 150;

        public int MinContentHeight { get; } = 40;

        /// <summary>
        /// Upper bounds in physical pixels; ShowWindow and the text measurement divide them by the
        /// DPI scale factor to get WPF units.
        /// </summary>
        public int MaxContentWidth { get; set; } = 800;

        public int MaxContentHeight { get; set; } = 800;

        object locker = new object();
        /// <summary>
        /// Serializes Content setters, so that one call's text change and the show or hide that
        /// follows it are not interleaved with another call's.
        /// </summary>
        object contentLocker = new object();


        /// <summary>
        /// When false, Content changes only set needsUpdate and never show or hide the window by
        /// themselves.
        /// </summary>
        public bool ShowWhenTextUpdated { get; set; } = true;

        internal TrayNotifyForm() : base()
        {
            // Resolves the tray window handle before anything else; PositionWindow reads that
            // handle every time the window is shown.
            XamlTools.InitializeTray();

            InitializeComponent();
            notifications = new Dictionary<uint, ITrayNotifyEvents>();
            notificationsLock = new object();
            trayNotifyElement = new TrayNotifyElement();
            trayNotifyElement.InitializeComponent();
            // Places the WPF element inside the WinForms ElementHost created by
            // InitializeComponent.
            this.elementHost.Child = trayNotifyElement;
        }


        /// <summary>
        /// Runs on the first Show, which the XamlTools Create methods trigger. Until it runs, both
        /// timers are null, so timer access elsewhere tolerates null.
        /// </summary>
        private void Form_Load(object sender, System.EventArgs e)
        {
            TopMost = true;
            
            minTitleSize = new System.Windows.Size(268, 27);
            minContentSize = new System.Windows.Size(MinContentWidth, MinContentHeight);
            fadeTimer = new System.Windows.Forms.Timer();
            fadeTimer.Tick += new System.EventHandler(this.FadeWindow);
            fadingTimer = new System.Windows.Forms.Timer();
            fadingTimer.Tick += new System.EventHandler(this.FadingWindow);
            // The hide button hides the window at once, without fading.
            trayNotifyElement.HideBtn.Click += new System.Windows.RoutedEventHandler(this.HideBtn_Click);
        }

        #region ITrayNotification
        string ITrayNotification.Title
        {
            get
            {
                // Read on the UI thread through Invoke; a null title reads back as an empty
                // string.
                string result = "";
                this.Invoke((System.Windows.Forms.MethodInvoker)delegate
                {
                    result = trayNotifyElement.ContentTitle.Content?.ToString() ?? "";
                });
                return result;
            }
            set
            {
                this.Invoke((System.Windows.Forms.MethodInvoker)delegate
                {
                    trayNotifyElement.ContentTitle.Content = value;
                });
            }
        }

        public string Content
        {
            get
            {
                string result = "";
                this.Invoke((System.Windows.Forms.MethodInvoker)delegate
                {
                    result = trayNotifyElement.ContentTextBlock.Text;
                });
                return result;
            }
            set
            {
                lock (contentLocker)
                {
                    // The text is applied even while nothing is displayed, so a later AllowDisplay
                    // change or Show picks it up.
                    this.Invoke((System.Windows.Forms.MethodInvoker)delegate
                    {
                        trayNotifyElement.ContentTextBlock.Text = value;
                    });


                    // With display enabled, non-blank text shows the window, or resizes and
                    // re-times it if it is already visible. Blank or whitespace text hides a
                    // visible window. Otherwise the change is recorded in needsUpdate for the
                    // AllowDisplay setter.
                    if (AllowDisplay && ShowWhenTextUpdated)
                    {
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            ShowWindow();
                        }
                        else if (this.Visible)
                        {
                            this.Invoke((System.Windows.Forms.MethodInvoker)delegate
                            {
                                HideWindow();
                            });
                        }
                    }
                    else
                    {
                        needsUpdate = true;
                    }
                }
            }
        }

        bool _allowDisplay = false;

        public bool AllowDisplay
        {
            get
            {
                return _allowDisplay;
            }
            set
            {
                _allowDisplay = value;
                // Turning display on shows the window only when a Content change arrived while
                // display was off and the text is not blank. Turning it off hides a visible
                // window. Setting it to true with no pending change does nothing.
                if (value && ShowWhenTextUpdated && needsUpdate)
                {
                    if (!string.IsNullOrWhiteSpace(Content))
                    {
                        ShowWindow();
                    }
                }
                else if (this.Visible && !value)
                {
                    this.Invoke((System.Windows.Forms.MethodInvoker)delegate
                    {
                        HideWindow();
                    });
                }
            }
        }

        #endregion

        #region IToolTip
        bool IToolTip.Visible
        {
            get
            {
                bool result = false;
                // Visible is read and written on the UI thread; setting it to true skips the
                // sizing and positioning that ShowWindow does.
                this.Invoke((System.Windows.Forms.MethodInvoker)delegate
                {
                    result = this.Visible;
                });
                return result;
            }
            set
            {
                this.Invoke((System.Windows.Forms.MethodInvoker)delegate
                {
                    this.Visible = value;
                });
            }
        }

        void IToolTip.Fade()
        {
            this.Invoke((System.Windows.Forms.MethodInvoker)delegate
            {
                InternalFade();
            });
        }

        /// <summary>
        /// fadeTimer tick: it fires once Timeout has passed since the last show, stops itself so it
        /// does not repeat, and starts the gradual fade. Holding notificationsLock and checking
        /// closed means a tick arriving after Close does nothing.
        /// </summary>
        private void FadeWindow(object sender, System.EventArgs e)
        {
            lock(notificationsLock)
            {
                if (!closed)
                {
                    fadeTimer?.Stop();
                    InternalFade();
                }
            }
        }

        /// <summary>
        /// Takes the first opacity step at once, then lets fadingTimer repeat it; FadingTime 0.5
        /// and FadingStep 0.05 give a 25 ms interval.
        /// </summary>
        private void InternalFade()
        {
            this.Opacity -= FadingStep;
            fadingTimer.Interval = (int)(FadingTime * 1000 * FadingStep);
            fadingTimer.Start();
        }

        /// <summary>
        /// Each tick lowers Opacity by one step while more than one step remains. Once Opacity is
        /// at or below one step, the tick stops the timer, hides the window and restores Opacity to
        /// 1 so the next show starts fully opaque.
        /// </summary>
        private void FadingWindow(object sender, System.EventArgs e)
        {
            if (this.Opacity > FadingStep)
            {
                this.Opacity -= FadingStep;
            }
            else
            {
               lock(notificationsLock)
                    fadingTimer?.Stop();
                HideWindow();
                this.Opacity = 1;
            }
        }

        /// <summary>
        /// Hides the window at once, without fading, and notifies subscribers.
        /// </summary>
        void IToolTip.Hide()
        {
            this.Invoke((System.Windows.Forms.MethodInvoker)delegate
            {
                HideWindow();
            });
        }

        /// <summary>
        /// Shows the window only when display is allowed and the text is not blank; Content is read
        /// through Invoke.
        /// </summary>
        void IToolTip.Show()
        {
            if (AllowDisplay && !string.IsNullOrWhiteSpace(Content))
            {
                ShowWindow();
            }
        }
        #endregion

        #region IHTToolTip

        /// <summary>
        /// Marks the form closed, then detaches, stops and disposes both timers while holding
        /// notificationsLock, the same lock the fadeTimer handler takes. After that it closes the
        /// form on the UI thread. Removing a handler with a new EventHandler works because
        /// delegates for the same method and instance compare equal.
        /// </summary>
        void IToolTip.Close()
        {
            lock(notificationsLock)
            {
                closed = true;
                fadeTimer?.Stop();
                if(fadeTimer != null)
                    fadeTimer.Tick -= new System.EventHandler(this.FadeWindow);
                fadeTimer?.Dispose();
                fadeTimer = null;
                fadingTimer?.Stop();
                if (fadingTimer != null)
                    fadingTimer.Tick -= new System.EventHandler(this.FadingWindow);
                fadingTimer?.Dispose();
                fadingTimer = null;
            }
            this.Invoke((System.Windows.Forms.MethodInvoker)delegate
            {
                Close();
            });
        }

        #endregion IHTToolTip


        private void HideBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            HideWindow();
        }

        /// <summary>
        /// Hides the window and calls ToolTipHiden on every subscriber; entries that Advise stored
        /// as null are skipped.
        /// </summary>
        private void HideWindow()
        {
            this.Hide();

            foreach (KeyValuePair<uint, ITrayNotifyEvents> entry in notifications)
            {
                entry.Value?.ToolTipHiden();
            }
        }

        /// <summary>
        /// Sizes and shows the window on the UI thread, then notifies subscribers with
        /// ToolTipShown. Sizes are worked out in WPF units: the pixel maximums are divided by the
        /// DPI factor, and the final WPF size is multiplied back into form pixels.
        /// </summary>
        private void ShowWindow()
        {
            this.Invoke((System.Windows.Forms.MethodInvoker)delegate
            {
                needsUpdate = false;
                // At 144 DPI the factor is 1.5, so 800 pixels become 533 units and the title may
                // be at most 483 units wide.
                int MaxWidth = (int)(MaxContentWidth / WindowMetrics.DpiScaleFactor);
                int MaxHeight = (int)(MaxContentHeight / WindowMetrics.DpiScaleFactor);
                int maxTittleWidth = MaxWidth - 50;
                System.Windows.Size titleSzie =
                        RequiredStringSize(trayNotifyElement.ContentTitle);
                if (titleSzie.Width > maxTittleWidth)
                {
                    titleSzie.Width = maxTittleWidth;
                }

                // The content text is measured with wrapping at the maximum width, so long text
                // grows taller; that height is then clamped to MaxHeight.
                System.Windows.Size contentSzie =
                        RequiredStringSize(trayNotifyElement.Content, trayNotifyElement.ContentTextBlock);
                System.Windows.Size buttonSzie =
                        RequiredStringSize(trayNotifyElement.HideBtn);

                System.Windows.Size titleNeeded = new System.Windows.Size(
                    Math.Max(titleSzie.Width, minTitleSize.Width),
                    Math.Max(titleSzie.Height, minTitleSize.Height));

                // The content area is at least MinContentWidth by MinContentHeight units.
                System.Windows.Size contentNeeded = new System.Windows.Size(
                    Math.Max(contentSzie.Width, MinContentWidth),
                    Math.Max(contentSzie.Height, minContentSize.Height));

                if (contentNeeded.Height > MaxHeight)
                {
                    contentNeeded.Height = MaxHeight;
                }

                trayNotifyElement.ContentTitle.Width = titleSzie.Width;
                trayNotifyElement.Content.Width = contentNeeded.Width;
                trayNotifyElement.Content.Height = contentNeeded.Height;

                // The content's Canvas.Left and the title's Canvas.Top from the XAML serve as
                // margins on both sides. For example, a title 200 wide, content 150 wide and a
                // left offset of 10 give max(250, 170) = 250 units of width.
                double offsetX = (double)trayNotifyElement.Content.GetValue(System.Windows.Controls.Canvas.LeftProperty);
                double offsetY = (double)trayNotifyElement.ContentTitle.GetValue(System.Windows.Controls.Canvas.TopProperty);

                trayNotifyElement.Width = Math.Max(titleSzie.Width + 50, trayNotifyElement.Content.Width + (offsetX * 2));
                trayNotifyElement.Height = trayNotifyElement.Content.Height
                                                + titleSzie.Height + (offsetY * 2);


                // Converts back to pixels; at factor 1.5, an element of 250 x 120 units gives a
                // 375 x 180 form.
                this.Width = (int)(trayNotifyElement.Width * WindowMetrics.DpiScaleFactor);
                this.Height = (int)(trayNotifyElement.Height * WindowMetrics.DpiScaleFactor);
                PositionWindow();

                // A window that is already visible is only resized and moved, and its fade
                // countdown restarts.
                if (!this.Visible)
                {
                    this.Show();
                }

                ResetTimer();
            });

            // Subscribers are notified after Invoke returns, each time the window is shown or
            // refreshed.
            foreach (KeyValuePair<uint, ITrayNotifyEvents> entry in notifications)
            {
                entry.Value?.ToolTipShown();
            }
        }
        #region IConnectionPoint
        /// <summary>
        /// Ids start at 1 and rise by one per call, so the first subscriber gets 1 and the next
        /// gets 2. An object that does not implement ITrayNotifyEvents is stored as null but still
        /// gets an id.
        /// </summary>
        uint IConnectionPoint.Advise(object connection)
        {
            lock (notificationsLock)
            {
                uint result = notificationsNumber;
                notifications.Add(notificationsNumber, connection as ITrayNotifyEvents);
                notificationsNumber++;
                return result;
            }
        }

        /// <summary>
        /// Returns false for an id that was never issued or was already removed.
        /// </summary>
        bool IConnectionPoint.Unadvise(uint id)
        {
            lock (notificationsLock)
            {
                if (notifications.ContainsKey(id))
                {
                    notifications.Remove(id);
                    return true;
                }
                return false;
            }
        }

        #endregion 

        /// <summary>
        /// Restarts the countdown from zero so each show gets the full Timeout; does nothing before
        /// Form_Load has created the timer.
        /// </summary>
        private void ResetTimer()
        {
            fadeTimer?.Stop();
            if (fadeTimer != null)
                fadeTimer.Interval = (int)Timeout * 1000;
            fadeTimer?.Start();
        }

        /// <summary>
        /// Measures Content.ToString() on a single line in the control's font and adds the
        /// control's padding; the result is in WPF units.
        /// </summary>
        private System.Windows.Size RequiredStringSize(System.Windows.Controls.ContentControl control)
        {
            System.Globalization.CultureInfo cultureInfo = System.Globalization.CultureInfo.CurrentCulture;
            FormattedText stringTextBlock = new FormattedText(
                control.Content.ToString(),
                cultureInfo,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(control.FontFamily, control.FontStyle, control.FontWeight, control.FontStretch),
                control.FontSize,
                Brushes.Black,
                new NumberSubstitution(),
                TextFormattingMode.Ideal);

            return new System.Windows.Size(stringTextBlock.Width + control.Padding.Left + control.Padding.Right,
                                           stringTextBlock.Height + control.Padding.Top + control.Padding.Bottom);
        }

        /// <summary>
        /// Measures the TextBlock's text in its own font, wrapped at MaxContentWidth converted to
        /// WPF units. It adds the padding of the surrounding container, not that of the TextBlock.
        /// </summary>
        private System.Windows.Size RequiredStringSize(System.Windows.Controls.ContentControl container, System.Windows.Controls.TextBlock textBlock)
        {
            System.Globalization.CultureInfo cultureInfo = System.Globalization.CultureInfo.CurrentCulture;
            FormattedText stringTextBlock = new FormattedText(
                textBlock.Text.ToString(),
                cultureInfo,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch),
                textBlock.FontSize,
                Brushes.Black,
                new NumberSubstitution(),
                TextFormattingMode.Ideal);
            stringTextBlock.MaxTextWidth = MaxContentWidth / WindowMetrics.DpiScaleFactor;

            return new System.Windows.Size(stringTextBlock.Width + container.Padding.Left + container.Padding.Right,
                                           stringTextBlock.Height + container.Padding.Top + container.Padding.Bottom);
        }

        /// <summary>
        /// Places the form beside the tray area on the monitor that holds it, using the form's
        /// current pixel Width and Height.
        /// </summary>
        private void PositionWindow()
        {
            Dravonor.Synapse.Win32.Windows.ShowWindow(XamlTools.TrayWindow, Dravonor.Synapse.Win32.ShowWindow.Show);
            Dravonor.Synapse.Win32.Rect workingArea = new Win32.Rect();
            Dravonor.Synapse.Win32.Windows.GetWindowRect(XamlTools.TrayWindow, ref workingArea);
            // A tray rectangle that is wider than it is tall is treated as a horizontal taskbar.
            bool horizontal = workingArea.Right - workingArea.Left > workingArea.Bottom - workingArea.Top;
            Dravonor.Synapse.Win32.Rect taskArea = XamlTools.GetCollapsedTrayRect(workingArea, horizontal);
            Dravonor.Synapse.Win32.Rect monitor = XamlTools.GetMonitorRect(taskArea);
            bool isOnBorder;
            // For a horizontal bar, a tray top equal to the monitor top means the bar sits at the
            // top edge. For a vertical bar, a tray left equal to the monitor left means the bar
            // sits at the left edge.
            if (horizontal)
            {
                isOnBorder = taskArea.Top == monitor.Top;
            }
            else
            {
                isOnBorder = taskArea.Left == monitor.Left;
            }
            // Horizontal bar: the form's right edge sits 50 pixels left of the tray's right edge,
            // below a top bar or above a bottom one. Vertical bar: the form's bottom sits 40
            // pixels above the tray's bottom, to the right of a left bar or to the left of a right
            // one.
            if (horizontal)
            {
                Location = isOnBorder ? new System.Drawing.Point(taskArea.Right - Width - 50, taskArea.Bottom) :
                                          new System.Drawing.Point(taskArea.Right - Width - 50, taskArea.Top - Height);
            }
            else
            {
                Location = isOnBorder ? new System.Drawing.Point(taskArea.Right, taskArea.Bottom - Height - 40) :
                                       new System.Drawing.Point(taskArea.Left - Width, taskArea.Bottom - Height - 40);
            }
        }
    }
}
