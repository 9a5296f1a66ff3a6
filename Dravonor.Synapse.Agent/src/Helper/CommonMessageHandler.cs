using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Messaging.Interfaces;
using NAct;
using Dravonor.Synapse.Agent.Interfaces;
using Newtonsoft.Json;

namespace Dravonor.Synapse.Agent.Helper
{
    /// <summary>
    /// Represents any message handler
    /// </summary>
    abstract internal class CommonMessageHandler : MessageTraceFilter, IAgentMessageHandler
    {
        /// <summary>
        /// Object responsible for the management of the connection stack (connections, channels, queues, etc)
        /// </summary>
        protected IMessageManager manager;
        /// <summary>
        /// The agent that receives status messages diverted from the message bus; set once in the
        /// constructor.
        /// </summary>
        private IAgentInternal agent;

        #region public properties

        /// <summary>
        /// Only derived handlers set this; the base class never changes it.
        /// </summary>
        public bool IsInitialized { get; protected set; }

        #endregion public properties

        #region IMessageTracer implementation

        /// <summary>
        /// Tracing is delegated to the manager, so the manager must be assigned and must implement
        /// IMessageTracer before this is read or set, otherwise a NullReferenceException is thrown.
        /// </summary>
        bool IMessageTracer.Enabled
        {
            get => (manager as IMessageTracer).Enabled;
            set => (manager as IMessageTracer).Enabled = value;
        }

        #endregion IMessageTracer implementation

        #region interface
        /// <summary>
        /// Declared abstract so each handler supplies its own event storage; the base constructor
        /// subscribes to it.
        /// </summary>
        public abstract event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
        public abstract void Dispose();
        public abstract void SendMessage(string message, string key = null);
        /// <summary>
        /// Derived handlers implement delivery here; delayMs lets a caller postpone dispatch, and
        /// zero means no delay.
        /// </summary>
        protected abstract Task SendMessageAsyncInternal(string message, string key = null, int delayMs = 0);

        #endregion interface

        /// <summary>
        /// A constructor
        /// </summary>
        public CommonMessageHandler(IAgentInternal agent) : base(agent.DesktopLogSeverity)
        {
            this.agent = agent;
            // This subscription runs while the derived class is still being constructed, so the
            // derived event accessor must not depend on fields set later in the derived
            // constructor.
            ConnectionStateChanged += ConnectionStateChangedImpl;
        }

        /// <summary>
        /// Derived Dispose implementations should call this so the handler subscribed in the
        /// constructor is removed.
        /// </summary>
        public void DisposeBase()
        {
            ConnectionStateChanged -= ConnectionStateChangedImpl;
        }

        /// <summary>
        /// Intentionally empty; it exists only so the constructor has a handler to attach and
        /// DisposeBase has one to detach.
        /// </summary>
        private void ConnectionStateChangedImpl(object sender, ConnectionStateChangedEventArgs e)
        {
        }

        /// <summary>
        /// Routes status messages to the agent instead of the bus unless the message says it was
        /// already dispatched; all other keys go straight to the manager.
        /// </summary>
        protected Task SendFilteredMessage(string message, string key)
        {
            // Key comparison is ordinal and case sensitive, so only this exact key is diverted.
            if (key == "Dcm.ExternalIntegration.Status")
            {
                // A message that is not valid JSON throws here, outside the try below, and the
                // exception reaches the caller.
                dynamic messageObj = JsonConvert.DeserializeObject(message);
                bool sendStatus = false;
                // A missing or non-boolean StatusDispatched property, or a null message object,
                // leaves sendStatus false, so the status goes to the agent.
                try
                {
                    sendStatus = messageObj.StatusDispatched;
                }
                catch (Exception)
                {

                }

                // Diverted status messages are never also sent to the bus; only a message marked
                // as already dispatched falls through to the manager.
                if (sendStatus == false)
                {
                    // SendStatus is synchronous, so it runs on the thread pool to give the caller
                    // a Task like the bus path does.
                    return Task.Run(() =>
                        {
                            agent.SendStatus(message, StatusScope.All, true);
                        });
                }
            }

            return manager.SendMessage(message, key);
        }

        /// <summary>
        /// Begins dispatching a message to other plug-in applications connected to the current Agent.
        /// </summary>
        /// <param name="message">A message to dispatch.</param>
        /// <param name="key">An optional key associated with the message.</param>
        public async Task SendMessageAsync(string message, string key = null, int delayMs = 0)
        {
            // Awaited so that exceptions from the derived implementation surface through the
            // returned task.
            await SendMessageAsyncInternal(message, key, delayMs);
        }

