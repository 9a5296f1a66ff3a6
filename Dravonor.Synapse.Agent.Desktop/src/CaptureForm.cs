/*
 * Shows a borderless, top-most form that spans the work areas of every monitor and lets the user
 * drag a rectangle over a frozen snapshot of the desktop. On Load the desktop is copied once into
 * DesktopImage, and a darkened copy becomes the background. The mouse handlers move Start and End.
 * SetArea turns them into Area and repaints only the changed strip, and Paint draws the selection
 * bright over the dark copy. Accept, Enter or Space call CaptureRegion, which crops Area into
 * Image, builds a thumbnail and stores it as a JPEG data URI in PreviewData. Escape or Cancel sets
 * Canceled instead. FullScreen mode skips the user and captures everything during Load.
 */
using Dravonor.Synapse.Agent.Desktop.Interface;
using Dravonor.Synapse.Drawing;
using Dravonor.Synapse.MultiMonitor;
using Dravonor.Synapse.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Cursor = System.Windows.Forms.Cursor;

namespace Dravonor.Synapse.Agent.Desktop
{
    /// <summary>
    /// Captured turns true as soon as a large enough selection is released, before any image
    /// exists. Only CaptureRegion fills Image, Preview and PreviewData, so callers should read
    /// those after the form has closed through Accept, Enter or Space.
    /// </summary>
    public class CaptureForm : Form, IScreenCapture
    {
        /// <summary>
        /// Stays empty until TempPath is assigned. CaptureRegion puts this value in front of the
        /// preview file name, so an empty value makes that file name relative to the current
        /// directory.
        /// </summary>
        private string tempPath = string.Empty;
        /// <summary>
        /// The default is replaced through the ResizeHandleWidth setter in the constructor. That
        /// setter also sets resizeHandleHalf.
        /// </summary>
        private int resizeHandleWidth = 10;
        /// <summary>
        /// Half the handle width, which becomes 5 once the constructor sets a width of 10. Paint
        /// padding, the minimum selection size of 4 * half and the handle squares all derive from
        /// it.
        /// </summary>
        private int resizeHandleHalf = 0;
        /// <summary>
        /// The raw configuration text that names an index in the monitor list. ClipMonitor removes
        /// that monitor before the capture area is computed.
        /// </summary>
        private string clipMonitor;

        public bool Captured { get; private set; }
        public bool Canceled { get; private set; }
        /// <summary>
        /// Holds client coordinates of the form. They equal the pixel coordinates of DesktopImage
        /// because Load places the form exactly at the snapshot origin. In FullScreen mode it holds
        /// the desktop rectangle in screen coordinates instead.
        /// </summary>
        public Rectangle Area { get; private set; }
        public Bitmap DesktopImage { get; private set; }
        public Bitmap Image { get; private set; }
        public Bitmap Preview { get; private set; }
        /// <summary>
        /// Stays empty until CaptureRegion stores the data URI of the thumbnail here.
        /// </summary>
        public string PreviewData { get; private set; }
        public string TempPath
        {
            get { return tempPath; }
            set
            {
                tempPath = value;
                // A trailing separator (a backslash on Windows) is added so file names can be
                // appended directly. The directory is created as soon as the path is assigned.
                if (!tempPath.EndsWith(Path.DirectorySeparatorChar.ToString())) { tempPath += Path.DirectorySeparatorChar; }
                Directory.CreateDirectory(tempPath);
            }
        }
        /// <summary>
        /// Set only by the constructor. When true, Load captures the whole area and closes the form
        /// without waiting for input.
        /// </summary>
        public bool FullScreen { get; private set; }
        public bool Dashed { get; set; }
        /// <summary>
        /// The dash and gap length, in pixels, of the selection border pen. The dashed pen is also
        /// used whenever ResizableSelection is on.
        /// </summary>
        public int DasheSize { get; set; }
        public bool ResizableSelection { get; set; }
        /// <summary>
        /// When true, MouseUp calls TrackSelection to move the tool box next to the finished
        /// selection.
        /// </summary>
        public bool TrackSelectionWithToolBox { get; set; }
        public Color LineColor { get; set; }
        /// <summary>
        /// Eight hit-test squares in the order NW, N, NE, E, SE, S, SW, W, rebuilt on every paint
        /// while ResizableSelection is on. MouseDown and MouseMove map their index to a cursor and
        /// to the coordinates being moved. The value is null while no selection exists.
        /// </summary>
        private Rectangle[] handles;
        public int ResizeHandleWidth
        {
            get { return resizeHandleWidth; }
            set
            {
                resizeHandleWidth = value;
                // An odd width is rounded up so the half is exact. For example, 7 becomes 8,
                // giving a half of 4.
                resizeHandleWidth = (resizeHandleWidth % 2 == 0) ? resizeHandleWidth : resizeHandleWidth + 1;
                // Values below 6 become 6, so 3 turns into 4 and then into 6, giving a half of 3.
                resizeHandleWidth = (resizeHandleWidth < 6) ? 6 : resizeHandleWidth;
                resizeHandleHalf = resizeHandleWidth / 2;
            }
        }
        /// <summary>
        /// When true, handles are drawn as white-filled squares over a full border. When false, the
        /// border is drawn as segments that stop at each handle.
        /// </summary>
        public bool OpaqueResizeHandles { get; set; }
        /// <summary>
        /// True from MouseDown until MouseUp, both while drawing a new selection and while resizing
        /// one. resizing is true only when the drag began on a handle.
        /// </summary>
        private bool capturing;
        private bool resizing;
        /// <summary>
        /// The darkened copy of DesktopImage that Paint uses as the background outside the
        /// selection.
        /// </summary>
        private Bitmap desktopDarkImage;
        /// <summary>
        /// The corners of the selection in client coordinates. They are not ordered while dragging.
        /// MouseUp sorts them so Start is the top-left corner, which the handle switch in MouseMove
        /// depends on.
        /// </summary>
        private Point Start;
        private Point End;
        /// <summary>
        /// Set during a drag so the hover logic in MouseMove does not change the cursor shape.
        /// </summary>
        private bool cursorLocked;
        /// <summary>
        /// The client rectangle that the pointer is held inside while resizing. MouseDown computes
        /// it from the handle opposite the one grabbed.
        /// </summary>
        private Rectangle cursorClip;
        /// <summary>
        /// Holds -1 when no handle is grabbed, otherwise an index into handles.
        /// </summary>
        private int handleIndex = -1;
        /// <summary>
        /// An optional folder from app settings, stored with a trailing backslash. When it exists,
        /// the full snapshot, the selected area and the thumbnail are also saved there.
        /// </summary>
        private string ScreenshotFolder;

        /// <summary>
        /// The monitor list after ClipMonitor has run. It is set in Load and read by
        /// TrackSelection, so TrackSelection must not run before Load.
        /// </summary>
        private List<DisplayInfo> monitors;
        /// <summary>
        /// The screen position of the pointer when the form was constructed.
        /// PositionToolBoxFromTrigger uses it to pick the monitor that gets the tool box.
        /// </summary>
        private Point startCursorPosition;

