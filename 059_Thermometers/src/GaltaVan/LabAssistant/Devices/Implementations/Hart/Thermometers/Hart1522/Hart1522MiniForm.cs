/*
 * Shows a Hart 1522 device's current temperature in a label and plots its temperature history in a
 * small borderless form. The constructor casts the given device, looks up its cache and builds the
 * controls. Only if that cache allows viewing does it create a TablePlotter bound to the cache's
 * "temperature" history, with "time" as the x column. The display-state callbacks start and stop
 * that plotter, and GetValue answers value requests from the same cache.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.UI.Plots;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;

namespace GaltaVan.LabAssistant.Devices.Implementations.Hart.Thermometers.Hart1522 {
   /// <summary>
   /// Summary description for MiniForm.
   /// </summary>
   public class Hart1522MiniForm : System.Windows.Forms.Form, IValueProvider, IDisplayStateListener {
      private Hart1522Device device;
      private Hart1522DeviceCache deviceCache;
      private TablePlotter plotter;

      // Adjust this number to grow or shrink the time axis.
      private double TimeAxisRange = 60*60*1;

      private System.ComponentModel.Container components = null;
      private System.Windows.Forms.Label label1;
      private GaltaVan.LabAssistant.UI.SubscriberLabel signalLabel;
      private GaltaVan.UI.Plots.PlotControl plotControl;

            
      
      public Hart1522MiniForm(Device device) {

         // The casts here and on the next line throw InvalidCastException if the device or its
         // registered cache has another type.
         this.device = (Hart1522Device) device;
         this.deviceCache = (Hart1522DeviceCache) DeviceCacheManager.GetDeviceCache(device);

         // Must run before the plot setup below, because it creates signalLabel and plotControl.
         InitializeComponent();

         // Only setup the plot if the device can be viewed.
         if (deviceCache.CanViewDevice()) {
            // Communication exceptions are swallowed so the form still opens without a plot, and
            // plotter may stay null; any other exception is rethrown with its stack intact.
            try {
               signalLabel.ResetBackColor();
               
               plotter = new TablePlotter(plotControl, 
                                          PlotterOptions.None,
                                          TablePlotter.MiniPlotState);
               // 60*60*1 evaluates to 3600; changing the last factor scales the axis.
               plotter.DefaultTimeAxisRangeLength = TimeAxisRange;
               try {
                  TablePlotter.TablePlotEntry entry;
                  entry =
                     new TablePlotter.TablePlotEntry(deviceCache.GetHistory("temperature"), 
                                                     "time", 
                                                     "temperature");
                  entry.Color = Color.Red;
                  plotter.AddEntry(entry);
               }
               catch (DataSetException e) {
                  // Reported but not rethrown, which leaves the plotter with no entry.
                  GaltaVan.Util.Unexpected.exception(e);                  
               }                           

            }
            catch(Exception e) {
               if (!ExceptionManager.IsCommunicationException(e)) {
                  throw;
               }
            }

         }
      }

      /// <summary>
      /// Clean up any resources being used.
      /// </summary>
      protected override void Dispose( bool disposing ) {
         if( disposing ) {
            if (components != null) 
               components.Dispose();
         }
         base.Dispose( disposing );
      }


      #region Handlers

      public Value GetValue(string path) {
         // Callers get null for unknown paths and must handle it.
         if (!deviceCache.HasValue(path))
            return null;
         return deviceCache.GetValue(path);
      }

      void IDisplayStateListener.OnShow() {
         // The null check covers views that are not permitted and setups that failed before the
         // plotter was assigned.
         if (plotter != null)
            plotter.Start();
      }

      void IDisplayStateListener.OnHide() {
         if (plotter != null)
            plotter.Stop();
      }

      #endregion

      #region Component Designer generated code
      /// <summary> 
      /// Required method for Designer support - do not modify 
      /// the contents of this method with the code editor.
      /// </summary>
      private void InitializeComponent() {
         this.plotControl = new GaltaVan.UI.Plots.PlotControl();
         this.signalLabel = new GaltaVan.LabAssistant.UI.SubscriberLabel();
         this.label1 = new System.Windows.Forms.Label();
         this.SuspendLayout();
         // 
         // plotControl
         // 
         this.plotControl.BackColor = System.Drawing.Color.Black;
         this.plotControl.DrawBoundingRect = false;
         this.plotControl.DrawTickTexts = false;
         this.plotControl.Location = new System.Drawing.Point(2, 18);
         this.plotControl.Name = "plotControl";
         this.plotControl.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.XY;
         this.plotControl.PlotPartBackColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(64)), ((System.Byte)(64)));
         this.plotControl.Size = new System.Drawing.Size(124, 60);
         this.plotControl.TabIndex = 1;
         this.plotControl.BorderStyle = GaltaVan.UI.ControlBorderStyle.None;
         this.plotControl.Cursor = System.Windows.Forms.Cursors.Cross;
         this.plotControl.MajorGridLineColor = System.Drawing.Color.Green;
         this.plotControl.MajorTickColor = System.Drawing.Color.White;
         this.plotControl.MinorGridLineColor = System.Drawing.Color.Green;
         this.plotControl.MinorTickColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
         this.plotControl.TickTextColor = System.Drawing.Color.White;
         this.plotControl.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.Both;
         this.plotControl.ZoomRectColor = System.Drawing.Color.White;
         this.plotControl.DrawAxisTexts = false;
         this.plotControl.BoundingRectColor = System.Drawing.Color.White;
         // 
         // signalLabel
         // 
         this.signalLabel.DefaultPrefix = null;
         this.signalLabel.ReadOnlyDefault = false;
         this.signalLabel.Format = "#.00000 ";
         this.signalLabel.Location = new System.Drawing.Point(58, 2);
         this.signalLabel.Name = "signalLabel";
         this.signalLabel.Size = new System.Drawing.Size(68, 14);
         this.signalLabel.TabIndex = 2;
         this.signalLabel.Text = "123.45679 ";
         this.signalLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
         this.signalLabel.Value = 123.456789;
         this.signalLabel.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.All;
         this.signalLabel.Subscribe = true;
         this.signalLabel.DataSetKey = "volatileData.publicData.currentTemperature";
         this.signalLabel.Undefined = false;
         // 
         // label1
         // 
         this.label1.Location = new System.Drawing.Point(0, 2);
         this.label1.Name = "label1";
         this.label1.Size = new System.Drawing.Size(42, 14);
         this.label1.TabIndex = 0;
         this.label1.Text = "Temp:";
         // 
         // Hart1522MiniForm
         // 
         this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
         this.ClientSize = new System.Drawing.Size(128, 80);
         this.Controls.Add(this.signalLabel);
         this.Controls.Add(this.plotControl);
         this.Controls.Add(this.label1);
         this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
         this.Name = "Hart1522MiniForm";
         this.ShowInTaskbar = false;
         this.Text = "Hart1522MiniForm";
         this.ResumeLayout(false);

      }
      #endregion

   }
}
