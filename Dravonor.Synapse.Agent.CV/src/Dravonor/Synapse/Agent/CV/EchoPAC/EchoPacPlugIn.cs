using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using System.Configuration;
using System.ServiceModel.Configuration;

using Dravonor.Synapse.Agent.CV.Helpers;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;

using EchoPAC.WCF.Proxy;
using Dravonor.Synapse.Helper.Model;

using Newtonsoft.Json;

using Microsoft.Win32;

using Dravonor.Synapse.Helper;

using MessageBox = Dravonor.Synapse.XAML.MessageBox;

namespace Dravonor.Synapse.Agent.CV.EchoPAC
{
    [PlugInContract("EchoPAC")]
    class EchoPACPlugIn : AnalysisIntegrationPlugin
    {

        /// <summary>
        /// WCF proxy object for interacting with the EchoPac executable.
        /// </summary>
        static IEchopacCommands EchoPacProxy = null;
        /// <summary>
        /// Time in milliseconds to wait on an EchoPacProxy function before exception/failure.
        /// </summary>
        private int EchoPACTimeoutMilliseconds;
        /// <summary>
        /// Seconds to wait before force closing the application.
        /// </summary>
        const int heartbeat_time = 30;
        /// <summary>
        /// Whether or not EchoPAC is installed on this workstation.
        /// </summary>
        private bool EchoPackInstalled = false;
        /// <summary>
        /// Whether or not the installed version of EchoPac is V2.
        /// </summary>
        private bool V2Installed = false;
        /// <summary>
        /// Storing end of url since it is the same for every file that is downloaded in an instance.
        /// </summary>
        private string partialUrl;
        /// <summary>
        /// Running Loader process associated with EchoPAC.
        /// </summary>
        private Process loaderProcess = null;
        /// <summary>
        /// Whether or not the Plugin is in the process of stopping.
        /// </summary>
        private bool stopping = false;

        public EchoPACPlugIn(IAgent agent, string instanceName)
            : base(agent, instanceName, "EchoPAC", "EchoPACTemp", @"C:\Program Files\GE Healthcare\EchoPAC PC Plugin\Factory\target\bin64\echopacstarter.exe", "1", "/command exit", CVConstants.EchoPAC.AbortExcludeFileDeletes)
        {
            Trace.TraceInformation("EchoPAC Entering Constructor.");

            TypeDisplayName = Agent.I18N.Translate("EchoPACAppTitle", "GE EchoPAC");
            DisplayNameLogging = InstanceName + " - GE EchoPAC";
            DisplayName = InstanceName + " - " + TypeDisplayName;
            ApplicationDownloaderMethod = EchoPACFileDownloader;
            UpdateModality = true;

            Trace.TraceInformation("EchoPAC Exiting Constructor.");
        }

        /// <summary>
        /// Called when the plug-in is being disposed.
        /// </summary>
        protected override void DisposePlugIn()
        {
        }

        /// <summary>
        /// Gets settings from the Data source.
        /// </summary>
        /// <param name="settings"></param>
        protected override void SetDistinctInstanceConfig(Object settings)
        {

            string s = ConfigurationManager.AppSettings["EchoPACTimeoutMilliseconds"];
            // A value that is not a whole number makes Convert.ToInt32 throw, so a bad setting
            // fails configuration instead of falling back to the 120000 ms default; the value is
            // handed to the V1 or V2 proxy when it is created.
            if (s != null) EchoPACTimeoutMilliseconds = Convert.ToInt32(s);
            else EchoPACTimeoutMilliseconds = 120000; // defaults to 120 seconds

            partialUrl = Agent.EnterpriseSession.Scheme + Uri.SchemeDelimiter + Agent.EnterpriseSession.ServerName + "/api/dcm/storage/GPI/EchoPAC/Input/";

            Trace.TraceInformation($"EchoPACPlugIn.SetDistinctInstanceConfig: EchoPACTimeoutMilliseconds set to {EchoPACTimeoutMilliseconds}ms");
        }

        /// <summary>
        /// Called when the plug-in is activated.
        /// </summary>
        protected override void ActivatePlugIn()
        {
            try
            {
                // This must run before the installed check and before CheckLoadEchoPAC, because it
                // sets EchoPackInstalled and V2Installed, and V2Installed picks the proxy type.
                GetEchoPacVersion();

                if (!EchoPackInstalled)
                    throw new Exception(Agent.I18N.Translate("EchoPACNotInstalled", "No supported version of EchoPAC is currently installed on the workstation."));

                // EchoPAC is started or attached to before the file watcher and the message
                // listeners exist, so a failed load throws before any launch message can arrive.
                CheckLoadEchoPAC();

                fileWatcher = new PlugInFileWatcher(AppName, Agent, messages,
                                                    Agent.EnterpriseSession.ServerName, Agent.EnterpriseSession.Scheme,
                                                    exchangeFolderPath,
                                                    new WatcherChangeTypes[] { WatcherChangeTypes.Renamed, WatcherChangeTypes.Changed, WatcherChangeTypes.Created },
                                                    IsEchoPACXMLFile, false, partialUrl);

                // The base activation runs only after fileWatcher is assigned.
                base.ActivatePlugIn();

                Agent.MessageHandler.Listen(OnLaunchApplicationWithDownloadMessageReceived,
                    "Dcm.ExternalIntegration.LaunchGEEchoPac");

                Agent.MessageHandler.Listen(OnStudyActiveMessageReceived, "Dcm.ExternalIntegration.StudyActive");


                EchoPACSettingsSynchronizer.Register(this, ContractName, InstanceName);

                SendStatus(true);
            }
            catch (Exception e)
            {
                // On any failure the cache manager and watcher are released and the exception is
                // rethrown, so the host still sees the activation as failed.
                cacheMgr?.ReleaseManager();
                fileWatcher?.Dispose();
                String message = "An error occured while activating EchoPAC plugin. " + e.Message;
                SendMessageToViewer(message);
                throw;
            }
        }

