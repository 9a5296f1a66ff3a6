/*
 * Hosts a dictation-application integration as an agent plug-in. It wraps the RadWhereCom COM
 * object behind guarded properties, starts and stops the external dictation process, and routes
 * agent messages (open, dictate and close studies, comparisons, dissociation, login status,
 * z-position, image transfer, single sign-on logout) to handlers. ActivatePlugIn registers those
 * handlers and StopPlugIn removes them. SetInstanceConfig has to run before ActivatePlugIn,
 * because activation reads settings.Modality, ProcedureCodes and ImageStatusFolder from the
 * settings it stores. Property reads and writes on RadWhereCom go through
 * SafelyAccessRadWhereProperty, which yields defaults when the process is absent or not
 * initialized. A WMI process watcher and a 3-second accession timer run in the background between
 * activation and stop.
 */
namespace Dravonor.Synapse.Agent.PowerScribe
{
    using Commissure.PACSConnector;
    using Dravonor.Synapse.Agent.PlugIn;
    using Dravonor.Synapse.Agent.PlugIn.Interfaces;
    using Dravonor.Synapse.Agent.PlugIn.Models;
    using Dravonor.Synapse.Agent.PowerScribe.Interfaces;
    using Dravonor.Synapse.Agent.PowerScribe.Models;
    using Dravonor.Synapse.Helper;
    using Dravonor.Synapse.Helper.Model;
    using Newtonsoft.Json;
    using Nuance.RadWhere;
    using System;
    using System.ComponentModel.Composition;
    using System.Linq;
    using System.Diagnostics;
    using System.IO;
    using System.Management;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Xml.Serialization;
    using System.Collections.Concurrent;
    using System.Runtime.Remoting.Channels.Tcp;
    using System.Runtime.Remoting.Channels;

    [PlugInContract("PowerScribe")]
    partial class PowerScribePlugIn : TemplatePlugInBase, IPlugIn, IPlugInConfiguration, IPlugInConfigurationSync, Interfaces.IFileWatcher
    {
        private TcpChannel _channel;
        object openReportLock = new object();
        object subscribedLock = new object();
        object subscribedLockEx = new object();
        /// <summary>
        /// COM wrapper created in ActivatePlugIn. Property access in this class goes through
        /// SafelyAccessRadWhereProperty, while the Stop and Login calls are wrapped in
        /// MonitorAction.
        /// </summary>
        private Commissure.PACSConnector.RadWhereCOM RadWhereCom { get; set; }
        /// <summary>
        /// Set to null on every pass of the termination loop in StopPlugIn.
        /// </summary>
        private Nuance.RadWhere.IRadWhere RadWhere { get; set; }
        private ReportOpenedEventWrapper reportOpenedWrapper;
        private string internalPatientID = string.Empty;
        private string closingAccNumber = string.Empty;
        /// <summary>
        /// Backing value for initSuccess. It holds 0 or 1 and is touched only through Interlocked
        /// calls, so every thread sees a consistent flag.
        /// </summary>
        private long interlockInitSuccess;
        private int reportId = -1;
        private int reportCloseDelayMs = 1000;
        /// <summary>
        /// Lifecycle flags. StopPlugIn reads and changes them under radWhereInitLock to decide
        /// whether a stop is needed or must wait for a start in progress.
        /// </summary>
        private bool starting;
        private bool started;
        private bool stopping;
        private bool stopped;
        /// <summary>
        /// Set false by the constructor and true by StopPlugIn under radWhereInitLock.
        /// </summary>
        private bool stopPluginInvoked;
        private string imageTransferRequestId = string.Empty;
        private object imageTransferRequestIdLock = new object();
        private object imageTransferRequestMonitor = new object();
        private bool autoLaunchOnStartup = true;
        /// <summary>
        /// Set true in StopPlugIn just before the no-accession status is sent.
        /// </summary>
        private bool offlineSent;

        /// <summary>
        /// Indicates if plugin is subscribed to RadWhere events.
        /// </summary>
        private bool subscribed;

        /// <summary>
        /// Indicates if RadWhere is subscribed to the Extended RadWhere events.
        /// </summary>
        bool subscribedEx;

        /// <summary>
        /// Object to synchronize lock access to AlwaysOnTop property.
        /// </summary>
        private object _AlwaysOnTopLock = new object();

        /// <summary>
        /// Object to synchronize lock access to Minimized property.
        /// </summary>
        private object _MinimizedLock = new object();

        /// <summary>
        /// Object to synchronize lock access to Visible property.
        /// </summary>
        private object _VisibleLock = new object();

        /// <summary>
        /// Object to synchronize lock access to RestrictedSession property.
        /// </summary>
        private object _RestrictedSessionLock = new object();

        /// <summary>
        /// Object to synchronize lock access to RestrictedWorkflow property.
        /// </summary>
        private object _RestrictedWorkflowLock = new object();

        /// <summary>
        /// PowerScribe instance settings.
        /// </summary>
        PowerScribeInstanceSettings settings = null;

