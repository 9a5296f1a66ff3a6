using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dravonor.Synapse.Helper.Model;

namespace Dravonor.Synapse.Agent.CV.Helpers
{
    abstract class AnalysisIntegrationPlugin : PlugInBase, IPlugIn, IPlugInConfiguration, IPlugInConfigurationSync
    {
        #region Declarations

        protected enum AnalysisIntegrationMessageId
        {
            OpenStudy,
            CloseStudy,
            SwitchStudy,
            StudyActive,
            AnalysisIntegrationActiveCheck,
            LaunchApplicationWithDownload,
            UserLoggedOut
        }

        protected enum LaunchCode
        {
            Launch,
            Relaunch,
            Abort,
            Invalid
        }

        protected class MessagePackage
        {
            /// <summary>
            /// The Synapse agent message id
            /// </summary>
            public AnalysisIntegrationMessageId MessageId { get; set; }

            /// <summary>
            /// The message payload as a JSON string
            /// </summary>
            public string MessagePayload { get; set; }

            /// <summary>
            /// The current active state of this message
            /// </summary>
            private bool MessageActive { get; set; }
        }

        public class CompositeCounts
        {
            /// <summary>
            /// The series UID
            /// </summary>
            public string SeriesUID { get; set; }

            /// <summary>
            /// The number of images in the series
            /// </summary>
            public int Count { get; set; }
        }

        /// <summary>
        /// The delegate for performing all necessary application specific custom launch steps
        /// </summary>
        /// <param name="messagePayload">The launch request payload</param>
        public delegate void ApplicationCustomLaunch(string messagePayload);

        /// <summary>
        /// The delegate for checking whether a media file is valid for the current application
        /// </summary>
        /// <param name="filePath">The media file path to be checked</param>
        /// <returns>True if specified media file type is valid for the current application</returns>
        public delegate bool ApplicationSpecificFileCheck(string filePath);

        /// <summary>
        /// The delegate for application file downloads
        /// </summary>
        /// <param name="jsonObj">Launch request payload</param>
        protected delegate void ApplicationFileDownLoader(string jsonObj);

        /// <summary>
        /// The task handling the queued messages
        /// </summary>
        private Task MessageQueueProcess;

        /// <summary>
        /// Cancellation token source for the message queue task
        /// </summary>
        private CancellationTokenSource queueTokenSource;

        /// <summary>
        /// Cancellation token for the message queue task
        /// </summary>
        private CancellationToken queueToken;

        /// <summary>
        /// The instance of the application launcher delegate for the application specific custom launch
        /// </summary>
        public ApplicationCustomLaunch ApplicationCustomlauncher;

        /// <summary>
        /// Application name to be dynamically used in messages to the viewer
        /// </summary>
        protected string AppName;

        /// <summary>
        /// The exchange folder path value
        /// </summary>
        protected string exchangeFolderPath;

        /// <summary>
        /// The plugin file watcher
        /// </summary>
        protected PlugInFileWatcher fileWatcher;

        /// <summary>
        /// The external application process
        /// </summary>
        protected Process ApplicationProcess;

        /// <summary>
        /// The command line arguments for terminating an external application
        /// </summary>
        protected string AbortCommandLineArgs;

        /// <summary>
        /// The list of files not to delete during the abort file cleanup
        /// </summary>
        protected List<string> AbortExcludeFileDeletes;

        // Registry settings values
        /// <summary>
        /// The executable path
        /// </summary>
        protected string appPath;

        /// <summary>
        /// The monitor
        /// </summary>
        protected string monitor;
        /// <summary>
        /// The license server
        /// </summary>
        protected string licenseServer;
        /// <summary>
        /// The port
        /// </summary>
        protected string port;

        /// <summary>
        /// The study state is static, so every plugin instance derived from this base shares one
        /// open study, user and patient. Each field has its own lock.
        /// </summary>
        private static bool isStudyOpenStatic = false;
        private static StudyIdentifier studyIdentifierStatic = new StudyIdentifier();
        private static StudyUserInfo studyUserInfoStatic = null;
        protected static string studyPatientIdStatic = null;
        protected static string studyPatientNameStatic = null;
        protected static string studyPatientFirstNameStatic = null;
        protected static string studyPatientLastNameStatic = null;
        protected static string studyPatientDOBStatic = null;
        protected static string studyPatientGender = null;
        protected static string studyAccessionNumberStatic = null;
        protected static string studyStudyTimeStamp = null;
        protected static string studyProcedureDescription = null;

        protected ConcurrentQueue<MessagePackage> PluginMessageQueue { get; set; }

        private static readonly object isStudyOpenLock = new object();
        private static readonly object studyIdentifierLock = new object();
        private static readonly object studyUserInfoLock = new object();
        private static readonly object studyPatientInfoLock = new object();

        #region Global Message Handlers

        /// <summary>
        /// Process Open Studies Message
        /// </summary>
        /// <param name="jsonObj">The StudyData.json payload received from the viewer</param>
        protected void OnOpenMessageReceived(string jsonObj)
        {
            MessagePackage message = new MessagePackage
            {
                MessageId = AnalysisIntegrationMessageId.OpenStudy,
                MessagePayload = jsonObj
            };

            PluginMessageQueue.Enqueue(message);
        }

        /// <summary>
        /// Process Close Studies Message
        /// </summary>
        /// <param name="jsonObj">The StudyData.json payload received from the viewer</param>
        protected void OnCloseMessageReceived(string jsonObj)
        {
            MessagePackage message = new MessagePackage
            {
                MessageId = AnalysisIntegrationMessageId.CloseStudy,
                MessagePayload = jsonObj
            };

            PluginMessageQueue.Enqueue(message);
        }

        /// <summary>
        /// Process Switch Studies Message
        /// </summary>
        /// <param name="jsonObj">JSON payload of the new study</param>
        protected void OnSwitchMessageReceived(string jsonObj)
        {
            MessagePackage message = new MessagePackage
            {
                MessageId = AnalysisIntegrationMessageId.SwitchStudy,
                MessagePayload = jsonObj
            };

            PluginMessageQueue.Enqueue(message);
        }

