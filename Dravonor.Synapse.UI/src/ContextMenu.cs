using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dravonor.Synapse.Drawing;
using Dravonor.Synapse.Win32;

namespace Dravonor.Synapse.UI
{
    /// <summary>
    /// Context menu class
    /// </summary>
    public class ContextMenu : Form
    {
        /// <summary>
        /// Timer that controls the displaying of the sub menu
        /// </summary>
        private Timer hoverTimer;

        /// <summary>
        /// Menu items
        /// </summary>
        public List<MenuItem> MenuItems { get; set; }

        /// <summary>
        /// Terminal Hook ID for mouse events
        /// </summary>
        private nint mouseHookId = IntPtr.Zero;

        /// <summary>
        /// Terminal Hook ID for keyboard events
        /// </summary>
        private nint keyHookId = IntPtr.Zero;

        /// <summary>
        /// The hook delegates handed to Windows, kept referenced so the garbage collector cannot
        /// collect them while the hooks are installed
        /// </summary>
        private HookProc mouseHookProc, keyHookProc;

        /// <summary>
        /// Menu item currently hovered on
        /// </summary>
        private MenuItem hoveredItem;

        /// <summary>
        /// Current active sub menu
        /// </summary>
        private ContextMenu subMenu;

        /// <summary>
        /// Parent menu
        /// </summary>
        private ContextMenu parentMenu;

        /// <summary>
        /// Flag identifying if this instance is the top level menu...i.e. not a sub menu
        /// </summary>
        public bool TopLevelMenu { get; set; }

        /// <summary>
        /// Sub menu string
        /// </summary>
        private string subMenuString = string.Empty;

        /// <summary>
        /// Timer to control deactivating of the hover to allow for mouse drift in between closing of a sub 
        /// menu and activating the parent menu item sub menu for the case that the parent item was the same
        /// but the actual parent item control object is a different instance or reference.
        /// </summary>
        private Timer subMenuClosedTimer;
        private bool validHover = true;
        private Timer subMenuOpenedTimer;

        /// <summary>
        /// Mouse position relative to the menu
        /// </summary>
        public Point MousePosition
        {
            // Control.MousePosition is given in screen coordinates. Subtracting Location turns it
            // into menu-relative coordinates, the same space as the item rectangles. For example,
            // a cursor at (500, 300) over a menu at (450, 200) gives (50, 100).
            get { return new Point(Control.MousePosition.X - Location.X, Control.MousePosition.Y - Location.Y); }
        }

        /// <summary>
        /// Highlighted item
        /// </summary>
        public MenuItem HighlightedItem
        {
            // Separators never get a tag, so they can never be the highlighted item. If several
            // tags have Hover set, the first one in list order wins.
            get { return MenuItems.FirstOrDefault(item => item.Tag != null && ((MenuItemTag)item.Tag).Hover); }
        }

        /// <summary>
        /// Constructor that takes an array of menu items for the list of items to display and
        /// an optional location point that will allow for the initial horizontal and vertical position of the
        /// displacement of the context menu.  If the Location is specified and the context menu is
        /// positioned beyond the right (or bottom) screen boundary then the location given will be modified to the
        /// left (or upwards) automatically just enough to place the context menu fully within the screen area if possible
        /// leaving a small footprint away from the edge(s).
        /// </summary>
        /// <param name="menuItems">Menu Items to initialize the menu with</param>
        /// <param name="location">Non-required Desired Initial Location</param>
        public ContextMenu(MenuItem[] menuItems, Point? location)
        {
            Initialize(menuItems, location);            
        }

        /// <summary>
        /// Protected Constructor that takes an array of menu items for the list of items to display and
        /// a parent menu object that is required in order to setup communication across instances
        /// of menus that are cascading through a series of linked sub menus.  This constructor also
        /// marks this instance as a sub menu of the parent.
        /// </summary>
        /// <param name="menuItems">Sub menu items to display</param>
        /// <param name="parent">Parent context menu reference</param>
        /// <param name="location">Nullable location</param>
        protected ContextMenu(MenuItem[] menuItems, ContextMenu parent, Point? location)
        {
            parentMenu = parent;
            Initialize(menuItems, location);
        }