        private void CheckLoadEchoPAC()
        {

            // The proxy is static and shared by all instances of this plug-in, so the old channel
            // is dropped before a new one is chosen.
            EchoPacProxy?.Dispose();
            EchoPacProxy = null;
            // An EchoLoader process that is already running is adopted as ApplicationProcess, and
            // no new starter is launched.
            ApplicationProcess = CheckForEchoLoaded();
            Stopwatch stopWatch = new Stopwatch();
            if (ApplicationProcess == null)//if EchoPAC is not currently loaded
            {
                Trace.TraceInformation("CheckLoadEchoPAC: Launching EchoPAC command line.");
                // The starter is launched straight into the sleep state; it is woken later by
                // WakeEchoPAC using the launch file.
                string parameters = $"/cmd EPPCState sleep /lang {Agent.I18N.Culture}";
                ProcessStartInfo startInfo = new ProcessStartInfo(appPath, parameters);

                stopWatch.Start();
                ApplicationProcess = Process.Start(startInfo);
                // This only catches a starter that is gone at once; boot time and readiness are
                // measured by SetEchoPacProxy.
                if (ApplicationProcess == null || ApplicationProcess.HasExited)
                {
                    stopWatch.Stop();
                    throw new Exception(Agent.I18N.Translate("EchoPACFailedToLoad", "EchoPAC failed to launch, timed out on load."));
                }
                stopWatch.Stop();
                Trace.TraceInformation($"CheckLoadEchoPAC() consumed {stopWatch.ElapsedMilliseconds.ToString()}ms to start.");
            }
            // wait for the app to be available
            // returns when the echo process is created, and then checks the viewers
            // and returns true when all applications have been identified

            // determine the WCF version to use
            Trace.TraceInformation("CheckLoadEchoPAC: Wait for app to be available and determine the WCF version to use.");
            stopWatch.Reset();
            stopWatch.Start();
            // The wait runs on a pool thread and blocks this thread until it ends. Running it with
            // Task.Run keeps the await in SetEchoPacProxy from needing to resume on a UI context
            // that is itself blocked by Wait.
            Task<eEchoPacStarted> tsk = Task.Run<eEchoPacStarted>(() => { return SetEchoPacProxy(ApplicationProcess); });
            tsk.Wait();
            stopWatch.Stop();
            Trace.TraceInformation($"CheckLoadEchoPAC() consumed {stopWatch.ElapsedMilliseconds.ToString()}ms to finish loading.");

            eEchoPacStarted result = tsk.Result;

            // SetEchoPacProxy() has taken its TimeOut is throw an exception
            if (result != eEchoPacStarted.STARTED)
            {
                // This stays the message only for a result code not listed below.
                string message = "No message available";
                if (result == eEchoPacStarted.BOOTTIMEOUT)
                {
                    message = Agent.I18N.Translate("EchoPACFailedToBoot", "EchoPAC failed to boot (timeout).");
                }
                else if (result == eEchoPacStarted.WCFTIMEOUT)
                {
                    message = Agent.I18N.Translate("EchoPACFailedToConnect", "EchoPAC failed to connect via WCF (probably wrong WCF version installed).");
                }
                else if (result == eEchoPacStarted.WARNINGTIMEOUT)
                {
                    message = Agent.I18N.Translate("EchoPACBlocked", "EchoPAC blocked with a Warning dialog (timeout, failure to dismiss).");
                }
                else if (result == eEchoPacStarted.NOTLOADED)
                {
                    message = Agent.I18N.Translate("EchoPACDidNotLoad", "EchoPAC did not load or unloaded, probably no dongle.");
                }
                // On any failure other than STARTED, the proxy is dropped and both processes are
                // killed, so the next download starts from a clean load.
                EchoPacProxy?.Dispose();
                KillEchoPAC();
                EchoPacProxy = null;

                throw new Exception(message);
            }

            // The loader is looked up only after a successful start, so that its Exited handler is
            // attached.
            TryGetEchoLoader();
            Trace.TraceInformation("CheckLoadEchoPAC: EchoPAC is loaded, no errors.");
        } // CheckLoadEchoPAC

