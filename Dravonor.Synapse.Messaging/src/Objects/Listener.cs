/*
 * Holds one subscription: an id, a single-string callback or a three-string modality callback, and
 * sets of keys, modalities and procedures.
 */
using System.Collections.Generic;

namespace Dravonor.Synapse.Messaging.Objects
{
    public class Listener
    {
        public string id { get; set; }
        public System.Action<string> callback { get; set; }
        public System.Action<string, string, string> modalityCallback { get; set; }
        public HashSet<string> keys {get;set;}
        public HashSet<string> modalities { get; set; }
        public HashSet<string> procedures { get; set; }
    }
}
