/*
 * Subclasses an existing window handle to see its messages. While Enabled is true, it drops the
 * system close command so the window cannot be closed that way.
 */
using Dravonor.Synapse.Win32;
using System;
using System.Windows.Forms;

namespace Dravonor.Synapse.Agent.Helper
{
    public class NotifyIcon : System.Windows.Forms.NativeWindow
    {
        public Boolean Enabled = true;
        public NotifyIcon(IntPtr handle)
        {
            this.AssignHandle(handle);
        }

        protected override void WndProc(ref Message m)
        {
            if (this.Enabled)
            {
                // Swallow the close command (WM_SYSCOMMAND with SC_CLOSE), pass on all else
                if (m.Msg != 0x112 || m.WParam != (IntPtr)(long)SystemCommands.CLOSE)
                {
                    System.Console.WriteLine(m.Msg);
                    base.WndProc(ref m);
                }
            }
            else
            {
                base.WndProc(ref m);
            }

            // The handle is released after the final non-client destroy message, so this object no
            // longer refers to a destroyed window.
            if(m.Msg == 0x0082)  // WM_NCDESTROY
            {
                this.ReleaseHandle();
            }
        }
    }
}
