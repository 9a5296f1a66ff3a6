/*
 * Launches an external analysis application for a study and tracks it through download, window
 * start and shutdown. A launch message becomes an InviaLaunchRequest in a queue, and only the head
 * request is worked on at a time. LaunchInviaFromQueue starts the DicomWebRetrieve executable.
 * That process's Exited event hands off to OnWebRetrieveExited on its own thread, which attaches
 * to the Corridor4DM process. OnWaitForWindowLaunch then waits for that process's window, starts
 * file watching for a current study and marks the request completed before pulling the next one.
 * Each stage records itself in DicomWebRetrieveProcessState and a stored thread, so the stop
 * methods can abort whichever stage is running.
 */
#define TRACE
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Dravonor.Synapse.Agent.CV.Helpers;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Newtonsoft.Json;

namespace Dravonor.Synapse.Agent.CV.Invia
{
    /// <summary>
    /// Plug-in built on AnalysisIntegrationPlugin. The base constructor receives the retrieve
    /// executable's path as the application path. The overrides below supply activation, stop,
    /// study close and switch, and the custom launch path.
    /// </summary>
    [PlugInContract("Invia")]
    internal class InviaPlugIn : AnalysisIntegrationPlugin
    {
        /// <summary>
        /// The Corridor4DM process for the current study. OnWebRetrieveExited sets it and
        /// StopMainStudyApplication clears it, and StopHangingCorridor4DM never kills it.
        /// </summary>
        protected Process ApplicationProcessMain;
        /// <summary>
        /// The Corridor4DM process for a prior study, which is started read-only. It is killed
        /// outright rather than closed, and StopHangingCorridor4DM also spares it.
        /// </summary>
        protected Process ApplicationProcessPrior;

        /// <summary>
        /// Static, so it is shared by every instance of the plug-in. It lets only one
        /// StopAllStudyApplication run at a time.
        /// </summary>
        private static readonly SemaphoreSlim stopApplicationLockSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The head entry is the request being worked on. Flushing replaces the whole queue object,
        /// so any code that keeps a reference to the old queue still sees the old entries.
        /// </summary>
        private ConcurrentQueue<InviaLaunchRequest> InviaLaunchQueue { get; set; }
        /// <summary>
        /// Its Exited event starts the post-download stage, and it is killed when a stop arrives
        /// during the Retrieving state.
        /// </summary>
        private Process DicomWebRetrieveProcess { get; set; }
        /// <summary>
        /// Each of these three threads belongs to one DicomWebRetrieveState value.
        /// StopDicomWebRetrieveProcess aborts and joins the thread that matches the current state.
        /// </summary>
        private Thread DicomWebRetrieveThread { get; set; }
        private Thread OnWebRetrieveExitedThread { get; set; }
        private Thread OnWaitForWindowLaunchThread { get; set; }
        /// <summary>
        /// A copy of IsPriorStudy for the retrieve now running. It is read after the process exits
        /// to choose the process slot and the name of the status message.
        /// </summary>
        private bool DicomWebRetrieveProcessPrior { get; set; }
        /// <summary>
        /// Starts as Completed, which makes StopDicomWebRetrieveProcess do nothing until a retrieve
        /// has begun.
        /// </summary>
        private DicomWebRetrieveState DicomWebRetrieveProcessState { get; set; }
        /// <summary>
        /// The study UID that LogFilesDownloaded reports download counts against.
        /// </summary>
        private string DicomWebRetrieveStudyUID { get; set; }

        /// <summary>
        /// Built by SetDistinctInstanceConfig and passed to the file watcher in ActivatePlugIn, so
        /// the watcher gets whatever value was last built there.
        /// </summary>
        private string partialUrl;

        /// <summary>
        /// Creates a new instance of the class.
        /// </summary>
        public InviaPlugIn(PlugIn.Interfaces.IAgent agent, string instanceName)
           : base(agent, instanceName, "Invia4DM", "InviaTemp", @"C:\Program Files\INVIA\Corridor4DM\DicomWebRetrieve.exe", "1", null, CVConstants.Invia.AbortExcludeFileDeletes)
        {
            // The display name uses the translated title. The logging name below uses fixed text,
            // so log entries do not change with the user's language.
            base.TypeDisplayName = Agent.I18N.Translate("InviaAppTitle", "INVIA 4DM");
            DisplayNameLogging = InstanceName + " - INVIA 4DM";
            DisplayName = InstanceName + " - " + TypeDisplayName;
            // No downloader delegate is set, because the download here is done by the retrieve
            // executable that LaunchInviaFromQueue starts.
            this.ApplicationDownloaderMethod = null;
            // Initial state, so stopping before any launch does not touch the process or thread
            // fields, which are still null.
            this.DicomWebRetrieveProcessState = DicomWebRetrieveState.Completed;
            this.ApplicationProcessMain = null;
            this.ApplicationProcessPrior = null;
            this.InviaLaunchQueue = new ConcurrentQueue<InviaLaunchRequest>();
        }

        protected override void DisposePlugIn()
        {

        }

        protected override void SetDistinctInstanceConfig(object settings)
        {
            partialUrl = Agent.EnterpriseSession.Scheme + @"://" + Agent.EnterpriseSession.ServerName + @"/api/dcm/storage/GPI/Invia4DM/Input/";
        }

