/*
 * Pairs the minimum and maximum age bounds; either may be null.
 */
namespace Dravonor.Synapse.Shared.Models
{
    public class StudyDateRangeSettings
    {
        public StudyDateRange MinAge { get; set; }
        public StudyDateRange MaxAge { get; set; }
    }
}
