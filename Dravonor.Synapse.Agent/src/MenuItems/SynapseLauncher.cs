/*
 * Adds the main Synapse tray entry, with no separator after it, enabled once the web launcher has
 * arrived through SetWebLauncher. A click enables notifications, asks the window helper to find
 * and move windows, and launches in the selected browser unless an existing worklist window is
 * found. When the diagnostic viewer setting is on, it always launches. The launch runs on a
 * thread-pool task, and a continuation that runs only on failure reports the error on the thread
 * that handled the click.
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
    internal class SynapseLauncher : IMenuItemProvider, IDisposable
    {
        private IWebLauncher launcher = null;
        private IAgentInternal agent = null;

        public SynapseLauncher(IAgent agent)
        {
            this.agent = (IAgentInternal)agent;
            this.agent.SetWebLauncher += AgentOnSetWebLauncher;
        }

        ~SynapseLauncher()
        {
            Dispose(false);
        }

        public bool MenuFollowedBySeperator => false;

        public MenuItem MenuItem
        {
            get
            {
                MenuItem retValue = new MenuItem(this.agent.I18N.Translate("SynapseMenu", Resources.SynapseMenu), this.OnLaunch)
                {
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

        private void OnLaunch(object sender, EventArgs eventArgs)
        {
            agent.EnableNotification();
            agent.Windows.FindAndMoveAllWindow();
            // The || short-circuits, so with UseDiagnosticViewer set the window search is skipped
            // and a new launch always starts.
            if ((agent.EnterpriseSession.Settings as IAgentEnterpriseSettings).UseDiagnosticViewer || !agent.Windows.FindAndMoveWindow(SynapseWindowId.Worklist))
            {
                Task.Run(() =>
                {
                    // A null address is passed, leaving the address choice to the launcher.
                    launcher.Launch(null, launcher.SelectedBrowser, "DCM Service");
                }
                ).ContinueWith(t =>
                {
                    string message;
                    // Task.Exception is an AggregateException, so the inner exception's message is
                    // preferred when there is one.
                    if (t.Exception.InnerException != null)
                    {
                        message = t.Exception.InnerException.Message;
                    }
                    else
                    {
                        message = t.Exception.Message;
                    }

                    // The continuation was scheduled with the synchronization context captured in
                    // OnLaunch, so the sound and status update run on the tray's UI thread.
                    Logger.Error("Failed to launch Synapse.  " + message);
                    SystemSounds.Exclamation.Play();
                    ((IAgentInternalEx)agent).Status = agent.I18N.Translate("ErrorLaunchingSynapse", Resources.ErrorLaunchingSynapse, false);
                }, System.Threading.CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());
            }
        }
    }
}
