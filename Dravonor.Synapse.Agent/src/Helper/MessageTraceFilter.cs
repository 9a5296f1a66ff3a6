/*
 * Keeps two process-wide key sets, both reference-counted, that decide whether a traced message
 * may be written. Keys added through AddNoTraceKey suppress tracing. Keys added through
 * AddLimitedTraceKey let a message through only when its value differs from the last value let
 * through for that key. Each Add raises a key's count and each Remove lowers it, and the key
 * leaves its set when the count would drop below one. This way, paired Add and Remove calls from
 * several callers can overlap.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;

namespace Dravonor.Synapse.Agent.Helper
{
    internal class MessageTraceFilter : IMessageTraceFilter
    {
        /// <summary>
        /// Static, so every instance shares the same keys and counts.
        /// </summary>
        private static ConcurrentDictionary<string, TraceMeta> limitedTraceKeys = new ConcurrentDictionary<string, TraceMeta>();
        private static ConcurrentDictionary<string, int> noTraceKeys = new ConcurrentDictionary<string, int>();

        protected static TraceEventType traceLevel = TraceEventType.Error;

        public MessageTraceFilter(TraceEventType instanceTraceLevel = TraceEventType.Error)
        {
            // traceLevel is static, so each construction replaces the level seen by all instances.
            traceLevel = instanceTraceLevel;
        }

        void IMessageTraceFilter.AddLimitedTraceKey(string key)
        {
            TraceMeta meta;

            if (limitedTraceKeys.TryGetValue(key, out meta))
            {
                // TryUpdate replaces the entry only if it still equals the copy that was read. The
                // stored Value is kept.
                limitedTraceKeys.TryUpdate(key, new TraceMeta()
                {
                    Counter = meta.Counter + 1,
                    Value = meta.Value
                }, meta);
            }
            else
            {
                limitedTraceKeys.TryAdd(key, new TraceMeta()
                {
                    Counter = 1,
                    Value = string.Empty
                });
            }
        }

        void IMessageTraceFilter.RemoveLimitedTraceKey(string key)
        {
            TraceMeta meta;

            if (limitedTraceKeys.TryGetValue(key, out meta))
            {
                // For example, a key added twice has Counter 2. The first Remove lowers it to 1,
                // and the second removes the key.
                if (meta.Counter > 1)
                {
                    limitedTraceKeys.TryUpdate(key, new TraceMeta()
                    {
                        Counter = meta.Counter - 1,
                        Value = meta.Value
                    }, meta);
                }
                else
                {
                    limitedTraceKeys.TryRemove(key, out meta);
                }
            }
        }

        void IMessageTraceFilter.AddNoTraceKey(string key)
        {
            int count;

            if (noTraceKeys.TryGetValue(key, out count))
            {
                noTraceKeys.TryUpdate(key, count + 1, count);
            }
            else
            {
                noTraceKeys.TryAdd(key, 1);
            }
        }

        void IMessageTraceFilter.RemoveNoTraceKey(string key)
        {
            int count;

            if (noTraceKeys.TryGetValue(key, out count))
            {
                if (count > 1)
                {
                    noTraceKeys.TryUpdate(key, count - 1, count);
                }
                else
                {
                    noTraceKeys.TryRemove(key, out count);
                }
            }
        }

        /// <summary>
        /// Counter holds the number of Add calls not yet matched by Remove. Value holds the last
        /// value that CanTrace let through, starting as an empty string.
        /// </summary>
        private struct TraceMeta
        {
            public int Counter;
            public string Value; 
        }

        /// <summary>
        /// An empty key can always trace, and a no-trace key never can. A limited key passes only a
        /// non-empty value that differs from the stored one, which then becomes the stored value.
        /// For example, on a fresh limited key "a" passes and is stored, a second "a" is blocked,
        /// and then "b" passes. Keys in neither set always pass.
        /// </summary>
        private static bool CanTrace(string key, string value)
        {
            if (string.IsNullOrEmpty(key))
                return true;

            if (noTraceKeys.ContainsKey(key))
                return false;

            TraceMeta meta;
            if (limitedTraceKeys.TryGetValue(key, out meta))
            {
                // if we have a key, make sure it's not empty
                if (string.IsNullOrEmpty(value))
                    return false;

                if (meta.Value.Equals(value))
                    return false;

                // old is the comparand, so the new Value is stored only if the entry has not
                // changed since it was read.
                TraceMeta old = new TraceMeta()
                {
                    Counter = meta.Counter,
                    Value = meta.Value,
                };

                meta.Value = value;
                limitedTraceKeys.TryUpdate(key, meta, old);

                return true;
            }

            return true;
        }

    }
}
