using System.Collections.Generic;

namespace Dravonor.Synapse.Agent.Model
{
    /// <summary>
    /// HttpStatistics.xml: the kept response-time samples of each host.
    /// </summary>
    public class StatisticData
    {
        public List<Host> Hosts { get; set; } = new List<Host>();
    }

    /// <summary>
    /// One host's samples, comma separated.
    /// </summary>
    public class Host
    {
        public string Name { get; set; }
        public string Data { get; set; }
    }
}
