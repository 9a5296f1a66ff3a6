/*
 * Adds a tray entry that opens a message console window on its own thread, and forwards received
 * and sent messages to that window while it is open. A single lock guards the messageConsole
 * reference, which the tray thread, the console thread and message callers all touch; the same
 * lock object is handed to the MessageConsole constructor. A null reference means no window is
 * open, and messages arriving then are dropped. The web launcher from SetWebLauncher only decides
 * whether the entry is enabled.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.Properties;
using Dravonor.Synapse.Messaging.Interfaces;
using Dravonor.Synapse.Messaging.Objects;

namespace Dravonor.Synapse.Agent.MenuItems
{
    internal class MessageConsoleLauncher : IMenuItemProvider, IDisposable, IMessageConsole
    {
        private readonly object messageConsoleLock = new object();
        private IWebLauncher launcher = null;
        private IAgentInternal agent = null;
        private MessageConsole messageConsole = null;

        public MessageConsoleLauncher(IAgent agent)
        {
            this.agent = (IAgentInternal)agent;
            this.agent.SetWebLauncher += AgentOnSetWebLauncher;
        }

        ~MessageConsoleLauncher()
        {
            Dispose(false);
        }

        public bool MenuFollowedBySeperator => true;

        public MenuItem MenuItem
        {
            get
            {
                MenuItem retValue = new MenuItem(this.agent.I18N.Translate("Message Console", Resources.MessageConsole), (sender, e) =>
                {
                    agent.EnableNotification();
                    LaunchMessageConsole();
                })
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

        public void ReceivedMessage(MessageReceivedEventArgs msg, DateTime time)
        {
            lock (messageConsoleLock)
            {
                // Forwarded under the lock so the window cannot be cleared mid-call.
                messageConsole?.ReceivedMessage(msg, time);
            }
        }

        public void SentMessage(string key, string content, DateTime time)
        {
            lock (messageConsoleLock)
            {
                messageConsole?.SentMessage(key, content, time);
            }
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
            launcher = newLauncher;
        }

        public void LaunchMessageConsole()
        {
            bool isOpen = false;
            lock (messageConsoleLock)
            {
                // An open console is only brought forward; no second window is created.
                isOpen = (messageConsole != null);
                if (isOpen)
                {
                    messageConsole.BringToFront();
                }
            }

            if (!isOpen)
            {
                // Application.Run gives the console its own message loop on a thread-pool thread
                // and blocks until the form closes. The out argument fills the field as soon as
                // the constructor returns, before the loop starts.
                Task.Run(() =>
                {
                    Application.Run(new MessageConsole(messageConsoleLock, out messageConsole));
                    lock (messageConsoleLock)
                    {
                        // Cleared after the window closes, so the next click creates a fresh
                        // console.
                        messageConsole = null;
                    }
                });
            }
        }
    }
}