        protected override void ActivatePlugIn()
        {
            // The watcher watches the exchange folder for created, changed and renamed files and
            // keeps only those that IsInviaXMLFile accepts. It exists before base activation, and
            // the catch below disposes it if registration fails.
            fileWatcher = new PlugInFileWatcher(AppName, Agent, messages, Agent.EnterpriseSession.ServerName, Agent.EnterpriseSession.Scheme, this.exchangeFolderPath, new WatcherChangeTypes[] { WatcherChangeTypes.Renamed, WatcherChangeTypes.Changed, WatcherChangeTypes.Created },
             new ApplicationSpecificFileCheck(this.IsInviaXMLFile), true, this.partialUrl);

            base.ActivatePlugIn();

            // Subscribes the base class's launch handler to the launch message. StopPlugIn removes
            // the same handler with the same message name.
            Agent.MessageHandler.Listen(this.OnLaunchApplicationWithDownloadMessageReceived, "Dcm.ExternalIntegration.LaunchINVIA4DM");

            // Routes the base class's custom launch path to OnInviaLaunch, which queues requests
            // instead of launching directly.
            this.ApplicationCustomlauncher = new ApplicationCustomLaunch(this.OnInviaLaunch);

            // If settings registration or the status send throws, the cache manager and watcher
            // are released and the exception is rethrown, so the caller sees activation fail.
            try
            {
                InviaSettingsSynchronizer.Register(this, base.ContractName, base.InstanceName);
                SendStatus(true);
            }
            catch (Exception ex)
            {
                Trace.TraceError("An error occurred while activating Invia plugin. " + ex?.ToString());

                SendMessageToViewer("An error occurred while activating Invia plugin.");

                this.cacheMgr?.ReleaseManager();
                this.fileWatcher?.Dispose();

                throw;
            }
        }

        /// <summary>
        /// Reports a false status first, then stops the base and unsubscribes. Errors from
        /// unregistering settings are only traced, but the cache release and watcher dispose at the
        /// end sit outside any try.
        /// </summary>
        protected override void StopPlugIn()
        {
            SendStatus(false);

            base.StopPlugIn();

            Agent.MessageHandler.UnListen(this.OnLaunchApplicationWithDownloadMessageReceived, "Dcm.ExternalIntegration.LaunchINVIA4DM");

            try
            {
                InviaSettingsSynchronizer.Unregister(base.ContractName, base.InstanceName);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error disposing Invia Plugin. " + ex?.ToString());
            }

            this.cacheMgr.ReleaseManager();
            this.fileWatcher.Dispose();
        }

        /// <summary>
        /// Invoked when the main study application exits.
        /// </summary>
        protected override void OnManuallyCloseApplication(object sender, EventArgs e)
        {
            try
            {
                // Passing true leaves any running download alone and stops only the Corridor4DM
                // processes. This handler is attached to the main process's Exited event in
                // OnWaitForWindowLaunch.
                StopAllStudyApplication(true);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error occurred in Invia 4DM OnManuallyCloseApplication(). " + ex?.ToString());
                SendMessageToViewer("Error occurred on Invia 4DM OnManuallyCloseApplication()");
            }
        }

        protected override void OnSwitchStudy(string jsonObj)
        {
            try
            {
                // Closing first clears the shared study state, the temp folder and the cache, so
                // OpenStudy starts from an empty state.
                this.OnCloseStudy(jsonObj);
                this.OpenStudy(jsonObj);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error occurred in Invia 4DM OnSwitchStudy(). " + ex?.ToString());
                SendMessageToViewer("Error occurred on Invia 4DM OnSwitchStudy()");
            }
        }

        /// <summary>
        /// Handle the StudyClosed message published by the viewer.
        /// </summary>
        protected override void OnCloseStudy(string jsonObj)
        {
            try
            {
                // The open flag and the study identifier are static state on the base class. The
                // identifier is fetched, cleared and then stored back.
                AnalysisIntegrationPlugin.SetisStudyOpen(false);
                this.canStartApplication = false;
                StudyIdentifier identifier = AnalysisIntegrationPlugin.GetstudyIdentifier();
                identifier.Clear();
                AnalysisIntegrationPlugin.SetstudyIdentifier(identifier);

                this.StopPluginListening();
                this.ClearTempFolder();
                this.cacheMgr.ClearCacheFolder();
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error occurred in Invia 4DM OnCloseStudy(). " + ex?.ToString());
                SendMessageToViewer("Error occurred on Invia 4DM OnCloseStudy()");
            }
        }

        /// <summary>
        /// Invia TmpData folder clear
        /// </summary>
        private bool ClearTempFolder()
        {
            // Deletes the top-level files first, then each subdirectory recursively. An exception
            // stops the work partway, keeps whatever was already deleted, and returns false.
            bool isDeleted = true;

            try
            {
                DirectoryInfo dir = new DirectoryInfo(CVConstants.Invia.InviaDicomDownloadDirectory);
                foreach (FileInfo file in dir.GetFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo subDir in dir.GetDirectories())
                {
                    subDir.Delete(true);
                }

                Trace.TraceInformation("Invia 4DM - TmpData folder cleared");
            }
            catch (Exception ex)
            {
                Trace.TraceError("Invia 4DM - TmpData folder clear failed:" + System.Environment.NewLine + ex?.ToString());
                isDeleted = false;
            }

            return isDeleted;
        }

