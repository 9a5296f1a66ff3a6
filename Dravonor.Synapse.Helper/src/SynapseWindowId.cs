/*
 * Fixed string identifiers for four windows; the orchestrator value contains a space, unlike the
 * others.
 */
namespace Dravonor.Synapse.Helper
{
    public class SynapseWindowId
    {
        public static readonly string PowerJacket = "PowerJacket";
        public static readonly string Viewer = "Viewer";
        public static readonly string Worklist = "Worklist";
        public static readonly string WorklistOrchestrator = "Worklist Orchestrator";
    }
}
