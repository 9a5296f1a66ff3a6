/*
 * Exposes the WPF message box from the XAML library through the agent's message-box interface.
 * Each member checks the static wpfPresent flag first, so on a runtime without
 * PresentationFramework the box type is never used. The instance passes itself to MessageBox.Show
 * as the translator. Its Translate forwards to the agent's I18N, so text inside the box is
 * translated the same way as the rest of the agent.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.XAML.Interfaces;
using Dravonor.Synapse.XAML.MessageBox;

using Logger = Dravonor.Synapse.Agent.PlugIn.Helper.Logger;
using MessageBox = Dravonor.Synapse.XAML.MessageBox.MessageBox;

namespace Dravonor.Synapse.Agent.Helper

{
	internal class ManagedMessageBox : IMessageBoxInternal
    {
        private IAgent agent; 

        /// <summary>
        /// The XAML message box is WPF. Where WPF is missing (Mono) no box can be displayed, and
        /// the XAML box is not touched.
        /// </summary>
        internal static readonly bool wpfPresent = Type.GetType("System.Windows.Window, PresentationFramework, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35", false) != null;

        public ManagedMessageBox(IAgent agent)
        {
            this.agent = agent;
        }

        Boolean IMessageBox.CanDisplay
        {
            get
            {
                // Both conditions must hold: WPF is loadable, and the box itself reports that it
                // can display.
                return wpfPresent && MessageBox.CanDisplay();
            }
        }
        Boolean IMessageBox.IsVisible
        {
            get
            {
                return wpfPresent && MessageBox.IsVisible();
            }
        }
        /// <summary>
        /// Without WPF there is no box to close, so this does nothing.
        /// </summary>
        void IMessageBoxInternal.CloseAndBlock()
        {
            if (wpfPresent)
            {
                MessageBox.CloseAndBlock();
            }
        }

        String ITranslator.Translate(String key, String defMessage)
        {
            // rethrowException is false, so a translation error gives back defMessage instead of
            // failing the dialog.
            return this.agent.I18N.Translate(key, defMessage, false);
        }

        public DialogResult Show(String text, Buttons buttons = Buttons.OK, Icons icon = Icons.NONE, Styles styles = Styles.SYSTEM_MODAL)
        {
            // This is the overload without a caption; it passes null as the caption to the full
            // Show.
            return Show(text, null, buttons, icon, styles);
        }

        public DialogResult Show(String text, String caption, Buttons buttons = Buttons.OK, Icons icon = Icons.NONE, Styles styles = Styles.SYSTEM_MODAL)
        {
            if (!wpfPresent)
            {
                // No box without WPF: the text goes to the log and nothing is chosen.
                Logger.Warning($"Message box not shown (no WPF): {caption}: {text}");
                return DialogResult.None;
            }
            return MessageBox.Show(text, caption, this, buttons, icon, styles);
        }

        public Task<DialogResult> ShowAsync(String text, Buttons buttons = Buttons.OK, Icons icon = Icons.NONE, Styles styles = Styles.SYSTEM_MODAL)
        {
            // Show runs on a thread-pool thread, and the task completes with the user's choice.
            // Without WPF it completes with DialogResult.None after only logging.
            return Task.Run<DialogResult>(()=>  Show(text, null, buttons, icon, styles));
        }

        public Task<DialogResult> ShowAsync(String text, String caption, Buttons buttons = Buttons.OK, Icons icon = Icons.NONE, Styles styles = Styles.SYSTEM_MODAL)
        {
            return Task.Run<DialogResult>(() => Show(text, caption, buttons, icon, styles));
        }
    }
}
