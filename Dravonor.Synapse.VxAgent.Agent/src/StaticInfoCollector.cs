/*
 * Builds a JSON description of the machine. It holds host names and the machine id under "ids";
 * operating system, memory and processor under "system"; the installed client version; and the
 * list of externally available commands, with timestamps taken from SystemModel. Nothing is
 * awaited, so the object is returned in an already completed task.
 */
using System.Threading.Tasks;
using Dravonor.Synapse.VxAgent.Util;
using Newtonsoft.Json.Linq;

namespace Dravonor.Synapse.VxAgent.Agent {
    public class StaticInfoCollector : Collector {
        public override Task<JToken> DoCollection() {
            var result = new JObject {
                {"type", "vxclient"},
                {"updated", SystemModel.JsonUtcTimestampNow},
                {"ids", new JObject {
                    {"dnsName", SystemInfo.GetComputerName()},
                    {"netbiosName", SystemInfo.GetNetbiosComputerName()},
                    {"guid", Enterprise.GetTrimmedEnterpriseMachineId()},
                }},
                {"system", new JObject {
                    {"os", SystemInfo.GetOsName()},
                    {"ram", SystemInfo.GetTotalRam()},
                    {"processor", new JObject {
                        {"architecture", SystemInfo.GetProcessorArchitectureDescription()},
                        {"cores", SystemInfo.GetProcessorCoreCount()},
                    }}
                }},
                {"client", new JObject {
                    {"version", VxClientInfo.GetInstalledVersion()},
                    {"updated", SystemModel.JsonUtcTimestampNow},
                }},
                {"availableCommands", JsonUtil.ParseToJToken(Commands.ExternallyAvailableCommands)},
            };
            return Task.FromResult<JToken>(result);
        }
    }
}
