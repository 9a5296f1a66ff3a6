/*
 * Extends IWebLauncher with a settable session id, a refresh call and two Browse overloads that
 * return a Process.
 */
using System.Diagnostics;

namespace Dravonor.Synapse.Agent.Interfaces
{
    internal interface IWebLauncherEx : IWebLauncher
    {
        string DesktopSessionId { get; set; }

        void Refresh();

        Process Browse(string url);

        Process Browse(string url, bool useWindowsAuthentication);
    }
}
