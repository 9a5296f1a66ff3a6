/*
 * Connects the Pie CAAS workstation as an analysis application. The constructor passes fixed
 * launch defaults to the base class, and SetDistinctInstanceConfig builds an upload URL from the
 * enterprise session. On activation the plug-in starts a watcher on the exchange folder, listens
 * for launch requests and registers with PieSettingsSynchronizer. Each launch request reaches
 * PieFileDownloader, which lets the base class prepare the images, builds a command line from
 * them, starts the watcher and the process, and then centers the window on the configured monitor.
 * The watcher keeps only files that pass IsPieCaasXMLFile, and StopPlugIn undoes the activation
 * steps.
 */
using Dravonor.Synapse.Agent.CV.Helpers;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using static Dravonor.Synapse.Agent.CV.Helpers.AnalysisIntegrationPlugin;

namespace Dravonor.Synapse.Agent.CV.Pie
{
    [PlugIn.PlugInContract("Pie")]
    class PiePlugIn : AnalysisIntegrationPlugin
    {
        #region "Members"
        /// <summary>
        /// Base URL handed to the file watcher. It stays null until SetDistinctInstanceConfig runs,
        /// so configuration has to happen before ActivatePlugIn builds the watcher, or the watcher
        /// receives null.
        /// </summary>
        string partialUrl;
        #endregion
        #region "Native Methods"
        /// <summary>
        /// Win32 SetWindowPos, called only to move the launched CAAS window onto the chosen
        /// monitor.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern IntPtr SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int Y, int cx, int cy, int wFlags);
        #endregion
        #region Constructors and Destructor
        public PiePlugIn(IAgent agent, String instanceName)
            : base(agent, instanceName, "PieCAAS", "PieTemp",
                   "C:\\Program Files\\Pie Medical Imaging\\CAAS Workstation 8.2\\Caas.exe", "1", "/FORCE_QUIT", CVConstants.Pie.AbortExcludeFileDeletes)
        {
            // The names combine the instance name with the title. For instance "Cath" the log name
            // is "Cath - Pie", and the display name uses the translated title in place of "Pie".
            TypeDisplayName = Agent.I18N.Translate("PieAppTitle", "Pie");
            DisplayNameLogging = InstanceName + " - Pie";
            DisplayName = InstanceName + " - " + TypeDisplayName;
            // The base class receives PieFileDownloader as the routine that handles a
            // download-and-launch request.
            ApplicationDownloaderMethod = PieFileDownloader;
            UpdateModality = true;
        }

        /// <summary>
        /// This class adds nothing of its own to dispose. The watcher and cache manager are
        /// released in StopPlugIn, or in the catch block when activation fails.
        /// </summary>
        protected override void DisposePlugIn()
        {
        }

        #endregion

        protected override void SetDistinctInstanceConfig(object settings)
        {
            partialUrl = Agent.EnterpriseSession.Scheme +"://"+ Agent.EnterpriseSession.ServerName +
                                              "/api/dcm/storage/GPI/Pie CAAS/Input/";
        }

        #region AnalysisIntegrationPlugin Overrinding Methods

        protected override void ActivatePlugIn()
        {
            //Call the base class activate.
            base.ActivatePlugIn();

            //Instanciate and start a specific file watcher.
            fileWatcher = new PlugInFileWatcher(AppName, Agent, messages, Agent.EnterpriseSession.ServerName, Agent.EnterpriseSession.Scheme,
                                                exchangeFolderPath, new System.IO.WatcherChangeTypes[] { System.IO.WatcherChangeTypes.Renamed, System.IO.WatcherChangeTypes.Changed },
                                                IsPieCaasXMLFile, false, partialUrl);

            //Register for the single file download.
            Agent.MessageHandler.Listen(OnLaunchApplicationWithDownloadMessageReceived,
                                        "Dcm.ExternalIntegration.LaunchPie");
            // These calls run after the watcher and listener exist. If either throws, the cache
            // manager and watcher are released and the exception is rethrown, so activation fails.
            try
            {
                PieSettingsSynchronizer.Register(this, ContractName, InstanceName);
                SendStatus(true);
            }
            catch (Exception ex)
            {
                Trace.TraceError("An error occured while activating Pie plugin. " + ex);
                SendMessageToViewer("An error occured while activating Pie plugin.");
                cacheMgr?.ReleaseManager();
                fileWatcher?.Dispose();
                throw;
            }
        }

        #endregion

        protected override void StopPlugIn()
        {
            // The stopped status is reported before any teardown starts.
            SendStatus(false);

            //Call base StopPlugIn.
            base.StopPlugIn();

            //Unlisten the message.
            Agent.MessageHandler.UnListen(OnLaunchApplicationWithDownloadMessageReceived, "Dcm.ExternalIntegration.LaunchPie");
            // A failure to unregister is only logged, so the cache manager and watcher below are
            // still released.
            try
            {
                PieSettingsSynchronizer.Unregister(ContractName, InstanceName);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error disposing Pie Plugin. " + ex);
            }
            cacheMgr.ReleaseManager();
            fileWatcher.Dispose();
        }