        /// <summary>
        /// Process Active Check Message
        /// </summary>
        /// <param name="jsonObj">JSON payload of the active study from the viewer</param>
        protected void OnActiveCheckMessageReceived(string jsonObj)
        {
            MessagePackage message = new MessagePackage
            {
                MessageId = AnalysisIntegrationMessageId.AnalysisIntegrationActiveCheck,
                MessagePayload = jsonObj
            };

            PluginMessageQueue.Enqueue(message);
        }

        /// <summary>
        /// Process Study Active Message
        /// </summary>
        /// <param name="jsonObj">JSON payload of the new study</param>
        protected void OnStudyActiveMessageReceived(string jsonObj)
        {
            MessagePackage message = new MessagePackage
            {
                MessageId = AnalysisIntegrationMessageId.StudyActive,
                MessagePayload = jsonObj
            };

            PluginMessageQueue.Enqueue(message);
        }

        /// <summary>
        /// Process LaunchApplicationWithDownload Message
        /// </summary>
        /// <param name="jsonObj">JSON payload containing Images segment</param>
        protected void OnLaunchApplicationWithDownloadMessageReceived(string jsonObj)
        {
            MessagePackage message = new MessagePackage
            {
                MessageId = AnalysisIntegrationMessageId.LaunchApplicationWithDownload,
                MessagePayload = jsonObj
            };

            PluginMessageQueue.Enqueue(message);
        }


        /// <summary>
        /// Process UserLoggedOut Message
        /// </summary>
        /// <param name="jsonObj">User credential payload received from the bootstrapper</param>
        protected void OnUserLoggedOutMessageReceived(string jsonObj)
        {
            MessagePackage message = new MessagePackage
            {
                MessageId = AnalysisIntegrationMessageId.UserLoggedOut,
                MessagePayload = jsonObj
            };

            PluginMessageQueue.Enqueue(message);
        }

        /// <summary>
        /// Process the queue
        /// </summary>
        private void ProcessMessageQueue()
        {
            // Each pass takes at most one message and then waits up to 200 ms, so messages are
            // handled one at a time in arrival order. After cancellation the loop keeps running
            // until the queue is empty, so messages queued before shutdown are still processed.
            do
            {
                if (!PluginMessageQueue.IsEmpty)
                {
                    if (PluginMessageQueue.TryDequeue(out MessagePackage messageItemToProcess))
                    {
                        switch (messageItemToProcess.MessageId)
                        {
                            case AnalysisIntegrationMessageId.OpenStudy:
                                {
                                    OnSwitchStudy(messageItemToProcess.MessagePayload);
                                }
                                break;

                            case AnalysisIntegrationMessageId.CloseStudy:
                                {
                                    OnCloseStudy(messageItemToProcess.MessagePayload);
                                }
                                break;

                            case AnalysisIntegrationMessageId.SwitchStudy:
                                {
                                    OnSwitchStudy(messageItemToProcess.MessagePayload);
                                }
                                break;

                            case AnalysisIntegrationMessageId.StudyActive:
                                {
                                    OnStudyActive(messageItemToProcess.MessagePayload);
                                }
                                break;

                            case AnalysisIntegrationMessageId.AnalysisIntegrationActiveCheck:
                                {
                                    OnApplicationActiveCheck(messageItemToProcess.MessagePayload);
                                }
                                break;

                            case AnalysisIntegrationMessageId.LaunchApplicationWithDownload:
                                {
                                    // If a custom launcher was not passed in as an argument theOnLaunchApplicationWithDownload member function of the base class will be used
                                    if (ApplicationCustomlauncher == null)
                                    {
                                        OnLaunchApplicationWithDownload(messageItemToProcess.MessagePayload);
                                        break;
                                    }

                                    // Create a new instance and execute the delegate using the same calling context
                                    ApplicationCustomlauncher(messageItemToProcess.MessagePayload);
                                }
                                break;

                            // Logging out is handled as a study close, which stops the application
                            // and clears the cache.
                            case AnalysisIntegrationMessageId.UserLoggedOut:
                                {
                                    OnCloseStudy(messageItemToProcess.MessagePayload);
                                }
                                break;
                        }
                    }
                }
            } while (!queueToken.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(200))
                || !PluginMessageQueue.IsEmpty);
        }

        /// <summary>
        /// Gets isStudyOpen value
        /// </summary>
        protected static bool GetisStudyOpen()
        {
            lock (isStudyOpenLock)
            {
                return isStudyOpenStatic;
            }
        }

        /// <summary>
        /// Sets isStudyOpen value
        /// </summary>
        protected static void SetisStudyOpen(bool studyOpen)
        {
            lock (isStudyOpenLock)
            {
                isStudyOpenStatic = studyOpen;
            }
        }

        /// <summary>
        /// Gets studyIdentifier value
        /// </summary>
        protected static StudyIdentifier GetstudyIdentifier()
        {
            lock (studyIdentifierLock)
            {
                return studyIdentifierStatic;
            }
        }

        /// <summary>
        /// Sets studyIdentifier value
        /// </summary>
        protected static void SetstudyIdentifier(StudyIdentifier identifier)
        {
            lock (studyIdentifierLock)
            {
                studyIdentifierStatic = identifier;
            }
        }

        /// <summary>
        /// Gets studyUserInfo value
        /// </summary>
        protected static StudyUserInfo GetstudyUserInfo()
        {
            lock (studyUserInfoLock)
            {
                return studyUserInfoStatic;
            }
        }

        /// <summary>
        /// Sets studyUserInfo value
        /// </summary>
        protected static void SetstudyUserInfo(StudyUserInfo userInfo)
        {
            lock (studyUserInfoLock)
            {
                studyUserInfoStatic = userInfo;
            }
        }

        /// <summary>
        /// Sets the Patient Demographic info value
        /// </summary>
        protected static void SetStudyPatientInfo(StudyInfo studyInfo)
        {
            lock (studyPatientInfoLock)
            {
                studyPatientIdStatic = studyInfo.InternalPatientID;
                studyPatientNameStatic = studyInfo.FullName;
                studyPatientDOBStatic = studyInfo.DOB;
                studyPatientGender = studyInfo.Gender;
                studyAccessionNumberStatic = studyInfo.AccessionNumber;
                studyPatientFirstNameStatic = studyInfo.FirstName;
                studyPatientLastNameStatic = studyInfo.LastName;
                studyStudyTimeStamp = studyInfo.StudyTimeStamp;
                studyProcedureDescription = studyInfo.ProcedureDescription;
            }
        }

