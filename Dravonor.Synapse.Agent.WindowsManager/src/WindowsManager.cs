/*
 * Agent plug-in that answers message requests about three browser windows and the monitors they
 * sit on. ActivatePlugIn subscribes five handlers to the agent's message handler and StopPlugIn
 * removes them, so MsgMgr has to be set by activation before any handler can reply. Each request
 * arrives as a JSON string. Move, position and focus requests find the Worklist, PowerJacket and
 * Viewer windows among the Chrome and IE window classes by the titles held in windowTitles, and
 * WINDOW_TITLE messages can change those titles at run time. Query handlers reply asynchronously
 * with JSON that carries the caller's RequestId.
 */
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Helper;
using Dravonor.Synapse.Helper.Model;
using Dravonor.Synapse.MultiMonitor;
using Dravonor.Synapse.Win32;
using Dravonor.Synapse.Win32.Extension;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Agent.WindowsManager.Model;
using WindowPosition = Dravonor.Synapse.Agent.WindowsManager.Model.WindowPosition;
using WindowTitle = Dravonor.Synapse.Agent.PlugIn.Models.WindowTitle;

namespace Dravonor.Synapse.Agent.WindowsManager
{
	[PlugInContract("WindowsManager")]
	internal class WindowsManager : PlugInBase, IPlugIn
	{
		/// <summary>
		/// Maps each window id to the title text used to find that window. Each id starts as its
		/// own title, and SetWindowTitle replaces titles per id. The concurrent dictionary allows
		/// updates and lookups without an explicit lock.
		/// </summary>
		private ConcurrentDictionary<string, string> windowTitles = new ConcurrentDictionary<string, string>()
        {
			[SynapseWindowId.PowerJacket] = SynapseWindowId.PowerJacket,
            [SynapseWindowId.Viewer] = SynapseWindowId.Viewer,
            [SynapseWindowId.Worklist] = SynapseWindowId.Worklist,
            [SynapseWindowId.WorklistOrchestrator] = SynapseWindowId.WorklistOrchestrator
        };

		/// <summary>
		/// The display name comes from the agent's I18N translator, keyed by the plug-in contract
		/// name.
		/// </summary>
		public WindowsManager(IAgent agent, string instanceName) : base(agent, instanceName)
		{
			DisplayName = agent.I18N.Translate(ContractName, ContractName, false);
		}

		protected override void ActivatePlugIn()
		{
			LastError = string.Empty;
			MsgMgr = Agent.MessageHandler;
			// Each message type is bound to one handler. StopPlugIn unsubscribes the same five
			// pairs, so a message added here needs a matching UnListen there.
			MsgMgr.Listen(MoveWindow, "MOVE_WINDOW");
			MsgMgr.Listen(GetWindowPosition, "GET_WINDOW_POSITION");
			MsgMgr.Listen(GetMonitorInfo, "GET_MONITOR_INFO");
			MsgMgr.Listen(SetWindowTitle, "WINDOW_TITLE");
			MsgMgr.Listen(SetForegroundWindow, "SET_FOREGROUND_WINDOW");
		}

		protected override void StopPlugIn()
		{
			MsgMgr.UnListen(MoveWindow, "MOVE_WINDOW");
			MsgMgr.UnListen(GetWindowPosition, "GET_WINDOW_POSITION");
			MsgMgr.UnListen(GetMonitorInfo, "GET_MONITOR_INFO");
			MsgMgr.UnListen(SetWindowTitle, "WINDOW_TITLE");
			MsgMgr.UnListen(SetForegroundWindow, "SET_FOREGROUND_WINDOW");
		}

		protected override void DisposePlugIn()
		{
			// Disposal releases the message handler, so activation must set it again before any
			// handler can send a reply.
			MsgMgr = null;
		}

