/*
 * Shows a Fluke 1523 thermometer's current temperature in an edit field and its temperature
 * history on a large strip chart. The constructor casts the device, fetches its cache from
 * DeviceCacheManager, builds the controls, and then attaches a TablePlotter with one "temperature"
 * entry rooted at the device. The form passes itself to the plotter as its IValueProvider.
 * GetValue asks the cache whether a path exists before fetching it. OnShow and OnHide start and
 * stop the plotter, and isShown keeps repeated calls from acting twice.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.UI;
using GaltaVan.Util;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.UI.Plots;


namespace GaltaVan.LabAssistant.Devices.Implementations.Hart.Thermometers.Fluke1523
{
	/// <summary>
	/// Summary description for Fluke1523ControlForm.
	/// </summary>
	public class Fluke1523ControlForm : System.Windows.Forms.Form, IValueProvider, GaltaVan.UI.IDisplayStateListener
	{
		/// <summary>
		/// Default length of the time-axis range, applied to infoPlotter in the constructor.
		/// </summary>
		private const double TimeAxisRange = 3600;

		private Fluke1523Device device;
		private Fluke1523DeviceCache deviceCache;

		private TablePlotter infoPlotter;
		/// <summary>
		/// Records whether infoPlotter has been started, so OnShow and OnHide each act only on a
		/// change of state.
		/// </summary>
		private bool isShown;

		private GaltaVan.UI.Plots.PlotControl infoPlot;
		private System.Windows.Forms.Panel historyCheckboxesOwner;
		private System.Windows.Forms.Label label17;
		private GaltaVan.LabAssistant.UI.SubscriberEdit subscriberEdit1;
		private System.Windows.Forms.Label label1;
		private System.ComponentModel.Container components;



		public Fluke1523ControlForm(Device device)
		{
			// The cast throws InvalidCastException for any other device type. The cache is cast to
			// the Fluke-specific type because the form calls its HasValue, GetValue and
			// GetHistoryLocalizedName.
			this.device = (Fluke1523Device)device;
			this.deviceCache = (Fluke1523DeviceCache)DeviceCacheManager.GetDeviceCache(this.device);

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// This must come after InitializeComponent, because infoPlot is created there and is
			// null before it.
			this.infoPlotter = new TablePlotter(this.infoPlot, this, null,
				PlotterOptions.OptionsForDevice,
				TablePlotter.DeviceViewerState);
                                       
            this.infoPlotter.DefaultTimeAxisRangeLength = TimeAxisRange;

			// create a temperature plotter
			DeviceRootReference rootRef = DeviceRootReference.GetRootReference(device);
			string historyName = "temperature";
			// The localized name comes from the cache, so later lookups of "temperature" do not
			// query the device again. The same name labels both the rooted value and the plot
			// entry.
			string historyLocName = deviceCache.GetHistoryLocalizedName(historyName);
			RootedValue infoRoot = new RootedValue(rootRef, historyName, historyLocName);
			TablePlotter.TablePlotEntry tablePlotEntry = TablePlotter.ExtractDefaultTablePlot(infoRoot, historyLocName);
			this.infoPlotter.AddEntry(tablePlotEntry);
		}


		#region IValueProvider members

		public Value GetValue(string path)
		{
			// A path the device does not report yields null, so the cache's GetValue is only asked
			// for paths known to exist.
			if (deviceCache.HasValue(path) == false)
				return null;
			else
				return deviceCache.GetValue(path);
		}

		#endregion

		#region GaltaVan.UI.IDisplayStateListener members

		void GaltaVan.UI.IDisplayStateListener.OnShow()
		{
			try
			{
				// A second OnShow without an OnHide in between is ignored, so Start is not called
				// twice.
				if (this.isShown == false)
				{
					// isShown is set before Start. If Start throws, the form still counts as
					// shown, and the next OnHide will call Stop.
					this.isShown = true;
					this.infoPlotter.Start();
				}
			}
			catch (Exception exc)
			{
				// Failures are passed to DeviceExceptionManager instead of propagating to the
				// caller.
				DeviceExceptionManager.OnShowFailed(exc);
			}
		}

		void GaltaVan.UI.IDisplayStateListener.OnHide()
		{
			try
			{
				if (this.isShown == true)
				{
					this.isShown = false;
					this.infoPlotter.Stop();
				}
			}
			catch (Exception exc)
			{
				DeviceExceptionManager.OnHideFailed(exc);
			}
		}

		#endregion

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

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.infoPlot = new GaltaVan.UI.Plots.PlotControl();
			this.historyCheckboxesOwner = new System.Windows.Forms.Panel();
			this.label17 = new System.Windows.Forms.Label();
			this.subscriberEdit1 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label1 = new System.Windows.Forms.Label();
			this.historyCheckboxesOwner.SuspendLayout();
			this.SuspendLayout();
			// 
			// infoPlot
			// 
			this.infoPlot.AutoScaleX = false;
			this.infoPlot.AutoScaleY = false;
			this.infoPlot.BackColor = System.Drawing.Color.Black;
			this.infoPlot.BorderStyle = GaltaVan.UI.ControlBorderStyle.None;
			this.infoPlot.BoundingRectColor = System.Drawing.Color.White;
			this.infoPlot.Dock = System.Windows.Forms.DockStyle.Fill;
			this.infoPlot.HasHorizontalScroller = true;
			this.infoPlot.HasVerticalScroller = true;
			this.infoPlot.Location = new System.Drawing.Point(0, 36);
			this.infoPlot.MajorGridLineColor = System.Drawing.Color.Green;
			this.infoPlot.MajorTickColor = System.Drawing.Color.White;
			this.infoPlot.MinorGridLineColor = System.Drawing.Color.Green;
			this.infoPlot.MinorTickColor = System.Drawing.Color.White;
			this.infoPlot.Name = "infoPlot";
			this.infoPlot.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.Stripchart;
			this.infoPlot.Size = new System.Drawing.Size(828, 502);
			this.infoPlot.TabIndex = 2;
			this.infoPlot.TickTextColor = System.Drawing.Color.White;
			this.infoPlot.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.Both;
			this.infoPlot.ZoomRectColor = System.Drawing.Color.White;
			// 
			// historyCheckboxesOwner
			// 
			this.historyCheckboxesOwner.Controls.Add(this.label17);
			this.historyCheckboxesOwner.Controls.Add(this.subscriberEdit1);
			this.historyCheckboxesOwner.Controls.Add(this.label1);
			this.historyCheckboxesOwner.Dock = System.Windows.Forms.DockStyle.Top;
			this.historyCheckboxesOwner.Location = new System.Drawing.Point(0, 0);
			this.historyCheckboxesOwner.Name = "historyCheckboxesOwner";
			this.historyCheckboxesOwner.Size = new System.Drawing.Size(828, 36);
			this.historyCheckboxesOwner.TabIndex = 3;
			// 
			// label17
			// 
			this.label17.Location = new System.Drawing.Point(230, 12);
			this.label17.Name = "label17";
			this.label17.Size = new System.Drawing.Size(20, 16);
			this.label17.TabIndex = 2;
			this.label17.Text = "°C";
			// 
			// subscriberEdit1
			// 
			this.subscriberEdit1.AllowFocus = false;
			this.subscriberEdit1.DataSetKey = "volatileData.publicData.currentTemperature";
			this.subscriberEdit1.EditColor = System.Drawing.SystemColors.Info;
			this.subscriberEdit1.Format = "#.000";
			this.subscriberEdit1.Location = new System.Drawing.Point(124, 8);
			this.subscriberEdit1.Name = "subscriberEdit1";
			this.subscriberEdit1.ParsePrefix = false;
			this.subscriberEdit1.ReadOnlyDefault = false;
			this.subscriberEdit1.Size = new System.Drawing.Size(100, 20);
			this.subscriberEdit1.Subscribe = true;
			this.subscriberEdit1.TabIndex = 0;
			this.subscriberEdit1.TabStop = false;
			this.subscriberEdit1.WantReturn = true;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(10, 10);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(110, 14);
			this.label1.TabIndex = 1;
			this.label1.Text = "Current temperature:";
			// 
			// Fluke1523ControlForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(828, 538);
			this.Controls.Add(this.infoPlot);
			this.Controls.Add(this.historyCheckboxesOwner);
			this.Name = "Fluke1523ControlForm";
			this.Text = "Fluke1523ControlForm";
			this.historyCheckboxesOwner.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
