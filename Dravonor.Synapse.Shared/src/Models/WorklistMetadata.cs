using System.Collections.Generic;
namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// Data transfer object for a worklist
    /// </summary>
    public class WorklistMetadata
    {
        /// <summary>
        /// Instantiates a new instance of the WorklistMetadata class.
        /// </summary>
        public WorklistMetadata()
        {
            // Columns starts as an empty list so metadata can be built up column by column.
            Columns = new List<WorklistColumn>();
        }

        /// <summary>
        /// Gets or sets a string indicating what datasource type this worklist is built for, such as:
        /// Dicom
        /// PACS
        /// RIS
        /// XDS
        /// </summary>
        public string BaseType { get; set; }
        /// <summary>
        /// Gets or sets the name of the key column. The key column must be unique within a data source, providing an identifier for each 
        /// row returned from the worklist, and allowing subsequent use of API calls without specifying a full '.put. While it is possible 
        /// to use any column for this purpose, it is suggested that instead the provider add a dedicated column that contains the combined
        /// data used to uniquely identify each row.
        /// </summary>
        public string KeyColumn { get; set; }
        /// <summary>
        /// Gets or sets the suggested refresh rate for this worklist, in seconds. Currently unused by the system.
        /// </summary>
        public int? RefreshRate { get; set; }
        /// <summary>
        /// Gets or sets the suggested sort column and direction for this worklist. Optional, may be null to indicate no suggested default. Format "{column}|{ASC/DESC}", e.g. "PatientsName|ASC".
        /// </summary>
        public string Sort { get; set; }
        /// <summary>
        /// Gets or sets the collection of columns for this worklist.
        /// </summary>
        public IList<WorklistColumn> Columns { get; set; }
    }
}