        /// <summary>
        /// Sets the Extended Patient Demographic info value
        /// </summary>
        protected static void SetStudyPatientInfoEx(PatientInfoData patientInfo)
        {
            // This updates only the fields that patient info carries. Name, birth date, accession
            // number and the study fields keep their previous values for the same patient and are
            // cleared when the patient changes.
            lock (studyPatientInfoLock)
            {
                if (studyPatientIdStatic != patientInfo.InternalPatientID)
                {
                    studyPatientNameStatic = null;
                    studyPatientDOBStatic = null;
                    studyAccessionNumberStatic = null;
                    studyStudyTimeStamp = null;
                    studyProcedureDescription = null;
                }
                studyPatientIdStatic = patientInfo.InternalPatientID;
                studyPatientGender = patientInfo.Gender;
                studyPatientFirstNameStatic = patientInfo.FirstName;
                studyPatientLastNameStatic = patientInfo.LastName;
            }
        }
        #endregion

        /// <summary>
        /// The default application path
        /// </summary>
        protected readonly string DefaultExePath;

        /// <summary>
        /// The default monitor the application should run on
        /// </summary>
        protected readonly string DefaultMonitorValue;



        private bool suppressToastCancel;

        /// <summary>
        /// The background task launching an application or downloading files
        /// </summary>
        private Task LaunchApplicationDownloaderTask;

        /// <summary>
        /// This is the token source for the task
        /// </summary>
        protected CancellationTokenSource tokenSource;

        /// <summary>
        /// This is the task token
        /// </summary>
        protected CancellationToken token;

        /// <summary>
        /// The method for application specific file downloads
        /// </summary>
        protected ApplicationFileDownLoader ApplicationDownloaderMethod;

        /// <summary>
        /// The messages delegates
        /// </summary>
        protected MessageDelegate messages;

        /// <summary>
        /// The settings
        /// </summary>
        protected AnalysisIntegrationInstanceSettings settings;

        /// <summary>
        /// The cache manager
        /// </summary>
        protected CacheManager cacheMgr;

        /// <summary>
        /// The cache path
        /// </summary>
        protected string cachePath;

        /// <summary>
        /// Whether the application may be started
        /// </summary>
        protected bool canStartApplication;

        /// <summary>
        /// The plugin is initialized
        /// </summary>
        protected bool isPluginInitialized;

        /// <summary>
        /// The initialization status message
        /// </summary>
        protected string pluginInitializationStatus;

        /// <summary>
        /// The update the modality indicator
        /// </summary>
        protected bool UpdateModality;

        #endregion



        // All plugins need to implement the routines below; they are sufficiently different they cannot be overridden as all the containers would then need to be built
        /// <summary>
        /// Sets the distinct instance configuration.
        /// </summary>
        /// <param name="settings">The settings.</param>
        protected abstract void SetDistinctInstanceConfig(object settings);

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="AnalysisIntegrationPlugin" /> class.
        /// </summary>
        /// <param name="agent">The agent.</param>
        /// <param name="instanceName">The instance name.</param>
        /// <param name="appName">The application name.</param>
        /// <param name="defaultExePath">The default application path.</param>
        /// <param name="defaultMonitorValue">The default monitor the application should run on.</param>
        public AnalysisIntegrationPlugin(IAgent agent, string instanceName, string appName, string exchangeFolderPathName, string defaultExePath, 
                                         string defaultMonitorValue, string abortCommandLineArgs, List<string> abortExcludeFileDeletes)
            : base(agent, instanceName)
        {
            try
            {
                AppName = appName;
                // The exchange folder sits under local app data in Synapse, in a subfolder named
                // by the subclass.
                exchangeFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Synapse", exchangeFolderPathName);
                DefaultExePath = defaultExePath;
                DefaultMonitorValue = defaultMonitorValue;

                AbortCommandLineArgs = abortCommandLineArgs;
                AbortExcludeFileDeletes = abortExcludeFileDeletes;

                UpdateModality = false;

                messages = new MessageDelegate
                {
                    // Messages from primary methods
                    SendMessageToDesktopAgent = SendMessageToAgent,
                    SendMessageToViewer = SendMessageToViewer,
                };

                ApplicationProcess = null;
                LaunchApplicationDownloaderTask = null;
                tokenSource = null;
                suppressToastCancel = false;

                ApplicationCustomlauncher = null;
            }
            catch (Exception exception)
            {
                // Construction errors are only traced, so a partly built instance can still be
                // used.
                Trace.TraceError("Error creating " + InstanceName + " - " + appName + " Plugin instance. " + exception);
            }
        }

        #endregion


        #region Plugin Configuration

