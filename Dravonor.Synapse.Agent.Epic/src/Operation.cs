/*
 * Lists the operations the Epic plug-in distinguishes, with None meaning no operation.
 */
namespace Dravonor.Synapse.Agent.Epic
{
    enum Operation
    {
        None,
        OpenStudy,
        CloseStudy,
        Logout
    }
}
