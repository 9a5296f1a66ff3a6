/*
 * Acts as a plug-in that does nothing. Every method completes at once, GetStatus always reports
 * PlugInStatus.Error, GetStatusInfo yields null and Dispose releases nothing. The events are
 * declared to satisfy IPlugIn, but nothing here raises them.
 */
using System.Threading.Tasks;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Models;

namespace Dravonor.Synapse.Agent.Helper
{
  internal class FaultyPlugIn: IPlugIn
  {
    public void Dispose()
    {
      
    }
    public event PlugInMessageEventHandler Message;
    public event PlugInStatusChangedEventHandler StatusChange;
    public event PlugInStatusDetailEventHandler StatusDetail;
    public event PlugInMessageExEventHandler MessageEx;
    public event PlugInMessageSeverityEventHandler SeverityMessage;
    public Task<PlugInStatus> GetStatus()
    {
      return Task.Run(() => { return PlugInStatus.Error; });
    }
    public Task Activate()
    {
      return Task.Run(() => { });
    }

    public Task Stop()
    {
      return Task.Run(() => { });
    }

    public Task TokenRefreshed()
    {
      return Task.Run(() => { });
    }

    public Task<object> GetStatusInfo()
    {
      return Task.Run(() => { return (object)null; });
    }

  }
}
