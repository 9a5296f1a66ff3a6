/*
 * Keeps a set of keyed messages, each with a severity and the time it was last set. It joins the
 * entries that pass the Severity filter with CRLF into the inherited Content, so every change
 * shows or refreshes the tray window. Entries expire by age, but age is checked only when a
 * message is added or removed. SuspendUpdate holds back rebuilding until it is set back to false.
 */
using Dravonor.Synapse.Win32;
using Dravonor.Synapse.XAML.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravonor.Synapse.XAML.TrayNotificationEx
{
    class TrayNotifyFormEx : TrayNotification.TrayNotifyForm, ITrayNotificationEx
    {
        private readonly object dataLock = new object();
        private Dictionary<string, NotifyEntry> values = new Dictionary<string, NotifyEntry>();

        /// <summary>
        /// Filter threshold: an entry is shown when its severity compares less than or equal to
        /// this value.
        /// </summary>
        public Severity Severity { get; set; } = Severity.Information;

        /// <summary>
        /// Seconds an entry lives; expired entries are purged at the start of AddMessage and
        /// RemoveMessage.
        /// </summary>
        public uint EntryLifetime { get; set; } = 6;

        bool _suspendUpdate = false;
        public bool SuspendUpdate
        {
            get
            {
                return _suspendUpdate;
            }
            // Clearing the flag rebuilds Content at once, so changes made while suspended appear
            // together.
            set
            {
                _suspendUpdate = value;
                if(!_suspendUpdate)
                {
                    UpdateMessage();
                }
            }
        }
        struct NotifyEntry
        {
            public Severity Severity { get; set; }
            public string Value { get; set; }
            public DateTime Time { get; set; }
        }
        /// <summary>
        /// Replaces the entry for an existing key or adds a new one, stamped with the current time.
        /// After the insert, entries older than 10 seconds are also removed, whatever EntryLifetime
        /// is.
        /// </summary>
        public void AddMessage(string key, string message, Severity severity)
        {
            lock (dataLock)
            {
                var now = DateTime.Now;
                 CleanMessages();
                if (values.TryGetValue(key, out NotifyEntry oldValue))
                    values[key] = new NotifyEntry(){ Value = message, Severity = severity , Time = DateTime.Now };
                else values.Add(key, new NotifyEntry() { Value = message, Severity = severity, Time = DateTime.Now });

                now = DateTime.Now;
                foreach (var extra in values.Where((item) =>
                {
                    return (now - item.Value.Time).TotalSeconds > 10;
                }).ToArray())
                    values.Remove(extra.Key);

                UpdateMessage();
            }
        }
        /// <summary>
        /// Rebuilds Content only when the key was present.
        /// </summary>
        public void RemoveMessage(string key)
        {
            lock (dataLock)
            {
                CleanMessages();
                if (values.TryGetValue(key, out NotifyEntry oldValue))
                {
                    values.Remove(key);
                    UpdateMessage();
                }
            }
        }

        private void CleanMessages()
        {
            var now = DateTime.Now;
            foreach (var remove in values.Where((item) =>
            {
                return (now - item.Value.Time).TotalSeconds > EntryLifetime;
            }).Select((item) => item.Key).ToArray())
                values.Remove(remove);
        }

        /// <summary>
        /// Filtered-out entries add no separator, so two shown messages produce "a\r\nb". With none
        /// shown, Content becomes empty, which hides a visible window.
        /// </summary>
        private void UpdateMessage()
        {
            if(!SuspendUpdate)
            {
                System.Text.StringBuilder m = new System.Text.StringBuilder("");

                bool first = true;
                foreach (var entry in values)
                {
                    if (entry.Value.Severity <= Severity)
                    {
                        if (!first)
                        {
                            m.Append("\r\n");
                        }
                        else
                        {
                            first = false;
                        }
                        m.Append(entry.Value.Value);
                    }
                }
                Content = m.ToString();
            }
            
        }

        /// <summary>
        /// Empties the entries without rebuilding, so Content keeps its text until the next add,
        /// remove or SuspendUpdate reset.
        /// </summary>
        public void Clear()
        {
            lock(dataLock)
            {
                values.Clear();
            }
        }
    }
}
