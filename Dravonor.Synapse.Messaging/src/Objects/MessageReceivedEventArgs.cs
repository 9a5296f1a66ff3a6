/*
 * Carries one incoming message as plain strings; MessageTracer logs key and modality and prints
 * data indented when it parses as JSON.
 */
using System;

namespace Dravonor.Synapse.Messaging.Objects
{
    /// <summary>
    /// Notification message from synapse
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs
    {
        public string id { get; set; }
        public string key { get; set; }
        public string data { get; set; }
        public string modality { get; set; }
        public string procedure { get; set; }
    }
}
