/*
 * Holds, as strings defaulting to empty, the start time, ids, Windows user, work folder root and
 * status of one client instance.
 */
namespace Dravonor.Synapse.VxAgent.Agent
{
    public class ClientInstanceInfo
    {
        public string Started { get; set; } = "";

        public string ExecutionId { get; set; } = "";

        public string ProcessId { get; set; } = "";

        public string WindowsUserName { get; set; } = "";

        public string WorkDirRoot { get; set; } = "";

        public string Status { get; set; } = "";
    }

}
