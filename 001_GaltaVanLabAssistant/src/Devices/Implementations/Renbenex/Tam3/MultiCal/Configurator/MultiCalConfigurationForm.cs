/*
 * Lets the user assign A/D converter channels of minicalorimeter units to devices, with one tab
 * and one DevicePane per device. SetUnitSet sorts the units and fills the left list: one group per
 * unit with a serial number, one item per AD, plus items for units without one. Selected AD items
 * are dragged as a MiniCalHardwareIdList, and UpdateAvailability greys every AD that some pane
 * already holds. Device tabs are kept in natural order of their IDs, either added one at a time or
 * rebuilt in bulk by autoconfiguration. When built from a MultiCalConfigurator, the form follows
 * its serial-number database and unit-set changes until Dispose, Commit writes the panes' configs
 * back, and serial-number lookups are forwarded to the current database.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Principal;

using GaltaVan;
using GaltaVan.Collections;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator
{
    public partial class MultiCalConfigurationForm : Form, IMiniCalSNDatabase
    {
        /// <summary>
        /// Units in the order Sort gives; replaced as a whole by SetUnitSet and read by
        /// autoconfiguration to build device groups.
        /// </summary>
        MiniCalUnitOfADs[] m_units = new MiniCalUnitOfADs[0];
        /// <summary>
        /// One entry per AD of each unit that has a serial number, so UpdateAvailability can
        /// recolour its item; items for units without a number and the dummy item are not in it.
        /// </summary>
        Dictionary<MiniCalHardwareId, ListViewItem> m_itemsById = new Dictionary<MiniCalHardwareId, ListViewItem>();
        /// <summary>
        /// Items for units without a serial number, mapped to their unit;
        /// GetMiniCalHardwareIdSelection skips these, so they can never be dragged.
        /// </summary>
        Dictionary<ListViewItem, MiniCalUnitOfADs> m_unassignedByItem = new Dictionary<ListViewItem, MiniCalUnitOfADs>();

        /// <summary>
        /// Stays null when one of the other constructors is used; Commit and Dispose then leave it
        /// alone.
        /// </summary>
        MultiCalConfigurator m_multiCalConfigurator;

        public MultiCalConfigurationForm(MiniCalUnitOfADs[] units, MiniCalDeviceConfig[] devConfigs)
        {
            InitializeComponent();

            // Drops the sample tabs that InitializeComponent creates, so only the given configs
            // appear.
            tabDevices.TabPages.Clear();
            // AddDevicePage inserts in sorted position, and a repeated device ID updates the
            // existing tab instead of adding a second one.
            for (int devIx = 0; devIx < devConfigs.Length; devIx++)
                AddDevicePage(devConfigs[devIx]);

            if (devConfigs.Length > 0)
                tabDevices.SelectedIndex = 0;

            // Has to run after the pages exist, because SetUnitSet ends in UpdateAvailability,
            // which reads every pane's ID list.
            SetUnitSet(units);
        }

        public MultiCalConfigurationForm() : this(new MiniCalUnitOfADs[0], new MiniCalDeviceConfig[0])
        {

        }
        /// <summary>
        /// The chained constructor first fills the form with an empty unit set; the real units are
        /// loaded by the SetUnitSet call at the end of this body.
        /// </summary>
        public MultiCalConfigurationForm(MultiCalConfigurator multiCalConfigurator) : this(new MiniCalUnitOfADs[0], multiCalConfigurator.DeviceConfigs)
        {
            m_multiCalConfigurator = multiCalConfigurator;
            // Subscribing before reading the current database means any change made after this
            // point still reaches the form.
            m_multiCalConfigurator.SerialNoDatabaseChanged.AddMainThread(m_multiCalConfigurator_SerialNoDatabaseChanged);
            SetSerialNoDatabase(multiCalConfigurator.SerialNoDatabase);

            m_multiCalConfigurator.AvailableUnitsChanged.AddMainThread(m_multiCalConfigurator_AvailableUnitsChanged);
            SetUnitSet(multiCalConfigurator.AvailableUnits);
        }

        protected override void Dispose(bool disposing)
        {
            // Detaches both handlers so the configurator stops calling into a form that is being
            // disposed.
            if (disposing && (m_multiCalConfigurator != null))
            {
                m_multiCalConfigurator.SerialNoDatabaseChanged.Remove(m_multiCalConfigurator_SerialNoDatabaseChanged);
                m_multiCalConfigurator.AvailableUnitsChanged.Remove(m_multiCalConfigurator_AvailableUnitsChanged);
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a new array in tab order, one config per pane, taken from each pane's
        /// DeviceConfig.
        /// </summary>
        public MiniCalDeviceConfig[] DeviceConfigs
        {
            get
            {
                List<MiniCalDeviceConfig> devs = new List<MiniCalDeviceConfig>();
                for (int devIx = 0; devIx < DeviceCount; devIx++)
                {
                    DevicePane pane = GetDevicePaneByIndex(devIx);
                    MiniCalDeviceConfig devConf = pane.DeviceConfig;
                    devs.Add(devConf);
                }
                return devs.ToArray();
            }
        }

        /// <summary>
        /// Stores the current configuration on the MultiCalConfigurator object.
        /// </summary>
        public void Commit()
        {
            // A form built without a configurator has nowhere to store the result, so this does
            // nothing.
            if (m_multiCalConfigurator == null)
                return;

            MiniCalDeviceConfig[] val = DeviceConfigs;
            m_multiCalConfigurator.DeviceConfigs = val;
        }

        /// <summary>
        /// Null until SetSerialNoDatabase runs; the lookups below then return null.
        /// </summary>
        IMiniCalSNDatabase m_snDatabase;
        void SetSerialNoDatabase(IMiniCalSNDatabase snDatabase)
        {
            m_snDatabase = snDatabase;

            // Each pane is told to refresh its serial numbers after the database is swapped.
            for (int devIx = 0; devIx < DeviceCount; devIx++)
            {
                DevicePane pane = GetDevicePaneByIndex(devIx);
                pane.UpdateSNs();
            }
        }

        void m_multiCalConfigurator_SerialNoDatabaseChanged(object sender, SerialNoDatabaseEventArgs e)
        {
            SetSerialNoDatabase(e.Database);
        }

        void m_multiCalConfigurator_AvailableUnitsChanged(object sender, MiniCalUnitSetEventArgs e)
        {
            SetUnitSet(e.ToArray());
        }

        /// <summary>
        /// Returns null for an ID without a value or when there is no database; otherwise the
        /// answer comes from the database.
        /// </summary>
        public int? GetADSN(MiniCalHardwareId id)
        {
            if (!id.HasValue)
                return null;
            if (m_snDatabase == null)
                return null;
            return m_snDatabase.GetADSN(id);
        }

        public int? GetCalorimeterSN(MiniCalHardwareId id)
        {
            if (!id.HasValue)
                return null;
            if (m_snDatabase == null)
                return null;
            return m_snDatabase.GetCalorimeterSN(id);
        }

        /// <summary>
        /// Selection sort in O(n²): units with a serial number come first in ascending order, then
        /// units without one in ascending slot. Example: (SN 211, slot 2), (none, slot 5), (SN 210,
        /// slot 7), (none, slot 1) sorts to 210, 211, slot 1, slot 5.
        /// </summary>
        MiniCalUnitOfADs[] Sort(MiniCalUnitOfADs[] units)
        {
            List<MiniCalUnitOfADs> unsorted = new List<MiniCalUnitOfADs>();
            unsorted.AddRange(units);

            List<MiniCalUnitOfADs> sorted = new List<MiniCalUnitOfADs>();
            while (unsorted.Count > 0)
            {

                int correctIndex = 0;
                int? currentMin = null;
                int currentMinSlot = Int32.MaxValue;
                for (int i = 0; i < unsorted.Count; i++)
                {
                    int? unitSN = unsorted[i].SN;
                    if (unitSN.HasValue)
                    {
                        // The strict comparison keeps the earliest of units with equal serial
                        // numbers, so ties keep their input order.
                        if (!currentMin.HasValue || unitSN.Value < currentMin.Value)
                        {
                            correctIndex = i;
                            currentMin = unitSN;
                        }
                    }
                    else
                    {                        
                        // A slot only counts while no numbered unit has been seen in this pass; a
                        // numbered unit found later still replaces the pick.
                        if (!currentMin.HasValue && (unsorted[i].Slot < currentMinSlot))
                        {                           
                            currentMinSlot = unsorted[i].Slot;
                            correctIndex = i;
                        }
                    }
                }

                // correctIndex starts at 0, so every pass moves exactly one unit and the loop
                // ends.
                sorted.Add(unsorted[correctIndex]);
                unsorted.RemoveAt(correctIndex);
            }

            return sorted.ToArray();
        }

        void SetUnitSet(MiniCalUnitOfADs[] newUnits)
        {
            // The list and both maps are cleared together, so no item from the previous unit set
            // survives.
            m_units = Sort(newUnits);

            listAvailableADs.Items.Clear();
            listAvailableADs.Groups.Clear();
            m_itemsById.Clear();
            m_unassignedByItem.Clear();

            // Added only after all numbered groups, so it shows below them.
            ListViewGroup unassignedGroup = new ListViewGroup();
            unassignedGroup.Header = "Unassigned";

            for (int unitIx = 0; unitIx < m_units.Length; unitIx++)
            {
                MiniCalUnitOfADs unit = m_units[unitIx];
                if (unit.SN.HasValue)
                {
                    ListViewGroup group = new ListViewGroup();
                    // For example, a unit with serial 210 in slot 3 gets the header "Unit 210
                    // (Slot: 3)".
                    group.Header = "Unit " + unit.SN + " (Slot: " + unit.Slot + ")";
                    listAvailableADs.Groups.Add(group);
                    for (int adIx = 0; adIx < unit.Count; adIx++)
                    {
                        int ad = unit[adIx];

                        // The ID pairs the unit's serial number with the AD number; Add throws if
                        // the same pair occurs twice, for example when two units share a serial
                        // number.
                        MiniCalHardwareId id = new MiniCalHardwareId(unit.SN.Value, ad);

                        ListViewItem item = new ListViewItem();
                        item.Text = "AD " + ad;
                        item.Group = group;
                        item.Tag = id;
                        listAvailableADs.Items.Add(item);

                        m_itemsById.Add(id, item);
                    }
                }
                else
                {
                    ListViewItem item = new ListViewItem();
                    item.Text = "Slot " + unit.Slot;
                    item.Group = unassignedGroup;
                    // Tagged with a default-constructed ID rather than a unit ID; the item is
                    // found through m_unassignedByItem instead.
                    item.Tag = new MiniCalHardwareId();
                    listAvailableADs.Items.Add(item);

                    m_unassignedByItem.Add(item, unit);
                }
            }
            listAvailableADs.Groups.Add(unassignedGroup);

            ListViewGroup dummyGroup = new ListViewGroup();
            dummyGroup.Header = "Dummy";
            listAvailableADs.Groups.Add(dummyGroup);

            // This item sits in its own last group and in neither map, so UpdateAvailability never
            // recolours it.
            ListViewItem dummy = new ListViewItem();
            dummy.Text = "Dummy";
            dummy.Group = dummyGroup;
            dummy.Tag = new MiniCalHardwareId();
            listAvailableADs.Items.Add(dummy);

            // Taken from a freshly created item, so UpdateAvailability can restore unused ADs to
            // the normal colour.
            m_defaultForeColor = dummy.ForeColor;
            UpdateAvailability();
        }

        /// <summary>
        /// Linear scan over all panes; true as soon as one pane's ID list holds the ID.
        /// </summary>
        bool IsUsedByDevice(MiniCalHardwareId id)
        {
            for (int devIx = 0; devIx < DeviceCount; devIx++)
            {
                DevicePane pane = GetDevicePaneByIndex(devIx);
                MiniCalHardwareIdList idList = pane.IdList;
                if (idList.Contains(id))
                    return true;
            }
            return false;
        }

        Color m_defaultForeColor;

        /// <summary>
        /// Only items in m_itemsById are touched: ADs held by any pane turn LightGray and all
        /// others return to the default colour.
        /// </summary>
        internal void UpdateAvailability()
        {
            foreach (MiniCalHardwareId id in m_itemsById.Keys)
            {
                ListViewItem item = m_itemsById[id];
                bool isUsed = IsUsedByDevice(id);
                item.ForeColor = isUsed ? Color.LightGray : m_defaultForeColor;
            }
        }

        void UpdateDevicePage(TabPage tabPage, MiniCalDeviceConfig devConfig)
        {
            // Relies on the pane being the page's first control, as BuildDevicePage adds it.
            DevicePane pane = (DevicePane)tabPage.Controls[0];
            pane.SetConfig(devConfig.IdList);
        }


        TabPage BuildDevicePage(MiniCalDeviceConfig devConfig)
        {            
            TabPage page = new TabPage("Device " + devConfig.DeviceId);
            // The pane receives this form, the device ID and its grouping; its Removed event is
            // routed to devicePane_Removed.
            DevicePane pane = new DevicePane(this, devConfig.DeviceId, devConfig.Grouping);
            pane.Removed += new EventHandler(devicePane_Removed);
            page.Controls.Add(pane);
            UpdateDevicePage(page, devConfig);
            return page;
        }

        /// <summary>
        /// Returns false when no tab carries the ID; autoconfiguration stops on false.
        /// </summary>
        bool RemoveDevice(string idDevice)
        {
            TabPage page = GetDevicePageById(idDevice);
            if (page == null)
                return false;

            // The page leaves the tab control, which lowers DeviceCount, and the ADs it held are
            // shown as available again.
            tabDevices.Controls.Remove(page);
            UpdateAvailability();
            return true;
        }

        void devicePane_Removed(object sender, EventArgs e)
        {
            DevicePane pane = (DevicePane)sender;
            string idDevice = pane.DeviceId;
            RemoveDevice(idDevice);
        }

        /// <summary>
        /// Counts the tab control's child controls, which here are only the device pages.
        /// </summary>
        int DeviceCount
        {
            get
            {
                return tabDevices.Controls.Count;
            }
        }

        DevicePane GetDevicePaneByIndex(int index)
        {
            TabPage page = tabDevices.TabPages[index];
            DevicePane pane = (DevicePane)page.Controls[0];
            return pane;
        }


        /// <summary>
        /// Linear search; null when no pane has the ID.
        /// </summary>
        TabPage GetDevicePageById(string deviceId)
        {
            for (int devIx = 0; devIx < DeviceCount; devIx++)
            {
                DevicePane pane = GetDevicePaneByIndex(devIx);
                if (pane.DeviceId == deviceId)
                    return tabDevices.TabPages[devIx];
            }
            return null;
        }

        /// <summary>
        /// Length of the leading run of digits 0–9: "12A" gives 2, "A1" gives 0, "" gives 0.
        /// </summary>
        static int IntegerLength(string str)
        {
            for (int i = 0; i < str.Length; i++)
            { 
                if ((str[i] < '0') || (str[i] > '9'))
                    return i;
            }
            return str.Length;
        }

        /// <summary>
        /// Natural order for device IDs: leading numbers compare as integers, then the rest
        /// character by character, then by length. "9B" vs "10A" compares 9 with 10, so "9B" sorts
        /// first; "210A" vs "210B" ties on 210 and "A" &lt; "B". If either string has no leading
        /// digits or the number overflows, Parse throws and both strings are compared whole.
        /// </summary>
        static int Compare(string str1, string str2)
        {
            try
            {

                int intLength1 = IntegerLength(str1);
                int intLength2 = IntegerLength(str2);


                int int1 = Int32.Parse(str1.Substring(0, intLength1));
                int int2 = Int32.Parse(str2.Substring(0, intLength2));
                if (int1 != int2)
                    return int1 - int2;

                // Only reached when both numbers parsed and were equal, so the catch path always
                // compares the full strings.
                str1 = str1.Substring(intLength1);
                str2 = str2.Substring(intLength2);
            }
            catch (Exception)
            {
            }

            for (int i = 0; i < Math.Min(str1.Length, str2.Length); i++)
            {
                int diff = str1[i] - str2[i];
                if (diff != 0)
                    return diff;
            }

            return str1.Length - str2.Length;
        }

        /// <summary>
        /// An existing tab with the same ID only gets its ID list replaced, not its grouping. A new
        /// tab goes before the first tab whose ID compares greater, so equal IDs land after their
        /// match and a sorted tab order stays sorted.
        /// </summary>
        internal void AddDevicePage(MiniCalDeviceConfig devConfig)
        {
            TabPage page = GetDevicePageById(devConfig.DeviceId);
            if (page != null)
            {
                UpdateDevicePage(page, devConfig);
                return;
            }

            page = BuildDevicePage(devConfig);

            int newIndex = 0;
            for (int devIx = 0; devIx < DeviceCount; devIx++)
            {
                DevicePane pane = GetDevicePaneByIndex(devIx);
                if (Compare(pane.DeviceId, devConfig.DeviceId) > 0)
                    break;
                newIndex++;
            }

            tabDevices.TabPages.Insert(newIndex, page);
        }

        internal void SelectDeviceById(string idDevice)
        {
            TabPage tabPage = GetDevicePageById(idDevice);
            tabDevices.SelectedTab = tabPage;
        }

        /// <summary>
        /// Builds the drag payload from the selected items, skipping items of units without a
        /// serial number.
        /// </summary>
        MiniCalHardwareIdList GetMiniCalHardwareIdSelection()
        {
            ListView.SelectedListViewItemCollection selection = listAvailableADs.SelectedItems;
            List<MiniCalHardwareId> hardwareIds = new List<MiniCalHardwareId>();
            for (int selIx = 0; selIx < selection.Count; selIx++)
            {
                ListViewItem item = selection[selIx];
                if (m_unassignedByItem.ContainsKey(item))
                    continue;

                MiniCalHardwareId id = (MiniCalHardwareId)item.Tag;
                hardwareIds.Add(id);
            }
            return new MiniCalHardwareIdList(hardwareIds.ToArray());
        }

        // Replace every ID in idList with a dummy in all devices that contain it.
        internal void SwapForDummies(MiniCalHardwareIdList idList)
        {
            // Entries are replaced with default IDs instead of removed, so every other entry keeps
            // its position; panes are only reset when something changed.
            for (int devIx = 0; devIx < DeviceCount; devIx++)
            {
                DevicePane pane = GetDevicePaneByIndex(devIx);
                MiniCalHardwareIdList thisList = pane.IdList;
                MiniCalHardwareId[] newIds = thisList.ToArray();
                bool changed = false;
                for (int i = 0; i < newIds.Length; i++)
                {
                    MiniCalHardwareId id = newIds[i];
                    bool replace = (id.HasValue && idList.Contains(id));

                    if (replace)
                    {
                        newIds[i] = new MiniCalHardwareId();
                        changed = true;
                    }
                }

                if (changed)
                    pane.SetConfig(new MiniCalHardwareIdList(newIds));
            }
        }

        private void listViewTest_DragDrop(object sender, DragEventArgs e)
        {
        }

        private void listViewTest_DragEnter(object sender, DragEventArgs e)
        {
            // Accepts every incoming drag as Copy, the same effect that
            // listAvailableUnits_ItemDrag offers.
            e.Effect = DragDropEffects.Copy;
        }

        private void listViewTest_DragLeave(object sender, EventArgs e)
        {

        }

        private void listViewTest_DragOver(object sender, DragEventArgs e)
        {

        }

        private void listViewTest_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            e.UseDefaultCursors = true;
        }

        private void listViewTest_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
        }

        /// <summary>
        /// A drag starts only when at least one assignable AD is selected; the payload is the
        /// MiniCalHardwareIdList itself.
        /// </summary>
        private void listAvailableUnits_ItemDrag(object sender, ItemDragEventArgs e)
        {
            MiniCalHardwareIdList drag = GetMiniCalHardwareIdSelection();

            if (drag.Count > 0)
                DoDragDrop(drag, DragDropEffects.Copy);
        }

        private void listAvailableUnits_DragEnter(object sender, DragEventArgs e)
        {
        }

        private void listAvailableUnits_DragLeave(object sender, EventArgs e)
        {
        }

        private void listAvailableUnits_DragDrop(object sender, DragEventArgs e)
        {
        }

        private void listAvailableUnits_DragOver(object sender, DragEventArgs e)
        {
        }

        private void listAvailableUnits_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
        }

        private void listAvailableUnits_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
        }

        /// <summary>
        /// The new device starts with an empty ID list; if its ID matches an existing tab,
        /// AddDevicePage clears that tab's list instead of adding a tab.
        /// </summary>
        private void buttonAddDevice_Click(object sender, EventArgs e)
        {
            using (AddDeviceForm addForm = new AddDeviceForm())
            {
                DialogResult res = addForm.ShowDialog(this);
                if ((res == DialogResult.OK) && (addForm.DeviceId != null))
                {
                    string idDevice = addForm.DeviceId;
                    MiniCalGrouping grouping = addForm.Grouping;

                    MiniCalDeviceConfig config = new MiniCalDeviceConfig(idDevice, grouping, new MiniCalHardwareIdList(new MiniCalHardwareId[0]));
                    AddDevicePage(config);
                    SelectDeviceById(idDevice);
                }
            }
        }

        private void listAvailableADs_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Number of IDs per device when autoconfiguring; None and any other grouping give null,
        /// which cancels autoconfiguration.
        /// </summary>
        private static int? GetGroupSize(MiniCalGrouping grouping)
        {
            switch (grouping)
            {
                case MiniCalGrouping.Unit:
                    return 3;
                case MiniCalGrouping.UnitHalf:
                    return 6;
                case MiniCalGrouping.TwoUnits:
                    return 24;
                case MiniCalGrouping.FourUnits:
                    return 48;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Autoconfiguration removes every device, then walks all IDs with a value, in m_units
        /// order, and cuts them into consecutive devices of groupSize IDs each.
        /// </summary>
        private void buttonAutoconfigure_Click(object sender, EventArgs e)
        {
            using (AutoConfigureForm form = new AutoConfigureForm())
            {
                DialogResult res = form.ShowDialog(this);
                if ((res == DialogResult.OK) && (form.Grouping != MiniCalGrouping.None))
                {
                    MiniCalGrouping grouping = form.Grouping;
                    int? groupSize = GetGroupSize(grouping);
                    if (groupSize == null)
                        return;

                    // Remove all devices
                    while (DeviceCount > 0)
                    {
                        DevicePane pane = GetDevicePaneByIndex(0);
                        // RemoveDevice fails only if the lookup misses, and then DeviceCount would
                        // not shrink, so returning here prevents an endless loop.
                        if (!RemoveDevice(pane.DeviceId))
                            return;
                    }

                    // Allocate device ID's automatically
                    List<MiniCalHardwareId> allIds = new List<MiniCalHardwareId>();
                    for (int unitIx = 0; unitIx < m_units.Length; unitIx++)
                    {
                        MiniCalUnitOfADs unit = m_units[unitIx];
                        MiniCalHardwareIdList unitIds = unit.ToIdList();
                        for(int i = 0; i < unitIds.Count; i++)
                        {
                            MiniCalHardwareId id = unitIds[i];
                            if (id.HasValue)
                                allIds.Add(id);
                        }
                    }

                    // For Unit and UnitHalf a device never spans two units: a group closes early
                    // when the next ID's unit serial differs from the group's first.
                    bool split = (grouping == MiniCalGrouping.Unit) || (grouping == MiniCalGrouping.UnitHalf);
                        

                    int index = 0;
                    int lastSN = -1;
                    int nameSuffix = 0;
                    while (index < allIds.Count)
                    {
                        List<MiniCalHardwareId> groupIds = new List<MiniCalHardwareId>();
                        while (groupIds.Count < groupSize.Value)
                        {
                            if (index >= allIds.Count)
                                break;

                            if (groupIds.Count > 0)
                            {
                                if (split)
                                {
                                    MiniCalHardwareId thisId = allIds[index];
                                    int? thisSN = thisId.UnitSN;
                                    MiniCalHardwareId firstId = groupIds[0];
                                    int? firstSN = firstId.UnitSN;

                                    // Comparing presence as well as value keeps a missing serial
                                    // from matching serial 0.
                                    bool equal = thisSN.GetValueOrDefault() == firstSN.GetValueOrDefault();
                                    equal = equal && (thisSN.HasValue == firstSN.HasValue);
                                    if (!equal)
                                        break;
                                }
                            }

                            groupIds.Add(allIds[index++]);
                        }

                        // The device is named after the serial of its first ID.
                        int sn = groupIds[0].UnitSN.Value;
                        if (sn != lastSN)
                            nameSuffix = 0;

                        string id = sn + "";
                        // When split, letters count the groups of one unit. With UnitHalf (6),
                        // seven IDs of unit 210 followed by IDs of 211 give "210A" with six IDs,
                        // then "210B" with one, then "211A".
                        if (split)
                            id += (char)('A' + nameSuffix);

                        MiniCalHardwareIdList idList = new MiniCalHardwareIdList(groupIds.ToArray());
                        MiniCalDeviceConfig newConfig = new MiniCalDeviceConfig(id, form.Grouping, idList);

                        AddDevicePage(newConfig);
                        SelectDeviceById(id);

                        lastSN = sn;
                        nameSuffix++;
                    }

                    // Greys every AD now held by one of the new devices.
                    UpdateAvailability();
                }
            }
        }
    }
}
