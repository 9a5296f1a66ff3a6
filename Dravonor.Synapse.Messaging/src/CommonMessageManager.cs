/*
 * Shared base for message managers that send messages through an IMessage messenger and register
 * listeners on an IObserver, always scoped by DesktopSessionID. The fields start null here, and a
 * subclass must assign _messenger and _observer (SignalRMessageManager does so in
 * InitializeAsync). Until then Listen and UnListen return false, and SendMessage only writes
 * "could not send" trace entries. Sends are traced to the static MessageTracerInitializer tracers
 * and to an optional message console.
 */
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Messaging.Interfaces;
using Dravonor.Synapse.Messaging.Helpers;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Dravonor.Synapse.Messaging
{
    public abstract class CommonMessageManager : Base, IMessageManager, IMessageTracer
    {
        protected IMessage _messenger;
        protected IObserver _observer;
        protected IEventLogger _eventLogger;
        protected bool _disposed = false;

        public abstract event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;
        protected IMessageConsole messageConsole;

        /// <summary>
        /// Forwards to the static MessageTracerInitializer.Enabled, so toggling it through any
        /// manager changes tracing for the whole process.
        /// </summary>
        bool IMessageTracer.Enabled
        {
            get
            {
                return MessageTracerInitializer.Enabled;
            }
            set
            {
                MessageTracerInitializer.Enabled = value;
            }
        }

        /// <summary>
        /// Internal messages bypass the messenger and are dispatched to the local observer on a
        /// thread-pool task; _observer must already be assigned.
        /// </summary>
        public Task SendInternalMessage(string message, string key = null)
        {
            return Task.Run(() => {
                _observer.DispatchInternal(message, key);
            });
        }

        public Task SendMessage(string message, string key = null)
        {
            return this.SendMessageAsync(message, key);
        }


        private async Task SendMessageAsync(string message, string key = null)
        {
            if (_messenger != null)
            {
                // Captured before the await, so the console records when the send started, not
                // when it finished.
                DateTime sent = DateTime.Now;
                await _messenger.Notify(message, this.DesktopSessionID, key);
                // Trace entries are written only after Notify completes; if Notify fails, its
                // exception propagates through the returned task and nothing is traced.
                MessageTracerInitializer.MessageTrace?.SentMessageKey(key, message);
                MessageTracerInitializer.MessageTraceDetail?.SentMessage(key, message);
                this.messageConsole?.SentMessage(key, message, sent);
            }
            else
            {
                // The suffix is appended to the key, so a null key produces the text " could not
                // send, no proxy".
                MessageTracerInitializer.MessageTrace?.SentMessageKey(key + " could not send, no proxy", message);
                MessageTracerInitializer.MessageTraceDetail?.SentMessage(key + " could not send, no proxy", message);
            }
        }

        public bool Listen(Action<string> callback, string key)
        {
            if (_observer == null)
            {
                return false;
            }

            // A single key is wrapped in a one-element set so that all overloads reach the same
            // observer method.
            return _observer.Listen(DesktopSessionID, callback, new HashSet<string> { key });
        }

        public bool Listen(Action<string> callback, HashSet<string> keys = null)
        {
            if (_observer == null)
            {
                return false;
            }

            return _observer.Listen(DesktopSessionID, callback, keys);
        }

        public bool Listen(Action<string, string, string> callback, string key, string modality, string procedure)
        {
            if (_observer == null)
            {
                return false;
            }

            // Modality and procedure arrive as comma-separated lists: "CT,MR" becomes {"CT","MR"}.
            // No trimming is done, so "CT, MR" gives " MR".
            return _observer.Listen(DesktopSessionID, callback, new HashSet<string> { key }, new HashSet<string>(modality.Split(',')), new HashSet<string>(procedure.Split(',')));
        }

        public bool Listen(Action<string, string, string> callback, string key, HashSet<string> modality, HashSet<string> procedure)
        {
            if (_observer == null)
            {
                return false;
            }

            return _observer.Listen(DesktopSessionID, callback, new HashSet<string> { key }, modality, procedure);
        }

        public bool Listen(Action<string, string, string> callback, HashSet<string> keys, string modality, string procedure)
        {
            if (_observer == null)
            {
                return false;
            }

            return _observer.Listen(DesktopSessionID, callback, keys, new HashSet<string>(modality.Split(',')), new HashSet<string>(procedure.Split(',')));
        }

        public bool Listen(Action<string, string, string> callback, HashSet<string> keys, HashSet<string> modality, HashSet<string> procedure)
        {
            if (_observer == null)
            {
                return false;
            }

            return _observer.Listen(DesktopSessionID, callback, keys, modality, procedure);
        }

        public bool UnListen(Action<string> callback, string key)
        {
            if (_observer == null)
            {
                return false;
            }

            // A null key is passed on as a null set, not as a set containing null.
            return _observer.UnListen(DesktopSessionID, callback, key == null ? null : new HashSet<string> { key });
        }

        public bool UnListen(Action<string, string, string> callback, string key)
        {
            if (_observer == null)
            {
                return false;
            }

            return _observer.UnListen(DesktopSessionID, callback,  key == null ? null : new HashSet<string> { key });
        }

        public bool UnListen(Action<string> callback, HashSet<string> keys = null)
        {
            if (_observer == null)
            {
                return false;
            }

            return _observer.UnListen(DesktopSessionID, callback, keys);
        }

        public bool UnListen(Action<string, string, string> callback, HashSet<string> keys = null)
        {
            if (_observer == null)
            {
                return false;
            }

            return _observer.UnListen(DesktopSessionID, callback, keys);
        }

        public bool UnListen()
        {
            if (_observer == null)
            {
                return false;
            }

            return _observer.UnListen(DesktopSessionID);
        }

        /// <summary>
        /// Defaults to empty; subclasses assign it, and it tags every send, listen and unlisten.
        /// </summary>
        public string DesktopSessionID { get; protected set; } = string.Empty;
    }
}