        /// <summary>
        /// Internal method to initialize the structures and internal variables and 
        /// settings for the context menu and partitioned out from the constructors
        /// to allow for reuse of this code.
        /// </summary>
        /// <param name="menuItems">Array of menu items</param>
        /// <param name="location">Location to place the menu</param>
        private void Initialize(MenuItem[] menuItems, Point? location)
        {
            var maxWidth = 0;
            var height = 0;
            var seperatorCnt = 0;
            InitializeComponent();

            MenuItems = menuItems.ToList();

            MenuDisplay.Font = new Font("Segoe UI", 10, FontStyle.Regular);
            MenuDisplay.BoldFont = new Font("Segoe UI", 10, FontStyle.Bold);

            MenuDisplay.Height = 26;
            foreach (var item in menuItems)
            {
                // An item whose text is exactly "-" is a separator. It is drawn as two one-pixel
                // lines, takes no row height and gets no MenuItemTag. Code elsewhere uses the
                // missing tag to tell separators from real items.
                if (item.Text.Equals("-"))
                {
                    seperatorCnt++;
                }
                else
                {
                    // Each text is measured only to find the widest label. The height comes from
                    // the item count and is not measured.
                    var testSize = Graphics.FromHwnd(Handle).MeasureString(item.Text, MenuDisplay.Font).ToSize();
                    height++;
                    maxWidth = testSize.Width > maxWidth ? testSize.Width : maxWidth;

                    // Every non-separator item gets a new tag, which drops any hover or rectangle
                    // state left over from an earlier menu built from the same item.
                    item.Tag = new MenuItemTag();
                }

                // This runs once per item, separators included, so the handler is attached once
                // per item. For example, three items attach three handlers and the menu is painted
                // three times per paint message.
                Paint += OnPaint;
            }

            // Width is the widest text plus the icon column, the chevron and its padding, and 2
            // border pixels. Height is rows times row height, plus 2 pixels per separator and 2
            // for the border. For example, 3 items, 1 separator and Height 30 give 3*30 + 1*2 + 2
            // = 94.
            Size = new Size (maxWidth + MenuDisplay.IconWidth + MenuDisplay.ChevronWidth + MenuDisplay.ChevronPadding + 2, height * MenuDisplay.Height + seperatorCnt * 2 + 2);
            MouseMove += OnMouseMove;
            MouseLeave += OnMouseLeave;

            using (Process curProcess = Process.GetCurrentProcess())
            using (ProcessModule curModule = curProcess.MainModule)
            {
                // Each menu instance installs its own process-wide hooks, so the key and mouse
                // handlers below run even while the focus or the cursor is elsewhere. The ids are
                // kept so that the FormClosing handler can unhook them.
                mouseHookId = Windows.SetWindowsHookEx(14, mouseHookProc = MouseHook, Windows.GetModuleHandle(curModule.ModuleName), 0);
                keyHookId = Windows.SetWindowsHookEx(13, keyHookProc = KeyHook, Windows.GetModuleHandle(curModule.ModuleName), 0);
            }

            // Repositioning needs the final Size, so it must come after the size is set above.
            if (location.HasValue)
                 Reposition(location.Value);

            // Every menu, a sub menu included, starts out owning the keyboard. The parent gives up
            // ownership when it opens this one.
            TopLevelMenu = true;
            this.Invalidate();

            // The hover timer is created only after the hooks are installed. A hook callback that
            // arrives before this point never touches it.
            hoverTimer = new Timer
            {
                Interval = MenuDisplay.HoverTimerElapse
            };
            hoverTimer.Tick += HoverTimerOnTick;
        }

        /// <summary>
        /// On the time elapsed for the hover to turn off, we will display the sub menu
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="eventArgs">Event Args</param>
        private  void HoverTimerOnTick(object sender, EventArgs eventArgs)
        {
            // close any subsequent child menus still displayed
            HideSubMenu();

            // show the sub menu of the currently hovered item
            if (hoveredItem != null)
            {
                TopLevelMenu = false;
                // The child items are copied into a new array, so the sub menu keeps its own list.
                // The MenuItem objects themselves are shared with the item.
                var subItems = new MenuItem[hoveredItem.MenuItems.Count];
                hoveredItem.MenuItems.CopyTo (subItems,0);
                // create the new context menu object to show the child
                Point? location = new Point(DesktopLocation.X + ((MenuItemTag)hoveredItem.Tag).Rectangle.Width, DesktopLocation.Y + ((MenuItemTag)hoveredItem.Tag).Rectangle.Top);
                subMenu = new ContextMenu(subItems, this, location);
                // subMenuString keeps the parent row painted as highlighted while its sub menu is
                // open, even after the mouse leaves that row.
                subMenuString = hoveredItem.Text;
                subMenu.Show();
            }
        }

        /// <summary>
        /// Internal method to hide any existing displayed sub menu
        /// </summary>
        private void HideSubMenu()
        {
            // The timer is stopped first so that a pending tick cannot open another sub menu while
            // this one is being torn down.
            hoverTimer.Enabled = false;
            hoverTimer.Stop();
            if (subMenu != null)
            {
                // Closing the child raises its FormClosed event, which calls SubMenuClosed on this
                // menu.
                subMenu.Hide();
                subMenu.Close();
                subMenu = null;                
                subMenuString = string.Empty;
            }

            // With no child open, this menu takes back keyboard handling.
            TopLevelMenu = true;
        }


