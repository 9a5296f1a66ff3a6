/*
 * Holds the process-wide pair of message tracers, which write a summary log and a detail log under
 * CommonApplicationData. Tracing exists only when the process command line contains
 * "Dravonor.Synapse.Agent.exe"; otherwise Initialise creates no tracers, Enabled reads false and
 * writes to it are ignored. Initialise takes the on/off flag from the current user's registry and
 * falls back to the TraceCommunications app setting. The setter persists changes back to the
 * registry. Dispose flushes and drops both tracers, and a later Initialise recreates them.
 */
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Messaging.Helpers;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;

namespace Dravonor.Synapse.Messaging
{
    static class MessageTracerInitializer
    {
        private static string directory = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Dravonor Medical Systems\\Synapse\\DesktopAgent");

        public static bool Enabled
        {
            get
            {
                // In the agent process, Initialise must have run before this is read, because
                // MessageTrace is assigned there.
                if (System.Environment.CommandLine.Contains("Dravonor.Synapse.Agent.exe"))
                {
                    return MessageTrace.CanTrace;
                }
                return false;
            }
            set
            {
                if(System.Environment.CommandLine.Contains("Dravonor.Synapse.Agent.exe"))
                {
                    // The registry is written only when the value actually changes. Both tracers
                    // are switched together, but only MessageTrace's state is compared.
                    if (MessageTrace.CanTrace != value)
                    {
                        MessageTrace.CanTrace = value;
                        MessageTraceDetail.CanTrace = value;

                        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKeys.TraceCommunications))
                        {
                            // Stored as a DWORD, which Initialise reads back through
                            // Convert.ToBoolean.
                            key?.SetValue(RegistryValues.DesktopAgent.Enabled, value, RegistryValueKind.DWord);
                            key?.Close();
                        }
                    }
                }
            }
        }

        internal static void Initialise()
        {
            bool enabled = false;
            bool foundInRegistry = false;

            if (System.Environment.CommandLine.Contains("Dravonor.Synapse.Agent.exe"))
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryKeys.TraceCommunications))
                {
                    if (key != null)
                    {
                        // The value name is checked explicitly, so a key that exists without this
                        // value still falls back to the config setting.
                        if (key.GetValueNames().Contains(RegistryValues.DesktopAgent.Enabled))
                        {
                            enabled = Convert.ToBoolean(key.GetValue(RegistryValues.DesktopAgent.Enabled, false));
                            foundInRegistry = true;
                        }

                        key.Close();
                    }
                }
                if (!foundInRegistry)
                {
                    // A missing setting converts to false; any text other than "true" or "false"
                    // (in any case) makes Convert.ToBoolean throw a FormatException.
                    enabled = Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["TraceCommunications"]);
                }

                // Each call creates new tracers and overwrites both properties.
                MessageTrace = new MessageTracer(Path.Combine(directory, "Messages.log"), enabled);
                MessageTraceDetail = new MessageTracer(Path.Combine(directory, "MessagesDetail.log"), enabled);
            }
        }

        internal static MessageTracer MessageTrace { get; private set; } = null;

        internal static MessageTracer MessageTraceDetail { get; private set; } = null;

        /// <summary>
        /// Shared by every manager in the process; afterwards the null-conditional trace calls are
        /// skipped until Initialise runs again.
        /// </summary>
        internal static void Dispose()
        {
            MessageTrace?.Flush();
            MessageTrace?.Dispose();
            MessageTrace = null;

            MessageTraceDetail?.Flush();
            MessageTraceDetail?.Dispose();
            MessageTraceDetail = null;
        }
    }
}
