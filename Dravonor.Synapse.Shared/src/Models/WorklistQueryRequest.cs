/*
 * Adds a study UID, left out of JSON when null, and a folder-permission-skip flag to the
 * auto-compare retrieve request.
 */
using Newtonsoft.Json;

namespace Dravonor.Synapse.Shared.Models
{
    public class WorklistQueryRequest : WorklistRetrieveAutoCompareRequest
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string StudyUid { get; set; }

        public bool SkipFolderPermissionCheck { get; set; }
    }
}
