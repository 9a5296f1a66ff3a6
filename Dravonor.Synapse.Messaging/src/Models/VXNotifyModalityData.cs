namespace Dravonor.Synapse.Messaging.Models
{
    /// <summary>
    /// Helper to deserialize VX notify message
    /// </summary>
    internal class VXNotifyModalityData
    {
        /// <summary>
        /// Empty-string defaults mean fields missing from the JSON come out as "" rather than null.
        /// </summary>
        public string id { get; set; } = "";
        public string key { get; set; } = "";
        public string modality { get; set; } = "";
        public string procedure { get; set; } = "";
        public string data { get; set; } = "";
    }
}