		private void MoveWindow(object message)	
        {
			// The request holds the wanted placement per window id. Each lookup below keeps only
			// the first matching handle, and a window that is not open is skipped.
			WindowPosition requestWindow = new JavaScriptSerializer().Deserialize<WindowPosition>((string)message);
            List<IntPtr>
                        lookingForWindowsLIST1 = Windows.Find(new[] {BrowserWndClasses.Chrome.ToString(), BrowserWndClasses.IE.ToString()},
                                  windowTitles[SynapseWindowId.Worklist], 5u,
                                  ""),
                        lookingForWindowsLIST2 = Windows.Find(new[] {BrowserWndClasses.Chrome.ToString(), BrowserWndClasses.IE.ToString()},
                                  windowTitles[SynapseWindowId.PowerJacket], 5u,
                                  ""),
                        lookingForWindowsList3 = Windows.Find(new[] {BrowserWndClasses.Chrome.ToString(), BrowserWndClasses.IE.ToString()},
                                  windowTitles[SynapseWindowId.Viewer], 17u,
                                  "");
	        Desktop desktop = new Desktop();
			if (lookingForWindowsLIST1.Count > 0)
				MoveSingleWindow(desktop, lookingForWindowsLIST1[0], requestWindow.Windows, SynapseWindowId.Worklist);
			if (lookingForWindowsLIST2.Count > 0)
				MoveSingleWindow(desktop, lookingForWindowsLIST2[0], requestWindow.Windows, SynapseWindowId.PowerJacket);
			if (lookingForWindowsList3.Count > 0)
				MoveSingleWindow(desktop, lookingForWindowsList3[0], requestWindow.Windows, SynapseWindowId.Viewer);
		}

		/// <summary>
		/// Applies the entry in windows whose Id equals id to hWnd. The rectangle is turned into a
		/// top-left point and a size: for example, Left 100, Top 50, Right 900 and Bottom 650 give
		/// point (100, 50) and size 800 x 600, placed on the stored monitor with the stored show
		/// command.
		/// </summary>
		private void MoveSingleWindow(Desktop desktop, IntPtr hWnd, List<WindowInfo> windows, string id)
		{
			
			WindowInfo window = windows.Find(item => item.Id == id);
			// When the request has no placement for this id, the window is left where it is.
			if (window.Id == null)
				return;
			
			desktop.MoveWindow(hWnd, window.Position.Monitor, (uint)window.Position.ShowCmd, new Point(window.Position.Rect.Left, window.Position.Rect.Top),
				new Size(window.Position.Rect.Right - window.Position.Rect.Left, window.Position.Rect.Bottom - window.Position.Rect.Top));
			// Focus is given after the move, so the window comes forward at its new place.
			if (window.Position.ShowCmd != (long)ShowWindow.ShowMinimized)
				Windows.SetForegroundWindow(hWnd);
		}

		/// <summary>
		/// Reports the current placement of whichever of the three windows are open, in Worklist,
		/// PowerJacket, Viewer order. Windows that are not found are left out rather than sent
		/// empty, so the reply holds zero to three entries.
		/// </summary>
		private void GetWindowPosition(object message)
        {
			Request requestWindow = new JavaScriptSerializer().Deserialize<Request>((string)message);
			Desktop desktop = new Desktop();
			List<IntPtr>
				lookingForWindowsLIST1 = Windows.Find(new[] {BrowserWndClasses.Chrome.ToString(), BrowserWndClasses.IE.ToString()},
                    windowTitles[SynapseWindowId.Worklist], 5u,
                    ""),
			    lookingForWindowsLIST2 = Windows.Find(new[] { BrowserWndClasses.Chrome.ToString(), BrowserWndClasses.IE.ToString() },
                    windowTitles[SynapseWindowId.PowerJacket], 5u,
                    ""),
				lookingForWindowsList3 = Windows.Find(new[] { BrowserWndClasses.Chrome.ToString(), BrowserWndClasses.IE.ToString() },
                    windowTitles[SynapseWindowId.Viewer], 17u,
                    "");
			List<WindowInfo> windows = new List<WindowInfo>();
			if (lookingForWindowsLIST1.Any())
				windows.Add(new WindowInfo()
				{
                    Title = windowTitles[SynapseWindowId.Worklist],
					Id = SynapseWindowId.Worklist,
					Position = desktop.GetWindowPosition(lookingForWindowsLIST1[0])
				});
			if (lookingForWindowsLIST2.Any())
				windows.Add(new WindowInfo()
				{
                    Title = windowTitles[SynapseWindowId.PowerJacket],
					Id = SynapseWindowId.PowerJacket,
					Position = desktop.GetWindowPosition(lookingForWindowsLIST2[0])
				});
			if (lookingForWindowsList3.Any())
				windows.Add(new WindowInfo()
				{
                    Title = windowTitles[SynapseWindowId.Viewer],
					Id = SynapseWindowId.Viewer,
					Position = desktop.GetWindowPosition(lookingForWindowsList3[0])
				});
			// The reply echoes the request's RequestId, which lets the sender match it to its
			// GET_WINDOW_POSITION request.
			var data = new JavaScriptSerializer().Serialize(new WindowPosition()
			{
				RequestId = requestWindow.RequestId,
				Windows = windows
			});
			MsgMgr.SendMessageAsync(data, "WINDOW_POSITION");
		}

