/*
 * Lets the user pick one calorimeter channel, or several, in two linked controls: a clickable
 * picture of the calorimeters and either a checked drop-down list or a single-choice combo box.
 * InitSelector reads enables, lock states and access rights from the device cache to give each
 * channel a picture state and lists only the channels the user may open. Selection changes in
 * either control are copied to the other, and the changingSelection flag stops the copy from
 * echoing back. Between OnShow and OnHide the form listens for lock changes on the device and
 * rebuilds the selector on each one.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	/// <summary>
	/// Form for selecting one or more calorimeter channels.
	/// </summary>
	internal class MultiCalorimeterSelectorForm : System.Windows.Forms.Form, GaltaVan.UI.IDisplayStateListener
	{
		private MultiCalorimeterDevice device;
		private MultiCalorimeterDeviceCache deviceCache;
		private GaltaVan.LabAssistant.UI.DropDownCheckedListBox selectorCheckList;
		private System.Windows.Forms.ComboBox selectorList;
		private bool multiSelect = true;
		private bool isShown = false;
		/// <summary>
		/// True only while calorimeterSelector_selectionChanged is updating the list controls, so
		/// the list handlers skip pushing that change back to the picture.
		/// </summary>
		private bool changingSelection = false;
		private DeviceInterfaceLockType wantedLock;
		/// <summary>
		/// Zero-based channels that are never listed, even if enabled and viewable; null excludes
		/// none.
		/// </summary>
		private int[] excludeChannels;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = new System.ComponentModel.Container();
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;

		internal MultiCalSelector calorimeterSelector = null;

		internal MultiCalorimeterSelectorForm(MultiCalorimeterDevice device, bool multiSelect,
			DeviceInterfaceLockType wantedLock, int[] excludeChannels)
		{
			InitializeComponent();

			this.device = device;
			this.deviceCache = (MultiCalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache(device);
			this.multiSelect = multiSelect;
			this.wantedLock = wantedLock;
			this.excludeChannels = excludeChannels;

			selectorCheckList.Visible = multiSelect;
			selectorList.Visible = !multiSelect;
			// Must follow InitializeComponent, because InitSelector reads calorimeterSelector,
			// which InitializeComponent creates.
			InitSelector();
		}


		#region Implementation

		/// <summary>
		/// Linear scan of excludeChannels; returns false when the array is null or empty.
		/// </summary>
		private bool GetIsExcluded(int ch)
		{
			if(excludeChannels != null)
			{
				for(int i = 0; i < excludeChannels.Length; i++)
				{
					if(excludeChannels[i] == ch)
						return true;
				}
			}
			return false;
		}

		internal void InitSelector()
		{
			if(multiSelect)
			{
				selectorCheckList.BeginUpdate();
				selectorCheckList.Items.Clear();
			}
			else
			{
				selectorList.BeginUpdate();
				selectorList.Items.Clear();
				// Index 0 of the combo box is always the "None" entry with chIndex -1, so the
				// channel entries start at index 1.
				selectorList.Items.Add(new ListEntry(-1));
			}

			// Init selector
			// -------------
			GaltaVan.Util.ReaderWriterLockState[] chLockState = deviceCache.GetChannelLockStates();
			bool[] chCanView;
			if(this.wantedLock == DeviceInterfaceLockType.Write)
				chCanView = deviceCache.GetCanChangeChannelSettings();
			else
				chCanView = deviceCache.GetCanViewChannels();

			int numEl = this.calorimeterSelector.NumCalorimeters;
			bool[] enables = deviceCache.GetCalorimeterEnables();
			for(int i = 0; i < numEl; i++)
			{
				CalorimeterState s = CalorimeterState.NotInstalled;
				bool isLocked = false;
				bool canView = false;
				// Channels past the end of either cache array keep NotInstalled and canView false,
				// so they are drawn as not installed and are not listed.
				if(i < enables.Length && i < chCanView.Length)
				{
					isLocked = false;
					canView = chCanView[i];
					if(!enables[i])
					{
						s = CalorimeterState.NotInstalled;
					}
					else
					{
						if(GetIsExcluded(i))
						{
							canView = false;
						}
						// With Read wanted, a read-locked channel stays viewable but a
						// write-locked one does not; with Write wanted, any lock hides it.
						if(chLockState[i] != GaltaVan.Util.ReaderWriterLockState.NotLocked)
						{
							isLocked = true;
							if(this.wantedLock == DeviceInterfaceLockType.Write ||
								(this.wantedLock == DeviceInterfaceLockType.Read && chLockState[i] == GaltaVan.Util.ReaderWriterLockState.WriteLocked))
								canView = false;
						}
						// Example: enabled, not excluded, viewable, ReadLocked and Read wanted
						// gives Connected; the same channel with Write wanted gives Locked.
						if(canView)
							s = isLocked ? CalorimeterState.Connected : CalorimeterState.Valid;
						else
							s = isLocked ? CalorimeterState.Locked : CalorimeterState.Invalid;
					}
				}
				calorimeterSelector.SetCalorimeterState(i, s);
				if(canView)
				{
					if(multiSelect)
						selectorCheckList.Items.Add(new ListEntry(i));
					else
						selectorList.Items.Add(new ListEntry(i));
				}
			}
			if(multiSelect)
				selectorCheckList.EndUpdate();
			else
			{
				selectorList.EndUpdate();
				// Selecting index 0 raises SelectedIndexChanged, which clears the picture
				// selection to -1.
				selectorList.SelectedIndex = 0;
			}
		}

		void GaltaVan.UI.IDisplayStateListener.OnShow()
		{
			try
			{
				if(!isShown)
				{
					isShown = true;
					// The isShown check keeps repeated OnShow calls from adding the handler more
					// than once.
					device.LockStateChanged.AddMainThread(new DeviceLockStateEventHandler(LockStateChanged));
				}
			}
			catch(Exception ex)
			{
				DeviceExceptionManager.OnShowFailed(ex);
			}
		}

		void GaltaVan.UI.IDisplayStateListener.OnHide()
		{
			try
			{
				if(isShown)
				{
					isShown = false;
					device.LockStateChanged.Remove(new DeviceLockStateEventHandler(LockStateChanged));
				}
			}
			catch(Exception ex)
			{
				DeviceExceptionManager.OnHideFailed(ex);
			}
		}

		private void LockStateChanged(object source, GaltaVan.LabAssistant.Devices.DeviceLockStateEventArgs e)
		{
			// Lock events that arrive after OnHide do not rebuild the list.
			if(isShown)
				InitSelector();
		}

		private void calorimeterSelector_selectionChanged(object source, System.EventArgs e)
		{
			if(changingSelection)
				return;

			changingSelection = true;
			
			// Update the list selection
			int[] selEl = calorimeterSelector.getSelectedElements();
			if(multiSelect)
			{
				selectorCheckList.BeginUpdate();
				for(int c = 0; c < selectorCheckList.Items.Count; c++)
				{
					bool sel = false;
					ListEntry ce = (ListEntry)selectorCheckList.Items[c];
					for(int i = 0; i < selEl.Length; i++)
					{
						if(selEl[i] == ce.chIndex)
						{
							sel = true;
							break;
						}
					}
					selectorCheckList.SetItemChecked(c, sel);
				}
				selectorCheckList.EndUpdate();
			}
			else
			{
				int curEnt = 0;
				// The combo box can show only one channel, so zero or several selected elements
				// select "None" at index 0.
				if(selEl.Length == 1)
				{
					for(int c = 1; c < selectorList.Items.Count; c++)
					{
						ListEntry ce = (ListEntry)selectorList.Items[c];
						if(ce.chIndex == selEl[0])
						{
							curEnt = c;
						}
					}
				}
				selectorList.SelectedIndex = curEnt;
			}
			changingSelection = false;
		}

		private void selectorList_selectedIndexChanged(object source, System.EventArgs e)
		{
			if(changingSelection)
				return;
			ListEntry te = selectorList.SelectedItem as ListEntry;
			// A null SelectedItem sends -1, as the "None" entry does.
			calorimeterSelector.setSelectedElement(te != null ? te.chIndex : -1);
		}

		private void selectorCheckList_ItemCheck(object sender, System.Windows.Forms.ItemCheckEventArgs e)
		{
			if(changingSelection)
				return;
			// Collect selected calorimeters.

			GaltaVan.Util.IntVector selEl = new GaltaVan.Util.IntVector();
			for(int c = 0; c < selectorCheckList.Items.Count; c++)
			{
				bool sel = false;
				// The item being changed still holds its old check state during this event, so its
				// new state is read from e.NewValue.
				if(c == e.Index)
					sel = e.NewValue == CheckState.Checked;
				else
					sel = selectorCheckList.GetItemChecked(c);
				if(sel)
					selEl.Add(((ListEntry)selectorCheckList.Items[c]).chIndex);
			}
			calorimeterSelector.setSelectedIndices(selEl.ToArray());
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label2 = new System.Windows.Forms.Label();
			this.label3 = new System.Windows.Forms.Label();
			this.calorimeterSelector = new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.MultiCalSelector();
			this.selectorCheckList = new GaltaVan.LabAssistant.UI.DropDownCheckedListBox();
			this.selectorList = new System.Windows.Forms.ComboBox();
			this.SuspendLayout();
			// 
			// label2
			// 
			this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.label2.Location = new System.Drawing.Point(10, 10);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(274, 14);
			this.label2.TabIndex = 0;
			this.label2.Text = "Click in picture to choose calorimeter";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(10, 257);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(80, 18);
			this.label3.TabIndex = 1;
			this.label3.Text = "Calorimeter(s):";
			// 
			// calorimeterSelector
			// 
			this.calorimeterSelector.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.calorimeterSelector.BackColor = System.Drawing.Color.Gray;
			this.calorimeterSelector.Location = new System.Drawing.Point(6, 28);
			this.calorimeterSelector.Name = "calorimeterSelector";
			this.calorimeterSelector.Size = new System.Drawing.Size(322, 220);
			this.calorimeterSelector.SizeMode = GaltaVan.UI.ElementSelectorSizeMode.Auto;
			this.calorimeterSelector.TabIndex = 3;
			this.calorimeterSelector.SelectionChanged += new System.EventHandler(this.calorimeterSelector_selectionChanged);
			// 
			// selectorCheckList
			// 
			this.selectorCheckList.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.selectorCheckList.BackColor = System.Drawing.SystemColors.Window;
			this.selectorCheckList.BorderStyle = GaltaVan.UI.ControlBorderStyle.FixedSingle;
			this.selectorCheckList.Location = new System.Drawing.Point(92, 254);
			this.selectorCheckList.MergeNumericStrings = true;
			this.selectorCheckList.Name = "selectorCheckList";
			this.selectorCheckList.Size = new System.Drawing.Size(238, 21);
			this.selectorCheckList.TabIndex = 5;
			this.selectorCheckList.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.selectorCheckList_ItemCheck);
			// 
			// selectorList
			// 
			this.selectorList.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.selectorList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.selectorList.DropDownWidth = 241;
			this.selectorList.Location = new System.Drawing.Point(92, 254);
			this.selectorList.Name = "selectorList";
			this.selectorList.Size = new System.Drawing.Size(238, 21);
			this.selectorList.TabIndex = 6;
			this.selectorList.SelectedIndexChanged += new System.EventHandler(this.selectorList_selectedIndexChanged);
			// 
			// MultiCalorimeterSelectorForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(333, 280);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.selectorCheckList,
																		  this.calorimeterSelector,
																		  this.label3,
																		  this.label2,
																		  this.selectorList});
			this.Name = "MultiCalorimeterSelectorForm";
			this.Text = "MultiCalorimeterSelectorForm";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Class representing one entry in the list of channels.
		/// Stores zero-base channel index, and has ToString returning one-based channel index.
		/// </summary>
		private class ListEntry
		{
			internal int chIndex;
			internal ListEntry(int chIndex)
			{
				this.chIndex = chIndex;
			}
			public override string ToString()
			{
				// A negative index is the "None" entry; otherwise index 0 shows as "Ch 1".
				if(chIndex >= 0)
					return "Ch " + (chIndex + 1).ToString();
				else
					return "None";
			}
		}
	}
}
