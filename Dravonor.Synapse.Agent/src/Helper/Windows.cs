/*
 * Locates Synapse browser windows in Chrome or IE window classes by title and brings them to the
 * front. Titles come from a static dictionary shared by all instances, which SetWindowTitle
 * updates. Each search returns the first match or IntPtr.Zero. FindAndMove methods restore a
 * minimized window or set a visible one to the foreground. FindAndMoveAllWindow also minimizes
 * each visible window and puts it back at its saved position on the same monitor.
 */
using Dravonor.Synapse.MultiMonitor;
using Dravonor.Synapse.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using static Dravonor.Synapse.Agent.Helper.Windows;

namespace Dravonor.Synapse.Agent.Helper
{
    class Windows: Interfaces.IWindows
    {
        /// <summary>
        /// Shared by all instances; maps a window id to the title text used when searching for that
        /// window. Each id starts as its own title until a WINDOW_TITLE message replaces it.
        /// </summary>
        private static ConcurrentDictionary<string, string> windowTitles = new ConcurrentDictionary<string, string>()
        {
            [Synapse.Helper.SynapseWindowId.PowerJacket] = Synapse.Helper.SynapseWindowId.PowerJacket,
            [Synapse.Helper.SynapseWindowId.Viewer] = Synapse.Helper.SynapseWindowId.Viewer,
            [Synapse.Helper.SynapseWindowId.Worklist] = Synapse.Helper.SynapseWindowId.Worklist,
            [Synapse.Helper.SynapseWindowId.WorklistOrchestrator] = Synapse.Helper.SynapseWindowId.WorklistOrchestrator
        };

        /// <summary>
        /// Empty or null titles are ignored, so an id keeps its last title. An unknown id is added,
        /// and a known id's title is replaced.
        /// </summary>
        public static void SetWindowTitle(string id, string title)
        {
            if (!string.IsNullOrEmpty(title))
            {
                windowTitles.AddOrUpdate(id, title, (oldName, oldstatus) =>
                {
                    return title;
                });
            }
        }
        /// <summary>
        /// The search matches Chrome or IE window classes; when several windows match, the first is used.
        /// </summary>
        public IntPtr FindWorklistWindow()
        {

            var windows = Win32.Windows.Find
            (
                new[] { BrowserWndClasses.Chrome.ToString(), BrowserWndClasses.IE.ToString() },
                windowTitles[Synapse.Helper.SynapseWindowId.Worklist],
                5
            );

            // No match gives IntPtr.Zero rather than an exception.
            return !(windows.Any()) ? IntPtr.Zero : windows.First();
        }

        public IntPtr FindViewerWindow()
        {
            var wnds = Win32.Windows.Find
                (
                  new[] { BrowserWndClasses.Chrome.ToString(), BrowserWndClasses.IE.ToString() },
                  windowTitles[Synapse.Helper.SynapseWindowId.Viewer],
                  5
                );

            return !(wnds.Any()) ? IntPtr.Zero : wnds.First();
        }

        /// <summary>
        /// Indexing throws KeyNotFoundException for an id that was never registered or set.
        /// </summary>
        public IntPtr FindWindow(string windowId)
        {
            var wnds = Win32.Windows.Find
                (
                  new[] { BrowserWndClasses.Chrome.ToString(), BrowserWndClasses.IE.ToString() },
                  windowTitles[windowId],
                  5
                );

            return !(wnds.Any()) ? IntPtr.Zero : wnds.First();
        }

        /// <summary>
        /// The extra argument passed to Find is always the current WorklistOrchestrator title,
        /// whatever doesNotContain holds.
        /// </summary>
        public IntPtr FindWindowEx(string windowId, string doesNotContain)
        {
            var wnds = Win32.Windows.Find
                (
                  new[] { BrowserWndClasses.Chrome.ToString(), BrowserWndClasses.IE.ToString() },
                  windowTitles[windowId],
                  5, windowTitles[Synapse.Helper.SynapseWindowId.WorklistOrchestrator]
                );

            return !(wnds.Any()) ? IntPtr.Zero : wnds.First();
        }

