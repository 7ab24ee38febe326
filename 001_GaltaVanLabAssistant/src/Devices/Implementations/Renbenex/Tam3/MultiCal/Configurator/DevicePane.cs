/*
 * Shows and edits the ordered list of calorimeter hardware ids assigned to one device, as rows of
 * a ListView inside a user control. SetConfig is where the id list field and the rows are rebuilt;
 * Delete-key removal, drag and drop and the edit dialog all build a new list and pass it there,
 * and it then asks the owning form to refresh availability. The owning form supplies each row's
 * serial numbers and, on a drop, swaps the dragged ids for dummies before this pane splices them
 * in. A strip beside the list marks where a drag would insert or overwrite, and removal or a
 * changed device id is signalled through the Removed event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator
{
    public class DevicePane : UserControl
    {
        private readonly MultiCalConfigurationForm m_owner;

        /// <summary>
        /// Starts as an empty list so IdList and DeviceConfig work before the first SetConfig call.
        /// </summary>
        private MiniCalHardwareIdList m_idList = new MiniCalHardwareIdList(new MiniCalHardwareId[0]);
        internal readonly string DeviceId;
        /// <summary>
        /// Decides MaxCalorimeterCount, and so the type label and which rows turn red; only the
        /// edit dialog changes it after construction.
        /// </summary>
        internal MiniCalGrouping m_grouping;

        /// <summary>
        /// Maps each id that has a value to its row; dummy ids are left out, and SetConfig refills
        /// it.
        /// </summary>
        private Dictionary<MiniCalHardwareId, ListViewItem> m_itemsById = new Dictionary<MiniCalHardwareId, ListViewItem>();

        /// <summary>
        /// The pane never detaches itself; subscribers must handle removal. With no subscriber, the
        /// Edit button does nothing.
        /// </summary>
        internal event EventHandler Removed;

        public DevicePane(MultiCalConfigurationForm owner, string idDevice, MiniCalGrouping grouping)
        {
            m_owner = owner;
            DeviceId = idDevice;
            m_grouping = grouping;

            this.InitializeComponent();
            // Must follow InitializeComponent, because the indicator's bounds are taken from the
            // list's designer bounds.
            this.AddDestinationIndicator();

            this.UpdateGrouping();
        }

        private void UpdateGrouping()
        {
			int? maxCount = this.MaxCalorimeterCount;
			this.labelType.Text = maxCount.HasValue ? maxCount.Value.ToString() : "Unknown";
        }

        private ListViewDestIndicator m_destIndicator;

        private void AddDestinationIndicator()
        {
            m_destIndicator = new ListViewDestIndicator();
            m_destIndicator.ListView = this.listAssignment;
            Rectangle rect = this.listAssignment.Bounds;
            // With the designer sizes (pane width 300, list left 21, list width 276, right edge
            // 297), w is 3, so the strip spans x 3 to 21, left of the list and as tall as it.
            int w = this.Width - rect.Right;
            m_destIndicator.Bounds = new Rectangle(w, rect.Top,
                rect.Left - w, rect.Height);
            this.Controls.Add(m_destIndicator);
        }

        internal MiniCalHardwareIdList IdList
        {
            get { return m_idList; }
        }

        internal MiniCalDeviceConfig DeviceConfig
        {
			// Built anew on each read from the current device id, grouping and id list.
			get { return new MiniCalDeviceConfig(this.DeviceId, m_grouping, this.IdList); }
        }

		private int? MaxCalorimeterCount
        {
            get
            {
                // For example, grouping One allows 3 rows. Any other grouping gives null, which
                // shows "Unknown" and leaves every row in the normal colour.
                switch (m_grouping)
                {
                    case MiniCalGrouping.One:
                        return 3;
                    case MiniCalGrouping.MiniCal_IN59_32:
                        return 6;
                    case MiniCalGrouping.MiniCal_GR28_10_A:
                        return 24;
                    case MiniCalGrouping.MiniCal_GR50_10_A:
                        return 48;
                    default:
                        return null;
                }
            }
        }

        private MiniCalHardwareIdList GetMiniCalHardwareIdSelection()
        {
            ListView.SelectedListViewItemCollection selItems = this.listAssignment.SelectedItems;
            MiniCalHardwareId[] ids = new MiniCalHardwareId[selItems.Count];
            for (int i = 0; i < selItems.Count; i++)
            {
                ListViewItem item = selItems[i];
                // Each row's Tag is its id, set in SetConfig; ids come back in selection order.
                MiniCalHardwareId id = (MiniCalHardwareId)item.Tag;
                ids[i] = id;
            }
            return new MiniCalHardwareIdList(ids);
        }

        private ListViewDestination CalculateDestIndex(int y, bool overwrite)
        {
            // The drag events pass screen coordinates, so y is converted to list-client
            // coordinates with x ignored.
            Point location = this.listAssignment.PointToClient(new Point(0, y));

            ListView.ListViewItemCollection items = this.listAssignment.Items;
            for (int i = 0; i < items.Count; i++)
            {
                Rectangle rect = this.listAssignment.GetItemRect(i);
                int middle = (rect.Top + rect.Bottom) / 2;
                if (overwrite)
                {
                    // The overwrite band covers the central two thirds of a row. For a row from 20
                    // to 37 (height 17), middle is 28 and the band is 23 to 32; above 23 the drop
                    // inserts before that row.
                    int min = middle - rect.Height / 3;
                    int max = middle + rect.Height / 3;
                    if (location.Y >= min && location.Y < max)
                    {
                       return new ListViewDestination(i, false);
                    }
                }
                // When not overwriting, or outside the band, the drop inserts before the first row
                // whose middle lies below the pointer.
                if (middle > location.Y)
                {
                    return new ListViewDestination(i, true);
                }
            }
            // Below every row the drop is appended, with index equal to the row count.
            return new ListViewDestination(items.Count, true);
        }

        private void buttonRemove_Click(object sender, EventArgs e)
        {
            DialogResult result = MessageBox.Show(this, "Are you sure that you want to remove this device?", "Remove device", MessageBoxButtons.YesNo);
            if (result == DialogResult.Yes)
            {
                if (this.Removed != null)
                    this.Removed(this, EventArgs.Empty);
            }
        }

        private void UpdateSN(ListViewItem listViewItem)
        {
            MiniCalHardwareId id = (MiniCalHardwareId)listViewItem.Tag;
            // Sub-item 0 is the empty item text shown in the zero-width dummy column. Sub-items 1
            // to 3 hold number, unit SN and AD, so 4 and 5 are the AD and calorimeter serial
            // columns.
            ListViewItem.ListViewSubItem adSNSubItem = listViewItem.SubItems[4];
            ListViewItem.ListViewSubItem calSNSubItem = listViewItem.SubItems[5];
            if (id.HasValue)
            {
                // Serial numbers come from the owning form and may be null; null leaves the cell
                // blank.
                int? adSN = m_owner.GetADSN(id);
                int? calSN = m_owner.GetCalorimeterSN(id);

                adSNSubItem.Text = adSN.HasValue ? adSN.Value.ToString() : "";
                calSNSubItem.Text = calSN.HasValue ? calSN.Value.ToString() : "";
            }
            else
            {
                adSNSubItem.Text = "";
                calSNSubItem.Text = "";
            }
        }

        internal void SetConfig(MiniCalHardwareIdList idList)
        {
            // The list is replaced, not copied; every edit path builds a new list and passes it
            // here.
            m_idList = idList;

            int? maxCount = this.MaxCalorimeterCount;

            this.listAssignment.SuspendLayout();
                
            // Clearing also drops the designer's sample rows.
            this.listAssignment.Items.Clear();
            m_itemsById.Clear();
            for (int i = 0; i < idList.Count; i++)
            {
                MiniCalHardwareId id = idList[i];

                ListViewItem item = new ListViewItem();

                ListViewItem.ListViewSubItem numberSubItem = new ListViewItem.ListViewSubItem();
                numberSubItem.Text = (i + 1).ToString();
                item.SubItems.Add(numberSubItem);
                
                ListViewItem.ListViewSubItem snSubItem = new ListViewItem.ListViewSubItem();
                // Ids without a value are dummy placeholders and are shown as "Dummy".
                snSubItem.Text = id.HasValue ? id.UnitSN.ToString() : "Dummy";
                item.SubItems.Add(snSubItem);

                ListViewItem.ListViewSubItem adSubItem = new ListViewItem.ListViewSubItem();
                adSubItem.Text = id.HasValue ? id.AD.ToString() : "";
                item.SubItems.Add(adSubItem);

                ListViewItem.ListViewSubItem adSNSubItem = new ListViewItem.ListViewSubItem();
                item.SubItems.Add(adSNSubItem);

                ListViewItem.ListViewSubItem calSNSubItem = new ListViewItem.ListViewSubItem();
                item.SubItems.Add(calSNSubItem);

                item.Tag = id;

                if (maxCount.HasValue)
                {
                    // Rows past the grouping's limit are red. With grouping One (3), rows 4 and
                    // up, index 3 onward, are marked.
                    if (i >= maxCount.Value)
                    {
                        item.ForeColor = Color.Red;
                    }
                }

                UpdateSN(item);
                this.listAssignment.Items.Add(item);

                // Dictionary.Add throws if the same id with a value appears twice in the list.
                if (id.HasValue)
                    m_itemsById.Add(id, item);
            }

            this.listAssignment.ResumeLayout();
            // The owning form is told after every rebuild so it can refresh which ids remain
            // unassigned.
            this.m_owner.UpdateAvailability();
        }

		private void UpdateAssignmentList()
        {
            // A full rebuild, used after a grouping change so the red marking follows the new
            // limit.
            this.SetConfig(this.IdList);
        }

        /// <summary>
        /// Refreshes only the serial-number cells, keeping order, selection and scroll position.
        /// </summary>
        internal void UpdateSNs()
        {
            for (int i = 0; i < this.listAssignment.Items.Count; i++)
            {
                ListViewItem item = this.listAssignment.Items[i];
                this.UpdateSN(item);
            }
        }

        #region Event handlers
        private void listViewAssignment_KeyPress(object sender, KeyPressEventArgs e)
        {

        }

        private void listAssignment_DragEnter(object sender, DragEventArgs e)
        {
            IDataObject data = e.Data;
            // Every drag is accepted as Copy on entry; DragOver and DragDrop then check whether
            // the data holds an id list.
            e.Effect = DragDropEffects.Copy;
           
        }

        #endregion

        private void listAssignment_DragOver(object sender, DragEventArgs e)
        {
            MiniCalHardwareIdList sourceList = (MiniCalHardwareIdList)e.Data.GetData(typeof(MiniCalHardwareIdList));
            if (sourceList == null)
            {
                m_destIndicator.Destination = null;
                return;
            }

            // Only a single dragged id can overwrite a row; several ids are always inserted.
            bool overwrite = sourceList.Count == 1;

            ListViewDestination destIndex = this.CalculateDestIndex(e.Y, overwrite);
            this.m_destIndicator.Destination = destIndex;
        }

        private void listAssignment_DragLeave(object sender, EventArgs e)
        {
            m_destIndicator.Destination = null;
        }

        private void listAssignment_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            e.UseDefaultCursors = true;
        }

        private int? GetScrollIndex()
        {
            // The index of the first visible row, restored after a rebuild so the view does not
            // jump; it is null when the list is empty.
            ListViewItem topItem = this.listAssignment.TopItem;
            if (topItem == null)
                return null;
            int scrollPos = this.listAssignment.Items.IndexOf(topItem);
            return scrollPos;
        }

        private void SetScrollIndex(int? scrollIndex)
        {
            if (!scrollIndex.HasValue || this.listAssignment.Items.Count == 0)
                return;
            // An index past the new end, for example after rows were deleted, is clamped to the
            // last row.
            if (scrollIndex >= this.listAssignment.Items.Count || scrollIndex == null)
            {
                scrollIndex = this.listAssignment.Items.Count - 1;
            }
            // Scrolling to the last row first makes the following call scroll back up, so the
            // saved row ends up at the top of the view rather than merely visible.
            this.listAssignment.EnsureVisible(this.listAssignment.Items.Count - 1);
            this.listAssignment.EnsureVisible(scrollIndex.Value);
        }

        private void listAssignment_KeyUp(object sender, KeyEventArgs e)
        {
            MiniCalHardwareIdList idSelection = GetMiniCalHardwareIdSelection();
            if (idSelection.Count == 0)
                return;

            if (e.KeyCode == Keys.Delete)
            {
                int? scrollPos = this.GetScrollIndex();

                this.listAssignment.SuspendLayout();

                List<MiniCalHardwareId> newList = new List<MiniCalHardwareId>();
                newList.AddRange(m_idList.ToArray());

                ListView.SelectedIndexCollection selIndices = this.listAssignment.SelectedIndices;
                // Indices are removed from last to first so each removal leaves the positions
                // still to be removed unchanged.
                for (int i = selIndices.Count; --i >= 0; )
                {
                    int index = selIndices[i];
                    // Indices outside the id list are skipped.
                    if (index >= 0 && index < newList.Count)
                        newList.RemoveAt(index);
                }
                MiniCalHardwareIdList newIds = new MiniCalHardwareIdList(newList.ToArray());

                
                this.SetConfig(newIds);


                this.listAssignment.ResumeLayout();

                SetScrollIndex(scrollPos);
            }
        }

        private List<bool> GetChangedEntries(MiniCalHardwareIdList oldList)
        {
            List<bool> changes = new List<bool>();
            
            for (int i = 0; i < m_idList.Count; i++)
            {
                // Indexes oldList with this list's count, so the owner's swap must not make this
                // list longer than it was.
                changes.Add(!m_idList[i].Equals(oldList[i]));
            }

            return changes;
        }

        private void listAssignment_DragDrop(object sender, DragEventArgs e)
        {
            m_destIndicator.Destination = null;

            MiniCalHardwareIdList sourceList = (MiniCalHardwareIdList)e.Data.GetData(typeof(MiniCalHardwareIdList));
            if (sourceList == null)
                return;

            int? scrollPos = this.GetScrollIndex();

            this.listAssignment.SuspendLayout();

            // Kept so that GetChangedEntries can find which positions SwapForDummies replaced in
            // this pane.
            MiniCalHardwareIdList oldList = m_idList;

            // The owning form replaces the dragged ids with dummies wherever they were assigned,
            // which may rebuild this pane's list as well.
            this.m_owner.SwapForDummies(sourceList);
            

            bool overwrite = sourceList.Count == 1;
            ListViewDestination destIndex = this.CalculateDestIndex(e.Y, overwrite);

            List<MiniCalHardwareId> newList = new List<MiniCalHardwareId>();
            newList.AddRange(m_idList.ToArray());
            List<bool> changedEntries = this.GetChangedEntries(oldList);

            // An overwrite first removes the target row and its flag, so the source goes in its
            // place.
            if (!destIndex.Before)
            {
              
                newList.RemoveAt(destIndex.Index);
                changedEntries.RemoveAt(destIndex.Index);
            }

            // Inserting from last to first at one index keeps the dragged ids in their original
            // order.
            for (int i = sourceList.Count; --i >= 0; )
            {
                newList.Insert(destIndex.Index, sourceList[i]);
                changedEntries.Insert(destIndex.Index, false);
            }

            // Flagged positions are this pane's former places of the dragged ids, now dummies, and
            // are dropped, so a drag inside one pane moves rows. For example, with [A,B,C,D],
            // dragging B onto D: the swap gives [A,X,C,D] with flags [F,T,F,F]; removing D and
            // inserting B gives [A,X,C,B]; dropping X gives [A,C,B].
            for (int i = changedEntries.Count; --i >= 0; )
            {
                if (changedEntries[i])
                {
                    newList.RemoveAt(i);
                    changedEntries.RemoveAt(i);
                }
            }

            MiniCalHardwareIdList newIds = new MiniCalHardwareIdList(newList.ToArray());

            this.SetConfig(newIds);


            this.listAssignment.ResumeLayout();

            this.SetScrollIndex(scrollPos);
		}


        private void buttonEditDevice_Click(object sender, EventArgs e)
        {
            // Editing needs a Removed subscriber, because a changed device id is handled by
            // removing this pane.
            if (this.Removed == null)
                return;

            using (AddDeviceForm form = new AddDeviceForm())
            {
                form.Text = "Edit Device";
                form.Grouping = m_grouping;
                form.DeviceId = this.DeviceId;

                DialogResult result = form.ShowDialog(this);
                if (result == DialogResult.OK)
                {
                    // The grouping is applied to this pane even when the id also changes and a new
                    // page is added.
                    m_grouping = form.Grouping;

                    this.UpdateGrouping();

                    // A changed id becomes a new page built from the same id list; that page is
                    // then selected and this pane is signalled as removed.
                    if (this.DeviceId != form.DeviceId)
                    {
						// Remove this pane
                        this.Removed(this, EventArgs.Empty);					
						MiniCalDeviceConfig config = new MiniCalDeviceConfig(form.DeviceId, form.Grouping, this.IdList);
						// Add new config page
						m_owner.AddDevicePage(config);
                        m_owner.SelectDeviceById(form.DeviceId);
                    }
                    

                    // Rebuilds the rows so the red marking matches the possibly changed grouping.
                    this.UpdateAssignmentList();
                }
            }
        }

        private IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Designer layout. The two sample rows are cleared on the first SetConfig call. The first
        /// column is the zero-width dummy column holding the empty item text, so the visible
        /// columns map to sub-items 1 to 5.
        /// </summary>
        private void InitializeComponent()
        {
            ListViewItem listViewItem1 = new ListViewItem(new string[] {
                "1",
                "1",
                "210",
                "1",
                "513",
                "513"}, -1);
            ListViewItem listViewItem2 = new ListViewItem(new string[] {
                "2",
                "2",
                "210",
                "2",
                "514",
                "514"}, -1);
            this.buttonRemove = new Button();
            this.listAssignment = new ListView();
            this.columnDummy = new ColumnHeader();
            this.columnCalorimeter = new ColumnHeader();
            this.columnSN = new ColumnHeader();
            this.columnAD = new ColumnHeader();
            this.label1 = new Label();
            this.labelType = new Label();
            this.buttonEditDevice = new Button();
            this.columnADSN = new ColumnHeader();
            this.columnCalSN = new ColumnHeader();
            this.SuspendLayout();
            // 
            // buttonRemove
            // 
            this.buttonRemove.Location = new Point(222, 31);
            this.buttonRemove.Name = "buttonRemove";
            this.buttonRemove.Size = new Size(75, 23);
            this.buttonRemove.TabIndex = 0;
            this.buttonRemove.Text = "Remove...";
            this.buttonRemove.UseVisualStyleBackColor = true;
            this.buttonRemove.Click += new EventHandler(this.buttonRemove_Click);
            // 
            // listAssignment
            // 
            this.listAssignment.AllowDrop = true;
            this.listAssignment.Columns.AddRange(new ColumnHeader[] {
                this.columnDummy,
                this.columnCalorimeter,
                this.columnSN,
                this.columnAD,
                this.columnADSN,
                this.columnCalSN});
            this.listAssignment.FullRowSelect = true;
            this.listAssignment.Items.AddRange(new ListViewItem[] {
                listViewItem1,
                listViewItem2});
            this.listAssignment.Location = new Point(21, 61);
            this.listAssignment.Name = "listAssignment";
            this.listAssignment.Size = new Size(276, 254);
            this.listAssignment.TabIndex = 2;
            this.listAssignment.UseCompatibleStateImageBehavior = false;
            this.listAssignment.View = View.Details;
            this.listAssignment.DragEnter += new DragEventHandler(this.listAssignment_DragEnter);
            this.listAssignment.DragDrop += new DragEventHandler(this.listAssignment_DragDrop);
            this.listAssignment.DragOver += new DragEventHandler(this.listAssignment_DragOver);
            this.listAssignment.DragLeave += new EventHandler(this.listAssignment_DragLeave);
            this.listAssignment.KeyPress += new KeyPressEventHandler(this.listViewAssignment_KeyPress);
            this.listAssignment.GiveFeedback += new GiveFeedbackEventHandler(this.listAssignment_GiveFeedback);
            this.listAssignment.KeyUp += new KeyEventHandler(this.listAssignment_KeyUp);
            // 
            // columnDummy
            // 
            this.columnDummy.DisplayIndex = 3;
            this.columnDummy.Width = 0;
            // 
            // columnCalorimeter
            // 
            this.columnCalorimeter.DisplayIndex = 0;
            this.columnCalorimeter.Text = "Calorimeter";
            this.columnCalorimeter.TextAlign = HorizontalAlignment.Right;
            this.columnCalorimeter.Width = 70;
            // 
            // columnSN
            // 
            this.columnSN.DisplayIndex = 1;
            this.columnSN.Text = "Unit SN";
            this.columnSN.TextAlign = HorizontalAlignment.Right;
            this.columnSN.Width = 52;
            // 
            // columnAD
            // 
            this.columnAD.DisplayIndex = 2;
            this.columnAD.Text = "AD";
            this.columnAD.TextAlign = HorizontalAlignment.Right;
            this.columnAD.Width = 30;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(3, 7);
            this.label1.Name = "label1";
            this.label1.Size = new Size(34, 13);
            this.label1.TabIndex = 3;
            this.label1.Text = "Type:";
            // 
            // labelType
            // 
            this.labelType.AutoSize = true;
            this.labelType.Location = new Point(43, 7);
            this.labelType.Name = "labelType";
            this.labelType.Size = new Size(35, 13);
            this.labelType.TabIndex = 4;
            this.labelType.Text = "label2";
            // 
            // buttonEditDevice
            // 
            this.buttonEditDevice.Location = new Point(222, 2);
            this.buttonEditDevice.Name = "buttonEditDevice";
            this.buttonEditDevice.Size = new Size(75, 23);
            this.buttonEditDevice.TabIndex = 5;
            this.buttonEditDevice.Text = "Edit...";
            this.buttonEditDevice.UseVisualStyleBackColor = true;
            this.buttonEditDevice.Click += new EventHandler(this.buttonEditDevice_Click);
            // 
            // columnADSN
            // 
            this.columnADSN.Text = "AD SN";
            this.columnADSN.TextAlign = HorizontalAlignment.Right;
            this.columnADSN.Width = 50;
            // 
            // columnCalSN
            // 
            this.columnCalSN.Text = "Cal SN";
            this.columnCalSN.TextAlign = HorizontalAlignment.Right;
            this.columnCalSN.Width = 48;
            // 
            // DevicePane
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.buttonEditDevice);
            this.Controls.Add(this.labelType);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.listAssignment);
            this.Controls.Add(this.buttonRemove);
            this.Name = "DevicePane";
            this.Size = new Size(300, 318);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private Button buttonRemove;
        private ListView listAssignment;
        private ColumnHeader columnCalorimeter;
        private ColumnHeader columnSN;
        private ColumnHeader columnAD;
        private ColumnHeader columnDummy;
        private Label label1;
        private Label labelType;
        private Button buttonEditDevice;
        private ColumnHeader columnADSN;
        private ColumnHeader columnCalSN;
    }
}
