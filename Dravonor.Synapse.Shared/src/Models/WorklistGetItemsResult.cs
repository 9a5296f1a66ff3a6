using System.Collections.Generic;
using Dravonor.Synapse.Shared.Models;

namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// Get items response
    /// </summary>
    public class WorklistGetItemsResult
    {
        /// <summary>
        /// Gets or sets items collection
        /// </summary>
        public IList<Study> Records { get; set; }

        /// <summary>
        /// Gets or sets the record count
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Gets or sets the value indicating whether an operation (get)
        /// to or against a worklist succeeded or not.
        /// </summary>
        public bool IsSucceeded { get; set; }

        /// <summary>
        /// Gets or sets the falg to validate if session has exceeded the request limit
        /// </summary>
        public bool IsWebQuerySupported { get; set; }
    }
}
