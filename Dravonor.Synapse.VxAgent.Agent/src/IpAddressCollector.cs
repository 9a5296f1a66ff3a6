/*
 * Builds a JSON object with an "updated" timestamp and an "ids.ipv4" entry parsed from
 * SystemInfo's address list, returned in an already completed task because nothing is awaited.
 */
using System.Threading.Tasks;
using Dravonor.Synapse.VxAgent.Util;
using Newtonsoft.Json.Linq;

namespace Dravonor.Synapse.VxAgent.Agent {
    public class IpAddressCollector : Collector {
        public override Task<JToken> DoCollection() {
            var result = new JObject {
                {"updated", SystemModel.JsonUtcTimestampNow},
                {"ids", new JObject {
                    {"ipv4", JsonUtil.ParseToJToken(SystemInfo.GetIpV4Addresses())},
                }},
            };
            return Task.FromResult<JToken>(result);
        }
    }
}