        /// <summary>
        /// Allow the context menu to operate on the current submenu
        /// </summary>
        public void SubMenuClosed()
        {
            // hook into the child menu closing to clear out some internal flags so a re-hover event can happen
            // we use a timer in this event so that we can handle the case where the child menu is closed
            // while the mouse has kept the same location and doesn't trigger a mouse move event
            if (subMenuClosedTimer == null)
            {
                // Only one close timer runs at a time. A second close that comes before the tick
                // does not restart the delay.
                subMenuClosedTimer = new Timer
                {
                    Enabled = true,
                    Interval = MenuDisplay.SubMenuClosedTimerElapse
                };
                subMenuClosedTimer.Tick += SubMenuClosedTimerOnTick;
                subMenuClosedTimer.Start();
            }

            // Hover changes are ignored for 500 ms after a child closes, so the mouse can drift
            // back across the parent without moving the highlight.
            validHover = false;
            // A new timer is created on each call. A timer already held in this field is replaced
            // but not stopped, so its tick still fires once.
            subMenuOpenedTimer = new Timer
            {
                Interval = 500
            };
            subMenuOpenedTimer.Tick += SubMenuOpenedTimerOnTick;
            subMenuOpenedTimer.Start();
        }

        /// <summary>
        /// Recursive close method that can close this instance and all parent menu objects
        /// </summary>
        public void ShouldClose()
        {
            // The parents are closed before this menu, so the root closes first and the innermost
            // menu closes last.
            if (parentMenu != null)
                parentMenu.ShouldClose();
            Close();
        }

        #region Event Handlers

        /// <summary>
        /// Timer Ticker after the current sub menu is closed.  This is handled as a timer
        /// because there is a delay needed to keep the hover item in place during a close event
        /// for the mouse to be able to drift left to the parent until the parent no longer
        /// has the same menu item as hover highlighted.  Otherwise, the highlight would be 
        /// immediately displaced by the hover item when a sub menu of a different parent item 
        /// is closed.
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="eventArgs">Event Arguments</param>
        private void SubMenuClosedTimerOnTick(object sender, EventArgs eventArgs)
        {
            subMenuClosedTimer.Stop();
            subMenuClosedTimer.Enabled = false;
            subMenuClosedTimer.Dispose();
            subMenuClosedTimer = null;
            // Clearing these only after the delay keeps the parent row highlighted while the mouse
            // crosses back from the closed child.
            subMenu = null;
            subMenuString = string.Empty;
            TopLevelMenu = true;
        }

        #endregion

        /// <summary>
        /// Suppress the background erase message
        /// </summary>
        /// <param name="m">Message</param>
        protected override void WndProc(ref Message m)
        {            
            // Skipping background erase avoids a flash of the form background before OnPaint fills
            // the whole area.
            if (m.Msg != 0x00000014)  // WM_ERASEBKGND
                base.WndProc(ref m);
        }

        /// <summary>
        /// Update the class style for the Create Param of the window so that we can use the drop shadow
        /// feature of the window.
        /// </summary>
        protected override CreateParams CreateParams {
            get {
                var baseParams = base.CreateParams;
                // This asks Windows for a drop-shadow class style, so the window draws a shadow
                // without a border.
                baseParams.ClassStyle |= WindowClassStyles.DROPSHADOW;
                return baseParams;
            }
        }

        #region Events