        /// <summary>
        /// Runs four searches and adds at most one entry per id, in the order Worklist,
        /// WorklistOrchestrator, PowerJacket, Viewer; ids without a match are left out. The
        /// Worklist search also passes the orchestrator title, and the Viewer search passes 17
        /// where the others pass 5.
        /// </summary>
        public IEnumerable<SynapseWindow> FindAllWindows()
        {
            var windows = new List<SynapseWindow>();
            var worklistWindows = Win32.Windows.Find
                (
                    new[] { BrowserWndClasses.Chrome.ToString(), BrowserWndClasses.IE.ToString() },
                    windowTitles[Synapse.Helper.SynapseWindowId.Worklist],
                    5,
                    windowTitles[Synapse.Helper.SynapseWindowId.WorklistOrchestrator]
                );
            var worklistOrchestrationWindows = Win32.Windows.Find
                (
                    new[] { BrowserWndClasses.Chrome.ToString(), BrowserWndClasses.IE.ToString() },
                    windowTitles[Synapse.Helper.SynapseWindowId.WorklistOrchestrator],
                    5
                );
            var powerJacketWindows = Win32.Windows.Find
                (
                    new[] { BrowserWndClasses.Chrome.ToString(), BrowserWndClasses.IE.ToString() },
                    windowTitles[Synapse.Helper.SynapseWindowId.PowerJacket],
                    5
                );
            var viewerWindows = Win32.Windows.Find
                (
                    new[] { BrowserWndClasses.Chrome.ToString(), BrowserWndClasses.IE.ToString() },
                    windowTitles[Synapse.Helper.SynapseWindowId.Viewer],
                    17
                );

            if (worklistWindows.Any())
                windows.Add(new SynapseWindow {Id = Synapse.Helper.SynapseWindowId.Worklist, Handle = worklistWindows.First()});
            if (worklistOrchestrationWindows.Any())
                windows.Add(new SynapseWindow { Id = Synapse.Helper.SynapseWindowId.WorklistOrchestrator, Handle = worklistOrchestrationWindows.First() });
            if (powerJacketWindows.Any())
                windows.Add(new SynapseWindow {Id = Synapse.Helper.SynapseWindowId.PowerJacket, Handle = powerJacketWindows.First()});
            if (viewerWindows.Any())
                windows.Add(new SynapseWindow {Id = Synapse.Helper.SynapseWindowId.Viewer, Handle = viewerWindows.First()});
      
            return windows;
        }

        /// <summary>
        /// Returns true whenever a window was found, whatever the restore or foreground call does.
        /// </summary>
        public bool FindAndMoveWorklistWindow()
        {
            var handle = FindWorklistWindow();

            if (handle != IntPtr.Zero)
            {
                if (Win32.Windows.GetPlacement(handle).ShowCmd == (uint)ShowWindow.ShowMinimized)
                    Win32.Windows.ShowWindow(handle, ShowWindow.Restore);
                else
                    Win32.Windows.SetForegroundWindow(handle);

                return true;
            }

            return false;

        }

        public bool FindAndMoveWindow(string windowId)
        {
            //ignore "WorklistOrchestrator" when searching for these windows
            var handle = windowId == Synapse.Helper.SynapseWindowId.WorklistOrchestrator
                ? FindWindow(windowId)
                : FindWindowEx(windowId, Synapse.Helper.SynapseWindowId.WorklistOrchestrator);

            if (handle != IntPtr.Zero)
            {
                if (Win32.Windows.GetPlacement(handle).ShowCmd == (uint)ShowWindow.ShowMinimized)
                    Win32.Windows.ShowWindow(handle, ShowWindow.Restore);
                else
                    Win32.Windows.SetForegroundWindow(handle);

                return true;
            }

            return false;

        }

        public bool FindAndMoveAllWindow()
        {
            var handles = FindAllWindows();
            // FindAllWindows returns a list, so this makes one array copy that is then read
            // several times.
            var synapseWindows = handles as SynapseWindow[] ?? handles.ToArray();

            if (synapseWindows.Any())
            {
                // Lazy creates the Desktop only when a non-minimized window needs moving.
                var desktop = new Lazy<Desktop>(() => { return new Desktop(); });

                // If the window is not minimize move to active desktop, and prevent flashing by setting
                // Window to min then back to what it was.
                foreach (var handle in synapseWindows)
                {
                    if (Win32.Windows.GetPlacement(handle.Handle).ShowCmd == (uint)ShowWindow.ShowMinimized)
                        Win32.Windows.ShowWindow(handle.Handle, ShowWindow.Restore);
                    else
                    {

                        // Captures the monitor, show state and rectangle before the temporary
                        // minimize.
                        var windowPosition = desktop.Value.GetWindowPosition(handle.Handle);
                        desktop.Value.MoveWindow(handle.Handle, windowPosition.Monitor, ShowWindow.ShowMinimized, new Point(0, 0), new Size(0, 0));
                        // Restores the saved state and rectangle; size comes from the edges, for
                        // example Left 100 and Right 900 give width 800.
                        desktop.Value.MoveWindow(handle.Handle, windowPosition.Monitor, (uint)windowPosition.ShowCmd, new Point(windowPosition.Rect.Left, windowPosition.Rect.Top), new Size(windowPosition.Rect.Right - windowPosition.Rect.Left, windowPosition.Rect.Bottom - windowPosition.Rect.Top));

                        Win32.Windows.SetForegroundWindow(handle.Handle);
                    }
                }

                //return wether the Worklist is included.
                return synapseWindows.Any(window => window.Id == Synapse.Helper.SynapseWindowId.Worklist);
            }

            return false;
        }

        /// <summary>
        /// Pairs a window id from the title dictionary with the handle found for it.
        /// </summary>
        public struct SynapseWindow
        {
            public string Id;
            public IntPtr Handle;
        }
    }
}
