using System;

namespace Dravonor.Synapse.Agent.DicomTransfer.Models
{
    /// <summary>
    /// Serialized from the passed in (potentially incomplete) json
    /// </summary>
    [Serializable()]
    public class studySelection
    {

        /// <summary>
        /// The input json may be incomplete, so this can be null.
        /// </summary>
        public studyInfo[] studyInfoList {get; set;}

        public string transferType {get; set;}
    }
}