        /// <summary>
        /// On form load event
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Event args</param>
        private void ContextMenuLoad(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// On form closing event
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Form Closing event args</param>
        private void ContextMenuFormClosing(object sender, FormClosingEventArgs e)
        {
            // prior to close, unhook the windows hooks
            Windows.UnhookWindowsHookEx(mouseHookId);
            // Both hooks are removed before the window goes away. A hook left installed would keep
            // calling into a closed form.
            Windows.UnhookWindowsHookEx(keyHookId);
        }

        /// <summary>
        /// On form close event
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Form Closing event args</param>
        private void ContextMenuFormClosed(object sender, FormClosedEventArgs e)
        {
            // Telling the parent that this child closed lets the parent clear its open sub menu
            // state and hover again.
            if (parentMenu != null)
                parentMenu.SubMenuClosed();
        }
        #endregion

        #region Internal Hook handlers

        /// <summary>
        /// Internal Key Hook handler for the context menu
        /// </summary>
        /// <param name="nCode">Process Code</param>
        /// <param name="wParam">Parameter of w</param>
        /// <param name="lParam">Parameter of l</param>
        /// <returns>Integer result of the processing</returns>
        private nint KeyHook(int nCode, nint wParam, nint lParam)
        {
            // Only the menu with TopLevelMenu set reacts to keys. That flag is cleared while a
            // child menu is open, so when menus are stacked the deepest open one owns the keyboard
            // and its parents pass keys on.
            if (nCode >= 0 && wParam == (nint)0x0100 && TopLevelMenu)  // WM_KEYDOWN
            {
                var msg = Marshal.ReadInt32(lParam);
                // ESC Key
                switch (msg)
                {
                    case 0x1B:
                        Close();                        
                        // Returning a non-zero value from the hook swallows the key, so keys the
                        // menu handles are not passed on to other applications.
                        return (nint)1;
                    // Up Arrow
                    case 0x26:
                        HighlightPreviousItem();
                        return (nint)1;
                    // Down Arrow
                    case 0x28:
                        HighlightNextItem();
                        return (nint)1;
                    // Left Arrow
                    case 0x25:
                        // Left arrow only closes a sub menu. On the root menu the key is swallowed
                        // and nothing happens.
                        if (parentMenu != null)
                        {
                            Close();
                        }
                        return (nint)1;
                    // Right Arrow
                    case 0x27:
                        {
                            var highlightedItem = HighlightedItem;
                            if (highlightedItem != null && highlightedItem.IsParent)
                            {
                                ShowSubMenu(highlightedItem);
                            }
                        }
                        return (nint)1;
                    // Enter Key
                    case 0x0D:
                        var selection = HighlightedItem;
                        if (selection != null)
                        {
                            if (selection.IsParent)
                            {
                                ShowSubMenu(selection);
                            }
                            else
                            {
                                // The click runs on a thread-pool task so that the hook callback
                                // returns at once. The handler therefore runs off the UI thread
                                // and may still be running after the menus have closed.
                                Task.Run(() => selection.PerformClick());
                                // Closes this menu and every parent up to the root, because
                                // choosing a leaf item ends the whole cascade.
                                ShouldClose();
                            }
                        }
                        return (nint)1;
                }
            }
            // Keys the menu does not handle, key-up messages and negative codes must go on to the
            // next hook in the chain.
            return Windows.CallNextHookEx(keyHookId, nCode, wParam, lParam);
        }

        /// <summary>
        /// Display the sub menu
        /// </summary>
        /// <param name="selection"></param>
        private void ShowSubMenu(MenuItem selection)
        {
            // This is the keyboard path for opening a sub menu. Unlike the hover path, it also
            // highlights the child's first entry right away.
            var subItems = new MenuItem[selection.MenuItems.Count];
            selection.MenuItems.CopyTo(subItems, 0);
            Point? location = new Point(DesktopLocation.X + ((MenuItemTag)selection.Tag).Rectangle.Width, DesktopLocation.Y + ((MenuItemTag)selection.Tag).Rectangle.Top);
            subMenu = new ContextMenu(subItems, this, location);
            subMenuString = selection.Text;
            // TopLevelMenu is cleared before Show, so from here on the new child handles the keys
            // and this menu passes them on.
            TopLevelMenu = false;            
            ((MenuItemTag) selection.MenuItems[0].Tag).Hover = true;

            // don't allow hover events to move the new hovered item
            // until we allow the mouse to fully rest on the sub menu for a 
            // short amount of time
            validHover = false;   
            // Mouse hover stays frozen for 500 ms so the keyboard highlight is not overwritten by
            // a cursor resting elsewhere.
            subMenuOpenedTimer = new Timer
            {
                Interval = 500
            };
            subMenuOpenedTimer.Tick += SubMenuOpenedTimerOnTick;
            subMenuOpenedTimer.Start();

            subMenu.Show();
        }

        private void SubMenuOpenedTimerOnTick(object sender, EventArgs eventArgs)
        {
            // The null check covers a tick that arrives after the field was already cleared or
            // replaced.
            if (subMenuOpenedTimer != null)
            {
                subMenuOpenedTimer.Enabled = false;
                subMenuOpenedTimer.Stop();
                subMenuOpenedTimer.Dispose();
                subMenuOpenedTimer = null;
            }

            // Hover tracking always resumes, even when the timer field was already null.
            validHover = true;
        }

        /// <summary>
        /// Internal Mouse Hook handler for the context menu
        /// </summary>
        /// <param name="nCode">Process Code</param>
        /// <param name="wParam">Parameter of w</param>
        /// <param name="lParam">Parameter of l</param>
        /// <returns>Integer result of the processing</returns>
        private nint MouseHook(int nCode, nint wParam, nint lParam)
        {
            if (nCode >= 0 )
            {
                // Any left or right button press anywhere on the desktop reaches this hook, which
                // is how a click outside the menu closes it.
                if (wParam == (nint)0x0201 || wParam == (nint)0x0204)  // WM_LBUTTONDOWN, WM_RBUTTONDOWN
                {
                    // The bounds are inset by one pixel on each side so that a press on the border
                    // does not count as inside the menu.
                    Rectangle bounds = new Rectangle(1, 1, Size.Width-2, Size.Height-2);
                    if (!bounds.Contains(MousePosition))
                    {
                        Close();
                    }
                    MenuItem menuHit = GetItemUnderCursor();
                    if (menuHit != null)
                    {
                        // The item under the cursor is found from the rectangles stored by the
                        // last paint, so an item counts as hit only once it has been drawn.
                        Task.Run (()=> menuHit.PerformClick());
                        Close();
                    }
                    else
                    {
                        Close();
                    }
                }
            }

            // The mouse message is always passed on, so the click also reaches whatever window
            // lies under the cursor.
            return Windows.CallNextHookEx(mouseHookId, nCode, wParam, lParam);
        }

        /// <summary>
        /// On mouse move event
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="mouseEventArgs">Mouse Event Args</param>
        private void OnMouseMove(object sender, MouseEventArgs mouseEventArgs)
        {
            var needsRepaint = false;
            // While validHover is false, mouse movement changes no highlight and starts no timer.
            if (validHover)
            {
                foreach (var item in MenuItems)
                {
                    MenuItemTag tag = (MenuItemTag) item.Tag;
                    if (tag != null)
                    {
                        // Only an item that has just become hovered is handled here. Moving within
                        // the same row does nothing more.
                        if (!tag.Hover && tag.Rectangle.Contains(mouseEventArgs.Location))
                        {
                            tag.Hover = true;
                            needsRepaint = true;

                            // if the parent was already there, then move on
                            // don't disturb a sub menu that may be already loaded there
                            if (item.IsParent)
                            {
                                // end the hover to prep for the new menu
                                if (hoveredItem != null && (!(hoveredItem.Text == item.Text) || !(hoveredItem.Text == subMenuString)))
                                {
                                    // The open sub menu is closed unless the newly hovered item
                                    // has the same text as both the old hovered item and the row
                                    // whose sub menu is open. Items are matched by text and not by
                                    // reference.
                                    HideSubMenu();
                                }

                                // only trigger the timer if there is a new selection between the 
                                // two options, otherwise let the original one control the rest of the process
                                if (hoveredItem != null && (!(hoveredItem.Text == item.Text)))
                                {
                                    // The delayed open starts only when the hover moves to a
                                    // parent item with different text. The first hover after
                                    // creation, when hoveredItem is null, starts no timer.
                                    hoverTimer.Enabled = true;
                                    hoverTimer.Start();
                                }
                            }
                            else
                            {
                                // nothing to complete so, cancel the menu
                                HideSubMenu();
                            }

                            hoveredItem = item;

                        }
                        else if (tag.Hover && item.IsParent)
                        {
                            // sub menu clear, but we are hovering...so reset the timer
                            if (tag.Rectangle.Contains(mouseEventArgs.Location) && subMenu == null)
                            {
                                if (hoveredItem != null && (hoveredItem.Text == item.Text))
                                {
                                    // Resting on a parent row whose sub menu has closed starts the
                                    // timer again, so it reopens without the mouse leaving the
                                    // row.
                                    hoverTimer.Enabled = true;
                                    hoverTimer.Start();
                                }
                            }
                        }

                        // item lost the hover
                        if (tag.Hover && !tag.Rectangle.Contains(mouseEventArgs.Location))
                        {
                            tag.Hover = false;
                            needsRepaint = true;
                        }
                    }
                }
            }

            if (needsRepaint)
                Invalidate();
        }

        /// <summary>
        /// On Mouse Leave event
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="eventArgs">Event Args</param>
        private void OnMouseLeave(object sender, EventArgs eventArgs)
        {
            var needsRepaint = false;
            // Leaving the form clears every hover. subMenuString still keeps the row of an open
            // sub menu painted as highlighted.
            foreach (var item in MenuItems)
            {
                MenuItemTag tag = (MenuItemTag) item.Tag;
                if (tag != null && tag.Hover)
                {
                    tag.Hover = false;
                    needsRepaint = true;
                }
            }
            if(needsRepaint)
                Invalidate();
        }

        /// <summary>
        /// On Paint Event
        /// </summary>
        /// <param name="sender">Sender object</param>
        /// <param name="e">Paint event args</param>
        private void OnPaint(object sender, PaintEventArgs e)
        {
            using (var buffer = new GraphicsEx(e.Graphics,Size))
            {
                var gfx = buffer.Graphics;
                // GraphicsEx is given the full Size while only the clip rectangle is filled. The
                // border, separators and rows are drawn after this fill.
                gfx.FillRectangle(new SolidBrush(MenuDisplay.Background), e.ClipRectangle);

                // draw border
                var borderArea = new Rectangle(0, 0, Size.Width - 1, Size.Height - 1);
                gfx.DrawRectangle(new Pen(MenuDisplay.Frame), borderArea);                

                // draw seperators
                var linePos = new Point(MenuDisplay.IconWidth + 1, 1);                
                gfx.DrawLine(new Pen(MenuDisplay.UpperSepereator, 1f), linePos, new Point(linePos.X, borderArea.Height - 1));
                linePos.X++;
                gfx.DrawLine(new Pen(MenuDisplay.LowerSepereator, 1f), linePos, new Point(linePos.X, borderArea.Height - 1));
                linePos.X++;

                foreach (var item in MenuItems)
                {
                    var tag = (MenuItemTag) item.Tag;
                    if (item.Text.Equals("-"))
                    {
                        gfx.DrawLine (new Pen (MenuDisplay.UpperSepereator, 1f), linePos, new Point (Size.Width - 2, linePos.Y));
                        linePos.Y++;
                        gfx.DrawLine(new Pen(MenuDisplay.LowerSepereator, 1f), linePos, new Point(Size.Width - 2, linePos.Y));
                        linePos.Y++;
                        continue;
                    }

                    ((MenuItemTag) item.Tag).Rectangle = new Rectangle(1, linePos.Y, borderArea.Width-2,MenuDisplay.Height-1);

                    var textSize = gfx.MeasureString(item.Text, Font).ToSize();

                    // fill in hover background
                    if (tag.Hover || subMenuString == item.Text)
                    {
                        gfx.FillRectangle(new SolidBrush(MenuDisplay.HoverBackground), new Rectangle(linePos.X-MenuDisplay.IconWidth-2,linePos.Y,MenuDisplay.IconWidth,MenuDisplay.Height-1));
                        gfx.FillRectangle(new SolidBrush(MenuDisplay.HoverBackground), new Rectangle(linePos.X,linePos.Y,borderArea.Width-3-MenuDisplay.IconWidth,MenuDisplay.Height-1));
                    }

                    // add check mark if applicable
                    if (item.Checked)
                    {
                        var checkMarkPoints = new Point[]
                        {
                            new Point (linePos.X - MenuDisplay.IconWidth + (MenuDisplay.IconWidth - MenuDisplay.CheckMarkWidth)/2,linePos.Y + MenuDisplay.Height/2-1),
                            new Point (linePos.X - MenuDisplay.IconWidth + (MenuDisplay.IconWidth - MenuDisplay.CheckMarkWidth)/2+(int)((double)MenuDisplay.CheckMarkWidth*4/9),linePos.Y + (MenuDisplay.Height - MenuDisplay.CheckMarkHeight)/2+MenuDisplay.CheckMarkHeight),
                            new Point (linePos.X - MenuDisplay.IconWidth + (MenuDisplay.IconWidth - MenuDisplay.CheckMarkWidth)/2+MenuDisplay.CheckMarkWidth,linePos.Y+(MenuDisplay.Height - MenuDisplay.CheckMarkHeight)/2-1),
                        };

                        var prevMode = gfx.SmoothingMode;
                        // Antialiasing is set only for the check mark and the previous mode is
                        // restored, so text and lines keep their normal rendering.
                        gfx.SmoothingMode = SmoothingMode.AntiAlias;

                        gfx.DrawLine(new Pen(Color.FromArgb(255,tag.Hover ? MenuDisplay.HoverForeground : MenuDisplay.Foreground), 2), checkMarkPoints[0], checkMarkPoints[1]);
                        gfx.DrawLine(new Pen(Color.FromArgb(255,tag.Hover ? MenuDisplay.HoverForeground : MenuDisplay.Foreground), 2), checkMarkPoints[1], checkMarkPoints[2]);

                        gfx.SmoothingMode = prevMode;
                    }

                    // draw text                   
                    gfx.DrawString(item.Text, MenuDisplay.Font, new SolidBrush(tag.Hover ? MenuDisplay.HoverForeground : MenuDisplay.Foreground),  new PointF(linePos.X+2,linePos.Y + (MenuDisplay.Height - textSize.Height)/2 -2));

                    // show the chevron for submenus
                    if (item.IsParent)
                    {
                        // The chevron is drawn right-aligned, 4 pixels in from the right border.
                        // Its left and right points are each inset by a quarter of ChevronWidth.
                        // With width 6 and a form 200 wide, integer division gives left 193 and
                        // right 193, so the triangle is drawn with no width.
                        var left = Size.Width - 2 - MenuDisplay.ChevronWidth + MenuDisplay.ChevronWidth/4 - 4;
                        var right = Size.Width - 2 - MenuDisplay.ChevronWidth/4 - 4;
                        var top = linePos.Y + (MenuDisplay.Height - MenuDisplay.ChevronHeight)/2;
                        var bottom = top + MenuDisplay.ChevronHeight;
                        var prevMode = gfx.SmoothingMode;                        
                        gfx.SmoothingMode = MenuDisplay.ChevronAntiAliasing ? SmoothingMode.AntiAlias : prevMode;
                        gfx.FillPolygon (new SolidBrush (MenuDisplay.Foreground), new[]
                        {
                            new Point (left,top),
                            new Point (right,top+(bottom-top)/2),
                            new Point (left,bottom)
                        }, FillMode.Alternate);
                        gfx.SmoothingMode = prevMode;
                    }                    

                    // update y line pos
                    linePos.Y += MenuDisplay.Height;
                }
            }
        }

        #endregion

        #region Utility methods

        /// <summary>
        /// Internal method to the reposition the context menu in the event that
        /// one of the boundaries are exceeded.
        /// </summary>
        /// <param name="location">New Location</param>
        private void Reposition(Point location)
        {
            var updatedLocation = new Point {X = location.X, Y = location.Y};

            var currScreen = Screen.FromPoint(location);
            if (parentMenu == null)
            {
                // A root menu is shifted by the primary work area origin only when that origin is
                // positive, and only one axis is shifted, X before Y.
                if (SystemInformation.WorkingArea.X > 0)
                    updatedLocation.X = updatedLocation.X - SystemInformation.WorkingArea.Location.X;
                else if (SystemInformation.WorkingArea.Y > 0)
                    updatedLocation.Y = updatedLocation.Y - SystemInformation.WorkingArea.Location.Y;
            }
            
            // On overflow the menu is moved left or up, so it fits with a 40 pixel gap from the
            // screen edge instead of just touching it.
            if (updatedLocation.X + Size.Width > currScreen.Bounds.Right)
            {
                updatedLocation.X = currScreen.Bounds.Right - Size.Width - 40;
            }
            if (updatedLocation.Y + Size.Height > currScreen.Bounds.Bottom)
            {
                updatedLocation.Y = currScreen.Bounds.Bottom - Size.Height - 40;
            }

            if (parentMenu != null)
            {
                Rectangle childRectangle = new Rectangle(updatedLocation.X, updatedLocation.Y, Size.Width, Size.Height);
                // When the child would cover its parent, it flips to the parent's left side, but
                // only if there is room for the child's full width to the left of the parent's
                // left edge.
                if (childRectangle.IntersectsWith(parentMenu.Bounds))
                {
                    if (Size.Width < parentMenu.Left)
                    {
                        updatedLocation.X = parentMenu.Left - Size.Width;
                    }
                }
            }
            SetDesktopLocation(updatedLocation.X,updatedLocation.Y);
        }

        /// <summary>
        /// Internal method to retrieve the item under the current cursor position
        /// </summary>
        /// <returns>MenuItem object at the cursor location</returns>
        private MenuItem GetItemUnderCursor()
        {
            var pt = MousePosition;
            return MenuItems.FirstOrDefault(item => item.Tag != null && ((MenuItemTag) item.Tag).Rectangle.Contains(pt));
        }

        /// <summary>
        /// Select the next item in the list of menu items
        /// </summary>
        private void HighlightNextItem()
        {
            var currentHighlight = HighlightedItem;
            if (currentHighlight == null)
            {
                ((MenuItemTag) MenuItems.First().Tag).Hover = true;
            }
            else
            {
                ((MenuItemTag) currentHighlight.Tag).Hover = false;
                var found = false;
                var idx = MenuItems.IndexOf(currentHighlight);
                if (idx < MenuItems.Count - 1)
                {
                    for (var counter = idx + 1; counter < MenuItems.Count; counter++)
                    {
                        if (MenuItems[counter].Tag != null)
                        {
                            ((MenuItemTag) MenuItems[counter].Tag).Hover = true;
                            found = true;
                            break;
                        }
                    }
                }
                // If nothing follows the last real item, the highlight wraps to the first entry.
                if (!found)
                {
                    ((MenuItemTag) MenuItems.First().Tag).Hover = true;
                }
            }

            Invalidate();
        }

        /// <summary>
        /// Select the previous item in the list of menu items
        /// </summary>
        private void HighlightPreviousItem()
        {
            var currentHighlight = HighlightedItem;
            if (currentHighlight == null)
            {
                ((MenuItemTag) MenuItems.Last().Tag).Hover = true;
            }
            else
            {
                ((MenuItemTag) currentHighlight.Tag).Hover = false;
                var found = false;
                var idx = MenuItems.IndexOf(currentHighlight);
                if (idx >= 0)
                {
                    for (var counter = idx - 1; counter >= 0; counter--)
                    {
                        if (MenuItems[counter].Tag != null)
                        {
                            ((MenuItemTag) MenuItems[counter].Tag).Hover = true;
                            found = true;
                            break;
                        }
                    }
                }
                // When moving up past the first real item, the highlight returns to the first
                // entry and does not wrap to the end.
                if (!found)
                {
                    ((MenuItemTag) MenuItems.First().Tag).Hover = true;
                }
            }
            Invalidate();
        }

        #endregion

        #region Component Designer Code and Dispose

        /// <summary>
        /// Dispose Method
        /// </summary>
        /// <param name="disposing">Dispose flag</param>
        protected void Dispose(bool disposing)
        {
            if (disposing)
            {
                base.Dispose();                
            }
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // ContextMenu
            // 
            ClientSize = new Size (284, 262);
            FormBorderStyle = FormBorderStyle.None;
            Name = "ContextMenu";
            ShowIcon = false;
            ShowInTaskbar = false;
            TopMost = true;
            FormClosing += ContextMenuFormClosing;
            FormClosed += ContextMenuFormClosed;
            Load += ContextMenuLoad;
            ResumeLayout(false);
        }

        #endregion
    }

