/*
 * A small borderless form that shows the calorimeter's current signal in a subscribed label and
 * plots its signal history in a mini plot. The constructor gets the device's shared cache from
 * DeviceCacheManager and builds the controls. It then adds a plot entry for the "signal" history,
 * labelled with the localized name taken from that cache. The form also answers data lookups
 * through the cache as an IValueProvider, and the plotter runs only while the display-state
 * listener reports the form as shown.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Generic;
using GaltaVan.LabAssistant.Devices.Compatibility;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	/// <summary>
	/// Summary description for TAM3CalorimeterMiniForm.
	/// </summary>
	public class TAM3CalorimeterMiniForm : System.Windows.Forms.Form, GaltaVan.DataSets.IValueProvider, GaltaVan.UI.IDisplayStateListener
	{
		private System.Windows.Forms.Label label1;
		private GaltaVan.UI.Plots.PlotControl plotControl;
		private GaltaVan.LabAssistant.UI.SubscriberLabel signalLabel;

		private TAM3CalorimeterDevice device;
		private CalorimeterDeviceCache deviceCache;
        
		private double TIME_AXIS_RANGE = 3600;

		private GaltaVan.LabAssistant.UI.Plots.TablePlotter plotter;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

        public TAM3CalorimeterMiniForm(GaltaVan.LabAssistant.Devices.Device device)
		{
			this.device = (TAM3CalorimeterDevice)device;
			// The cast assumes the manager returns a CalorimeterDeviceCache for this device; a
			// cache of another type would throw InvalidCastException here.
			deviceCache = (CalorimeterDeviceCache)GaltaVan.LabAssistant.Devices.DeviceCacheManager.GetDeviceCache(this.device);

			InitializeComponent();

			this.signalLabel.ResetBackColor();

			plotter = new TablePlotter(this.plotControl, 
				0,
				TablePlotter.MiniPlotState);

			plotter.DefaultTimeAxisRangeLength = TIME_AXIS_RANGE;

			try
			{
				GaltaVan.LabAssistant.Devices.DeviceRootReference root = DeviceRootReference.GetRootReference(device);

				string signalHistoryPath = "signal";
				string signalHistoryLocName = deviceCache.GetHistoryLocalizedName(signalHistoryPath);


				GaltaVan.DataSets.RootedValue signalHistoryRVal =
					new GaltaVan.DataSets.RootedValue(root, signalHistoryPath, signalHistoryLocName);


				TablePlotter.TablePlotEntry signalPlotEntry = 
					TablePlotter.ExtractDefaultTablePlot(signalHistoryRVal, signalHistoryLocName);

				plotter.AddEntry(signalPlotEntry);

			}
			catch (DataSetException ex)
			{
				// If building the signal plot fails, the error is reported and the form still
				// opens, just without a plot entry.
				Unexpected.exception(ex);
			}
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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.signalLabel = new GaltaVan.LabAssistant.UI.SubscriberLabel();
			this.plotControl = new GaltaVan.UI.Plots.PlotControl();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(4, 2);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(44, 14);
			this.label1.TabIndex = 0;
			this.label1.Text = "Signal:";
			// 
			// signalLabel
			// 
			this.signalLabel.DataSetKey = "volatileData.publicData.currentSignal";
			this.signalLabel.DefaultPrefix = "µ";
			this.signalLabel.Format = "000000. p";
			this.signalLabel.Location = new System.Drawing.Point(46, 2);
			this.signalLabel.MaxPrecision = 9;
			this.signalLabel.Name = "signalLabel";
			this.signalLabel.Size = new System.Drawing.Size(74, 14);
			this.signalLabel.Subscribe = true;
			this.signalLabel.TabIndex = 2;
			this.signalLabel.Text = "123 µ";
			this.signalLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.signalLabel.Undefined = false;
			this.signalLabel.Value = (double)1.23456789000000E-04;
			this.signalLabel.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.All;
			// 
			// plotControl
			// 
			this.plotControl.BackColor = System.Drawing.Color.Black;
			this.plotControl.BorderStyle = GaltaVan.UI.ControlBorderStyle.FixedSingle;
			this.plotControl.BoundingRectColor = System.Drawing.Color.White;
			this.plotControl.Cursor = System.Windows.Forms.Cursors.Cross;
			this.plotControl.DrawAxisTexts = false;
			this.plotControl.DrawBoundingRect = false;
			this.plotControl.DrawTickTexts = false;
			this.plotControl.Location = new System.Drawing.Point(2, 18);
			this.plotControl.MajorGridLineColor = System.Drawing.Color.Green;
			this.plotControl.MajorTickColor = System.Drawing.Color.White;
			this.plotControl.MinorGridLineColor = System.Drawing.Color.Green;
			this.plotControl.MinorTickColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(64)), ((System.Byte)(64)));
			this.plotControl.Name = "plotControl";
			this.plotControl.PlotPartBackColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(64)), ((System.Byte)(64)));
			this.plotControl.Size = new System.Drawing.Size(124, 60);
			this.plotControl.TabIndex = 1;
			this.plotControl.Text = "plotControl";
			this.plotControl.TickTextColor = System.Drawing.Color.White;
			this.plotControl.ZoomRectColor = System.Drawing.Color.White;
			// 
			// TAM3CalorimeterMiniForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(128, 80);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.signalLabel,
                                                                          this.plotControl,
                                                                          this.label1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "TAM3CalorimeterMiniForm";
			this.ShowInTaskbar = false;
			this.Text = "TAM2CalorimeterMiniForm";
			this.ResumeLayout(false);

		}
		#endregion

		public GaltaVan.DataSets.Value GetValue(string path)
		{
			// Returns null when the cache reports the path absent; otherwise the value comes from
			// the cache, which fetches it from the device at most once.
			if(!deviceCache.HasValue(path))
				return null;

			return deviceCache.GetValue(path);
		}

		void GaltaVan.UI.IDisplayStateListener.OnShow()
		{
			// OnShow and OnHide pair Start with Stop, so the plotter runs only while the form is
			// shown.
			plotter.Start();
		}

		void GaltaVan.UI.IDisplayStateListener.OnHide()
		{
			plotter.Stop();
		}
	}
}