        private IContainer components;

        /// <summary>
        /// The properties are set before InitializeComponent, and ResizeHandleWidth is assigned
        /// through its setter so resizeHandleHalf becomes 5. Initialize builds the tool box and
        /// wires the events. If the screenshot folder cannot be created, only a warning is traced,
        /// and the Directory.Exists checks later skip every save to it.
        /// </summary>
        public CaptureForm(bool fullScreen = false)
        {
            Captured = false;
            Canceled = false;
            Area = new Rectangle();
            PreviewData = string.Empty;
            Dashed = false;
            DasheSize = 5;
            ResizableSelection = false;
            LineColor = Color.FromArgb(255, 83, 0);
            OpaqueResizeHandles = true;
            FullScreen = fullScreen;
            ResizeHandleWidth = 10;

            InitializeComponent();

            this.SuspendLayout();
            Initialize();
            this.ResumeLayout(false);
            startCursorPosition = Cursor.Position;
            // A missing setting gives null, and an empty one is treated the same way, so nothing
            // is saved outside the temp path.
            ScreenshotFolder = System.Configuration.ConfigurationManager.AppSettings["ScreenshotFolder"];
            if (!string.IsNullOrEmpty(ScreenshotFolder))
            {
                if (!ScreenshotFolder.EndsWith("\\"))
                {
                    ScreenshotFolder += "\\";
                }
                if (!Directory.Exists(ScreenshotFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(ScreenshotFolder);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceWarning("Creating ScreenShotFolder {0} failed. \r\n{1}", ScreenshotFolder, ex.ToString());
                    }
                }
            }
        }
        internal ToolBox ToolBox;

        /// <summary>
        /// Creates the tool box and routes its Accept, Retry and Cancel events to the handlers
        /// below. It turns the form into a borderless window with no taskbar entry and hooks the
        /// form's paint, key and mouse events. Dragging the tool box grabber repaints the whole
        /// form, so no copy of the tool box stays behind on the darkened image.
        /// </summary>
        private void Initialize()
        {
            ToolBox = new ToolBox();
            ToolBox.Anchor = AnchorStyles.Top;
            ToolBox.Location = new Point(94, 60);
            ToolBox.Name = "ToolBox";
            ToolBox.Size = new Size(116, 49);
            ToolBox.Accept += new EventHandler(OnAcceptClick);
            ToolBox.Retry += new EventHandler(OnRecycleClick);
            ToolBox.Cancel += new EventHandler(OnCancelClick);

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(ToolBox);
            FormBorderStyle = FormBorderStyle.None;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "CaptureForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Hide;
            Text = "CaptureForm";

            Load += new EventHandler(CaptureForm_Load);
            Paint += new PaintEventHandler(CaptureForm_Paint);
            KeyPress += new KeyPressEventHandler(CaptureForm_KeyPress);
            MouseDown += new MouseEventHandler(CaptureForm_MouseDown);
            MouseMove += new MouseEventHandler(CaptureForm_MouseMove);
            MouseUp += new MouseEventHandler(CaptureForm_MouseUp);

            ToolBox.Grabber.Moved += new EventHandler(ToolBox_Moved);
            // A missing setting becomes an empty string, and ClipMonitor then leaves the monitor
            // list unchanged.
            clipMonitor = System.Configuration.ConfigurationManager.AppSettings["ClipMonitorFromScreenCapture"] ?? "";
        }
        /// <summary>
        /// Centers the tool box horizontally on the monitor under startCursorPosition and puts it
        /// 50 pixels below the top of that monitor. The height is measured from the highest monitor
        /// top. With monitor tops 0 and -1080, min is -1080, so a cursor on the lower monitor gives
        /// y = 1080 and Y = 1130, while one on the upper monitor gives Y = 50. Subtracting Left
        /// turns screen X into client X. If no monitor contains the cursor, the location stays
        /// unchanged.
        /// </summary>
        protected void PositionToolBoxFromTrigger()
        {
            MultiMonitor.Desktop desktop = new MultiMonitor.Desktop();
            var min = desktop.Monitors.Min(monitor => monitor.MonitorArea.Top);

            foreach (var display in desktop.Monitors)
            {
                var monitor = display;
                // MonitorArea stores edges, so width and height come from Right - Left and Bottom
                // - Top.
                var bounds = new Rectangle(monitor.MonitorArea.Left, monitor.MonitorArea.Top, (monitor.MonitorArea.Right - monitor.MonitorArea.Left), (monitor.MonitorArea.Bottom - monitor.MonitorArea.Top));
                if (bounds.Contains(startCursorPosition))
                {
                    var y = (bounds.Top == 0) ? 0 - min : bounds.Top - min;
                    ToolBox.Location = new Point((bounds.Left + bounds.Width / 2) - (this.ToolBox.Width / 2) - Left, (50 + y));
                }
            }
        }
        /// <summary>
        /// Swallowing the erase-background message stops Windows from clearing the window before
        /// Paint covers it with the snapshot, which would make it flicker.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            const int WM_ERASEBKGND = 0x0014;