        /// <summary>
        /// Called when [activate plug in].
        /// </summary>
        protected override void ActivatePlugIn()
        {
            GetRegistryValues();
            string[] files;

            try
            {
                // Matching the file name as a search pattern also accepts a wildcard program path.
                // A missing directory is logged and treated as no match.
                files = Directory.GetFiles(Path.GetDirectoryName(appPath), Path.GetFileName(appPath));
            }
            catch (Exception exception)
            {
                files = new string[0];
                Status = PlugInStatus.Error;
                Trace.TraceError("Error looking for " + DisplayName + " application. " + exception);
            }

            // Verify the viewer is installed
            if (File.Exists(appPath) || files.Length > 0)
            {
                Trace.TraceInformation(DisplayName + " Initialized.");
                isPluginInitialized = true;
            }
            else
            {
                Trace.TraceInformation(DisplayName + " application not found.");
                isPluginInitialized = false;
                pluginInitializationStatus = "Application not found.";
            }

            cachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Synapse", "CVCache");
            cacheMgr = CacheManager.GetInstance(Agent, cachePath, GetType().Name);

            // The cache manager is set up even on failure. Throwing here stops activation before
            // the queue and listeners exist.
            if (!isPluginInitialized)
            {
                // Application not found on a Distributed Desktop
                SendMessageToViewer(pluginInitializationStatus);
                throw new Exception(pluginInitializationStatus);
            }

            // The queue and its task must exist before the handlers below start enqueuing into
            // PluginMessageQueue.
            PluginMessageQueue = new ConcurrentQueue<MessagePackage>();
            queueTokenSource = new CancellationTokenSource();
            queueToken = queueTokenSource.Token;

            MessageQueueProcess = Task.Run(() => ProcessMessageQueue(), queueToken);

            Agent.MessageHandler.Listen(OnOpenMessageReceived,  "Dcm.ExternalIntegration.OpenStudies");
            Agent.MessageHandler.Listen(OnCloseMessageReceived,  "Dcm.ExternalIntegration.CloseStudies");
            Agent.MessageHandler.Listen(OnSwitchMessageReceived,  "Dcm.ExternalIntegration.SwitchStudies");
            Agent.MessageHandler.Listen(OnActiveCheckMessageReceived,  "Dcm.ExternalIntegration.AnalysisIntegrationActiveCheck");
            Agent.MessageHandler.Listen(OnUserLoggedOutMessageReceived,  "sso.user.loggedout");
            
        }


