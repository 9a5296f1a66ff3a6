namespace Dravonor.Synapse.Messaging.Models
{
    /// <summary>
    /// Helper to serialize a VX notify message without modality or procedure
    /// </summary>
    internal class VXNotifyData
    {
        public string id { get; set; } = "";
        public string key { get; set; } = "";
        public string data { get; set; } = "";
    }
}