    #region User Modifiable Settings

    /// <summary>
    /// Display setup and constants
    /// 
    /// All settings allow for each context menu instance to have user
    /// modifiable settings as needed.
    /// </summary>
    public static class MenuDisplay
    {
        /// <summary>
        /// Menu Background
        /// </summary>
        public static Color Background { get; set; }

        /// <summary>
        /// Menu Foreground
        /// </summary>
        public static Color Foreground { get; set; }

        /// <summary>
        /// Hover over background color
        /// </summary>
        public static Color HoverBackground { get; set; }

        /// <summary>
        /// Hover over foreground color
        /// </summary>
        public static Color HoverForeground { get; set; }

        // menu border
        public static Color Frame { get; set; }
        // line above the seperator
        public static Color UpperSepereator { get; set; }
        // line below the seperator
        public static Color LowerSepereator { get; set; }

        /// <summary>
        /// Default text font - the system menu font
        /// </summary>
        public static Font Font { get; set; }

        /// <summary>
        /// Bold text font
        /// </summary>
        public static Font BoldFont { get; set; }

        /// <summary>
        /// Height of each displayed menu item
        /// </summary>
        public static int Height { get; set; }

        /// <summary>
        /// Width of the icon region
        /// </summary>
        public static int IconWidth { get; set; }

