namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// Represents unique representation of study across entire system.
    /// </summary>
    /// 
    public class StudyIdentifier
    {
        /// <summary>
        /// Gets or sets the study instance id
        /// </summary>
        public string studyInstanceId { get; set; }

        /// <summary>
        /// Gets or sets the datasource
        /// </summary>
        public string dataSource { get; set; }
    }
}
