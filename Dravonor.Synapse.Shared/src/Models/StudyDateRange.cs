/*
 * One age bound: an Interval count in a Unit, switched by IsEnabled.
 */
namespace Dravonor.Synapse.Shared.Models
{
    public class StudyDateRange
    {
        public bool IsEnabled { get; set; }
        public int Interval { get; set; }
        public string Unit { get; set; }
    }
}