        /// <summary>
        /// Receives the JSON launch request. Every exception is caught at the end and shown to the
        /// viewer as one generic message; nothing is rethrown to the caller.
        /// </summary>
        public void PieFileDownloader(string jsonObj)
        {
            try
            {

                // Returns null for a malformed request. Item2 maps each image key to its launch
                // details, including the frame number.
                var analysisParam = ApplicationDownloaderInitialize(jsonObj, "Dcm.ExternalIntegration.PieIntegrationDownloadStatus");
                //if incorrect request data is sent, do nothing
                if (analysisParam == null || token.IsCancellationRequested)
                {
                    return;
                }

                Dictionary<string, LaunchIntegrationImage> integrationImages = analysisParam.Item2;
                // When the base class says no study can be started, the launch is refused and the
                // viewer is told why.
                if (canStartApplication)
                {
                    string argument = "";
                    // Each key is quoted and followed by a space, and a frame number is added only
                    // when it is above zero. Keys "a" (frame 3) and "b" (frame 0) give "a" 3 "b",
                    // followed by the two /SET options that point exports at the exchange folder.
                    foreach (var image in integrationImages)
                    {
                        argument += "\"" + image.Key + "\" ";
                        if (image.Value.FrameNumber > 0)
                        {
                            argument += image.Value.FrameNumber.ToString() + " ";
                        }
                    }
                    argument += " /SET:ExportDefaultPath=\"" + exchangeFolderPath + "\"";
                    argument += " /SET:NumericalResultsDefaultSavePath=\"" + exchangeFolderPath + "\"";
                    //Set the destroy the app flag to false and start the fileWatching.
                    fileWatcher.StartFileWatching(null, null);
                    // The watcher is already running when the process starts, so results written
                    // from this point on are picked up.
                    ProcessStartInfo processInfo = new ProcessStartInfo(appPath, argument);
                    ApplicationProcess = Process.Start(processInfo);
                    ApplicationProcess.EnableRaisingEvents = true;
                    // Lets the base handler react when the user closes CAAS.
                    ApplicationProcess.Exited += OnManuallyCloseApplication;
                    //wait a maximum of 5 seconds for PIE to launch
                    for (int i = 0; i < 10; i++)
                    {
                        // Polls up to 10 times at 500 ms, so about 5 seconds at most. If no window
                        // appears, the code goes on with a zero handle.
                        if (ApplicationProcess.MainWindowHandle != IntPtr.Zero)
                        {
                            break;
                        }
                        Thread.Sleep(500);
                    }
                    try
                    {
                        // A non-numeric monitor setting throws here, and the catch below only logs
                        // it.
                        int monitorId = int.Parse(monitor);
                        if (monitorId <= Screen.AllScreens.Length)
                        {
                            // The setting counts from 1, so monitor "2" on a two-screen system
                            // selects AllScreens[1].
                            Screen selectedScreen = Screen.AllScreens[monitorId - 1];

                            Rect appRect = new Rect();
                            Windows.GetWindowRect(ApplicationProcess.MainWindowHandle, ref appRect);

                            // Centers the current window size in the working area. With Left 1920,
                            // Width 1920 and a window 1000 wide, x = 1920 + 920/2 = 2380.
                            int x_char = selectedScreen.WorkingArea.Left + (selectedScreen.WorkingArea.Width - (appRect.Right - appRect.Left)) / 2;
                            int y_char = selectedScreen.WorkingArea.Top + (selectedScreen.WorkingArea.Height - (appRect.Bottom - appRect.Top)) / 2;
                            const int HWND_TOP = 0; const short SWP_NOSIZE = 0x0001; const short SWP_NOZORDER = 0x0004; const short SWP_NOREDRAW = 0x0008;
                            // SWP_NOSIZE makes the zero width and height be ignored, and
                            // SWP_NOZORDER makes HWND_TOP be ignored, so only the position
                            // changes.
                            SetWindowPos(ApplicationProcess.MainWindowHandle, HWND_TOP, x_char, y_char, 0, 0, SWP_NOSIZE | SWP_NOZORDER | SWP_NOREDRAW);
                        }
                    }
                    catch
                    {
                        // A failure while positioning is only logged; CAAS keeps running where it
                        // opened.
                        Trace.TraceError("Error moving PIE CAAS window.");
                    }
                }
                else
                {
                    string LongTxt = "Pie: Aborting launch. No study found.";
                    SendMessageToViewer(LongTxt);
                    Trace.TraceError(LongTxt);

                }

            }
            catch (Exception ex)
            {
                // Covers download, argument building and process start alike; the full exception
                // goes to the trace only.
                string errMsg = "An error occurred while attempting to launch Pie Caas application.";
                Trace.TraceError(errMsg + " " + ex);
                SendMessageToViewer(errMsg);
            }
        }

        /// <summary>
        /// A simple routine to confirm the file is a Pie Caas output XML
        /// </summary>
        /// <param name="inFile"></param>
        /// <returns></returns>
        static bool IsPieCaasXMLFile(string inFile)
        {
            bool returnVal = false;
            // A missing file, a wrong extension or a short file all give false. Exceptions from
            // opening or reading are not caught here.
            if (File.Exists(inFile))
            {
                // first check file extension
                if (System.IO.Path.GetExtension(inFile) != ".xml")
                {
                    return false;
                }
                // Opens the file read-only and reads only its first two lines.
                using (FileStream xmlFileStream = new FileStream(inFile, FileMode.Open, FileAccess.Read))
                {
                    using (StreamReader xmlReader = new StreamReader(xmlFileStream))
                    {
                        // The first line is read and discarded, so the marker must sit on the
                        // second line. The extension test above is case-sensitive, so ".XML" is
                        // rejected.
                        string firstLine = xmlReader.ReadLine();
                        // make sure second line is our tag
                        firstLine = xmlReader.ReadLine();
                        // ReadLine returns null for a file with a single line, and that case gives
                        // false.
                        if ((firstLine != null) && (firstLine.StartsWith("<PieMedicalImaging")))
                        {
                            returnVal = true;
                        }
                    }
                }
            }

            return returnVal;
        }


    }
}
