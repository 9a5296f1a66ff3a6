namespace Dravonor.Synapse.Agent.Controls
{
    /// <summary>
    /// The Enabled toggle of a component row: on, off, or greyed out by a conflicting component.
    /// </summary>
    internal enum ItemStatus
    {
        On,
        Off,
        Disabled
    }
}
