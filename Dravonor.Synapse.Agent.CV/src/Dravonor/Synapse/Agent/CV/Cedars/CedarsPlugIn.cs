/*
 * Launches an external cardiac analysis program for a downloaded study and watches an exchange
 * folder for the XML results it writes. SetDistinctInstanceConfig builds partialUrl, and
 * ActivatePlugIn hands that URL to the file watcher, so it must run first or the watcher gets
 * null. ActivatePlugIn also starts listening for the launch message. CedarsFileDownLoader, set as
 * ApplicationDownloaderMethod, prepares the study, builds the command line, starts the watcher and
 * then the process. StopPlugIn undoes activation in reverse: it sends status, stops listening,
 * stops the base, then releases the cache manager and disposes the watcher.
 */
using System;
using System.Diagnostics;
using System.IO;
using Dravonor.Synapse.Agent.CV.Helpers;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Extensions;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Helper.Model;
using Dravonor.Synapse.Win32;
using static Dravonor.Synapse.Agent.CV.Helpers.CVConstants;
using ProcedureCode = Dravonor.Synapse.Helper.Model.ProcedureCode;

namespace Dravonor.Synapse.Agent.CV.Cedars
{
    [PlugInContract("Cedars")]
    internal class CedarsPlugIn : AnalysisIntegrationPlugin
    {
        /// <summary>
        /// URL prefix built from the enterprise session; it is read only when the file watcher is
        /// created in ActivatePlugIn.
        /// </summary>
        private string partialUrl;

        public CedarsPlugIn(IAgent agent, string instanceName) : base(agent, instanceName, "Cedars", "CedarsTemp",
            "C:\\Program Files\\CSMC Cardiac Suite\\bin\\qxs.exe", "1", null, CVConstants.Cedars.AbortExcludeFileDeletes)
        {
            TypeDisplayName = Agent.I18N.Translate("CedarsAppTitle", "Cedars-Sinai Cardiac Suite", false);
            // Logging uses the fixed English title, while DisplayName uses the translated one, so
            // the two can differ under another language.
            DisplayNameLogging = InstanceName + " - Cedars-Sinai Cardiac Suite";
            DisplayName = InstanceName + " - " + TypeDisplayName;
            ApplicationDownloaderMethod = CedarsFileDownLoader;

        }

        protected override void DisposePlugIn()
        {

        }

        /// <summary>
        /// The settings argument is not used; only the session's scheme and server name go into the
        /// URL.
        /// </summary>
        protected override void SetDistinctInstanceConfig(object settings)
        {
            partialUrl = $"{Agent.EnterpriseSession.Scheme}://{Agent.EnterpriseSession.ServerName}/api/dcm/storage/GPI/CedarsSinai/Input/";

        }
        protected override void ActivatePlugIn()
        {
            // The watcher covers Renamed and Changed events in exchangeFolderPath and is given
            // IsCedarsXMLFile as its file test; it is created before base activation.
            fileWatcher = new PlugInFileWatcher(AppName, Agent, messages,
                Agent.EnterpriseSession.ServerName, Agent.EnterpriseSession.Scheme, exchangeFolderPath,
                new[] { WatcherChangeTypes.Renamed, WatcherChangeTypes.Changed },
                IsCedarsXMLFile,
                true,
                partialUrl,
                null);
            base.ActivatePlugIn();

            Agent.MessageHandler.Listen(OnLaunchApplicationWithDownloadMessageReceived,
                "Dcm.ExternalIntegration.LaunchCedarsSinai");

            // If registration or the status send throws, the cache manager and watcher are
            // released and the exception is rethrown to the caller.
            try
            {
                CedarsSettingsSynchronizer.Register(this, ContractName, InstanceName);
                SendStatus(true);
            }
            catch (Exception exc)
            {
                Trace.TraceError("An error occured while activating Cedars-Sinai plugin." + exc?.ToString());
                SendMessageToViewer("An error occured while activating Cedars-Sinai plugin.");
                cacheMgr?.ReleaseManager();
                fileWatcher?.Dispose();
                throw;
            }
        }
        protected override void StopPlugIn()
        {
            SendStatus(false);

            //Internal Event Handler
            Agent.MessageHandler.UnListen(OnLaunchApplicationWithDownloadMessageReceived,
                "Dcm.ExternalIntegration.LaunchCedarsSinai");
            base.StopPlugIn();
            // A failed unregister is only logged, so the cache manager and watcher below are still
            // released.
            try
            {
                CedarsSettingsSynchronizer.Unregister(ContractName, InstanceName);
            }
            catch (Exception exc)
            {
                Trace.TraceError($"Error disposing Cedars-Sinai Plugin. {exc?.ToString()}");
            }

            cacheMgr.ReleaseManager();
            fileWatcher.Dispose();
        }

