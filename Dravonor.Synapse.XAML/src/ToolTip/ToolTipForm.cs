/*
 * Shows a borderless, topmost bubble next to the system tray that sizes itself to its text, stays
 * up for Timeout seconds and then fades out in steps. Most IToolTip members Invoke onto the form's
 * UI thread, so callers on other threads block until the work is done. Show sizes and places the
 * bubble, resets its opacity and restarts fadeTimer. When that timer fires, FadeWindow starts
 * fadingTimer, whose ticks lower Opacity until the window hides, notifies the registered
 * ITrayNotifyEvents and returns to full opacity. Close sets a flag and disposes both timers under
 * notificationsLock, which FadeWindow also takes, then closes the form.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Globalization;
using System.Threading;
using System.Windows.Interop;
using Dravonor.Synapse.Win32;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using Dravonor.Synapse.XAML.Interfaces;
using IO = System.IO;
using WF = System.Windows.Forms;

namespace Dravonor.Synapse.XAML.ToolTip
{
    /// <summary>
    /// Form used for toolTip with bubble method
    /// </summary>
    internal class ToolTipForm : Form, IToolTip
    {
        #region Timeout

        /// <summary>
        /// Time in seconds
        /// </summary>
        public UInt32 Timeout { get; set; } = 2;  //2 s

        /// <summary>
        /// Fading time in seconds
        /// </summary>
        public double FadingTime { get; set; } = 0.5;  //0.5 s

        /// <summary>
        /// Fading step
        /// </summary>
        public double FadingStep { get; set; } = 0.05;  // 5% of opacity

        #endregion

        #region Size

        /// <summary>
        /// Minimum width
        /// </summary>
        public int MinContentWidth { get; } = 150;

        /// <summary>
        /// Minimum height
        /// </summary>
        public int MinContentHeight { get; } = 40;

        #endregion

        #region Constructors

        /// <summary>
        /// WPF content hosted by elementHost. ContentTextBlock holds the text, and the Content
        /// control is resized in ShowWindow.
        /// </summary>
        private ToolTipElement toolTipElement;

        internal ToolTipForm()
        {
            XamlTools.InitializeTray();

            InitializeComponent();

            // notificationsLock guards both the close flag and the timers.
            this.notifications = new Dictionary<uint, ITrayNotifyEvents>();
            this.notificationsLock = new object();

            this.toolTipElement = new ToolTipElement();
            this.toolTipElement.InitializeComponent();
            this.elementHost.Child = this.toolTipElement;
        }

        #endregion

        #region Form implementation

        /// <summary>
        /// Listeners that HideWindow notifies through ToolTipHiden each time the bubble hides.
        /// </summary>
        Dictionary<uint, ITrayNotifyEvents> notifications;
        object notificationsLock;

        private System.Windows.Size minTitleSize;
        private System.Windows.Size minContentSize;

        /// <summary>
        /// fadeTimer waits Timeout seconds after a show, then fadingTimer drives the stepwise fade.
        /// Both are null until Form_Load runs and again after Close.
        /// </summary>
        private System.Windows.Forms.Timer fadeTimer;
        private System.Windows.Forms.Timer fadingTimer;

        /// <summary>
        /// Runs when the form first loads; it creates both timers and hooks their handlers.
        /// </summary>
        private void Form_Load(object sender, EventArgs e)
        {
            this.TopMost = true;
            this.minTitleSize = new System.Windows.Size(268, 27);
            this.minContentSize = new System.Windows.Size(this.MinContentWidth, this.MinContentHeight);

            this.fadeTimer = new System.Windows.Forms.Timer();
            this.fadeTimer.Tick += this.FadeWindow;

            this.fadingTimer = new System.Windows.Forms.Timer();
            this.fadingTimer.Tick += this.FadingWindow;
        }

        #endregion

        #region IToolTip implementation

        /// <summary>
        /// Both accessors use Invoke, which needs the form's handle and blocks the caller until the
        /// UI thread has finished.
        /// </summary>
        public string Content
        {
            get
            {
                string result = "";
                this.Invoke(new MethodInvoker(() =>
                {
                    result = this.toolTipElement.ContentTextBlock.Text;
                }));

                return result;
            }
            set
            {
                this.Invoke(new MethodInvoker(() =>
                {
                    this.toolTipElement.ContentTextBlock.Text = value;
                }));
            }
        }
        /// <summary>
        /// MaxContentWidth is divided by WindowMetrics.DpiScaleFactor to give the wrap width.
        /// MaxContentHeight caps the computed content height directly.
        /// </summary>
        public int MaxContentWidth { get; set; } = 800;

        public int MaxContentHeight { get; set; } = 800;

        private bool _allowDisplay = false;
        /// <summary>
        /// Setting it to false while the bubble is visible hides it at once on the UI thread.
        /// IToolTip.Show does nothing while it is false.
        /// </summary>
        public bool AllowDisplay
        {
            get { return _allowDisplay; }
            set
            {
                this._allowDisplay = value;
                if (!this._allowDisplay && this.Visible)
                {
                    this.Invoke(new MethodInvoker(() =>
                    {
                        this.HideWindow();
                    }));
                }
            }
        }

        bool IToolTip.Visible
        {
            get
            {
                bool result = false;
                this.Invoke(new MethodInvoker(() =>
                {
                    result = this.Visible;
                }));
                return result;
            }
            set
            {
                this.Invoke(new MethodInvoker(() =>
                {
                    this.Visible = value;
                }));
            }
        }

        /// <summary>
        /// Starts fading at once, without waiting for Timeout.
        /// </summary>
        void IToolTip.Fade()
        {
            this.Invoke(new MethodInvoker(() =>
            {
                this.InternalFade();
            }));
        }

        void IToolTip.Hide()
        {
            this.Invoke(new MethodInvoker(() =>
            {
                this.HideWindow();
            }));
        }

        void IToolTip.Show()
        {
            if (this.AllowDisplay)
            {
                this.ShowWindow();
            }
        }

        /// <summary>
        /// Sets close first, so a FadeWindow tick waiting on the lock then does nothing. The timers
        /// are stopped, unhooked and disposed under the same lock.
        /// </summary>
        void IToolTip.Close()
        {
            lock (this.notificationsLock)
            {
                this.close = true;
                this.fadeTimer?.Stop();
                if (this.fadeTimer != null)
                {
                    this.fadeTimer.Tick -= this.FadeWindow;
                }
                this.fadeTimer?.Dispose();
                this.fadeTimer = null;

                this.fadingTimer?.Stop();
                if (this.fadeTimer != null)
                {
                    this.fadingTimer.Tick -= this.FadingWindow;
                }
                this.fadingTimer?.Dispose();
                this.fadingTimer = null;
            }

            // Invoke blocks the caller until the UI thread has closed the form, and this
            // happens after the lock is released.
            this.Invoke(new MethodInvoker(() =>
            {
                this.Close();
            }));
        }
        #endregion

        #region Animation
        private bool close;
        /// <summary>
        /// fadeTimer tick: unless Close has run, it stops itself so the fade starts once, then
        /// begins fading.
        /// </summary>
        private void FadeWindow(object sender, EventArgs e)
        {
            lock (this.notificationsLock)
            {
                if (!this.close)
                {
                    this.fadeTimer?.Stop();
                    this.InternalFade();
                }
            }
        }

        /// <summary>
        /// Takes the first step and sets the tick interval so the whole fade lasts about
        /// FadingTime. Example: 0.5 s with a step of 0.05 gives 25 ms per tick over about 20 steps.
        /// </summary>
        private void InternalFade()
        {
            this.Opacity -= this.FadingStep;
            this.fadingTimer.Interval = (int)(this.FadingTime * 1000 * this.FadingStep);
            this.fadingTimer.Start();
        }

        /// <summary>
        /// Lowers opacity while it stays above one step. After that it stops the timer, hides the
        /// window and restores full opacity so the next show starts opaque.
        /// </summary>
        private void FadingWindow(object sender, EventArgs e)
        {
            if (Opacity > this.FadingStep)
            {
                this.Opacity -= this.FadingStep;
            }
            else
            {
                lock (this.notificationsLock)
                {
                    this.fadingTimer?.Stop();
                }
                this.HideWindow();
                this.Opacity = 1;
            }
        }

        /// <summary>
        /// Restarts the countdown from zero, so showing again while visible extends the display.
        /// Example: a Timeout of 2 gives an interval of 2000 ms.
        /// </summary>
        private void ResetTimer()
        {
            this.fadeTimer?.Stop();
            if (this.fadeTimer != null)
            {
                this.fadeTimer.Interval = (int)(this.Timeout) * 1000;
            }
            this.fadeTimer?.Start();
        }
        #endregion

        #region Misc
        /// <summary>
        /// Reached from FadingWindow, AllowDisplay and IToolTip.Hide; it notifies every listener
        /// after hiding.
        /// </summary>
        private void HideWindow()
        {
            this.Hide();
            foreach (var notif in this.notifications)
            {
                notif.Value.ToolTipHiden();
            }
        }

        /// <summary>
        /// All sizing runs on the UI thread. The content is at least MinContentWidth by
        /// minContentSize.Height and at most MaxContentHeight high, and the window size is that
        /// times DpiScaleFactor. Example: text of 120 by 30 at a scale of 1.5 gives content of 150
        /// by 40 and a window of 225 by 60.
        /// </summary>
        private void ShowWindow()
        {
            this.Invoke(new MethodInvoker(() =>
            {
                // Adjust actual width size to text
                System.Windows.Size size = this.RequiredStringSize(this.toolTipElement.Content, (TextBlock)this.toolTipElement.ContentTextBlock);

                System.Windows.Size contentRect = new System.Windows.Size(Math.Max(size.Width, this.MinContentWidth), Math.Max(size.Height, this.minContentSize.Height));
                if (contentRect.Height > this.MaxContentHeight)
                {
                    contentRect.Height = this.MaxContentHeight;
                }

                this.toolTipElement.Content.Width = contentRect.Width;
                this.toolTipElement.Content.Height = contentRect.Height;

                this.toolTipElement.Width = this.toolTipElement.Content.Width;
                this.toolTipElement.Height = this.toolTipElement.Content.Height;

                Width = (int)(this.toolTipElement.Width * WindowMetrics.DpiScaleFactor);
                Height = (int)(this.toolTipElement.Height * WindowMetrics.DpiScaleFactor);

                this.PositionWindow();
                if (!this.Visible)
                {
                    this.Show();
                }
                // Stopping a fade that is under way and restoring opacity means a new show cancels
                // the fade.
                this.fadingTimer?.Stop();
                this.Opacity = 1;
                this.ResetTimer();
            }));
        }

        /// <summary>
        /// Measures the text wrapped at the scaled maximum width, then adds the container's padding
        /// on each side.
        /// </summary>
        private System.Windows.Size RequiredStringSize(ContentControl container, TextBlock textBlock)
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
            { MaxTextWidth = this.MaxContentWidth / WindowMetrics.DpiScaleFactor };

            return new System.Windows.Size(ft.Width + container.Padding.Left + container.Padding.Right,
                                           ft.Height + container.Padding.Top + container.Padding.Bottom);
        }


        /// <summary>
        /// Reads the tray window's rectangle and the monitor that contains it; a tray wider than it
        /// is tall counts as horizontal.
        /// </summary>
        private void PositionWindow()
        {
            Dravonor.Synapse.Win32.Rect rect = new Dravonor.Synapse.Win32.Rect();
            Windows.GetWindowRect(XamlTools.TrayWindow, ref rect);

            Dravonor.Synapse.Win32.Rect monitor = XamlTools.GetMonitorRect(rect);
            bool horiz = rect.Right - rect.Left > rect.Bottom - rect.Top;
            // For a horizontal tray, atTopOrLeftEdge is true when it sits at the monitor's top
            // edge; for a vertical tray, when it sits at the left edge. The bubble is placed on
            // the side of the tray that faces the screen.
            bool atTopOrLeftEdge = horiz ? rect.Top == monitor.Top : rect.Left == monitor.Left;
            if (horiz)
            {
                // For a horizontal tray the bubble is right-aligned with the tray, placed below it
                // at the top edge and above it otherwise.
                if (atTopOrLeftEdge)
                {
                    this.Location = new System.Drawing.Point(rect.Right - this.Width, rect.Bottom);
                }
                else
                {
                    this.Location = new System.Drawing.Point(rect.Right - this.Width, rect.Top - this.Height);
                }
            }
            else
            {
                // For a vertical tray the bubble sits beside the tray on the screen side, with its
                // bottom 40 pixels above the tray's bottom.
                if (atTopOrLeftEdge)
                {
                    this.Location = new System.Drawing.Point(rect.Right, rect.Bottom - this.Height - 40);
                }
                else
                {
                    this.Location = new System.Drawing.Point(rect.Left - this.Width, rect.Bottom - this.Height - 40);
                }
            }
        }
        #endregion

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
            this.elementHost = new ElementHost();
            this.SuspendLayout();
            // 
            // elementHost
            // 
            this.elementHost.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right));
            this.elementHost.BackColorTransparent = true;
            this.elementHost.Location = new System.Drawing.Point(0, 0);
            this.elementHost.Margin = new Padding(0);
            this.elementHost.Name = "elementHost";
            this.elementHost.Size = new System.Drawing.Size(161, 28);
            this.elementHost.TabIndex = 0;
            this.elementHost.Text = "elementHost";
            this.elementHost.Child = null;
            // 
            // ToolTipForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(160, 27);
            this.ControlBox = false;
            this.Controls.Add(this.elementHost);
            this.DoubleBuffered = true;
            this.ForeColor = System.Drawing.SystemColors.Control;
            this.FormBorderStyle = FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ToolTipForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "ToolTipForm";
            this.TopMost = true;
            this.Load += this.Form_Load;
            this.ResumeLayout(false);

        }

        private System.ComponentModel.IContainer components;

        private WF.Integration.ElementHost elementHost;
    }
}
