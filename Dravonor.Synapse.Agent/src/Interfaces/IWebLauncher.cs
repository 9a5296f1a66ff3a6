/*
 * Reports which browsers are available and keeps a settable selection beside a read-only default.
 */
using System.Diagnostics;
using Dravonor.Synapse.Agent.PlugIn.Helper;

namespace Dravonor.Synapse.Agent.Interfaces
{
    /// <summary>
    /// Opens the viewer in the chosen browser.
    /// </summary>
    internal interface IWebLauncher
    {
        bool Chrome { get; }

        bool Edge { get; }

        bool SynapseVXInstalled { get; }

        Browsers SelectedBrowser { get; set; }

        Browsers DefaultBrowser { get; }

        /// <summary>
        /// If locationKey is omitted, it passes "DCM Service".
        /// </summary>
        Process Launch(string path, Browsers browser, string locationKey = "DCM Service");
    }
}