        /// <summary>
        /// Turns launch JSON into a request and places it in the queue, then tries to start the
        /// head request. A prior request replaces an earlier prior request, or follows the current
        /// one. A current request clears everything else.
        /// </summary>
        public void OnInviaLaunch(string jsonObj)
        {
            // Ignore the launch event if the process is either starting or stopping.
            if (Status == PlugInStatus.Activating || Status == PlugInStatus.Stopping)
                return;

            // A null or empty payload is reported to the trace and the viewer, and nothing is
            // queued.
            if (string.IsNullOrEmpty(jsonObj))
            {
                Trace.TraceError("Aborting launching " + AppName + ". No launch data was provided.");
                SendMessageToViewer("Required information missing to launch " + AppName + " plugin.");
                return;
            }

            // Get the activities that should be launched.
            ImagesRoot root = JsonConvert.DeserializeObject<ImagesRoot>(jsonObj);
            // The queue rules below branch only on IsPriorStudy. Operation records the same
            // choice.
            bool launchPriorStudy = root.Images.IsPriorStudy;

            InviaLaunchRequest request = new InviaLaunchRequest
            {
                Operation = launchPriorStudy ? InviaQueueOperation.LaunchPrior : InviaQueueOperation.LaunchMain,
                StudyUID = root.Images.StudyUID,
                SeriesUID = root.Images.SeriesUID,
                AccesssionNumber = root.Images.AccesssionNumber,
                IsPriorStudy = launchPriorStudy,
                User = root.Images.User,
                Language = root.Images.Language,
                IsInProgress = false,
                IsCompleted = false
            };

            try
            {
                // Case example: with an empty queue the request simply becomes the head. With the
                // queue [current A], a prior request P gives [A, P]. With [current A, prior Q], P
                // gives [A, P].
                if (this.InviaLaunchQueue.IsEmpty)
                {
                    this.InviaLaunchQueue.Enqueue(request);
                }
                else if (request.IsPriorStudy)
                {
                    InviaLaunchRequest queueTopRequest;
                    this.InviaLaunchQueue.TryPeek(out queueTopRequest);

                    if (queueTopRequest.IsPriorStudy)
                    {
                        // There is already a previous study launch request in the queue so this one will wholly replace it.
                        if (queueTopRequest.IsInProgress)
                        {
                            // The overloaded != compares StudyUID, accession number and the prior
                            // flag. "Downloaded" is sent for the stopped retrieve only when the
                            // new request is a different study. Relaunching the same prior study
                            // stops it silently.
                            StopDicomWebRetrieveProcess(queueTopRequest != request);
                        }

                        // Flush the queue and enqueue the new request.
                        this.InviaLaunchQueue = new ConcurrentQueue<InviaLaunchRequest>();
                        this.InviaLaunchQueue.Enqueue(request);
                    }
                    else if (this.InviaLaunchQueue.Count == 1)
                    {
                        // Enqueue the prior study launch for execution after the current study that is already running.
                        this.InviaLaunchQueue.Enqueue(request);
                    }
                    else
                    {
                        // Preserve the current study and place the new prior study launch in 2nd position.
                        this.InviaLaunchQueue = new ConcurrentQueue<InviaLaunchRequest>();
                        this.InviaLaunchQueue.Enqueue(queueTopRequest);
                        this.InviaLaunchQueue.Enqueue(request);
                    }
                }
                else
                {
                    InviaLaunchRequest queueTopRequest;
                    this.InviaLaunchQueue.TryPeek(out queueTopRequest);

                    // This is a request to launch a current study.
                    // Flush the queue and place the launch request at the 1st position on the queue.
                    this.InviaLaunchQueue = new ConcurrentQueue<InviaLaunchRequest>();
                    // The new current request goes in before the stop. MarkRequestCompleted then
                    // peeks this new request, which is not in progress, so it stays unmarked and
                    // LaunchInviaFromQueue can start it.
                    this.InviaLaunchQueue.Enqueue(request);

                    if (queueTopRequest.IsInProgress)
                    {
                        StopDicomWebRetrieveProcess(queueTopRequest != request);
                    }
                }
            }
            catch (Exception ex)
            {
                string allIsLost = "An error occurred while attempting to queue an Invia4DM launch request.";

                Trace.TraceError(allIsLost + " " + ex?.ToString());
                SendMessageToViewer(allIsLost);
            }

            // Runs even when queueing threw, so whatever the queue holds is still tried.
            this.LaunchInviaFromQueue();
        }

        /// <summary>
        /// Runs the post-download work on a new thread instead of the thread that raised the event.
        /// The thread is stored so a stop in the AfterRetrieve state can abort it.
        /// </summary>
        private void OnWebRetrieveExitedThreadStart(object sender, EventArgs e)
        {
            ThreadStart onWebRetrieveExitedThread = () => { this.OnWebRetrieveExited(sender, e); };
            this.OnWebRetrieveExitedThread = new Thread(onWebRetrieveExitedThread);
            // ウィンドウ起動:①
            this.OnWebRetrieveExitedThread.Start();
        }

