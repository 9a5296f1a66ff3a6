/*
 * Offers a submenu that launches Synapse in a chosen browser, Chrome or Edge, whatever the
 * launcher's selected browser is. Each entry is enabled only when the web launcher has arrived and
 * reports that browser as available. The check mark shows which browser the launcher's selection
 * resolves to. A click launches directly on the UI thread, with no task or failure handling, and
 * skips the launch when a worklist window is found.
 */
using System;
using System.Windows.Forms;
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.Properties;
using Dravonor.Synapse.Helper;

namespace Dravonor.Synapse.Agent.MenuItems
{
    internal class SynapseLauncherEx : IMenuItemProvider, IDisposable
    {
        private IWebLauncher launcher = null;
        private IAgentInternal agent = null;

        public SynapseLauncherEx(IAgent agent)
        {
            this.agent = (IAgentInternal) agent;
            this.agent.SetWebLauncher += AgentOnSetWebLauncher;
        }

        ~SynapseLauncherEx()
        {
            Dispose(false);
        }

        public bool MenuFollowedBySeperator => true;

        public MenuItem MenuItem
        {
            get
            {
                MenuItem mi = new MenuItem(this.agent.I18N.Translate("SynapseMenuEx", Resources.SynapseMenuEx));
                // Two fixed entries; any other browser cannot be chosen here.
                mi.MenuItems.AddRange(new MenuItem[2]
                {
                    new MenuItem(this.agent.I18N.Translate("Chrome", Resources.Chrome), (sender, e) =>
                    {
                        agent.EnableNotification();
                        agent.Windows.FindAndMoveAllWindow();
                        // An existing worklist window is moved instead of launching a second one.
                        if (!agent.Windows.FindAndMoveWindow(SynapseWindowId.Worklist))
                        {
                            launcher.Launch(null, Browsers.Chrome, "DCM Service");
                        }
                    })
                    {
                        // A Default selection resolves through DefaultBrowser: with
                        // SelectedBrowser Default and DefaultBrowser Chrome, Chrome is checked and
                        // Edge is not; a selection of any other browser leaves both unchecked.
                        Enabled = launcher != null && launcher.Chrome,
                        Checked = launcher != null && (launcher.SelectedBrowser == Browsers.Chrome || (launcher.SelectedBrowser == Browsers.Default && launcher.DefaultBrowser == Browsers.Chrome)),
                        Tag = Browsers.Chrome,
                    },

                    new MenuItem(this.agent.I18N.Translate("Edge", Resources.Edge), (sender, e) =>
                    {
                        agent.EnableNotification();
                        agent.Windows.FindAndMoveAllWindow();
                        if (!agent.Windows.FindAndMoveWindow(SynapseWindowId.Worklist))
                        {
                            launcher.Launch(null, Browsers.Edge, "DCM Service");
                        }
                    })
                    {
                        // Same rule as Chrome: Edge must be reported available, and it is checked
                        // when selected directly or reached through Default.
                        Enabled = launcher != null && launcher.Edge,
                        Checked = launcher != null && (launcher.SelectedBrowser == Browsers.Edge || (launcher.SelectedBrowser == Browsers.Default && launcher.DefaultBrowser == Browsers.Edge)),
                        Tag = Browsers.Edge,
                    }

                });
                return mi;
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
