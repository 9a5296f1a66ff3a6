/*
 * Immutable value holder: each property is get-only and is set once by the constructor.
 */
namespace Dravonor.Synapse.Agent.Model
{
    /// <summary>
    /// Body of the MACHINE_INFO_RESPONSE message.
    /// </summary>
    internal class MachineInfo
    {
        /// <summary>
        /// Stores the arguments as given, with no checks, so null values pass through.
        /// </summary>
        public MachineInfo(string machineId, string hostName, string ipAddress)
        {
            MachineId = machineId;
            HostName = hostName;
            IPAddress = ipAddress;
        }

        public string MachineId { get; }
        public string HostName { get; }
        public string IPAddress { get; }
    }
}
