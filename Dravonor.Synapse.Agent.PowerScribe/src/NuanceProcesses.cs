using System.Collections.Generic;

namespace Dravonor.Synapse.Agent.PowerScribe
{
    /// <summary>
    /// Executables of the dictation client, watched for start and end. The names are the ones
    /// GetPowerScribeProcess looks for.
    /// </summary>
    internal static class NuanceProcesses
    {
        public static readonly IList<string> FileNames = new List<string>
        {
            "Nuance.PowerScribe360.exe",
            "Nuance.PowerScribeOne.exe",
            "Nuance.PSOne.exe",
        };
    }
}
