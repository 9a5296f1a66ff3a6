/*
 * Two viewer limits; MaxNumOfStudies is 0 unless a caller sets it.
 */
namespace Dravonor.Synapse.Shared.Models
{
    public class ViewerSettings
    {
        public bool IncludeStudiesNewerThanCurrentStudies { get; set; }
        public int MaxNumOfStudies { get; set; }
    }
}
