using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dravonor.Synapse.Agent.Desktop
{
    /// <summary>
    /// The capture form's tool box: a grab bar to drag it out of the way, and the Accept, Retry and
    /// Cancel buttons. Accept and Retry start disabled until the form has a selection.
    /// </summary>
    public class ToolBox : UserControl
    {
        public event EventHandler Accept;
        public event EventHandler Retry;
        public event EventHandler Cancel;

        public Grabber Grabber { get; }
        public Button AcceptBtn { get; }
        public Button RecycleBtn { get; }
        public Button CancelBtn { get; }

        public ToolBox()
        {
            BackColor = Color.WhiteSmoke;
            Grabber = new Grabber { Dock = DockStyle.Top, Height = 10 };
            AcceptBtn = new Button { Text = "OK", Enabled = false };
            RecycleBtn = new Button { Text = "Retry", Enabled = false };
            CancelBtn = new Button { Text = "Cancel" };
            AcceptBtn.Click += (sender, e) => Accept?.Invoke(this, e);
            RecycleBtn.Click += (sender, e) => Retry?.Invoke(this, e);
            CancelBtn.Click += (sender, e) => Cancel?.Invoke(this, e);
            Controls.AddRange(new Control[] { Grabber, AcceptBtn, RecycleBtn, CancelBtn });
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            int width = ClientSize.Width / 3, top = Grabber.Height, height = ClientSize.Height - top;
            AcceptBtn.SetBounds(0, top, width, height);
            RecycleBtn.SetBounds(width, top, width, height);
            CancelBtn.SetBounds(2 * width, top, ClientSize.Width - 2 * width, height);
        }
    }

    /// <summary>
    /// Dragging with the left button moves the parent (the tool box) and raises Moved.
    /// </summary>
    public class Grabber : Control
    {
        private Point grab;

        public event EventHandler Moved;

        public Grabber()
        {
            BackColor = Color.DimGray;
            Cursor = Cursors.SizeAll;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            grab = e.Location;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e.Button != MouseButtons.Left || Parent == null)
                return;
            Parent.Location = new Point(Parent.Left + e.X - grab.X, Parent.Top + e.Y - grab.Y);
            Moved?.Invoke(this, EventArgs.Empty);
        }
    }
}