        /// <summary>
        /// PowerScribe study data for the last close/update study request.
        /// </summary>
        StudyData currentStudyData;

        /// <summary>
        /// Site name in which the last close/update study request was performed.
        /// </summary>
        string currentSite;

        /// <summary>
        /// Timer to periodically send the accession number to the workstation.
        /// </summary>
        Timer accessionTimer;
        bool closeReportInvoked;
        bool openReportInvoked;
        /// <summary>
        /// Refreshed by Update through GetPortalConnection. InitiateLogin uses its user and
        /// password when useRadPortalCredentials is set.
        /// </summary>
        RadPortalConnection radPortalconnection = null;

        /// <summary>
        /// Gets the current accession number recieved by RadWhere.
        /// </summary>
        string AccessionNumbers
        {
            // Stays null, and therefore returns empty, when the process is missing, initSuccess is
            // false or the COM read throws. Callers can test it with IsNullOrWhiteSpace only.
            get
            {
                string accessionNumbers = null;
                SafelyAccessRadWhereProperty("AccessionNumbers", () => 
                {
                    accessionNumbers = RadWhereCom.AccessionNumbers;
                });

                return accessionNumbers ?? string.Empty;
            }
        }

        /// <summary>
        /// These three fields drive AccessionTimerCallback's choice of which identifier to send
        /// when RIS order IDs are enabled.
        /// </summary>
        bool isDatasourceRISIDEnable;
        string ackAccessionNumber = null;
        string ackRISOrderID = null;

        /// <summary>
        /// Gets or sets an indication of whether RadWhere is drawn above of other windows.
        /// </summary>
        bool AlwaysOnTop
        {
            // The lock serializes reads and writes of this one property across threads. The getter
            // yields false whenever the COM object can't be reached.
            get
            {
                bool returnValue = false;
                lock (_AlwaysOnTopLock)
                {
                    SafelyAccessRadWhereProperty("AlwaysOnTop", () => 
                    {
                        returnValue = RadWhereCom.AlwaysOnTop;
                    });
                }
                return returnValue;
            }
            // Update writes this only when the registry value differs from the current one.
            set
            {
                lock (_AlwaysOnTopLock)
                {
                    SafelyAccessRadWhereProperty("AlwaysOnTop", () =>
                    {
                        RadWhereCom.AlwaysOnTop = value;
                    });
                }
            }
        }

        string uniqueID; //unique ID of examination
        string MRN;

        /// <summary>
        /// Gets an indication of whether there is a user logged into RadWhere.
        /// </summary>
        bool LoggedIn
        {
            // Yields false both when no user is logged in and when the property can't be read.
            get
            {
                bool returnValue = false;
                SafelyAccessRadWhereProperty("LoggedIn", () =>
                {
                    returnValue = RadWhereCom.LoggedIn;
                });
                return returnValue;
            }
        }
        bool pluginSupportsImageTransfer;
        bool workstationSupportsImageTransfer;
        bool isMRNEnable;

        /// <summary>
        /// Timer used while waiting for imagess to transfer.
        /// </summary>
        private Timer imageTransferTimer;
        /// <summary>
        /// Reset to false on each activation.
        /// </summary>
        private bool pacsUserLoggOut = false;

        /// <summary>
        /// Gets the current username logged in to RadWhere.
        /// </summary>
        string UserName
        {
            get
            {
                string userName = null;
                SafelyAccessRadWhereProperty("Username", () =>
                {
                    userName = RadWhereCom.Username;
                });

                return userName ?? string.Empty;
            }
        }
        /// <summary>
        /// Passed to CloseReport when StopPlugIn closes an open report.
        /// </summary>
        DictationUserType userType = DictationUserType.Unknown;

        /// <summary>
        /// Gets or sets an indication of whether RadWhere has been minimized.
        /// </summary>
        bool Minimized
        {
            get
            {
                bool returnValue = false;
                lock (_MinimizedLock)
                {
                    SafelyAccessRadWhereProperty("Minimized", () =>
                    {
                        returnValue = RadWhereCom.Minimized;
                    });
                }
                return returnValue;
            }
            set
            {
                lock (_MinimizedLock)
                {
                    SafelyAccessRadWhereProperty("Minimized", () =>
                    {
                        RadWhereCom.Minimized = value;
                    });
                }
            }
        }

        /// <summary>
        /// Gets or sets an indication of whether RadWhere is visible.
        /// </summary>
        bool Visible
        {
            get
            {
                bool returnValue = false;
                lock (_VisibleLock)
                {
                    SafelyAccessRadWhereProperty("Visible", () =>
                    {
                        returnValue = RadWhereCom.Visible;
                    });
                }
                return returnValue;
            }
            set
            {
                lock (_VisibleLock)
                {
                    SafelyAccessRadWhereProperty("Visible", () =>
                    {
                        RadWhereCom.Visible = value;
                    });
                }
            }
        }


