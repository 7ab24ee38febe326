/*
 * A drop-down control that lets the user pick calorimeter channels of a multicalorimeter device
 * and shows the pick as a compact 1-based range string such as "1-3,5" in an editable text box.
 * The zero-based selection lives in selectedIndices and changes in three ways: the drop-down
 * selector reports a change (selectionChanged), the user types into the box
 * (onEditControlTextChanged through parseString), or code calls SelectedIndex or
 * setSelectedIndices. buildString then renders the selection back as text. The device must be
 * assigned through MulticalorimeterDevice first; that setter sizes the arrays, builds the selector
 * and computes each channel's state. For Group3 and Group6 the selector is a
 * Tam3ChannelSelectorControl, and channel numbers are translated to and from its image indices
 * using index6ch. While the control is shown, cache events recompute the channel states.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using System.ComponentModel;

using GaltaVan;
using GaltaVan.UI;

using GaltaVan.Util;

using Main=GaltaVan.LabAssistant.Core.LabAssistantResources;

using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	public class MultiCalControl :  DropDownControl, IDisplayStateListener
	{
		private const int MARGIN_LEFT = 1;

		private static readonly Color backgroundColor      = SystemColors.Window;
		private static readonly Color textColor            = SystemColors.ControlText;
		private static readonly Color focusBackgroundColor = SystemColors.ActiveCaption;
		private static readonly Color focusTextColor       = SystemColors.ActiveCaptionText;
		private static readonly Brush backgroundBrush      = new SolidBrush(backgroundColor);
		private static readonly Brush focusBackgroundBrush = new SolidBrush(focusBackgroundColor);
		/// <summary>
		/// Text painted by drawSelected and copied into the edit box; it stays null until
		/// buildString first runs.
		/// </summary>
		private string selectionString = null;
		/// <summary>
		/// Zero-based channel numbers of the current selection, kept in the order they were added;
		/// the getters and getSelected read only this list.
		/// </summary>
		private IntVector selectedIndices = new IntVector();
		/// <summary>
		/// Has numCalorimeters + 1 entries, so buildString can read one trailing false that closes
		/// a run ending at the last channel; it is null until a device is set.
		/// </summary>
		private bool[] isSelectedArray = null;
		private ElementSelectionMode m_selectionMode = ElementSelectionMode.Multiple;

		private Panel selectorPanel = null;
		private ImageElementSelector selector = null;
        private TextBox editControl = null;

		private StringBuilder tmpBuff = new StringBuilder();
		private Rectangle tmpRectangle = new Rectangle();

		/// <summary>
		/// Stops the edit box and the selection from updating each other in a loop: buildString
		/// does not overwrite the text while it is set, and onEditControlTextChanged ignores text
		/// changes made while it is set.
		/// </summary>
		private bool isUpdatingSelection = false;

		public MultiCalControl() : base()
		{
			setEnforcedHeight(21);
			Width = 82;
			editControl = new RangeEdit(this);
		}

		protected override void Dispose( bool disposing )
		{
			base.Dispose( disposing );
		}

		bool disableDisabledChannels = true;

		/// <summary>
		/// Checks in order of precedence: no device or an index past numCalorimeters gives
		/// NotInstalled; a disabled or unviewable channel gives NotUsable, but only while
		/// disableDisabledChannels is on; otherwise an unlocked channel is Normal and a locked one
		/// is judged by SelectabilityCriterion.
		/// </summary>
		private CalorimeterState GetCalorimeterState(int index)
		{
			if(device == null)
				return CalorimeterState.NotInstalled;

			if(index >= numCalorimeters)
				return CalorimeterState.NotInstalled;

            CalorimeterState state = CalorimeterState.Normal;

            bool canView = this.deviceCache.CanViewChannel(index);
			bool enabled = deviceCache.GetCalorimeterEnabled(index);
			if (!enabled || !canView) {
				if (this.disableDisabledChannels) {
					return CalorimeterState.NotUsable;
				}
			}

			ReaderWriterLockState lockState = deviceCache.GetChannelLockState(index);
			bool locked = lockState != ReaderWriterLockState.Unlocked;
			if (locked) {
				bool valid = true;
				// This switch only runs for locked channels, so NotLocked always yields
				// NotSelectable, NotWriteLocked yields Selectable only for a read lock, and Always
				// or any other value yields Selectable.
				switch (this.SelectabilityCriterion) {
					case SelectabilityCriterion.Always:
						valid = true;
						break;
					case SelectabilityCriterion.NotLocked:
						valid = lockState == ReaderWriterLockState.Unlocked;
						break;
					case SelectabilityCriterion.NotWriteLocked:
						valid = lockState != ReaderWriterLockState.WriteLocked;
						break;
				}
				state = valid ? CalorimeterState.Selectable : CalorimeterState.NotSelectable;
			} else {
				state = CalorimeterState.Normal;
			}
			return state;
		}

		private void UpdateCalorimeterState(int index)
		{
			if (device == null)
				return;

			CalorimeterState state = GetCalorimeterState(index);
			// The Tam3 selector keys states by slot and channel, so index6ch picks the one slot
			// this control uses; with no selector built yet, nothing is stored.
			if (selector is MultiCalSelector) {
				((MultiCalSelector) selector).SetCalorimeterState(index, state);
			} else if (selector is Tam3ChannelSelectorControl) {
				((Tam3ChannelSelectorControl) selector).SetCalorimeterState(index6ch, index, state);
			}
		}

		private void UpdateCalorimeterState()
		{
			// Loops over the full group size rather than numCalorimeters, so positions the device
			// does not provide are pushed as NotInstalled; for example, 4 available channels in
			// Group6 mark indices 4 and 5 as not installed.
			int groupSize = GetGroupSize(configType);
			for (int i = 0; i < groupSize; i++)
				UpdateCalorimeterState(i);
		}

		public SelectabilityCriterion SelectabilityCriterion
		{
			set
			{
				// States are only recomputed when the value actually changes.
				if (value != selectabilityCriterion) {
					selectabilityCriterion = value;
					UpdateCalorimeterState();
				}
			}

			get { return selectabilityCriterion; }
		}

	
		public ElementSelectionMode SelectionMode
		{
			set 
			{ 
				m_selectionMode = value;
				if(selector != null)
					selector.SelectionMode = value;
				if(m_selectionMode == ElementSelectionMode.Single && selectedIndices.Count > 1)
				{
					// The stored list is trimmed and an already built selector is given the same selection.
					int index = selectedIndices[0];
					selectedIndices.Clear();
					selectedIndices.Add(index);
					setSelectedIndices(new int[]{index});
					// buildString needs isSelectedArray, which exists only after a device has been
					// assigned.
					if(isSelectedArray != null)
						buildString();
				}
				Invalidate();
			}
			get { return m_selectionMode; }
		}


		public event EventHandler SelectionChanged;

		protected void OnSelectionChanged(EventArgs _event)
		{
			if (SelectionChanged != null)
				SelectionChanged(this, _event);
		}

		/** Returns the index of the selected calorimeter
		 *  or -1 unless exactly one is selected.
		 */
		public int SelectedIndex
		{
			set
			{
				// A non-negative value selects exactly that channel, and a negative value clears
				// the selection. When a selector exists, only the selector is told here, and
				// selectedIndices is rewritten later by selectionChanged from the selector's
				// elements.
				if(value >= 0)
				{
					if(selector != null)
					{
						if( selector is Tam3ChannelSelectorControl) {
							Tam3ChannelSelectorControl tc = (Tam3ChannelSelectorControl) selector;
							tc.setSelectedIndices(new int[]{tc.GetImageIndex(index6ch, value)});
						} else {
							selector.setSelectedIndices(new int[]{value});
						}
					}
					else
					{
						this.selectedIndices.Clear();
						selectedIndices.Add(value);
					}
				}
				else
				{
					if(selector != null)
					{
						selector.setSelectedIndices(new int[]{});
					}
					else
					{
						this.selectedIndices.Clear();
					}
				}
			}
			get
			{
				if(selectedIndices.Count != 1)
					return -1;
				else
					return selectedIndices[0];
			}
		}

		/// <summary>
		/// Without a selector the indices are stored as given. With a Tam3 selector each channel is
		/// first mapped to its image index in the index6ch slot, and any channel that maps to a
		/// negative index is dropped.
		/// </summary>
		public void setSelectedIndices(int[] indices)
		{
			if(selector != null)
			{
				if (selector is Tam3ChannelSelectorControl) {
					Tam3ChannelSelectorControl tam3selector = (Tam3ChannelSelectorControl) selector;

					int[] tmp = new int[indices.Length];

					int j = 0;
					for(int i = 0; i < indices.Length; i++) {
						int imgidx = tam3selector.GetImageIndex(index6ch, indices[i]);
						if (imgidx >= 0)
							tmp[j++] = imgidx;
					}

					// For example, with two channels of which one maps negative, j ends at 1 and
					// the array is shrunk to that single kept image index.
					if (tmp.Length != j)
						tmp = MemUtilities.realloc(tmp, j);

					indices = tmp;
				}

				selector.setSelectedIndices(indices);
			}
			else
			{
				selectedIndices.Clear();
				selectedIndices.AddRange(indices);
			}
		}

		public bool getSelected(int index)
		{
			return selectedIndices.Contains(index);
		}

		public int[] getSelectedIndices()
		{
			// Returns a new array, so callers cannot alter the stored selection through it.
			int[] selIdxs = new int[selectedIndices.Count];
			selectedIndices.CopyTo(selIdxs);
			return selIdxs;
		}

		public int[] SelectedIndices
		{
			get 
			{ 
				return getSelectedIndices(); 
			}
		}

		/// <summary>
		/// Turns the selection into 1-based text: runs longer than two become "a-b", and shorter
		/// runs are listed one by one. For example, {0,1,2,4,5} of 8 channels gives "1-3,5,6", and
		/// no selection gives the localized "none" string. Every stored index must be below
		/// isSelectedArray.Length.
		/// </summary>
		private void buildString()
		{
			for(int i = 0; i < isSelectedArray.Length; i++)
				isSelectedArray[i] = false;

			for(int i = 0; i < selectedIndices.Count; i++)
				isSelectedArray[selectedIndices[i]] = true;


			tmpBuff.Length = 0;

			bool previouslySelected = false;
			int rangeStart = -1;
			// The loop goes one step past the last channel to reach the trailing false entry,
			// which closes a run that reaches the end.
			for(int i = 0; i <= numCalorimeters; i++)
			{
				bool isSelected = isSelectedArray[i];

				if(previouslySelected && !isSelected)
				{
					int len = i - rangeStart;
					if(len > 2)
					{
						if(tmpBuff.Length > 0)
							tmpBuff.Append(',');
						tmpBuff.Append(rangeStart + 1);
						tmpBuff.Append('-');
						tmpBuff.Append(rangeStart + len);
					}
					else
					{
						for(int j = 0; j < len; j++)
						{
							if(tmpBuff.Length > 0)
								tmpBuff.Append(',');
							tmpBuff.Append(rangeStart + j + 1);
						}
					}

					rangeStart = -1;
				}
				if(isSelected && !previouslySelected)
				{
					rangeStart = i;
				}
				previouslySelected = isSelected;
			}

			if(tmpBuff.Length == 0)
			{
				tmpBuff.Append(Main.GetDefaultString("tam2MultiCalSelectionNone"));
			}

			selectionString = tmpBuff.ToString();
			// When the edit box itself caused this update, the user's typed text is left as it is;
			// it is normalized later, when focus is lost.
			if(!isUpdatingSelection)
			{
				isUpdatingSelection = true;
				editControl.Text = selectionString;
				isUpdatingSelection = false;
			}
		}

		private bool isValidIndex(int index)
		{
			return index >= 0 && index < numCalorimeters;
		}

		/// <summary>
		/// Past the channel count this returns false, and with no device cache it also returns
		/// false. When disableDisabledChannels is off, every channel within the count counts as
		/// enabled.
		/// </summary>
		public bool IsEnabled(int index)
		{
			if(index >= numCalorimeters) return false;
			return deviceCache != null && (deviceCache.GetCalorimeterEnabled(index) || !disableDisabledChannels);
		}

		/// <summary>
		/// Reads comma-separated entries, each a 1-based number or an inclusive range "a-b". A
		/// leading "-" clears the entry's channels instead of setting them, and later entries
		/// override earlier ones. For example, "1-4,-2" over 6 enabled channels yields {0,2,3}.
		/// </summary>
		private int[] parseString(string str)
		{
			bool[] tmp = new bool[numCalorimeters];

			try
			{
				StringDatasetInputStream din = new StringDatasetInputStream(str);
				while(true)
				{
					bool add = true;
					if(din.matchAndEat("-"))
					{
						add = false;
					}
					int start = din.readInt() - 1; // -> Zero-based index.
					if(din.matchAndEat("-"))
					{
						int end = din.readInt() - 1; // -> Zero-based index.
						// Reversed ranges, and ranges with either end outside the channel count,
						// are skipped without any effect.
						if(start <= end && isValidIndex(start) && isValidIndex(end))
						{
							for(int i = start; i <= end; i++)
							{
								tmp[i] = add;
							}
						}

					}
					else
					{
						if(isValidIndex(start))
						{
							tmp[start] = add;
						}
					}

					// Allows both a bare final entry and a trailing comma.
					if(din.endOfStream())
						break;
					din.expectToken(",");

					if(din.endOfStream())
						break;
				}
			}
			catch(DatasetStreamException)
			{
			}

			// A parse error only ends the loop, so the entries read before it still count. Only
			// enabled channels are returned, in ascending order.
			int count = 0;
			for(int i = 0; i < tmp.Length; i++)
				if(tmp[i] && IsEnabled(i)) count++;

			int[] ret = new int[count];

			int k = 0;
			for(int i = 0; i < tmp.Length; i++)
			{
				if(tmp[i] && IsEnabled(i))
				{
					ret[k++] = i;
				}
			}

			return ret;
		}

		/// <summary>
		/// A borderless text box whose events are handed back to the owning control.
		/// </summary>
		private class RangeEdit : TextBox
		{
			MultiCalControl owner;

			public RangeEdit(MultiCalControl owner) : base()
			{
				this.owner = owner;
				this.BorderStyle = BorderStyle.None;
			}

			protected override void OnLostFocus(EventArgs e)
			{
				// Leaving the box rewrites its text from the current selection, so partial or
				// invalid input is replaced by the normalized string.
				base.OnLostFocus (e);
				owner.buildString();
			}

			protected override void OnTextChanged(EventArgs e)
			{
				base.OnTextChanged (e);
				owner.onEditControlTextChanged();
			}

			protected override void OnKeyDown(KeyEventArgs e)
			{
				base.OnKeyDown (e);
				// With exactly one channel selected, Up moves to the next higher enabled channel
				// and Down to the next lower one, skipping disabled ones. Running off either end
				// leaves the selection unchanged; for example, from index 2 with index 3 disabled,
				// Up selects 4.
				if(e.KeyCode == Keys.Up || e.KeyCode  == Keys.Down)
				{
					int[] indices = owner.SelectedIndices;
					if ( indices.Length != 1 )
					{
						return;
					}
					int index = indices[0];
					int incr = (e.KeyCode  == Keys.Up) ? 1 : -1;
					int newIndex = index;
					do
					{
						newIndex += incr;
						if(!owner.isValidIndex(newIndex))
							return;
					}
					while(!owner.IsEnabled(newIndex));
					owner.SelectedIndex = newIndex;
				}
			}
		}

		/// <summary>
		/// Draws the background, then the selection text inset by MARGIN_LEFT and centred
		/// vertically, then the focus rectangle.
		/// </summary>
		protected override void drawSelected(Graphics g, Rectangle rectangle, System.Drawing.Color textColor, System.Drawing.Color backColor, bool drawFocused, bool drawDisabled)
		{
			base.drawBackground(g, rectangle);

			RectangleUtil.Set(ref tmpRectangle, rectangle.X + MARGIN_LEFT, rectangle.Y, rectangle.Width - MARGIN_LEFT, rectangle.Height);

			StringFormat sf = new StringFormat(StringFormat.GenericTypographic);
			sf.LineAlignment  = StringAlignment.Center;
			g.DrawString(selectionString, Font, new SolidBrush(textColor), tmpRectangle, sf);
			drawFocusRect(g, rectangle);
		}

		/// <summary>
		/// Builds the panel once and caches it. No selector is built without a device, in which
		/// case this returns null.
		/// </summary>
		protected override Control getDropDownControl()
		{
			const int margin = 0;

			if ( selectorPanel == null )
			{
				if ( selector == null && device != null)
				{
					MiniCalGrouping groupingType = configType;

					// Group3 and Group6 use a four-slot picture in which only slot index6ch holds
					// the group's slot type; the other slots are blank and marked NotInstalled.
					if (groupingType == MiniCalGrouping.Group3 || groupingType == MiniCalGrouping.Group6) {
						Tam3ChannelSelectorControl tcselector = new Tam3ChannelSelectorControl();
						SlotType[] slotTypes = new SlotType[4];
						for (int i = 0; i < slotTypes.Length; i++)
							slotTypes[i] = SlotType.Blank;

						SlotType mySlotType = SlotType._6x4ml;
						switch(groupingType) {
							case MiniCalGrouping.Group3:
								mySlotType = SlotType._3x20ml;
								break;
							case MiniCalGrouping.Group6:
								mySlotType = SlotType._6x4ml;
								break;
						}
						
						// index6ch must be within 0 to 3, the size of slotTypes.
						slotTypes[index6ch] = mySlotType;
						tcselector.SlotTypes = slotTypes;

						for (int i = 0; i < 4; i++) {
							if (i != index6ch) {
								tcselector.SetCalorimeterState(i, CalorimeterState.NotInstalled);
							}
						}
						tcselector.SizeMode = ElementSelectorSizeMode.MaintainMinSize;
						tcselector.Size = new Size(Math.Max(Tam3ChannelSelectorControl.MinSize.Width, Width), (130));
						int y;

						// Slots 0 and 2 and slots 1 and 3 use different vertical offsets, so the
						// picture is shifted to show the used slot; horizontally it is centred in
						// the selector.
						if (index6ch == 0 || index6ch == 2)
						{
							y = 10;
						}
						else
						{
							y = 115;
						}

						tcselector.ImageTopLeft = new Point((tcselector.Width  - tcselector.BaseImage.Width ) / 2, -y);
						selector = tcselector;
					} else {
						selector = new MultiCalSelector();
					}
				}

				
				if ( selector == null )
					return null;

				selector.SelectionMode = SelectionMode;
				

				// Copies the stored selection into the new selector before the handler is
				// attached, so this first push does not run selectionChanged, raise
				// SelectionChanged or close the drop-down.
				setSelectedIndices(getSelectedIndices());

				selector.SelectionChanged += new EventHandler(selectionChanged);

				Panel panel = new SingleControlDropDownMenu(selector);
				selector.Location = new Point(margin, margin);
				int newWidth = selector.Width + margin * 2;
				panel.Width = newWidth;
				if (m_selectionMode == ElementSelectionMode.Multiple)
				{
					panel.Height = selector.Bottom + margin;
				}
				else
				{
					panel.Height = selector.Bottom + margin;
				}

				selectorPanel = panel;
				selector.initDropDownToolTip();
			}

			return selectorPanel;
		}

		protected override Control getEditControl(Rectangle bounds)
		{
			// Sizes the edit box to the font height and centres it vertically. For example, a
			// height of 16 in bounds 21 high gives xmargin 3 and a top offset of 2.
			Graphics g = CreateGraphics();
			int height = (int)Font.GetHeight(g);
			int xmargin =  1 + height / 8;
			editControl.SetBounds(
				bounds.X + xmargin, 
				bounds.Y + (bounds.Height - height) / 2, 
				bounds.Width  - xmargin, 
				height);
			g.Dispose();
			return editControl;
		}

		public bool DisableDisabledChannels {
			get { return disableDisabledChannels; }
			set {
				// Recomputes the states only on a real change, because the flag decides between
				// NotUsable and the lock-based states.
				if (disableDisabledChannels != value) {
					disableDisabledChannels = value;
					UpdateCalorimeterState();
				}
			}
		}

		/// <summary>
		/// index6ch is the slot used in the Tam3 picture, and numCalorimeters is the number of
		/// usable channels; both are set by the device setter.
		/// </summary>
		int index6ch = 0;
		int numCalorimeters = 0;
		MiniCalGrouping configType;

		/// <summary>
		/// Any grouping other than Group3 or Group6 is treated as having 48 channels.
		/// </summary>
		private static int GetGroupSize(MiniCalGrouping configType)
		{
			switch (configType)
			{
				case MiniCalGrouping.Group3:
					return 3;
				case MiniCalGrouping.Group6:
					return 6;
				default:
					return 48;
			}
		}

		[Browsable (false),DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public MultiCalorimeterDevice MulticalorimeterDevice
		{
			// This setter itself builds the selector when a device is given, so any later
			// assignment hits this check and throws.
			set 
			{
				if ( selector != null )
				{
					throw new InvalidOperationException( "Cannot set a new device after the dropdown has been shown." );
				}

				device = value;
				deviceCache = (MultiCalorimeterDeviceCache) DeviceCacheManager.GetDeviceCache(device);
				configType = device.ConfigType;

				int availableChannels = deviceCache.GetNumCalorimeters();
				// The channel count is capped by the group size; for example, 12 available
				// channels in Group6 give 6.
				numCalorimeters = Math.Min(availableChannels, GetGroupSize(configType));
				if (configType == MiniCalGrouping.Group3 || configType == MiniCalGrouping.Group6)
				{
					index6ch = device.GetThermostatPosition();
					// A negative thermostat position falls back to slot 0.
					if (index6ch < 0)
						index6ch = 0;
				}

				// The sentinel entry is explained at the field, and the arrays must exist before
				// buildString runs.
				isSelectedArray = new bool[numCalorimeters + 1];
				calInUse = new bool[numCalorimeters];

				getDropDownControl();

				buildString();

				UpdateCalorimeterState();
			}
			get
			{
				return device;
			}
		}

		protected override bool hasEditControl()
		{ 
			return true; 
		}

		private void done_click(Object _object, EventArgs e)
		{
			dropDownDone();
		}

		MultiCalorimeterDevice device = null;
		MultiCalorimeterDeviceCache deviceCache = null;

		private void selectionChanged(Object source, EventArgs e)
		{
			// Tam3 selectors report image indices, which are turned back into sub-channel numbers
			// so that selectedIndices always holds channel numbers.
			int[] selIdxs = selector.getSelectedElements();
			if(selector is Tam3ChannelSelectorControl) {
				for(int i = 0; i < selIdxs.Length; i++) {
					Tam3ChannelIndex chidx = ((Tam3ChannelSelectorControl)selector).GetChannelIndex(selIdxs[i]);
					selIdxs[i] = chidx.SubChannel;
				}
			}

			selectedIndices.Clear();
			for(int i = 0; i < selIdxs.Length; i++)
			{
				selectedIndices.Add(selIdxs[i]);
			}

			buildString();
			Invalidate();
			OnSelectionChanged(EventArgs.Empty);

			// In single mode a pick closes the drop-down at once.
			if (m_selectionMode == ElementSelectionMode.Single)
			{
				dropDownDone();
			}
		}

		protected override void OnGotFocus(EventArgs e)
		{
			base.OnGotFocus (e);
			Invalidate();
		}
		
		protected override void OnLostFocus(EventArgs e)
		{
			base.OnLostFocus (e);
			Invalidate();
		}

		/// <summary>
		/// Fires for every keystroke. The selector is built first so typed channels take the same
		/// image-index mapping as other changes. In single mode only the lowest parsed channel is
		/// kept.
		/// </summary>
		private void onEditControlTextChanged()
		{
			if(isUpdatingSelection) return;

			string str = editControl.Text;

			int[] idxs = parseString(str);

			// Set while pushing the selection so that any buildString reached along the way leaves
			// the text being typed untouched.
			isUpdatingSelection = true;
			if(selectorPanel == null)
			{
				getDropDownControl();
			}
			if(m_selectionMode == ElementSelectionMode.Multiple)
			{
				setSelectedIndices(idxs);
			}
			else
			{
				if(idxs.Length > 0)
				{
					setSelectedIndices(new int[]{idxs[0]});
				}
				else
				{
					setSelectedIndices(idxs);
				}
			}
			isUpdatingSelection = false;
		}

		#region IDisplayStateListener Members

		/// <summary>
		/// States are refreshed before subscribing, so changes made while the control was hidden
		/// are shown. Each call should be paired with OnHide, or the handlers are attached twice.
		/// </summary>
		void IDisplayStateListener.OnShow()
		{
			try 
			{
				UpdateCalorimeterState();
				if (deviceCache != null)
				{
					deviceCache.CalorimeterEnablesChanged += new CalorimeterEnablesEventHandler(deviceCache_CalorimeterEnablesChanged);
					deviceCache.ChannelLockStateChanged += new EventHandler(deviceCache_ChannelLockStateChanged);
					deviceCache.PermissionsChanged += new EventHandler(deviceCache_PermissionsChanged);
				}
			} 
			catch (Exception ex) 
			{
				DeviceExceptionManager.OnShowFailed(ex);
			}
		}

		void IDisplayStateListener.OnHide()
		{
			try 
			{
				if (deviceCache != null)
				{
					// Removing a new delegate instance works because delegates compare equal by
					// target and method.
					deviceCache.CalorimeterEnablesChanged -= new CalorimeterEnablesEventHandler(deviceCache_CalorimeterEnablesChanged);
					deviceCache.ChannelLockStateChanged -= new EventHandler(deviceCache_ChannelLockStateChanged);
					deviceCache.PermissionsChanged -= new EventHandler(deviceCache_PermissionsChanged);
				}
			} 
			catch (Exception ex) 
			{
				DeviceExceptionManager.OnHideFailed(ex);
			}

		}

		#endregion

		/// <summary>
		/// Every cache notification simply recomputes the state of every channel in the group.
		/// </summary>
		private void deviceCache_CalorimeterEnablesChanged(object source, CalorimeterEnablesEventArgs e)
		{
			UpdateCalorimeterState();
		}

		private void deviceCache_ChannelLockStateChanged(object sender, EventArgs e)
		{
			UpdateCalorimeterState();
		}

		private void deviceCache_PermissionsChanged(object sender, EventArgs e)
		{
			UpdateCalorimeterState();
		}

		bool[] calInUse;

		/// <summary>
		/// Default under which locked channels stay selectable.
		/// </summary>
		SelectabilityCriterion selectabilityCriterion = SelectabilityCriterion.Always;
	}
}
