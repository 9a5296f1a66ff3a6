namespace Dravonor.Synapse.Agent.Interfaces
{
    /// <summary>
    /// Finds the viewer's windows and brings them forward.
    /// </summary>
    internal interface IWindows
    {
        bool FindAndMoveWindow(string windowId);

        bool FindAndMoveAllWindow();
    }
}