        /// <summary>
        /// Handles the exit of the EchoLoader process.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EchoLoaderProcess_Exited(object sender, EventArgs e) // Process try
        {
            // The handler is detached before dispose so that this instance is not referenced by a
            // process handle it no longer owns.
            if (loaderProcess != null)
            {
                loaderProcess.Exited -= new EventHandler(EchoLoaderProcess_Exited);
            }
            loaderProcess?.Dispose();
            loaderProcess = null;

            // A deliberate stop sets stopping first, so an exit during StopPlugIn is expected and
            // does not trigger a restart.
            if (stopping)
            {
                return;
            }

            // send the manual close message because we cannot trust when Desktop Agent will try to restart
            OnManuallyCloseApplication(sender, e);

            // restartplugininstance will cause the loader to unload, we will restart on the call to fileDownload
            Agent.RestartPluginInstance(Name);

            string msg = string.Format(Agent.I18N.Translate("EchoPACTerminatedUnexpectedly", "The EchoLoader process terminated unexpectedly. Zaldatra Desktop Agent is restarting it."));
            Agent.MessageBox.ShowAsync(msg, Agent.I18N.Translate("EchoPACError", "EchoPAC Error"), MessageBox.Buttons.Ok, MessageBox.Icons.Warning, MessageBox.Styles.TopMost);
            Trace.TraceError(msg);

        }

