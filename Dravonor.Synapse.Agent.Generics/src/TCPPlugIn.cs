/*
 * Sends rendered template output over TCP to one host and a list of ports. The host and ports come
 * either from the instance's configured values or from a per-user override kept under the current
 * user's registry. SetDistinctInstanceConfig checks the configured values and then calls
 * GetUserSettings, which fills Host and Ports. PersistData renders the template and writes it once
 * per port. Update reloads the registry values on a worker thread under settingsLock, and
 * PersistData copies Host and Ports under the same lock, so each send uses one matching pair.
 */
using Dravonor.Synapse.Agent.Helper;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.PlugIn.Controls;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;
using Dravonor.Synapse.Helper;
using Dravonor.Synapse.Helper.Model;
using Microsoft.Win32;
using System;
using System.Threading.Tasks;

namespace Dravonor.Synapse.Agent.Generics
{
    [PlugInContractAttribute( "TCP", "TCP/IP" )]
    class TCPPlugIn : TemplatePlugin, IPlugIn, IPlugInConfigurationSync
    {
        #region Private Fields

        /// <summary>
        /// Configured defaults passed in through SetDistinctInstanceConfig; they are used whenever
        /// the registry override is off or incomplete.
        /// </summary>
        private TCPInstanceSettings settings;

        /// <summary>
        /// The target PersistData actually uses; GetUserSettings replaces Host and Ports together.
        /// </summary>
        protected string Host;
        protected int[] Ports;
        /// <summary>
        /// Last values read from the registry; they keep their previous contents if the plug-in key
        /// cannot be opened.
        /// </summary>
        private bool overrideDefaults;
        private string userHost;
        private int[] userPorts;

        /// <summary>
        /// Guards the Host/Ports pair between Update's background reload and PersistData's
        /// snapshot.
        /// </summary>
        private object settingsLock = new Object();

        #endregion

        #region Constructor / Destructor

        public TCPPlugIn(IAgent agent, string instanceName)
          : base(agent, instanceName)
        {
        }

        #endregion

        /// <summary>
        /// A missing host or port marks the instance Error and returns before GetUserSettings,
        /// so Host and Ports stay unset.
        /// </summary>
        protected override void SetDistinctInstanceConfig(object settings)
        {
            this.settings = (TCPInstanceSettings)settings;

            if(string.IsNullOrEmpty(this.settings.Host))
            {
                this.AddStatusDetail(Agent.I18N.Translate("MissingHost", "Host is empty"));
                this.Status = PlugInStatus.Error;
            }

            if(string.IsNullOrEmpty(this.settings.Port))
            {
                this.AddStatusDetail(Agent.I18N.Translate("MissingPort", "Port is empty"));
                this.Status = PlugInStatus.Error;
            }

            // Both checks run before this return, so a missing host and a missing port each add
            // their own status detail; any Error status returns here.
            if(this.Status == PlugInStatus.Error)
                return;

            GetUserSettings();
        }

        private void GetUserSettings()
        {
            // CreateSubKey opens the key or creates it if absent, so a first run still gets a key
            // and falls back to defaults because nothing has been written there.
            using(var hklm = Registry.CurrentUser.CreateSubKey(RegistryKeys.PlugIns))
            {
                if(hklm is not null)
                {
                    using(var appKey = hklm.CreateSubKey(Name))
                    {
                        if(appKey is not null)
                        {
                            overrideDefaults = Convert.ToBoolean(appKey.GetValue(RegistryValues.PlugIn.TCP.OverrideDefaults, false));

                            userHost = appKey.GetValue(RegistryValues.PlugIn.TCP.HostName, "")
                                             .ToString();

                            var tmp = appKey.GetValue(RegistryValues.PlugIn.TCP.Ports, "")
                                            .ToString();

                            // An empty registry value gives no ports. Otherwise the text is
                            // sanitised, split on the textbox separator and each piece parsed; a
                            // piece that int.Parse rejects throws out of this method.
                            userPorts = string.IsNullOrEmpty(tmp)
                                ? new int[]{ }
                                : Array.ConvertAll(PortsTextBox.SanitiseValue(tmp).Split(PortsTextBox.Separator), int.Parse);

                            appKey.Close();
                        }
                    }

                    hklm.Close();
                }
            }

            // The override applies only when the flag is set and both host and ports are
            // non-empty; for example, the flag set with host "srv" but no ports falls through to
            // the configured defaults.
            if(overrideDefaults && !string.IsNullOrEmpty(userHost) && userPorts.Length != 0)
            {
                this.Host = userHost;
                this.Ports = userPorts;

                return;
            }

            this.Host  = settings.Host;
            // The configured port text is parsed by the same sanitise, split and int.Parse steps
            // as the registry value.
            this.Ports = Array.ConvertAll(PortsTextBox.SanitiseValue(settings.Port).Split(PortsTextBox.Separator), int.Parse);
        }

        protected override void ActivatePlugIn()
        {
            base.ActivatePlugIn();

            // Registration follows base activation and unregistration comes before base stop, so
            // the instance is registered for settings updates only between those two points.
            SettingSynchroniser.Register(this, this.ContractName, this.InstanceName);
        }

        protected override void StopPlugIn()
        {
            SettingSynchroniser.Unregister(this.ContractName, this.InstanceName);

            base.StopPlugIn();
        }

        protected override void PersistData<T>(T data, string templateKey)
        {
            // Local copies are taken under the lock; the loop below runs without holding it, so a
            // slow TCP write does not block Update.
            int[] ports;
            string host;
            lock(settingsLock)
            {
                ports = Ports;
                host = Host;
            }

            foreach(int port in ports)
            {
                // Rendering happens inside the try for each port, so a failure on one port is
                // logged and the remaining ports are still tried; whitespace-only output is not
                // sent.
                try
                {
                    var stringData = global::RazorEngine.Templating.RazorEngineServiceExtensions.Run(this.RazorEngine, templateKey, typeof(T), data);

                    if(!string.IsNullOrWhiteSpace(stringData))
                        TcpUtil.WriteToTcp(host, port, stringData);
                }
                catch(Exception e)
                {
                    Logger.Error(e.ToString());
                }
            }
        }

        public void Update()
        {
            // Returns at once; the registry reload runs on the thread pool and swaps Host and
            // Ports while holding settingsLock.
            Task.Run(() =>
            {
                lock(settingsLock)
                {
                    this.GetUserSettings();
                }
            });
        }
    }
}