        private void OnWebRetrieveExited(object sender, EventArgs e)
        {
            // Set first, so a stop arriving during this method aborts this thread instead of the
            // retrieve thread.
            this.DicomWebRetrieveProcessState = DicomWebRetrieveState.AfterRetrieve;

            int exitCode = 0;
            // Read once here. A later launch can overwrite the field, but the status messages and
            // window wait use this copy.
            bool isPriorStudy = this.DicomWebRetrieveProcessPrior;

            try
            {
                // wait up to 5 seconds for the retrieve process to report its exit
                bool idleDetect = false;
                // Exit codes used below: 0 means success, 2 means the process had not exited
                // within 5 seconds, and 3 means reading the process failed. Any nonzero code,
                // including the process's own, takes the failure path.
                DateTime wakeupTime = DateTime.Now;
                while (!this.DicomWebRetrieveProcess.HasExited)
                {
                    if ((DateTime.Now - wakeupTime).TotalSeconds > 5)
                    {
                        idleDetect = true;
                        break;
                    }
                }

                if (idleDetect)
                {
                    exitCode = 2;
                }
                else
                {
                    exitCode = this.DicomWebRetrieveProcess.ExitCode;
                }
            }
            catch (Exception)
            {
                exitCode = 3;
            }
            finally
            {
                // Counts lines of Filelist.txt whatever the outcome, so a failed retrieve still
                // logs a partial download.
                LogFilesDownloaded();
            }

            if (exitCode == 0)
            {
                // attach to the launched Corridor4DM.exe
                try
                {
                    // A current study takes the first Corridor4DM found. For a prior study when
                    // two exist, it takes the one that is not the main process. Example: main Id
                    // 100, running 100 and 200, so the prior process gets 200.
                    Process[] localByName = Process.GetProcessesByName("Corridor4DM");
                    if (localByName.Length > 0)
                    {
                        Process applicationProcess;
                        if (!this.DicomWebRetrieveProcessPrior)
                        {
                            applicationProcess = this.ApplicationProcessMain = localByName[0];
                        }
                        else
                        {
                            if (localByName.Length == 1)
                            {
                                applicationProcess = this.ApplicationProcessPrior = localByName[0];
                            }
                            else
                            {
                                applicationProcess = this.ApplicationProcessPrior = localByName.First(p => p.Id != ApplicationProcessMain.Id);
                            }
                        }

                        // The window wait runs on its own stored thread, so a stop in the
                        // WaitOnWindowLaunch state can abort it.
                        ThreadStart onWaitForWindowLaunchThread = () => { this.OnWaitForWindowLaunch(applicationProcess, isPriorStudy); };
                        this.OnWaitForWindowLaunchThread = new Thread(onWaitForWindowLaunchThread);

                        // ウィンドウ起動:③
                        this.OnWaitForWindowLaunchThread.Start();
                    }
                }
                catch (Exception)
                {
                    string message = "Invia4DM launch Corridor4DM failed or OnWaitForWindowLaunch() start failed.";

                    // Show a message to the user.
                    SendMessage(Agent.I18N.Translate("Invia4DMFileDownloadErrorMessage", message));

                    // send download failed message to RIS.
                    string inviaAppName = isPriorStudy ? "Dcm.ExternalIntegration.INVIA4DMIntegrationPriorStudyDownloadStatus" : "Dcm.ExternalIntegration.INVIA4DMIntegrationCurrentStudyDownloadStatus";
                    // Reports failure for the stage that was running, then kills any Corridor4DM
                    // not recorded as main or prior.
                    Agent.MessageHandler.SendMessageAsync("Failed", inviaAppName);

                    this.StopHangingCorridor4DM();
                }
            }
            else
            {
                string message = "Terminating INVIA 4DM launch. Failed to download a required file.";

                // Trace it, send it to the viewer and display it to the user.
                Trace.TraceError(message);
                SendMessageToViewer(message);
                SendMessage(Agent.I18N.Translate("InviaFileDownloadErrorMessage", message));

                // send download failed message to RIS.
                string inviaAppName = isPriorStudy ? "Dcm.ExternalIntegration.INVIA4DMIntegrationPriorStudyDownloadStatus" : "Dcm.ExternalIntegration.INVIA4DMIntegrationCurrentStudyDownloadStatus";
                Agent.MessageHandler.SendMessageAsync("Failed", inviaAppName);

                // Marks the failed head completed so the queue moves on, and the next call
                // dequeues it and starts the next request.
                this.MarkRequestCompleted();
                this.LaunchInviaFromQueue();
            }
        }

        // ウィンドウ起動:③
        private void OnWaitForWindowLaunch(Process applicationProcess, bool isPriorStudy)
        {
            // Tells an abort apart from other errors. After an abort the stop method sets the
            // state and sends the messages, so the finally must not repeat them.
            bool aborted = false;
            try
            {
                this.DicomWebRetrieveProcessState = DicomWebRetrieveState.WaitOnWindowLaunch;

                // Polls until a main window exists and its title starts with "4DM(Synapse".
                // Refresh is needed because Process caches MainWindowHandle and MainWindowTitle
                // after the first read.
                while (applicationProcess.MainWindowHandle == IntPtr.Zero || !applicationProcess.MainWindowTitle.StartsWith("4DM(Synapse"))
                {
                    applicationProcess.Refresh();
                }

                // Counts the dicom files in the newest timestamped download folder, rather than
                // reading Filelist.txt.
                LogFilesDownloaded(true);

                // Only a current study gets the Exited hook and file watching. A prior study is
                // read-only and produces no results to upload.
                if (!isPriorStudy)
                {
                    applicationProcess.EnableRaisingEvents = true;
                    applicationProcess.Exited += this.OnManuallyCloseApplication;

                    InviaLaunchRequest request;
                    // The head is still the request that was launched, because
                    // MarkRequestCompleted runs only after this.
                    this.InviaLaunchQueue.TryPeek(out request);
                    fileWatcher.StartFileWatching(request.StudyUID, request.AccesssionNumber);
                }

                this.MarkRequestCompleted();
            }
            catch (Exception ex)
            {
                aborted = ex is ThreadAbortException;
                Trace.TraceError("Interruption occurred in Invia 4DM OnWaitForWindowLaunch(). " + ex?.ToString());
                SendMessageToViewer("Interruption occurred on Invia 4DM OnWaitForWindowLaunch(): " + ex.Message);
            }
            finally
            {
                // This runs after an error but not after an abort, whose caller finishes the
                // stop itself. The state returns to Completed, "Downloaded" is reported, and the
                // next queued request is tried.
                if (!aborted)
                {
                    this.DicomWebRetrieveProcessState = DicomWebRetrieveState.Completed;

                    // inform the RIS that the study files have been downloaded
                    string inviaAppName = isPriorStudy ? "Dcm.ExternalIntegration.INVIA4DMIntegrationPriorStudyDownloadStatus" : "Dcm.ExternalIntegration.INVIA4DMIntegrationCurrentStudyDownloadStatus";
                    Agent.MessageHandler.SendMessageAsync("Downloaded", inviaAppName);

                    this.LaunchInviaFromQueue();
                }
            }
        }

