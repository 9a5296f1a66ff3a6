/*
 * Hands a single AgentService instance to the service control manager through ServiceBase.Run.
 */
using System.ServiceProcess;

namespace Dravonor.Synapse.VxAgent.AgentService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[]
            {
                new AgentService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
