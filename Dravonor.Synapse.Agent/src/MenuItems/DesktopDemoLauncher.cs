/*
 * Adds a tray entry that opens the demo page named in the app settings, using the web launcher's
 * selected browser. The launcher arrives through the agent's SetWebLauncher event, and each
 * MenuItem read builds the entry disabled until it has arrived. Dispose unhooks that handler; the
 * finalizer passes false and leaves the subscription alone.
 */
using System;
using System.Configuration;
using System.Windows.Forms;
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.Properties;

namespace Dravonor.Synapse.Agent.MenuItems
{
    internal class DesktopDemoLauncher : IMenuItemProvider, IDisposable
    {
        private IWebLauncher launcher = null;
        private IAgentInternal agent = null;

        public DesktopDemoLauncher(IAgent agent)
        {
            this.agent = (IAgentInternal)agent;
            this.agent.SetWebLauncher += AgentOnSetWebLauncher;
        }

        ~DesktopDemoLauncher()
        {
            Dispose(false);
        }

        public bool MenuFollowedBySeperator => true;

        public MenuItem MenuItem
        {
            get
            {
                MenuItem retValue = new MenuItem(this.agent.I18N.Translate("Demo Page", Resources.DesktopDemo), (sender, e) =>
                {
                    agent.EnableNotification();
                    // The page address comes from the DesktopDemoPage app setting, and "DCM
                    // Service" is passed as the launch's third argument.
                    launcher.Launch(ConfigurationManager.AppSettings["DesktopDemoPage"], launcher.SelectedBrowser, "DCM Service");
                })
                {
                    // Checked when the item is built, so a launcher set afterwards shows only on
                    // the next MenuItem read.
                    Enabled = this.launcher != null,
                };
                return retValue;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.agent.SetWebLauncher -= AgentOnSetWebLauncher;
            }
        }

        private void AgentOnSetWebLauncher(IWebLauncher newLauncher)
        {
            this.launcher = newLauncher;
        }
    }
}
