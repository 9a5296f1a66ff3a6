/*
 * Bridges Epic and the PACS through encrypted XML files in two folders. On the reader side, a file
 * watcher hands each file dropped in the reader folder to FileReaderDropped, which decrypts it,
 * reads its Event and runs the matching compiled Razor template to drive the PACS (open, switch,
 * close, logout). On the writer side, PACS messages for open, close, login and logout are
 * acknowledged, filtered, rendered through Razor templates and written as encrypted timestamped
 * XML files to the writer folder. Both sides share the Epic-driven operation, accession numbers
 * and user fields under epicDrivenFlagsLock, so a PACS event caused by an Epic command is
 * recognised as loop back and no file is written for it. SetInstanceConfig must run before
 * ActivatePlugIn, which relies on the settings and templates it registers.
 */
using Dravonor.Synapse.Agent.Epic.Models;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Data;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Dravonor.Synapse.Agent.Epic
{
    /// <summary>
    /// Registers the class under contract and display name Epic; it combines the template plug-in
    /// base with the configuration and file-watcher callbacks.
    /// </summary>
    [PlugInContract(contractName: @"Epic", typeDisplayName: @"Epic")]
    // ReSharper disable once ClassNeverInstantiated.Global
    internal class EpicPlugIn : TemplatePlugInBase, IPlugIn, IPlugInConfiguration, IFileWatcher
    {
        #region Private members
        /// <summary>
        /// Created in ActivatePlugIn only when the reader side has no errors, so it stays null
        /// otherwise; DisposePlugIn disposes it with a null-conditional call.
        /// </summary>
        private FileWatcher fileListener;
        /// <summary>
        /// Set by SetInstanceConfig; ActivatePlugIn, FormatStatus and the encryption code
        /// dereference it, so configuration must come first.
        /// </summary>
        private EpicInstanceSettings settings;
        /// <summary>
        /// Reader folder with environment variables expanded, e.g. %TEMP%\in becomes the full temp
        /// path; the file watcher watches this folder.
        /// </summary>
        private string readerPath;
        /// <summary>
        /// Set when the reader configuration is incomplete, its folder is invalid, template
        /// registration fails or a template with Reader in its name fails to compile; once true the
        /// reader side stays off for this instance.
        /// </summary>
        private bool readerError;
        // tricky, using property so timer can be removed when repeated operation arr
        // is still executing, e.g. repeated commands or large discards amounts
        private Operation EpicDrivenOperation
        {
            // Reads under epicDrivenOperationLock, the same lock the timer callback takes to reset
            // the value.
            get {
                lock (epicDrivenOperationLock) { 
                    return epicDrivenOperation; 
                }
            }
            // Assigning None does not clear the value at once: it arms a one-shot 5 second timer,
            // unless one is already pending, and the current operation stays visible until
            // EpicDrivenOperationTimer resets it. For example, after a loop-back close assigns
            // None, a repeated close within about 5 seconds still sees CloseStudy. Assigning any
            // other value stores it and cancels a pending timer, so an older scheduled reset does
            // not wipe a new Epic command. A non-None value otherwise stays until None is assigned
            // and the timer fires.
            set
            {
                lock (epicDrivenOperationLock)
                {
                    if (value == Operation.None)
                    {
                        if (epicDrivenOperationTimer == null)
                        {
                            // Due time and period are both 5000 ms, but the callback disposes the
                            // timer on its first run, so it fires once.
                            epicDrivenOperationTimer = new Timer(EpicDrivenOperationTimer, null, 5000, 5000);
                        }
                        return;
                    }
                    else
                    {
                        // Takes the same object the outer lock already holds; Monitor locks are
                        // re-entrant, so this only nests.
                        lock (epicDrivenOperationLock) {
                            epicDrivenOperation = value;
                            epicDrivenOperationTimer?.Dispose();
                            epicDrivenOperationTimer = null;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Timer callback on a thread-pool thread: resets the operation to None and drops the
        /// timer, so the next assignment of None can arm a fresh one.
        /// </summary>
        private void EpicDrivenOperationTimer(object state)
        {
            lock (epicDrivenOperationLock)
            {
                epicDrivenOperation = Operation.None;
                epicDrivenOperationTimer?.Dispose();
                epicDrivenOperationTimer = null;
            }
        }
        private readonly object readerActionLock = new object(); // prevent concurrency as template can be called
                                                                 // by processing event or by windows timer
        private Operation epicDrivenOperation;
        /// <summary>
        /// Pending reset timer; null when no reset is armed, which is the test the setter uses
        /// before creating one.
        /// </summary>
        private Timer epicDrivenOperationTimer;
        /// <summary>
        /// Holds the trimmed first AccessionNumber of the last Epic StudyOpen, StudySwitch or
        /// StudyClose file; OpenStudy clears it when PACS opens a different study, and CloseStudy
        /// and OpenStudy compare it with the comma-joined accession list of PACS messages.
        /// </summary>
        private String epicDrivenAccessionNumbers = string.Empty; // prevent synapse events loopback, comma separated
        /// <summary>
        /// Set by OpenStudy to the comma-joined accession list PACS opened; cleared when a PACS
        /// close is processed or an Epic-driven close loops back. It also forms the left half of
        /// switchStudy.
        /// </summary>
        private String currentlyOpenedAccessionNumber = string.Empty; // used to check Synapse closebox command for no patient cases
        private String lastClosedAccessionNumber = string.Empty; // used to check for rebrocasted Synapse closebox command
        /// <summary>
        /// Concatenation of currentlyOpenedAccessionNumber and epicDrivenAccessionNumbers taken
        /// when an Epic open or switch arrives, e.g. A1 open and B2 requested gives A1B2;
        /// CloseStudy recomputes the same string to recognise the close of the previous study
        /// during that switch.
        /// </summary>
        private String switchStudy = string.Empty;
        private object epicDrivenOperationLock = new object(); //prevent concurrency issue accessing epicDriven accession number and epic driven flag
        /// <summary>
        /// Current PACS user id, filled from USER_INFO and sso.user.loggedin messages and cleared
        /// on logout; FileReaderDropped compares it with the Epic user before an open.
        /// </summary>
        private String synapseUserId = "";
        /// <summary>
        /// Authentication from the last Epic file that carried one; starts empty and is reset to
        /// empty on an Epic Logout and on every processed PACS logout.
        /// </summary>
        private EpicAuthentication epicDrivenAuth = EpicAuthentication.GetEmptyAuthentication();
        private object epicDrivenFlagsLock = new object(); // prevent concurrency issue accessing epicDriven flags (lastClose and pac springboard
                                                           // flag)

        private String writerPath;
        /// <summary>
        /// Writer counterpart of readerError; when true ActivatePlugIn registers no PACS listeners
        /// and StopPlugIn skips unregistering them.
        /// </summary>
        private bool writerError;
        private TemplateData lastModel = null;

        /// <summary>
        /// These three are used with Monitor.TryEnter, not lock: a logout, close or open that
        /// arrives while the previous one of the same kind is still running is logged and dropped,
        /// not queued.
        /// </summary>
        private object pacsLogoutObject = new object();
        private object pacsCloseStudyObject = new object();
        private object pacsOpenStudyObject = new object();
        /// <summary>
        /// PersistData holds it across rendering, naming and writing, so two files never pick their
        /// names at the same time.
        /// </summary>
        private object persistDataLock = new object(); // prevent concurrency access to file system
        #endregion

        /// <summary>
        /// The base receives the agent, the instance name and a fixed set of namespace names; all
        /// other setup happens later in SetInstanceConfig and ActivatePlugIn.
        /// </summary>
        public EpicPlugIn(IAgent agent, string instanceName)
            :base(agent, instanceName, new HashSet<string>
                          {
                              "System.Dynamic",
                              "System.Xml",
                              "System.Xml.Linq",
                              "System.Diagnostics",
                              "System.IO",
                              "System.Net",
                              "System.Net.Sockets",
                              "System.Net.Http",
                              "System.Net.Http.Headers",
                              "System.Threading.Tasks",                              
                              "Newtonsoft.Json",
                              "Newtonsoft.Json.Linq",
                              "Dravonor.Synapse.Agent.PlugIn.Models",
                              "Dravonor.Synapse.Agent.PlugIn.Helper",
                              "Dravonor.Synapse.Agent.PlugIn.Data",
                              "Dravonor.Synapse.Helper.Model",
                          })
        {
        }

        /// <summary>
        /// Refuses to start without an encryption key, which both reading and writing files need,
        /// and throws as well when no registered template compiled.
        /// </summary>
        protected override void ActivatePlugIn()
        {
            if (string.IsNullOrWhiteSpace(settings.EncryptionKey))
            {
                throw new Exception(Agent.I18N.Translate("EncryptionKeyMissing", "Encryption key is missing"));
            }
            CompileTemplates();
            if (!Templates.Any())
            {
                throw new Exception(Agent.I18N.Translate("NoValidTemplate", "No valid template"));
            }

            // The reader side starts only if configuration succeeded and no failed template has
            // Reader in its name; the watcher then reports files dropped in readerPath to
            // FileReaderDropped.
            if (!readerError)
            {
                if (!BadTemplates.Any(t => t.Name.Contains("Reader")))
                {
                    fileListener = new FileWatcher(true);
                    // pass reader template name
                    fileListener.Watch(this, Name, readerPath, "Reader");
                }
                else
                {
                    readerError = true;
                }
            }
            // The writer side subscribes to the PACS messages, with open and close filtered by the
            // configured modality and procedure codes, reports itself online, and asks for
            // USER_INFO so OnUserInfo can fill synapseUserId.
            if (!writerError)
            {
                if (!BadTemplates.Any(t => t.Name.Contains("Writer")))
                {
                    Agent.MessageHandler.Listen(OnUserInfo, "USER_INFO");
                    Agent.MessageHandler.Listen(OnOpenStudy, "Dcm.ExternalIntegration.OpenStudies", settings.Modality, settings.ProcedureCodes);
                    Agent.MessageHandler.Listen(OnCloseStudy, "Dcm.ExternalIntegration.CloseStudies", settings.Modality, settings.ProcedureCodes);
                    Agent.MessageHandler.Listen(OnUserLoggedIn, "sso.user.loggedin");
                    Agent.MessageHandler.Listen(OnUserLoggedOut, "sso.user.loggedout");
                    SendStatus(true);
                    Agent.MessageHandler.SendMessageAsync("", "USER_INFO_REQUEST");
                }
                else
                {
                    writerError = true;
                }
            }

            // Only lowers Status; when both sides are fine Status is left as it was.
            if (writerError && readerError)
            {
                // inactive
                Status = PlugInStatus.Error;
            }
            else if (writerError || readerError)
            {
                // active
                Status = PlugInStatus.ReadyWithSomeErrors;
            }
        }
        /// <summary>
        /// Unregisters the writer listeners and reports offline only when they were registered; the
        /// file watcher keeps running until DisposePlugIn.
        /// </summary>
        protected override void StopPlugIn()
        {
            // unregister writer listeners
            if (!writerError)
            {
                SendStatus(false);
                Agent.MessageHandler.UnListen(OnUserInfo, "USER_INFO");
                Agent.MessageHandler.UnListen(OnOpenStudy, "Dcm.ExternalIntegration.OpenStudies");
                Agent.MessageHandler.UnListen(OnCloseStudy, "Dcm.ExternalIntegration.CloseStudies");
                Agent.MessageHandler.UnListen(OnUserLoggedIn, "sso.user.loggedin");
                Agent.MessageHandler.UnListen(OnUserLoggedOut, "sso.user.loggedout");
            }
        }
        protected override void DisposePlugIn()
        {
            fileListener?.Dispose();
        }

        // ReSharper disable once MethodNameNotMeaningful
        public void SetInstanceConfig(object settings)
        {
            // Any settings object of another type throws InvalidCastException here. The reader and
            // writer sides are validated and registered independently, so one can fail while the
            // other keeps working.
            this.settings = (EpicInstanceSettings)settings;
            // The reader needs a folder and all four reader templates (open, switch, close,
            // logout); any blank one disables the reader.
            if (!string.IsNullOrWhiteSpace(this.settings.ReaderPath) && !string.IsNullOrWhiteSpace(this.settings.ReaderOpenStudyTemplate.RazorTemplate) && !string.IsNullOrWhiteSpace(this.settings.ReaderSwitchStudyTemplate.RazorTemplate) && !string.IsNullOrWhiteSpace(this.settings.ReaderCloseStudyTemplate.RazorTemplate) && !string.IsNullOrWhiteSpace(this.settings.ReaderLogoutTemplate.RazorTemplate))
            {
                readerPath = System.Environment.ExpandEnvironmentVariables(this.settings.ReaderPath);
                try
                {
                    // GetAttributes throws for a missing path, which the catch turns into
                    // readerError just like a path that exists but is a file.
                    var fileAttributes = File.GetAttributes(readerPath);
                    if (!fileAttributes.HasFlag(FileAttributes.Directory))
                        throw new ArgumentException("Path is not a directory");
                }
                catch (Exception ex)
                {
                    readerError = true;
                    Trace.TraceError($"Error validating {DisplayName} reader path, {ex}");
                }
                if (!readerError)
                {
                    try
                    {
                        // Deletes every file already in the reader folder, so files left from an
                        // earlier run are gone before the watcher starts.
                        var directory = new DirectoryInfo(readerPath);
                        foreach (var file in directory.GetFiles())
                            file.Delete();
                        // Each reader template wraps the configured Razor body in the ReaderCode
                        // resource by replacing three markers with the body, the template name and
                        // the instance name. Its Action is the exact Event string
                        // FileReaderDropped looks up, so StudyOpen, StudySwitch, StudyClose and
                        // Logout must stay in step with IsSupportedReaderAction.
                        var tInfo = new TemplateInfo
                        {
                            Type = "TemplateData",
                            Name = $"{Name}_{this.settings.ReaderOpenStudyTemplate.Name}"
                        };
                        AddTemplate(new RazorTemplate
                        {
                            Name = tInfo.Name,
                            Action = "StudyOpen",
                            ModelType = typeof(TemplateData),
                            TemplateSource = Properties.Resources.ReaderCode.Replace(Properties.Resources.Marker, this.settings.ReaderOpenStudyTemplate.RazorTemplate).Replace(Properties.Resources.ScriptNameMarker, tInfo.Name).Replace(Properties.Resources.InstanceMarker, InstanceName)
                        });
                        tInfo = new TemplateInfo
                        {
                            Type = "TemplateData",
                            Name = $"{Name}_{this.settings.ReaderSwitchStudyTemplate.Name}"
                        };
                        AddTemplate(new RazorTemplate
                        {
                            Name = tInfo.Name,
                            Action = "StudySwitch",
                            ModelType = typeof(TemplateData),
                            TemplateSource = Properties.Resources.ReaderCode.Replace(Properties.Resources.Marker, this.settings.ReaderSwitchStudyTemplate.RazorTemplate).Replace(Properties.Resources.ScriptNameMarker, tInfo.Name).Replace(Properties.Resources.InstanceMarker, InstanceName)
                        });
                        tInfo = new TemplateInfo
                        {
                            Type = "TemplateData",
                            Name = $"{Name}_{this.settings.ReaderCloseStudyTemplate.Name}"
                        };
                        AddTemplate(new RazorTemplate
                        {
                            Name = tInfo.Name,
                            Action = "StudyClose",
                            ModelType = typeof(TemplateData),
                            TemplateSource = Properties.Resources.ReaderCode.Replace(Properties.Resources.Marker, this.settings.ReaderCloseStudyTemplate.RazorTemplate).Replace(Properties.Resources.ScriptNameMarker, tInfo.Name).Replace(Properties.Resources.InstanceMarker, InstanceName)
                        });
                        tInfo = new TemplateInfo
                        {
                            Type = "TemplateData",
                            Name = $"{Name}_{this.settings.ReaderLogoutTemplate.Name}"
                        };
                        AddTemplate(new RazorTemplate
                        {
                            Name = tInfo.Name,
                            Action = "Logout",
                            ModelType = typeof(TemplateData),
                            TemplateSource = Properties.Resources.ReaderCode.Replace(Properties.Resources.Marker, this.settings.ReaderLogoutTemplate.RazorTemplate).Replace(Properties.Resources.ScriptNameMarker, tInfo.Name).Replace(Properties.Resources.InstanceMarker, InstanceName)
                        });
                    }
                    catch (Exception ex)
                    {
                        readerError = true;
                        Trace.TraceError($"Error initializing {DisplayName} reader, {ex}");
                    }
                }
            }
            else
            {
                readerError = true;
                Trace.TraceError($"Error initializing {DisplayName} reader, confituration not complete");
            }
            // Marks the instance as partly usable; the writer check below may lower it to Error.
            if (readerError)
            {
                // active
                Status = PlugInStatus.ReadyWithSomeErrors;
            }
            // The writer needs a folder and all four writer templates; the same directory check
            // and folder clean-up as on the reader side apply.
            if (!string.IsNullOrWhiteSpace(this.settings.WriterPath) && !string.IsNullOrWhiteSpace(this.settings.WriterStudyOpenedTemplate.RazorTemplate) && !string.IsNullOrWhiteSpace(this.settings.WriterStudyClosedTemplate.RazorTemplate) && !string.IsNullOrWhiteSpace(this.settings.WriterLogedInTemplate.RazorTemplate) && !string.IsNullOrWhiteSpace(this.settings.WriterLogedOutTemplate.RazorTemplate))
            {
                writerPath = System.Environment.ExpandEnvironmentVariables(this.settings.WriterPath);
                try
                {
                    var fileAttributes = File.GetAttributes(writerPath);
                    if (!fileAttributes.HasFlag(FileAttributes.Directory))
                        throw new ArgumentException("Path is not a directory");
                }
                catch (Exception ex)
                {
                    writerError = true;
                    Trace.TraceError($"Error validating {DisplayName} writer path, {ex}");
                }
                if (!writerError)
                {
                    try
                    {
                        var directory = new DirectoryInfo(writerPath);
                        foreach (var file in directory.GetFiles())
                            file.Delete();
                        var tInfo = new TemplateInfo
                        {
                            Type = "TemplateData",
                            Name = $"{Name}_{this.settings.WriterStudyOpenedTemplate.Name}"
                        };
                        // Writer templates use the configured Razor source as is; each Action
                        // pairs with the model type PersistData is later given: StudyOpened with
                        // StudyData, StudyClosed with CloseData, LogedIn and LogedOut with
                        // StudyUserInfo.
                        AddTemplate(new RazorTemplate
                        {
                            Name = tInfo.Name,
                            Action = "StudyOpened",
                            ModelType = typeof(StudyData),
                            TemplateSource = this.settings.WriterStudyOpenedTemplate.RazorTemplate
                        });
                        tInfo = new TemplateInfo
                        {
                            Type = "TemplateData",
                            Name = $"{Name}_{this.settings.WriterStudyClosedTemplate.Name}"
                        };
                        AddTemplate(new RazorTemplate
                        {
                            Name = tInfo.Name,
                            Action = "StudyClosed",
                            ModelType = typeof(CloseData),
                            TemplateSource = this.settings.WriterStudyClosedTemplate.RazorTemplate
                        });
                        tInfo = new TemplateInfo
                        {
                            Type = "TemplateData",
                            Name = $"{Name}_{this.settings.WriterLogedInTemplate.Name}"
                        };
                        AddTemplate(new RazorTemplate
                        {
                            Name = tInfo.Name,
                            Action = "LogedIn",
                            ModelType = typeof(StudyUserInfo),
                            TemplateSource = this.settings.WriterLogedInTemplate.RazorTemplate
                        });
                        tInfo = new TemplateInfo
                        {
                            Type = "TemplateData",
                            Name = $"{Name}_{this.settings.WriterLogedOutTemplate.Name}"
                        };
                        AddTemplate(new RazorTemplate
                        {
                            Name = tInfo.Name,
                            Action = "LogedOut",
                            ModelType = typeof(StudyUserInfo),
                            TemplateSource = this.settings.WriterLogedOutTemplate.RazorTemplate
                        });
                    }
                    catch (Exception ex)
                    {
                        writerError = true;
                        Trace.TraceError($"Error initiallizing Epic, {ex}");
                    }
                }
            }
            else
            {
                writerError = true;
                Trace.TraceError($"Error initializing {DisplayName} writer, confituration not complete");
            }
            // The final status combines both sides: both off gives Error, one off gives
            // ReadyWithSomeErrors.
            if (writerError)
            {
                if (readerError)
                {
                    // inactive
                    Status = PlugInStatus.Error;
                }
                else
                {
                    // active
                    Status = PlugInStatus.ReadyWithSomeErrors;
                }
            }
        }

        #region Reader Implementation

        // ReSharper disable once UnusedMember.Global
        public void FileReaderDropped(string path, byte[] data, string code)
        {
            // Called by the file watcher for each dropped file. The raw bytes go into a
            // TemplateData, are decrypted with the configured algorithm and key, and parsed as
            // XML; the EpicStudyData/Event value picks the action. Any exception, including a
            // missing element or template, is caught and logged at the end of the method.
            var model = new TemplateData(data, Agent, path);
            lastModel = model;
            try
            {
                model.AESEncryptionAlgorithm = settings.EncryptionAlgorithm;
                model.DecryptAESFileIv(settings.EncryptionKey);
                var ePostInfo = model.GetFileAsXml();
                var action = ePostInfo.Element("EpicStudyData").Element("Event").Value;
                Trace.TraceInformation($"Epic Reader {action}");

                // Expired authentication drops the whole file; no template runs and no state
                // changes.
                var epicAuth = EpicAuthentication.GetAuthentication(ePostInfo);
                if (epicAuth.Expired)
                {
                    Trace.TraceError($"Epic Reader, action expired.");
                }
                else
                {
                    if (IsSupportedReaderAction(action))
                    {
                        Trace.TraceInformation($"Epic Reader processing {action} ");

                        // Single throws when zero or several templates carry this Action; the
                        // outer catch logs it.
                        string templateKey = Templates.Single(template => template.Action == action).Name;
                        // The operation is flagged before the template runs, so the
                        // sso.user.loggedout that follows the logout is taken as loop back by
                        // OnUserLoggedOut and no LogedOut file is written.
                        if (action.Equals("Logout"))
                        {
                            lock (epicDrivenFlagsLock)
                            {
                                EpicDrivenOperation = Operation.Logout;
                            }
                            // Every reader template run is serialised by readerActionLock.
                            lock (readerActionLock)
                            {
                                Run(model, templateKey);
                            }
                            // Forgets the Epic authentication after the logout template has run.
                            this.epicDrivenAuth = EpicAuthentication.GetEmptyAuthentication();
                        }
                        else if (action.Equals("StudyClose"))
                        {
                            // Flag and accession are set together under epicDrivenFlagsLock, so
                            // CloseStudy sees both or neither; only the first AccessionNumber
                            // element is kept.
                            lock (epicDrivenFlagsLock)
                            {
                                EpicDrivenOperation = Operation.CloseStudy;
                                epicDrivenAccessionNumbers = ePostInfo.Element("EpicStudyData").Element("AccessionNumbers").Elements("AccessionNumber").First().Value.Trim();
                            }
                            lock (readerActionLock)
                            {
                                Run(model, templateKey);
                            }
                        }
                        else if (action.Equals("StudyOpen") || action.Equals("StudySwitch"))
                        {
                            // A present and valid authentication replaces the stored one;
                            // otherwise the stored one is passed the new data through Update.
                            if (epicAuth.Exists && epicAuth.Valid)
                            {
                                epicDrivenAuth = epicAuth;
                            }
                            else
                            {
                                epicDrivenAuth.Update(epicAuth);
                            }

                            // A file without an AccessionNumbers element changes only the stored
                            // authentication.
                            if (ePostInfo.Element("EpicStudyData").Descendants("AccessionNumbers").Any())
                            {
                                lock (epicDrivenFlagsLock)
                                {
                                    epicDrivenAccessionNumbers = ePostInfo.Element("EpicStudyData").Element("AccessionNumbers").Elements("AccessionNumber").First().Value.Trim();
                                    // E.g. PACS shows A1 and Epic asks for B2: switchStudy becomes
                                    // A1B2, and when PACS then closes A1, CloseStudy finds
                                    // OpenStudy, A1 and A1B2 all matching and skips that close.
                                    switchStudy = currentlyOpenedAccessionNumber + epicDrivenAccessionNumbers;
                                    EpicDrivenOperation = Operation.OpenStudy;
                                }
                                if (epicDrivenAuth.Exists && epicDrivenAuth.Valid)
                                {
                                    lock (readerActionLock)
                                    {
                                        model.InstanceName = InstanceName;
                                        // need to do authentication befor login to Pacs
                                        string ticket = string.Empty;
                                        // An impersonation ticket is requested only when the
                                        // authentication names a user; an empty ticket skips the
                                        // user comparison below.
                                        if(epicDrivenAuth.User.Length > 0)
                                        {
                                            ticket = Agent.EnterpriseSession.StudyCommands.GetSecureImpersonationTicket(epicDrivenAuth.User);
                                        }
                                        // test if pacs is already logged in with different user, if so log out
                                        if (ticket.Length > 0 && synapseUserId.Length > 0 && !synapseUserId.Equals(epicDrivenAuth.User, StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            model.LogOut();
                                            synapseUserId = "";
                                            Trace.TraceWarning($"Epic Reader, user still logged in, cannot process {action}, logging out.");
                                        }
                                        else
                                        {
                                            Run(model, templateKey);
                                        }
                                    }
                                }
                                else
                                {
                                    lock (readerActionLock)
                                    {
                                        // Without usable authentication the template runs with no
                                        // impersonation user.
                                        model.SecuredImpersonationUserId = "";
                                        Run(model, templateKey);
                                    }
                                }
                            }
                        }
                    }
                    else if (action.Equals("Login"))
                    {
                        // Login only stores the authentication; no template runs.
                        epicDrivenAuth = epicAuth; // resetValues in order not to allow PACS close study and logout
                    }
                    else
                    {
                        Trace.TraceError($"Epic Reader error, {action} is not supported");
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError($"Epic Reader error while processing a file. {ex}");
            }
        }

        /// <summary>
        /// Exact, case-sensitive match of the four Event values that have reader templates; Login
        /// is handled separately and anything else is logged as unsupported.
        /// </summary>
        private bool IsSupportedReaderAction(String action)
        {
            return action.Equals("StudyOpen") || action.Equals("StudySwitch") || action.Equals("StudyClose") || action.Equals("Logout");
        }
        #endregion

        #region Writer Implementation

        /// <summary>
        /// Records the PACS user id, which FileReaderDropped uses to detect a different logged-in
        /// user.
        /// </summary>
        public void OnUserInfo(String jsonObj)
        {
            StudyUserInfo userInfo = JsonConvert.DeserializeObject<StudyUserInfo>(jsonObj);
            synapseUserId = userInfo.SynapseUserId;
        }

        /// <summary>
        /// Always acknowledges the login first, then records the user id. While an Epic-driven open
        /// is in progress the login is taken as caused by that open and no LogedIn file is written;
        /// the operation is left unchanged so OpenStudy can still match the open.
        /// </summary>
        public void OnUserLoggedIn(String jsonObj)
        {
            dynamic ackData = new ExpandoObject();
            ackData.InstanceName = InstanceName;
            ackData.Name = ContractName;
            ackData.Type = "CLINICAL_APP";
            string ackJsonString = JsonConvert.SerializeObject(ackData);
            Agent.MessageHandler.SendMessageAsync(ackJsonString, "sso.user.loggedin_ack");

            StudyUserInfo loggedInData = JsonConvert.DeserializeObject<StudyUserInfo>(jsonObj);
            synapseUserId = loggedInData.SynapseUserId;
            lock (epicDrivenFlagsLock)
            {
                if (EpicDrivenOperation == Operation.OpenStudy)
                {
                    Trace.TraceWarning($"Skiping sso.user.loggedin handling due loop back");
                    return;
                }
                else
                {
                    Trace.TraceInformation($"sso.user.loggedin");
                }
            }

            string templateKey = Templates.Single(template => template.Action == "LogedIn").Name;
            this.PersistData(loggedInData, templateKey, "UserLoggedIn");
        }

        public void OnUserLoggedOut(String jsonObj)
        {
            // only allow one thread per operation, plug-in can not process multiple studies simultaneously
            if (System.Threading.Monitor.TryEnter(pacsLogoutObject))
            {
                try
                {
                    dynamic ackData = new ExpandoObject();
                    ackData.InstanceName = InstanceName;
                    ackData.Name = ContractName;
                    ackData.Type = "CLINICAL_APP";
                    string ackJsonString = JsonConvert.SerializeObject(ackData);
                    Agent.MessageHandler.SendMessageAsync(ackJsonString, "sso.user.loggedout_ack");

                    StudyUserInfo loggedOutData = JsonConvert.DeserializeObject<StudyUserInfo>(jsonObj);
                    // User id and Epic authentication are cleared on every processed logout, loop
                    // back or not.
                    synapseUserId = "";
                    lock (epicDrivenFlagsLock)
                    {
                        epicDrivenAuth = EpicAuthentication.GetEmptyAuthentication();
                        // An Epic-driven logout loops back here: assigning None arms the 5 second
                        // reset rather than clearing at once, and no LogedOut file is written.
                        if (EpicDrivenOperation == Operation.Logout)
                        {
                            EpicDrivenOperation = Operation.None;
                            Trace.TraceWarning($"Epic writer, Skiping sso.user.loggedout handling due loop back");
                            return;
                        }
                        else
                        {
                            Trace.TraceInformation($"Epic writer, sso.user.loggedout");
                        }
                    }

                    string templateKey = Templates.Single(template => template.Action == "LogedOut").Name;
                    // Writes the LogedOut file; the 5 second sleep after it keeps pacsLogoutObject
                    // held, so logout events arriving in that window are dropped as re-entrant.
                    this.PersistData(loggedOutData, templateKey, "UserLoggedOut");

                    // wait template execution for issue cases without closing study
                    Thread.Sleep(5000);

                }
                finally
                {
                    System.Threading.Monitor.Exit(pacsLogoutObject);
                }
            }
            else
            {
                Trace.TraceWarning($"Epic writer, Skiping sso.user.loggedout due to re-entrant");
            }
        }
        //#1a - pacs studyclose logic
        // ReSharper disable once RedundantStringFormatCall
        public void OnCloseStudy(string modality, string procedure, String jsonObj)
        {
            // Uses the CloseStudies_ACK topic, so CloseStudy does not add Action and ClosingType
            // to the ack.
            CloseData closeData = JsonConvert.DeserializeObject<CloseData>(jsonObj);
            CloseStudy(modality, procedure, closeData, "Dcm.ExternalIntegration.CloseStudies_ACK");
        }

        // ReSharper disable once RedundantStringFormatCall
        public void OnCloseStudyNoModality(String jsonObj)
        {
            // Delegates with empty modality and procedure.
            OnCloseStudy("", "", jsonObj);
        }

        /// <summary>
        /// Acknowledges a PACS close, then decides whether it is a repeat, a loop back of an Epic
        /// close, the closing half of an Epic-driven switch, or a genuine close that must be
        /// written to the writer folder. Only the last case writes a StudyClosed file and updates
        /// the open and last-closed tracking.
        /// </summary>
        private void CloseStudy(string modality, string procedure, CloseData closeData, String ack)
        {
            // only allow one thread per operation, plug-in can not process multiple studies simultaneously
            if (System.Threading.Monitor.TryEnter(pacsCloseStudyObject))
            {
                try
                {
                    dynamic ackData = new ExpandoObject();
                    ackData.InstanceName = InstanceName;
                    ackData.Name = ContractName;
                    ackData.Type = "CLINICAL_APP";
                    // Accession numbers of all studies joined with commas, e.g. A1 and B2 give
                    // A1,B2; this string is the key for every comparison below.
                    ackData.AccessionNumbers = closeData.Studies != null ? closeData.Studies.Select(study => study.AccessionNumber).Aggregate((a, b) => { return a + "," + b; }) : "";
                    if (ack.Equals("Dcm.ExternalIntegration.InvokePlugIn_ACK"))
                    {
                        ackData.Action = "CloseStudy";
                        ackData.ClosingType = closeData.ClosingType;
                    }
                    string ackJsonString = JsonConvert.SerializeObject(ackData);

                    // detect repeated close, sometimes PACS repeat the same close for discarded studies 
                    if (ackData.AccessionNumbers.Equals(this.lastClosedAccessionNumber, StringComparison.InvariantCultureIgnoreCase))
                    {
                        Trace.TraceWarning($"Epic writer, Skiping Dcm.ExternalIntegration.CloseStudies handling due to repeated CloseStudies {ackData.AccessionNumbers}");
                    }
                    else
                    {
                        // The ack goes out before the loop-back checks, so PACS is acknowledged
                        // even when no file is written.
                        Agent.MessageHandler.SendMessageAsync(ackJsonString, ack);

                        lock (epicDrivenFlagsLock)
                        {
                            // Two loop-back cases: an Epic-driven close whose accession matches
                            // this close, or an Epic-driven open where PACS closes the study shown
                            // before the switch and switchStudy still equals current plus Epic
                            // accession. Anything else is a genuine close.
                            if (EpicDrivenOperation == Operation.CloseStudy && epicDrivenAccessionNumbers.Equals(ackData.AccessionNumbers, StringComparison.InvariantCultureIgnoreCase) || (EpicDrivenOperation == Operation.OpenStudy && currentlyOpenedAccessionNumber.Equals(ackData.AccessionNumbers, StringComparison.InvariantCultureIgnoreCase) && switchStudy.Equals(currentlyOpenedAccessionNumber + epicDrivenAccessionNumbers, StringComparison.InvariantCultureIgnoreCase)))
                            {
                                if (EpicDrivenOperation == Operation.CloseStudy)
                                {
                                    Trace.TraceWarning($"Epic writer, Skiping Dcm.ExternalIntegration.CloseStudies handling due loop back");
                                    // The study Epic closed is gone, so open and switch tracking
                                    // are reset and the operation is released through the delayed
                                    // reset.
                                    switchStudy = string.Empty;
                                    currentlyOpenedAccessionNumber = string.Empty;
                                    EpicDrivenOperation = Operation.None;
                                    return;
                                }
                                else
                                {
                                    // The operation stays OpenStudy so OpenStudy can still match
                                    // the new study as loop back.
                                    Trace.TraceWarning($"Epic writer, Skiping Dcm.ExternalIntegration.CloseStudies handling due previous Epic Driven SwitchStudy current: {currentlyOpenedAccessionNumber}, Epic Driven: {epicDrivenAccessionNumbers}");
                                    return;
                                }
                            }
                            // A genuine PACS close: nothing is tracked as open any more.
                            currentlyOpenedAccessionNumber = string.Empty;
                            Trace.TraceInformation($"Epic writer, Dcm.ExternalIntegration.CloseStudies");
                        }
                        // Remembered so an identical close broadcast again is skipped at the top;
                        // OpenStudy clears it.
                        lastClosedAccessionNumber = ackData.AccessionNumbers;
                        string templateKey = Templates.Single(template => template.Action == "StudyClosed").Name;
                        // Writes the StudyClosed file; the 1 second sleep after it keeps
                        // pacsCloseStudyObject held, so closes arriving in that second are dropped
                        // as re-entrant.
                        PersistData(closeData, templateKey, "CloseStudy");

                        // wait template execution for issue cases without closing study
                        Thread.Sleep(1000);
                    }
                }
                finally
                {
                     System.Threading.Monitor.Exit(pacsCloseStudyObject);
                }
            }
            else
            {
                Trace.TraceWarning($"Epic writer, Skiping Dcm.ExternalIntegration.CloseStudies due to re-entrant");
            }

        }

        /// <summary>
        /// Deserialises the PACS open message and forwards it with the OpenStudies_ACK topic.
        /// </summary>
        public void OnOpenStudy(string modality, string procedure, String jsonObj)
        {
            StudyData studyData = JsonConvert.DeserializeObject<StudyData>(jsonObj);
            OpenStudy(modality, procedure, studyData, "Dcm.ExternalIntegration.OpenStudies_ACK");
        }

        // ReSharper disable once RedundantStringFormatCall
        public void OnOpenStudyNoModality(String jsonObj)
        {
            StudyData studyData = JsonConvert.DeserializeObject<StudyData>(jsonObj);
            OpenStudy("", "", studyData, "Dcm.ExternalIntegration.OpenStudies_ACK");
        }

        /// <summary>
        /// Acknowledges a PACS open, records it as the open study, and either recognises it as the
        /// loop back of an Epic open or switch or writes a StudyOpened file for Epic.
        /// </summary>
        public void OpenStudy(string modality, string procedure, StudyData studyData, String ack)
        {
            // only allow one thread per operation, plug-in can not process multiple studies simultaneously
            if (System.Threading.Monitor.TryEnter(pacsOpenStudyObject))
            {
                try
                {
                    dynamic ackData = new ExpandoObject();
                    ackData.InstanceName = InstanceName;
                    ackData.Name = ContractName;
                    ackData.Type = "CLINICAL_APP";
                    // Same comma-joined key as in CloseStudy, e.g. A1,B2.
                    ackData.AccessionNumbers = studyData.Studies != null ? studyData.Studies.Select(study => study.AccessionNumber).Aggregate((a, b) => { return a + "," + b; }) : "";
                    if (ack.Equals("Dcm.ExternalIntegration.InvokePlugIn_ACK"))
                    {
                        ackData.Action = "OpenStudy";
                    }
                    string ackJsonString = JsonConvert.SerializeObject(ackData);

                    ///// use PDV release notes onLoaded but there is a scenario that event is not called do to study already opened
                    if (ackData.AccessionNumbers.Equals(this.currentlyOpenedAccessionNumber, StringComparison.InvariantCultureIgnoreCase))
                    {
                        Trace.TraceWarning($"Epic writer, Skiping Dcm.ExternalIntegration.OpenStudies handling due repeated OpenStudies {ackData.AccessionNumbers}");
                    }
                    else
                    {
                        // send ack as soon as possible to release PACS worker thread
                        Agent.MessageHandler.SendMessageAsync(ackJsonString, ack);

                        // currentlyOpenedAccessionNumber is set first, so both conditions below
                        // compare the same two strings; the block clears
                        // epicDrivenAccessionNumbers when PACS opened something other than what
                        // Epic asked for, e.g. Epic asked for B2 and PACS opened C3.
                        lock (epicDrivenFlagsLock)
                        {
                            currentlyOpenedAccessionNumber = ackData.AccessionNumbers;
                             if (! currentlyOpenedAccessionNumber.Equals(epicDrivenAccessionNumbers, StringComparison.InvariantCultureIgnoreCase) && ( !epicDrivenAccessionNumbers.Equals(ackData.AccessionNumbers, StringComparison.InvariantCultureIgnoreCase))) { 
                                  Trace.TraceInformation($"Epic writer, OpenStudy: currentlyOpenedAccessionNumber = {currentlyOpenedAccessionNumber}, ackData.AccessionNumbers = {ackData.AccessionNumbers}, epicDrivenAccessionNumbers = {epicDrivenAccessionNumbers}. Clearing epicDrivenAccessionNumbers.");
                                  epicDrivenAccessionNumbers = string.Empty;
                             }
                             Trace.TraceInformation($"Epic writer, OpenStudy: ackData.AccessionNumbers = {ackData.AccessionNumbers}, epicDrivenAccessionNumbers = {epicDrivenAccessionNumbers}. Processing message.");

                            // PACS opening exactly what Epic asked for is the loop back of an Epic
                            // open or switch: the operation is released, lastClosedAccessionNumber
                            // cleared, and no StudyOpened file written.
                            if (EpicDrivenOperation == Operation.OpenStudy && epicDrivenAccessionNumbers.Equals(ackData.AccessionNumbers, StringComparison.InvariantCultureIgnoreCase))
                            {
                                EpicDrivenOperation = Operation.None;
                                //// lastCloseAccessionNumber is sent with Close command.
                                //// By clearing out this in this epic driven open study scenario, the validation should be skipped on next close studies message.
                                lastClosedAccessionNumber = string.Empty;
                                Trace.TraceWarning($"Epic writer, Skiping Dcm.ExternalIntegration.OpenStudies handling due loop back");
                                return;
                            }
                            else
                            {
                                Trace.TraceInformation($"Epic writer, Dcm.ExternalIntegration.OpenStudies");
                            }
                        }
                        // clear for new close studies commands
                        lastClosedAccessionNumber = string.Empty;
                        // Writes the StudyOpened file after lastClosedAccessionNumber was cleared,
                        // so a later close of any study is processed; the 1 second sleep after it
                        // keeps pacsOpenStudyObject held.
                        string templateKey = Templates.Single(template => template.Action == "StudyOpened").Name;
                        PersistData(studyData, templateKey, "OpenStudy");
                        // wait template execution for issue cases without closing study
                        Thread.Sleep(1000);
                    }
                }
                finally
                {
                    System.Threading.Monitor.Exit(pacsOpenStudyObject);
                }
            }
            else
            {
                Trace.TraceWarning($"Epic writer, Skiping Dcm.ExternalIntegration.OpenStudies due to re-entrant");
            }
        }
        #endregion

        #region Utilitity methods

        /// <summary>
        /// Renders the template with model type T through the RazorEngine service and writes the
        /// result as an encrypted XML file in writerPath. Whitespace-only output writes nothing.
        /// Every exception from rendering or writing is logged and swallowed, so callers never see
        /// a failure.
        /// </summary>
        private void PersistData<T>(T data, String templateKey, String action)
        {
            lock (persistDataLock)
            {
                try
                {
                    var content = global::RazorEngine.Templating.RazorEngineServiceExtensions.Run(RazorEngine, templateKey, typeof(T), data);

                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        // Names are second-resolution timestamps; if that name is taken it waits
                        // 10 ms and switches to millisecond resolution, 14 digits becoming 17, so
                        // a second file in the same second gets a longer name instead of
                        // overwriting the first.
                        var fileName = DateTime.Now.ToString("yyyyMMddHHmmss");
                        if (File.Exists(Path.Combine(writerPath, fileName + ".xml")))
                        {
                            Thread.Sleep(10);
                            fileName = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        }
                        WriteStringToFile(Path.Combine(writerPath, fileName + ".xml"), content, action);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex.ToString());
                }
            }
        }
        /// <summary>
        /// UTF-8 without a byte order mark, so the written file starts directly with the encrypted
        /// text.
        /// </summary>
        static Encoding UTF8Encoding = new UTF8Encoding(false);

        /// <summary>
        /// Does nothing for an empty name or empty content.
        /// </summary>
        private void WriteStringToFile(string fileName, string fileContent, string action)
        {
            if (!String.IsNullOrEmpty(fileName) && !String.IsNullOrEmpty(fileContent))
            {
                string encryptedFileContent = string.Empty;
                Trace.TraceInformation($"Epic writer, {action} writing file {fileName} using {settings.EncryptionAlgorithm.ToString()}");
                // AES256HMAC and any unlisted value share the default branch.
                switch (settings.EncryptionAlgorithm)
                {
                    case EncryptionAlgorithm.AES128:
                        encryptedFileContent = EpicCrypto.EpicAes128EncryptIV(fileContent, settings.EncryptionKey);
                        break;
                    case EncryptionAlgorithm.AES256:
                        encryptedFileContent = EpicCrypto.EpicAes256EncryptIVWithKey(fileContent, settings.EncryptionKey);
                        break;
                    case EncryptionAlgorithm.AES256HMAC:
                    default:
                        encryptedFileContent = EpicCrypto.EpicAes256HMACEncryptIVWithKey(fileContent, settings.EncryptionKey);
                        break;
                }
                // Overwrites any existing file with the same name.
                File.WriteAllText(fileName, encryptedFileContent, UTF8Encoding);
            }
        }
        #endregion

        /// <summary>
        /// Bit test, e.g. value 5 (binary 101) with flag 4 gives true and with flag 2 false; a zero
        /// flag always gives false.
        /// </summary>
        internal static bool Enabled(uint value, uint binaryFlag)
        {
            return (value & binaryFlag) != 0;
        }

        /// <summary>
        /// Sends the same status object GetPlugInStatusInfo returns, with the given online value;
        /// ActivatePlugIn sends true and StopPlugIn false.
        /// </summary>
        private void SendStatus(bool online)
        {
            var statusJsonString = JsonConvert.SerializeObject(FormatStatus(online));
            Agent.SendStatus(statusJsonString);
        }

        protected override object GetPlugInStatusInfo()
        {
            // Online when Ready or ReadyWithSomeErrors, so an instance with only one working side
            // still reports online.
            return this.FormatStatus(Status == PlugInStatus.Ready || Status == PlugInStatus.ReadyWithSomeErrors);
        }

        private object FormatStatus(bool online)
        {
            // Feedback is always false; Modalities and ProcedureCodes come from settings, so this
            // needs SetInstanceConfig to have run.
            dynamic statusData = new ExpandoObject();
            statusData.InstanceName = InstanceName;
            statusData.Name = ContractName;
            statusData.Type = "CLINICAL_APP";
            statusData.Online = online;
            statusData.Feedback = false;
            statusData.Modalities = settings.Modality;
            statusData.ProcedureCodes = settings.ProcedureCodes;
            return statusData;
        }

        #region inner classes
        /// <summary>
        /// Name and Type are filled while SetInstanceConfig builds the registered template names,
        /// e.g. plug-in name plus underscore plus configured template name.
        /// </summary>
        internal class TemplateInfo 
        {
            public String Name
            {
                get;
                set;
            }
            public String Path
            {
                get;
                set;
            }
            public String Type
            {
                get;
                set;
            }
            public bool IsValid
            {
                get;
                set;
            }

        }
        #endregion
    }
}
