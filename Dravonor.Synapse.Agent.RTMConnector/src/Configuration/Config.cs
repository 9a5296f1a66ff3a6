/*
 * Holds the connector's static defaults (host, port list, subscribed event names and assembly
 * folder) and reads one plug-in's host and ports from the current user's registry. Reading a
 * plug-in's settings also replaces the shared Ports list, so later readers of Config.Ports see the
 * last values loaded.
 */
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Helper.Model;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Dravonor.Synapse.Agent.RTMConnector.Configuration
{
    internal static class Config
    {
        internal static int[] DefaultPorts = new int[] { 9000, 9001, 9002, 9003 };

        /// <summary>
        /// Cloned so that overwriting Ports still leaves DefaultPorts as the untouched fallback
        /// list.
        /// </summary>
        internal static int[] Ports = DefaultPorts.Clone() as int[];
        internal static string DefaultHost = "localhost";

        internal static string Host = DefaultHost;

        internal static string[] Events = new string[]
        {
            "Dcm.ExternalIntegration.OpenStudies",
            "Dcm.ExternalIntegration.CloseStudies",
        };

        static Config()
        {
            var codebase = Assembly.GetExecutingAssembly().Location;
            BasePath = Path.GetDirectoryName(codebase);
        }

        public static string BasePath { get; private set; }

        public static RTMConnectorInstanceSettings GetSpecificPluginSettings(string name)
        {
            var configParamentres = new RTMConnectorInstanceSettings();
            // CreateSubKey opens the key, or creates it when it is absent.
            using (RegistryKey basekey = Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns))
            {
                if (basekey != null)
                {
                    using (var appkey = basekey.CreateSubKey(name))
                    {
                        if (appkey != null)
                        {
                            configParamentres.Host = appkey.GetValue(RegistryValues.PlugIn.RTM.HostName, "localhost").ToString();
                            // Falls back to the current Ports joined by commas, e.g.
                            // "9000,9001,9002,9003" before any registry value has been read.
                            configParamentres.Ports = appkey.GetValue(RegistryValues.PlugIn.RTM.Ports, string.Join(",", Ports)).ToString();
                            // Every comma-separated entry must parse as an int, or int.Parse
                            // throws and Ports is not updated.
                            Ports = configParamentres.Ports.Split(',').Select(int.Parse).ToArray();
                            appkey.Close();
                        }
                    }
                    basekey.Close();
                }
            }
            return configParamentres;
        }
    }
}
