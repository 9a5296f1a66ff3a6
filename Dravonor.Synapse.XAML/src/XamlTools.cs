/*
 * Holds shared tray state and helpers: the taskbar window handle, a lazily built monitor list,
 * factory methods for the tooltip and tray notification forms, and geometry that finds where the
 * tray rectangle lies on the monitors. TrayNotifyForm calls InitializeTray from its constructor,
 * and calls GetCollapsedTrayRect and GetMonitorRect each time it positions itself.
 */
using Dravonor.Synapse.Win32;
using Dravonor.Synapse.XAML.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravonor.Synapse.XAML
{
    public static class XamlTools
    {
        public static IntPtr TrayWindow { get; set; }

        /// <summary>
        /// The display list is fetched on first use and reused from then on.
        /// </summary>
        public static Lazy<List<DisplayInfo>> Monitors { get; private set; } = new Lazy<List<DisplayInfo>>(()=>
        {
            return Dravonor.Synapse.Win32.Monitors.GetDisplays(); 
        });

        public static IToolTip CreateToolTip()
        {
            var result = new Dravonor.Synapse.XAML.ToolTip.ToolTipForm();
            // Showing and then hiding makes WinForms create the window handle and raise Load, so
            // the form's Invoke calls and timers work before it is first displayed; the form is
            // returned hidden.
            result.Show();
            result.Hide();

            return result;
        }

        public static ITrayNotification CreateTrayNotify()
        {
            var result = new Dravonor.Synapse.XAML.TrayNotification.TrayNotifyForm();
            // Same show-then-hide step, so Form_Load has created the timers.
            result.Show();
            result.Hide();

            return result;
        }

        public static ITrayNotificationEx CreateTrayNotifyEx()
        {
            var result = new Dravonor.Synapse.XAML.TrayNotificationEx.TrayNotifyFormEx();
            // Same show-then-hide step for the extended form.
            result.Show();
            result.Hide();

            return result;
        }

        /// <summary>
        /// Loops until the taskbar window of class Shell_TrayWnd is found. After each failed
        /// attempt it waits 250 ms and clicks at point (1, 1) through Input.ClickOn. Any exception
        /// from the lookup counts as a failure, including indexing an empty result at [0].
        /// </summary>
        public static void InitializeTray()
        {
            int trayTry = 0;
            while (TrayWindow == IntPtr.Zero)
            {
                string trayClassName = "Shell_TrayWnd";
                try
                {
                    ++trayTry;
                    TrayWindow =  Dravonor.Synapse.Win32.Windows.Find(new string[] { trayClassName }, "", 2, "")[0];
                }
                catch (Exception)
                {
                    System.Threading.Thread.Yield();
                    System.Threading.Thread.Sleep(250);
                    Input.ClickOn(IntPtr.Zero, new System.Drawing.Point(1, 1));

                }
            }
        }


        /// <summary>
        /// Returns the full area of the first display whose area overlaps the tray rectangle, or a
        /// default Rect when none does.
        /// </summary>
        public static Dravonor.Synapse.Win32.Rect GetMonitorRect(Dravonor.Synapse.Win32.Rect trayRect)
        {
            Dravonor.Synapse.Win32.Rect result = new Win32.Rect();
            System.Drawing.Rectangle target = new System.Drawing.Rectangle(trayRect.Left, trayRect.Top, trayRect.Right - trayRect.Left, trayRect.Bottom - trayRect.Top);
            foreach(DisplayInfo display in Monitors.Value)
            {
                var displayRect = new System.Drawing.Rectangle(display.MonitorArea.Left, display.MonitorArea.Top, display.MonitorArea.Right - display.MonitorArea.Left, display.MonitorArea.Bottom - display.MonitorArea.Top);
                if (displayRect.IntersectsWith(target))
                {
                    result = display.MonitorArea;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Clips the tray rectangle to each monitor it overlaps. With two or more overlaps, it
        /// returns the smaller of the first two clipped parts, taking the second on a tie. With
        /// exactly one overlap, it returns the clipped part only when that part is smaller than the
        /// whole rectangle. Otherwise the rectangle comes back unchanged. For example, a 1920 x 40
        /// tray lying 1900 px on one monitor and 20 px on another yields the 20 x 40 piece.
        /// </summary>
        public static Dravonor.Synapse.Win32.Rect GetCollapsedTrayRect(Dravonor.Synapse.Win32.Rect trayRect, bool horizontal)
        {
            Dravonor.Synapse.Win32.Rect result = trayRect;
            List<RectCoverage> results = new List<RectCoverage>();
            var trayRectTools = new System.Drawing.Rectangle(trayRect.Left, trayRect.Top, trayRect.Right - trayRect.Left, trayRect.Bottom - trayRect.Top);
            // Area of the whole rectangle; a single overlap that covers all of it leaves the
            // rectangle as it is.
            int baseArea = trayRectTools.Width * trayRectTools.Height;
            for (int i = 0; i < Monitors.Value.Count; i++)
            {
                var display = Monitors.Value[i];
                var displayRect = new System.Drawing.Rectangle(display.MonitorArea.Left, display.MonitorArea.Top, display.MonitorArea.Right - display.MonitorArea.Left, display.MonitorArea.Bottom - display.MonitorArea.Top);
                displayRect.Intersect(trayRectTools);
                // An empty intersection has zero width or height, so monitors that do not touch
                // the tray are skipped.
                if (displayRect.Width * displayRect.Height > 0)
                {

                    results.Add(new RectCoverage()
                    {
                        index = i,
                        area = displayRect.Width * displayRect.Height,
                        length  = horizontal?displayRect.Width:displayRect.Height,
                        trayRect = new Win32.Rect()
                        {
                            Left = displayRect.Left,
                            Right = displayRect.Right,
                            Top = displayRect.Top,
                            Bottom = displayRect.Bottom
                        }
                    });
                }
            }

            if(results.Count > 1)
            {
                result = results[results[1].area <= results[0].area?1:0].trayRect;
            }
            else if(results.Count == 1 && results[0].area < baseArea)
            {
                result = results[0].trayRect;
            }
            

            return result;
        }

        /// <summary>
        /// One monitor's overlap with the tray; only area and trayRect are read when choosing.
        /// </summary>
        struct RectCoverage
        {
            public int index;
            public int area;
            public int length;
            public Dravonor.Synapse.Win32.Rect trayRect;
        }
    }
}