        /// <summary>
        /// Width of a displayed check mark
        /// </summary>
        public static int CheckMarkWidth { get; set; }

        /// <summary>
        /// Height of a displayed checkmark
        /// </summary>
        public static int CheckMarkHeight { get; set; }

        /// <summary>
        /// Anti aliasing toggle for the chevron
        /// Seems like it may cause a bitmap breakup artifact
        /// but at low resolutions it may clean up the pointy corners
        /// of the chevron a bit...but it smooths the strong curve...
        /// the tradeoff may not at 10pt size be worth it.
        /// </summary>
        public static bool ChevronAntiAliasing { get; set; }

        /// <summary>
        /// Width of the chevron
        /// </summary>
        public static int ChevronWidth { get; set; }

        /// <summary>
        /// Height of the chevron
        /// </summary>
        public static int ChevronHeight { get; set; }

        /// <summary>
        /// Left Padding for the chevron
        /// </summary>
        public static int ChevronPadding { get; set; }

        /// <summary>
        /// The timer elapse duration for the how long the mouse has to be hovered
        /// over an item before the sub menu is triggered
        /// </summary>
        public static int HoverTimerElapse { get; set; }

        /// <summary>
        /// Sub Menu Closed Elapse Timer
        /// The duration the context menu will wait before terminating the 
        /// sub menu hover state of the parent to allow for mouse drift.  This
        /// is needed in the case where the parent menu item sub menu was the same
        /// but the references and instances were different.
        /// </summary>
        public static int SubMenuClosedTimerElapse { get; set; }