        /// <summary>
        /// Begins dispatching an internal message to other plug-in applications connected to the current Agent.
        /// </summary>
        /// <param name="message">A message to dispatch.</param>
        /// <param name="key">An optional key associated with the message.</param>
        public Task SendInternalMessageAsync(string message, string key = null)
        {
            // Internal messages bypass the status filter and go straight to the manager.
            return manager.SendInternalMessage(message, key);
        }

        /// <summary>
        /// Listens for any messages with the specified key.
        /// </summary>
        /// <param name="callback">The callback function to handle the message.</param>
        /// <param name="keys">A set of keys 'callback' is listening for.</param>
        /// <returns>'true' if the listen is successful; 'false' if the associated <see cref="IMessageManager"/> is disposed.</returns>
        public bool Listen(Action<string> callback, string key)
        {
            // Returns false rather than throwing when no manager has been assigned; every Listen
            // and UnListen overload below follows the same rule.
            return (manager != null && manager.Listen(callback, key));
        }

        /// <summary>
        /// Listens for any messages with the set of specified keys.
        /// </summary>
        /// <param name="callback">The callback function to handle the message.</param>
        /// <param name="keys">A set of keys 'callback' is listening for.</param>
        /// <returns>'true' if the listen is successful; 'false' if the associated <see cref="IMessageManager"/> is disposed.</returns>
        public bool Listen(Action<string> callback, HashSet<string> keys = null)
        {
            return (manager != null && manager.Listen(callback, keys));
        }

        /// <summary>
        /// Listens for any DICOM messages with the specified key, modality, and procedure.
        /// </summary>
        /// <param name="callback">The callback function to handle the message. The three values are the message content, modality, and procedure</param>
        /// <param name="keys">The key 'callback' is listening for. If Key is null, then the 'modalities' and 'procedures' parameters
        /// are ignored and no wildcards or filters are established. That is 'callback' will receive event notification on 
        /// every message for all modalities and procedures.</param>
        /// <param name="modalities">The modality (image source) 'callback' is listening for. If 'modalities' is null, it is ignored as 
        /// a filter. If both 'keys' and 'modalities' are not null, then a key event is raised on all modalities matching
        /// the specified key.</param>
        /// <param name="procedures">The procedure (e.g. series description) 'callback' is listening for. If 'procedures' is null, it is ignored 
        /// ignored as a filter. If both 'keys' and 'procedures' are not null, then a key event is raised on all procedures matching
        /// the specified key.</param>
        /// <returns>'true' if the listen is successful; 'false' if the associated <see cref="IMessageManager"/> is disposed.</returns>
        public bool Listen(Action<string, string, string> callback, string key, string modality, string procedure)
        {
            return (manager != null && manager.Listen(callback, key, modality, procedure));
        }

        /// <summary>
        /// Listens for any DICOM messages with the specified key, modality, and procedure.
        /// </summary>
        /// <param name="callback">The callback function to handle the message. The three values are the message content, modality, and procedure</param>
        /// <param name="keys">The set of keys 'callback' is listening for. If Key is null, then the 'modalities' and 'procedures' parameters
        /// are ignored and no wildcards or filters are established. That is 'callback' will receive event notification on 
        /// every message for all modalities and procedures.</param>
        /// <param name="modalities">The modality (image source) 'callback' is listening for. If 'modalities' is null, it is ignored as 
        /// a filter. If both 'keys' and 'modalities' are not null, then a key event is raised on all modalities matching
        /// the specified key.</param>
        /// <param name="procedures">The procedure (e.g. series description) 'callback' is listening for. If 'procedures' is null, it is ignored 
        /// ignored as a filter. If both 'keys' and 'procedures' are not null, then a key event is raised on all procedures matching
        /// the specified key.</param>
        /// <returns>'true' if the listen is successful; 'false' if the associated <see cref="IMessageManager"/> is disposed.</returns>
        public bool Listen(Action<string, string, string> callback, HashSet<string> keys, string modality, string procedure)
        {
            return (manager != null && manager.Listen(callback, keys, modality, procedure));
        }

        /// <summary>
        /// Listens for any DICOM messages with the specified key, modality, and procedure.
        /// </summary>
        /// <param name="callback">The callback function to handle the message. The three values are the message content, modality, and procedure</param>
        /// <param name="keys">The key 'callback' is listening for. If Key is null, then the 'modalities' and 'procedures' parameters
        /// are ignored and no wildcards or filters are established. That is 'callback' will receive event notification on 
        /// every message for all modalities and procedures.</param>
        /// <param name="modalities">The modalities (image source) 'callback' is listening for. If 'modalities' is null or empty, it is ignored as 
        /// a filter. If both 'keys' and 'modalities' are not null and not empty, then a key event is raised on all modalities matching
        /// the specified key.</param>
        /// <param name="procedures">The procedures (e.g. series description) 'callback' is listening for. If 'procedures' is null or empty, it is ignored 
        /// ignored as a filter. If both 'keys' and 'procedures' are not null and not empty, then a key event is raised on all procedures matching
        /// the specified key.</param>
        /// <returns>'true' if the listen is successful; 'false' if the associated <see cref="IMessageManager"/> is disposed.</returns>
        public bool Listen(Action<string, string, string> callback, string key, HashSet<string> modalities, HashSet<string> procedures)
        {
            return (manager != null && manager.Listen(callback, key, modalities, procedures));
        }

