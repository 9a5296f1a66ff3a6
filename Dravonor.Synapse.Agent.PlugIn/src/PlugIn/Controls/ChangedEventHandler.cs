/*
 * Delegate type for handlers that receive one boolean on/off state.
 */
namespace Dravonor.Synapse.Agent.PlugIn.Controls
{
    public delegate void ChangedEventHandler(bool on);
    }