        /// <summary>
        /// Initializes the study information from the active study message when no study is set yet.
        /// </summary>
        /// <param name="jsonObj"></param>
        protected override void OnStudyActive(string jsonObj)
        {

            try
            {
                // Only the first active-study message fills the static study fields; later ones
                // are ignored until studyPatientIdStatic is null again.
                if (AnalysisIntegrationPlugin.studyPatientIdStatic == null)
                {
                    // initialize all the studyinfo variables
                    StudyData studyData = JsonConvert.DeserializeObject<StudyData>(jsonObj);
                    AnalysisIntegrationPlugin.SetstudyUserInfo(studyData.UserInfo);
                    // Only the first study in the message is used. An empty list throws here and
                    // is caught and logged below.
                    AnalysisIntegrationPlugin.SetStudyPatientInfo(studyData.Studies[0]);
                    TriggerStudyInit(new StudyIdentifier(studyData.Studies[0].StudyId, studyData.Studies[0].DataSource));
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error while processing " + AppName + " OnStudyActive(). " + ex?.ToString());
            }
        }

        /// <summary>
        /// Checks to see if EchoPAC is installed, if so, checks to see if it is V1 or V2 version.
        /// </summary>
        private void GetEchoPacVersion()
        {
            // The config file sits in Release beside the starter's folder, so appPath must already
            // be resolved from the registry or settings.
            string eWcfHostAppDllConfig = System.IO.Path.Combine(Path.GetDirectoryName(appPath), @"Release\Idunn.Packages.EchoWcfHost.dll.config");

            //Check if EchoPAC is installed
            if (File.Exists(eWcfHostAppDllConfig))
            {
                // Installed is set as soon as the file exists, even if reading it then fails.
                EchoPackInstalled = true;
                try
                {
                    XPathDocument xPathDocument = new XPathDocument(eWcfHostAppDllConfig);
                    XPathNavigator xPathNavigator = xPathDocument.CreateNavigator();
                    XPathNavigator bidning = xPathNavigator.SelectSingleNode("/configuration/system.serviceModel/bindings/netTcpBinding/binding");
                    //EchoPAC v2.0 and up.
                    V2Installed = bidning != null;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// This function assigns the EchopacCommands proxy according to the current EchoPAC installed.
        /// Once assigned it will wait for EchoPAC to finish loading before returning 
        /// </summary>
        /// <param name="applicationProcess"></param>
        /// <returns></returns>
        private async Task<eEchoPacStarted> SetEchoPacProxy(Process applicationProcess)
        {
            Trace.TraceInformation("SetEchoPacProxy: Entered");
            // so if we want to kill the task if their is an early exit we would do the following.
            CancellationTokenSource tokenSource = new CancellationTokenSource();
            CancellationToken token = tokenSource.Token;
            EchoPacProxy?.Dispose();
            eEchoPacStarted result;
            // The new proxy is kept in a local and published to EchoPacProxy only on STARTED, so a
            // failed boot never leaves a half-ready proxy in use.
            IEchopacCommands _echopacProxy;
            if (V2Installed)
            {
                Trace.TraceInformation("SetEchoPacProxy: Selecting EchopacCommandsV2");
                _echopacProxy = new EchopacCommandsV2(EchoPACTimeoutMilliseconds);
            }
            else
            {
                Trace.TraceInformation("SetEchoPacProxy: Selecting EchopacCommandsV1");
                _echopacProxy = new EchopacCommandsV1(EchoPACTimeoutMilliseconds);

            }

            result = await Task.Run(() => { return _echopacProxy.WaitForBootProcess(applicationProcess, token); }, token);

            // An exit of the process outranks whatever the boot wait returned.
            if (applicationProcess.HasExited)
            {
                try
                {
                    tokenSource.Cancel();
                }
                catch (Exception) { }
                Trace.TraceWarning($"SetEchoPacProxy Failed: EchoPAC unloaded, NOTLOADED.");
                return eEchoPacStarted.NOTLOADED;
            }
            if (result == eEchoPacStarted.STARTED)
            {
                EchoPacProxy = _echopacProxy;
            }

            // The heartbeat is set on the proxy whatever the result, even when it is not
            // published.
            _echopacProxy.SetHeartbeat(heartbeat_time);
            Trace.TraceInformation($"SetEchoPacProxy: Exiting, result = {result.ToString()}");
            return result;
        }





        /// <summary>
        /// Gets application path, monitor # from registry.
        /// </summary>
        protected override void GetRegistryValues()
        {
            // GET FROM Current User
            using (RegistryKey rk = Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns))
            {
                if (rk != null)
                {
                    // CreateSubKey creates the user key if it is absent; the current appPath and
                    // monitor serve as defaults when a value is missing.
                    using (RegistryKey pk = rk.CreateSubKey(Name))
                    {
                        if (pk != null)
                        {
                            // Check if User has local Application path.
                            appPath = pk.GetValue("Program", appPath).ToString();
                            monitor = pk.GetValue("Monitor", monitor).ToString();
                            pk.Close();
                        }

                    }
                    rk.Close();
                }
            }
        }

        /// <summary>
        /// Gets application path, monitor # from local  settings.
        /// </summary>
        protected override void GetLocalSettings()
        {
            string localAppPath = null;
            string localMonitor = null;

            // Try to get from the user registry keys, if it fails we want to try to get the settings from the DataSource JSON
            // Get from Current User if Application path not found in machine application path
            using (RegistryKey pluginsKey = Registry.CurrentUser.OpenSubKey(RegistryKeys.PlugIns, true))
            {
                if (pluginsKey != null)
                {
                    using (RegistryKey pluginUserKey = pluginsKey.OpenSubKey(Name))
                    {
                        //now since we are not using appsettings we are going to use the user registry key which is based on Name (Name.PlugInName.InstanceName)
                        if (pluginUserKey != null)
                        {
                            //get from window Registry
                            localAppPath = (string)pluginUserKey.GetValue("Program");
                            // The casts throw if a value is stored as something other than a
                            // string.
                            localMonitor = (string)pluginUserKey.GetValue("Monitor");
                            pluginUserKey.Close();
                        }
                    }
                    pluginsKey.Close();
                }
            }

            //the user has the option of setting the monitor and also the path in the configuration file and out of the registry
            //leave the path code the way it is but add some code to verify if the monitor is empty and try to get it from the config        
            if (String.IsNullOrEmpty(localMonitor))
            {
                if (String.IsNullOrEmpty(settings.Monitor))
                    monitor = DefaultMonitorValue;
                else
                    monitor = settings.Monitor;
            }

            //first check the user path if not found check for the data data source options
            if (!String.IsNullOrWhiteSpace(localAppPath))
                appPath = localAppPath;
            else if (!String.IsNullOrWhiteSpace(settings.AppPath))
                appPath = settings.AppPath;
            else
                appPath = DefaultExePath;

        }

        /// <summary>
        /// Tries to find the EchoLoader process, sets the process handle *loaderProcess*.
        /// </summary>
        private void TryGetEchoLoader()
        {
            DateTime timeLength = DateTime.Now;
            // This polls with no pause for up to 5 seconds. If loaderProcess is already set, it
            // returns at once and adds no second handler.
            while (loaderProcess == null && DateTime.Now < timeLength.AddSeconds(5))
            {
                loaderProcess = CheckForEchoLoaded();
                if (loaderProcess != null)
                {
                    // EnableRaisingEvents must be on, or the Exited event is never raised.
                    loaderProcess.EnableRaisingEvents = true;
                    loaderProcess.Exited += new EventHandler(EchoLoaderProcess_Exited);
                }
            }
        }

        /// <summary>
        /// Checks for EchoPAC running on this machine.
        /// </summary>
        /// <returns></returns>
        private Process CheckForEchoLoaded()
        {

            Process[] ps = Process.GetProcessesByName("EchoLoader");

            if (ps != null && ps.Length > 0)
            {
                // When several EchoLoader processes run, the first one returned is taken.
                return ps[0];
            }
            return null;
        }

        /// <summary>
        /// Method to put EchoPAC into the Sleep state.
        /// </summary>
        /// <param name="onLaunchApplicationWithDownload">when true, EchoPAC is not put to sleep</param>
        protected override void StopApplication(bool onLaunchApplicationWithDownload = false)
        {
            Trace.TraceInformation("EchoPAC Entering StopApplication().");


            if (EchoPacProxy != null)
            {
                // cancel running tasks
                EchoPacProxy.CancelTokenSource.Cancel();
                // give these a second to see the cancellation and other than WakeupEchoPAC cancel what they're doing
                Thread.Sleep(1000);
                // maintain cancel token object but get rid of cancel token it contains
                EchoPacProxy.CancelTokenSource.Dispose();

                EchoPacProxy.IntializeCancellationToken();


                // will not run these commands if start application with download is the reason we are stopping application
                if (!onLaunchApplicationWithDownload)
                {
                    // Task.run with wait to block the UIThread temporarily
                    bool result = Task.Run(() => { return EchoPacProxy.SetState("Sleep", null); }).Result;
                    if (!result)
                    {
                        Trace.TraceError(@"EchoPAC failed in StopApplication() attempting to sleep.");
                        // If EchoPAC cannot sleep, it is killed so that it does not stay in an
                        // unknown state.
                        KillEchoPAC();
                    }
                }
            }

            Trace.TraceInformation("EchoPAC Exiting StopApplication().");
        }

        /// <summary>
        /// Method to idle EchoPAC, so that EchoPAC is in a state where it minimizes and plugin resources are free.
        /// </summary>
        protected override void StopPlugIn()
        {
            Trace.TraceInformation("EchoPAC Entering StopPlugIn().");
            // This must be set before any exit is caused, or EchoLoaderProcess_Exited would
            // restart the plug-in while it is being stopped.
            stopping = true;
            SendStatus(false);

            EchoPACSettingsSynchronizer.Unregister(ContractName, InstanceName);
            cacheMgr?.ReleaseManager();
            fileWatcher?.Dispose();

            base.StopPlugIn();


            if (EchoPacProxy != null)
            {
                bool result = Task.Run(() => { return EchoPacProxy.SetState("Exit", null); }).Result;
                EchoPacProxy.Dispose();
                EchoPacProxy = null;

                if (result)
                {
                    Process[] ps = null;
                    Stopwatch stopWatch = new Stopwatch();
                    stopWatch.Start();
                    const int watchTimeOutMilliseconds = 60000;
                    // This spins without sleeping for up to 60 s while EchoLoader unloads; the
                    // loader is killed only if it is still present afterward.
                    while (stopWatch.ElapsedMilliseconds <= watchTimeOutMilliseconds)
                    {
                        ps = Process.GetProcessesByName("EchoLoader");
                        if (ps == null || ps.Length == 0)
                        {
                            break;
                        }
                    }
                    stopWatch.Stop();
                    Trace.TraceInformation($"EchoPAC consumed {stopWatch.ElapsedMilliseconds.ToString()}ms to close/unload.");
            
                    if (ps != null && ps.Length != 0) KillEchoPAC();
                }
                else
                {
                    Trace.TraceError(@"EchoPAC failed in StopPlugin() attempting to unload.");
                    KillEchoPAC();
                }
            }

            Agent.MessageHandler.UnListen(OnLaunchApplicationWithDownloadMessageReceived, "Dcm.ExternalIntegration.LaunchGEEchoPac");
            Agent.MessageHandler.UnListen(OnStudyActiveMessageReceived, "Dcm.ExternalIntegration.StudyActive");

            try
            {
                EchoPACSettingsSynchronizer.Unregister(ContractName, InstanceName);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error disposing EchoPAC Plugin. " + ex?.ToString());
            }

            Trace.TraceInformation("EchoPAC Exiting StopPlugIn().");
        }



        /// <summary>
        /// Kills/removes the EchoPAC process from PC memory.
        /// </summary>
        private void KillEchoPAC()
        {
            if (loaderProcess != null)
            {
                loaderProcess.Exited -= new EventHandler(EchoLoaderProcess_Exited);
                // The null-conditional is redundant inside this check.
                loaderProcess?.Dispose();
                loaderProcess = null;
            }

            if (ApplicationProcess != null && !ApplicationProcess.HasExited) //if applicationProcess is still running
            {
                Trace.TraceInformation("KillEchoPAC() trying to remove EchoPacStarter from memory.");
                ApplicationProcess.Kill(); //force application to close
                // The process is not queried after Kill, because it may already have gone.
                Trace.TraceInformation("KillEchoPAC() has removed EchoPacStarter from memory.");
            }
            else
            {
                Trace.TraceInformation("KillEchoPAC() EchoPacStarter process not found.");
            }
            // The starter reference is cleared whether or not it was killed, so CheckLoadEchoPAC
            // will look for a process again.
            ApplicationProcess = null;
            Process[] ps = Process.GetProcessesByName("EchoLoader");
            if (ps != null && ps.Length > 0)
            {
                //KIll EchoLoader
                Trace.TraceInformation("KillEchoPAC() trying to remove EchoLoader from memory.");
                try
                {
                    // A failed Kill is only logged, because the process may already be exiting.
                    ps[0].Kill();
                }
                catch (Exception e)
                {
                    Trace.TraceInformation("KillEchoPAC(): Exception on Kill() of EchoLoader process - " + e.ToString());
                }
                Trace.TraceInformation("KillEchoPAC() has remove EchoLoader from memory.");

            }
            else
            {
                Trace.TraceInformation("KillEchoPAC() EchoLoader process not found.");
            }

        }

        /// <summary>
        /// Wakes up EchoPAC, loads EchoPAC if it was not loaded previously and then to tell EchoPAC to ingest the studies it was give.
        /// </summary>
        /// <param name="echoPacXmlLaunchFile"></param>
        /// <returns></returns>
        private bool WakeEchoPAC(string echoPacXmlLaunchFile)
        {
            Trace.TraceInformation("WakeEchoPAC: Issuing wakeup to EchoPAC.");
            // This blocks until EchoPAC accepts the wakeup with the launch file. It assumes
            // EchoPacProxy is not null, as after a successful CheckLoadEchoPAC.
            bool result = Task.Run(() => { return EchoPacProxy.SetState("Wakeup", echoPacXmlLaunchFile, "wakeup"); }).Result;

            if(!result)
            {
                Trace.TraceError("WakeEchoPAC: Failed.");
            }

            // The loader is looked up again after waking, because it may have been restarted.
            TryGetEchoLoader();

            return result;
        }

        /// <summary>
        /// Called on closing the current study integration plugins.
        /// Inside the function the study is marked as closed and the set StudyIdentifier is cleared.
        /// After this EchoPAC is put to sleep and the cache directory is cleared.
        /// </summary>
        /// <param name="jsonObj"></param>
        protected override void OnCloseStudy(string jsonObj)
        {
            try
            {
                AnalysisIntegrationPlugin.SetisStudyOpen(false);
                // This blocks further launches until a new study is opened.
                canStartApplication = false;

                StudyIdentifier studyIdentifier = AnalysisIntegrationPlugin.GetstudyIdentifier();
                studyIdentifier.Clear();
                AnalysisIntegrationPlugin.SetstudyIdentifier(studyIdentifier);
                

                // EchoPAC is put to sleep before the cache is cleared, so it is not asked to drop
                // images while it may still hold them.
                StopApplication();

                cacheMgr.ClearCacheFolder();

            }
            catch (Exception ex)
            {
                Trace.TraceError("Error occurred in EchoPAC OnCloseStudy(). " + ex?.ToString());
                SendMessageToViewer("Error occurred on EchoPAC OnCloseStudy()");
            }


        }

        /// <summary>
        /// Function called by AnalysisIntegration.OnLaunchApplicationWithDownloadMessageReceived() after it checks JSON data's Active and IntegrationName to validate against the plugin. 
        /// This function is basically the main EchoPAC controller for downloading EchoPAC files to the <c>exchangeFilePath</c>, wakes up EchoPAC and upon the completion
        /// of EchoPAC loading of studies tells EchoPAC to begin is work through EchoPAC webservice.
        /// For any errors that may comes about from EchoPAC WebService, in this area it will Kill the EchoPAC process.
        /// </summary>
        /// <param name="jsonObj"></param>
        public void EchoPACFileDownloader(string jsonObj)
        {
            try
            {
                Trace.TraceInformation("EchoPACFileDownloader: Entering CheckForEchoLoaded().");
                // EchoPAC is reloaded only when no EchoLoader is running; a running loader is
                // reused as it is.
                if (CheckForEchoLoaded() == null) //if EchoPAC is not loaded, then load it
                {
                    Trace.TraceInformation("EchoPACFileDownloader: CheckForEchoLoaded() returned null.");
                    Trace.TraceInformation("EchoPACFileDownloader: Entering CheckLoadEchoPAC().");
                    CheckLoadEchoPAC();
                    Trace.TraceInformation("EchoPACFileDownloader: Exited CheckLoadEchoPAC(), no error, presumably EchoPAC reloaded.");
                }
            }
            catch (Exception exception)
            {
                string exceptionMessage = string.Format("The EchoPAC application failed to load.\r\n{0}", exception);
                Trace.TraceError(exceptionMessage);
                SendMessageToViewer(exceptionMessage);
                SendMessage(Agent.I18N.Translate("EchoPACFailedToLoad", exceptionMessage));
                // The front end is told of the failure through the download-status topic, with the
                // same "Failed" value used below.
                Agent.MessageHandler.SendMessageAsync("Failed", "Dcm.ExternalIntegration.EchoPACIntegrationDownloadStatus", 0); // Send message back to the comprehensiveSR (FE) that failed occured in EchoPAC plugin

                return;
            }

            //Load data and download
            try
            {
                Trace.TraceInformation("EchoPACFileDownloader: Entering ApplicationDownloaderInitialize().");
                Tuple<LaunchIntegrationData, Dictionary<string, LaunchIntegrationImage>> data = ApplicationDownloaderInitialize(jsonObj, "Dcm.ExternalIntegration.EchoPACIntegrationDownloadStatus", false, "SR");
                Trace.TraceInformation("EchoPACFileDownloader: Exited ApplicationDownloaderInitialize().");

                // A null result covers a failed initialization as well as no files; cancellation
                // is checked here, after the download.
                if (data == null || token.IsCancellationRequested) //return if returned data is null or client wished to cancel file Download
                {
                    Trace.TraceWarning("EchoPACFileDownloader: Returning, no files downloaded , ClearExchangeFolder failed, or cancellation request.");
                    return;
                }

                LaunchIntegrationData launchData = data.Item1;
                Dictionary<string, LaunchIntegrationImage> launchIntegData = data.Item2;
                // The launch goes ahead only while a study is open; OnCloseStudy clears
                // canStartApplication.
                if (canStartApplication)
                {
                    string echoPacXmlLaunchFile;
                    try
                    {
                        // Only the first image's StudyUID goes into the launch file, so all images
                        // are taken to belong to one study.
                        echoPacXmlLaunchFile = GenerateEchoPacXmlLaunchFile(launchData.Images[0], launchIntegData, launchData.Language);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("Error occurred when attempting to generate EchoPAC XML Launch file. " + ex?.ToString());
                        SendMessageToViewer("An error occured while preparing to launch EchoPAC.");
                        return;
                    }

                    // The watcher is started before waking EchoPAC, so results written early are
                    // not missed.
                    fileWatcher.StartFileWatching();

                    bool wakeResult = WakeEchoPAC(echoPacXmlLaunchFile);
                    if (!wakeResult)
                    {
                        //the wake up failed, so inform the user.
                        string formatMessage = $"EchoPAC failed to launch.";
                        Trace.TraceError(formatMessage);
                        SendMessageToViewer(formatMessage);
                        SendMessage(string.Format(Agent.I18N.Translate("EchoPACFailedToWake", "The EchoPAC application failed to wake up from background."), DisplayName));
                        KillEchoPAC(); //kill EchoPAC, for good measure.
                    }
                }
                else
                {
                    String abortMessage = @"EchoPAC: Aborting launch. No study found.";
                    SendMessageToViewer(abortMessage);
                    Trace.TraceError(abortMessage);
                }
            }
            catch (Exception)
            {
                string errorMessage = string.Format("{0} failed to launch.", DisplayName);
                Trace.TraceError(errorMessage);
                SendMessageToViewer(errorMessage);
                SendMessage(string.Format(Agent.I18N.Translate("PluginLaunchErrorMessage", "{0} failed to launch."), DisplayName));
                Agent.MessageHandler.SendMessageAsync("Failed", "Dcm.ExternalIntegration.EchoPACIntegrationDownloadStatus", 0); // Send message back to the comprehensiveSR (FE) that failed occured of some sort
            }
        }

        /// <summary>
        /// This generates the XML that EchoPACPlugin sends to EchoPAC webservice after files have been downloaded from
        /// </summary>
        /// <param name="launchData">Image Launch data, used to get Study UID value</param>
        /// <param name="launchIntegData">Launch integration images, used to list all the fileNames to store in the XML</param>
        /// <param name="language">Language for EchoPAC to run in.</param>
        /// <returns></returns>
        private string GenerateEchoPacXmlLaunchFile(LaunchIntegrationImage launchData, Dictionary<string, LaunchIntegrationImage> launchIntegData, string language)
        {
            string xmlLaunchFile = Path.Combine(exchangeFolderPath, @"EchoPacLaunch.xml");

            // The same file name is overwritten on every launch in the exchange folder.
            using (XmlWriter xmlwriter = XmlWriter.Create(xmlLaunchFile))
            {
                xmlwriter.WriteStartDocument();
                xmlwriter.WriteStartElement("EmbeddedApplication");
                xmlwriter.WriteAttributeString("host", "DravoNor");

                xmlwriter.WriteStartElement("Application");

                //get the registry settings
                GetRegistryValues();

                //get the dimensions of the screen with this < param name="monitor" > number
                int _monitor = int.Parse(monitor);

                // These are used when the monitor number is outside 1 to the number of screens.
                // For example, monitor "2" with one screen keeps 0,0 at 1600x1170.
                int left = 0, top = 0, width = 1600, height = 1170;
                if (_monitor >= 1 && _monitor <= Screen.AllScreens.Length)
                {
                    // The monitor number counts from 1, while AllScreens counts from 0.
                    var screen = Screen.AllScreens[_monitor - 1];
                    left = screen.WorkingArea.Left;
                    top = screen.WorkingArea.Top;
                    width = screen.WorkingArea.Width;
                    height = screen.WorkingArea.Height;
                }

                string screens = JsonConvert.SerializeObject(Screen.AllScreens); // Get all connected screens
                Trace.TraceInformation("Screen.AllScreens: " + screens);
                string echoPACDimensions = "left: " + left + "; top: " + top + "; width: " + width + "; height: " + height;
                Trace.TraceInformation("EchoPAC Launch Dimensions: " + echoPACDimensions);
                if (width != 1920)
                {
                    Trace.TraceInformation("EchoPAC Launch Dimensions are not optimal. EchoPAC may not maximize to the monitor.");
                }

                xmlwriter.WriteStartElement("MainWindow");
                xmlwriter.WriteAttributeString("left", left.ToString());
                xmlwriter.WriteAttributeString("top", top.ToString());
                xmlwriter.WriteAttributeString("width", width.ToString());
                xmlwriter.WriteAttributeString("height", height.ToString());
                xmlwriter.WriteEndElement(); //


                xmlwriter.WriteStartElement("ImageLayout");
                xmlwriter.WriteAttributeString("rows", "2");
                xmlwriter.WriteAttributeString("columns", "2");
                xmlwriter.WriteEndElement();

                //end application
                xmlwriter.WriteEndElement();


                xmlwriter.WriteStartElement("Settings");

                xmlwriter.WriteStartElement("SRSelectionStrategy");
                xmlwriter.WriteAttributeString("method", "LatestContent");
                xmlwriter.WriteEndElement();



                //patient Info
                xmlwriter.WriteStartElement("Patient");
                xmlwriter.WriteAttributeString("PatientId", AnalysisIntegrationPlugin.studyPatientIdStatic);
                xmlwriter.WriteAttributeString("PatientsName", AnalysisIntegrationPlugin.studyPatientLastNameStatic + "^" + AnalysisIntegrationPlugin.studyPatientFirstNameStatic);

                // EchoPAC crashes COMPLETELY if the Patient's date of birth is missing.
                if (!String.IsNullOrEmpty(AnalysisIntegrationPlugin.studyPatientDOBStatic))
                {
                    if (DateTime.TryParse(AnalysisIntegrationPlugin.studyPatientDOBStatic, out DateTime dob))
                    {
                        string bdate = dob.ToString("yyyyMMdd");
                        xmlwriter.WriteAttributeString("PatientsBirthdate", bdate.ToString());
                    }
                    else
                    {
                        Trace.TraceInformation($"EchoPAC Launch: Patient {AnalysisIntegrationPlugin.studyPatientNameStatic} DOB failed TryParse() and is unavailable.");
                    }
                }
                else
                {
                    Trace.TraceInformation($"EchoPAC Launch: Patient {AnalysisIntegrationPlugin.studyPatientNameStatic} DOB was missing.");
                }

                xmlwriter.WriteAttributeString("PatientsSex", AnalysisIntegrationPlugin.studyPatientGender);


                ////study Info
                xmlwriter.WriteStartElement("Study");
                //no I'm not putting them all in a TRY here, if one fails they all fail, and I want to know where they failed.
                if (String.IsNullOrEmpty(AnalysisIntegrationPlugin.studyStudyTimeStamp))
                {
                    Trace.TraceInformation($"EchoPAC Launch: Study acquired time stamp was missing.");
                }
                else
                {
                    // Only the date part of the study time stamp is written, in the same yyyyMMdd
                    // form.
                    if (DateTime.TryParse(AnalysisIntegrationPlugin.studyStudyTimeStamp, out DateTime sttime))
                    {
                        string stime = sttime.ToString("yyyyMMdd");
                        xmlwriter.WriteAttributeString("StudyDate", stime.ToString());
                    }
                    else
                    {
                        Trace.TraceInformation($"EchoPAC Launch: Study acquired time stamp failed TryParse() and is unavailable.");
                    }
                }
                xmlwriter.WriteAttributeString("AccessionNumber", AnalysisIntegrationPlugin.studyAccessionNumberStatic);
                xmlwriter.WriteAttributeString("StudyInstanceUID", launchData.StudyUID);
                xmlwriter.WriteAttributeString("StudyDescription", AnalysisIntegrationPlugin.studyProcedureDescription);


                bool firstImage = true;
                string seriesUID = null;
                int seriesNumber = 1;

                foreach (KeyValuePair<string, LaunchIntegrationImage> imageFile in launchIntegData)
                {
                    // Comprehensive SR objects are skipped and listed in no Series.
                    if (!(CVConstants.ComprehensiveSrSopClass.Contains(launchIntegData[imageFile.Key].SOPClassUID)))//just for classification
                    {
                        // A new Series starts whenever the series UID changes from the last image,
                        // so images must come grouped by series or one series is split into
                        // several. SeriesNumber counts up from 1 in the order written.
                        if (firstImage || imageFile.Value.SeriesUID != seriesUID)
                        {
                            if (!firstImage)
                            {
                                xmlwriter.WriteEndElement(); // Close out "Series" element
                            }

                            xmlwriter.WriteStartElement("Series");
                            seriesUID = imageFile.Value.SeriesUID;
                            firstImage = false;
                            xmlwriter.WriteAttributeString("SeriesInstanceUID", seriesUID);
                            xmlwriter.WriteAttributeString("SeriesNumber", seriesNumber.ToString());
                            seriesNumber++;

                            xmlwriter.WriteStartElement("Directories");
                            xmlwriter.WriteAttributeString("input", cachePath);
                            xmlwriter.WriteAttributeString("output", exchangeFolderPath);
                            xmlwriter.WriteEndElement();// Close out Directories

                        }


                        xmlwriter.WriteStartElement("Image");
                        xmlwriter.WriteAttributeString("SOPInstanceUID", launchIntegData[imageFile.Key].SOPInstanceUID);
                        xmlwriter.WriteAttributeString("fileName", Path.GetFileName(imageFile.Key));
                        xmlwriter.WriteEndElement(); // End Image
                    }
                }

                // If every image was skipped, no Series was opened, so none is closed.
                if (!firstImage)
                {
                    xmlwriter.WriteEndElement(); // End Series
                }
                xmlwriter.WriteEndElement(); // End Study
                xmlwriter.WriteEndElement(); // End Patient
                xmlwriter.WriteEndElement(); //end Settings
                xmlwriter.WriteEndElement(); //end EmbeddedApplication
                xmlwriter.WriteEndDocument();

                xmlwriter.Flush();

            }//end using()        

            return xmlLaunchFile;
        }

        private bool IsEchoPACXMLFile(string inFile)
        {
            return true;
        }



    }//end Class EchoPACPlugIn   
}
