using System;
using System.Threading.Tasks;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;

namespace Dravonor.Synapse.Agent.Interfaces
{
    /// <summary>
    /// A loaded plug-in instance as the agent holds it: the plug-in's calls and events, with its
    /// info and name.
    /// </summary>
    public interface IPlugInContainer : IDisposable
    {
        event PlugInStatusChangedEventHandler StatusChange;
        event PlugInMessageEventHandler Message;
        event PlugInStatusDetailEventHandler StatusDetail;
        event PlugInMessageExEventHandler MessageEx;
        event PlugInMessageSeverityEventHandler SeverityMessage;

        Task<PlugInStatus> GetStatus();

        Task<PlugInInfo> GetInfo();

        Task Activate();

        Task Stop();

        Task TokenRefreshed();

        Task<string> PlugInName();
    }
}
