/*
 * Base for collectors that each return one JSON fragment asynchronously.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Dravonor.Synapse.VxAgent.Agent {
    public abstract class Collector {
        public abstract Task<JToken> DoCollection();
    }
}