		/// <summary>
		/// Sends the monitor list from a fresh Desktop on MONITOR_INFO, tagged with the request's
		/// RequestId.
		/// </summary>
		private void GetMonitorInfo(object message)
		{
			Request requestWindow = new JavaScriptSerializer().Deserialize<Request>((string)message);
			var desktop = new Desktop();
			var data = new JavaScriptSerializer().Serialize(new MonitorInfoResponse()
			{
				RequestId = requestWindow.RequestId,
				Monitors = desktop.Monitors
			});
			MsgMgr.SendMessageAsync(data, "MONITOR_INFO");
		}

		public String LastError { get; private set; }
		/// <summary>
		/// Set on activation and cleared on disposal; every reply goes out through it.
		/// </summary>
		public IMessageHandler MsgMgr { get; private set; }
		
		/// <summary>
		/// Each explicit IPlugIn event forwards subscriptions to the matching event inherited from
		/// PlugInBase, so interface callers and base-class code share one handler list.
		/// </summary>
		event PlugInMessageEventHandler IPlugIn.Message
		{
			add { Message += value; }
			remove { Message -= value; }
		}

		event PlugInStatusChangedEventHandler IPlugIn.StatusChange
		{
			add { StatusChange += value; }
			remove { StatusChange -= value; }
		}

		event PlugInStatusDetailEventHandler IPlugIn.StatusDetail
		{
			add { StatusDetail += value; }
			remove { StatusDetail -= value; }
		}

		event PlugInMessageExEventHandler IPlugIn.MessageEx
		{
			add { MessageEx += value; }
			remove { MessageEx -= value; }
		}

		event PlugInMessageSeverityEventHandler IPlugIn.SeverityMessage
		{
			add { SeverityMessage += value; }
			remove { SeverityMessage -= value; }
		}

		/// <summary>
		/// The explicit IPlugIn members delegate straight to the PlugInBase implementations.
		/// </summary>
		Task<PlugInStatus> IPlugIn.GetStatus()
		{
			return base.GetStatus();
		}

		Task IPlugIn.Activate()
		{
			return base.Activate();
		}

		Task IPlugIn.Stop()
		{
			return base.Stop();
		}

		Task IPlugIn.TokenRefreshed()
		{
			return base.TokenRefreshed();
		}

		Task<object> IPlugIn.GetStatusInfo()
		{
			return base.GetStatusInfo();
		}

		void IDisposable.Dispose()
		{
			base.Dispose();
		}

		/// <summary>
		/// Stores new window titles by id. An entry with a null or empty title is skipped, so the
		/// existing title stays, and an unknown id is added as a new entry. Later lookups for the
		/// three known ids use the updated text.
		/// </summary>
		private void SetWindowTitle(object message)
		{
			WindowTitleMessage webTitle = new JavaScriptSerializer().Deserialize<WindowTitleMessage>((string)message);
            foreach (var window in webTitle.Windows)
            {
	            if (string.IsNullOrEmpty(window.Title))
		            continue;
                windowTitles.AddOrUpdate(window.Id, window.Title, (oldName, oldstatus) => window.Title);
            }
		}


