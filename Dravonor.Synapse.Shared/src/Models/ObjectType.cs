/*
 * Four object kinds, each given an explicit number from 0 to 3.
 */
namespace Dravonor.Synapse.Shared.Models
{
    public enum ObjectType
    {
        Study = 0,
        Patient = 1,
        ThinkLogChat = 2,
        WorklistOrchestrator = 3
    }
}
