using System.Collections.Generic;

using Newtonsoft.Json;

namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// Request to retrieve items from Shared or personal worklist
    /// </summary>
    public class WorklistRetrieveRequest : WorklistRequest
    {
        /// <summary>
        /// Both lists start empty so callers can add to them without a null check, and an unsorted
        /// request serializes as an empty list.
        /// </summary>
        public WorklistRetrieveRequest()
        {
            Sorts = new List<ListSort>();
            TargetDataSources = new List<string>();
        }

        /// <summary>
        /// Session ID to locate existing worklist filter in-memory
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string SessionID { get; set; }

        /// <summary>
        /// Retrieval sorting conditions
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public IList<ListSort> Sorts { get; set; }

        /// <summary>
        /// Offset
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int Offset { get; set; }

        /// <summary>
        /// Length
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int Length { get; set; }
    }

    /// <summary>
    /// Represents a key/value pair that specifies a sort command for a worklist or collection
    /// </summary>
    public class ListSort
    {
        /// <summary>
        /// Gets/sets the column name
        /// </summary>
        public string Column { get; set; }

        /// <summary>
        /// Gets/sets the sort direction
        /// </summary>
        public int? Direction { get; set; }
    }
}
