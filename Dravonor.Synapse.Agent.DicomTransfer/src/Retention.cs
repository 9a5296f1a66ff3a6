/*
 * Three named retention levels; default(Retention) is 0, which matches none of them.
 */
#region


#endregion

namespace Dravonor.Synapse.Agent.DicomTransfer
{
    public enum Retention
    {
        CLINICAL = 75,
        ORIGINAL = 100,
        REFERENCE = 25
    }
}
