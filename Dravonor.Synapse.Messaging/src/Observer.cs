/*
 * Keeps one process-wide list of message listeners and routes each incoming message to the
 * matching callbacks. Listen adds entries and the UnListen overloads trim their key sets or remove
 * them, all under a static reader-writer lock; because the list and the lock are static, every
 * Observer instance shares them. MessageReceived, also reached through DispatchInternal, first
 * drops quick repeats of the login and logout keys. It then picks listeners by key and, when the
 * message carries a modality or procedure, by those sets, and runs each callback on a thread-pool
 * task. Errors go to Trace and to an event logger, which ReportError takes from IoC when none is
 * passed.
 */
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Messaging.Interfaces;
using Dravonor.Synapse.Messaging.Objects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Messaging
{
    /// <summary>
    /// Listener state lives in static fields, so a listener added through one instance is seen, and
    /// can be removed, through any other.
    /// </summary>
    public class Observer : Base, IObserver
    {
        protected IEventLogger _eventLogger;
        /// <summary>
        /// Read by MessageReceived under the read lock and changed only under the write lock by
        /// Listen and UnListen.
        /// </summary>
        private static List<Listener> _listeners = new List<Listener>();
        protected bool _disposed = false;

        static ReaderWriterLockSlim observerLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Assigned by each of the IoC Register methods; while null, messages are simply not echoed
        /// to a console.
        /// </summary>
        public static IMessageConsole messageConsole = null;

        /// <summary>
        /// The logger is used for errors in Listen and UnListen; MessageReceived is static and
        /// cannot reach it, so its errors resolve a logger through IoC instead.
        /// </summary>
        public Observer(IEventLogger eventLogger)
        {
            _eventLogger = eventLogger;
        }

        /// <summary>
        /// Re-raises a connection state change with this observer as the sender, so subscribers see
        /// the observer rather than the original source.
        /// </summary>
        protected void OnHubProxyConnectionStateChanged(object sender, ConnectionStateChangedEventArgs e)
        {
            this.ConnectionStateChanged?.Invoke(this, e);
        }

        public event EventHandler<ConnectionStateChangedEventArgs> ConnectionStateChanged;

        public static void ReportError(string errorMessage, IEventLogger eventLogger = null)
        {
            Trace.TraceError(errorMessage);
            if (eventLogger == null)
            {
                // Needs one of the IoC Register methods to have run first, since the container is
                // only assigned there.
                eventLogger = IoC.GetInstance<IEventLogger>();
            }
            eventLogger.WriteEntry(errorMessage, System.Diagnostics.EventLogEntryType.Error);
        }


        /// <summary>
        /// Appends an entry without checking for an existing one, so registering the same callback
        /// and keys twice makes the callback run twice per message. With null keys the entry
        /// receives every message that has no modality or procedure. Returns true or rethrows.
        /// </summary>
        public bool Listen(string desktopSessionId, Action<string> callback, HashSet<string> keys = null)
        {
            try
            {
                // Names the declaring type of the method three stack frames up, the first key and
                // the callback's method name; callback must be non-null because its Method is read
                // here.
                Trace.TraceInformation(new StackTrace().GetFrame(3).GetMethod().DeclaringType.Name + " Listening to " + ((keys != null && keys.Count > 0) ? keys.ToList()[0] : "") + " - " + callback.Method.Name);
                observerLock.EnterWriteLock();
                _listeners.Add(new Listener()
                {
                    callback = callback,
                    keys = keys
                });
                return true;
            }
            catch (Exception ex)
            {
                ReportError("ERROR in Dravonor.Synapse.Messaging.Observer.Listen: " + ex.ToString(), _eventLogger);
                throw;
            }
            finally
            {
                observerLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Adds an entry whose modalityCallback is invoked only for messages carrying a modality or
        /// procedure; for those, keys must be non-null and contain the message key. Modalities may
        /// hold the markers "All" or "Default", which MessageReceived treats specially.
        /// </summary>
        public bool Listen(string desktopSessionId, Action<string, string, string> callback, HashSet<string> keys = null, HashSet<string> modalities = null, HashSet<string> procedures = null)
        {
            try
            {
                if (procedures != null)
                {
                    // Edits the caller's own set in place.
                    procedures.Remove(""); //procedures can have keys with space chars "" 
                                           //remove these empty keys before making changes to procedures key
                }
                Trace.TraceInformation(new StackTrace().GetFrame(3).GetMethod().DeclaringType.Name + " Listening to " + ((keys != null && keys.Count > 0) ? keys.ToList()[0] : "") + " - " + callback.Method.Name);
                observerLock.EnterWriteLock();
                _listeners.Add(new Listener()
                {
                    modalityCallback = callback,
                    keys = keys,
                    modalities = modalities,
                    procedures = procedures
                });
                return true;
            }
            catch (Exception ex)
            {
                ReportError("ERROR in Dravonor.Synapse.Messaging.Observer.Listen: " + ex.ToString(), _eventLogger);
                throw;
            }
            finally
            {
                observerLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Used to internally dispatch messages to the desktop
        /// </summary>
        /// <param name="message"></param>
        /// <param name="key"></param>
        public void DispatchInternal(string message, string key = null)
        {
            // Goes through the same duplicate check and routing as an external message, with no
            // sender.
            MessageReceived(null, new MessageReceivedEventArgs() { data = message, key = key});
        }

        /// <summary>
        /// A struct, so the fields are changed through the array index, which updates the array
        /// element itself.
        /// </summary>
        private struct DuplicateMessageModel
        {
            public string key;
            public DateTime messageTime;
            public string defeatingKey;
            public int defeatingIndex;
        }

        static object repeatingMessageLock = new object();
        /// <summary>
        /// Two entries, each naming the other's key as the key that resets it.
        /// </summary>
        static DuplicateMessageModel[] DuplicateMessages = new DuplicateMessageModel[]
        {
            new DuplicateMessageModel()
            {
                key = "sso.user.loggedout",
                messageTime = DateTime.Now.AddMilliseconds(-repeatingThreshold),
                defeatingKey= "sso.user.loggedin",
                defeatingIndex = 1
            },
            new DuplicateMessageModel()
            {
                key = "sso.user.loggedin",
                messageTime = DateTime.Now.AddMilliseconds(-repeatingThreshold),
                defeatingKey = "sso.user.loggedout",
                defeatingIndex = 0
            }
        };
        /// <summary>
        /// Milliseconds. A constant, so the entries above start one threshold in the past and the
        /// first message of each key passes.
        /// </summary>
        const double repeatingThreshold = 10000;

        /// <summary>
        /// Example with the 10000 ms threshold: loggedout at t=0 passes and is recorded; loggedout
        /// at t=4000 is cancelled; loggedin at t=5000 is within 10000 ms of loggedout's recorded
        /// 4000, so loggedout's time drops to 4000-10000, and the next loggedout passes.
        /// </summary>
        static bool IsUndesirableDuplicateMessage(MessageReceivedEventArgs msg, DateTime messageTime)
        {
            bool cancel = false;
            // LOG messages never touch the table and are never cancelled.
            if (msg.key != "LOG") // not for logs
            {
                lock (repeatingMessageLock)
                {
                    for (int i = 0; i < DuplicateMessages.Length; i++)
                    {
                        if (msg.key == DuplicateMessages[i].key)
                        {
                            if (messageTime.Subtract(DuplicateMessages[i].messageTime).TotalMilliseconds < repeatingThreshold)
                            {
                                cancel = true;
                                // Rewrites the caller's event args, so the tracers record the
                                // marked key, and later entries in this loop no longer match the
                                // message.
                                msg.key = msg.key + " ( undesirable message duplication detected, not dispatched )";
                                MessageTracerInitializer.MessageTrace?.ReceivedMessageKey(msg, messageTime);
                                MessageTracerInitializer.MessageTraceDetail?.ReceivedMessage(msg, messageTime);
                            }
                            // Refreshed even when the message is cancelled, so repeats arriving
                            // every 4000 ms keep being cancelled until a 10000 ms gap or the
                            // opposite key arrives.
                            DuplicateMessages[i].messageTime = messageTime;
                        }
                        else if (msg.key == DuplicateMessages[i].defeatingKey)
                        {
                            if (messageTime.Subtract(DuplicateMessages[i].messageTime).TotalMilliseconds < repeatingThreshold)
                            {
                                Trace.TraceInformation("Resetting " + DuplicateMessages[i].key + " from " + msg.key);
                                // Moving the recorded time one full threshold back makes the next
                                // message of that key pass the check.
                                DuplicateMessages[i].messageTime = DuplicateMessages[i].messageTime.AddMilliseconds(-repeatingThreshold);
                            }
                        }
                    }
                }
            }
            return cancel;
        }
        
        /// <summary>
        /// Cancelled duplicates stop here. Otherwise listeners are chosen under the read lock into
        /// a copied list, and callbacks run outside the lock on Task.Run, so their order is not
        /// fixed and this method returns before they finish. Any failure is reported, never thrown.
        /// </summary>
        protected static void MessageReceived(object sender, MessageReceivedEventArgs msg)
        {
            try
            {
                DateTime now = DateTime.Now;
                bool cancel = IsUndesirableDuplicateMessage(msg, now);

                if (!cancel)
                {
                    // A message counts as carrying a value when either modality or procedure is
                    // non-empty; this picks both the key filter and the dispatch branch below.
                    bool containsValue = !string.IsNullOrEmpty(msg.modality) || !string.IsNullOrEmpty(msg.procedure);
                    // Starts empty, so if the filter throws, no listener is called for this
                    // message.
                    List<Listener> listeners = new List<Listener>();
                    try
                    {
                        observerLock.EnterReadLock();
                        if (containsValue)
                        {
                            // With a value, only entries that list the message key explicitly
                            // qualify; entries with null keys are skipped.
                            listeners = _listeners.Where(listener => msg.key != string.Empty && listener.keys != null && listener.keys.Contains(msg.key)).ToList();
                        }
                        else
                        {
                            // Without a value, null keys act as a wildcard; an empty message key
                            // reaches only those wildcard entries.
                            listeners = _listeners.Where(listener => listener.keys == null || (msg.key != string.Empty && listener.keys.Contains(msg.key))).ToList();
                        }
                    }
                    catch (Exception ex)
                    {
                        ReportError("ERROR, Issues converting list: " + ex.ToString());
                    }
                    finally
                    {
                        observerLock.ExitReadLock();
                    }

                    //Write all log entries coming back over to the console
                    if (msg.key != "LOG")
                    {
                        // The console sees every non-LOG message that passed the duplicate check,
                        // before its callbacks are scheduled.
                        messageConsole?.ReceivedMessage(msg, now);
                    }

                    if (containsValue)
                    {
                        //Handle value / CallbackWithModality version
                        var modalities = (msg.modality != null) ? new HashSet<string>(msg.modality.Split(',')) : new HashSet<string>();
                        // Example: modality "CT,,MR" splits into "CT", "" and "MR", and removing
                        // "" leaves CT and MR.
                        modalities.Remove(""); //Remove any space chars
                        var procedures = (msg.procedure != null) ? new HashSet<string>(msg.procedure.Split(',')) : new HashSet<string>();
                        procedures.Remove(""); //remove any space char procedures.

                        //Key has matching Modality and matching procedures
                        if (listeners.Any(listener => listener.modalities != null && listener.modalities.Overlaps(modalities)) || listeners.Any(listener => listener.procedures != null && listener.procedures.Overlaps(procedures)))
                        {
                            // Example: listeners A with modalities {CT}, B with {Default} and C
                            // with null, message modality CT. A overlaps, so this branch runs and
                            // calls A and C; B is called only if it also holds "All" or its
                            // procedures overlap.
                            foreach (var listener in listeners.Where(listener => listener.modalities == null || listener.modalities.Overlaps(modalities) || listener.modalities.Contains("All") || (listener.procedures != null && listener.procedures.Overlaps(procedures))))
                            {
                                var currentListener = listener;
                                Task.Run(new Action(() =>
                                {
                                    try
                                    {
                                        // Both callback fields are tried, so an entry added by the
                                        // single-argument Listen also runs here when its key
                                        // matches.
                                        currentListener.modalityCallback?.Invoke(msg.modality, msg.procedure, msg.data);
                                        currentListener.callback?.Invoke(msg.data);
                                    }
                                    catch (Exception ex)
                                    {
                                        ReportError("ERROR, one of the plugins threw an exception while processing a message: " + ex.ToString());
                                    }
                                }));
                            }
                        }
                        //Key is not specific to any modality or procedure so fire all
                        else
                        {
                            // Example: with A holding {MR} instead, nothing overlaps, so only B
                            // ("Default") and C (null) are called.
                            foreach (var listener in listeners.Where(listener => listener.modalities == null || listener.modalities.Contains("Default") || listener.modalities.Contains("All")))
                            {
                                var currentListener = listener;
                                Task.Run(new Action(() =>
                                {
                                    try
                                    {
                                        currentListener.modalityCallback?.Invoke(msg.modality, msg.procedure, msg.data);
                                        currentListener.callback?.Invoke(msg.data);
                                    }
                                    catch (Exception ex)
                                    {
                                        ReportError("ERROR, one of the plugins threw an exception while processing a message: " + ex.ToString());
                                    }
                                }));
                            }
                        }
                    }
                    else
                    {
                        //Handle non-callback version
                        foreach (var listener in listeners)
                        {
                            var currentListener = listener;
                            Task.Run(new Action(() =>
                            {
                                try
                                {
                                    // Only the single-argument callback runs here, so entries
                                    // added with a modalityCallback alone do nothing for messages
                                    // without modality or procedure.
                                    currentListener.callback?.Invoke(msg.data);
                                }
                                catch (Exception ex)
                                {
                                    ReportError("ERROR, one of the plugins threw an exception while processing a message: " + ex.ToString());
                                }
                            }));
                        };
                    }
                    // Runs after the callbacks are scheduled, so the tracers may record a message
                    // before its callbacks have run.
                    if (msg.key != "LOG")
                    {
                        MessageTracerInitializer.MessageTrace?.ReceivedMessageKey(msg, now);
                        MessageTracerInitializer.MessageTraceDetail?.ReceivedMessage(msg, now);
                    }
                }
            }
            catch (Exception ex)
            {
                ReportError("ERROR in Dravonor.Synapse.Messaging.Observer.MessageReceived: " + ex.ToString());
            }
        }

        /// <summary>
        /// Clears every listener of every instance, whatever session id is passed.
        /// </summary>
        public bool UnListen(string desktopSessionId)
        {
            try
            {
                Trace.TraceInformation("Unlistening all");
                observerLock.EnterWriteLock();
                for (int i = _listeners.Count - 1; i >= 0; i--)
                {
                    _listeners.RemoveAt(i);
                }
                return true;
            }
            catch (Exception ex)
            {
                ReportError("ERROR in Dravonor.Synapse.Messaging.Observer.UnListen(desktopSessionId): " + ex.ToString(), _eventLogger);
                throw;
            }
            finally
            {
                observerLock.ExitWriteLock();
            }
        }

        public bool UnListen(string desktopSessionId, Action<string> callback, string key)
        {
            // A null key becomes a null set, which takes the branch that removes whole entries.
            return UnListen(desktopSessionId, callback, (key != null) ? new HashSet<string>() { key } : null);
        }

        public bool UnListen(string desktopSessionId, Action<string, string, string> modalityCallback, string key)
        {
            return UnListen(desktopSessionId, modalityCallback, (key != null) ? new HashSet<string>() { key } : null);
        }

        /// <summary>
        /// With keys, only removes those keys from entries using the same callback (delegates
        /// compare by method and target) and keeps the entries. Example: after Listen(cb, {a,b}),
        /// UnListen(cb, {a,b}) leaves an entry with an empty set that matches nothing; a later
        /// UnListen(cb) removes it.
        /// </summary>
        public bool UnListen(string desktopSessionId, Action<string> callback, HashSet<string> keys = null)
        {
            try
            {
                Trace.TraceInformation(new StackTrace().GetFrame(3).GetMethod().DeclaringType.Name + " Unlistening to " + ((keys != null && keys.Count > 0) ? keys.ToList()[0] : "") + " - " + callback.Method.Name);
                observerLock.EnterWriteLock();
                if (keys != null && keys.Count > 0)
                {
                    // Iterates a copy of the list; only the entries' key sets change in this
                    // branch.
                    foreach (Listener listener in _listeners.ToList())
                    {
                        if(listener.callback == callback && listener.keys != null)
                        {
                            foreach(var key in keys)
                            {
                                if(listener.keys.Contains(key))
                                {
                                    listener.keys.Remove(key);
                                } 
                            }
                        }
                    }
                    return true;
                }

                // Without keys, only entries whose key set is null or empty are removed; entries
                // still holding keys stay. Walking backward keeps RemoveAt from shifting entries
                // not yet visited.
                for(int i = _listeners.Count - 1; i >= 0; i--)
                {
                    if (_listeners[i].callback == callback)
                    {
                        if(_listeners[i].keys == null || _listeners[i].keys.Count == 0)
                        {
                            _listeners.RemoveAt(i);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                ReportError("ERROR in Dravonor.Synapse.Messaging.Observer.UnListen(desktopSessionId,callback,keys): " + ex.ToString(), _eventLogger);
                throw;
            }
            finally
            {
                observerLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Same rules as the single-argument overload, matching on modalityCallback instead of
        /// callback.
        /// </summary>
        public bool UnListen(string desktopSessionId, Action<string, string, string> modalityCallback, HashSet<string> keys = null)
        {
            try
            {
                Trace.TraceInformation(new StackTrace().GetFrame(3).GetMethod().DeclaringType.Name + " Unlistening to " + ((keys != null && keys.Count > 0) ? keys.ToList()[0] : "") + " - " + modalityCallback.Method.Name);
                observerLock.EnterWriteLock();
                if (keys != null && keys.Count > 0)
                {
                    foreach (Listener listener in _listeners.ToList())
                    {
                        if (listener.modalityCallback == modalityCallback && listener.keys != null)
                        {
                            foreach (var key in keys)
                            {
                                if (listener.keys.Contains(key))
                                {
                                    listener.keys.Remove(key);
                                }
                            }
                        }
                    }
                    return true;
                }

                for (int i = _listeners.Count - 1; i >= 0; i--)
                {
                    if (_listeners[i].modalityCallback == modalityCallback)
                    {
                        if (_listeners[i].keys == null || _listeners[i].keys.Count == 0)
                        {
                            _listeners.RemoveAt(i);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                ReportError("ERROR in Dravonor.Synapse.Messaging.Observer.UnListen(desktopSessionId,callback,keys): " + ex.ToString(), _eventLogger);
                throw;
            }
            finally
            {
                observerLock.ExitWriteLock();
            }
        }
    }
}
