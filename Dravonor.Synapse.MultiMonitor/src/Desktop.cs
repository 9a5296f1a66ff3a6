/*
 * Places windows on monitors whose work areas are treated as a single horizontal row. Each monitor
 * gets an X offset equal to the summed work-area widths of the monitors before it in the list. A
 * window belongs to the monitor whose work area overlaps its current rectangle the most.
 * GetWindowPosition records a window as a monitor index, a show state and a rectangle with X
 * relative to that offset, and MoveWindow turns such values back into desktop X by adding the
 * offset. Initialize, which the constructor runs, must fill Monitors and offsets first, because
 * every later call indexes offsets by monitor number.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using Dravonor.Synapse.Win32;

namespace Dravonor.Synapse.MultiMonitor {
    public class Desktop {
        /// <summary>
        /// Horizontal start of each monitor, parallel to Monitors by index: entry i is the sum of
        /// work-area widths of monitors 0 to i-1.
        /// </summary>
        private List<int> offsets = new List<int>();

        public Desktop() {
            Initialize();
        }
        public List<DisplayInfo> Monitors { get; private set; }

        /// <summary>
        /// Reloads the display list and appends one offset per monitor. Vertical position plays no
        /// part in these offsets.
        /// </summary>
        public void Initialize() {
            Monitors = Win32.Monitors.GetDisplays();

            foreach(DisplayInfo monitor in Monitors) {
                int monitorIndex = Monitors.IndexOf(monitor);
                if(monitorIndex == 0)
                    offsets.Add(0);
                else {
                    int prevMonitorIndex = monitorIndex - 1;
                    // Example: with work areas 1920 and 1280 wide, the offsets come out as 0, 1920
                    // and 3200.
                    offsets.Add(offsets[prevMonitorIndex] + Monitors[prevMonitorIndex].WorkArea.Right - Monitors[prevMonitorIndex].WorkArea.Left);
                }
            }
        }

        /// <summary>
        /// Uses the window's current on-screen rectangle in place of its stored normal position, so
        /// the result follows where the window is now.
        /// </summary>
        public int GetWindowDisplayIndex(IntPtr hWnd) {
            WindowPlacement wp = Windows.GetPlacement(hWnd);
            Rect rect = Windows.GetRect(hWnd);
            wp.NormalPosition = new Rectangle(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);

            return GetWindowDisplayIndex(ref wp);
        }
        /// <summary>
        /// Scores each monitor by how much of the given normal position falls inside its work area,
        /// then returns the index of the best-scoring monitor in Monitors.
        /// </summary>
        public int GetWindowDisplayIndex(ref WindowPlacement wp) {
            List<MonitorRectangle> overlappingMonitors = new List<MonitorRectangle>();

            foreach(DisplayInfo info in Monitors) {
                DisplayInfo monitor = info;
                Rectangle rect = new Rectangle(monitor.WorkArea.Left, monitor.WorkArea.Top, monitor.WorkArea.Right - monitor.WorkArea.Left, monitor.WorkArea.Bottom - monitor.WorkArea.Top);
                // Rectangle.Intersect leaves an empty rectangle when there is no overlap, so that
                // monitor scores an area of 0.
                rect.Intersect(wp.NormalPosition);
                MonitorRectangle area = new MonitorRectangle {
                    index = Monitors.IndexOf(monitor),
                    rect = rect,
                    area = rect.Height * rect.Width
                };
                overlappingMonitors.Add(area);
            }

            // All areas are zero or positive, so this sorts in ascending order, and the largest
            // overlap ends up last.
            overlappingMonitors.Sort(delegate (MonitorRectangle first, MonitorRectangle last) {
                if(first.area == last.area)
                    return 0;
                else if(first.area == 0)
                    return -1;
                else if(last.area == 0)
                    return 1;
                else
                    return first.area.CompareTo(last.area);
            });

            // The loop walks back from the end while each entry equals the one before it. Among
            // monitors tied for the largest area, the earliest in sorted order wins, but List.Sort
            // is unstable, so that order is not tied to monitor index. If no monitor overlaps, the
            // first sorted entry is returned. With an empty Monitors list the index is -1 and the
            // lookup throws.
            int deviceIndex = overlappingMonitors.Count - 1;
            for(int index = deviceIndex; index > 0; index--) {
                if(overlappingMonitors[index].area > overlappingMonitors[index - 1].area)
                    break;
                deviceIndex--;
            }

            return overlappingMonitors[deviceIndex].index;
        }
        /// <summary>
        /// Only X is shifted. For example, (100, 50) on monitor 1 with offset 1920 becomes (2020,
        /// 50).
        /// </summary>
        public Point TranslateMonitorPointToDesktop(Point monitorPoint, int deviceIndex) {
            monitorPoint.X += offsets[deviceIndex];
            return monitorPoint;
        }

        public WindowPosition GetWindowPosition(IntPtr hWnd) {
            WindowPlacement wp = Windows.GetPlacement(hWnd);
            WindowPlacement wpNormal = wp;

            WindowPosition windowPos = new WindowPosition();

            Rect rect = Windows.GetRect(hWnd);
            wpNormal.NormalPosition = new Rectangle(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
            int deviceIndex = GetWindowDisplayIndex(ref wpNormal);

            // Only Left and Right are made monitor-relative, matching the X-only offsets. Top and
            // Bottom stay in desktop coordinates.
            rect.Left -= offsets[deviceIndex];
            rect.Right -= offsets[deviceIndex];

            windowPos.Monitor = deviceIndex;
            windowPos.ShowCmd = wp.ShowCmd;
            windowPos.Rect = rect;

            return windowPos;
        }

        public void MoveWindow(IntPtr hWnd, int deviceIndex, uint showWindow, Rect rect) {
            MoveWindow(hWnd, deviceIndex, showWindow, new Point(rect.Left, rect.Top), new Size(rect.Right - rect.Left, rect.Bottom - rect.Top));
        }
        /// <summary>
        /// Hide is handled on its own and returns at once. Every other request compares the
        /// window's current monitor, position and size with the target, then applies show-state
        /// changes through placement and geometry through MoveWindow.
        /// </summary>
        public void MoveWindow(IntPtr hWnd, int deviceIndex, uint showWindow, Point? position, Size? size) {
            if(showWindow == ShowWindow.Hide) {
                Windows.ShowWindow(hWnd, ShowWindow.Hide);
                return;
            }

            WindowPlacement wp = Windows.GetPlacement(hWnd);
            // A minimized window is restored before it is measured, unless it is meant to stay
            // minimized. Placement is then read again so later steps use the restored state.
            if(wp.ShowCmd == (uint)ShowWindow.Minimize || wp.ShowCmd == (uint)ShowWindow.ShowMinimized) {
                if(showWindow != ShowWindow.ShowMinimized) {
                    wp.ShowCmd = (int)ShowWindow.Normal;
                    Windows.SetPlacement(hWnd, ref wp);
                    wp = Windows.GetPlacement(hWnd);
                }
            }
            WindowPlacement wpNormal = wp;
            Rect rect = Windows.GetRect(hWnd);
            wpNormal.NormalPosition = new Rectangle(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);

            // The current rectangle expressed relative to the target monitor, so it can be
            // compared with the requested monitor-relative position and size.
            Rectangle rect2 = new Rectangle(rect.Left - offsets[deviceIndex], rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
            int windowDeviceIndex = GetWindowDisplayIndex(ref wpNormal);

            bool resizeMax = showWindow == ShowWindow.Maximize || showWindow == ShowWindow.ShowMaximize;
            bool resizeMin = showWindow == ShowWindow.Minimize || showWindow == ShowWindow.ShowMinimized;
            bool resizeNormal = showWindow == ShowWindow.Normal;
            bool differentMonitor = windowDeviceIndex != deviceIndex;
            bool movePosition = position.HasValue && (position.Value.X != rect2.Left || position.Value.Y != rect2.Top);
            // A size request counts only when the target state is Normal, since a maximized or
            // minimized window's bounds are not set directly.
            bool resizeSize = size.HasValue && showWindow == ShowWindow.Normal && (size.Value.Width != rect2.Width || size.Value.Height != rect2.Height);

            // Moving between monitors first forces the Normal state, because a maximized window
            // cannot be repositioned this way.
            if(differentMonitor) {
                if(wp.ShowCmd != (uint)ShowWindow.Normal) {
                    wp.ShowCmd = (int)ShowWindow.Normal;
                    Windows.SetPlacement(hWnd, ref wp);
                }
                // Without a new position, rect2.X plus the offset equals rect.Left, so the window
                // keeps its current left edge and top.
                if(movePosition) {
                    if(resizeSize)
                        Windows.MoveWindow(hWnd, position.Value.X + offsets[deviceIndex], position.Value.Y, size.Value.Width, size.Value.Height, true);
                    else
                        Windows.MoveWindow(hWnd, position.Value.X + offsets[deviceIndex], position.Value.Y, rect.Right - rect.Left, rect.Bottom - rect.Top, true);
                }
                else if(resizeSize)
                    Windows.MoveWindow(hWnd, rect2.X + offsets[deviceIndex], rect.Top, size.Value.Width, size.Value.Height, true);
                else
                    Windows.MoveWindow(hWnd, rect2.X + offsets[deviceIndex], rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top, true);

                // Maximizing after the move makes the window fill the monitor it now sits on. This
                // step checks only for Maximize, not ShowMaximize.
                if(showWindow == ShowWindow.Maximize) {
                    WindowPlacement wpNew = Windows.GetPlacement(hWnd);
                    wpNew.ShowCmd = (int)ShowWindow.Maximize;
                    Windows.SetPlacement(hWnd, ref wpNew);
                }
            }
            else if(resizeMax) {
                // Restoring first takes the window out of the minimized state before the Maximize
                // placement is applied.
                if(wp.ShowCmd == (uint)ShowWindow.Minimize || wp.ShowCmd == (uint)ShowWindow.ShowMinimized) {
                    wp.ShowCmd = (int)ShowWindow.Normal;
                    Windows.SetPlacement(hWnd, ref wp);
                }
                wp.ShowCmd = (int)ShowWindow.Maximize;
                Windows.SetPlacement(hWnd, ref wp);
            }
            else if(resizeMin) {
                wp.ShowCmd = (int)ShowWindow.Minimize;
                Windows.SetPlacement(hWnd, ref wp);
            }
            else if(resizeNormal) {
                wp.ShowCmd = (int)ShowWindow.Normal;
                Windows.SetPlacement(hWnd, ref wp);
                // Restoring can change the window's bounds, so the rectangle is read again before
                // position and size are worked out.
                rect = Windows.GetRect(hWnd);
                if(movePosition) {
                    Size sizeNew = new Size(rect.Right - rect.Left, rect.Bottom - rect.Top);
                    rect.Left = position.Value.X + offsets[deviceIndex];
                    rect.Top = position.Value.Y;
                    if(resizeSize) {
                        rect.Right = rect.Left + size.Value.Width;
                        rect.Bottom = rect.Top + size.Value.Height;
                    }
                    else {
                        rect.Right = rect.Left + sizeNew.Width;
                        rect.Bottom = rect.Top + sizeNew.Height;
                    }
                    Windows.MoveWindow(hWnd, rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top, true);
                }
                else if(resizeSize) {
                    rect.Right = rect.Left + size.Value.Width;
                    rect.Bottom = rect.Top + size.Value.Height;
                    Windows.MoveWindow(hWnd, rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top, true);
                }
            }
            else if(movePosition) {
                // This branch runs when the show command matches none of the cases above. The
                // requested position is made absolute with the target monitor's offset.
                Size sizeNew = new Size(rect.Right - rect.Left, rect.Bottom - rect.Top);
                rect.Left = position.Value.X + offsets[deviceIndex];
                rect.Top = position.Value.Y;
                if(resizeSize) {
                    rect.Right = rect.Left + size.Value.Width;
                    rect.Bottom = rect.Top + size.Value.Height;
                }
                else {
                    rect.Right = rect.Left + sizeNew.Width;
                    rect.Bottom = rect.Top + sizeNew.Height;
                }
                Windows.MoveWindow(hWnd, rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top, true);
            }
            else if(resizeSize) {
                rect.Right = rect.Left + size.Value.Width;
                rect.Bottom = rect.Top + size.Value.Height;
                Windows.MoveWindow(hWnd, rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top, true);
            }

            // The window is brought to the front in every case except a minimize request. The Hide
            // path has already returned by this point.
            if(!resizeMin)
                Windows.SetForegroundWindow(hWnd);
        }
    }

    public struct WindowInfo {
        public string Title;
        public string Id;
        public WindowPosition Position;
    }
    /// <summary>
    /// As filled by GetWindowPosition, Rect has Left and Right relative to the offset of Monitor,
    /// while Top and Bottom are in desktop coordinates.
    /// </summary>
    public struct WindowPosition {
        public int ShowCmd;
        public int Monitor;
        public Rect Rect;
    }

    /// <summary>
    /// Holds one monitor's score in GetWindowDisplayIndex: its position in Monitors, the overlap
    /// rectangle and that rectangle's area.
    /// </summary>
    public struct MonitorRectangle {
        public int index;
        public Rectangle rect;
        public long area;
    }
}