        /// <summary>
        /// These defaults are shared by every menu instance because the class is static. Initialize
        /// also overwrites Font, BoldFont and Height whenever a menu is created.
        /// </summary>
        static MenuDisplay()
        {
            // sets default values
            Background = Color.FromArgb(45,62,61);
            Foreground = Color.FromArgb(204,204,204);
            HoverBackground = Color.FromArgb(83, 98, 97);
            HoverForeground = Color.FromArgb(255,255,255);
            
            Frame = Color.FromArgb(102,114,112);
            UpperSepereator = Color.FromArgb(2,3,3);
            LowerSepereator = Color.FromArgb(88, 121, 119);

            Font = SystemFonts.MenuFont;

            // derived hardcoded defaults
            IconWidth = 28;
            CheckMarkWidth = 8;
            CheckMarkHeight = 10;
            ChevronAntiAliasing = false;
            ChevronWidth = 6;
            ChevronHeight = 8;

            // The row height follows the system menu metric plus 12 pixels of padding. This
            // default is replaced by the fixed 26 set in Initialize.
            Height = Windows.GetSystemMetrics(SystemMetric.SM_CYMENUSIZE) + 12;
            ChevronPadding = 40;
            HoverTimerElapse = 350;
            SubMenuClosedTimerElapse = 100;
        }
    }

    /// <summary>
    /// This per-item state is stored in MenuItem.Tag. A null tag is how the code marks a separator.
    /// </summary>
    internal class MenuItemTag
    {
        internal bool Hover { get; set; }
        internal Rectangle Rectangle { get; set; }

        internal MenuItemTag()
        {
            Hover = false;
            Rectangle = new Rectangle();
        }
    }
    #endregion
}
