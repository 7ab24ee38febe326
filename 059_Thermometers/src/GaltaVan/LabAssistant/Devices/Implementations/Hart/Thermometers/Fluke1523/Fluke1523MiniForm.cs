/*
 * Shows a borderless 128 by 80 panel with the current temperature and a small strip chart of a
 * Fluke 1523's temperature history. The constructor gets the device's cache and builds the
 * controls. Only when the cache reports that the device can be viewed does it create a
 * TablePlotter fed with the cached "temperature" table, drawn in red. Communication failures
 * during that setup are swallowed and other exceptions are rethrown. OnShow and OnHide start and
 * stop the plotter only if one exists.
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
	/// Summary description for Fluke1523MiniForm.
	/// </summary>
	public class Fluke1523MiniForm : System.Windows.Forms.Form, IValueProvider, GaltaVan.UI.IDisplayStateListener
	{
		/// <summary>
		/// Default time-axis range length handed to the plotter.
		/// </summary>
		private double TimeAxisRange = 3600;

		private Fluke1523Device device;
		private Fluke1523DeviceCache deviceCache;
		private System.ComponentModel.Container components;
		private System.Windows.Forms.Label label1;
		private GaltaVan.LabAssistant.UI.SubscriberLabel signalLabel;
		private GaltaVan.UI.Plots.PlotControl plotControl;

		private TablePlotter plotter;


		public Fluke1523MiniForm(Device device)
		{
			this.device = (Fluke1523Device)device;
			this.deviceCache = (Fluke1523DeviceCache) DeviceCacheManager.GetDeviceCache(device);

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// When the device cannot be viewed, no plotter is created and the field stays null;
			// OnShow and OnHide check for that.
			if (this.deviceCache.CanViewDevice() == false)
				return;
			
			try
			{
				this.signalLabel.ResetBackColor();

				this.plotter = new TablePlotter(this.plotControl, 
					PlotterOptions.None,
					TablePlotter.MiniPlotState);
				this.plotter.DefaultTimeAxisRangeLength = TimeAxisRange;

				// A DataSetException from reading the history goes to Unexpected.exception. The
				// plotter stays in place, but it has no entry.
				try
				{
					// create a temperature plotter
					TablePlotter.TablePlotEntry tablePlotEntry = 
						new TablePlotter.TablePlotEntry(this.deviceCache.GetHistory("temperature"), "time", "temperature");
					tablePlotEntry.Color = Color.Red;
					this.plotter.AddEntry(tablePlotEntry);
				}
				catch (DataSetException exc)
				{
					Unexpected.exception(exc);
				}

			}
			catch (System.Exception exc)
			{
				// Communication exceptions are swallowed so the form still opens. If one occurs
				// before the plotter is assigned, plotter stays null.
				if (ExceptionManager.IsCommunicationException(exc) == false)
					throw;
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


		#region IValueProvider members

		public Value GetValue(string path)
		{
			// An unknown path gives null without a value fetch, so the cache is not asked for
			// values the device lacks.
			if (deviceCache.HasValue(path) == false)
				return null;
			else
				return deviceCache.GetValue(path);
		}

		#endregion

		#region IDisplayStateListener members

		void GaltaVan.UI.IDisplayStateListener.OnShow()
		{
			// plotter is null when the device could not be viewed or setup failed before it was
			// assigned.
			if (this.plotter != null)
				this.plotter.Start();
		}

		void GaltaVan.UI.IDisplayStateListener.OnHide()
		{
			if (this.plotter != null)
				this.plotter.Stop();
		}

		#endregion


		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.plotControl = new GaltaVan.UI.Plots.PlotControl();
			this.signalLabel = new GaltaVan.LabAssistant.UI.SubscriberLabel();
			this.label1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// plotControl
			// 
			this.plotControl.BackColor = System.Drawing.Color.Black;
			this.plotControl.BorderStyle = GaltaVan.UI.ControlBorderStyle.None;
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
			this.plotControl.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.Stripchart;
			this.plotControl.PlotPartBackColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(64)), ((System.Byte)(64)));
			this.plotControl.Size = new System.Drawing.Size(124, 60);
			this.plotControl.TabIndex = 1;
			this.plotControl.TickTextColor = System.Drawing.Color.White;
			this.plotControl.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.Both;
			this.plotControl.ZoomRectColor = System.Drawing.Color.White;
			// 
			// signalLabel
			// 
			this.signalLabel.DataSetKey = "volatileData.publicData.currentTemperature";
			this.signalLabel.DefaultPrefix = null;
			this.signalLabel.Format = "#.00000 ";
			this.signalLabel.Location = new System.Drawing.Point(58, 2);
			this.signalLabel.Name = "signalLabel";
			this.signalLabel.ReadOnlyDefault = false;
			this.signalLabel.Size = new System.Drawing.Size(68, 14);
			this.signalLabel.Subscribe = true;
			this.signalLabel.TabIndex = 2;
			this.signalLabel.Text = "123.45679 ";
			this.signalLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
			this.signalLabel.Undefined = false;
			this.signalLabel.Value = 123.456789;
			this.signalLabel.ValueTransfer = ((GaltaVan.LabAssistant.UI.ValueTransfer)(-1));
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(0, 2);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(42, 14);
			this.label1.TabIndex = 0;
			this.label1.Text = "Temp:";
			// 
			// Fluke1523MiniForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(128, 80);
			this.Controls.Add(this.signalLabel);
			this.Controls.Add(this.plotControl);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "Fluke1523MiniForm";
			this.ShowInTaskbar = false;
			this.Text = "Fluke1523MiniForm";
			this.ResumeLayout(false);
		}

		#endregion
	}
}