        /// <summary>
        /// Starts at most one request at a time. Completed heads are dequeued, and it returns when
        /// the queue is empty or the head is already in progress. Otherwise it launches the head.
        /// </summary>
        private void LaunchInviaFromQueue()
        {
            try
            {
                InviaLaunchRequest launchRequest = null;
                bool inlaunchRequest = false;

                while (!inlaunchRequest)
                {
                    if (this.InviaLaunchQueue.IsEmpty)
                    {
                        return;
                    }
                    this.InviaLaunchQueue.TryPeek(out launchRequest);
                    if (launchRequest.IsCompleted)
                    {
                        this.InviaLaunchQueue.TryDequeue(out launchRequest);
                        continue;
                    }
                    if(launchRequest.IsInProgress)
                    {
                        return;
                    }
                    inlaunchRequest = true;
                }

                // issue launch so start monitoring the study for changes
                if (!launchRequest.IsPriorStudy && !AnalysisIntegrationPlugin.GetisStudyOpen())
                {
                    // Opens study state for a current study when the viewer has none open. The
                    // identifier gets an empty second part.
                    this.TriggerStudyInit(new StudyIdentifier(launchRequest.StudyUID, string.Empty));
                }

                // A current launch replaces the main application. Every launch closes the prior
                // application and any stray Corridor4DM before starting a new download.
                if (!launchRequest.IsPriorStudy)
                {
                    // if Corridor4DM was orphaned by a close shut it down
                    this.StopMainStudyApplication();
                }

                this.StopPriorStudyApplication();
                StopHangingCorridor4DM();

                SendMessageToViewer("Preparing to launch " + AppName + ".");

                // create command line
                string commandLine = this.BuildCommandLineArguments(launchRequest.StudyUID, launchRequest.SeriesUID, launchRequest.Language, launchRequest.User, launchRequest.IsPriorStudy);

                SendMessageToViewer(AppName + ": downloading files.");

                // send start download message to RIS.
                string inviaAppName = launchRequest.IsPriorStudy ? "Dcm.ExternalIntegration.INVIA4DMIntegrationPriorStudyDownloadStatus" : "Dcm.ExternalIntegration.INVIA4DMIntegrationCurrentStudyDownloadStatus";
                // Status messages go to one of two names, prior or current. They move from
                // InProgress to Downloaded or Failed over a request's lifetime.
                Agent.MessageHandler.SendMessageAsync("InProgress", inviaAppName);

                // Stored before the start, because OnWebRetrieveExited and LogFilesDownloaded read
                // these fields after the process exits.
                this.DicomWebRetrieveStudyUID = launchRequest.StudyUID;
                this.DicomWebRetrieveProcessPrior = launchRequest.IsPriorStudy;
                this.DicomWebRetrieveProcess = new Process();

                this.DicomWebRetrieveProcess.StartInfo = new ProcessStartInfo();
                this.DicomWebRetrieveProcess.StartInfo.FileName = this.appPath;
                this.DicomWebRetrieveProcess.StartInfo.Arguments = commandLine;
                // Shell execute is turned off here, because CreateNoWindow is ignored when shell
                // execute is on. EnableRaisingEvents below is required for Exited to fire.
                this.DicomWebRetrieveProcess.StartInfo.UseShellExecute = false;
                this.DicomWebRetrieveProcess.StartInfo.CreateNoWindow = true;

                this.DicomWebRetrieveProcess.EnableRaisingEvents = true;
                this.DicomWebRetrieveProcess.Exited += this.OnWebRetrieveExitedThreadStart;

                // Set before the start, so a LaunchInviaFromQueue call that comes in meanwhile
                // sees the head in progress and returns.
                launchRequest.IsInProgress = true;
                this.DicomWebRetrieveProcessState = DicomWebRetrieveState.Retrieving;
                // The process is started from a stored thread, so a stop in the Retrieving state
                // can abort and join it.
                ThreadStart DicomWebRetrieveThread = () => { this.DicomWebRetrieveProcess.Start(); };
                this.DicomWebRetrieveThread = new Thread(DicomWebRetrieveThread);

                // ウィンドウ起動:②
                this.DicomWebRetrieveThread.Start();

                Trace.TraceInformation("Launching " + this.appPath + " " + commandLine);
            }
            catch (Exception ex)
            {
                string allIsLost = "An error occurred while attempting to launch Invia4DM application via the request queue.";

                Trace.TraceError(allIsLost + " " + ex?.ToString());
                SendMessageToViewer(allIsLost);
            }
        }

        /// <summary>
        /// Only an in-progress head changes. A head that has not been started is left as it is, so
        /// it can still be launched.
        /// </summary>
        private void MarkRequestCompleted()
        {
            InviaLaunchRequest queueTopRequest;
            if (this.InviaLaunchQueue.TryPeek(out queueTopRequest) && queueTopRequest.IsInProgress)
            {
                queueTopRequest.IsInProgress = false;
                queueTopRequest.IsCompleted = true;
            }
        }

