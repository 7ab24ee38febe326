/*
 * Shows the thermostat's slots as a clickable picture next to a list of the same choices, and
 * keeps the two in step. The list is a combo box in single-select mode or a checked drop-down in
 * multi-select mode. After construction, initSelector fills the picture's slot types and
 * per-channel states and adds a ListEntry for each channel or multical sub-channel that can be
 * selected. Clicks in the picture are copied to the list and reported to the owning
 * Tam3ChannelSelector through selectionChanged, while picks in the list are pushed into the
 * picture. The changingSelection flag keeps the list handlers from pushing back into the picture
 * while the picture handler updates the list.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using GaltaVan.LabAssistant.Core;
    using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;
	using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
	using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;
    using GaltaVan.LabAssistant.UI;
	using GaltaVan.LabAssistant.Security;
	using GaltaVan.Util;

	/// <summary>
	/// Forms used for selecting calorimeters for use with a TAM III Thermostat.
	/// </summary>
	public class Tam3ChannelSelectorForm : System.Windows.Forms.Form
	{
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ComboBox selectorList;
        private System.ComponentModel.Container components = null;

        private DeviceInterfaceLockType wantedLock;
        /// <summary>
        /// Per-slot arrays indexed by channel number: slot i uses selectors[i] if it is non-null,
        /// otherwise factories[i], and containedDevices[i] may be null for an empty slot.
        /// </summary>
        private Device[] containedDevices;
        private IDeviceInterfaceFactory[] factories;
        private IDeviceInterfaceSelector[] selectors;
        /// <summary>
        /// Owner that supplies the multi-select setting and is told of every selection made in the
        /// picture.
        /// </summary>
        private Tam3ChannelSelector chSel;
        private Tam3ChannelSelectorControl calorimeterSelector;
        private DropDownCheckedListBox selectorCheckList;
        /// <summary>
        /// True only while calorimeterSelector_selectionChanged is running, so the list handlers
        /// ignore the list changes it makes.
        /// </summary>
        private bool changingSelection;

        /// <summary>
        /// InitializeComponent has to run before the body touches calorimeterSelector or the list
        /// controls, since it is what creates them.
        /// </summary>
        public Tam3ChannelSelectorForm(Tam3ChannelSelector chSel, DeviceInterfaceLockType wantedLock)
		{
            this.wantedLock = wantedLock;

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            this.chSel = chSel;

            bool multiSelect = chSel.getMultiSelect();
            calorimeterSelector.SelectionMode = (multiSelect ?
                GaltaVan.UI.ElementSelectionMode.Multiple : GaltaVan.UI.ElementSelectionMode.Single);

            // Both list controls sit at the same place on the form, so only the one for the
            // current mode is shown.
            selectorCheckList.Visible = multiSelect;
            selectorList.Visible = !multiSelect;
    }

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
        /// Initializes the calorimeter selection for this form.
		/// </summary>
        /// <param name="containedDevices">Devices that can be selected.</param>
		/// <param name="selectors">Device interface selectors. Null values for devices whose interfaces are directly used.</param>
		/// <param name="factories">Device interface factories. Null for devices whoses interfaces are available through a selector.</param>
		internal void initSelector(
			Device[] containedDevices, MulticalorimeterDeviceSelector[] selectors, 
			IDeviceInterfaceFactory[] factories)
		{
            this.containedDevices = containedDevices;
			this.selectors = selectors;
			this.factories = factories;

            // The list is cleared before filling, so calling this again rebuilds it rather than
            // adding duplicate entries.
            bool multiSelect = chSel.getMultiSelect();
            if (multiSelect)
            {
                selectorCheckList.Items.Clear();
            }
            else
            {
                selectorList.Items.Clear();
                // Entry 0 of the combo box is a "none" entry with channel -1 and no device; the
                // handlers below skip index 0 and subtract one for this reason.
                selectorList.Items.Add(new ListEntry(-1, (Device)null));
            }

            // A slot keeps Blank unless it holds a directly used TAM3 calorimeter of a known type,
            // or a multi-calorimeter behind a selector with a known grouping. For example, a
            // Minical6x4 multi-calorimeter in slot 2 gives slotTypes[2] = _6x4ml, and a
            // calorimeter in a slot that has a selector stays Blank.
            SlotType[] slotTypes = new SlotType[containedDevices.Length];

            // Initialize slot types according to contained devices.
			for (int i = 0; i < containedDevices.Length; i++)
			{
                SlotType slotType = SlotType.Blank;
				if (containedDevices[i] != null)
				{
                    Device dev = containedDevices[i];
					MulticalorimeterDeviceSelector selector = selectors[i];

                    if (selector == null)
                    {
                        if (dev is TAM3CalorimeterDevice)
                        {
                            TAM3CalorimeterDevice cal = (TAM3CalorimeterDevice)dev;
                            switch (cal.CalorimeterType)
                            {
                                case CalorimeterType.Cal4ml:
                                    slotType = SlotType._4ml;
                                    break;
                                case CalorimeterType.Cal20ml:
                                        slotType = SlotType._20ml;
                                    break;
                                case CalorimeterType.CalMacro:
                                    slotType = SlotType._Macrocalorimeter;
                                    break;
                            }
                        }
                    }
                    else
                    {
                        if (dev is MultiCalorimeterDevice)
                        {
                            MultiCalorimeterDevice multiCalorimeter = 
                                (MultiCalorimeterDevice)dev;
                            switch (multiCalorimeter.ConfigType)
                            {
                                case MultiCal.Configurator.MiniCalGrouping.Minical3x20:
                                    slotType = SlotType._3x20ml;
                                    break;
                                case MultiCal.Configurator.MiniCalGrouping.Minical6x4:
                                    slotType = SlotType._6x4ml;
                                    break;
                            }
                        }
					}
                }
                slotTypes[i] = slotType;
            }

            // The state loop below reads each slot's sub-channel count back from the picture
            // through GetNumSubChannels.
            calorimeterSelector.SlotTypes = slotTypes;

            // Initialize device states and contained calorimeters.
			for (int i = 0; i < containedDevices.Length; i++)
			{
				// Directly used slot: with no factory, it is InUse if a device is present and
				// NotInstalled if not; with a factory, it gets a list entry and Normal state.
				if (selectors[i] == null)
				{
					CalorimeterState state;
					if (factories[i] == null)
					{
						if (containedDevices[i] != null)
						{
							state = CalorimeterState.InUse;
						}
						else
						{
							state = CalorimeterState.NotInstalled;
						}
					}
					else
					{
						if (multiSelect)
						{
							selectorCheckList.Items.Add(new ListEntry(
								selectorCheckList, i, containedDevices[i]));
						}
                        else
                        {
                            selectorList.Items.Add(new ListEntry(
                                i, containedDevices[i]));
						}

						state = CalorimeterState.Normal;
					}

                    calorimeterSelector.SetCalorimeterState(i, state);
				}
				else
				{
					// Multical slot: states and list entries are set for each sub-channel of the
					// selector's interfaces.
					SelectableMulticalInterfaceInfo[] infos = 
                        selectors[i].GetSelectableInterfacesInfo();

                    int subCount = calorimeterSelector.GetNumSubChannels(i);
					// Sub-channels beyond what the picture shows are dropped. For example, 6 infos
					// on a slot the picture draws with 3 sub-channels gives entries only for infos
					// 0 to 2.
					int numSelectable = Math.Min(infos.Length, subCount);
					for (int subIndex = 0; subIndex < numSelectable; subIndex++)
					{
						SelectableMulticalInterfaceInfo info = infos[subIndex];

						CalorimeterState state = CalorimeterState.Normal;
						bool selectable = false;
						// Disabled gives NotInstalled and not selectable; unlocked gives Normal
						// and selectable. For a locked sub-channel, AllowLocked makes it
						// selectable as InUseAvailable, and AllowWriteLocked makes it selectable
						// only if it is not write-locked. Any other wantedLock leaves it Normal
						// and not selectable.
						if (!infos[subIndex].Disabled)
						{
							if (info.Locked)
							{
								switch (wantedLock)
								{
									case DeviceInterfaceLockType.AllowLocked:
										selectable = true;
                                        state = CalorimeterState.InUseAvailable;
										break;
									case DeviceInterfaceLockType.AllowWriteLocked:
										selectable = !info.WriteLocked;
										state = (selectable ? 
                                            CalorimeterState.InUseAvailable : CalorimeterState.InUse);
										break;
									case DeviceInterfaceLockType.DenyLocked:
										// Inside this branch info.Locked is true, so DenyLocked
										// always gives InUse and not selectable.
										selectable = !info.Locked;
										state = (selectable ? 
                                            CalorimeterState.InUseAvailable : CalorimeterState.InUse);
										break;
								}
							}
							else
							{
								selectable = true;
							}
						}
						else
						{
							state = CalorimeterState.NotInstalled;
						}
						if (selectable)
						{
							if (multiSelect)
							{
								selectorCheckList.Items.Add(new ListEntry(
									selectorCheckList, i, infos[subIndex]));
							}
                            else
                            {
								selectorList.Items.Add(new ListEntry(
									i, infos[subIndex]));
							}
						}
                        // The state is set for every sub-channel looked at, including those that
                        // get no list entry.
                        calorimeterSelector.SetCalorimeterState(i, subIndex, state);
                    }
				}
			}
		}

        /// <summary>
        /// Turns the picture's selected element indices into channel/sub-channel pairs, copies them
        /// into the visible list, then passes them to chSel.
        /// </summary>
        private void calorimeterSelector_selectionChanged(object source, System.EventArgs e)
        {
            if (changingSelection)
            {
                return;
            }
            changingSelection = true;
            int[] indices = calorimeterSelector.getSelectedElements();
            Tam3ChannelIndex[] selectedIndices = new Tam3ChannelIndex[indices.Length];
            for (int i = 0; i < indices.Length; i++)
            {
                selectedIndices[i] = calorimeterSelector.GetChannelIndex(indices[i]);
            }

            if (chSel.getMultiSelect())
            {
                selectorCheckList.BeginUpdate();

                // An entry is checked when some selected index has its channel and, for a multical
                // entry, also its sub-channel. For example, with channel 1 sub-channel 2 selected,
                // entry (1, sub 2) is checked and entry (1, sub 0) is not. An entry for a direct
                // device on channel 1 would be checked whatever the sub-channel.
                for (int i = 0; i < selectorCheckList.Items.Count; i++)
                {
                    bool b = false;
                    ListEntry entry = (ListEntry)selectorCheckList.Items[i];
                    for (int s = 0; s < selectedIndices.Length; s++)
                    {
                        Tam3ChannelIndex sel = selectedIndices[s];
                        if (sel.Channel == entry.chIndex)
                        {
                            if (entry.multicalInfo != null)
                            {
                                if (entry.multicalInfo.Index != sel.SubChannel)
                                {
                                    // Same channel but another sub-channel: keep looking at the
                                    // remaining selected indices.
                                    continue;
                                }
                                b = true;
                                break;
                            }
                            b = true;
                            break;
                        }
                    }
                    selectorCheckList.SetItemChecked(i, b);
                }

                selectorCheckList.EndUpdate();
            }
            else
            {
                // Stays on the "none" entry (0) unless exactly one element is selected. The search
                // starts at 1 to skip "none", and when several entries match, the last one wins.
                int sel = 0;
                if (selectedIndices.Length == 1)
                {
                    for (int i = 1; i < selectorList.Items.Count; i++)
                    {
                        ListEntry entry = (ListEntry)selectorList.Items[i];
                        Tam3ChannelIndex index = selectedIndices[0];
                        if (entry.chIndex == index.Channel)
                        {
                            if (entry.multicalInfo != null)
                            {
                                if (entry.multicalInfo.Index == index.SubChannel)
                                {
                                    sel = i;
                                }
                            }
                            else
                            {
                                sel = i;
                            }
                        }
                    }
                }
                selectorList.SelectedIndex = sel;
            }

            // The owner is told after the list is updated, and the flag is cleared only after that
            // call.
            chSel.selectionChanged(selectedIndices);
            changingSelection = false;
        }

		private void selectorList_selectedIndexChanged(object source, System.EventArgs e)
        {
			if (changingSelection)
			{
				return;
			}
            // Index 0 is the "none" entry, so -1 clears the picture's selection; any other entry
            // is mapped to its picture element by channel, plus sub-channel for multical entries.
            int index = selectorList.SelectedIndex - 1;
            if (index < 0)
            {
                calorimeterSelector.setSelectedElement(-1);
            }
            else
            {
                ListEntry entry = (ListEntry)selectorList.SelectedItem;
                if (entry.multicalInfo != null)
                {
                    calorimeterSelector.setSelectedElement(
                        calorimeterSelector.GetImageIndex(
                        entry.chIndex, entry.multicalInfo.Index));
                }
                else
                {
                    calorimeterSelector.setSelectedElement(
                        calorimeterSelector.GetImageIndex(entry.chIndex));
                }
            }
        }

		/// <summary>
		/// Selects the given channels in the picture by turning each channel index into the
		/// picture's image index.
		/// </summary>
		internal void setSelectedDevices(Tam3ChannelIndex[] chIndices)
		{
            int[] imageIndices = new int[chIndices.Length];
            for (int i = 0; i < imageIndices.Length; i++)
            {
                imageIndices[i] = calorimeterSelector.GetImageIndex(
                    chIndices[i]);
            }
            calorimeterSelector.setSelectedIndices(imageIndices);
        }

        #region private classes

        /// <summary>
        /// List item for one selectable choice. It holds its channel index and either a device or a
        /// multical sub-interface info. checkList is set only for entries in the multi-select list.
        /// </summary>
        private class ListEntry : IItemTitleProvider
        {
            internal int chIndex;
            internal DropDownCheckedListBox checkList;
            internal Device device;
            internal SelectableMulticalInterfaceInfo multicalInfo;

            /// <summary>
            /// Order of precedence: multical short name, then the "none" resource when there is no
            /// device, then the device's full name.
            /// </summary>
            public override string ToString()
            {
                if (multicalInfo != null)
                {
                    return multicalInfo.ShortName;
                }
                else if (device == null)
                {
                    return LabAssistantResources.GetDefaultString("ds_none");
                }
                else
                {
                    return device.FullName;
                }
            }

            public string Title
            {
                get
                {
                    if (multicalInfo != null)
                    {
                        return multicalInfo.ShortName;
                    }
                    else
                    {
                        // When more than one item is checked, a device entry shows its non-empty
                        // short name instead of its full name.
                        if (checkList != null && checkList.CheckedIndices.Count > 1)
                        {
                            string name = device.ShortName;
                            if ((name != null) && (name.Length > 0))
                            {
                                return name;
                            }
                        }
                        return ToString();
                    }
                }
            }

            internal ListEntry(int chIndex, Device device)
            {
                this.chIndex = chIndex;
                this.device = device;
            }

            internal ListEntry(DropDownCheckedListBox checkList, int chIndex, Device device)
            {
                this.checkList = checkList;
                this.chIndex = chIndex;
                this.device = device;
            }

            internal ListEntry(int chIndex, SelectableMulticalInterfaceInfo multicalInfo)
            {
                this.chIndex = chIndex;
                this.multicalInfo = multicalInfo;
            }

            internal ListEntry(DropDownCheckedListBox checkList, int chIndex, 
                SelectableMulticalInterfaceInfo multicalInfo)
            {
                this.checkList = checkList;
                this.chIndex = chIndex;
                this.multicalInfo = multicalInfo;
            }
        }

        #endregion

        #region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			selectorList = new System.Windows.Forms.ComboBox();
			label2 = new System.Windows.Forms.Label();
			label3 = new System.Windows.Forms.Label();
			calorimeterSelector = new Tam3ChannelSelectorControl();
			selectorCheckList = new DropDownCheckedListBox();
			this.SuspendLayout();
			// 
			// selectorList
			// 
			this.selectorList.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.selectorList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.selectorList.DropDownWidth = 241;
			this.selectorList.Location = new System.Drawing.Point(82, 290);
			this.selectorList.Name = "selectorList";
			this.selectorList.Size = new System.Drawing.Size(414, 21);
			this.selectorList.TabIndex = 2;
			this.selectorList.SelectedIndexChanged += new System.EventHandler(this.selectorList_selectedIndexChanged);
			// 
			// label2
			// 
			this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.label2.Location = new System.Drawing.Point(10, 8);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(491, 16);
			this.label2.TabIndex = 0;
			this.label2.Text = "Click in picture to choose calorimeter using TAM III Thermostat...";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(12, 292);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(68, 18);
			this.label3.TabIndex = 1;
			this.label3.Text = "Calorimeter:";
			// 
			// calorimeterSelector
			//             
			this.calorimeterSelector.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.calorimeterSelector.BackColor = System.Drawing.SystemColors.ControlDark;
			this.calorimeterSelector.SlotTypes = new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.SlotType[] {
																													  GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.SlotType._4ml,
																													  GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.SlotType._4ml,
																													  GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.SlotType._4ml,
																													  GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.SlotType._4ml};
			this.calorimeterSelector.Location = new System.Drawing.Point(12, 36);
			this.calorimeterSelector.Name = "calorimeterSelector";
			this.calorimeterSelector.Size = new System.Drawing.Size(482, 248);
			this.calorimeterSelector.SizeMode = GaltaVan.UI.ElementSelectorSizeMode.Fill;
			this.calorimeterSelector.TabIndex = 3;
			this.calorimeterSelector.SelectionChanged += new System.EventHandler(this.calorimeterSelector_selectionChanged);
			// 
			// selectorCheckList
			// 
			this.selectorCheckList.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right));
			this.selectorCheckList.BackColor = System.Drawing.SystemColors.Window;
			this.selectorCheckList.BorderStyle = GaltaVan.UI.ControlBorderStyle.FixedSingle;
			this.selectorCheckList.Location = new System.Drawing.Point(82, 290);
			this.selectorCheckList.Name = "selectorCheckList";
			this.selectorCheckList.Size = new System.Drawing.Size(414, 21);
			this.selectorCheckList.TabIndex = 4;
			this.selectorCheckList.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.selectorCheckList_ItemCheck);
			// 
			// Tam3ChannelSelectorForm
			//
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(506, 318);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.calorimeterSelector,
																		  this.label2,
																		  this.label3,
																		  this.selectorList,
																		  this.selectorCheckList});
			this.Name = "Tam3ChannelSelectorForm";
			this.Text = "TAM3CalorimeterSelectorForm";
			this.ResumeLayout(false);
		}
		#endregion

        /// <summary>
        /// Rebuilds the picture selection from all checked items. The item being toggled uses the
        /// event's NewValue, and every other item uses its current checked state.
        /// </summary>
        private void selectorCheckList_ItemCheck(object sender, System.Windows.Forms.ItemCheckEventArgs e)
        {
            if (changingSelection)
            {
                return;
            }
            IntVector selection = new IntVector();
            for (int i = 0; i < selectorCheckList.Items.Count; i++)
            {
                bool check = false;
                if (i == e.Index)
                {
                    check = (e.NewValue == CheckState.Checked);
                }
                else
                {
                    check = selectorCheckList.GetItemChecked(i);
                }
                if (check)
                {
                    ListEntry entry = (ListEntry)selectorCheckList.Items[i];
                    // A multical entry maps to its sub-channel element in the picture, and any
                    // other entry maps to its whole channel.
                    int imageIndex = 0;
                    if (entry.multicalInfo != null)
                    {
                        imageIndex = calorimeterSelector.GetImageIndex(
                            entry.chIndex, entry.multicalInfo.Index);
                    }
                    else
                    {
                        imageIndex = calorimeterSelector.GetImageIndex(entry.chIndex);
                    }
                    selection.Add(imageIndex);
                }
            }
            calorimeterSelector.setSelectedIndices(selection.ToArray());
        }
    }
}