        /// <summary>
        /// Every exception is logged and shown in the viewer, never rethrown. A null download
        /// result or a cancelled token ends the method without launching anything.
        /// </summary>
        public void CedarsFileDownLoader(string jsonObj)
        {
            try
            {
                var result = ApplicationDownloaderInitialize(jsonObj,
                    "Dcm.ExternalIntegration.CedarsSinaiIntegrationDownloadStatus",
                    true, null);

                if (result == null || token.IsCancellationRequested)
                {
                    return;
                }

                var data = result.Item1;

                _ = result.Item2;
                if (canStartApplication)
                {
                    // The mode flag stays -qca unless "muga" appears, ignoring case, in the
                    // description or code. It also becomes -qbs when a configured procedure code
                    // equals the study code and its ClassName contains "muga"; for example, study
                    // code "ABC" and a configured entry with Code "abc" and ClassName "MUGA Scan".
                    var argsOptions = "-qca";

                    // Check if contains muga
                    var echoCode = data.ProcedureCode.ToLower();
                    if (data.ProcedureDesc.ToLower().Contains("muga")
                        || echoCode.Contains("muga"))
                    {
                        argsOptions = "-qbs";
                    }
                    else
                    {
                        foreach (ProcedureCode item in ((PlugInSettings)settings).ProcedureCodesDetail)
                        {
                            if (item.ClassName.ToLower().Contains("muga")
                                && item.Code.ToLower() == echoCode)
                            {
                                argsOptions = "-qbs";
                                break;
                            }
                        }
                    }
                    // Defaults are the primary screen's full bounds at 0,0, and monitor is treated
                    // as 1-based. If it is larger than the screen count, the defaults stay; for
                    // example, "2" with two screens uses screens[1]'s working area.
                    var monitorLeft = 0;
                    var monitorTop = 0;
                    var monitorWidth = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
                    var monitorHeight = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;
                    var monitorSelected = int.Parse(monitor);
                    var screens = System.Windows.Forms.Screen.AllScreens;
                    if (monitorSelected <= screens.Length)
                    {
                        var monitorScreen = screens[monitorSelected - 1];
                        monitorLeft = monitorScreen.WorkingArea.Left;
                        monitorTop = monitorScreen.WorkingArea.Top;
                        monitorWidth = monitorScreen.WorkingArea.Width;
                        monitorHeight = monitorScreen.WorkingArea.Height;
                    }

                    // The order is top:left:width:height; a working area at left 1920, top 0, 1920
                    // wide and 1040 high gives " -geom 0:1920:1920:1040".
                    var geom = $" -geom {monitorTop}:{monitorLeft}:{monitorWidth}:{monitorHeight}";

                    // Only the first two characters of the language are passed; "en-US" becomes "
                    // -tr en".
                    var language = $" -tr {data.Language.Substring(0, 2)}";

                    // Input comes from cachePath, and results and saves both go to
                    // exchangeFolderPath, which the watcher observes. The paths are quoted so that
                    // spaces survive.
                    var arguments = argsOptions
                                    + " -noarg -xmlresults" +
                                    geom
                                    + " -indir \"" + cachePath + "\""
                                    + " -resultdir \"" + exchangeFolderPath + "\""
                                    + " -savedir \"" + exchangeFolderPath + "\"" + language;
                    // Watching starts before the process does, so results written during the
                    // session raise events.
                    fileWatcher.StartFileWatching(null, null);

                    ProcessStartInfo startInfo;
                    startInfo = new ProcessStartInfo(appPath, arguments);
                    ApplicationProcess = Process.Start(startInfo);
                    // Without EnableRaisingEvents, Exited would not fire and
                    // OnManuallyCloseApplication would never run.
                    ApplicationProcess.EnableRaisingEvents = true;
                    ApplicationProcess.Exited += OnManuallyCloseApplication;
                }
                else
                {
                    string errorMsg = "Cedars-Sinai: Aborting launch. No study found.";
                    SendMessageToViewer(errorMsg);
                    Trace.TraceError(errorMsg);
                }
            }
            catch (Exception exc)
            {
                string msg = "An error occurred while attempting to launch CedarsSinai  application.";
                Trace.TraceError(msg + "\r\n" + exc?.ToString());
                SendMessageToViewer(msg);
            }
        }

        /// <summary>
        /// Determine if we are dealing with a Cedars Sinai analysis XML file.
        /// </summary>
        /// <param name="inFile">File to check.</param>
        /// <returns>True if the file is a Cedars Sinai analysis XML file.</returns>
        private bool IsCedarsXMLFile(string inFile)
        {
            // Check if the file exists
            if (File.Exists(inFile))
            {
                // Check the extension.
                if (Path.GetExtension(inFile) != ".xml")
                {
                    // The comparison is case-sensitive, so a ".XML" extension is rejected.
                    return false;
                }

                // Open the file and determine if this is
                // a Cedars PGT XML file by looking for the <CedarsXMLResults></CedarsXMLResults> heading.
                using (var fs = new FileStream(inFile, FileMode.Open, FileAccess.Read))
                using (var reader = new StreamReader(fs))
                {
                    // Only the first line is examined; an empty file yields null and is rejected.
                    var fl = reader.ReadLine();
                    if (fl != null && fl.Contains("CedarsXMLResults"))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
