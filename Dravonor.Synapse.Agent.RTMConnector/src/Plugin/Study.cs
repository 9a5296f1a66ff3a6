/*
 * Data shapes carrying a list of studies identified by accession number.
 */
namespace Dravonor.Synapse.Agent.RTMConnector.Plugin
{
    public class StudiesBaseDto
    {
        public Study[] Studies { get; set; }
    }

    public class Study
    {
        public string AccessionNumber { get; set; }
    }
}