        /// <summary>
        /// Gets the site name of the workstation site.
        /// </summary>
        string SiteName
        {
            get
            {
                string siteName = null;
                SafelyAccessRadWhereProperty("SiteName", () =>
                {
                    siteName = RadWhereCom.SiteName;
                });

                return siteName ?? string.Empty;
            }
        }
        bool useRadPortalCredentials;
        /// <summary>
        /// Gets or sets an indication of whether RestrictedSession is enabled.
        /// </summary>
        bool RestrictedSession
        {
            get
            {
                //RestrictedSession property get/set requires PS 360 version 6.5.51.0
                if (PowerScribeVersion >= RestrictedMinVersion)
                {
                    bool returnValue = false;
                    lock (_RestrictedSessionLock)
                    {
                        SafelyAccessRadWhereProperty("RestrictedSession", () =>
                        {
                            returnValue = RadWhereCom.RestrictedSession;
                        });
                    }
                    return returnValue;
                }
                else
                {
                    Trace.TraceWarning("The current version of PowerScribe does not support RestrictedSession property.");
                    return false;
                }
            }
            // Below the minimum version the write is dropped and only a warning is logged.
            set
            {
                if (PowerScribeVersion >= RestrictedMinVersion)
                {
                    lock (_RestrictedSessionLock)
                    {
                        SafelyAccessRadWhereProperty("RestrictedSession", () =>
                        {
                            RadWhereCom.RestrictedSession = value;
                        });
                    }
                }
                else
                {
                    Trace.TraceWarning("The current version of PowerScribe does not support RestrictedSession property.");
                }
            }
        }

        /// <summary>
        /// Gets or sets an indication of whether RestrictedWorkflow is enabled.
        /// </summary>
        bool RestrictedWorkflow
        {
            // Same version gate and lock pattern as RestrictedSession, with its own lock object.
            get
            {
                //RestrictedWorkflow property get/set requires PS 360 version 6.5.51.0
                if (PowerScribeVersion >= RestrictedMinVersion)
                {
                    bool returnValue = false;
                    lock (_RestrictedWorkflowLock)
                    {
                        SafelyAccessRadWhereProperty("RestrictedWorkflow", () =>
                        {
                            returnValue = RadWhereCom.RestrictedWorkflow;
                        });
                    }
                    return returnValue;
                }
                else
                {
                    Trace.TraceWarning("The current version of PowerScribe does not support RestrictedWorkflow property.");
                    return false;
                }
            }
            // Below the minimum version the write is dropped with a warning.
            set
            {
                if (PowerScribeVersion >= RestrictedMinVersion)
                {
                    lock (_RestrictedWorkflowLock)
                    {
                        SafelyAccessRadWhereProperty("RestrictedWorkflow", () =>
                        {
                            RadWhereCom.RestrictedWorkflow = value;
                        });
                    }
                }
                else
                {
                    Trace.TraceWarning("The current version of PowerScribe does not support RestrictedWorkflow property.");
                }
            }
        }

        /// <summary>
        /// CompareExchange only flips between 0 and 1, so setting true when the flag is already 1
        /// leaves it unchanged. Interlocked.Read keeps the 64-bit read atomic even in a 32-bit
        /// process.
        /// </summary>
        public bool initSuccess
        {
            get { return Convert.ToBoolean(Interlocked.Read(ref interlockInitSuccess)); }
            set
            {
                if (value)
                    Interlocked.CompareExchange(ref interlockInitSuccess, 1, 0);
                else
                    Interlocked.CompareExchange(ref interlockInitSuccess, 0, 1);
            }
        }

        /// <summary>
        /// Minimum version of PowerScribe which supports RestrictedSession and RestrictedWorkflow properties.
        /// </summary>
        Version RestrictedMinVersion = new Version("6.5.51.0");