        /// <summary>
        /// Gets the registry values.
        /// </summary>
        protected virtual void GetRegistryValues()
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns);
            if (key != null)
                using (key)
                {
                    RegistryKey plugInKey = key.CreateSubKey(Name);
                    if (plugInKey != null)
                        using (plugInKey)
                        {
                            // CreateSubKey makes the key if it is absent. The current value serves
                            // as the default, so a missing value keeps appPath and monitor
                            // unchanged.
                            appPath = plugInKey.GetValue("Program", appPath).ToString();
                            monitor = plugInKey.GetValue("Monitor", monitor).ToString();
                            plugInKey.Close();
                        }

                    key.Close();
                }
        }


        protected override void StopPlugIn()
        {
            //Skip listening routines if none were established
            if (isPluginInitialized)
            {
                // Upload retries are paused while the queue task and listeners shut down, and
                // resumed afterwards.
                fileWatcher?.PauseUploadRetry();

                // The queue task is cancelled and waited on before unsubscribing. It drains any
                // pending messages first, so this can block while a close or download finishes.
                queueTokenSource.Cancel();
                MessageQueueProcess.Wait();

                StopPluginListening();

                Agent.MessageHandler.UnListen(OnOpenMessageReceived,  "Dcm.ExternalIntegration.OpenStudies");
                Agent.MessageHandler.UnListen(OnCloseMessageReceived,  "Dcm.ExternalIntegration.CloseStudies");
                Agent.MessageHandler.UnListen(OnSwitchMessageReceived,  "Dcm.ExternalIntegration.SwitchStudies");
                Agent.MessageHandler.UnListen(OnActiveCheckMessageReceived,  "Dcm.ExternalIntegration.AnalysisIntegrationActiveCheck");
                Agent.MessageHandler.UnListen(OnUserLoggedOutMessageReceived,  "sso.user.loggedout");

                fileWatcher?.ResumeUploadRetry();
            }

            // The exchange folder is cleared even when the plugin never initialized.
            ClearExchangeFolder();
        }

        #endregion

        #region Lifecycle redirection

        public void Update()
        {
            // Update internal settings once new ones come in
            GetLocalSettings();
        }

        public void SetInstanceConfig(object settings)
        {
            this.settings = (AnalysisIntegrationInstanceSettings)settings;

            // These are provisional values. GetLocalSettings below replaces them with registry
            // values where present.
            appPath = (this.settings.AppPath) ?? DefaultExePath;
            monitor = (this.settings.Monitor) ?? DefaultMonitorValue;

            GetLocalSettings();
            SetDistinctInstanceConfig(settings);
        }

        protected virtual void GetLocalSettings()
        {
            string path = null;
            string mn = null;
            RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeys.PlugIns, true);

            if (key != null)
                using (key)
                {
                    RegistryKey plugInKey = key.OpenSubKey(Name);
                    if (plugInKey != null)
                        using (plugInKey)
                        {
                            path = (string)plugInKey.GetValue("Program");
                            mn = (string)plugInKey.GetValue("Monitor");
                            plugInKey.Close();
                        }

                    key.Close();
                }

            // A monitor stored in the registry is left alone here. Only when it is absent do the
            // settings and then the default apply.
            if (string.IsNullOrEmpty(mn))
            {
                if (string.IsNullOrEmpty(settings.Monitor))
                    monitor = DefaultMonitorValue;
                else
                    monitor = settings.Monitor;
            }


            // The path is chosen in order of priority: the registry Program value, then the
            // instance settings, then the default path.
            if (!string.IsNullOrWhiteSpace(path))
                appPath = path;
            else if (!string.IsNullOrWhiteSpace(settings.AppPath))
                appPath = settings.AppPath;
            else
                appPath = DefaultExePath;
        }

        #endregion


        #region Plugin Messages

        /// <summary>
        /// Sends the message to viewer.
        /// </summary>
        /// <param name="message">The message.</param>
        protected void SendMessageToViewer(string message)
        {
            //This sends a popup message to the viewer
            Agent.MessageHandler.SendMessageAsync(message, "Dcm.ExternalIntegration.DisplayUserAlert");
        }


        /// <summary>
        /// Sends the message to agent.
        /// </summary>
        /// <param name="message">The message.</param>
        protected  void SendMessageToAgent(string message)
        {
            SendMessage(Agent.I18N.Translate(message, message));
        }


        /// <summary>
        /// Clears exchange folder of all files and subfolders
        /// </summary>
        protected bool ClearExchangeFolder()
        {
            bool  retVal = true;

            try
            {
                // Delete direct files in the exchange folder
                string[] exchangeFiles = Directory.GetFiles(exchangeFolderPath);

                foreach (string file in exchangeFiles)
                {
                    File.Delete(file);
                }

                // Delete any subdirectories and their contents
                DirectoryInfo info = new DirectoryInfo(exchangeFolderPath);
                // Subfolder files are deleted one by one before the recursive delete. Any single
                // failure ends the clear and returns false.
                foreach (DirectoryInfo dir in info.GetDirectories())
                {
                    foreach (FileInfo file in dir.GetFiles()) file.Delete();
                    dir.Delete(true);
                }

            }
            catch (Exception exception)
            {
                Trace.TraceError("Error clearing " + DisplayName + " exchange folder. " + exception);
                retVal = false;
            }

            return retVal;
        }


        /// <summary>
        /// Called when [manually close application].
        /// </summary>
        /// <param name="onLaunchApplicationWithDownload">if true then don't send a stop notification (default is false)</param>
        protected virtual void StopApplication(bool onLaunchApplicationWithDownload = false)
        {
            try
            {
                if ((ApplicationProcess != null) && !ApplicationProcess.HasExited)
                {
                    Process cleanupProcess;

                    if (AbortCommandLineArgs != null)
                    {
                        // StartInfo provides run configuration settings for the process
                        ProcessStartInfo abortinfo = new ProcessStartInfo(appPath, AbortCommandLineArgs);
                        cleanupProcess = Process.Start(abortinfo);
                    }
                    else
                    {
                        ApplicationProcess.CloseMainWindow();
                        cleanupProcess = ApplicationProcess;
                    }


                    // The wait is on the abort-command process when AbortCommandLineArgs is set,
                    // otherwise on the application itself after its main window is asked to close.
                    // The limit is 10 seconds.
                    if (cleanupProcess.WaitForExit(CVConstants.AnalysisIntegrationShutdownTimeOut))
                    {
                        SendMessageToViewer(AppName + ": Shutdown has occurred normally at " + DateTime.Now.ToString());
                    }
                    else
                    {
                        SendMessageToViewer(AppName + ": Shutdown has failed on timeout at " + DateTime.Now.ToString());
                    }

                }

                // Give plugins a chance to clean up any final files in the exchange directory
                fileWatcher?.AllowFinalUploadOnShutDown(exchangeFolderPath, AbortExcludeFileDeletes);

                // Fail safe if application did not get closed
                if ((ApplicationProcess != null) && !ApplicationProcess.HasExited)
                {
                    ApplicationProcess.Kill();
                }

                if (ApplicationProcess != null)
                {
                    ApplicationProcess.Close();
                    ApplicationProcess = null;
                }
            }
            catch (Exception exception)
            {
                Trace.TraceError("Error occurred when attempting to stop " + DisplayName + ". " + exception);

                SendMessageToViewer("Error occurred when attempting to stop " + DisplayName + " at " + DateTime.Now.ToString());                
            }
        }


        /// <summary>
        /// Stops the launch application task.
        /// </summary>
        /// <param name="reLaunching">if set to <c>true</c> then re-saunching capability is taken into account for closing file watchers.</param>
        protected void StopLaunchApplicationTask(bool reLaunching = false)
        {
            // This is set before the wait so the cancelled download sees the flag. It is always
            // reset to false afterwards.
            suppressToastCancel = reLaunching;

            try
            {

                if ((LaunchApplicationDownloaderTask != null) && !LaunchApplicationDownloaderTask.IsCompleted)
                {
                    // This will stop any in-progress file transfer too
                    SendMessageToViewer("Aborting " + AppName + " in-progress file download...");
                    tokenSource.Cancel();
                    // This blocks until the download task notices the token. Called from the queue
                    // task, it holds up all later messages until then.
                    LaunchApplicationDownloaderTask.Wait();
                    SendMessageToViewer(AppName + " in-progress file download terminated.");
                }

                LaunchApplicationDownloaderTask = null;
                tokenSource = null;
                suppressToastCancel = false;
            }
            catch (Exception exception)
            {
                Trace.TraceError("Error occurred when attempting to stop Launch" + DisplayName + "Task. " + exception);
            }
        }


        protected void StopPluginListening()
        {
            try
            {
                StopLaunchApplicationTask();
                StopApplication();

                fileWatcher?.StopPlugInFileWatcherThread();
                fileWatcher?.StopFileWatching();
            }
            catch (Exception exception)
            {
                Trace.TraceError("Error stopping " + DisplayName + " Plugin. " + exception);
            }
        }


        private void StartPluginListening(string[] excludeFiles)
        {
            try
            {
                if (!Directory.Exists(exchangeFolderPath))
                {
                    Directory.CreateDirectory(exchangeFolderPath);
                }

                fileWatcher.StartPlugInFileWatcherThread(excludeFiles);
            }
            catch (Exception exception)
            {
                SendMessageToViewer("An error occured while starting " + DisplayName + " plugin listening.");
                Trace.TraceError("Error starting " + DisplayName + " Plugin. " + exception);
            }
        }

        /// <summary>
        /// Checks to see if a launching of the application can occur at this time
        /// </summary>
        /// <param name="newStudyUID"></param>
        /// <returns></returns>
        protected LaunchCode CanLaunchIntegration(string newStudyUID)
        {
            // The result depends on three cases. A blank UID gives Invalid. No open study gives
            // Launch. The same study already open (case-insensitive match) gives Relaunch. Any
            // other open study gives Abort.
            if (string.IsNullOrWhiteSpace(newStudyUID))
            {
                return LaunchCode.Invalid;
            }

            if (!GetisStudyOpen())
            {
                return LaunchCode.Launch;
            }

            if (string.Compare(GetstudyIdentifier().StudyInstanceId, newStudyUID, true) == 0)
            {
                return LaunchCode.Relaunch;
            }

            return LaunchCode.Abort;

        }

        /// <summary>
        /// Perform all necessary processing when instructed to open a study
        /// </summary>
        /// <param name="studyData">The SOP instances to OPEN</param>
        protected void OpenStudy(string studyData)
        {
            try
            {
                // Only the first study in the payload is used. An empty list throws and is logged
                // below.
                StudyData sd = JsonConvert.DeserializeObject<StudyData>(studyData);

                // save off some of this for logging
                SetstudyUserInfo(sd.UserInfo);

                // save off some patient demographic values for overlays, etc.
                SetStudyPatientInfo(sd.Studies[0]);

                // basic init to get plugin ready
                TriggerStudyInit(new StudyIdentifier(sd.Studies[0].StudyId, sd.Studies[0].DataSource));
            }
            catch (Exception exception)
            {
                Trace.TraceError($"{DisplayName} - Failed to process open study message: {studyData}. {exception}");
            }
        }

        /// <summary>
        /// The identifier and open flag are set before the watcher starts, so launch checks already
        /// see the new study.
        /// </summary>
        protected void TriggerStudyInit(StudyIdentifier newStudyIdentifier)
        {
            // Setting study Id
            SetstudyIdentifier(newStudyIdentifier);

            // Setting study status
            SetisStudyOpen(true);

            // Logging Start Plugin Listening For Change Request
            StartPluginListening(AbortExcludeFileDeletes.ToArray());

            // seed the file watcher
            fileWatcher.SetStudyIdentifier(newStudyIdentifier);
        }

        /// <summary>
        /// Process the new active study request (as part of a Switch request from viewer)
        /// </summary>
        /// <param name="studyInfo">The new active study information as a JSON structure</param>
        protected void ChangeStudy(string studyInfo)
        {
            // The payload is parsed before closing, so a malformed payload leaves the current
            // study untouched.
            StudyIdentifier identifier = JsonConvert.DeserializeObject<StudyIdentifier>(studyInfo);

            // Close the current version of the app
            OnCloseStudy(string.Empty);

            // Open for the the new study
            TriggerStudyInit(identifier);
        }


        /// <summary>
        /// Answers the viewer's active check and opens or changes to the given study
        /// </summary>
        protected virtual void OnApplicationActiveCheck(string studyInfo)
        {
            try
            {
                if (isPluginInitialized)
                {
                    dynamic response = new ExpandoObject();
                    response.Name = AppName;

                    string statusUpdate = JsonConvert.SerializeObject(response);
                    Agent.MessageHandler.SendMessageAsync(statusUpdate, "Dcm.ExternalIntegration.AnalysisIntegrationActiveResponse");

                    if (!string.IsNullOrWhiteSpace(studyInfo))
                    {
                        StudyIdentifier newUID = JsonConvert.DeserializeObject<StudyIdentifier>(studyInfo);

                        // An active check can open a study when none is open. It can also switch
                        // to a different study the viewer moved to without sending a close.
                        if (!GetisStudyOpen())
                        {
                            TriggerStudyInit(newUID);
                        }
                        // case where viewer changes study without closing study first
                        else if (GetstudyIdentifier().StudyInstanceId != newUID.StudyInstanceId)
                        {
                            ChangeStudy(studyInfo);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Trace.TraceError("Error while processing " + DisplayName + " OnApplicationActiveCheck(). " + exception);
            }
        }

        /// <summary>
        /// Sends the Status to desktop agent
        /// </summary>
        /// <param name="online">if set to <c>true</c> [online].</param>
        protected void SendStatus(bool online)
        {
            string statusUpdate = JsonConvert.SerializeObject(FormatStatus(online));
            Agent.SendStatus(statusUpdate, StatusScope.Single);
        }

        /// <summary>
        /// Gets the plug in status information.
        /// </summary>
        /// <returns>
        /// Plugin Status as an ExternalIntegrationComponentStatus object.
        /// </returns>
        protected override object GetPlugInStatusInfo()
        {
            // A plugin that never initialized reports no status at all.
            if (!isPluginInitialized) return null;
            bool online = Status == PlugInStatus.Ready || Status == PlugInStatus.NotReady;
            return FormatStatus(online);
        }

        /// <summary>
        /// Formats this plugins status update
        /// </summary>
        /// <param name="online">if set to <c>true</c> [online].</param>
        /// <returns></returns>
        private object FormatStatus(bool online)
        {
            return new ExternalIntegrationComponentStatus
            {
                InstanceName = InstanceName,
                Name = AppName,
                Type = "CLINICAL_APP",
                Online = isPluginInitialized && online,
                Modalities = settings.Modality,
                SeriesModalities = settings.SeriesModalities,
                ProcedureCodes = settings.ProcedureCodes,
                Analysis = true
            };
        }


        protected virtual void OnManuallyCloseApplication(object sender, EventArgs e)
        {
            try
            {
                StopLaunchApplicationTask();

                // The application exited on its own, so only the reference is dropped here.
                // StopApplication would otherwise try to close it again.
                ApplicationProcess = null;
            }
            catch (Exception exception)
            {
                Trace.TraceError("Error while processing " + DisplayName + " OnManuallyCloseApplication(). " + exception);
            }
        }


        /// <summary>
        /// Process Switch Study Message
        /// </summary>
        /// <param name="jsonObj">The new study values</param>
        protected virtual void OnSwitchStudy(string jsonObj)
        {
            try
            {
                // A switch is always a full close followed by an open of the new payload. An
                // OpenStudy message also takes this path, so any study that is already open is
                // closed first.
                OnCloseStudy(jsonObj);
                OpenStudy(jsonObj);
            }
            catch (Exception exception)
            {
                Trace.TraceError("Error while processing " + DisplayName + " OnSwitchStudy(). " + exception);
            }
        }

        protected virtual void OnCloseStudy(string jsonObj)
        {
            try
            {
                // The study is marked closed before listeners stop, so CanLaunchIntegration stops
                // matching the old UID. The shared identifier is cleared in place rather than
                // replaced.
                SetisStudyOpen(false);
                canStartApplication = false;

                StudyIdentifier id = GetstudyIdentifier();
                id.Clear();
                SetstudyIdentifier(id);
                StopPluginListening();

                // The cache is emptied only after StopPluginListening has cancelled any download
                // that could still be writing into it.
                cacheMgr.ClearCacheFolder();
            }
            catch (Exception exception)
            {
                Trace.TraceError("Error while processing " + DisplayName + " OnCloseStudy(). " + exception);
            }
        }

        /// <summary>
        /// Process Study Active Message
        /// </summary>
        /// <param name="jsonObj">The new study values</param>
        protected virtual void OnStudyActive(string jsonObj)
        {
        }


        /// <summary>
        /// Launches the application and includes any necessary file downloads from Synapse
        /// </summary>
        /// <param name="jsonObj">Incoming JSON payload containing Images segment.</param>
        protected void OnLaunchApplicationWithDownload(string jsonObj)
        {
            // Launch requests arriving after the plugin has stopped or closed are ignored.
            if ((Status == PlugInStatus.Stopped) || (Status == PlugInStatus.Disposed))
            {
                return;
            }

            try
            {
                if (ApplicationDownloaderMethod != null)
                {
                    // By definition, at this point the application is not running so just stop any existing file downloads
                    StopLaunchApplicationTask(true);

                    // Close any previous running versions of the app
                    StopApplication(true);

                    // A fresh token source is created for each launch because
                    // StopLaunchApplicationTask nulls the old one. The shared token field is what
                    // the downloader checks in its loop.
                    tokenSource = new CancellationTokenSource();
                    token = tokenSource.Token;
                    suppressToastCancel = false;

                    LaunchApplicationDownloaderTask = Task.Run(() => ApplicationDownloaderMethod(jsonObj));
                }
            }
            catch (Exception exception)
            {
                Trace.TraceError("Error while processing " + DisplayName + " OnLaunchApplicationWithDownload(). " + exception);
            }
        }

        #endregion

        #region Plugin Processing

        /// <summary>
        /// This returns null on any abort or failure, after sending "Failed" or "Downloaded" to
        /// errorMessageId. On success it returns the data with a map from each cached file to its
        /// image.
        /// </summary>
        public Tuple<LaunchIntegrationData, Dictionary<string, LaunchIntegrationImage>> ApplicationDownloaderInitialize(string jsonObj, 
                                                               string errorMessageId, bool usesCompositeFiles = false, 
                                                               string  SrSubDirectory = null)
            {
                if (string.IsNullOrEmpty(jsonObj))
                {
                    string message = string.Format($"Aborting launch of {DisplayName}. No launch data was provided.");

                    Trace.TraceError(message);
                    SendMessageToViewer(message);

                    SendMessage(string.Format(Agent.I18N.Translate("PluginNoLaunchDataErrorMessage", "Aborting launch of {0}. No launch data was provided."), DisplayName));
                    Agent.MessageHandler.SendMessageAsync("Failed", errorMessageId);
                    return null;
                }

                // This is set before validation. A later close clears it to stop the download
                // loop.
                canStartApplication = true;
                LaunchIntegrationData transferData = JsonConvert.DeserializeObject<LaunchIntegrationData>(jsonObj);

                // Images[0] is read without a check, so an empty image list throws here, before
                // any failure message is sent.
                string newStudyUID = transferData.Images[0].StudyUID;
                string priorStudyUID = "";

                string activeUserName = "";

                // First, see if new launch is supported concurrently
                // OR if new study is occurring
                LaunchCode status = CanLaunchIntegration(newStudyUID);

                switch (status)
                {
                    // Only Abort reaches the default branch: a different study is already open.
                    default:
                        {
                            string message = String.Format($"{DisplayName} is currently open with a different study. Aborting launch.");
                            Trace.TraceError(message);
                            SendMessageToViewer(message);

                            SendMessage(string.Format(Agent.I18N.Translate("StudyAlreadyOpenErrorMessage", "{0} is currently open with a different study. Aborting launch."),
                                                    DisplayName));

                            Agent.MessageHandler.SendMessageAsync("Failed", errorMessageId);
                            return null;
                        }
                    case LaunchCode.Invalid:
                        {
                            string message = String.Format($"Invalid launch data. Terminating {DisplayName} launch.");
                            Trace.TraceError(message);
                            SendMessageToViewer(message);

                            SendMessage(String.Format(Agent.I18N.Translate("InvalidLaunchErrorMessage", "Invalid launch data. Terminating {0} launch."),DisplayName));

                            Agent.MessageHandler.SendMessageAsync("Failed", errorMessageId);
                            return null;
                        }

                    case LaunchCode.Relaunch:
                        {
                            // There is no need to redo the study init
                            break;
                        }

                    // Launch is only returned while no study is open. The repeat check guards
                    // against a study being opened by the queue between the two calls.
                    case LaunchCode.Launch:
                        {
                            // need to trigger the study init to get plug in started and ready to go
                            if (!GetisStudyOpen())
                            {
                                this.TriggerStudyInit(new StudyIdentifier(newStudyUID, string.Empty));
                            }
                            break;
                        }
                }


                // save off the patient demographics for overlays, etc.
                if (transferData.PatientInfo != null)
                {
                    SetStudyPatientInfoEx(transferData.PatientInfo);
                }



                // Actual downloading of data begins here
                SendMessageToViewer("Preparing to launch " + AppName + ".");


                // Set the instance count of the files within the image list
                transferData.Images = transferData.Images.OrderBy(i => i.SeriesUID).ToList();
                Dictionary<string, LaunchIntegrationImage> imageFiles = new Dictionary<string, LaunchIntegrationImage>();
                Dictionary<string, LaunchIntegrationImage> priorImageFiles = new Dictionary<string, LaunchIntegrationImage>();
                int numberOfImages = transferData.Images.Count;

                // Alter download processing if composite file downloads are being used   
                List<CompositeCounts> compositeCountList = new List<CompositeCounts>();
                if (usesCompositeFiles)
                {
                    compositeCountList = transferData.Images
                                                     .GroupBy(x => x.SeriesUID)
                                                     .Select(grp => new CompositeCounts
                                                     {
                                                         SeriesUID = grp.Key,
                                                         Count = grp.Count(),
                                                     })
                                                     .ToList();

                    // Composite downloads keep only the first image of each series, because one
                    // cached composite file covers the whole series. The per-series totals are
                    // counted first for the progress text. For example, 3 images in series A and 2
                    // in series B leave 2 downloads, reported as containing 3 and 2 files.
                    transferData.Images = transferData.Images
                                       .GroupBy(x => x.SeriesUID)
                                       .Select(y => y.First()).ToList();

                    cacheMgr.InitializeCompositeDownload(AppName);
                }


                // Used to optimize download directory path.
                if (SrSubDirectory != null)
                {
                    cacheMgr.InitializeSrFileFolder(SrSubDirectory);
                }

                // Get the actual images!
                int numberOfCachedFiles = transferData.Images.Count;
                bool modalityReset = false;

                foreach (var item in transferData.Images.Select((image, index) => new { index, image }))
                {
                    // Test to see if user aborted study load
                    if (token.IsCancellationRequested)
                    {
                        if (!suppressToastCancel)
                        {
                            Agent.MessageHandler.SendMessageAsync("Downloaded", errorMessageId);
                        }
                        return null;
                    }

                    // OnCloseStudy clears canStartApplication. The loop then stops downloading but
                    // still falls through to logging, clearing the exchange folder and returning
                    // the partial result.
                    if (!canStartApplication)
                    {
                        break;
                    }

                    LaunchIntegrationImage img = item.image;

                    // Display progress messages to the viewer
                    if (usesCompositeFiles)
                    {
                        int itemCount = compositeCountList.Find(f => f.SeriesUID == item.image.SeriesUID).Count;

                        SendMessageToViewer(AppName + ": Downloading composite file " + (item.index + 1).ToString() +
                            " of " + numberOfCachedFiles.ToString() + " containing " + itemCount.ToString() + " files");
                        Agent.MessageHandler.SendMessageAsync("InProgress", errorMessageId);
                    }
                    else
                    {
                        SendMessageToViewer(AppName + ": Downloading file " + (item.index + 1).ToString() + " of " + numberOfImages.ToString());
                        Agent.MessageHandler.SendMessageAsync("InProgress", errorMessageId);
                    }

                    // Go retrieve the image data

                    // SOPInstanceID value can be or is null if standardized composite files are used (error condition if standardized composite files are used and SOPInstanceID is actually used)
                    string sopInstanceUID = (!usesCompositeFiles) ? img.SOPInstanceUID : "";

                    bool result = cacheMgr.GetImageFile(img.StudyUID, img.SeriesUID, 
                                                                      sopInstanceUID, img.SOPClassUID, 
                                                                      token, AppName, out List<string> cfFileNames, SrSubDirectory);

                    // some composite files do not contain image data, i.e. in the case of RDSR files they only contain report info
                    // so you might end up with 0 files in the download list
                    if (cfFileNames.Count == 0)
                    {
                        if (result)
                        {
                            if (!suppressToastCancel)
                            {
                                Agent.MessageHandler.SendMessageAsync("Downloaded", errorMessageId);
                            }
                        }
                        else
                        {
                            string message = string.Format($"Terminating {DisplayName} launch. Failed to download a required file.");

                            Trace.TraceError(message);
                            SendMessageToViewer(message);

                            SendMessage(string.Format(Agent.I18N.Translate("PluginFileDownloadErrorMessage", "Terminating {0} launch. Failed to download a required file."), DisplayName));
                            Agent.MessageHandler.SendMessageAsync("Failed", errorMessageId);
                        }

                        return null;
                    }


                    // Create transfer list with added composite file logic: note that there should not be multiple studies/series for a composite download load case
                    foreach (var cfFileName in cfFileNames)
                    {
                        // Composite image files do not contain image header data, so in this case you must infer the modality from the first valid file of the set
                        if ((UpdateModality) && !(modalityReset))
                        {
                            bool returnStatus = AccuSoft.ImageTransport.ITLib.GetModalityOfImage(cfFileName, out string modality);

                            if ((returnStatus) && (modality != "SR") && modality != ("OT"))
                            {
                                fileWatcher.SetNewModality(modality);
                                modalityReset = true;
                            }
                        }

                        // Files from the launched study and files from any other study are kept in
                        // separate dictionaries so each study's download count can be logged under
                        // its own UID.
                        if (newStudyUID.Equals(img.StudyUID))
                        {
                            imageFiles.Add(cfFileName, img);
                        }
                        else
                        {
                            // Only the first other study UID is recorded. All non-matching files
                            // are logged under it, so several prior studies would be counted as
                            // one.
                            if (priorStudyUID.Length == 0)
                            {
                                priorStudyUID = img.StudyUID;
                            }
                            // Dictionary.Add throws on a duplicate cached filename, and that
                            // exception is not caught inside this method.
                            priorImageFiles.Add(cfFileName, img);
                        }
                    }
                } // foreach

                // do diagnostic logging for downloaded file counts
                if ((imageFiles.Count > 0) || (priorImageFiles.Count > 0))
                {
                    // get the active user id in effect for this transaction
                    activeUserName = (GetstudyUserInfo() == null) ? "" : GetstudyUserInfo().SynapseUserId;
                }

                if (imageFiles.Count > 0)
                {
                    cacheMgr.LogDownloads(newStudyUID, imageFiles.Count, DisplayNameLogging, activeUserName);
                }

                if (priorImageFiles.Count > 0)
                {
                    cacheMgr.LogDownloads(priorStudyUID, priorImageFiles.Count, DisplayNameLogging, activeUserName);
                    // Prior-study files are merged into the returned map after logging.
                    // ToDictionary throws if a filename appears in both maps.
                    imageFiles = imageFiles.Concat(priorImageFiles)
                        .ToDictionary(x => x.Key, x => x.Value);
                }

                // The exchange folder is emptied after the download and before the application
                // launches. If it cannot be emptied, the launch is refused.
                if (!ClearExchangeFolder())
                {
                    string message = string.Format($"Terminating {DisplayName} launch. ClearExchangeFolder failed.");

                    Trace.TraceError(message);
                    SendMessageToViewer(message);

                    SendMessage(string.Format(Agent.I18N.Translate("PluginFileDownloadClearFailedMessage", "Terminating {0} launch.  ClearExchangeFolder failed."), DisplayName));
                    Agent.MessageHandler.SendMessageAsync("Failed", errorMessageId);
                    return null;
                }

                // For composite file transfers, the entire incoming dictionary is being updated with the cached filename instead of the source filepath
                if (!suppressToastCancel)
                {
                    Agent.MessageHandler.SendMessageAsync("Downloaded", errorMessageId);
                }

                return new Tuple<LaunchIntegrationData, Dictionary<string, LaunchIntegrationImage>>(transferData, imageFiles);
            }


            #endregion

        }
        }
