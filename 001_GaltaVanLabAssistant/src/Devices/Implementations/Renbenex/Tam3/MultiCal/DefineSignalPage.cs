/*
 * Windows Forms page for a multi-calorimeter device: the user picks a calorimeter and sees its
 * board and AD assignment. The user can also toggle its enabled state, swap its signal with
 * another calorimeter, or open flash setup. updateCurrentAssignmentDefineSignal is the single
 * refresh routine, run at construction, on either selector's change, after a checkbox toggle, and
 * on the cache's CalorimeterAssigned and CalorimeterEnablesChanged events. Those two handlers are
 * subscribed in the constructor and removed in Dispose. The isSettingCheckBoxEnabled flag keeps
 * the refresh's own checkbox writes from being sent back to the device as user changes. A table
 * plotter draws into the embedded plot only between the display-state callbacks OnShow and OnHide,
 * and GetValue answers value lookups from the device cache.
 */
#region Using directives

using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using GaltaVan.UI.Design;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;

#endregion

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	/// <summary>
	/// Summary description for DefineSignalPage.
	/// </summary>
	public class DefineSignalPage : Form, IValueProvider, IDisplayStateListener
	{
		GaltaVan.LabAssistant.UI.Plots.TablePlotter defineSignalPlotter;
		private MultiCalorimeterDevice device;
		private MultiCalorimeterDeviceCache deviceCache;
		/// <summary>
		/// True only while the refresh is writing checkbox state; the CheckedChanged handler
		/// returns early then.
		/// </summary>
		private bool isSettingCheckBoxEnabled = false;

		/// <summary>
		/// InitializeComponent must run first because the following lines configure the
		/// designer-created selectors and plot.
		/// </summary>
		public DefineSignalPage(MultiCalorimeterDevice device)
		{
			this.device = device;
			// Required for Windows Form Designer support
			deviceCache = (MultiCalorimeterDeviceCache) 
				GaltaVan.LabAssistant.Devices.DeviceCacheManager.GetDeviceCache(device);
			InitializeComponent();

			defineSignalPlotSelector.MulticalorimeterDevice = device;
			calorimeterSelectorDefineSignal.MulticalorimeterDevice = device;
			calorimeterSelectorSwapWith.MulticalorimeterDevice = device;
			// Overrides the designer's true setting for this one selector only.
			calorimeterSelectorDefineSignal.DisableDisabledChannels = false;
			defineSignalPlotter = new GaltaVan.LabAssistant.UI.Plots.TablePlotter(
				defineSignalPlot, PlotterOptions.None, GaltaVan.LabAssistant.UI.Plots.TablePlotter.MiniPlotState);
			// Init default time axis range
			defineSignalPlotter.DefaultTimeAxisRangeLength = 600;
			addDefineSignalCurves();
			// Designer sets SelectedIndex to -1, so this first refresh clears the label and
			// disables the checkbox and swap controls.
			updateCurrentAssignmentDefineSignal();
			// Both subscriptions are undone in Dispose; removal with a new delegate works because
			// delegates with the same target and method compare equal.
			deviceCache.CalorimeterAssigned += new CalorimeterAssignmentEventHandler(this.Device_CalorimeterAssigned);
			deviceCache.CalorimeterEnablesChanged += new CalorimeterEnablesEventHandler(this.Device_CalorimeterEnablesChanged);
		}

		/// <summary>
		/// Determines wheter the specified calorimeter can be used, e.g. if the board and detector
		/// are properly set up.
		/// </summary>
		/// <param name="indexCalorimeter">The index of the calorimeter.</param>
		/// <returns>
		/// True if the calorimeter can be used, false otherwise.
		/// </returns>
		private bool IsValid(int indexCalorimeter)
		{
			int indexRPC = deviceCache.GetIndexRPC(indexCalorimeter);
			int indexChannel = deviceCache.GetBoard(indexCalorimeter) - 1;

			bool valid = indexRPC >= 0 && indexChannel >= 0;
			return valid;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// An error while unsubscribing is reported, and base.Dispose still runs afterwards.
			try
			{
				if( disposing ) 
				{
					deviceCache.CalorimeterAssigned -= new CalorimeterAssignmentEventHandler(this.Device_CalorimeterAssigned);
					deviceCache.CalorimeterEnablesChanged -= new CalorimeterEnablesEventHandler(this.Device_CalorimeterEnablesChanged);
					if (components != null) 
					{
						components.Dispose();
					}
				}
			}
			catch(Exception ex)
			{
				DeviceExceptionManager.DisposeFailed(ex);
			}
			base.Dispose( disposing );
		}

		#region IValueProvider Members

		public Value GetValue(string path)
		{
			// Unknown paths yield null instead of reaching the cache's GetValue.
			if (!deviceCache.HasValue(path))
				return null;
			return deviceCache.GetValue(path);
		}

		#endregion

		#region IDisplayStateListener Members

		void IDisplayStateListener.OnShow()
		{
			// The plotter runs only while the page is displayed.
			defineSignalPlotter.Start();
		}

		void IDisplayStateListener.OnHide()
		{
			defineSignalPlotter.Stop();
		}

		#endregion

		#region DefineSignal plotter code

		private void addDefineSignalCurves()
		{
		}

		#endregion

		private void updateCurrentAssignmentDefineSignal()
		{
			try
			{
				if (device == null)
				{
					return;
				}
				// Setting CheckState below can raise CheckedChanged, so the flag must be raised
				// before any checkbox write.
				isSettingCheckBoxEnabled = true;
				bool enableSwapButton = false;
				bool enableChannelSelectControl = false;
				int indexCalorimeter = calorimeterSelectorDefineSignal.SelectedIndex;
				if (indexCalorimeter >= 0)
				{
					int indexRPC = deviceCache.GetIndexRPC(indexCalorimeter);
					int indexChannel = deviceCache.GetBoard(indexCalorimeter) - 1;
					bool valid = indexRPC >= 0 && indexChannel >= 0;
					if (!valid)
					{
						labelBoardAndAD.Text = 
							LabAssistantResources.GetDefaultString("none");
						checkBoxEnabledDefineSignal.Enabled = false;
						checkBoxEnabledDefineSignal.CheckState = CheckState.Indeterminate;
					}
					else
					{
						// Both indices are shown one-based, e.g. RPC index 0 and board 5 give
						// "Board: 1 AD: 5".
						labelBoardAndAD.Text = "Board: " + (indexRPC+1) + " AD: " + (indexChannel+1);
						bool enabled = deviceCache.GetCalorimeterEnabled(indexCalorimeter);
						checkBoxEnabledDefineSignal.CheckState = enabled ? CheckState.Checked : CheckState.Unchecked;
						checkBoxEnabledDefineSignal.Enabled = true;
						enableChannelSelectControl = true;

						int indexOtherCalorimeter = calorimeterSelectorSwapWith.SelectedIndex;
						// Swapping needs a second, different selection that is itself valid;
						// otherwise the button stays disabled.
						if (indexOtherCalorimeter >= 0 && indexOtherCalorimeter != indexCalorimeter)
						{
							enableSwapButton = IsValid(indexOtherCalorimeter);
						}
					}
				}
				else
				{
					labelBoardAndAD.Text = "";
					checkBoxEnabledDefineSignal.Enabled = false;
					checkBoxEnabledDefineSignal.CheckState = CheckState.Indeterminate;
				}
				// Both enables are applied on every path, so an invalid or absent selection always
				// leaves swapping off.
				buttonSwap.Enabled = enableSwapButton;
				calorimeterSelectorSwapWith.Enabled = enableChannelSelectControl;
			}
			catch(Exception ex)
			{
				DeviceExceptionManager.UpdateFailed(ex);
			}
			finally
			{
				// Reset in finally so a failed refresh cannot leave user toggles permanently
				// ignored.
				isSettingCheckBoxEnabled = false;
			}
		}

		private void Device_CalorimeterAssigned(object source, CalorimeterAssignmentEventArgs e)
		{
			updateCurrentAssignmentDefineSignal();
		}

		private void Device_CalorimeterEnablesChanged(object source, CalorimeterEnablesEventArgs e)
		{
			updateCurrentAssignmentDefineSignal();
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.buttonSetupFlash = new System.Windows.Forms.Button();
            this.defineSignalPlotSelector = new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.MultiCalControl();
            this.calorimeterSelectorDefineSignal = new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.MultiCalControl();
            this.groupBox5 = new System.Windows.Forms.GroupBox();
            this.buttonSwap = new System.Windows.Forms.Button();
            this.label18 = new System.Windows.Forms.Label();
            this.calorimeterSelectorSwapWith = new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.MultiCalControl();
            this.checkBoxEnabledDefineSignal = new System.Windows.Forms.CheckBox();
            this.label17 = new System.Windows.Forms.Label();
            this.defineSignalPlot = new GaltaVan.UI.Plots.PlotControl();
            this.groupBox6 = new System.Windows.Forms.GroupBox();
            this.labelBoardAndAD = new System.Windows.Forms.Label();
            this.groupBox5.SuspendLayout();
            this.groupBox6.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonSetupFlash
            // 
            this.buttonSetupFlash.Location = new System.Drawing.Point(450, 18);
            this.buttonSetupFlash.Name = "buttonSetupFlash";
            this.buttonSetupFlash.Size = new System.Drawing.Size(78, 23);
            this.buttonSetupFlash.TabIndex = 15;
            this.buttonSetupFlash.Text = "Setup flash...";
            this.buttonSetupFlash.Click += new System.EventHandler(this.buttonSetupFlash_Click);
            // 
            // defineSignalPlotSelector
            // 
            this.defineSignalPlotSelector.SelectabilityCriterion = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.SelectabilityCriterion.Always;
            this.defineSignalPlotSelector.BackColor = System.Drawing.SystemColors.Window;
            this.defineSignalPlotSelector.BorderStyle = GaltaVan.UI.ControlBorderStyle.DropDown;
            this.defineSignalPlotSelector.DisableDisabledChannels = true;
            this.defineSignalPlotSelector.Location = new System.Drawing.Point(160, 128);
            this.defineSignalPlotSelector.Name = "defineSignalPlotSelector";
            this.defineSignalPlotSelector.SelectedIndex = -1;
            this.defineSignalPlotSelector.SelectionMode = GaltaVan.UI.ElementSelectionMode.MultiSimple;
            this.defineSignalPlotSelector.Size = new System.Drawing.Size(226, 21);
            this.defineSignalPlotSelector.TabIndex = 9;
            // 
            // calorimeterSelectorDefineSignal
            // 
            this.calorimeterSelectorDefineSignal.SelectabilityCriterion = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.SelectabilityCriterion.Always;
            this.calorimeterSelectorDefineSignal.BackColor = System.Drawing.SystemColors.Window;
            this.calorimeterSelectorDefineSignal.BorderStyle = GaltaVan.UI.ControlBorderStyle.DropDown;
            this.calorimeterSelectorDefineSignal.DisableDisabledChannels = true;
            this.calorimeterSelectorDefineSignal.Location = new System.Drawing.Point(90, 6);
            this.calorimeterSelectorDefineSignal.Name = "calorimeterSelectorDefineSignal";
            this.calorimeterSelectorDefineSignal.SelectedIndex = -1;
            this.calorimeterSelectorDefineSignal.SelectionMode = GaltaVan.UI.ElementSelectionMode.Single;
            this.calorimeterSelectorDefineSignal.Size = new System.Drawing.Size(74, 21);
            this.calorimeterSelectorDefineSignal.TabIndex = 8;
            this.calorimeterSelectorDefineSignal.Text = "defineS";
            this.calorimeterSelectorDefineSignal.SelectionChanged += new System.EventHandler(this.calorimeterSelectorDefineSignal_SelectionChanged);
            // 
            // groupBox5
            // 
            this.groupBox5.Controls.Add(this.buttonSwap);
            this.groupBox5.Controls.Add(this.label18);
            this.groupBox5.Controls.Add(this.calorimeterSelectorSwapWith);
            this.groupBox5.Location = new System.Drawing.Point(88, 58);
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.Size = new System.Drawing.Size(214, 56);
            this.groupBox5.TabIndex = 13;
            this.groupBox5.TabStop = false;
            this.groupBox5.Text = "Swap calorimeter signal with";
            // 
            // buttonSwap
            // 
            this.buttonSwap.Location = new System.Drawing.Point(152, 20);
            this.buttonSwap.Name = "buttonSwap";
            this.buttonSwap.Size = new System.Drawing.Size(48, 23);
            this.buttonSwap.TabIndex = 2;
            this.buttonSwap.Text = "Swap";
            this.buttonSwap.Click += new System.EventHandler(this.buttonSwap_Click);
            // 
            // label18
            // 
            this.label18.Location = new System.Drawing.Point(8, 24);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(64, 14);
            this.label18.TabIndex = 1;
            this.label18.Text = "Calorimeter";
            // 
            // calorimeterSelectorSwapWith
            // 
            this.calorimeterSelectorSwapWith.SelectabilityCriterion = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.SelectabilityCriterion.Always;
            this.calorimeterSelectorSwapWith.BackColor = System.Drawing.SystemColors.Window;
            this.calorimeterSelectorSwapWith.BorderStyle = GaltaVan.UI.ControlBorderStyle.DropDown;
            this.calorimeterSelectorSwapWith.DisableDisabledChannels = true;
            this.calorimeterSelectorSwapWith.Location = new System.Drawing.Point(72, 20);
            this.calorimeterSelectorSwapWith.Name = "calorimeterSelectorSwapWith";
            this.calorimeterSelectorSwapWith.SelectedIndex = -1;
            this.calorimeterSelectorSwapWith.SelectionMode = GaltaVan.UI.ElementSelectionMode.Single;
            this.calorimeterSelectorSwapWith.Size = new System.Drawing.Size(74, 21);
            this.calorimeterSelectorSwapWith.TabIndex = 0;
            this.calorimeterSelectorSwapWith.Text = "multiCalControl1";
            this.calorimeterSelectorSwapWith.SelectionChanged += new System.EventHandler(this.calorimeterSelectorDefineSignal_SelectionChanged);
            // 
            // checkBoxEnabledDefineSignal
            // 
            this.checkBoxEnabledDefineSignal.Location = new System.Drawing.Point(92, 32);
            this.checkBoxEnabledDefineSignal.Name = "checkBoxEnabledDefineSignal";
            this.checkBoxEnabledDefineSignal.Size = new System.Drawing.Size(100, 23);
            this.checkBoxEnabledDefineSignal.TabIndex = 12;
            this.checkBoxEnabledDefineSignal.Text = "Enabled";
            this.checkBoxEnabledDefineSignal.CheckedChanged += new System.EventHandler(this.checkBoxEnabledDefineSignal_CheckedChanged);
            // 
            // label17
            // 
            this.label17.Location = new System.Drawing.Point(12, 132);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(156, 14);
            this.label17.TabIndex = 10;
            this.label17.Text = "Choose calorimeters to view:";
            // 
            // defineSignalPlot
            // 
            this.defineSignalPlot.BackColor = System.Drawing.Color.Black;
            this.defineSignalPlot.BoundingRectColor = System.Drawing.Color.White;
            this.defineSignalPlot.Cursor = System.Windows.Forms.Cursors.Cross;
            this.defineSignalPlot.Location = new System.Drawing.Point(8, 152);
            this.defineSignalPlot.MajorGridLineColor = System.Drawing.Color.Green;
            this.defineSignalPlot.MajorTickColor = System.Drawing.Color.White;
            this.defineSignalPlot.MinorGridLineColor = System.Drawing.Color.Green;
            this.defineSignalPlot.MinorTickColor = System.Drawing.Color.White;
            this.defineSignalPlot.Name = "defineSignalPlot";
            this.defineSignalPlot.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.Zoom;
            this.defineSignalPlot.PlotPartBackColor = System.Drawing.Color.FromArgb(((byte)(0)), ((byte)(64)), ((byte)(64)));
            this.defineSignalPlot.Size = new System.Drawing.Size(522, 182);
            this.defineSignalPlot.TabIndex = 11;
            this.defineSignalPlot.TickTextColor = System.Drawing.Color.White;
            this.defineSignalPlot.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.YX;
            this.defineSignalPlot.ZoomRectColor = System.Drawing.Color.White;
            // 
            // groupBox6
            // 
            this.groupBox6.Controls.Add(this.labelBoardAndAD);
            this.groupBox6.Location = new System.Drawing.Point(10, 10);
            this.groupBox6.Name = "groupBox6";
            this.groupBox6.Size = new System.Drawing.Size(374, 114);
            this.groupBox6.TabIndex = 14;
            this.groupBox6.TabStop = false;
            this.groupBox6.Text = "Calorimeter:";
            // 
            // labelBoardAndAD
            // 
            this.labelBoardAndAD.Location = new System.Drawing.Point(158, 0);
            this.labelBoardAndAD.Name = "labelBoardAndAD";
            this.labelBoardAndAD.Size = new System.Drawing.Size(90, 13);
            this.labelBoardAndAD.TabIndex = 0;
            this.labelBoardAndAD.Text = "Board: 1, AD: 5";
            // 
            // DefineSignalPage
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(756, 498);
            this.Controls.Add(this.buttonSetupFlash);
            this.Controls.Add(this.defineSignalPlotSelector);
            this.Controls.Add(this.calorimeterSelectorDefineSignal);
            this.Controls.Add(this.groupBox5);
            this.Controls.Add(this.checkBoxEnabledDefineSignal);
            this.Controls.Add(this.label17);
            this.Controls.Add(this.defineSignalPlot);
            this.Controls.Add(this.groupBox6);
            this.Name = "DefineSignalPage";
            this.Text = "DefineSignalPage";
            this.groupBox5.ResumeLayout(false);
            this.groupBox6.ResumeLayout(false);
            this.ResumeLayout(false);
		}
		#endregion

		private void buttonSetupFlash_Click(object sender, System.EventArgs e)
		{
			Form form = new FlashSetupForm(device);
			form.ShowDialog(BaseUIProvider.MainForm);
		}

		private void buttonSwap_Click(object sender, System.EventArgs e)
		{
			try
			{
				int index0 = calorimeterSelectorDefineSignal.SelectedIndex;
				int index1 = calorimeterSelectorSwapWith.SelectedIndex;
				// Swapping requires two distinct selections; otherwise nothing happens.
				if (index0 < 0 || index1 < 0 || index0 == index1)
				{
					return;
				}
				calorimeterSelectorSwapWith.setSelectedIndices(new int[0]);
				device.SwapCalorimeters(index0, index1);
			}
			catch(Exception ex)
			{
				DeviceExceptionManager.ActionFailed(ex);
			}
		}

		private MultiCalControl defineSignalPlotSelector;
		private MultiCalControl calorimeterSelectorDefineSignal;
		private System.Windows.Forms.GroupBox groupBox5;
		private System.Windows.Forms.Button buttonSwap;
		private System.Windows.Forms.Label label18;
		private MultiCalControl calorimeterSelectorSwapWith;
		private System.Windows.Forms.CheckBox checkBoxEnabledDefineSignal;
		private System.Windows.Forms.Label label17;
		private PlotControl defineSignalPlot;
		private System.Windows.Forms.GroupBox groupBox6;
		private System.Windows.Forms.Label labelBoardAndAD;
		private System.Windows.Forms.Button buttonSetupFlash;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		private void checkBoxEnabledDefineSignal_CheckedChanged(object sender, System.EventArgs e)
		{
			try
			{
				if (device == null)
				{
					return;
				}
				// Ignores changes made by the refresh itself, so only user clicks reach the
				// device.
				if (isSettingCheckBoxEnabled)
				{
					return;
				}
				int index = calorimeterSelectorDefineSignal.SelectedIndex;
				if (index >= 0)
				{
					bool value = checkBoxEnabledDefineSignal.Checked;
					device.SetCalorimeterEnabled(index, value);
				}
			}
			catch(Exception ex)
			{
				DeviceExceptionManager.ActionFailed(ex);
			}
			// Runs even after a failed device call, so the checkbox is rewritten from the cache's
			// enabled state.
			updateCurrentAssignmentDefineSignal();
		}

		private void calorimeterSelectorDefineSignal_SelectionChanged(object sender, System.EventArgs e)
		{
			// Both selectors are wired to this handler, since the swap button depends on both
			// selections.
			updateCurrentAssignmentDefineSignal();
		}
	}
}
