/*
 * Shows a TAM Air instrument's selected calorimeter channels as compact one-based text and drops
 * down a picture of the instrument on which the user picks them. The selection lives in the sorted
 * list selectedIndices and is changed only through setSelectedIndices, which also pushes it to the
 * selector, rebuilds the text and raises SelectionChanged. The selector is built on the first
 * drop-down for the current device and thrown away when the device changes. Each channel's state
 * comes from the device cache's view permission and lock state, and it is refreshed while the
 * control is shown by listening to the cache's change events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using GaltaVan.UI;
using GaltaVan.Util;

using Main = GaltaVan.LabAssistant.Core.LabAssistantResources;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
	/// <summary>
	/// Drop-down choice of a TAM Air instrument's calorimeter channels: it shows the selection as
	/// channel numbers ("1-3,5") and drops down the instrument's picture (TAMAirCalorimeterSelector),
	/// on which the channels are picked. A channel that cannot be viewed, or a locked one that the
	/// selectability criterion refuses, cannot be picked.
	/// </summary>
	public class TAMAirCalControl : DropDownControl, IDisplayStateListener
	{
		private const int MARGIN_LEFT = 1;

		private TAMAirDevice device;
		private TAMAirDeviceCache deviceCache;
		private int numCalorimeters;
		/// <summary>
		/// Kept sorted and free of duplicates by setSelectedIndices; buildString depends on that
		/// order to find runs.
		/// </summary>
		private readonly List<int> selectedIndices = new List<int>();
		private ElementSelectionMode selectionMode = ElementSelectionMode.Multiple;
		private SelectabilityCriterion selectabilityCriterion = SelectabilityCriterion.Always;
		private bool disableDisabledChannels = true;
		private string selectionString = "";

		private TAMAirCalorimeterSelector selector;
		private Panel selectorPanel;
		/// <summary>
		/// Set only while setSelectedIndices pushes the selection into the selector, so
		/// selector_SelectionChanged can ignore what it hears back.
		/// </summary>
		private bool isUpdatingSelector;

		public TAMAirCalControl()
		{
			setEnforcedHeight(21);
			Width = 82;
			// Builds the text for an empty selection, so the control shows it before any device is
			// set.
			buildString();
		}

		public event EventHandler SelectionChanged;

		protected void OnSelectionChanged(EventArgs e)
		{
			if (SelectionChanged != null)
				SelectionChanged(this, e);
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public TAMAirDevice TAMAirDevice
		{
			get { return device; }
			set
			{
				device = value;
				deviceCache = (TAMAirDeviceCache)DeviceCacheManager.GetDeviceCache(device);
				numCalorimeters = deviceCache.GetNumCalorimeters();
				// Dropping the selector and its panel makes getDropDownControl build a new one for
				// this device's calorimeter type and count.
				selectorPanel = null;
				selector = null;
				buildString();
				Invalidate();
			}
		}

		public SelectabilityCriterion SelectabilityCriterion
		{
			get { return selectabilityCriterion; }
			set { selectabilityCriterion = value; UpdateCalorimeterStates(); }
		}

		public bool DisableDisabledChannels
		{
			get { return disableDisabledChannels; }
			set { disableDisabledChannels = value; UpdateCalorimeterStates(); }
		}

		public ElementSelectionMode SelectionMode
		{
			get { return selectionMode; }
			set
			{
				selectionMode = value;
				// A single choice keeps only the first selected channel.
				if (selectionMode == ElementSelectionMode.Single && selectedIndices.Count > 1)
					setSelectedIndices(new int[] { selectedIndices[0] });
				if (selector != null)
					selector.SelectionMode = value;
			}
		}

		/// <summary>
		/// The selected channel, or -1 unless exactly one is selected; -1 clears the selection.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int SelectedIndex
		{
			// A multiple selection of two or more channels reads as -1, the same as no selection.
			get { return selectedIndices.Count == 1 ? selectedIndices[0] : -1; }
			set { setSelectedIndices(value >= 0 ? new int[] { value } : new int[0]); }
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public int[] SelectedIndices
		{
			get { return getSelectedIndices(); }
		}

		public int[] getSelectedIndices()
		{
			return selectedIndices.ToArray();
		}

		public bool getSelected(int index)
		{
			return selectedIndices.Contains(index);
		}

		/// <summary>
		/// Selects these channels (those out of the instrument's range are left out) and raises
		/// SelectionChanged.
		/// </summary>
		public void setSelectedIndices(int[] indices)
		{
			// Filtering example with 8 calorimeters: {5, -1, 2, 5} becomes {2, 5}; the negative
			// index and the duplicate are dropped. With no device yet, only negatives are dropped.
			selectedIndices.Clear();
			if (indices != null)
				foreach (int index in indices)
					if (index >= 0 && (device == null || index < numCalorimeters) && !selectedIndices.Contains(index))
						selectedIndices.Add(index);
			selectedIndices.Sort();
			if (selector != null)
			{
				// Without the flag, a SelectionChanged from the selector during this call would
				// run setSelectedIndices again.
				isUpdatingSelector = true;
				selector.setSelectedIndices(selectedIndices.ToArray());
				isUpdatingSelector = false;
			}
			buildString();
			Invalidate();
			// Raised on every call, even when the selection did not change.
			OnSelectionChanged(EventArgs.Empty);
		}

		private CalorimeterState GetCalorimeterState(int index)
		{
			// The cache is null until a device is set; channels past the instrument's count are
			// shown as not installed.
			if (deviceCache == null || index >= numCalorimeters)
				return CalorimeterState.NotInstalled;
			if (disableDisabledChannels && !deviceCache.CanViewChannel(index))
				return CalorimeterState.NotUsable;
			ReaderWriterLockState lockState = deviceCache.GetChannelLockState(index);
			if (lockState == ReaderWriterLockState.Unlocked)
				return CalorimeterState.Normal;
			bool valid = true;
			// With Always the lock is ignored and a locked channel stays InUseAvailable. NotLocked
			// refuses any lock, and NotWriteLocked refuses only a write lock, so a read-locked
			// channel stays available.
			switch (selectabilityCriterion)
			{
				case SelectabilityCriterion.NotLocked:
					valid = false;
					break;
				case SelectabilityCriterion.NotWriteLocked:
					valid = lockState != ReaderWriterLockState.WriteLocked;
					break;
			}
			return valid ? CalorimeterState.InUseAvailable : CalorimeterState.InUse;
		}

		private void UpdateCalorimeterStates()
		{
			// States live only in the selector, which does not exist before the first drop-down;
			// getDropDownControl calls this again once it builds one.
			if (selector == null)
				return;
			for (int i = 0; i < numCalorimeters; i++)
				selector.SetCalorimeterState(i, GetCalorimeterState(i));
		}

		private void buildString()
		{
			StringBuilder buff = new StringBuilder();
			int i = 0;
			// Runs of three or more channels are written "a-b", shorter runs one by one (one-based).
			while (i < selectedIndices.Count)
			{
				int j = i;
				// Example: {0,1,2,4,5} first gives the run 0..2, written "1-3", and then the run
				// 4..5. That run has only two channels, so it is written "5,6", giving "1-3,5,6".
				while (j + 1 < selectedIndices.Count && selectedIndices[j + 1] == selectedIndices[j] + 1)
					j++;
				if (buff.Length > 0)
					buff.Append(',');
				if (j - i >= 2)
					buff.Append(selectedIndices[i] + 1).Append('-').Append(selectedIndices[j] + 1);
				else
					for (int k = i; k <= j; k++)
						buff.Append(k > i ? "," : "").Append(selectedIndices[k] + 1);
				i = j + 1;
			}
			if (buff.Length == 0)
				buff.Append(Main.GetDefaultString("tam2MultiCalSelectionNone"));
			selectionString = buff.ToString();
		}

		protected override void drawSelected(Graphics g, Rectangle rectangle, Color textColor, Color backColor, bool drawFocused, bool drawDisabled)
		{
			drawBackground(g, rectangle);
			Rectangle text = new Rectangle(rectangle.X + MARGIN_LEFT, rectangle.Y, rectangle.Width - MARGIN_LEFT, rectangle.Height);
			StringFormat sf = new StringFormat(StringFormat.GenericTypographic);
			sf.LineAlignment = StringAlignment.Center;
			using (Brush brush = new SolidBrush(textColor))
				g.DrawString(selectionString, Font, brush, text, sf);
			if (drawFocused)
				drawFocusRect(g, rectangle);
		}

		/// <summary>
		/// The instrument's picture, made when first dropped down (its layout is the calorimeter
		/// type's).
		/// </summary>
		protected override Control getDropDownControl()
		{
			// No panel can be built without a device, so the base class receives null.
			if (selectorPanel == null && device != null)
			{
				selector = new TAMAirCalorimeterSelector();
				selector.Init(device.GetCalorimeterType());
				selector.SelectionMode = selectionMode;
				// States and the initial selection are set before subscribing to SelectionChanged,
				// so setting them cannot call back into this control.
				UpdateCalorimeterStates();
				selector.setSelectedIndices(selectedIndices.ToArray());
				selector.SelectionChanged += new EventHandler(selector_SelectionChanged);
				Panel panel = new SingleControlDropDownMenu(selector);
				selector.Location = new Point(0, 0);
				panel.Width = selector.Width;
				panel.Height = selector.Bottom;
				selectorPanel = panel;
				selector.initDropDownToolTip();
			}
			return selectorPanel;
		}

		private void selector_SelectionChanged(object sender, EventArgs e)
		{
			if (isUpdatingSelector)
				return;
			setSelectedIndices(selector.getSelectedElements());
			// A single choice closes the drop-down.
			if (selectionMode == ElementSelectionMode.Single)
				dropDownDone();
		}

		#region IDisplayStateListener Members

		void IDisplayStateListener.OnShow()
		{
			try
			{
				UpdateCalorimeterStates();
				if (deviceCache != null)
				{
					// Subscribed while shown and removed in OnHide. A new delegate for the same
					// method compares equal, so the -= there removes this one.
					deviceCache.ChannelLockStateChanged += new EventHandler(deviceCache_Changed);
					deviceCache.PermissionsChanged += new EventHandler(deviceCache_Changed);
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
					deviceCache.ChannelLockStateChanged -= new EventHandler(deviceCache_Changed);
					deviceCache.PermissionsChanged -= new EventHandler(deviceCache_Changed);
				}
			}
			catch (Exception ex)
			{
				DeviceExceptionManager.OnHideFailed(ex);
			}
		}

		#endregion

		private void deviceCache_Changed(object sender, EventArgs e)
		{
			UpdateCalorimeterStates();
		}
	}
}
