/*
 * Adds the worklist orchestrator tray entry, shown only when the session settings enable the
 * orchestrator, and enabled once the web launcher arrives through SetWebLauncher. A click launches
 * the "DCM WLO Service" on a thread-pool task unless an orchestrator window is already found.
 * Failures are logged and shown as a status message on the tray's UI thread. Unlike the other
 * launchers it has no finalizer, so the event handler is removed only by an explicit Dispose.
 */
using System;
using System.Media;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Helper;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.Properties;
using Dravonor.Synapse.Helper;

namespace Dravonor.Synapse.Agent.MenuItems
{
    internal class WorklistOrchestratorLauncher : IMenuItemProvider, IDisposable
    {
        private IWebLauncher launcher = null;
        private IAgentInternal agent = null;

        public WorklistOrchestratorLauncher(IAgent agent)
        {
            this.agent = (IAgentInternal) agent;
            this.agent.SetWebLauncher += AgentOnSetWOLauncher;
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
                this.agent.SetWebLauncher -= AgentOnSetWOLauncher;
            }
        }

        private void AgentOnSetWOLauncher(IWebLauncher newLauncher)
        {
            launcher = newLauncher;
        }

        public bool MenuFollowedBySeperator => false;

        public MenuItem MenuItem
        {
            get
            {
                // Visible and Enabled are read from settings and launcher state each time the item
                // is built.
                MenuItem retValue = new MenuItem(this.agent.I18N.Translate("SynapseWorklistOrchestratorMenu", Resources.SynapseWorklistOrchestratorMenu), OnLaunch)
                {
                    Enabled = this.launcher != null,
                    Visible = this.agent.EnterpriseSession.Settings.UseWorklistOrchestrator
                };
                return retValue;
            }
        }

        private void OnLaunch(object sender, EventArgs eventArgs)
        {
            agent.EnableNotification();
            agent.Windows.FindAndMoveAllWindow();

            // Searches for the orchestrator window, not the worklist window the main launcher
            // looks for.
            if (!agent.Windows.FindAndMoveWindow(SynapseWindowId.WorklistOrchestrator))
            {
                Task.Run(() =>
                {
                    // An IE selection is replaced by Default, for example IE becomes Default while
                    // Chrome passes through unchanged.
                    var browser = launcher.SelectedBrowser == Browsers.IE ? Browsers.Default : launcher.SelectedBrowser;
                    launcher.Launch(null, browser, "DCM WLO Service");
                }
                ).ContinueWith(t =>
                {
                    // Runs only on failure; it reports the same "Failed to launch Synapse" log
                    // text and status message as the main launcher.
                    string message;
                    if (t.Exception.InnerException != null)
                    {
                        message = t.Exception.InnerException.Message;
                    }
                    else
                    {
                        message = t.Exception.Message;
                    }

                    Logger.Error("Failed to launch Synapse.  " + message);
                    SystemSounds.Exclamation.Play();
                    ((IAgentInternalEx) agent).Status = agent.I18N.Translate("ErrorLaunchingSynapse", Resources.ErrorLaunchingSynapse, false);
                }, System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }
    }
}