        /// <summary>
        /// Created in ActivatePlugIn. StopProcessWatch disposes it and nulls it under
        /// processWatchObh.
        /// </summary>
        Dravonor.Synapse.Helper.ProcessManagement.Watcher processWatcher;
        object customFieldsLock = new object();
        object radWhereInitLock = new object();
        object processWatchObh = new object();
        /// <summary>
        /// Backing value for psTerminated, using the same 0/1 Interlocked pattern as
        /// interlockInitSuccess.
        /// </summary>
        private long psTerminatedRef = 0;
        /// <summary>
        /// Set true immediately before RadWhereCom.Terminate is called in StopPlugIn.
        /// </summary>
        private bool terminateInvoked;
        /// <summary>
        /// Filled by GetPowerScribeVersion during activation. It gates the RestrictedSession and
        /// RestrictedWorkflow properties.
        /// </summary>
        Version PowerScribeVersion;
        object closeStudyMonitor = new object();
        /// <summary>
        /// Created only when both image folders exist and pass VerifyFolderPermission. It stays
        /// null otherwise, which is why the callers use ?. on it.
        /// </summary>
        FileWatcher fileListener;
        object saveReportMonitor = new object();
        object terminationMonitor = new object();
        System.Threading.Timer radWhereTimer;
        System.Threading.Timer saveReportTimer;
        bool psTerminated
        {
            get { return Convert.ToBoolean(Interlocked.Read(ref psTerminatedRef)); }
            set
            {
                if (value)
                    Interlocked.CompareExchange(ref psTerminatedRef, 1, 0);
                else
                    Interlocked.CompareExchange(ref psTerminatedRef, 0, 1);
            }
        }
        /// <summary>
        /// Importing constructor used by the composition container. It clears the stop and offline
        /// flags and the lifecycle flags, so a new instance starts out not started.
        /// </summary>
        [ImportingConstructor()]
        public PowerScribePlugIn(IAgent agent, string instanceName)
            : base(agent, instanceName, null)
        {
            this.stopPluginInvoked = offlineSent = false;
            this.ResetStartCycle();
        }
        /// <summary>
        /// Called at construction and at the end of StopPlugIn under radWhereInitLock. Clearing
        /// every flag here lets a later activation start again from scratch.
        /// </summary>
        private void ResetStartCycle()
        {
            this.initSuccess = false;
            this.starting = false;
            this.stopping = false;
            this.started = false;
            this.stopped = false;
        }
        /// <summary>
        /// Invokes action only when a dictation process is found and initSuccess is true. When the
        /// process is present but not initialized, it logs a warning and skips the action. Any
        /// exception from the action, including COM failures, is logged and swallowed, so callers
        /// keep their default values. The process lookup runs on every property access.
        /// </summary>
        private void SafelyAccessRadWhereProperty(string propertyName, Action action)
        {
            try
            {
                if (GetPowerScribeProcess() != null)
                {
                    if (initSuccess)
                        action.Invoke();
                    else
                        Trace.TraceWarning("SafelyAccessRadWhereProperty(" + propertyName + "), RadWhereCom PowerScribe component unable to access RadWhereCom." + propertyName + " property because RadWhereCom is not initialized yet.");
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("PowerScribe threw an exception while accessing " + propertyName + " property.\r\n " + e.Message);
            }
        }

        /// <summary>
        /// Tries three process names in order and keeps the first name that yields any process. It
        /// returns element 0 of that set only if it hasn't exited. For example, with no match on
        /// the first name and two on the second, it returns the first of those two, or null if that
        /// one has exited.
        /// </summary>
        private Process GetPowerScribeProcess()
        {
            Process[] proc = Process.GetProcessesByName("Nuance.PowerScribe360");
            if (!proc.Any())
            {
                proc = Process.GetProcessesByName("Nuance.PowerScribeOne");
            }
            if (!proc.Any())
            {
                proc = Process.GetProcessesByName("Nuance.PSOne");
            }

            if (proc.Any() && !proc[0].HasExited)
            {
                return proc[0];
            }

            return null;
        }

        private void GetPowerScribeVersion()
        {
            // Reads the registered in-process server entry for a fixed COM class ID. The CodeBase
            // value is a file URI, so the prefix is stripped to get a local path, and that DLL's
            // file version is read. A missing subkey or value makes this throw, which propagates
            // out of ActivatePlugIn.
            using (var CLSID = GetCLSID("{1A11DFA2-B0B8-44B8-832B-F685447E7CE0}"))
            using (var InprocServer32 = CLSID.OpenSubKey("InprocServer32"))
            {
                var dllPath = InprocServer32.GetValue(Dravonor.Synapse.Agent.Helper.RegistryValues.PlugIn.PowerScribe.CodeBase)
                    .ToString().Replace("file:///", "");
                PowerScribeVersion = Win32.FileVersion.GetFileVersion(dllPath);
            }
        }
        /// <summary>
        /// Stores the instance settings and normalizes both image folders. It decides
        /// image-transfer support, clears stale image files, registers templates and reads the
        /// report-close delay and the auto-launch flag.
        /// </summary>
        public void SetInstanceConfig(object settings)
        {
            this.settings = (PowerScribeInstanceSettings)settings;
            // Appends a trailing backslash so later path concatenation works; "C:\img" becomes
            // "C:\img\". Empty or null folders are left as they are.
            if (!String.IsNullOrEmpty(this.settings.ImageFolder) && !this.settings.ImageFolder.EndsWith("\\"))
            {
                this.settings.ImageFolder = this.settings.ImageFolder + "\\";
            }
            if (!String.IsNullOrEmpty(this.settings.ImageStatusFolder) && !this.settings.ImageStatusFolder.EndsWith("\\"))
            {
                this.settings.ImageStatusFolder = this.settings.ImageStatusFolder + "\\";
            }
            // pluginSupportsImageTransfer needs only both folders configured.
            // workstationSupportsImageTransfer also needs both to exist and to pass the
            // write-permission check.
            if (!String.IsNullOrEmpty(this.settings.ImageFolder) && !String.IsNullOrEmpty(this.settings.ImageStatusFolder))
            {
                this.pluginSupportsImageTransfer = true;
                if (Directory.Exists(this.settings.ImageFolder) && Directory.Exists(this.settings.ImageStatusFolder) && this.VerifyFolderPermission(this.settings.ImageFolder) && this.VerifyFolderPermission(this.settings.ImageStatusFolder))
                {
                    // GetFiles without options lists only top-level files, so subfolders and their
                    // contents are not deleted.
                    DirectoryInfo di = new DirectoryInfo(this.settings.ImageFolder);
                    foreach (FileInfo file in di.GetFiles())
                    {
                        file.Delete();
                    }
                    DirectoryInfo di2 = new DirectoryInfo(this.settings.ImageStatusFolder);
                    foreach (FileInfo file in di2.GetFiles())
                    {
                        file.Delete();
                    }
                    this.workstationSupportsImageTransfer = true;
                    fileListener = new FileWatcher();
                }
            }

            // Templates for the OpenStudy action get StudyData as their model type. Every other
            // action gets SetComparisonInfo.
            foreach (var template in this.settings.Templates)
                this.AddTemplate(new Dravonor.Synapse.Agent.PlugIn.RazorTemplate()
                {
                    Name = template.Name,
                    Action = template.Action,
                    TemplateSource = template.RazorTemplate,
                    ModelType = template.Action == Dravonor.Synapse.Helper.Model.TemplateType.OpenStudy ? typeof(StudyData) : typeof(SetComparisonInfo)
                });
            this.GetReportCloseDelayMs();
            // The value read here becomes the baseline that Update compares against to detect the
            // setting being turned on.
            this.autoLaunchOnStartup = GetAutoLaunchOnStartupFromRegistry(this.Agent, this.Name);
        }

        /// <summary>
        /// Builds a permission set holding only write access to the folder. It returns false when
        /// that set is not a subset of the current AppDomain's granted permission set.
        /// </summary>
        private bool VerifyFolderPermission(string folder)
        {
            bool hasPermission = true;
            System.Security.PermissionSet permSet = new System.Security.PermissionSet(System.Security.Permissions.PermissionState.None);
            System.Security.Permissions.FileIOPermission writePermission = new System.Security.Permissions.FileIOPermission(
            System.Security.Permissions.FileIOPermissionAccess.Write, folder);
            permSet.AddPermission(writePermission);


            if (!permSet.IsSubsetOf(AppDomain.CurrentDomain.PermissionSet))
            {
                hasPermission = false;
            }
            return hasPermission;
        }

        /// <summary>
        /// Called when SynapseAgent starts this plugin.
        /// </summary>
        protected override void ActivatePlugIn()
        {
            // Throws a localized exception when the prerequisite assembly is absent, so none of
            // the activation steps below run.
            if (!PreRequisiteExists("\\Microsoft.NET\\assembly\\GAC_MSIL\\Nuance.IRadWhere", "Nuance.IRadWhere*.dll"))
            {
                throw new Exception(this.Agent.I18N.Translate("IRadWhereNotInstalled", "Nuance IRadWhere does not seem to be installed"));
            }

            // The version must be read before any RestrictedSession or RestrictedWorkflow access,
            // because those properties compare against it.
            GetPowerScribeVersion();
            
            // Process start and end events are handed to ProcessStarted and ProcessEnded, which
            // run their work on the thread pool.
            processWatcher = new Dravonor.Synapse.Helper.ProcessManagement.Watcher(NuanceProcesses.FileNames);
            processWatcher.WatchForProcessStart(ProcessStarted);
            processWatcher.WatchForProcessEnd(ProcessEnded);

            // The error count returned here is checked after Update to set the Error status.
            var compileTimeErrors = this.CompileTemplates();

            // Created before TryStartRadWhere, because the property accessors and the start path
            // use this object.
            RadWhereCom = new RadWhereCOM();

            pacsUserLoggOut = false;

            // Starts only when auto-launch is on. Otherwise Update can start it later if the
            // registry setting is switched on.
            if (this.autoLaunchOnStartup)
                this.TryStartRadWhere(false);

            this.SubscribeEvents();

            // The five ExternalIntegration listeners are filtered by the configured modality and
            // procedure codes, while the DictationAPI and sso listeners are not. Each Listen has a
            // matching UnListen in StopPlugIn.
            Agent.MessageHandler.Listen(
                this.OnOpenStudies,
                "Dcm.ExternalIntegration.OpenStudies",
                this.settings.Modality,
                this.settings.ProcedureCodes
                );

            Agent.MessageHandler.Listen(
                this.OnDictateStudies,
                "Dcm.ExternalIntegration.DictateStudies",
                this.settings.Modality,
                this.settings.ProcedureCodes
                );

            Agent.MessageHandler.Listen(
                this.OnCloseStudies,
                "Dcm.ExternalIntegration.CloseStudies",
                this.settings.Modality,
                this.settings.ProcedureCodes
                );

            Agent.MessageHandler.Listen(
                this.OnSetComparisons,
                "Dcm.ExternalIntegration.SetComparisons",
                this.settings.Modality,
                this.settings.ProcedureCodes
                );

            Agent.MessageHandler.Listen(
                this.OnDissociateOrders,
                "Dcm.ExternalIntegration.DissociateOrders",
                this.settings.Modality,
                this.settings.ProcedureCodes
                );

            Agent.MessageHandler.Listen(
                this.OnUserLoggedInStatusRequest,
                "Dcm.DictationAPI.UserLoggedInStatusRequest");

            Agent.MessageHandler.Listen(
                this.OnSetZPosition,
                "Dcm.DictationAPI.SetZPosition");

            Agent.MessageHandler.Listen(
                this.OnImageTransferRequest,
                "Dcm.DictationAPI.PowerScribe.ImageTransfer");

            Agent.MessageHandler.Listen(
                this.OnPacsUserLoggedOut,
               "sso.user.loggedout");

            ((IMessageTraceFilter)Agent.MessageHandler).AddLimitedTraceKey("Dcm.DictationAPI.AccessionNumbers");

            // Update if there are compile time errors.
            if (compileTimeErrors > 0)
            {
                // Adds one generic localized detail per template exception; the exception text
                // itself is not shown.
                foreach (var ex in this.TemplateException)
                    this.AddStatusDetail(Agent.I18N.Translate("Unexpected", "An unexpected error occured and was logged."));
                this.Status = PlugIn.Models.PlugInStatus.Error;
            }

            // Update loads radPortalconnection from the registry, and the connection check below
            // depends on that value.
            this.Update();

            // Templates need a valid RadPortal connection, so having templates without one marks
            // the plug-in as Error.
            if (this.Templates.Any() && !this.IsRadPortalConnectionValid(this.radPortalconnection))
            {
                this.AddStatusDetail(string.Format(Agent.I18N.Translate("RadPortalConnectionMissing", "Valid templates are specified, but the RadPortal connection is not properly set for {0}."), Name));
                this.Status = PlugIn.Models.PlugInStatus.Error;
            }

            SettingSynchroniser.Register(this, this.ContractName, this.InstanceName);
            // Starts watching the status folder only when image transfer was enabled in
            // SetInstanceConfig.
            this.fileListener?.Watch(this, this.InstanceName, this.settings.ImageStatusFolder);

            //if no user logged in, need to send the offline msg to the RW
            this.SendStatus(true, StatusScope.Single, true);

            // The timer starts only if an accession number is already loaded.
            if (!string.IsNullOrWhiteSpace(this.AccessionNumbers))
            {
                this.StartSendingAccessionNumber();
            }


            // InitiateLogin blocks until userLoggedIn is signaled, so it runs on a background task
            // to keep activation from waiting on a manual login.
            if (this.initSuccess && !SkipConnect() && !this.LoggedIn)
            {
                Task.Run(() =>
                {
                    InitiateLogin(nameof(ActivatePlugIn));
                });
            }
        }

        /// <summary>
        /// Called by SynapseAgent when the plugin is being deactivated.
        /// </summary>
        protected override void StopPlugIn()
        {
            // This local stopping shadows the field. A stop proceeds if a start is in progress or
            // done but the process is gone, if SkipConnect is true, or if started is set and no
            // stop is under way. A start still in progress with a live process waits on
            // startedEvent and then re-checks. In any other case the method does nothing.
            bool stopping = false;
            bool wasStarting = false;
            bool skipConnect = false;
            var p = GetPowerScribeProcess();
            //RW 6.6.x versions do not handle background RW termination.
            //Following do-while with lock is added to replace the context validation.
            do
            {
                lock (this.radWhereInitLock)
                {
                    this.stopPluginInvoked = true;

                    skipConnect = SkipConnect();
                    if (((this.starting || this.started) && (p == null || p.HasExited)) || skipConnect || (!this.starting && this.started && !this.stopping))
                    {
                        this.stopping = true;
                        stopping = true;
                        wasStarting = false;
                    }
                    else
                        wasStarting = this.starting;
                }
                // Waiting outside the lock lets the starting thread take radWhereInitLock and
                // signal startedEvent.
                if (wasStarting)
                    startedEvent.WaitOne();
            } while (wasStarting);

            if (stopping)
            {         
                // Background senders and watchers are shut down first, so no timer tick or process
                // event acts on a half-stopped instance.
                this.StopSendingAccessionNumber();
                this.StopProcessWatch();
                SettingSynchroniser.Unregister(this.ContractName, this.InstanceName);
                ((IMessageTraceFilter)Agent.MessageHandler).RemoveLimitedTraceKey("Dcm.DictationAPI.AccessionNumbers");
                
                this.offlineSent = true;
                this.SendNoAccStatus(false, StatusScope.Single, true);

                bool unsubscribedEvents = false;
                bool terminationCompleted = false;

                // Repeats until termination succeeds. Each failed Terminate logs, reports a
                // localized error and sleeps 10 seconds. The unsubscribedEvents flag keeps
                // unsubscribing to the first pass.
                while (!terminationCompleted)
                {
                    if (this.started)
                    {
                        if (p != null && !p.HasExited)
                        {
                            // The report is closed only when SaveReport returns true.
                            if(SaveReport(false))
                                CloseReport(false, false, userType);

                            MonitorAction(() =>
                            {
                                RadWhereCom.Stop();
                            }, "RadWhereCOM.Stop");

                            // stopped is set only when a live process was told to stop. Without
                            // it, the Terminate branch below is skipped.
                            this.stopped = true;
                        }
                    }
                    if (!unsubscribedEvents)
                    {
                        UnSubscribeEvents();

                        this.Agent.MessageHandler.UnListen(
                            this.OnOpenStudies,
                            "Dcm.ExternalIntegration.OpenStudies");

                        this.Agent.MessageHandler.UnListen(
                            this.OnDictateStudies,
                            "Dcm.ExternalIntegration.DictateStudies");

                        this.Agent.MessageHandler.UnListen(
                            this.OnCloseStudies,
                            "Dcm.ExternalIntegration.CloseStudies");

                        this.Agent.MessageHandler.UnListen(
                            this.OnSetComparisons,
                            "Dcm.ExternalIntegration.SetComparisons");

                        this.Agent.MessageHandler.UnListen(
                            this.OnDissociateOrders,
                            "Dcm.ExternalIntegration.DissociateOrders");

                        this.Agent.MessageHandler.UnListen(
                            this.OnUserLoggedInStatusRequest,
                            "Dcm.DictationAPI.UserLoggedInStatusRequest");

                        this.Agent.MessageHandler.UnListen(
                            this.OnSetZPosition,
                            "Dcm.DictationAPI.SetZPosition");

                        this.Agent.MessageHandler.UnListen(
                            this.OnImageTransferRequest,
                            "Dcm.DictationAPI.PowerScribe.ImageTransfer");

                        this.Agent.MessageHandler.UnListen(
                            this.OnPacsUserLoggedOut,
                           "sso.user.loggedout");

                        unsubscribedEvents = true;
                    }

                    this.RadWhere = null;
                    // Terminate is attempted only after a stop and when IsValidRadWhere passes.
                    // Otherwise the loop ends at once.
                    if (this.stopped && IsValidRadWhere())
                    {
                        //shutdown the dictation
                        this.terminateInvoked = true;
                        if (RadWhereCom.Terminate())
                            terminationCompleted = true;
                        else
                        {
                            Trace.TraceError("RadWhereCom PowerScribe failed to terminate.  Waiting 10 seconds and trying again.");
                            string message = Agent.I18N.Translate("PowerScribeTerminationError", "PowerScribe did not close.");
                            SendSeverityMessage(message, Severity.Error);
                            Thread.Sleep(10000);
                        }
                    }
                    else
                        terminationCompleted = true;
                }
                
                // Clearing the lifecycle flags under the same lock used above lets a later
                // activation start cleanly.
                lock (this.radWhereInitLock)
                {
                    this.ResetStartCycle();
                }  
            }
        } 
        /// <summary>
        /// The lock and null check make repeated calls harmless, because the second call finds
        /// processWatcher already null.
        /// </summary>
        private void StopProcessWatch()
        {
            lock (this.processWatchObh)
            {
                if(processWatcher != null)
                {
                    processWatcher.StopWatchForProcessEnd(ProcessEnded);
                    processWatcher.StopWatchForProcessStart(ProcessStarted);

                    processWatcher.Dispose();
                    processWatcher = null;
                }
            }
        }
        /// <summary>
        /// fileListener may be null when image transfer was not enabled.
        /// </summary>
        protected override void DisposePlugIn()
        {
            this.fileListener?.Dispose();                
        }
        /// <summary>
        /// Reads the process name from the WMI TargetInstance for tracing. The start attempt runs
        /// on the thread pool so the WMI event thread is not held.
        /// </summary>
        private void ProcessStarted(object sender, EventArrivedEventArgs e)
        {
            var processName = ((ManagementBaseObject)e.NewEvent.Properties["TargetInstance"].Value).Properties["Name"].Value.ToString();
            Trace.TraceInformation($"{processName} process started");
            Task.Run(() =>
            {
                TryStartRadWhere(false);
            });
        }

        /// <summary>
        /// Waits one second on a pool thread before completing termination handling, giving the
        /// ending process time to go away.
        /// </summary>
        private void ProcessEnded(object sender, EventArrivedEventArgs e)
        {
            try
            {
                var processName = ((ManagementBaseObject)e.NewEvent.Properties["TargetInstance"].Value).Properties["Name"].Value.ToString();
                Trace.TraceInformation($"{processName} process ended");

                Task.Run(() =>
                {
                    Thread.Sleep(1000);
                    CompletePSTermination(false);
                });
            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// Chooses desktop-credential auto logon (empty strings), RadPortal credentials, or
        /// neither. With neither, it only waits for the user to log in manually. The call blocks
        /// until userLoggedIn is signaled, which is why callers run it on a background task.
        /// </summary>
        protected void InitiateLogin(string caller)
        {
            // Logon or Autologon.
            var autoLogon = UseDesktopCredentials();

            MonitorAction(() =>
            {
                // Reset before logging in so an earlier signal can't release the wait below right
                // away.
                userLoggedIn.Reset();

                if (autoLogon)
                {
                    TraceVerbose($"{nameof(PowerScribePlugIn)}.{caller}() - Auto Logon");
                    RadWhereCom.Login("", "", "");
                }
                else if (this.useRadPortalCredentials)
                {
                    //User RadPortalcredential dialog to provide user credentials to log into RW
                    TraceVerbose($"{nameof(PowerScribePlugIn)}.{caller}() - Auto Logon with {radPortalconnection.User}");
                    RadWhereCom.Login(this.radPortalconnection.User, this.radPortalconnection.Password, "");
                }

                TraceVerbose($"{nameof(PowerScribePlugIn)}.{caller}() - Waiting for user logon");
                userLoggedIn.WaitOne();
            }, autoLogon ? "Logon with Desktop Credential" : "Logon");
            TraceVerbose($"{nameof(PowerScribePlugIn)}.{caller}() - stop waiting for user logon");
        }

        /// <summary>
        /// Updates plug-in settings, called after registry values are updated.
        /// </summary>
        public void Update()
        {
            var originalAlwaysOnTop = this.AlwaysOnTop;
            var newAlwaysOnTop = this.GetAlwaysOnTopFromRegistry();
            if (newAlwaysOnTop != originalAlwaysOnTop)
                this.AlwaysOnTop = newAlwaysOnTop;

            this.radPortalconnection = this.GetPortalConnection();
            this.useRadPortalCredentials = this.GetUseRadPortalCredentialsFromRegistry();

            var originalAutoLaunchOnStartup = this.autoLaunchOnStartup;
            this.autoLaunchOnStartup = GetAutoLaunchOnStartupFromRegistry(Agent, Name);

            // Only a change of the auto-launch value triggers this. Turning it off does not stop a
            // running instance here.
            if (originalAutoLaunchOnStartup != this.autoLaunchOnStartup)
            {
                //This app was not using Autolaunch, start the RW UI or try to logon
                if (this.autoLaunchOnStartup && !this.started && !this.starting && !this.stopping)
                    Task.Run(() =>
                    {
                        this.TryStartRadWhere(false);

                        if (!string.IsNullOrWhiteSpace(this.AccessionNumbers))
                        {
                            this.StartSendingAccessionNumber();
                        }

                        if (this.initSuccess && !SkipConnect() && !this.LoggedIn)
                            InitiateLogin(nameof(Update));
                    });
            }
        }

        /// <summary>
        /// Due time and period are both 3000 ms, so the first send comes after 3 seconds. An
        /// existing timer makes this a no-op.
        /// </summary>
        private void StartSendingAccessionNumber()
        {
            if (this.accessionTimer == null)
                this.accessionTimer = new Timer(this.AccessionTimerCallback, null, 3000, 3000);
        }
        /// <summary>
        /// Nulling the field also makes an in-flight AccessionTimerCallback skip its send.
        /// </summary>
        private void StopSendingAccessionNumber()
        {
            if (this.accessionTimer != null)
            {
                this.accessionTimer.Dispose();
                this.accessionTimer = null;
            }
        }
        /// <summary>
        /// Skips when the timer has been stopped or no accession number is loaded. With RIS IDs
        /// enabled, a current value matching ackRISOrderID (ignoring case) sends
        /// ackAccessionNumber, and any other value sends ackRISOrderID. For example, current
        /// "R123", ackRISOrderID "r123" and ackAccessionNumber "A9" sends "A9". Without RIS IDs the
        /// current value is sent as is.
        /// </summary>
        private void AccessionTimerCallback(object state)
        {
            if (this.accessionTimer != null)
            {
                var currentAccessionNumbers = this.AccessionNumbers;
                if (!string.IsNullOrWhiteSpace(currentAccessionNumbers))
                {
                    if (this.isDatasourceRISIDEnable)
                    {
                        if (currentAccessionNumbers.Equals(this.ackRISOrderID, StringComparison.InvariantCultureIgnoreCase))
                        {
                            this.Agent.MessageHandler.SendMessageAsync(this.ackAccessionNumber, "Dcm.DictationAPI.AccessionNumbers", 0);
                        }
                        else
                        {
                            this.Agent.MessageHandler.SendMessageAsync(this.ackRISOrderID, "Dcm.DictationAPI.AccessionNumbers", 0);
                        }
                    }
                    else
                    {
                        this.Agent.MessageHandler.SendMessageAsync(currentAccessionNumbers, "Dcm.DictationAPI.AccessionNumbers", 0);
                    }

                }
            }
        }

    }
}
