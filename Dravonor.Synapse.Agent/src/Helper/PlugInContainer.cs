/*
 * Wraps one plug-in behind the container interface so that plug-in failures do not reach the
 * agent. Each call is passed to the plug-in inside a try/catch. Status queries fall back to a
 * default, while Activate, Stop, TokenRefreshed and Dispose log the error and complete normally.
 * Both constructors subscribe to the plug-in's five events. The private handlers re-raise each
 * event from the container with the same arguments.
 */
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;

using NAct;

using System;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Agent.Helper
{
    internal class PlugInContainer : IPlugInContainer
	{
        /// <summary>
        /// Null when the container is built from a bare name; set by the PlugInInfo constructor.
        /// </summary>
        public PlugInInfo info { get; private set; }

        public PlugInContainer(IPlugIn plugIn, String plugInName, ILogger logger)
        {
            this.plugIn = plugIn;
            this.info = null;
            this.plugInName = plugInName;
            this.logger = logger;

            this.plugIn.StatusChange += new PlugInStatusChangedEventHandler(PlugInOnStatusChange);
            this.plugIn.Message += new PlugInMessageEventHandler(PlugInOnMessage);
            this.plugIn.MessageEx += new PlugInMessageExEventHandler(PlugInOnMessageEx);
            this.plugIn.SeverityMessage += new PlugInMessageSeverityEventHandler(PlugInOnSeverityMessage);
            this.plugIn.StatusDetail += new PlugInStatusDetailEventHandler(PlugInOnStatusDetail);
        }

        public PlugInContainer(IPlugIn plugIn, PlugInInfo info, ILogger logger)
        {
            this.plugIn = plugIn;
            this.info = info;
            // For example, InstanceName "Main" and ContractName "Reader" give "Main - Reader".
            this.plugInName = this.info.InstanceName + " - " + this.info.ContractName;
            this.logger = logger;

            this.plugIn.StatusChange += new PlugInStatusChangedEventHandler(PlugInOnStatusChange);
            this.plugIn.Message += new PlugInMessageEventHandler(PlugInOnMessage);
            this.plugIn.MessageEx += new PlugInMessageExEventHandler(PlugInOnMessageEx);
            this.plugIn.SeverityMessage += new PlugInMessageSeverityEventHandler(PlugInOnSeverityMessage);
            this.plugIn.StatusDetail += new PlugInStatusDetailEventHandler(PlugInOnStatusDetail);
        }

        public event PlugInStatusChangedEventHandler StatusChange;
        public event PlugInMessageEventHandler Message;
        public event PlugInStatusDetailEventHandler StatusDetail;
        public event PlugInMessageExEventHandler MessageEx;
        public event PlugInMessageSeverityEventHandler SeverityMessage;

        public void Dispose()
        {
            try
            {
                // Exceptions from the plug-in's Dispose are logged, not rethrown.
                this.plugIn.Dispose();
            }
            catch (Exception ex)
            {
                this.logger.Error("An exception occured during Plugin Dispose()", ex);
            }
        }

        public async Task<PlugInStatus> GetStatus()
        {
            // Stays Unknown if the plug-in throws, whether synchronously or from the awaited task.
            PlugInStatus status = PlugInStatus.Unknown;
            try
            {
                 status = await this.plugIn.GetStatus();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.ToString());
            }
            return status;
        }

        public async Task<PlugInInfo> GetInfo()
        {
            // Only wraps the stored info in a task, so it is null for containers built from a
            // name.
            return await Task.Run<PlugInInfo>(() =>
            { 
                return this.info;
            });
        }

        public async Task Activate()
        {
            try
            {
                await this.plugIn.Activate();
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
            }
        }

        public async Task Stop()
        {
            try
            {
                await this.plugIn.Stop();
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
            }
        }

        public async Task<object> GetStatusInfo()
        {
            // Null on failure, so callers must accept a null status object.
            object status = null;
            try
            {
                status = await this.plugIn.GetStatusInfo();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError(ex.ToString());
            }
            return status;
        }

        public async Task TokenRefreshed()
        {
            try
            {
                // A plug-in may return null instead of a task; that case is treated as already
                // finished.
                Task t = this.plugIn.TokenRefreshed();

                if (t != null)
                {
                    await t;
                }
            }
            catch (Exception ex)
            {
                this.logger.Error(ex.ToString());
            }
        }

        public Task<String> PlugInName()
        {
            // Returns the name set at construction, wrapped in a thread-pool task.
            return Task.Run<String>(() => 
            { 
                return this.plugInName; 
            });
        }

        private IPlugIn plugIn;
        private ILogger logger;
        private String plugInName;

        private void PlugInOnStatusChange(String name, PlugInStatus status)
        {
            // With no subscribers on the container, ?.Invoke raises nothing, so the plug-in's
            // event is dropped.
            this.StatusChange?.Invoke(name, status);
        }

        private void PlugInOnMessage(String name, String message)
        {
            this.Message?.Invoke(name, message);
        }
        protected void PlugInOnMessageEx(String name, String message, String statusDetail)
        {
            this.MessageEx?.Invoke(name, message, statusDetail);
        }

        protected void PlugInOnSeverityMessage(String name, String message, Severity severity)
        {
            this.SeverityMessage?.Invoke(name, message, severity);
        }
        protected void PlugInOnStatusDetail(String name, String statusDetail)
        {
            this.StatusDetail?.Invoke(name, statusDetail);
        }
    }
}
