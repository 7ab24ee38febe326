/*
 * Provides a window for one HP34970 device: the info tab plots every history held in the device
 * cache as a table, the scan settings tab sends the scan mode and trigger timer to the device, and
 * the channel tab shows a grid of the device's channels. The constructor looks up the device's
 * cache, builds the designer controls and then creates the plotter on the info page. OnShow
 * subscribes to the device's history-set event, rebuilds the plot entries and starts the plotter,
 * and OnHide removes the handler and stops the plotter. Each history-set change rebuilds the
 * entries and repaints the channel grid.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34970a
{
	public class HP34970ControlForm : Form, GaltaVan.UI.IDisplayStateListener, IValueProvider
	{
		#region State

		TablePlotter plotter;

		HP34970Device device;
		HP34970DeviceCache deviceCache;
		Subscriber subscriber;

		/// <summary>
		/// Guards OnShow and OnHide, so repeated calls of either one do nothing until the other has
		/// run.
		/// </summary>
		bool isShown;

		#endregion

		#region Controls

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.TabPage infoPage;
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.TabPage tabPage2;
		private System.Windows.Forms.TabPage tabPage3;
		private GaltaVan.UI.GridControl channelGrid;
		private GaltaVan.UI.TaggedRadioButton onlyScanInExperiment;
		private GaltaVan.UI.TaggedRadioButton alwaysScan;
		private GaltaVan.LabAssistant.UI.SubscriberGroup scanGroup;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.RadioButton radioButton3;
		private System.Windows.Forms.RadioButton radioButton4;
		private System.Windows.Forms.Label label1;
		private GaltaVan.LabAssistant.UI.SubscriberEdit trigTimer;
		private System.Windows.Forms.Button showDetailsButton;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.RadioButton radioButton6;
		private System.Windows.Forms.RadioButton radioButton5;
		private GaltaVan.LabAssistant.UI.SubscriberGroup subscriberGroup1;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit2;
		private System.Windows.Forms.GroupBox groupBox1;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton2;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton1;
		private System.Windows.Forms.Button setScanButton;
		private System.Windows.Forms.Button setTrigButton;
		#endregion

		public HP34970ControlForm(Device device)
		{
			// Both casts throw InvalidCastException if the device, or the cache registered for it,
			// is not of the HP34970 types.
			this.device = (HP34970Device)device;
			deviceCache = (HP34970DeviceCache)DeviceCacheManager.GetDeviceCache(device);

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			subscriber = new Subscriber(this);

			// The DefaultTablePlot flag is set on the state object that is then handed to the
			// plotter.
			PlotterState state = TablePlotter.DeviceViewerState;
			state.Flags |= PlotterStateFlags.DefaultTablePlot;

			// Must follow InitializeComponent, which creates infoPage; if it ran earlier, the
			// plotter would receive null.
			plotter = new TablePlotter(infoPage, PlotterElement.DefaultLogTable | PlotterElement.DefaultTablePlot, PlotterOptions.SortTables | PlotterOptions.TableControlEdit | PlotterOptions.DisplayHidden, state);
			channelGrid.setMatrix(new MultimeterChannelMatrix(this.device));
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		public Value GetValue(string path)
		{
			// A path the cache does not hold yields null instead of reaching GetValue.
			return deviceCache.HasValue(path) ? deviceCache.GetValue(path) : null;
		}

		void GaltaVan.UI.IDisplayStateListener.OnShow()
		{
			if (!isShown) {
				isShown = true;
				
				// Added only on the first show after a hide, so history changes rebuild plots only
				// while the form is visible.
				device.HistorySetChanged.AddMainThread(new System.EventHandler(this.Device_HistorySetChanged));
				
				// Entries are rebuilt before Start, so the plotter begins with the cache's current
				// histories.
				UpdateHistories();
				plotter.Start();
			}
		}

		void GaltaVan.UI.IDisplayStateListener.OnHide()
		{
			if (isShown) {
				isShown = false;
				device.HistorySetChanged.Remove(new System.EventHandler(this.Device_HistorySetChanged));
				plotter.Stop();
			}
		}

		private void UpdateHistories()
		{
			// For each history key, the cache's localized name labels a RootedValue under the
			// device root, and a default table plot is taken from it. The finished array then
			// replaces the plotter's entries.
			DeviceRootReference root = DeviceRootReference.GetRootReference(device);
			string[] keys = deviceCache.GetHistoryKeys();

			// A DataSetException on any key abandons the whole rebuild before SetEntries, so the
			// previous entries stay and the error goes to Unexpected.exception.
			try {
				List<TablePlotter.TablePlotEntry> plots = new List<TablePlotter.TablePlotEntry>();
				for (int i = 0; i < keys.Length; ++i) {
					string key = keys[i];
					deviceCache.GetHistory(key);
					string keyLoc = deviceCache.GetHistoryLocalizedName(key);
					RootedValue value = new RootedValue(root, key, keyLoc);
					TablePlotter.TablePlotEntry plot = TablePlotter.ExtractDefaultTablePlot(value, keyLoc);
					plots.Add(plot);
				}
				plotter.SetEntries(plots.ToArray(), true);
			} catch (DataSetException e) {
				Unexpected.exception(e);
			}
		}

		private void Device_HistorySetChanged(object source, EventArgs e)
		{
			UpdateHistories();
			channelGrid.Invalidate();
		}

		private sealed class Subscriber : GaltaVan.DataSets.ValueSubscriber, GaltaVan.Util.IEventListener
		{
			private HP34970ControlForm owner;

			internal Subscriber(HP34970ControlForm owner)
			{
				this.owner = owner;
			}

			public void initialValue(Value value)
			{
			}

			public void valueChanging(Value value)
			{
			}

			public void valueChanged(Value value, ValueChange change, AbsTime time)
			{
			}

			public void valueChangedWriteLocked(Value value, ValueChange change, AbsTime time)
			{
			}
		}
		private void showDetailsButton_click(object source, EventArgs e)
		{
			GridControl.CellReference pos = channelGrid.getSelectedCellPosition();
			// The selected row is taken as the channel index. With 20 channels, only rows 0 to 19
			// open the dialog, and an invalid selection or row 20 does nothing.
			if (pos.Valid && pos.Y >= 0 && pos.Y < device.NumChannels) {
				ChannelDefinitionForm form = new ChannelDefinitionForm(device, pos.Y);
				BaseUIProvider.ShowDialog(form);
			}
		}

		private void setScanButton_click(object source, EventArgs e)
		{
			try {
				// The tag 1 "Always scan" button decides the mode, and the scan restarts so the
				// device uses it. If the set throws, the restart is skipped and the error is
				// reported.
				device.SetScanAlways(alwaysScan.Checked);
				device.RestartScan();
			} catch (Exception err) {
				Unexpected.exception(err);
			}
		}

		private void setTrigButton_click(object source, EventArgs e)
		{
			try {
				// The restart applies the new timer. An RPCException from either call ends the
				// handler without a report, and other exception types propagate.
				device.SetTrigTimer(trigTimer.Value);
				device.RestartScan();
			} catch (GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException) {
			}
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.infoPage = new System.Windows.Forms.TabPage();
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.tabPage3 = new System.Windows.Forms.TabPage();
			this.setTrigButton = new System.Windows.Forms.Button();
			this.setScanButton = new System.Windows.Forms.Button();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.radioButton6 = new System.Windows.Forms.RadioButton();
			this.radioButton5 = new System.Windows.Forms.RadioButton();
			this.label2 = new System.Windows.Forms.Label();
			this.subscriberEdit2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.subscriberGroup1 = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.taggedRadioButton2 = new GaltaVan.UI.TaggedRadioButton();
			this.taggedRadioButton1 = new GaltaVan.UI.TaggedRadioButton();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.trigTimer = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label1 = new System.Windows.Forms.Label();
			this.radioButton4 = new System.Windows.Forms.RadioButton();
			this.radioButton3 = new System.Windows.Forms.RadioButton();
			this.scanGroup = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.onlyScanInExperiment = new GaltaVan.UI.TaggedRadioButton();
			this.alwaysScan = new GaltaVan.UI.TaggedRadioButton();
			this.tabPage2 = new System.Windows.Forms.TabPage();
			this.showDetailsButton = new System.Windows.Forms.Button();
			this.channelGrid = new GaltaVan.UI.GridControl();
			this.tabControl1.SuspendLayout();
			this.tabPage3.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.subscriberGroup1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.scanGroup.SuspendLayout();
			this.tabPage2.SuspendLayout();
			this.SuspendLayout();
			// 
			// infoPage
			// 
			this.infoPage.Location = new System.Drawing.Point(4, 22);
			this.infoPage.Name = "infoPage";
			this.infoPage.Size = new System.Drawing.Size(651, 396);
			this.infoPage.TabIndex = 0;
			this.infoPage.Text = "Info";
			// 
			// tabControl1
			// 
			this.tabControl1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					  this.infoPage,
																					  this.tabPage3,
																					  this.tabPage2});
			this.tabControl1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.Size = new System.Drawing.Size(659, 422);
			this.tabControl1.TabIndex = 0;
			this.tabControl1.Text = "tabControl1";
			// 
			// tabPage3
			// 
			this.tabPage3.Controls.AddRange(new System.Windows.Forms.Control[] {
																				   this.setTrigButton,
																				   this.setScanButton,
																				   this.groupBox1,
																				   this.subscriberGroup1,
																				   this.groupBox2,
																				   this.scanGroup});
			this.tabPage3.Location = new System.Drawing.Point(4, 22);
			this.tabPage3.Name = "tabPage3";
			this.tabPage3.Size = new System.Drawing.Size(651, 396);
			this.tabPage3.TabIndex = 1;
			this.tabPage3.Text = "Scan settings";
			// 
			// setTrigButton
			// 
			this.setTrigButton.Location = new System.Drawing.Point(266, 140);
			this.setTrigButton.Name = "setTrigButton";
			this.setTrigButton.Size = new System.Drawing.Size(38, 23);
			this.setTrigButton.TabIndex = 4;
			this.setTrigButton.Text = "->";
			this.setTrigButton.Click += new System.EventHandler(this.setTrigButton_click);
			// 
			// setScanButton
			// 
			this.setScanButton.Location = new System.Drawing.Point(266, 50);
			this.setScanButton.Name = "setScanButton";
			this.setScanButton.Size = new System.Drawing.Size(38, 23);
			this.setScanButton.TabIndex = 5;
			this.setScanButton.Text = "->";
			this.setScanButton.Click += new System.EventHandler(this.setScanButton_click);
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.radioButton6,
																					this.radioButton5,
																					this.label2,
																					this.subscriberEdit2});
			this.groupBox1.Location = new System.Drawing.Point(316, 100);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(244, 102);
			this.groupBox1.TabIndex = 1;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Current scan trigger";
			// 
			// radioButton6
			// 
			this.radioButton6.Checked = true;
			this.radioButton6.Location = new System.Drawing.Point(12, 22);
			this.radioButton6.Name = "radioButton6";
			this.radioButton6.Size = new System.Drawing.Size(68, 23);
			this.radioButton6.TabIndex = 0;
			this.radioButton6.TabStop = true;
			this.radioButton6.Text = "Timer";
			// 
			// radioButton5
			// 
			this.radioButton5.Enabled = false;
			this.radioButton5.Location = new System.Drawing.Point(12, 68);
			this.radioButton5.Name = "radioButton5";
			this.radioButton5.Size = new System.Drawing.Size(74, 23);
			this.radioButton5.TabIndex = 1;
			this.radioButton5.Text = "External";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(28, 46);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(58, 14);
			this.label2.TabIndex = 2;
			this.label2.Text = "Trig every:";
			// 
			// subscriberEdit2
			// 
			this.subscriberEdit2.DataSetKey = "persistentData.publicData.trigTimer";
			this.subscriberEdit2.Format = "#h #m #s";
			this.subscriberEdit2.Location = new System.Drawing.Point(94, 46);
			this.subscriberEdit2.Name = "subscriberEdit2";
			this.subscriberEdit2.ParsePrefix = false;
			this.subscriberEdit2.ParseRelativeTime = true;
			this.subscriberEdit2.ReadOnly = true;
			this.subscriberEdit2.Size = new System.Drawing.Size(100, 20);
			this.subscriberEdit2.Subscribe = true;
			this.subscriberEdit2.TabIndex = 3;
			this.subscriberEdit2.TabStop = false;
			// 
			// subscriberGroup1
			// 
			this.subscriberGroup1.Controls.AddRange(new System.Windows.Forms.Control[] {
																						   this.taggedRadioButton2,
																						   this.taggedRadioButton1});
			this.subscriberGroup1.DataSetKey = "persistentData.publicData.scanAlways";
			this.subscriberGroup1.Location = new System.Drawing.Point(316, 20);
			this.subscriberGroup1.Name = "subscriberGroup1";
			this.subscriberGroup1.Size = new System.Drawing.Size(244, 70);
			this.subscriberGroup1.Subscribe = true;
			this.subscriberGroup1.TabIndex = 0;
			this.subscriberGroup1.TabStop = false;
			this.subscriberGroup1.Text = "Current scanning";
			this.subscriberGroup1.Undefined = false;
			this.subscriberGroup1.Value = 0;
			// 
			// taggedRadioButton2
			// 
			this.taggedRadioButton2.Location = new System.Drawing.Point(10, 18);
			this.taggedRadioButton2.Name = "taggedRadioButton2";
			this.taggedRadioButton2.Size = new System.Drawing.Size(100, 23);
			this.taggedRadioButton2.TabIndex = 0;
			this.taggedRadioButton2.Tag = 1;
			this.taggedRadioButton2.Text = "Always scan";
			// 
			// taggedRadioButton1
			// 
			this.taggedRadioButton1.Location = new System.Drawing.Point(10, 40);
			this.taggedRadioButton1.Name = "taggedRadioButton1";
			this.taggedRadioButton1.Size = new System.Drawing.Size(226, 23);
			this.taggedRadioButton1.TabIndex = 1;
			this.taggedRadioButton1.Tag = 0;
			this.taggedRadioButton1.Text = "Only scan when used in an experiment";
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.trigTimer,
																					this.label1,
																					this.radioButton4,
																					this.radioButton3});
			this.groupBox2.Location = new System.Drawing.Point(12, 100);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(244, 102);
			this.groupBox2.TabIndex = 3;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Set scan trigger";
			// 
			// trigTimer
			// 
			this.trigTimer.DataSetKey = "persistentData.publicData.trigTimer";
			this.trigTimer.Format = "#h #m #s";
			this.trigTimer.Location = new System.Drawing.Point(94, 46);
			this.trigTimer.Name = "trigTimer";
			this.trigTimer.ParsePrefix = false;
			this.trigTimer.ParseRelativeTime = true;
			this.trigTimer.Size = new System.Drawing.Size(100, 20);
			this.trigTimer.TabIndex = 3;
			this.trigTimer.TabStop = false;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(28, 46);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(58, 14);
			this.label1.TabIndex = 2;
			this.label1.Text = "Trig every:";
			// 
			// radioButton4
			// 
			this.radioButton4.Enabled = false;
			this.radioButton4.Location = new System.Drawing.Point(12, 68);
			this.radioButton4.Name = "radioButton4";
			this.radioButton4.Size = new System.Drawing.Size(74, 23);
			this.radioButton4.TabIndex = 1;
			this.radioButton4.Text = "External";
			// 
			// radioButton3
			// 
			this.radioButton3.Checked = true;
			this.radioButton3.Location = new System.Drawing.Point(12, 22);
			this.radioButton3.Name = "radioButton3";
			this.radioButton3.Size = new System.Drawing.Size(68, 23);
			this.radioButton3.TabIndex = 0;
			this.radioButton3.TabStop = true;
			this.radioButton3.Text = "Timer";
			// 
			// scanGroup
			// 
			this.scanGroup.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.onlyScanInExperiment,
																					this.alwaysScan});
			this.scanGroup.DataSetKey = "persistentData.publicData.scanAlways";
			this.scanGroup.Location = new System.Drawing.Point(12, 20);
			this.scanGroup.Name = "scanGroup";
			this.scanGroup.Size = new System.Drawing.Size(244, 70);
			this.scanGroup.TabIndex = 2;
			this.scanGroup.TabStop = false;
			this.scanGroup.Text = "Set scanning";
			this.scanGroup.Undefined = false;
			this.scanGroup.Value = 0;
			// 
			// onlyScanInExperiment
			// 
			this.onlyScanInExperiment.Location = new System.Drawing.Point(10, 40);
			this.onlyScanInExperiment.Name = "onlyScanInExperiment";
			this.onlyScanInExperiment.Size = new System.Drawing.Size(228, 23);
			this.onlyScanInExperiment.TabIndex = 1;
			this.onlyScanInExperiment.Tag = 0;
			this.onlyScanInExperiment.Text = "Only scan when used in an experiment";
			// 
			// alwaysScan
			// 
			this.alwaysScan.Location = new System.Drawing.Point(10, 18);
			this.alwaysScan.Name = "alwaysScan";
			this.alwaysScan.Size = new System.Drawing.Size(100, 23);
			this.alwaysScan.TabIndex = 0;
			this.alwaysScan.Tag = 1;
			this.alwaysScan.Text = "Always scan";
			// 
			// tabPage2
			// 
			this.tabPage2.Controls.AddRange(new System.Windows.Forms.Control[] {
																				   this.showDetailsButton,
																				   this.channelGrid});
			this.tabPage2.Location = new System.Drawing.Point(4, 22);
			this.tabPage2.Name = "tabPage2";
			this.tabPage2.Size = new System.Drawing.Size(651, 396);
			this.tabPage2.TabIndex = 2;
			this.tabPage2.Text = "Channel definitions";
			// 
			// showDetailsButton
			// 
			this.showDetailsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.showDetailsButton.Location = new System.Drawing.Point(516, 368);
			this.showDetailsButton.Name = "showDetailsButton";
			this.showDetailsButton.Size = new System.Drawing.Size(128, 23);
			this.showDetailsButton.TabIndex = 1;
			this.showDetailsButton.Text = "Show channel details";
			this.showDetailsButton.Click += new System.EventHandler(this.showDetailsButton_click);
			// 
			// channelGrid
			// 
			this.channelGrid.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.channelGrid.DefaultColWidth = 100;
			this.channelGrid.Location = new System.Drawing.Point(10, 36);
			this.channelGrid.Name = "channelGrid";
			this.channelGrid.Size = new System.Drawing.Size(634, 327);
			this.channelGrid.TabIndex = 0;
			// 
			// HP34970ControlForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(659, 422);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.tabControl1});
			this.Name = "HP34970ControlForm";
			this.Text = "a";
			this.tabControl1.ResumeLayout(false);
			this.tabPage3.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.subscriberGroup1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.scanGroup.ResumeLayout(false);
			this.tabPage2.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