        /// <summary>
        /// Brings a window to the front and then checks that it really ended up there. A Literal
        /// title is searched for directly; any other title type uses FindWindow, which picks the
        /// first open window among the three known ids.
        /// </summary>
        private void SetForegroundWindow(string message)
        {
			WindowTitle windowTitle = new JavaScriptSerializer().Deserialize<WindowTitle>(message);
			if (string.IsNullOrEmpty(windowTitle.Title))
				return;
			var handler = IntPtr.Zero;
			if (windowTitle.TitleType == WindowTitleType.Literal)

            {
	            List<IntPtr>
		            lookingForWindows = Windows.Find(new[] { BrowserWndClasses.Chrome.ToString(), BrowserWndClasses.IE.ToString() },
			            windowTitle.Title, 5u,
			            "");
	            if (lookingForWindows.Count > 0)
		            handler = lookingForWindows[0];
            }
			else

            {
	            handler = FindWindow(windowTitle.Title);

            }
			var desktop = new Desktop();
			// The position is read before focusing, so the same placement can be put back if the
			// focus attempt fails.
			var winPos = desktop.GetWindowPosition(handler);
			Windows.SetForegroundWindow(handler);
            Thread.Sleep(2000); //lets give it 2s
            // The window under the centre of the saved rectangle is treated as the one in front.
            // Halves use integer division: for example, Left 100, Right 900, Top 50 and Bottom 650
            // give monitor point (500, 350), which is then converted to desktop coordinates.
            var forgroundHandle = Windows.GetMainWindowFromPoint(desktop.TranslateMonitorPointToDesktop(
	            new Point((winPos.Rect.Left + winPos.Rect.Right) / 2, (winPos.Rect.Top + winPos.Rect.Bottom) / 2),
	            winPos.Monitor));
            if (handler != forgroundHandle)
            {
	            // If another window covers that point, the window is minimized and then restored
	            // to its saved monitor, show command and rectangle before it is focused again, as
	            // a second attempt to bring it forward.
	            desktop.MoveWindow(handler, winPos.Monitor, ShowWindow.ShowMinimized, new Point(0, 0),
		            new Size(0, 0));
	            desktop.MoveWindow(handler, winPos.Monitor, (uint)winPos.ShowCmd,
		            new Point(winPos.Rect.Left, winPos.Rect.Top),
		            new Size(winPos.Rect.Right - winPos.Rect.Left, winPos.Rect.Bottom - winPos.Rect.Top));

				Windows.SetForegroundWindow(handler);
			
            }
		}

        /// <summary>
        /// Returns the first open window, checked in Worklist, PowerJacket, Viewer order using the
        /// current titles, or IntPtr.Zero when none is found.
        /// </summary>
        private IntPtr FindWindow(string id)
        {
	        List<IntPtr>
		        lookingForWindowsLIST1 = Windows.Find(new[] { BrowserWndClasses.Chrome.ToString(), BrowserWndClasses.IE.ToString() },
			        windowTitles[SynapseWindowId.Worklist], 5u,
			        ""),
		        lookingForWindowsLIST2 = Windows.Find(new[] { BrowserWndClasses.Chrome.ToString(), BrowserWndClasses.IE.ToString() },
			        windowTitles[SynapseWindowId.PowerJacket], 5u,
			        ""),
		        lookingForWindowsList3 = Windows.Find(new[] { BrowserWndClasses.Chrome.ToString(), BrowserWndClasses.IE.ToString() },
			        windowTitles[SynapseWindowId.Viewer], 17u,
			        "");
	        if (lookingForWindowsLIST1.Any())
		        return lookingForWindowsLIST1[0];
            if (lookingForWindowsLIST2.Any())
               return lookingForWindowsLIST2[0];
            if (lookingForWindowsList3.Any())
               return lookingForWindowsList3[0];
            return IntPtr.Zero;
        }
	}
}