        private string BuildCommandLineArguments(string studyUID, string seriesUID, string language, string user, bool isPriorStudy)
        {
            // Build the url
            string scheme = (this.settings.UseSSL.ToLower() == "false") ? "http://" : "https://";
            string url = scheme + this.settings.WadoUrl + ":" + this.settings.WadoPort + @"/wado-rs/studies/" + Uri.EscapeDataString(studyUID);

            if (!string.IsNullOrEmpty(seriesUID))
            {
                // Without a series UID the whole study is requested.
                url += "/series/" + Uri.EscapeDataString(seriesUID);
            }
            url += "?accept=multipart/related;type=application/dicom;transfer-syntax=*";

            int screenLeft = 0;
            int screenTop = 0;
            int screenWidth = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
            int screenHeight = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;

            // The monitor setting counts from 1. An index past the screen count falls back to the
            // primary screen's full bounds, not its working area.
            int monitorIndex = int.Parse(this.monitor);

            if (monitorIndex <= System.Windows.Forms.Screen.AllScreens.Length)
            {
                System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.AllScreens[monitorIndex - 1];
                screenLeft = screen.WorkingArea.Left;
                screenTop = screen.WorkingArea.Top;
                screenWidth = screen.WorkingArea.Width;
                screenHeight = screen.WorkingArea.Height;
            }
            string windowSize = " -top " + screenTop.ToString() + " -left " + screenLeft.ToString() + " -width " + screenWidth.ToString() + " -height " + screenHeight.ToString();

            // Set the language here
            string locale = " -language " + Uri.EscapeDataString(language.Substring(0, 2));

            string optionalArg1 = (isPriorStudy) ? "-readonly" : "";
            // Exactly one of the two optional parts is non-empty. A current study sends its saved,
            // result and XML files to the exchange folder, which the file watcher watches.
            string optionalArg2 = (isPriorStudy) ? "" : "-savedir \"" + this.exchangeFolderPath + "\" -resultdir \"" + this.exchangeFolderPath + "\" -xmldir \"" + this.exchangeFolderPath + "\"";

            return (optionalArg1 + optionalArg2 + " -url \"" + url + "\"" + windowSize + locale);
        }

        protected override void StopApplication(bool onLaunchApplicationWithDownload = false)
        {
            // Unlike OnManuallyCloseApplication, this also stops a running download. It then drops
            // every queued request.
            this.StopAllStudyApplication();

            this.InviaLaunchQueue = new ConcurrentQueue<InviaLaunchRequest>();
        }

        private void StopAllStudyApplication(bool skipDicomWebRetrieve = false)
        {
            // Work inside the semaphore runs one call at a time across every instance, because the
            // semaphore is static.
            stopApplicationLockSemaphore.Wait();

            if (!skipDicomWebRetrieve)
            {
                StopDicomWebRetrieveProcess();
            }

            this.StopMainStudyApplication();
            this.StopPriorStudyApplication();

            stopApplicationLockSemaphore.Release();
        }

