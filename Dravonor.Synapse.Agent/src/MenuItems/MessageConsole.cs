using System;
using System.Drawing;
using System.Windows.Forms;
using Dravonor.Synapse.Agent.Properties;
using Dravonor.Synapse.Messaging.Objects;

namespace Dravonor.Synapse.Agent.MenuItems
{
    /// <summary>
    /// Window listing the messages sent and received, one line each, newest last. It runs its own
    /// message loop; the sink calls arrive on other threads and are marshalled to it.
    /// </summary>
    internal class MessageConsole : Form
    {
        private readonly TextBox messages;

        /// <summary>
        /// Hands itself out through console under the launcher's lock, so the launcher's sink sees
        /// it as soon as it exists.
        /// </summary>
        public MessageConsole(object consoleLock, out MessageConsole console)
        {
            Text = Resources.MessageConsole;
            ClientSize = new Size(900, 500);
            messages = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                WordWrap = false,
                ScrollBars = ScrollBars.Both,
                Dock = DockStyle.Fill,
                Font = new Font(FontFamily.GenericMonospace, 9f)
            };
            Controls.Add(messages);
            lock (consoleLock)
            {
                console = this;
            }
        }

        public void ReceivedMessage(MessageReceivedEventArgs msg, DateTime time)
        {
            Append($"{time:HH:mm:ss.fff} <- {msg.key} {msg.modality} {msg.data}");
        }

        public void SentMessage(string key, string content, DateTime time)
        {
            Append($"{time:HH:mm:ss.fff} -> {key} {content}");
        }

        private void Append(string line)
        {
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke((Action)(() => messages.AppendText(line + Environment.NewLine)));
            }
        }
    }
}
