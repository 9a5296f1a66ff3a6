/*
 * A switch control that draws one of six images chosen by Enabled, On and ContainsFocus, centred
 * in its bounds and sized from the ToggleOn image. A mouse press or the space key flips On while
 * the control is enabled. Each assignment to On repaints the control and raises Changed with the
 * new state.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Design;
using Dravonor.Synapse.Agent.PlugIn.Properties;

namespace Dravonor.Synapse.Agent.PlugIn.Controls
{
    public class Toggle : System.Windows.Forms.Control
    {
        public event ChangedEventHandler Changed;

        private bool on;

        public bool On
        {
            get { return on; }
            // Changed fires on every assignment, even when the value doesn't change, and only
            // after Invalidate has queued the repaint.
            set
            {
                on = value;
                Invalidate();
                if (Changed != null) Changed(on);
            }
        }

        public Toggle()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);
            // Centring uses the ToggleOn image size for all states.
            Rectangle r = new Rectangle(
                (Size.Width - Resources.ToggleOn.Width) / 2,
                (Size.Height - Resources.ToggleOn.Height) / 2,
                    Resources.ToggleOn.Width, Resources.ToggleOn.Height);
            pe.Graphics.DrawImage(
                Enabled ?
                    On ?
                        ContainsFocus ? Resources.ToggleOnHighlighted : Resources.ToggleOn
                        :
                        ContainsFocus ? Resources.ToggleOffHighlighted : Resources.ToggleOff
                    :
                    On ?
                        Resources.ToggleDisabledOn
                        :
                        Resources.ToggleDisabledOff,
                r);
        }

        protected void OnMouseDown(object sender, MouseEventArgs e)
        {
            if (Enabled)
            {
                // Taking focus before flipping lets the repaint use the highlighted image.
                Focus();
                On = !On;
            }
        }

        protected void OnFocus(object sender, EventArgs e)
        {
            // GotFocus and LostFocus both route here, so the highlighted or plain image is
            // redrawn.
            Invalidate();
        }

        protected void OnKeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == ' ' && Enabled) On = !On;
        }

        #region Component Designer generated code

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Initialize

        /// <summary>
        /// Wires the mouse, focus and key handlers and sets the initial size to the ToggleOn image.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            Size = new System.Drawing.Size(Resources.ToggleOn.Width, Resources.ToggleOn.Height);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.OnMouseDown);
            this.GotFocus += new System.EventHandler(this.OnFocus);
            this.LostFocus += new System.EventHandler(this.OnFocus);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(OnKeyPress);
        }

        #endregion

    }
}