            if (m.Msg != WM_ERASEBKGND) { base.WndProc(ref m); }
        }
        /// <summary>
        /// The top-most extended style is applied when the window handle is created, so the form
        /// stays above windows on every monitor.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= WindowStylesEx.TopMost; // top most needed for multimonitor
                return cp;
            }
        }
        /// <summary>
        /// 0x100 is the Win32 key-down message. Handling keys here works even while a child control
        /// such as the tool box has focus. Escape always cancels. Enter, Return and Space capture
        /// only when both sides of Area exceed 4 * resizeHandleHalf, for example more than 20
        /// pixels with a half of 5. Any other key goes to the base handler.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys key)
        {
            if (msg.Msg == 0x100 && key == Keys.Escape)
            {
                CancelCapture();
                return true;
            }

            if (msg.Msg == 0x100 && (key == Keys.Enter || key == Keys.Return || key == Keys.Space))
            {
                // check capture selection area min.
                if (Area.Width > (4 * resizeHandleHalf))
                {
                    if (Area.Height > (4 * resizeHandleHalf))
                    {
                        CaptureRegion(Area);
                        Close();
                        return true;
                    }
                }
            }
            return base.ProcessCmdKey(ref msg, key);
        }
        /// <summary>
        /// Load runs before the form is first shown, so the snapshot taken here does not contain
        /// the form itself. ClipMonitor runs first so a removed monitor does not widen the capture
        /// rectangle.
        /// </summary>
        private void CaptureForm_Load(object sender, EventArgs e)
        {
            var d = new MultiMonitor.Desktop();

            ClipMonitor(d.Monitors);

            monitors = d.Monitors;
            Rectangle r = new Rectangle();
            // The capture rectangle is the bounding box of all work areas. For two side-by-side
            // monitors with work areas 0..1920 and 1920..3840, X is 0 and Width is 3840, and
            // height is taken the same way from the top and bottom edges.
            r.X = monitors.Min<DisplayInfo>(monitor => monitor.WorkArea.Left);
            r.Width = monitors.Max<DisplayInfo>(monitor => monitor.WorkArea.Right) - r.X;
            r.Y = monitors.Min<DisplayInfo>(monitor => monitor.WorkArea.Top);
            r.Height = monitors.Max<DisplayInfo>(monitor => monitor.WorkArea.Bottom) - r.Y;

            CaptureDesktop(r);

            // The form is borderless, so placing it at the rectangle origin makes client
            // coordinates match the pixel coordinates of DesktopImage. Paint, SetArea and
            // CaptureRegion all depend on that.
            SetDesktopLocation(r.X, r.Y);
            Size = new Size(r.Width, r.Height);

            if (FullScreen)
            {
                Area = r;
                Captured = true;
                Rectangle a = r;
                // Area keeps desktop coordinates. The rectangle passed to CaptureRegion is moved
                // to 0,0 because it indexes DesktopImage, whose origin is 0,0.
                a.X = 0;
                a.Y = 0;
                CaptureRegion(a);
                Close();
            }
            else
            {
                // A crosshair cursor marks that no selection exists yet.
                Cursor = Cursors.Cross;
            }
        }
        private void ToolBox_Moved(object sender, System.EventArgs e)
        {
            Invalidate();
        }
        /// <summary>
        /// Parses the setting as a zero-based index and removes that monitor from the list in
        /// place. The list is the same one Load stores in monitors. With three monitors, "1"
        /// removes the second. Text that is not a number throws inside the try and is ignored, and
        /// indexes out of range are skipped, so the list stays whole in both cases.
        /// </summary>
        private void ClipMonitor(List<DisplayInfo> monitors)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(clipMonitor))
                {
                    var c = Convert.ToInt32(clipMonitor);
                    if (c > -1 && c < monitors.Count())
                    {
                        monitors.RemoveAt(c);
                    }
                }
            }
            catch (Exception)
            { }
        }
        /// <summary>
        /// Runs when the form first appears. The synthetic click carries no move flag, so it lands
        /// at the pointer's current position. Over the form it passes through MouseDown and
        /// MouseUp, and because Area is still empty at that point, MouseUp returns to the
        /// no-selection state.
        /// </summary>
        private void CaptureForm_Shown(object sender, EventArgs e)
        {
            PositionToolBoxFromTrigger();
            // left button down and up
            Windows.mouse_event(0x02 | 0x04, 0, 0, 0, 0);
        }
        /// <summary>
        /// Reachable once MouseUp has enabled the Accept button, which means Area has passed the
        /// minimum size check.
        /// </summary>
        private void OnAcceptClick(object sender, EventArgs e)
        {
            CaptureRegion(Area);
            Close();
        }
        /// <summary>
        /// Restores the state the form had before any selection. Clearing handles stops MouseDown
        /// from hit-testing old squares, and the tool box buttons stay disabled until the next
        /// valid selection.
        /// </summary>
        private void OnRecycleClick(object sender, EventArgs e)
        {
            capturing = false;
            Captured = false;
            Start = new Point();
            End = new Point();
            Area = new Rectangle();
            handles = null;
            Invalidate();

            Cursor = Cursors.Cross;
            ToolBox.AcceptBtn.Enabled = false;
            ToolBox.RecycleBtn.Enabled = false;
        }
        private void OnCancelClick(object sender, EventArgs e)
        {
            CancelCapture();
        }
        /// <summary>
        /// Paints into a buffer that is larger than the clip rectangle by half a handle on each
        /// side plus 2 pixels, so handles that stick out of the selection are drawn too. The buffer
        /// origin is the clip origin minus the half. A client point p therefore lands at p - clip +
        /// half. With the clip at (100,100) and a half of 5, Area.Left 120 is drawn at 25.
        /// </summary>
        private void CaptureForm_Paint(object sender, PaintEventArgs e)
        {
            using (GraphicsEx doubleBuffer = new GraphicsEx(e.Graphics, new Point(e.ClipRectangle.Left - this.resizeHandleHalf, e.ClipRectangle.Top - this.resizeHandleHalf), new Size(e.ClipRectangle.Width + ((this.resizeHandleHalf * 2) + 2), e.ClipRectangle.Height + ((this.resizeHandleHalf * 2) + 2))))
            {
                Graphics graphics = doubleBuffer.Graphics;

                if (Size.Equals(new Size(e.ClipRectangle.Width, e.ClipRectangle.Height)))
                {
                    graphics.DrawImage(desktopDarkImage, e.ClipRectangle.Left, e.ClipRectangle.Top, new Rectangle(e.ClipRectangle.Left, e.ClipRectangle.Top, e.ClipRectangle.Width, e.ClipRectangle.Height), GraphicsUnit.Pixel);
                }

                // The dark background for the clip area is drawn at (half, half) in the buffer,
                // which is where the clip origin falls.
                graphics.DrawImage(desktopDarkImage, resizeHandleHalf, resizeHandleHalf, e.ClipRectangle, GraphicsUnit.Pixel);
                // Area is read straight from DesktopImage as the source rectangle. This works
                // because Area uses the same coordinates as the snapshot pixels.
                graphics.DrawImage(DesktopImage, Area.Left - e.ClipRectangle.Left + resizeHandleHalf, Area.Top - e.ClipRectangle.Top + resizeHandleHalf, Area, GraphicsUnit.Pixel);
                Rectangle rect = new Rectangle(Area.Left - e.ClipRectangle.Left + resizeHandleHalf, Area.Top - e.ClipRectangle.Top + resizeHandleHalf, Area.Width, Area.Height);
                
                Pen pen = new Pen(LineColor, 1);
                if (Dashed || ResizableSelection) { pen.DashPattern = new float[2] { DasheSize, DasheSize }; }

                if (ResizableSelection)
                {
                    // handleFull is twice the half, which equals ResizeHandleWidth because the
                    // setter keeps the width even.
                    int handleFull = resizeHandleHalf * 2;
                    Rectangle northWest = new Rectangle(rect.Left - ResizeHandleWidth, rect.Top - ResizeHandleWidth, handleFull, handleFull);
                    Rectangle north = new Rectangle(rect.Left + (rect.Width / 2) - ResizeHandleWidth, rect.Top - ResizeHandleWidth, handleFull, handleFull);
                    Rectangle northEast = new Rectangle(rect.Right - ResizeHandleWidth, rect.Top - ResizeHandleWidth, handleFull, handleFull);
                    Rectangle east = new Rectangle(rect.Right - ResizeHandleWidth, rect.Top + (rect.Height / 2) - ResizeHandleWidth, handleFull, handleFull);
                    Rectangle southEast = new Rectangle(rect.Right - ResizeHandleWidth, rect.Bottom - ResizeHandleWidth, handleFull, handleFull);
                    Rectangle south = new Rectangle(rect.Left + (rect.Width / 2) - ResizeHandleWidth, rect.Bottom - ResizeHandleWidth, handleFull, handleFull);
                    Rectangle southWest = new Rectangle(rect.Left - ResizeHandleWidth, rect.Bottom - ResizeHandleWidth, handleFull, handleFull);
                    Rectangle west = new Rectangle(rect.Left - ResizeHandleWidth, rect.Top + (rect.Height / 2) - ResizeHandleWidth, handleFull, handleFull);

                    handles = new Rectangle[] { northWest, north, northEast, east, southEast, south, southWest, west };
                    // Each visible square is centered on a corner or an edge midpoint. With
                    // rect.Left at 25 and a half of 5, the NW square covers x from 20 to 30.
                    Rectangle northWestDraw = new Rectangle(rect.Left - resizeHandleHalf, rect.Top - resizeHandleHalf, handleFull, handleFull);
                    Rectangle northDraw = new Rectangle(rect.Left + (rect.Width / 2) - resizeHandleHalf, rect.Top - resizeHandleHalf, handleFull, handleFull);
                    Rectangle northEastDraw = new Rectangle(rect.Right - resizeHandleHalf, rect.Top - resizeHandleHalf, handleFull, handleFull);
                    Rectangle eastDraw = new Rectangle(rect.Right - resizeHandleHalf, rect.Top + (rect.Height / 2) - resizeHandleHalf, handleFull, handleFull);
                    Rectangle southEastDraw = new Rectangle(rect.Right - resizeHandleHalf, rect.Bottom - resizeHandleHalf, handleFull, handleFull);
                    Rectangle southDraw = new Rectangle(rect.Left + (rect.Width / 2) - resizeHandleHalf, rect.Bottom - resizeHandleHalf, handleFull, handleFull);
                    Rectangle southWestDraw = new Rectangle(rect.Left - resizeHandleHalf, rect.Bottom - resizeHandleHalf, handleFull, handleFull);
                    Rectangle westDraw = new Rectangle(rect.Left - resizeHandleHalf, rect.Top + (rect.Height / 2) - resizeHandleHalf, handleFull, handleFull);
                    graphics.DrawRectangles(new Pen(LineColor, 1), new Rectangle[] { northWestDraw, northDraw, northEastDraw, eastDraw, southEastDraw, southDraw, southWestDraw, westDraw });

                    // The filled squares are inset by 1 pixel and 1 pixel smaller than the
                    // outline, so the colored frame drawn just before stays visible around the
                    // white fill.
                    if (OpaqueResizeHandles)
                    {
                        graphics.DrawRectangle(pen, rect);
                        Rectangle northWestFill = new Rectangle(rect.Left - resizeHandleHalf + 1, rect.Top - resizeHandleHalf + 1, handleFull - 1, handleFull - 1);
                        Rectangle northFill = new Rectangle(rect.Left + (rect.Width / 2) - resizeHandleHalf + 1, rect.Top - resizeHandleHalf + 1, handleFull - 1, handleFull - 1);
                        Rectangle northEastFill = new Rectangle(rect.Right - resizeHandleHalf + 1, rect.Top - resizeHandleHalf + 1, handleFull - 1, handleFull - 1);
                        Rectangle eastFill = new Rectangle(rect.Right - resizeHandleHalf + 1, rect.Top + (rect.Height / 2) - resizeHandleHalf + 1, handleFull - 1, handleFull - 1);
                        Rectangle southEastFill = new Rectangle(rect.Right - resizeHandleHalf + 1, rect.Bottom - resizeHandleHalf + 1, handleFull - 1, handleFull - 1);
                        Rectangle southFill = new Rectangle(rect.Left + (rect.Width / 2) - resizeHandleHalf + 1, rect.Bottom - resizeHandleHalf + 1, handleFull - 1, handleFull - 1);
                        Rectangle southWestFill = new Rectangle(rect.Left - resizeHandleHalf + 1, rect.Bottom - resizeHandleHalf + 1, handleFull - 1, handleFull - 1);
                        Rectangle westFill = new Rectangle(rect.Left - resizeHandleHalf + 1, rect.Top + (rect.Height / 2) - resizeHandleHalf + 1, handleFull - 1, handleFull - 1);
                        graphics.FillRectangles(Brushes.White, new Rectangle[] { northWestFill, northFill, northEastFill, eastFill, southEastFill, southFill, southWestFill, westFill });
                    }
                    else
                    {
                        // The border is drawn as eight segments between neighbouring handles in
                        // clockwise order, so the line does not run through the transparent
                        // handles.
                        graphics.DrawLine(pen, handles[0].Right + resizeHandleHalf, rect.Top, handles[1].Left + resizeHandleHalf, rect.Top);
                        graphics.DrawLine(pen, handles[1].Right + resizeHandleHalf, rect.Top, handles[2].Left + resizeHandleHalf, rect.Top);
                        graphics.DrawLine(pen, rect.Right, handles[2].Bottom + resizeHandleHalf, rect.Right, handles[3].Top + resizeHandleHalf);
                        graphics.DrawLine(pen, rect.Right, handles[3].Bottom + resizeHandleHalf, rect.Right, handles[4].Top + resizeHandleHalf);
                        graphics.DrawLine(pen, handles[4].Left + resizeHandleHalf, rect.Bottom, handles[5].Right + resizeHandleHalf, rect.Bottom);
                        graphics.DrawLine(pen, handles[5].Left + resizeHandleHalf, rect.Bottom, handles[6].Right + resizeHandleHalf, rect.Bottom);
                        graphics.DrawLine(pen, rect.Left, handles[6].Top + resizeHandleHalf, rect.Left, handles[7].Bottom + resizeHandleHalf);
                        graphics.DrawLine(pen, rect.Left, handles[7].Top + resizeHandleHalf, rect.Left, handles[0].Bottom + resizeHandleHalf);
                    }
                }
                else
                {
                    graphics.DrawRectangle(pen, rect);
                }
            }
        }
        /// <summary>
        /// 27 is the Escape character, which matches the numeric value of Keys.Escape.
        /// </summary>
        private void CaptureForm_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Escape) { CancelCapture(); }
        }
        /// <summary>
        /// Image, Preview and PreviewData are left as they are. Only the flags change before the
        /// form closes.
        /// </summary>
        private void CancelCapture()
        {
            Canceled = true;
            Captured = false;
            Close();
        }
        /// <summary>
        /// Any mouse button is handled. With no selection yet, a press starts a new drag at the
        /// pointer. With a selection in place, a drag begins only when the press hits a handle, and
        /// presses elsewhere are ignored.
        /// </summary>
        private void CaptureForm_MouseDown(object sender, MouseEventArgs e)
        {
            if (!capturing)
            {
                if (!Captured)
                {
                    capturing = true;
                    Start.X = e.X;
                    Start.Y = e.Y;
                    cursorLocked = true;
                }
                else
                {
                    if (handles == null) { return; }

                    // When no handle contains the point, SingleOrDefault yields the default
                    // rectangle and IndexOf returns -1.
                    Rectangle? handle = handles.SingleOrDefault(rect => rect.Contains(new Point(e.X, e.Y)));
                    handleIndex = Array.IndexOf(handles, handle);

                    if (handleIndex > -1)
                    {
                        // Each case sets the resize cursor and clips the pointer to the region
                        // beyond the opposite handle, keeping a margin of ResizeHandleWidth. The
                        // grabbed edge therefore cannot cross the fixed edge. For NW, the pointer
                        // is limited to the area from 0,0 up to the SE handle minus one handle
                        // width. The far bounds use the form Size.
                        switch (handleIndex)
                        {
                            case 0: Cursor = Cursors.SizeNWSE;
                                cursorClip = new Rectangle(0, 0, handles[4].Left - ResizeHandleWidth, handles[4].Top - ResizeHandleWidth);
                                break;
                            case 1: Cursor = Cursors.SizeNS;
                                cursorClip = new Rectangle(0, 0, Size.Width, handles[5].Top - ResizeHandleWidth);
                                break;
                            case 2: Cursor = Cursors.SizeNESW;
                                cursorClip = new Rectangle(handles[6].Right + ResizeHandleWidth, 0, Size.Width, handles[6].Top - ResizeHandleWidth);
                                break;
                            case 3: Cursor = Cursors.SizeWE;
                                cursorClip = new Rectangle(handles[7].Right + ResizeHandleWidth, 0, Size.Width, Size.Height);
                                break;
                            case 4: Cursor = Cursors.SizeNWSE;
                                cursorClip = new Rectangle(handles[0].Right + ResizeHandleWidth, handles[0].Top + ResizeHandleWidth, Size.Width, Size.Height);
                                break;
                            case 5: Cursor = Cursors.SizeNS;
                                cursorClip = new Rectangle(0, handles[1].Bottom + ResizeHandleWidth, Size.Width, Size.Height);
                                break;
                            case 6: Cursor = Cursors.SizeNESW;
                                cursorClip = new Rectangle(0, handles[2].Bottom + ResizeHandleWidth, handles[2].Left - ResizeHandleWidth, Size.Height);
                                break;
                            case 7: Cursor = Cursors.SizeWE;
                                cursorClip = new Rectangle(0, 0, handles[3].Left - ResizeHandleWidth, Size.Height);
                                break;
                        }
                        // Setting resizing makes MouseMove take the clamped handle branch instead
                        // of redrawing the selection.
                        capturing = true;
                        resizing = true;
                        cursorLocked = true;
                    }
                }
            }
        }
        /// <summary>
        /// Finishes any drag. The selection is kept only when both sides exceed 4 *
        /// resizeHandleHalf. In that case Start and End are sorted so Start is the top-left corner,
        /// as the handle cases in MouseMove expect. A smaller selection resets the form to its
        /// initial state. The handle index, the resize flag and the cursor lock are cleared in
        /// either case.
        /// </summary>
        private void CaptureForm_MouseUp(object sender, MouseEventArgs e)
        {
            if (capturing)
            {
                // check capture selection area min.
                if (Area.Width > (4 * resizeHandleHalf) && Area.Height > (4 * resizeHandleHalf))
                {
                    capturing = false;
                    Captured = true;
                    ToolBox.AcceptBtn.Enabled = true;
                    ToolBox.RecycleBtn.Enabled = true;
                    Cursor = Cursors.Arrow;

                    // Dragging from (300,200) to (100,50) leaves Start at (100,50) and End at
                    // (300,200).
                    Point? startPoint = new Point(Math.Min(Start.X, End.X), Math.Min(Start.Y, End.Y));
                    Point? endPoint = new Point(Math.Max(Start.X, End.X), Math.Max(Start.Y, End.Y));

                    Start = startPoint.GetValueOrDefault();
                    End = endPoint.GetValueOrDefault();
                }
                else
                {
                    capturing = false;
                    Captured = false;
                    Area = new Rectangle();
                    handles = null;

                    ToolBox.AcceptBtn.Enabled = false;
                    ToolBox.RecycleBtn.Enabled = false;

                    Cursor = Cursors.Cross;
                }
                handleIndex = -1;
                resizing = false;

                // In Windows Forms, an empty Cursor.Clip removes any system-level confinement of
                // the cursor.
                Cursor.Clip = new Rectangle();
                cursorLocked = false;
                
                // Area is empty after a rejected selection, so the tool box moves only next to a
                // kept selection.
                if (TrackSelectionWithToolBox && Area.Width > 0 && Area.Height > 0)
                {
                    TrackSelection();
                }

                Invalidate();

            }
        }
        /// <summary>
        /// Converts Area into screen coordinates by adding the form origin and finds the monitors
        /// the selection overlaps, largest overlap first. The tool box is centered on the
        /// selection, 5 pixels above it when there is room and otherwise 5 pixels inside its top.
        /// Several branches then adjust Y when the form starts above screen Y 0 or when the tool
        /// box would leave the monitors. X is turned back into client coordinates before it is
        /// assigned.
        /// </summary>
        private void TrackSelection()
        {
            var multiMonitorRectangle = new Rectangle();
            multiMonitorRectangle.Width = Area.Width;
            multiMonitorRectangle.Height = Area.Height;
            multiMonitorRectangle.X = Area.Left + this.Bounds.Left;
            multiMonitorRectangle.Y = Area.Top + this.Bounds.Top;

            var localSortedSelectionArea = multiMonitorRectangle;

            var intersectionList = new List<MonitorIntersection>();
            foreach (var monitor in monitors)
            {
                var monitorBounds = new Rectangle(monitor.MonitorArea.Left, monitor.MonitorArea.Top, (monitor.MonitorArea.Right - monitor.MonitorArea.Left), (monitor.MonitorArea.Bottom - monitor.MonitorArea.Top));
                // Intersect returns an empty rectangle when there is no overlap, so only positive
                // width and height count as overlap.
                var intersectArea = Rectangle.Intersect(monitorBounds, localSortedSelectionArea);

                if (intersectArea.Width > 0 && intersectArea.Height > 0)
                {
                    intersectionList.Add(new MonitorIntersection { index = monitors.IndexOf(monitor), rect = intersectArea });
                }
            }
            // Sorts by overlap area in descending order. Areas of 5000 and 2000 put the 5000 entry
            // first. List.Sort is not stable, so entries with equal areas can come out in any
            // order.
            intersectionList.Sort(delegate (MonitorIntersection first, MonitorIntersection second)
            {
                if (first.rect.Width * first.rect.Height > second.rect.Width * second.rect.Height) { return -1; }
                else if (first.rect.Width * first.rect.Height == second.rect.Width * second.rect.Height) { return 0; }
                else { return 1; }
            });

            Point toolBoxPosition;
            // must be at least 5, top distance to selection or to desktop origin
            if (Area.Y > this.ToolBox.Height + 5)
            {
                // With a tool box height of 49 and Area.Y at 100, the tool box goes to Y 46. X
                // here is still in screen coordinates.
                toolBoxPosition = new Point((localSortedSelectionArea.X + (localSortedSelectionArea.Width / 2)) - (this.ToolBox.Width / 2), Area.Y - this.ToolBox.Height - 5);
            }
            else
            {
                toolBoxPosition = new Point((localSortedSelectionArea.X + (localSortedSelectionArea.Width / 2)) - (this.ToolBox.Width / 2), Area.Y + 5);
            }

            // negative tool box position, independent, relative to individual moveable form monitor
            if (this.Bounds.Y < 0)
            {
                // extended display mode
                if (intersectionList.Count > 1 || localSortedSelectionArea.Top < 0)
                {
                    // Collects the overlapped monitors that the default tool box rectangle would
                    // also overlap, largest overlap first.
                    var intersectionToolBox = new List<MonitorIntersection>();
                    foreach (var monitorCapture in intersectionList)
                    {
                        Rectangle monitorBounds = new Rectangle(monitors[monitorCapture.index].MonitorArea.Left, monitors[monitorCapture.index].MonitorArea.Top, (monitors[monitorCapture.index].MonitorArea.Right - monitors[monitorCapture.index].MonitorArea.Left), (monitors[monitorCapture.index].MonitorArea.Bottom - monitors[monitorCapture.index].MonitorArea.Top));
                        Rectangle intersectArea = Rectangle.Intersect(monitorBounds, new Rectangle(toolBoxPosition, new Size(this.ToolBox.Bounds.Width, this.ToolBox.Bounds.Height)));
                        if (intersectArea.Width > 0 && intersectArea.Height > 0)
                        {
                            intersectionToolBox.Add(new MonitorIntersection { index = monitorCapture.index, rect = intersectArea });
                        }
                    }
                    intersectionToolBox.Sort(delegate (MonitorIntersection first, MonitorIntersection second)
                    {
                        if (first.rect.Width * first.rect.Height > second.rect.Width * second.rect.Height) { return -1; }
                        else if (first.rect.Width * first.rect.Height == second.rect.Width * second.rect.Height) { return 0; }
                        else { return 1; }
                    });

                    // capture spans multiple monitors
                    if (intersectionToolBox.Count > 1)
                    {
                        // where for lower and upper height
                        var frameYUpper = monitors.Max(monitor => monitor.MonitorArea.Top);
                        var frameYLower = monitors.Min(monitor => monitor.MonitorArea.Top);

                        if ((localSortedSelectionArea.Y >= frameYUpper) && (localSortedSelectionArea.Y >= this.ToolBox.Bounds.Height + 5))
                        {
                            if (localSortedSelectionArea.Y > frameYUpper + this.ToolBox.Bounds.Height + 5)
                            {
                                toolBoxPosition.Y = Area.Y - this.ToolBox.Height - 5;
                            }
                            else
                            {
                                // -frameYLower + 5 gives 1085 in that example, which is 5 pixels
                                // below the top of the lower monitor when the form's top is at
                                // -1080.
                                toolBoxPosition.Y = -frameYLower + 5;
                            }
                        }
                        else
                        {
                            if (localSortedSelectionArea.Y < 5)
                            {
                                toolBoxPosition.Y = -frameYLower + 5;
                            }
                            else
                            {
                                // This converts the screen top of the selection into client Y.
                                // With Bounds.Y at -1080 and the selection top at -500, the result
                                // is 580 + 5 = 585.
                                toolBoxPosition.Y = -this.Bounds.Y + localSortedSelectionArea.Top + 5;
                            }
                        }
                    }
                    // selection on single monitor only
                    else if (intersectionToolBox.Count == 1)
                    {
                        // If the selection top is within a tool box height plus 5 of this
                        // monitor's top, the tool box moves inside the selection. Otherwise the
                        // default position is kept.
                        if (localSortedSelectionArea.Y < monitors[intersectionToolBox[0].index].MonitorArea.Top + this.ToolBox.Bounds.Height + 5)
                        {
                            // selection is on primary monitor and attached to top edge so start bar is placed inside
                            if (localSortedSelectionArea.Top < 0 && monitors[intersectionToolBox[0].index].MonitorArea.Top == 0)
                            {
                                toolBoxPosition.Y = -this.Bounds.Location.Y + 5;
                            }
                            else
                            {
                                toolBoxPosition.Y = -this.Bounds.Location.Y + localSortedSelectionArea.Y + 5;
                            }
                        }
                    }

                    // The return skips the general placement below, because X has already been
                    // converted here.
                    toolBoxPosition.X -= this.Bounds.Left;
                    this.ToolBox.Location = toolBoxPosition;
                    return;
                }
            }

            // overlapping display mode, screneshot area on single monitor, top most location
            if (this.Bounds.Y < 0 && intersectionList.Count == 1)
            {
                // toolbox too close to selection top
                if (localSortedSelectionArea.Y < monitors[intersectionList[0].index].MonitorArea.Top + this.ToolBox.Bounds.Height + 5)
                {
                    // Area.X is already in client coordinates, so no further X conversion follows
                    // in this branch.
                    toolBoxPosition = new Point((Area.X + (localSortedSelectionArea.Width / 2)) - (this.ToolBox.Width / 2), Area.Y + 5);
                }
                // toolbox above selection
                else
                {
                    toolBoxPosition = new Point((Area.X + (localSortedSelectionArea.Width / 2)) - (this.ToolBox.Width / 2), Area.Y - this.ToolBox.Height - 5);
                }
            }
            else
            {
                // Builds two overlap lists for the default tool box rectangle. The first uses
                // every monitor shifted to start at the highest top, yLower, and the second uses
                // the real monitor bounds. A smaller real overlap means part of the tool box would
                // be off the monitors.
                var yUpper = monitors.Max(monitor => monitor.MonitorArea.Top);
                var yLower = monitors.Min(monitor => monitor.MonitorArea.Top); ;

                var intersectionBottomToolBox = new List<MonitorIntersection>();
                foreach (var monitorCapture in intersectionList)
                {
                    Rectangle monitorBounds = new Rectangle(monitors[monitorCapture.index].MonitorArea.Left, yLower, (monitors[monitorCapture.index].MonitorArea.Right - monitors[monitorCapture.index].MonitorArea.Left), (monitors[monitorCapture.index].MonitorArea.Bottom - monitors[monitorCapture.index].MonitorArea.Top));
                    Rectangle intersectArea = Rectangle.Intersect(monitorBounds, new Rectangle(toolBoxPosition, new Size(this.ToolBox.Bounds.Width, this.ToolBox.Bounds.Height)));
                    if (intersectArea.Width > 0 && intersectArea.Height > 0)
                    {
                        intersectionBottomToolBox.Add(new MonitorIntersection { index = monitorCapture.index, rect = intersectArea });
                    }
                }

                var intersectionTopToolBox = new List<MonitorIntersection>();
                foreach (var monitorCapture in intersectionList)
                {
                    Rectangle monitorBounds = new Rectangle(monitors[monitorCapture.index].MonitorArea.Left, monitors[monitorCapture.index].MonitorArea.Top, (monitors[monitorCapture.index].MonitorArea.Right - monitors[monitorCapture.index].MonitorArea.Left), (monitors[monitorCapture.index].MonitorArea.Bottom - monitors[monitorCapture.index].MonitorArea.Top));
                    Rectangle intersectArea = Rectangle.Intersect(monitorBounds, new Rectangle(toolBoxPosition, new Size(this.ToolBox.Bounds.Width, this.ToolBox.Bounds.Height)));
                    if (intersectArea.Width > 0 && intersectArea.Height > 0)
                    {
                        intersectionTopToolBox.Add(new MonitorIntersection { index = monitorCapture.index, rect = intersectArea });
                    }
                }

                intersectionBottomToolBox.Sort(delegate (MonitorIntersection first, MonitorIntersection second)
                {
                    if (first.rect.Width * first.rect.Height > second.rect.Width * second.rect.Height) { return -1; }
                    else if (first.rect.Width * first.rect.Height == second.rect.Width * second.rect.Height) { return 0; }
                    else { return 1; }
                });

                // The form's left edge is not zero when a monitor lies left of the primary one.
                // Subtracting it converts the X position back to client coordinates.
                if (this.Bounds.Left != 0)
                {
                    toolBoxPosition.X -= this.Bounds.Left;
                }

                // Adds up the real overlap area. With a tool box of 116 by 49, any sum below 5684
                // means the tool box is not fully on a monitor.
                int overlapBottom = 0;
                foreach (var monitorCapture in intersectionTopToolBox)
                {
                    overlapBottom += monitorCapture.rect.Height * monitorCapture.rect.Width;
                }

                if (overlapBottom < (this.ToolBox.Width * this.ToolBox.Height))
                {
                    // When fewer real monitors than shifted ones overlap, the tool box drops to 5
                    // pixels below the lowest-placed monitor top. Otherwise it moves 5 pixels
                    // inside the top of the selection.
                    if (intersectionTopToolBox.Count < intersectionBottomToolBox.Count)
                    {
                        toolBoxPosition.Y = yUpper + 5;
                    }
                    else
                    {
                        toolBoxPosition.Y = localSortedSelectionArea.Top + 5;
                    }
                }
                else
                {
                    // The tool box lies fully on the monitors here, so it goes above the selection
                    // if the selection top leaves room, and inside it otherwise.
                    if (localSortedSelectionArea.Top > this.ToolBox.Height + 5)
                    {
                        toolBoxPosition.Y = localSortedSelectionArea.Top - this.ToolBox.Height - 5;
                    }
                    else
                    {
                        toolBoxPosition.Y = localSortedSelectionArea.Top + 5;
                    }
                }
            }

            this.ToolBox.Location = toolBoxPosition;
        }
        /// <summary>
        /// While capturing, it either resizes through the grabbed handle with the pointer held
        /// inside cursorClip, or moves End to follow a new drag. While idle with ResizableSelection
        /// on, it only changes the cursor shape when the pointer hovers over exactly one handle.
        /// </summary>
        private void CaptureForm_MouseMove(object sender, MouseEventArgs e)
        {
            if (capturing)
            {
                if (resizing && cursorClip.Width > 0)
                {
                    var mousePosition = Cursor.Position;

                    // Clamps the client point to cursorClip, then subtracts the client-to-screen
                    // offset to get a screen position. With e.X 50 and a screen X of 1970, the
                    // offset is -1920, and a clip right edge of 40 moves the cursor to screen X
                    // 1960.
                    Point? clippedPoint = new Point { X = e.X < cursorClip.Left ? cursorClip.Left : e.X > cursorClip.Right ? cursorClip.Right : e.X, Y = e.Y < cursorClip.Top ? cursorClip.Top : e.Y > cursorClip.Bottom ? cursorClip.Bottom : e.Y };
                    clippedPoint = new Point((int)(clippedPoint?.X - (e.X - mousePosition.X)), (int)(clippedPoint?.Y - (e.Y - mousePosition.Y)));

                    if (clippedPoint?.X != mousePosition.X || clippedPoint?.Y != mousePosition.Y)
                    {
                        Cursor.Position = (Point)clippedPoint;
                    }

                    // Each handle moves only the coordinates it owns. NW moves Start, SE moves
                    // End, and an edge handle moves a single axis. This relies on MouseUp having
                    // ordered Start and End.
                    switch (handleIndex)
                    {
                        case 0: Start.X = e.X; Start.Y = e.Y; break;
                        case 1: Start.Y = e.Y; break;
                        case 2: End.X = e.X; Start.Y = e.Y; break;
                        case 3: End.X = e.X; break;
                        case 4: End.X = e.X; End.Y = e.Y; break;
                        case 5: End.Y = e.Y; break;
                        case 6: Start.X = e.X; End.Y = e.Y; break;
                        case 7: Start.X = e.X; break;
                    }
                    SetArea();
                }
                else
                {
                    End.X = e.X;
                    End.Y = e.Y;
                    SetArea();
                }
            }
            else
            {
                if (!cursorLocked && ResizableSelection)
                {
                    if (handles != null)
                    {
                        // Requiring exactly one matching handle keeps SingleOrDefault from failing
                        // where the squares of a small selection overlap.
                        if (handles.Count(rect => rect.Contains(new Point(e.X, e.Y))) == 1)
                        {
                            Rectangle? handle = handles.SingleOrDefault(rect => rect.Contains(new Point(e.X, e.Y)));
                            var index = Array.IndexOf(handles, handle);

                            if (index > -1)
                            {
                                switch (index)
                                {
                                    case 0: Cursor = Cursors.SizeNWSE; break;
                                    case 1: Cursor = Cursors.SizeNS; break;
                                    case 2: Cursor = Cursors.SizeNESW; break;
                                    case 3: Cursor = Cursors.SizeWE; break;
                                    case 4: Cursor = Cursors.SizeNWSE; break;
                                    case 5: Cursor = Cursors.SizeNS; break;
                                    case 6: Cursor = Cursors.SizeNESW; break;
                                    case 7: Cursor = Cursors.SizeWE; break;
                                }
                            }
                            else
                            {
                                if (capturing || !Captured)
                                {
                                    Cursor = Cursors.Cross;
                                }
                                else
                                {
                                    Cursor = Cursors.Arrow;
                                }
                            }
                        }
                        else
                        {
                            if (capturing || !Captured)
                            {
                                Cursor = Cursors.Cross;
                            }
                            else
                            {
                                Cursor = Cursors.Arrow;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds Area from the unordered Start and End corners and repaints the union of the old
        /// and new areas. The padding covers the old border and handles. An old area of
        /// (10,10,100,100) and a new one of (10,10,120,90) with a half of 5 repaint (5,5,136,121).
        /// </summary>
        private void SetArea()
        {
            Rectangle r = new Rectangle(Area.X, Area.Y, Area.Width, Area.Height);
            Area = new Rectangle(End.X < Start.X ? End.X : Start.X, End.Y < Start.Y ? End.Y : Start.Y, Math.Abs(End.X - Start.X), Math.Abs(End.Y - Start.Y));
            Rectangle invalidate = new Rectangle();
            invalidate.X = r.X < Area.X ? r.X : Area.X;
            invalidate.Y = r.Y < Area.Y ? r.Y : Area.Y;
            invalidate.Width = (r.Right > Area.Right ? Math.Abs(r.Right - invalidate.X) + 5 : Math.Abs(Area.Right - invalidate.X)) + 5;
            invalidate.Height = (r.Bottom > Area.Bottom ? Math.Abs(r.Bottom - invalidate.Y) + 5 : Math.Abs(Area.Bottom - invalidate.Y)) + 5;
            if (ClientRectangle.X > 0) { invalidate.X -= 1; }
            if (ClientRectangle.Y > 0) { invalidate.Y -= 1; }
            invalidate.X -= resizeHandleHalf;
            invalidate.Y -= resizeHandleHalf;
            invalidate.Width += (resizeHandleHalf * 2) + 1;
            invalidate.Height += (resizeHandleHalf * 2) + 1;
            Invalidate(invalidate);
        }

        /// <summary>
        /// Copies the screen area given by the screen rectangle rect into a bitmap whose origin is
        /// 0,0. It then fills the dark copy with the same pixels and darkens each color byte by 50.
        /// When the screenshot folder exists, the untouched full snapshot is also saved as a PNG.
        /// </summary>
        private void CaptureDesktop(Rectangle rect)
        {
            DesktopImage = new Bitmap(rect.Width, rect.Height, PixelFormat.Format32bppArgb);
            desktopDarkImage = new Bitmap(rect.Width, rect.Height, PixelFormat.Format32bppArgb);
            Graphics graphics = Graphics.FromImage(DesktopImage);
            Graphics darkGraphics = Graphics.FromImage(desktopDarkImage);
            graphics.CopyFromScreen(rect.Left, rect.Top, 0, 0, new Size(rect.Width, rect.Height), CopyPixelOperation.SourceCopy);
            darkGraphics.DrawImage(DesktopImage, new Point(0, 0));
            desktopDarkImage = Darken(desktopDarkImage, 50);

            if (!string.IsNullOrEmpty(ScreenshotFolder) && Directory.Exists(ScreenshotFolder))
            {
                DesktopImage.Save(ScreenshotFolder + "Screenshot.png", ImageFormat.Png);
            }
        }
        /// <summary>
        /// rect is in DesktopImage pixel coordinates. The crop becomes Image, and a thumbnail whose
        /// longer side is at most 200 becomes Preview. The thumbnail is written as a temporary JPEG
        /// named after the UTC time, read back into PreviewData, copied to the screenshot folder
        /// when there is one, and then deleted.
        /// </summary>
        private void CaptureRegion(Rectangle rect)
        {
            Image = new Bitmap(rect.Width, rect.Height, PixelFormat.Format32bppArgb);
            Graphics graphics = Graphics.FromImage(Image);
            graphics.DrawImage(DesktopImage, 0, 0, rect, GraphicsUnit.Pixel);

            Size size = new Size(rect.Width, rect.Height);
            // Keeps the aspect ratio. A crop of 800 by 300 gives k = 4 and a size of 200 by 75,
            // and one of 150 by 600 gives k = 3 and 50 by 200. Crops up to 200 on both sides keep
            // their size.
            if (rect.Width > 200 || rect.Height > 200)
            {
                if (rect.Width > rect.Height)
                {
                    float k = (float)rect.Width / 200;
                    size = new Size(200, (int)(rect.Height / k));
                }
                else
                {
                    float k = (float)rect.Height / 200;
                    size = new Size((int)(rect.Width / k), 200);
                }
            }
            Preview = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(Preview))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(Image, 0, 0, size.Width, size.Height);
            }
            string path = TempPath + System.DateTime.UtcNow.ToString("HHmmss") + "Tab.jpg";
            Preview.SaveJpg(path, 50L);
            PreviewData = EncodePreview(path);

            if (!string.IsNullOrEmpty(ScreenshotFolder) && Directory.Exists(ScreenshotFolder))
            {
                File.Copy(path, ScreenshotFolder + "ScreenshotTab.jpg", true);
                Image.Save(ScreenshotFolder + "ScreenshotArea.png", ImageFormat.Png);
            }
            File.Delete(path);
        }
        /// <summary>
        /// Returns the file bytes as a base64 data URI with a JPEG media type, ready to be embedded
        /// in markup.
        /// </summary>
        private string EncodePreview(string path)
        {
            var binary = File.ReadAllBytes(path);
            return "data:image/jpeg;base64," + Convert.ToBase64String(binary);
        }
        /// <summary>
        /// Changes the bitmap in place and returns the same instance. An amount outside -255 to 255
        /// returns it unchanged, and a negative amount brightens. The bits are locked as 24-bit
        /// RGB, so GDI+ converts them into a buffer with three bytes per pixel and writes the
        /// result back on UnlockBits. Each byte is lowered and clamped, so with 50, a value of 30
        /// becomes 0 and 200 becomes 150.
        /// </summary>
        public unsafe Bitmap Darken(Bitmap bitmap, int amount)
        {
            if (amount < -255 || amount > 255)
                return bitmap;

            var bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadWrite,
                PixelFormat.Format24bppRgb);

            byte* PtrFirstPixel = (byte*)bitmapData.Scan0;

            // Skips the padding at the end of each row. A width of 3 gives 9 row bytes, and with a
            // stride of 12 the skip is 3 bytes.
            int xOffset = bitmapData.Stride - bitmap.Width * 3;
            int rowBytes = bitmap.Width * 3;

            int temp = 0;

            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < rowBytes; x++)
                {
                    temp = *PtrFirstPixel - amount;
                    if (temp < 0)
                        temp = 0;
                    if (temp > 255)
                        temp = 255;
                    *PtrFirstPixel = (byte)temp;
                    PtrFirstPixel++;
                }

                PtrFirstPixel += xOffset;
            }

            bitmap.UnlockBits(bitmapData);
            return bitmap;
        }
        /// <summary>
        /// Disposes the component container when there is one, then lets the base class release the
        /// form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// The client size here is only a starting value, because Load resizes the form to the
        /// capture rectangle. Shown is hooked here to place the tool box when the form appears.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            ClientSize = new Size(284, 262);
            Name = "CaptureForm";
            Shown += new EventHandler(CaptureForm_Shown);
            ResumeLayout(false);
        }
        /// <summary>
        /// Pairs an index into monitors with an overlap rectangle, so TrackSelection can sort
        /// monitors by overlap area and still look up their bounds.
        /// </summary>
        private struct MonitorIntersection
        {
            public int index;
            public Rectangle rect;
        }
    }
}
