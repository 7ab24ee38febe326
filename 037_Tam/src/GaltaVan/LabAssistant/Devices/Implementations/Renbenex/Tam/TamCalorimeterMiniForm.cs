/*
 * Shows a calorimeter device's current signal in a small borderless form (128 by 80 pixels), as a
 * text label above a live time plot. The constructor casts the device and looks up its cache. It
 * then builds the designer controls and adds one plot entry, taken from the "signal" history under
 * the device's root reference. GetValue answers dataset-path lookups from that cache. The plotter
 * runs only between the OnShow and OnHide callbacks.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.IO;
using GaltaVan.Text;
using GaltaVan.IO.Ports;
using GaltaVan.Runtime;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.COM;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam
{
	/// <summary>
	/// Summary description for MiniForm.
	/// </summary>
  public class TamCalorimeterMiniForm : Form, IValueProvider, IDisplayStateListener
	{
		private TamCalorimeterDevice device;
	  private CalorimeterDeviceCache deviceCache;
    /// <summary>
    /// Time axis width given to the plotter in the constructor; 3600 seconds keeps the last hour in
    /// view.
    /// </summary>
    private double TIME_AXIS_RANGE = 3600.0; // seconds, 3600 sec. = 1 hour

	  // A plotter that shows a time plot of the signal.
    private TablePlotter plotter;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
    private Label label1;
    private SubscriberLabel signalLabel;
    private PlotControl plotControl;

		/// <summary>
		/// Initialization a form for displaying device state in compact mode.
		/// </summary>
		/// <param name="device">A device object.</param>
    public TamCalorimeterMiniForm(Device device)
		{
			// The cast throws if a device of another type is passed, so this form serves only this
			// device class.
			this.device = (TamCalorimeterDevice) device;
      deviceCache = (CalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache(this.device);

			// Must run before the plotter is created, since the plotter is handed plotControl,
			// which stays null until here.
			InitializeComponent();
      // Returns the label's background to the default value it would inherit, in place of any
      // value set in the designer.
      signalLabel.ResetBackColor();

      // Create the plotter.
      plotter = new TablePlotter(plotControl, PlotterOptions.DisableNothing, 
        TablePlotter.MiniPlotState);
      plotter.DefaultTimeAxisRangeLength = TIME_AXIS_RANGE;

      // Plot the device signal value.
      try
      {
        DeviceRootReference rootRef = DeviceRootReference.GetRootReference(device);

        const string historyKey = "signal";
        // The same localized name labels the rooted value and names the plot entry.
        string localizedName = deviceCache.GetHistoryLocalizedName(historyKey); // name given by the device
        GaltaVan.DataSets.RootedValue value = new GaltaVan.DataSets.RootedValue(rootRef, historyKey, localizedName);
        TablePlotter.TablePlotEntry tablePlotEntry = 
          TablePlotter.ExtractDefaultTablePlot(value, localizedName);
        plotter.AddEntry(tablePlotEntry);
      }
      catch (DataSetException ex)
      {
        // A dataset failure is reported, and the form is still built, just with no plot entry.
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

    #region IValueProvider members

    /// <summary>
    /// Get a value using a dataset path as key.
    /// </summary>
    /// <param name="path">The key (dataset path).</param>
    /// <returns>The value, or null if the value is not known.</returns>
    public Value GetValue(string path)
    {
      // Paths the cache does not hold yield null without calling the cache's GetValue.
      if(!deviceCache.HasValue(path))
      {
        return null;
      }

      return deviceCache.GetValue(path);
    }

    #endregion // #region IValueProvider members

    #region IDisplayStateListener Members

    /// <summary>
    /// Called when the component is about to be shown.
    /// </summary>
    void GaltaVan.UI.IDisplayStateListener.OnShow()
    {
      // The plot updates only while the form is shown.
      plotter.Start();
    }

    /// <summary>
    /// Called when the component is about to be hidden.
    /// </summary>
    void GaltaVan.UI.IDisplayStateListener.OnHide()
    {
      // Stopping on hide keeps the plotter from running for a form that is not visible.
      plotter.Stop();
    }

    #endregion // #region IDisplayStateListener Members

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
      this.signalLabel.Value = 0.000123456789;
      this.signalLabel.ValueTransfer = ((GaltaVan.LabAssistant.UI.ValueTransfer)(((((GaltaVan.LabAssistant.UI.ValueTransfer.CopyText | GaltaVan.LabAssistant.UI.ValueTransfer.PasteText) 
            | GaltaVan.LabAssistant.UI.ValueTransfer.CopyValue) 
            | GaltaVan.LabAssistant.UI.ValueTransfer.PasteValue) 
            | GaltaVan.LabAssistant.UI.ValueTransfer.Drop)));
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
      this.plotControl.MinorTickColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
      this.plotControl.Name = "plotControl";
      this.plotControl.PlotPartBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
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
  }
}