        /// <summary>
        /// Acts only when a retrieve stage is running. It marks the head completed, ends the stage
        /// that matches the state, resets to Completed, optionally reports "Downloaded", and kills
        /// any Corridor4DM not recorded as main or prior.
        /// </summary>
        private void StopDicomWebRetrieveProcess(bool issueDownloadedMessage = true)
        {
            try
            {
                if (this.DicomWebRetrieveProcessState != DicomWebRetrieveState.Completed)
                {
                    this.MarkRequestCompleted();

                    if (this.DicomWebRetrieveProcessState == DicomWebRetrieveState.Retrieving)
                    {
                        // The Exited handler is removed before the kill, so killing the process
                        // does not start the post-download thread.
                        this.DicomWebRetrieveProcess.EnableRaisingEvents = false;
                        this.DicomWebRetrieveProcess.Exited -= this.OnWebRetrieveExitedThreadStart;
                        this.DicomWebRetrieveProcess.Kill();
                        this.DicomWebRetrieveThread.Abort();
                        this.DicomWebRetrieveThread.Join();
                    }
                    else if (this.DicomWebRetrieveProcessState == DicomWebRetrieveState.AfterRetrieve)
                    {
                        this.OnWebRetrieveExitedThread.Abort();
                        this.OnWebRetrieveExitedThread.Join();
                    }
                    else if (this.DicomWebRetrieveProcessState == DicomWebRetrieveState.WaitOnWindowLaunch)
                    {
                        // The window wait's finally sees the abort and skips its own messages and
                        // relaunch, so this method sends them.
                        this.OnWaitForWindowLaunchThread.Abort();
                        this.OnWaitForWindowLaunchThread.Join();
                    }

                    this.DicomWebRetrieveProcessState = DicomWebRetrieveState.Completed;

                    string inviaAppName = this.DicomWebRetrieveProcessPrior ? "Dcm.ExternalIntegration.INVIA4DMIntegrationPriorStudyDownloadStatus" : "Dcm.ExternalIntegration.INVIA4DMIntegrationCurrentStudyDownloadStatus";

                    if (issueDownloadedMessage)
                    {
                        Agent.MessageHandler.SendMessageAsync("Downloaded", inviaAppName);
                    }

                    StopHangingCorridor4DM();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error occurred when attempting to stop Invia4DM DicomWebRetrieveProcess." + ex?.ToString());
                SendMessageToViewer("Error occurred when attempting to stop Invia4DM DicomWebRetrieveProcess at " + DateTime.Now.ToString());
            }
        }

        // shutdown Corridor4DM.exe if it was orphaned by an interruption of WaitForWindowLaunch()
        private void StopHangingCorridor4DM()
        {
            // Kills every running Corridor4DM whose Id matches neither recorded process. Example:
            // main 100, prior null, running 100 and 300, so only 300 is killed.
            Process[] allCorridor4DM = Process.GetProcessesByName("Corridor4DM");
            for (int i = 0; i < allCorridor4DM.Length; i++)
            {
                bool excludeMain = (this.ApplicationProcessMain == null || allCorridor4DM[i].Id != this.ApplicationProcessMain.Id);
                bool excludePrior = (this.ApplicationProcessPrior == null || allCorridor4DM[i].Id != this.ApplicationProcessPrior.Id);
                if (!allCorridor4DM[i].HasExited && excludeMain && excludePrior)
                {
                    allCorridor4DM[i].Kill();
                }
            }
        }

        /// <summary>
        /// Asks the main window to close, then waits in 10-second rounds while the count of
        /// top-level files in the download folder keeps falling. For example, counts 50, then 30,
        /// then 30 end the wait on the third round. Any process still running is then killed.
        /// </summary>
        private void StopMainStudyApplication()
        {
            try
            {
                if (this.ApplicationProcessMain != null && !this.ApplicationProcessMain.HasExited)
                {
                    // Make sure we don't happen to receive an OnClose message for 4DM on its shutdown.
                    this.ApplicationProcessMain.EnableRaisingEvents = false;
                    // The Exited handler is removed before closing, so this shutdown does not call
                    // OnManuallyCloseApplication.
                    this.ApplicationProcessMain.Exited -= this.OnManuallyCloseApplication;

                    // CloseMainWindow() then wait for Corridor4DM.exe to exit
                    bool exited;
                    int lastFilterFilesCount = int.MaxValue;

                    this.ApplicationProcessMain.CloseMainWindow();

                    // Wait for Corridor4DM to exit while the TmpData file count keeps shrinking.
                    do
                    {
                        exited = this.ApplicationProcessMain.WaitForExit(10000);
                        if (exited)
                        {
                            break;
                        }

                        DirectoryInfo di = new DirectoryInfo(CVConstants.Invia.InviaDicomDownloadDirectory);
                        int currentFilterFilesCount = di.GetFiles("*", SearchOption.TopDirectoryOnly).Length;

                        // is number of files in the TmpData tree changing?
                        if (currentFilterFilesCount > 0 && currentFilterFilesCount < lastFilterFilesCount)
                        {
                            lastFilterFilesCount = currentFilterFilesCount;

                            // just wait for however long it takes
                            continue;
                        }

                        break;
                    }
                    while (true);

                    if (exited)
                    {
                        SendMessageToViewer(AppName + ": Shutdown has occurred normally at " + DateTime.Now.ToString());
                    }
                    else
                    {
                        SendMessageToViewer(AppName + ": Shutdown has occurred after timeout at " + DateTime.Now.ToString());
                    }
                }

                // Runs even when there is no main process, so the watcher can finish its uploads
                // before the exchange folder is cleaned.
                this.fileWatcher.AllowFinalUploadOnShutDown(this.exchangeFolderPath, AbortExcludeFileDeletes);

                if (this.ApplicationProcessMain != null && !this.ApplicationProcessMain.HasExited)
                {
                    this.ApplicationProcessMain.Kill();
                }

                if (this.ApplicationProcessMain != null)
                {
                    // Close releases the process handle, and the field is cleared so
                    // StopHangingCorridor4DM no longer spares that Id.
                    this.ApplicationProcessMain.Close();
                    this.ApplicationProcessMain = null;
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error occurred when attempting to stop Invia 4DM ApplicationProcessMain. " + ex?.ToString());
                SendMessageToViewer("Error occurred when attempting to stop Invia4DM ApplicationProcessMain at " + DateTime.Now.ToString());
            }
        }

        private void StopPriorStudyApplication()
        {
            try
            {
                // A prior process gets no graceful close. The field is cleared even when the
                // process had already exited.
                if (this.ApplicationProcessPrior != null && !this.ApplicationProcessPrior.HasExited)
                {
                    this.ApplicationProcessPrior.Kill();
                }

                this.ApplicationProcessPrior = null;
            }
            catch (Exception ex)
            {
                Trace.TraceError("Error occurred when attempting to stop Invia 4DM ApplicationProcessPrior. " + ex?.ToString());
                SendMessageToViewer("Error occurred when attempting to stop Invia4DM ApplicationProcessPrior at " + DateTime.Now.ToString());
            }
        }

        /// <summary>
        /// With true, counts "dicom*" files in a millisecond-timestamp subfolder. With false,
        /// counts the lines of Filelist.txt. A count above zero is logged with the study UID and
        /// the user's id, or an empty id when no user info exists.
        /// </summary>
        private void LogFilesDownloaded(bool newerVersion = false)
        {
            int dicomDownloadCount = 0;

            if (newerVersion)
            {
                // The directory name is timestamp in milliseconds
                DirectoryInfo directoryInfo = new DirectoryInfo(CVConstants.Invia.InviaDicomDownloadDirectory);

                DirectoryInfo[] subdirectories = directoryInfo.GetDirectories();

                // Ordinarily there is only one directory containing the DICOMs.
                int numOfDicomDirectories = subdirectories.Length;
                // The previous one is either deleted or may still exists if there was an interruption to stop it prior.
                if (numOfDicomDirectories > 1)
                {
                    long previousDicomDirectoryTimestamp;
                    // A name that does not parse counts as 0. Example: folders "1000" and "2000"
                    // count the second one. In the reverse order nothing is counted, and the error
                    // trace below is written.
                    if (!Int64.TryParse(subdirectories[0].Name, out previousDicomDirectoryTimestamp))
                        previousDicomDirectoryTimestamp = 0;

                    long latestDicomDirectoryTimestamp;
                    if (!Int64.TryParse(subdirectories[1].Name, out latestDicomDirectoryTimestamp))
                        latestDicomDirectoryTimestamp = 0;

                    if (latestDicomDirectoryTimestamp > previousDicomDirectoryTimestamp)
                    {
                        foreach (var file in subdirectories[1].EnumerateFiles("dicom*"))
                        {
                            dicomDownloadCount++;
                        }
                    }
                }
                else if (numOfDicomDirectories > 0)
                {
                    foreach (var file in subdirectories[0].EnumerateFiles("dicom*"))
                    {
                        dicomDownloadCount++;
                    }
                }
            }
            else
            {
                // we'll try Filelist.txt
                var fileListPath = Path.Combine(CVConstants.Invia.InviaDicomDownloadDirectory, Path.GetFileName("Filelist.txt"));

                dicomDownloadCount = File.Exists(fileListPath) ? File.ReadLines(fileListPath).Count() : 0;
            }

            if (dicomDownloadCount > 0)
            {
                var user = (AnalysisIntegrationPlugin.GetstudyUserInfo() == null) ? "" : AnalysisIntegrationPlugin.GetstudyUserInfo().SynapseUserId;
                this.cacheMgr.LogDownloads(this.DicomWebRetrieveStudyUID, dicomDownloadCount, DisplayNameLogging, user);
            }
            else
                Trace.TraceError(AppName + " File download failed or downloaded file count is zero.");
        }

        /// <summary>
        /// Invoked when a new file has been added to the log file path to see if the plugin can handle it.
        /// </summary>
        private bool IsInviaXMLFile(string inFile)
        {
            // Accepts an existing file whose extension is exactly ".xml" (case-sensitive) and
            // whose first two lines together contain "4DM.xsd", such as an XML header followed by
            // a root element that names that schema.
            if (File.Exists(inFile))
            {
                if (Path.GetExtension(inFile) != ".xml")
                {
                    return false;
                }

                using (var fs = new FileStream(inFile, FileMode.Open, FileAccess.Read))
                using (var streamReader = new StreamReader(fs))
                {
                    var xmlline1 = streamReader.ReadLine();

                    // The second line is read only when a first line exists, so a one-line file is
                    // checked on that line alone.
                    if (xmlline1 != null)
                        xmlline1 += streamReader.ReadLine();

                    if (xmlline1 != null && xmlline1.Contains("4DM.xsd"))
                    {
                        return true;
                    }
                }
            }
            // default to false
            return false;
        }

        /// <summary>
        /// Moves from Retrieving to AfterRetrieve to WaitOnWindowLaunch and back to Completed.
        /// Success, failure and stop all end at Completed.
        /// </summary>
        public enum DicomWebRetrieveState
        {
            Completed, // No retrieve or window launch is in progress.
            Retrieving, // DicomWebRetrieve.exe is downloading the study.
            AfterRetrieve, // OnWebRetrieveExited is running.
            WaitOnWindowLaunch, // OnWaitForWindowLaunch is running.
        }

        /// <summary>
        /// OnInviaLaunch sets only LaunchMain or LaunchPrior.
        /// </summary>
        public enum InviaQueueOperation
        {
            LaunchMain,
            LaunchPrior,
            CloseStudies
        }

        /// <summary>
        /// One queued launch. LaunchInviaFromQueue sets IsInProgress, and MarkRequestCompleted
        /// changes it to IsCompleted.
        /// </summary>
        public class InviaLaunchRequest
        {
            public InviaQueueOperation Operation { get; set; }

            public string StudyUID { get; set; }

            public string AccesssionNumber { get; set; }

            public bool IsPriorStudy { get; set; }

            public string Language { get; set; }

            public string User { get; set; }

            public bool IsInProgress { get; set; }

            public bool IsCompleted { get; set; }

            public string SeriesUID { get; set; }

            /// <summary>
            /// Two requests are equal when StudyUID, accession number and the prior flag match.
            /// Series, user, language and progress flags are ignored. OnInviaLaunch uses the !=
            /// form to decide whether a stopped retrieve reports "Downloaded".
            /// </summary>
            public static bool operator ==(InviaLaunchRequest a, InviaLaunchRequest b)
            {
                // If both are null, or both are same instance, return true.
                if (Object.ReferenceEquals(a, b)) { return true; }

                // If one is null, but not both, return false.
                if (((object)a == null) || ((object)b == null)) { return false; }

                // Now we know neither a nor b is null. Compare members.
                if (a.StudyUID == b.StudyUID && a.AccesssionNumber == b.AccesssionNumber && a.IsPriorStudy == b.IsPriorStudy)
                {
                    return true;
                }

                return false;
            }

            public static bool operator !=(InviaLaunchRequest a, InviaLaunchRequest b)
            {
                // If both are null, or both are same instance, return false.
                if (Object.ReferenceEquals(a, b)) { return false; }

                // If one is null, but not both, return true.
                if (((object)a == null) || ((object)b == null)) { return true; }

                // Now we know neither a nor b is null. Compare members.
                if (a.StudyUID == b.StudyUID && a.AccesssionNumber == b.AccesssionNumber && a.IsPriorStudy == b.IsPriorStudy)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// The "Images" object of the launch JSON. Json.NET matches its property names to the JSON
        /// keys.
        /// </summary>
        public class Images
        {
            public string StudyUID { get; set; }

            public bool IsPriorStudy { get; set; }

            public string User { get; set; }

            public string Language { get; set; }

            public string AccesssionNumber { get; set; }

            public string SeriesUID { get; set; }
        }
        /// <summary>
        /// The top-level launch JSON object. It holds the single Images entry that OnInviaLaunch
        /// reads.
        /// </summary>
        public class ImagesRoot
        {
            public Images Images { get; set; }
        }
    }
}
