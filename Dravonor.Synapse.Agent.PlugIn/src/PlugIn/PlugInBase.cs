using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Agent.PlugIn
{
    /// <summary>
    /// Base PlugIn Class.
    /// </summary>
    public abstract class PlugInBase
    {
        /// <summary>
        /// Complete the initialization of this plugin instance
        /// </summary>
        /// <param name="agent">Synaspe Agent Instance</param>
        /// <param name="instanceName">Name of the instance created</param>
        protected PlugInBase(IAgent agent, string instanceName)
        {
            Agent = agent;
            Attribute[] attributes = Attribute.GetCustomAttributes(GetType());
            // Here ExportAttribute wins over PlugInContractAttribute, the reverse of the settings
            // pages. TypeDisplayName is only set when no Export is present.
            Attribute export = attributes.FirstOrDefault(attrib => attrib.TypeId.ToString() == typeof(ExportAttribute).ToString());

            InstanceName = instanceName;

            if (export != null)
            {
                ContractName = ((ExportAttribute)export).ContractName;
            }
            else
            {
                Attribute plugInAttrib = attributes.FirstOrDefault(attrib => attrib.TypeId.ToString() == typeof(PlugInContractAttribute).ToString());

                if (plugInAttrib != null)
                {
                    ContractName = ((PlugInContractAttribute)plugInAttrib).ContractName;
                    TypeDisplayName = ((PlugInContractAttribute)plugInAttrib).TypeDisplayName;
                }
            }

            if (string.IsNullOrEmpty(DisplayName))
            {
                // With no PlugInContractAttribute, TypeDisplayName is null, so the result ends in
                // " - ", for example "Main - ".
                DisplayName = InstanceName + " - " + TypeDisplayName;
            }

            if (string.IsNullOrEmpty(Name))
            {
                Name = InstanceName + " - " + ContractName;
            }
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~PlugInBase()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }

        /// <summary>
        /// The event occurs when the plugin sends a message.
        /// </summary>
        public event PlugInMessageEventHandler Message;
        /// <summary>
        /// The event occurs when the status of plugin is changed.
        /// </summary>
        public event PlugInStatusChangedEventHandler StatusChange;
        /// <summary>
        /// The event occurs when the details of the status of the plugin is updated.
        /// </summary>
        public event PlugInStatusDetailEventHandler StatusDetail;
        /// <summary>
        /// The event occurs when the plugin sends a message with status detail.
        /// </summary>
        public event PlugInMessageExEventHandler MessageEx;
        /// <summary>
        /// The event occurs when the plugin sends a message with a severity.
        /// </summary>
        public event PlugInMessageSeverityEventHandler SeverityMessage;
        /// <summary>
        /// The event occurs when the security token is refreshed
        /// </summary>
        public event TokenRefreshedEventHandler RefeshToken;
        /// <summary>
        /// Name of the plug-in instance
        /// </summary>
        public string Name { get; private set; }
        /// <summary>
        /// Name of the plug-in instance created
        /// </summary>
        public string InstanceName { get; private set; }
        /// <summary>
        /// Contract name used to create the instance
        /// </summary>
        public string ContractName { get; private set; }
        /// <summary>
        /// Purpose of the plug-in instance
        /// </summary>
		public string TypeDisplayName { get; protected set; }
        /// <summary>
        /// Display name to be used by the UI
        /// </summary>
		public string DisplayName { get; set; }

		/// <summary>
		/// Long Display name to be used for logging
		/// </summary>
		public string DisplayNameLogging { get; set; }
		/// <summary>
		/// Access to the Agent
		/// </summary>
		protected IAgent Agent { get; private set; }

		/// <summary>
		/// Interim Status Detail.  This is used to cache details before the StatusDetail event is assigned.
		/// </summary>
		protected string TemporaryStatusDetail { get; private set; }

        /// <summary>
        /// Current status of plug-in
        /// </summary>
        protected PlugInStatus Status
        {
            get
            {
                return status;
            }
            set
            {
                // Error is sticky: once set, every later status, including Disposing and Stopped,
                // is ignored and no event is raised.
                if (status != PlugInStatus.Error)
                {
                    status = value;
                    StatusChange?.Invoke(Name, status);
                }
            }
        }
        private PlugInStatus status = PlugInStatus.Unknown;
        /// <summary>
        /// Dispose of the plug-in instance
        /// </summary>
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);

            // Suppress finalization.
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Get the current status of the plug-in instance
        /// </summary>
        /// <returns><see cref="PlugInStatus"/></returns>
        public Task<PlugInStatus> GetStatus()
        {
            // Reads the backing field directly, without raising any event.
            return Task.Run(() => { return status; });
        }
        /// <summary>
        /// Activate the plug-in instance.
        /// </summary>
        public Task Activate()
        {
            return Task.Run(() =>
            {
                PlugInStatus priorStatus = Status;
                // Passing an empty detail flushes anything cached before a StatusDetail handler
                // was attached.
                if (!string.IsNullOrEmpty(TemporaryStatusDetail))
                {
                    AddStatusDetail("");
                }

                if (status != PlugInStatus.Error)
                {
                    Status = PlugInStatus.Activating;
                    try
                    {
                        SendMessage(string.Format(Agent.I18N.Translate("ActivatingPlugIn", "Activating {0}..."), DisplayName));
                        ActivatePlugIn();
                    }
                    catch (Exception e)
                    {
                        Status = PlugInStatus.Error;
                        AddStatusDetail(e.Message);
                        SendSeverityMessage(string.Format(Agent.I18N.Translate("PlugInInitializationFailed", "{0} Initialization failed."), DisplayName), Severity.Error);
                        // Rethrown so the returned task is faulted and callers see the failure.
                        throw;
                    }

                    // Keeps a ReadyWithSomeErrors status that was set before activation, even if
                    // ActivatePlugIn changed it.
                    if (priorStatus == PlugInStatus.ReadyWithSomeErrors && Status != PlugInStatus.ReadyWithSomeErrors)
                    {
                        Status = PlugInStatus.ReadyWithSomeErrors;
                    }

                    // ActivatePlugIn may set ReadyWithSomeErrors or Error itself. Anything else is
                    // promoted to Ready.
                    if (Status != PlugInStatus.ReadyWithSomeErrors && Status != PlugInStatus.Error)
                    {
                        Status = PlugInStatus.Ready;
                    }

                    switch (Status)
                    {
                        case PlugInStatus.Ready:
                            SendMessage(string.Format(Agent.I18N.Translate("PlugInReady", "{0} Ready."), DisplayName));
                            break;
                        case PlugInStatus.ReadyWithSomeErrors:
                            SendSeverityMessage(string.Format(Agent.I18N.Translate("PlugInReadyWithError", "{0} Ready with some errors."), DisplayName), Severity.Warning);
                            break;
                        case PlugInStatus.Error:
                            SendSeverityMessage(string.Format(Agent.I18N.Translate("PlugInInitializationFailed", "{0} Initialization failed."), DisplayName), Severity.Error);
                            break;
                    }
                }
            });
        }
        /// <summary>
        /// Stop the plug-in instance
        /// </summary>
        public Task Stop()
        {
            return Task.Run(() =>
            {
                // A plugin in Error is not stopped, and its status stays Error.
                if (Status != PlugInStatus.Error)
                {
                    Status = PlugInStatus.Stopping;
                    try
                    {
                        SendMessage(string.Format(Agent.I18N.Translate("StoppingPlugIn", "Stopping {0}..."), DisplayName));
                        StopPlugIn();
                        SendMessage(string.Format(Agent.I18N.Translate("PlugInStopped", "{0} Stopped!"), DisplayName));
                    }
                    catch (Exception)
                    {
                        SendSeverityMessage(string.Format(Agent.I18N.Translate("PlugInStoppedFailed", "{0} Failed to stop gracefully"), DisplayName), Severity.Warning);
                        Status = PlugInStatus.Error;
                        throw;
                    }
                    // Reached only when StopPlugIn did not throw.
                    Status = PlugInStatus.Stopped;
                }
            });
        }

        /// <summary>
        /// Get Specific Status Info
        /// </summary>
        /// <returns>Object is expected as JsonNet can handle that</returns>
        public Task<object> GetStatusInfo()
        {
            return Task.Run(() =>
            {
                object value = null;
                try
                {
                    // Exceptions are logged and turned into a null result, so the task never
                    // faults.
                    value = GetPlugInStatusInfo();
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.TraceError(e.ToString());
                }

                return value;
            });
        }

        /// <summary>
        /// Refreshes the Session Tokens 
        /// </summary>
        public Task TokenRefreshed()
        {
            if (RefeshToken != null)
            {
                return Task.Run(() =>
                {
                    try
                    {
                        RefeshToken();
                    }
                    catch (Exception)
                    {
                        Status = PlugInStatus.Error;
                        throw;
                    }
                });
            }

            // Returns null rather than a completed task when nobody subscribed, so callers must
            // check for null before awaiting.
            return null;
        }

        /// <summary>
        /// Protected implementation of Dispose pattern.
        /// </summary>
        /// <param name="disposing"></param>
        protected void Dispose(bool disposing)
        {
            // The finalizer passes false, so DisposePlugIn runs only on an explicit Dispose.
            if (disposing)
            {
                Status = PlugInStatus.Disposing;
                DisposePlugIn();
                Status = PlugInStatus.Disposed;
            }
        }

        /// <summary>
        /// Activate the plug-in instance.
        /// </summary>
        protected abstract void ActivatePlugIn();
        /// <summary>
        /// Stop the plug-in instance.
        /// </summary>
        protected abstract void StopPlugIn();
        /// <summary>
        /// Dispose of the plug-in instance.
        /// </summary>
        protected abstract void DisposePlugIn();

        /// <summary>
        /// Retrieves Plugin Specific Status Information.  Overridden by the plugin if Status Information is required.
        /// </summary>
        /// <returns>null</returns>
        protected virtual object GetPlugInStatusInfo()
        {
            return null;
        }

        /// <summary>
        /// Prepares the string and sends it to the user interface.
        /// </summary>
        /// <param name="message">string to be displayed</param>
        protected void SendMessage(string message)
        {
            Message?.Invoke(Name, message);
        }
        /// <summary>
        /// Prepares the string and sends it to the user interface.
        /// </summary>
        /// <param name="message">string to be displayed</param>
        /// <param name="statusDetail">Status Detail String</param>
        protected void SendMessageEx(string message, string statusDetail)
        {
            MessageEx?.Invoke(Name, message, statusDetail);
        }

        /// <summary>
        /// Prepares the string and sends it to the user interface.
        /// </summary>
        /// <param name="message">string to be displayed</param>
        /// <param name="severity">status <see cref="Dravonor.Synapse.Agent.PlugIn.Interfaces.Severity"/></param>
        protected void SendSeverityMessage(string message, Severity severity)
        {
            SeverityMessage?.Invoke(Name, message, severity);
        }

        /// <summary>
        /// Prepares the string and sends it to the user interface.  Keeps a Temporary String until
        /// the UI user interface is setup because of timing.
        /// </summary>
        /// <param name="statusDetail">text to be displayed</param>
        protected void AddStatusDetail(string statusDetail)
        {
            // With no handler yet, non-empty details accumulate one per line until a handler
            // exists.
            if (StatusDetail == null)
            {
                if (!string.IsNullOrEmpty(statusDetail))
                {
                    if (string.IsNullOrEmpty(TemporaryStatusDetail))
                    {
                        TemporaryStatusDetail = statusDetail;
                    }
                    else
                    {
                        TemporaryStatusDetail = TemporaryStatusDetail + Environment.NewLine + statusDetail;
                    }
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(TemporaryStatusDetail))
                {
                    if (!string.IsNullOrEmpty(statusDetail))
                    {
                        string detailMessage = TemporaryStatusDetail + Environment.NewLine + statusDetail;
                        StatusDetail(Name, detailMessage);
                    }
                    else
                    {
                        StatusDetail(Name, TemporaryStatusDetail);
                    }

                    // Cleared after flushing so cached lines are sent only once.
                    TemporaryStatusDetail = string.Empty;
                }
                else if (!string.IsNullOrEmpty(statusDetail))
                {
                    StatusDetail(Name, statusDetail);
                }
            }
        }
    }
}
