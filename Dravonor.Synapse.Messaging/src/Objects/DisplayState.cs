/*
 * Deserialization target for a RESTORE_DISPLAY_STATE_ACK reply, with every field carried as a
 * string.
 */
using System;

namespace Dravonor.Synapse.Messaging.Objects
{
    public class DisplayState
    {
        public string DisplayStateUid { get; set; }
        public string StudyInstUid { get; set; }
        public string Category { get; set; }
        public string Index { get; set; }
        public string Name { get; set; }
        public string Uid { get; set; }
        /// <summary>
        /// Compared with the requested GspsId; acknowledgements for other ids are ignored.
        /// </summary>
        public string GspsId { get; set; }
        /// <summary>
        /// Read through Convert.ToBoolean: null or "false" in any case fails the request with
        /// ErrorMessage, "true" succeeds, and any other text throws FormatException.
        /// </summary>
        public string Success { get; set; }
        public string ErrorMessage { get; set; }
    }
}
