using Newtonsoft.Json;

namespace Dravonor.Synapse.Shared.Models
{
    /// <summary>
    /// Request to retrieve items from Shared or personal worklist
    /// </summary>
    public class WorklistRetrieveAutoCompareRequest : WorklistRetrieveRequest
    {
        /// <summary>
        /// Null settings are left out of the JSON entirely, so a receiver sees a missing key rather
        /// than an explicit null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public AutoCompareSettings AutoCompare { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public GroupBySetting GroupBy { get; set; }
    }
}
