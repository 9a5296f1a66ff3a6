/*
 * Shows each loadable plug-in as one row of a list view, with owner-drawn toggles for local
 * enabling and manual invocation and a check mark for dictation. Initialize builds the rows from
 * the enterprise session. Every row stores its state in sub-item Tags: 3 is manual invocation, 4
 * is the dictation flag, 6 is the enabled state, and 2 holds the contract name. Mouse, keyboard
 * and paint handlers share the selection fields and those Tags. Exclusive and conflicting
 * contracts are enforced both when a toggle is drawn and when it is switched. IsDirty and
 * SaveChanges compare each Tag's current value with its original value, and SaveChanges writes the
 * changes back to the session and fills RestartList.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using System.Configuration;
using Dravonor.Synapse.Agent.PlugIn.Interfaces;
using Dravonor.Synapse.Agent.Interfaces;
using Dravonor.Synapse.Agent.PlugIn;
using Dravonor.Synapse.Agent.Properties;
using Dravonor.Synapse.Win32;
using System.Threading;
using Dravonor.Synapse.Helper.Model;
using System.Drawing.Design;
using Dravonor.Synapse.Agent.PlugIn.Models;

namespace Dravonor.Synapse.Agent.Controls
{
    /// <summary>
    /// Receives the index of the row whose toggle was just changed by mouse or keyboard.
    /// </summary>
    public delegate void ItemChangedEventHandler(int itemIndex);

    /// <summary>
    /// The list view needs at least seven columns before Initialize runs, because column widths and
    /// painting index Columns[1] to Columns[6] directly.
    /// </summary>
    public class PlugInsListView : ListView, IPluginSettingsComponents
    {
        /// <summary>
        /// Index of the focused row, or -1 when no row is selected.
        /// </summary>
        private int selection = -1;
        /// <summary>
        /// Index of the focused toggle column within that row: 3 for manual invocation, 6 for
        /// enabled, or -1 before keyboard navigation starts.
        /// </summary>
        private int subItemSelection = -1;

        private IAgent agent = null;
        private IEnterpriseSessionInternal enterpriseSession = null;

        /// <summary>
        /// Mouse position that started the tooltip timer; (-1, -1) after the mouse leaves, which
        /// stops the timer tick from showing a tooltip.
        /// </summary>
        private Point lastPos = new Point(-1, -1);
        /// <summary>
        /// Row whose Status cell the mouse is over; -1 when the mouse is outside any Status cell.
        /// </summary>
        private int toolTipItemIndex = -1;
        /// <summary>
        /// Read from app settings in Initialize; when false, the manual-invocation column has zero
        /// width and is neither painted nor navigable.
        /// </summary>
        private bool ShowManual = false;
        System.DateTime lastMouseMove = DateTime.Now;

        private ToolTip toolTip = null;
        /// <summary>
        /// One-shot delay timer: each tick stops it, so a tooltip appears once the mouse has rested
        /// 250 ms on a Status cell.
        /// </summary>
        private System.Windows.Forms.Timer MouseStopTimer = null;

        /// <summary>
        /// Filled by SaveChanges with running plug-ins whose manual-invocation value changed,
        /// mapping row text to the new value.
        /// </summary>
        public Dictionary<string, bool> RestartList { get; private set; } = new Dictionary<string, bool>();

        /// <summary>
        /// Tooltip text keyed by plug-in name; must be assigned before Initialize, which reads it
        /// for every shown plug-in.
        /// </summary>
        public ConcurrentDictionary<string, string> PluginMessages { get; set; }

        public event ItemChangedEventHandler OnItemChanged;

        public int Selection
        {
            get { return selection; }
            set
            {
                // Indexes at or beyond the row count are ignored, as is the current value. -1
                // passes, clears the selection, and its repaint is skipped by InvalidateItem's
                // range check.
                if (Items.Count > value && selection != value)
                {
                    // The old row's toggles are repainted first so its highlight is removed before
                    // the new row gets it.
                    if (selection > -1)
                    {
                        InvalidateItem(selection);
                    }

                    selection = value;
                    InvalidateItem(selection);
                }
            }
        }

        public int SubItemSelection
        {
            get { return subItemSelection; }
            set
            {
                // Only the upper bound is checked. The repaint uses the current Selection, so
                // callers set Selection first, as OnMouseDown does.
                if (Columns.Count > value)
                {
                    if (subItemSelection > -1)
                    {
                        InvalidateSubItem(selection, subItemSelection);
                    }

                    subItemSelection = value;
                    InvalidateSubItem(selection, subItemSelection);
                }
            }
        }

        public void Initialize(IAgent agent, IEnumerable<IPlugInContainer> plugIns)
        {
            // An absent setting converts to false, so the manual-invocation column stays hidden by
            // default.
            ShowManual = Convert.ToBoolean(ConfigurationManager.AppSettings["ShowManualInvocation"]);

            this.agent = agent;
            enterpriseSession = agent.EnterpriseSession as IEnterpriseSessionInternal;

            // Copied so that reading the user's saved choices does not depend on the session's
            // dictionary during the loop.
            var localEnabled = new Dictionary<string, bool>(enterpriseSession.LocallyEnabledPlugIns);

            foreach (PlugInInfo info in enterpriseSession.LoadablePlugIns)
            {
                // Exclude plugIns.
                if (!info.ShowInSettings)
                {
                    continue;
                }

                // The row text, "instance - contract", is the key used in the locally-enabled and
                // manual-invocation maps that SaveChanges writes.
                string uniqueId = info.InstanceName + " - " + info.ContractName;
                ListViewItem newItem = new ListViewItem(uniqueId);

                bool enabled = false;
                bool inLocallyEnabled = localEnabled.TryGetValue(uniqueId, out enabled); // User preferences always overrides
                // A plug-in with no saved preference starts enabled; a saved preference is used as
                // it stands. For example, a missing key gives true, and a saved false gives false.
                bool local = !inLocallyEnabled || enabled;

                // Plug-ins without a display name show their contract name in the type column.
                if (String.IsNullOrEmpty(info.TypeDisplayName))
                {
                    info.TypeDisplayName = info.ContractName;
                }

                newItem.SubItems.Add(new ListViewItem.ListViewSubItem(newItem, info.InstanceName) { });
                newItem.SubItems.Add(new ListViewItem.ListViewSubItem(newItem, info.TypeDisplayName));
                // Both values start equal, so the row is clean until the user toggles it.
                newItem.SubItems.Add(new ListViewItem.ListViewSubItem() { Tag = new ManualInvocation { CurrentValue = info.ManualInvocation, OriginalValue = info.ManualInvocation, Allows = info.AllowManualInvocation } });
                newItem.SubItems.Add(new ListViewItem.ListViewSubItem() { Tag = info.Dictation });
                // The Name "Status" is how OnMouseMove recognises the cell that shows tooltips.
                newItem.SubItems.Add(new ListViewItem.ListViewSubItem(newItem, GetPlugInStatus(info, agent, plugIns)) { Name = "Status" });
                // Current and original start equal. Exclusivity and the conflict list drive the
                // grayed state in OnDrawSubItem and the refusal in ToggleEnabled.
                newItem.SubItems.Add(new ListViewItem.ListViewSubItem() { Tag = new LocallyEnabledItem() { CurrentValue = local, OriginalValue = local, ExclusiveContract = info.ExclusiveInstance, ConflictingContracts = GetConflictingContracts(info.ContractName) } });
                // Set after the adds so that sub-item 2 shows the display name while its Tag
                // carries the contract name used in exclusivity and lookup checks.
                newItem.SubItems[2].Tag = info.ContractName;

                // Any tooltips to show
                string plugInMessages;
                // A missing key leaves plugInMessages null, and the row then gets no tooltip text.
                PluginMessages.TryGetValue(info.Name, out plugInMessages);
                if (!string.IsNullOrEmpty(plugInMessages))
                {
                    newItem.ToolTipText = plugInMessages;
                }

                Items.Add(newItem);
            }

            // Counts every loadable plug-in, including hidden ones. If all are hidden, Items is
            // empty, the setter rejects 0, and Selection stays -1.
            Selection = enterpriseSession.LoadablePlugIns.Count > 0 ? 0 : -1;

            MouseStopTimer = new System.Windows.Forms.Timer();
            MouseStopTimer.Tick += new EventHandler(OnMouseStopTimer);
            MouseStopTimer.Interval = 250;

            Resize += new EventHandler(OnResize);
            MouseDown += new MouseEventHandler(OnMouseDown);
            // Mouse-move and mouse-leave handlers, and so tooltips, are only wired when this
            // setting is true.
            if (Convert.ToBoolean(ConfigurationManager.AppSettings["ShowComponentTooltip"]))
            {
                MouseMove += new MouseEventHandler(OnMouseMove);
                MouseLeave += new EventHandler(OnMouseLeave);
            }

            // These handlers only take effect when OwnerDraw is enabled on the control.
            DrawColumnHeader += new DrawListViewColumnHeaderEventHandler(OnDrawColumnHeader);
            DrawSubItem += new DrawListViewSubItemEventHandler(OnDrawSubItem);

            GotFocus += new EventHandler(OnGetFocus);
            LostFocus += new EventHandler(OnLostFocus);
            KeyPress += new KeyPressEventHandler(OnKeyPress);
            KeyDown += new KeyEventHandler(OnKeyDown);
            PreviewKeyDown += new PreviewKeyDownEventHandler(OnPreviewKeyDown);

            AdjustColumnsWidth();
        }

        private void OnResize(object sender, System.EventArgs eventArgs)
        {
            AdjustColumnsWidth();
        }

        /// <summary>
        /// The fixed columns get set widths, and column 5 (status) absorbs whatever width is left.
        /// </summary>
        private void AdjustColumnsWidth()
        {
            if (ShowManual)
            {
                Columns[1].Width = 200;
                Columns[2].Width = 200;
                Columns[3].Width = 80;
                Columns[4].Width = 80;
                Columns[6].Width = 60;
            }
            else
            {
                Columns[1].Width = 220;
                Columns[2].Width = 220;
                Columns[3].Width = 0;
                Columns[4].Width = 100;
                Columns[6].Width = 80;
            }

            // Remaining width is the control width minus the vertical scrollbar (only when the
            // window style shows one), the five fixed columns and two frame borders. For example,
            // a 700-pixel control without manual invocation and without a scrollbar gives 700 −
            // 620 − 2·border.
            Columns[5].Width = Width - ((Windows.GetWindowLong(Handle, GetWindowLong.Style) & (long)WindowStyles.VerticalScroll) != 0 ? SystemInformation.VerticalScrollBarWidth : 0) - Columns[1].Width - Columns[2].Width - Columns[3].Width - Columns[4].Width - Columns[6].Width - (SystemInformation.FixedFrameBorderSize.Width * 2);
        }

        public void SaveChanges()
        {
            // Starts from everything the session already holds, so rows that are not shown or not
            // changed keep their saved value.
            var localEnabled = new Dictionary<string, bool>(enterpriseSession.LocallyEnabledPlugIns);

            // Only rows whose enabled toggle differs from its original value are written over the
            // copied map.
            var locallyEnabledResult = from ListViewItem item in Items.Cast<ListViewItem>()
                                                  // No need to write if nothing changed
                                                  where ((LocallyEnabledItem)item.SubItems[6].Tag).CurrentValue != ((LocallyEnabledItem)item.SubItems[6].Tag).OriginalValue
                                                  select new { Name = item.Text, Enabled = ((LocallyEnabledItem)item.SubItems[6].Tag).CurrentValue };

            var tempLocal = new Dictionary<String, bool>(localEnabled);
            foreach (var item in locallyEnabledResult)
            {
                tempLocal[item.Name] = item.Enabled;
            }
            // The whole merged map is saved, not just the changed entries.
            enterpriseSession.SaveLocallyEnabledPlugIns(tempLocal);

            // A plug-in that is running and its manual invocation value has changed needs restarting for its change to take effect.
            // A plugin that's not running doesn't need to be restarted.
            var manualResult = from ListViewItem item in Items.Cast<ListViewItem>()
                                          // No need to write if nothing changed
                                          where !(bool)item.SubItems[4].Tag && ((ManualInvocation)item.SubItems[3].Tag).CurrentValue != ((ManualInvocation)item.SubItems[3].Tag).OriginalValue && ((LocallyEnabledItem)item.SubItems[6].Tag).CurrentValue && ((LocallyEnabledItem)item.SubItems[6].Tag).OriginalValue
                                          select new { Name = item.Text, Manual = ((ManualInvocation)item.SubItems[3].Tag).CurrentValue };

            // ToDictionary throws if two selected rows share the same text.
            var t = manualResult.ToDictionary((pair) => { return pair.Name; }, (pair) => { return pair.Manual; });

            RestartList = new Dictionary<string, bool>(t);

            // Every non-dictation row whose manual toggle changed is saved, whether it is running
            // or not.
            var manualChanged = from ListViewItem item in Items.Cast<ListViewItem>()
                                           where !(bool)item.SubItems[4].Tag && ((ManualInvocation)item.SubItems[3].Tag).CurrentValue != ((ManualInvocation)item.SubItems[3].Tag).OriginalValue
                                           select new { Name = item.Text, Manual = ((ManualInvocation)item.SubItems[3].Tag).CurrentValue };

            enterpriseSession.SaveManualInvocation(manualChanged.ToDictionary((pair) => { return pair.Name; }, (pair) => { return pair.Manual; }));
        }

        /// <summary>
        /// True as soon as any row's enabled or manual-invocation toggle differs from its original
        /// value. The dictation flag is not considered.
        /// </summary>
        public bool IsDirty
        {
            get
            {
                bool dirty = false;
                foreach (ListViewItem item in Items)
                {
                    LocallyEnabledItem leItem = (LocallyEnabledItem)item.SubItems[6].Tag;
                    ManualInvocation miItem = (ManualInvocation)item.SubItems[3].Tag;
                    if (leItem.CurrentValue != leItem.OriginalValue || miItem.CurrentValue != miItem.OriginalValue)
                    {
                        dirty = true;
                        break;
                    }
                }

                return dirty;
            }
        }

        /// <summary>
        /// A click inside a toggle cell selects that cell and switches it at once, the same as
        /// pressing space on it.
        /// </summary>
        protected void OnMouseDown(object sender, MouseEventArgs e)
        {
            if (Items.Count > 0)
            {
                ListViewItem hoveredItem = null;

                // Check if the mouse is hovering over an item
                foreach (ListViewItem item in Items)
                {
                    // Strict comparisons mean a click on a row's top or bottom edge pixel matches
                    // no row.
                    if (e.Y > item.Bounds.Top && e.Y < item.Bounds.Bottom)
                    {
                        hoveredItem = item;
                        break;
                    }
                }

                if (hoveredItem != null)
                {
                    Rectangle rcEnabledBounds = Items[hoveredItem.Index].SubItems[6].Bounds;
                    int xEnabledStart = rcEnabledBounds.X;
                    int xEnabledEnd = rcEnabledBounds.X + rcEnabledBounds.Width - 1;
                    // Edge pixels of the cell are excluded on both sides, so a click on a column
                    // border toggles nothing.
                    if (e.X > xEnabledStart && e.X < xEnabledEnd)
                    {
                        Selection = hoveredItem.Index;
                        SubItemSelection = 6;
                        ToggleEnabled();
                    }
                    else if (ShowManual && !(bool)Items[hoveredItem.Index].SubItems[4].Tag)
                    {
                        Rectangle rcManualBounds = Items[hoveredItem.Index].SubItems[3].Bounds;
                        int xManualStart = rcManualBounds.X;
                        int xManualEnd = rcManualBounds.X + rcManualBounds.Width - 1;
                        if (e.X > xManualStart && e.X < xManualEnd)
                        {
                            Selection = hoveredItem.Index;
                            SubItemSelection = 3;
                            ToggleManual();
                        }
                    }
                }
            }
        }

        private void OnMouseStopTimer(object myObject, EventArgs myEventArgs)
        {
            TraceVerbose("OnMouseStop");
            // Stopped first, so every hover produces at most one tick.
            MouseStopTimer.Stop();
            TraceVerbose("Stop Timer");
            // lastPos is reset to (-1, -1) on mouse leave, so a tick that arrives after leaving
            // shows nothing.
            if (toolTipItemIndex > -1 && lastPos.X > 0 && lastPos.Y > 0)
            {
                if (toolTip == null)
                    toolTip = new ToolTip();

                if (!String.IsNullOrEmpty(Items[toolTipItemIndex].ToolTipText))
                {
                    // Title is "instance - type display name", built from sub-items 1 and 2.
                    toolTip.ToolTipTitle = Items[toolTipItemIndex].SubItems[1].Text + " - " + Items[toolTipItemIndex].SubItems[2].Text;
                    // Shown 15 pixels right and 3 pixels below the recorded mouse position for ten
                    // seconds.
                    toolTip.Show(Items[toolTipItemIndex].ToolTipText, this, lastPos.X + 15, lastPos.Y + 3, 10000);
                    TraceVerbose(string.Format("Tooltip: {0}, position: {1}, {2}",
                                    Items[toolTipItemIndex].ToolTipText,
                                    lastPos.X,
                                    lastPos.Y));
                }
                else
                {
                    TraceVerbose("Tooltip: Hide from OnMouseStopTimer");
                    toolTip.Hide(this);
                }
            }
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            ListViewHitTestInfo t = this.HitTest(e.X, e.Y);
            // The timer restarts only on entering the Status cell of a different row. Moving
            // within the same cell does not postpone the tooltip.
            if (t.Item != null && t.SubItem != null && t.SubItem.Name == "Status" && toolTipItemIndex != t.Item.Index)
            {
                toolTipItemIndex = t.Item.Index;

                lastPos = e.Location; // Use the MouseMove mouseposition in OnMouseStop instead of the location of the tool tip to avoid MouseMove again
                TraceVerbose(string.Format("Last Position - OnMouseMove: {0}, {1}", lastPos.X, lastPos.Y));
                TraceVerbose("Start Timer");
                MouseStopTimer.Stop();
                MouseStopTimer.Start();
            }
            else if (t.Item == null || t.SubItem == null || t.SubItem.Name != "Status")
            {
                toolTipItemIndex = -1;
                TraceVerbose("Stop Timer");
                MouseStopTimer.Stop();
            }

            TraceVerbose(string.Format("Last Position - OnMouseMove e.Location: {0}, {1}", e.Location.X, e.Location.Y));
        }

        private void OnMouseLeave(object sender, EventArgs e)
        {
            TraceVerbose("Stop Timer");
            MouseStopTimer.Stop();
            TraceVerbose("Tooltip: Hide from OnMouseLeave");
            // The tooltip is created on the first timer tick, so it may still be null here.
            toolTip?.Hide(this);

            lastPos = new Point(-1, -1);
            TraceVerbose(string.Format("Last Position - OnMouseLeave: {0}, {1}", lastPos.X, lastPos.Y));
        }

        /// <summary>
        /// Waits on each container's asynchronous info in turn until one matches both contract and
        /// instance name. It then waits on that container's status.
        /// </summary>
        private static string GetPlugInStatus(PlugInInfo info, IAgent agent, IEnumerable<IPlugInContainer> plugIns)
        {
            foreach (IPlugInContainer container in plugIns)
            {
                PlugInInfo plugInInfo = container.GetInfo().Result;

                if (plugInInfo != null &&
                    plugInInfo.ContractName.Equals(info.ContractName) &&
                    plugInInfo.InstanceName.Equals(info.InstanceName))
                {
                    PlugInStatus status = container.GetStatus().Result;

                    // The translation key is "PlugInStatus" plus the enum name, and the enum name
                    // itself is the second argument. For example, a missing plug-in uses
                    // "PlugInStatusNotAvailable" and "NotAvailable".
                    return agent.I18N.Translate(
                        "PlugInStatus" + status.ToString(),
                        status.ToString());
                }
            }

            return agent.I18N.Translate(
                "PlugInStatus" + PlugInStatus.NotAvailable.ToString(),
                PlugInStatus.NotAvailable.ToString());
        }

        private void OnDrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            // Column 3 is only custom-drawn while the manual column is shown.
            if (ShowManual && e.Header == Columns[3])
            {
                // Dictation rows and rows that do not allow manual invocation get default drawing,
                // which shows no toggle.
                if (!((bool)Items[e.ItemIndex].SubItems[4].Tag) && ((ManualInvocation)e.SubItem.Tag).Allows)
                {
                    ManualInvocation tag = (ManualInvocation)e.SubItem.Tag;

                    e.DrawBackground();
                    // Centres the image in the cell using the ToggleOn bitmap's size. Every toggle
                    // image is drawn into that rectangle.
                    Rectangle rc = new Rectangle(e.Bounds.X + (e.Bounds.Width - Resources.ToggleOn.Width) / 2, e.Bounds.Y + (e.Bounds.Height - Resources.ToggleOn.Height) / 2, Resources.ToggleOn.Width, Resources.ToggleOn.Height);
                    // The highlighted variant is used only while the control has focus and this
                    // exact cell is the keyboard selection.
                    Bitmap bmToggle = tag.CurrentValue ? ((ContainsFocus && e.ItemIndex == Selection && SubItemSelection == 3) ? Resources.ToggleOnHighlighted : Resources.ToggleOn) : ((ContainsFocus && e.ItemIndex == Selection && SubItemSelection == 3) ? Resources.ToggleOffHighlighted : Resources.ToggleOff);
                    e.Graphics.DrawImage(bmToggle, rc);
                }
                else
                {
                    e.DrawDefault = true;
                }
            }
            else if (e.Header == Columns[4])
            {
                // Only dictation rows show the check mark; others draw the default empty cell.
                if ((bool)e.SubItem.Tag)
                {
                    Rectangle rc = new Rectangle(e.Bounds.X + (e.Bounds.Width - Resources.ToggleOn.Width) / 2, e.Bounds.Y + (e.Bounds.Height - Resources.ToggleOn.Height) / 2, Resources.ToggleOn.Width, Resources.ToggleOn.Height);
                    Bitmap bmToggle = Resources.Checked;
                    e.Graphics.DrawImage(bmToggle, rc);
                }
                else
                {
                    e.DrawDefault = true;
                }
            }
            else if (e.Header == Columns[6])
            {
                LocallyEnabledItem tag = (LocallyEnabledItem)e.SubItem.Tag;

                e.DrawBackground();
                Rectangle rc = new Rectangle(e.Bounds.X + (e.Bounds.Width - Resources.ToggleOn.Width) / 2, e.Bounds.Y + (e.Bounds.Height - Resources.ToggleOn.Height) / 2, Resources.ToggleOn.Width, Resources.ToggleOn.Height);

                // Is there any other plugin selected that's exclusive?
                ItemStatus status = tag.CurrentValue ? ItemStatus.On : this.Items.Cast<ListViewItem>()
                    .Where((item) =>
                    {
                        LocallyEnabledItem leItem = (LocallyEnabledItem)item.SubItems[6].Tag;
                        if (leItem.CurrentValue)
                        {
                            // Same contract with exclusive set on the current toggle item, or not exclusive, but we have a conflict with it - disable the toggle
                            if (item.SubItems[2].Tag.Equals(this.Items[e.ItemIndex].SubItems[2].Tag) && tag.ExclusiveContract || leItem.ConflictingContracts.Contains(e.Item.SubItems[2].Tag))
                            {
                                // The row never blocks itself.
                                return (item.Index != e.ItemIndex);
                            }
                        }

                        return false;
                    })
                    .Any() ? ItemStatus.Disabled : ItemStatus.Off;

                Bitmap bmToggle = status == ItemStatus.On ? ((ContainsFocus && e.ItemIndex == Selection && SubItemSelection == 6) ? Resources.ToggleOnHighlighted : Resources.ToggleOn) : ((status == ItemStatus.Disabled) ? ((ContainsFocus && e.ItemIndex == Selection) ? Resources.ToggleDisabled : Resources.ToggleDisabled) : ((ContainsFocus && e.ItemIndex == Selection && SubItemSelection == 6) ? Resources.ToggleOffHighlighted : Resources.ToggleOff));
                // Grayed is only refreshed while painting, so keyboard navigation and the Right
                // key see the state from the last time this cell was drawn.
                tag.Grayed = status == ItemStatus.Disabled;
                e.Graphics.DrawImage(bmToggle, rc);
            }
            else
            {
                e.DrawDefault = true;
            }
        }

        private static void OnDrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
        }

        /// <summary>
        /// Focus changes repaint the selected row, because highlighted toggle images depend on
        /// ContainsFocus.
        /// </summary>
        protected void OnGetFocus(object sender, EventArgs e)
        {
            InvalidateItem(Selection);
        }

        protected void OnLostFocus(object sender, EventArgs e)
        {
            InvalidateItem(Selection);
        }

        protected void OnKeyPress(object sender, KeyPressEventArgs e)
        {
            // Space switches whichever toggle cell has the keyboard selection; the manual cell
            // only does so while that column is shown.
            if (e.KeyChar == ' ' && Enabled)
            {
                if (SubItemSelection == 6)
                {
                    ToggleEnabled();
                }
                else if (ShowManual && SubItemSelection == 3)
                {
                    ToggleManual();
                }
            }
        }

        private void OnPreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            if (e.KeyCode == Keys.Tab)
            {
                // Tab is kept as an input key only while another row exists in that direction. At
                // the last row (or the first, with Shift), Tab falls through to normal focus
                // navigation and leaves the control.
                if ((ModifierKeys == Keys.Shift && Selection > 0) || (ModifierKeys != Keys.Shift && Selection < Items.Count - 1))
                    e.IsInputKey = true;
            }
        }

        protected void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Down || (e.KeyCode == Keys.Tab && ModifierKeys != Keys.Shift))
            {
                // Nothing happens on the last row.
                if (Selection < Items.Count - 1)
                {
                    int oldSelection = Selection;
                    int oldSubItemSelection = SubItemSelection;

                    int newSelection = Selection + 1;

                    // The first arrow or Tab press picks a column: manual invocation when shown,
                    // otherwise enabled.
                    if (SubItemSelection < 0)
                    {
                        SubItemSelection = (ShowManual ? 3 : 6);
                    }

                    // The first press from the initial state (row 0, no column) lands on the first
                    // usable row from the top, instead of skipping past row 0.
                    if (oldSelection == 0 && oldSubItemSelection == -1)
                    {
                        newSelection = 0;

                        // Select the top one
                        while (ShowManual && (bool)Items[newSelection].SubItems[4].Tag && ((LocallyEnabledItem)Items[newSelection].SubItems[6].Tag).Grayed && newSelection < Items.Count - 1)
                            newSelection++;

                        while (!ShowManual && ((LocallyEnabledItem)Items[newSelection].SubItems[6].Tag).Grayed && newSelection < Items.Count - 1)
                            ++newSelection;

                        // A non-dictation row takes the manual column. Otherwise the enabled
                        // column is used if it is not grayed. If neither applies, Selection stays
                        // 0.
                        if (ShowManual && !(bool)Items[newSelection].SubItems[4].Tag)
                        {
                            Selection = newSelection;
                            SubItemSelection = 3;
                        }
                        else if (!((LocallyEnabledItem)Items[newSelection].SubItems[6].Tag).Grayed)
                        {
                            Selection = newSelection;
                            SubItemSelection = 6;
                        }

                        Items[Selection].EnsureVisible();
                        InvalidateSubItem(Selection, SubItemSelection);
                    }
                    else if (ShowManual && SubItemSelection == 3)
                    {
                        // Select the next manual invocation
                        while (((bool)Items[newSelection].SubItems[4].Tag || !((ManualInvocation)Items[newSelection].SubItems[3].Tag).Allows) && newSelection < Items.Count - 1)
                            newSelection++;

                        // If the scan ends on an unusable row, the selection does not move.
                        if (!((bool)Items[newSelection].SubItems[4].Tag) && ((ManualInvocation)Items[newSelection].SubItems[3].Tag).Allows)
                        {
                            Selection = newSelection;
                        }

                        if (oldSelection != Selection)
                        {
                            Items[Selection].EnsureVisible();
                            InvalidateSubItem(oldSelection, 3);
                            InvalidateSubItem(Selection, 3);
                        }
                    }
                    else if (SubItemSelection == 6)
                    {
                        // Select the next plugin
                        while (((LocallyEnabledItem)Items[newSelection].SubItems[6].Tag).Grayed && newSelection < Items.Count - 1)
                            ++newSelection;

                        if (!((LocallyEnabledItem)Items[newSelection].SubItems[6].Tag).Grayed)
                        {
                            Selection = newSelection;
                        }

                        if (oldSelection != Selection)
                        {
                            Items[Selection].EnsureVisible();
                            InvalidateSubItem(oldSelection, 6);
                            InvalidateSubItem(Selection, 6);
                        }
                    }

                    // Marked handled so that Tab, already accepted by OnPreviewKeyDown, does not
                    // also move focus.
                    if (e.KeyCode == Keys.Tab)
                        e.Handled = true;
                }
            }
            else if (e.KeyCode == Keys.Up || (e.KeyCode == Keys.Tab && ModifierKeys == Keys.Shift && Selection > 0))
            {
                if (Selection < 1)
                    return;

                int oldSelection = Selection;
                int oldSubItemSelection = SubItemSelection;

                int newSelection = Selection - 1;

                if (ShowManual && SubItemSelection == 3)
                {
                    // Same skip rule as moving down, scanning toward row 0 and stopping there.
                    while (((bool)Items[newSelection].SubItems[4].Tag || !((ManualInvocation)Items[newSelection].SubItems[3].Tag).Allows) && newSelection > 0)
                        newSelection--;

                    if (!((bool)Items[newSelection].SubItems[4].Tag) && ((ManualInvocation)Items[newSelection].SubItems[3].Tag).Allows)
                    {
                        Selection = newSelection;
                    }

                    if (oldSelection != Selection)
                    {
                        InvalidateSubItem(oldSelection, 3);
                        InvalidateSubItem(Selection, 3);
                    }
                }
                else if (SubItemSelection == 6)
                {
                    while (((LocallyEnabledItem)Items[newSelection].SubItems[6].Tag).Grayed && newSelection > 0)
                        --newSelection;

                    if (!((LocallyEnabledItem)Items[newSelection].SubItems[6].Tag).Grayed)
                    {
                        Selection = newSelection;
                    }

                    if (oldSelection != Selection)
                    {
                        InvalidateSubItem(oldSelection, 6);
                        InvalidateSubItem(Selection, 6);
                    }
                }
            }
            else if (ShowManual && e.KeyCode == Keys.Left)
            {
                // Left moves from the enabled toggle to the manual toggle, except on dictation
                // rows, where it beeps.
                if (SubItemSelection == 6 && !(bool)Items[Selection].SubItems[4].Tag)
                {
                    SubItemSelection = 3;

                    InvalidateSubItem(Selection, 6);
                }
                else
                {
                    System.Media.SystemSounds.Beep.Play();
                }
            }
            else if (ShowManual && e.KeyCode == Keys.Right)
            {
                // Right moves to the enabled toggle only if that toggle was not grayed when last
                // painted.
                if (SubItemSelection == 3 && !((LocallyEnabledItem)Items[Selection].SubItems[6].Tag).Grayed)
                {
                    SubItemSelection = 6;

                    InvalidateSubItem(Selection, 3);
                }
            }
        }

        /// <summary>
        /// Turning a toggle off always succeeds. Turning it on is refused if another enabled row
        /// has the same contract while this one is exclusive, or a conflicting contract. Rows that share this exclusivity are
        /// repainted so their grayed state follows.
        /// </summary>
        private void ToggleEnabled()
        {
            System.Windows.Forms.ListViewItem.ListViewSubItem enabledSubItem = Items[Selection].SubItems[6];
            List<ListViewItem> toggledExclusiveOrConflictingContracts = null;

            if (enabledSubItem != null)
            {
                LocallyEnabledItem toggledTag = (LocallyEnabledItem)enabledSubItem.Tag;
                if (toggledTag.ExclusiveContract || toggledTag.ConflictingContracts.Length > 0)
                {
                    // Rows sharing the contract (when exclusive) or holding a conflicting contract
                    // are gathered before the switch, so their toggles can be repainted
                    // afterwards.
                    toggledExclusiveOrConflictingContracts = Items.Cast<ListViewItem>()
                    .Where((item) =>
                    {
                        return ((toggledTag.ExclusiveContract && item.SubItems[2].Tag.Equals(this.Items[Selection].SubItems[2].Tag)) ||
                                toggledTag.ConflictingContracts.Contains(item.SubItems[2].Tag)) &&
                               item.Index != Selection;
                    }).ToList();

                    // Currently unselecting is always OK, but a selection may need to unselect another plugin
                    if (!toggledTag.CurrentValue && Items.Cast<ListViewItem>()
                    .Where((item) =>
                    {
                        return ((LocallyEnabledItem)item.SubItems[6].Tag).CurrentValue &&
                                ((toggledTag.ExclusiveContract && item.SubItems[2].Tag.Equals(this.Items[Selection].SubItems[2].Tag)) ||
                                toggledTag.ConflictingContracts.Contains(item.SubItems[2].Tag));
                    }).Any())
                    {
                        // A refused switch-on returns before OnItemChanged, so listeners are not
                        // told of a change.
                        return;
                    }
                }

                // Toggle
                toggledTag.CurrentValue = !toggledTag.CurrentValue;
                InvalidateSubItem(Selection, 6);

                // Update exclusive and conflicting contracts
                if (toggledExclusiveOrConflictingContracts != null)
                {
                    foreach (ListViewItem otherItem in toggledExclusiveOrConflictingContracts)
                    {
                        // Repainting these rows makes OnDrawSubItem recompute their disabled state
                        // against the new value.
                        InvalidateSubItem(otherItem.Index, 6);
                    }
                }
            }

            OnItemChanged?.Invoke(Selection);
        }

        private void ToggleManual()
        {
            ManualInvocation miItem = (ManualInvocation)Items[Selection].SubItems[3].Tag;

            // Rows that disallow manual invocation ignore the toggle and raise no change event.
            if (miItem.Allows)
            {
                miItem.CurrentValue = !miItem.CurrentValue;
                Items[Selection].SubItems[3].Tag = miItem;
                InvalidateSubItem(Selection, 3);

                OnItemChanged?.Invoke(Selection);
            }
        }

        /// <summary>
        /// Repaints only a row's toggle cells, because highlighting is drawn nowhere else. Indexes
        /// outside the rows, such as -1, are ignored.
        /// </summary>
        private void InvalidateItem(int index)
        {
            if (index > -1 && index < Items.Count)
            {
                if (ShowManual)
                    Invalidate(Items[index].SubItems[3].Bounds);
                Invalidate(Items[index].SubItems[6].Bounds);
            }
        }

        private void InvalidateSubItem(int index, int subItemIndex)
        {
            if (index > -1 && index < Items.Count)
            {
                // The hidden manual column is never repainted, because it has zero width.
                if (!ShowManual && subItemIndex == 3)
                    return;

                if (subItemIndex > -1 && subItemIndex < Items[index].SubItems.Count)
                    Invalidate(Items[index].SubItems[subItemIndex].Bounds);
            }
        }

        /// <summary>
        /// Looks a row up by contract name (the Tag of sub-item 2) and instance name, and returns
        /// its current toggle value, including unsaved changes.
        /// </summary>
        public bool IsInstanceEnabled(string contractName, string instanceName)
        {
            bool isEnabled = false;

            try
            {
                // Find the relevent row
                System.Windows.Forms.ListViewItem foundRow = Items.Cast<ListViewItem>().First(
                    (row) =>
                    {
                        return row.SubItems[2].Tag.ToString() == contractName &&
                           row.SubItems[1].Text == instanceName;
                    });

                // Assign the result
                if (foundRow != null)
                {
                    isEnabled = ((LocallyEnabledItem)foundRow.SubItems[6].Tag).CurrentValue;
                }
            }
            catch (Exception)
            {
                // Thrown if no items found by the first function.
            }

            return isEnabled;
        }

        /// <summary>
        /// Stops the timer before disposing it so no further tick runs. The null-conditional calls
        /// tolerate a control that was never initialized or a second call.
        /// </summary>
        private void OnDispose(object sender, EventArgs e)
        {
            MouseStopTimer?.Stop();
            MouseStopTimer?.Dispose();
            MouseStopTimer = null;
        }

        /// <summary>
        /// Collects, without duplicates, every other member of each mutually exclusive group that
        /// contains the contract. For example, groups {A, B, C} and {A, D} give B, C and D for A.
        /// </summary>
        private string[] GetConflictingContracts(string contract)
        {
            List<String> conflicting = new List<string>();

            // Returns an empty array when the session has no loadable plug-ins. Within
            // Initialize's loop this list is never empty.
            if (enterpriseSession.LoadablePlugIns.Count > 0)
            {
                foreach (var mutEx in Constants.MutuallyExclusivePlugIns)
                {
                    foreach (var it in mutEx)
                    {
                        if (it.ComponentName == contract)
                        {
                            foreach (var it2 in mutEx)
                            {
                                if (it2.ComponentName != contract && !conflicting.Contains(it2.ComponentName))
                                    conflicting.Add(it2.ComponentName);
                            }
                        }
                    }
                }
            }

            return conflicting.ToArray();
        }

        private void TraceVerbose(string message)
        {
            // Writes only when the agent's desktop log severity is exactly Verbose. The agent must
            // already be set, so tracing is only safe after Initialize.
            Trace.WriteLineIf(agent.DesktopLogSeverity == TraceEventType.Verbose, "Verbose" + ": " + message);
        }
    }
}
