/*
 * The text-file extension, leading dot included, in lower and upper case.
 */
#region


#endregion

namespace Dravonor.Synapse.Agent.DicomTransfer
{
    public static class PathConstants
    {
        public const string S_LOWER_TXT_EXTENSION = ".txt";
        public const string S_UPPER_TXT_EXTENSION = ".TXT";
    }
}