        /// <summary>
        /// Listens for any DICOM messages with the specified key, modality, and procedure.
        /// </summary>
        /// <param name="callback">The callback function to handle the message. The three values are the message content, modality, and procedure</param>
        /// <param name="keys">The set of keys 'callback' is listening for. If Key is null, then the 'modalities' and 'procedures' parameters
        /// are ignored and no wildcards or filters are established. That is 'callback' will receive event notification on 
        /// every message for all modalities and procedures.</param>
        /// <param name="modalities">The modalities (image source) 'callback' is listening for. If 'modalities' is null or empty, it is ignored as 
        /// a filter. If both 'keys' and 'modalities' are not null and not empty, then a key event is raised on all modalities matching
        /// the specified key.</param>
        /// <param name="procedures">The procedures (e.g. series description) 'callback' is listening for. If 'procedures' is null or empty, it is ignored 
        /// ignored as a filter. If both 'keys' and 'procedures' are not null and not empty, then a key event is raised on all procedures matching
        /// the specified key.</param>
        /// <returns>'true' if the listen is successful; 'false' if the associated <see cref="IMessageManager"/> is disposed.</returns>
        public bool Listen(Action<string, string, string> callback, HashSet<string> keys, HashSet<string> modalities, HashSet<string> procedures)
        {
            return (manager != null && manager.Listen(callback, keys, modalities, procedures));
        }

        /// <summary>
        /// Stops listeing for any messages with the specified key.
        /// </summary>
        /// <param name="callback">The callback function to handle the message.</param>
        /// <param name="keys">The key 'callback' is listening for.</param>
        /// <returns>'true' if at least one listener is removed; 'false' if the callback does not exist for the
        /// specified key, or the associated <see cref="IMessageManager"/> is set to null.</returns>
        public bool UnListen(Action<string> callback, string key)
        {
            return (manager != null && manager.UnListen(callback, key));
        }

        /// <summary>
        /// Stops listeing for any messages with the specified key.
        /// </summary>
        /// <param name="callback">The callback function to handle the message.</param>
        /// <param name="keys">The key 'callback' is listening for.</param>
        /// <returns>'true' if at least one listener is removed; 'false' if the callback does not exist for the
        /// specified key, or the associated <see cref="IMessageManager"/> is set to null.</returns>
        public bool UnListen(Action<string, string, string> callback, string key)
        {
            return (manager != null && manager.UnListen(callback, key));
        }

        /// <summary>
        /// Stops listeing for any messages with or all specified keys.
        /// </summary>
        /// <param name="callback">The callback function to handle the message.</param>
        /// <param name="keys">The keys set handled by 'callback'. If 'keys' is null, all messages for this
        /// 'callback' are removed.</param>
        /// <returns>'true' if at least one listener is removed; 'false' if the callback does not exist for the
        /// any or specified keys, or the associated <see cref="IMessageManager"/> is set to null.</returns>
        public bool UnListen(Action<string> callback, HashSet<string> keys = null)
        {
            return (manager != null && manager.UnListen(callback, keys));
        }

        /// <summary>
        /// Stops listeing for any messages with or all specified keys.
        /// </summary>
        /// <param name="callback">The callback function to handle the message.</param>
        /// <param name="keys">The keys set handled by 'callback'. If 'keys' is null, all messages for this
        /// 'callback' are removed.</param>
        /// <returns>'true' if at least one listener is removed; 'false' if the callback does not exist for the
        /// any or specified keys, or the associated <see cref="IMessageManager"/> is set to null.</returns>
        public bool UnListen(Action<string, string, string> callback, HashSet<string> keys = null)
        {
            return (manager != null && manager.UnListen(callback, keys));
        }

        /// <summary>
        /// Stops listeing for all messages.
        /// </summary>
        /// <returns>'true' if at least one listener is removed; 'false' if the associated <see cref="IMessageManager"/> is set to null.</returns>
        public bool UnListen()
        {
            // Removes every listener registered through this manager, not only those added by one
            // caller.
            return (manager != null && manager.UnListen());
        }
    }
}
