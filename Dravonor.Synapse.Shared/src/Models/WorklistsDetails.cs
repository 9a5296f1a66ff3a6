using System.Collections.Generic;

namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// List of worklists including their sub folders
    /// </summary>
    public class WorklistsDetails
    {
        /// <summary>
        /// List of worklists including their sub folders
        /// </summary>
        public IList<WorklistInfo> Worklist { get; set; }

        /// <summary>
        /// Returns true if there is status change found
        /// </summary>
        public bool IsWorklistsModified { get; set; }
    }
}
