/*
 * A dialog for trimming two offsets per calorimeter on a multi-calorimeter device: a current
 * offset (iOffset, in A) and a voltage offset (uOffset, in V). The offsets array holds the working
 * values and is the shared state. Slider and edit handlers write to it, refresh the other control,
 * and send the pair to the device right away. Flash values are read through a one-entry cached
 * info string: the "i0"/"u0" keys are parsed at startup and on download, and rewritten on upload.
 * Raw heatflow for the selected calorimeter comes in through one event subscription and feeds a
 * rolling plot and a live value display.
 */
using System;
using System.Globalization;
using System.Threading;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.UI.Plots;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	public class TrimOffsetForm : TopLevelForm
	{
		const double I_SPAN = 87e-9;
		const double U_SPAN = 180e-6;
		/// <summary>
		/// Half-range of the sliders. The slider ends map to -SLIDER_I_SPAN and +SLIDER_I_SPAN, and
		/// values outside are pinned to the ends.
		/// </summary>
		const double SLIDER_I_SPAN = 20e-9;
		const double SLIDER_U_SPAN = 20e-6;
		
		/// <summary>
		/// Single-entry cache of the flash info string, valid only for indexCachedCalInfo. Setting
		/// that index to -1 forces the next getCalInfo to read from the device again.
		/// </summary>
		string cachedCalInfo;
		int indexCachedCalInfo = -1;
		bool isActive;

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox editCalorimeterIndex;
		private System.Windows.Forms.TrackBar trackUOffset;
		private System.Windows.Forms.TrackBar trackIOffset;
		internal GaltaVan.UI.FormattedEdit editIOffset;
		internal GaltaVan.UI.FormattedEdit editUOffset;
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components;
		private MultiCalorimeterDevice device;
		private MultiCalorimeterDeviceCache deviceCache;
		/// <summary>
		/// Zero-based selected calorimeter. The value -1, or any out-of-range value, means none is
		/// selected, and every handler then does nothing.
		/// </summary>
		private int indexCurrentCalorimeter;
		private System.Windows.Forms.Button button1;
		private Offsets [] offsets;
		/// <summary>
		/// Calorimeter whose RawDataReceived event this form is subscribed to, or -1 for none; at
		/// most one subscription exists at a time.
		/// </summary>
		private int indexCurrentSubscription = -1;
		private System.Windows.Forms.RadioButton radioDiff;
		private System.Windows.Forms.RadioButton radioA;
		private System.Windows.Forms.RadioButton radioB;
		private System.Windows.Forms.GroupBox groupSignal;
		private System.Windows.Forms.RadioButton radioShortCircuit;
		private GaltaVan.UI.Plots.PlotControl plot;
		private GaltaVan.LabAssistant.UI.SubscriberEdit staticCurrentSignal;
		private PlotArray plotArray = new PlotArray();
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label staticIndexRPC;
		private System.Windows.Forms.Label staticBoardId;
		private System.Windows.Forms.Label label7;
		private FloatValue currentSignal = new FloatValue(0.0);
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button buttonDownload;
		private System.Windows.Forms.Button buttonUpload;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.Label label10;
		internal GaltaVan.UI.FormattedEdit editFlashUOffset;
		internal GaltaVan.UI.FormattedEdit editFlashIOffset;
		private System.Windows.Forms.Label staticFlashInfo;

		public TrimOffsetForm(MultiCalorimeterDevice device)
		{
			this.device = device;

			// The array has to be sized before any handler runs, because every handler checks
			// indexes against offsets.Length.
			deviceCache = (MultiCalorimeterDeviceCache) DeviceCacheManager.GetDeviceCache(device);
			
			
			int numCalorimeters = deviceCache.GetNumCalorimeters();
			offsets = new Offsets[numCalorimeters];

			InitializeComponent();
			
			

			// indexCurrentCalorimeter is still 0 here, so the update and send calls that follow
			// act on the first calorimeter.
			DownloadAllFlashBiasData();

			updateInfoStatics();
			updateSliders();
			updateEdits();
			sendOffset();
			
			setSignalRadio(0);
			
			ScalarAxis plotTimeAxis = (ScalarAxis)plot.getAxes()[0];
			plotTimeAxis.setTypeNUnit("Time", "s", 16);
			plotTimeAxis.UnitType = GaltaVan.UI.Plots.AxisUnitType.TIME;

			ScalarAxis plotHFAxis = (ScalarAxis)plot.getAxes()[1];
			plotHFAxis.setTypeNUnit("Heatflow", "W", 0);
			plotHFAxis.UnitType = GaltaVan.UI.Plots.AxisUnitType.LINEAR;

			XYCurve curve = new XYCurve(plotTimeAxis, plotHFAxis, plotArray);
			plot.addPlotPart(curve);

			plotTimeAxis.setRange(new Range(0.0, 300));
			plot.setStandardAutoscaleX(StandardAutoscale.NONE);
			plot.setStandardAutoscaleY(StandardAutoscale.VISIBLE);

			SetSubstriptionIndex(0);
			isActive = true;

			// This assignment raises editCalorimeterIndex_TextChanged. The entry is one-based, so
			// "1" selects index 0 and re-runs the full selection refresh.
			editCalorimeterIndex.Text = "1";

			staticCurrentSignal.SetDataSetValue(currentSignal);
		}

		void stop()
		{
			// Cleared before unsubscribing, so any event still delivered is ignored.
			isActive = false;
			SetSubstriptionIndex(-1);
		}
		void SetSubstriptionIndex(int index)
		{
			// Re-subscribing to the same index is skipped, so the handler is never added twice.
			if (index == indexCurrentSubscription)
				return;

			if (indexCurrentSubscription >=0)
			{
				device.RawDataReceived
					[indexCurrentSubscription].Remove(
					new RawDataEventHandler(Device_RawDataReceived)
					);
				indexCurrentSubscription = -1;
			}

			if ( index >= 0 && index < offsets.Length)
			{
				indexCurrentSubscription = index;
				device.RawDataReceived
					[indexCurrentSubscription].AddMainThread(
					new RawDataEventHandler(Device_RawDataReceived)
					);
			}
		}

		static string BiasToFlashString( double value )
		{
			// Invariant culture keeps the decimal separator in the flash string the same on every
			// locale.
			return NumberConvert.DoubleToString( value, "####e", System.Globalization.CultureInfo.InvariantCulture );
		}
		



		void DownloadAllFlashBiasData()
		{
			for (int i = 0; i < offsets.Length; i++)
			{
				DownloadFlashBiasData(i);
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			try
			{
				if( disposing )
				{
					// Drops the device event subscription, so the device no longer calls back into
					// a disposed form.
					stop();
					if(components != null)
					{
						components.Dispose();
					}
				}
			}
			catch (Exception ex)
			{
				DeviceExceptionManager.DisposeFailed(ex);
			}
			// Runs even when cleanup threw, because the exception is handed to
			// DeviceExceptionManager instead of being rethrown.
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.trackUOffset = new System.Windows.Forms.TrackBar();
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.trackIOffset = new System.Windows.Forms.TrackBar();
			this.editIOffset = new GaltaVan.UI.FormattedEdit();
			this.editUOffset = new GaltaVan.UI.FormattedEdit();
			this.label3 = new System.Windows.Forms.Label();
			this.editCalorimeterIndex = new System.Windows.Forms.TextBox();
			this.button1 = new System.Windows.Forms.Button();
			this.groupSignal = new System.Windows.Forms.GroupBox();
			this.staticCurrentSignal = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.radioShortCircuit = new System.Windows.Forms.RadioButton();
			this.radioB = new System.Windows.Forms.RadioButton();
			this.radioA = new System.Windows.Forms.RadioButton();
			this.radioDiff = new System.Windows.Forms.RadioButton();
			this.plot = new GaltaVan.UI.Plots.PlotControl();
			this.label4 = new System.Windows.Forms.Label();
			this.label5 = new System.Windows.Forms.Label();
			this.staticIndexRPC = new System.Windows.Forms.Label();
			this.staticBoardId = new System.Windows.Forms.Label();
			this.label7 = new System.Windows.Forms.Label();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.label10 = new System.Windows.Forms.Label();
			this.editFlashIOffset = new GaltaVan.UI.FormattedEdit();
			this.editFlashUOffset = new GaltaVan.UI.FormattedEdit();
			this.label9 = new System.Windows.Forms.Label();
			this.staticFlashInfo = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.buttonDownload = new System.Windows.Forms.Button();
			this.buttonUpload = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.trackUOffset)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.trackIOffset)).BeginInit();
			this.groupSignal.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// trackUOffset
			// 
			this.trackUOffset.Location = new System.Drawing.Point(12, 144);
			this.trackUOffset.Maximum = 65536;
			this.trackUOffset.Name = "trackUOffset";
			this.trackUOffset.Size = new System.Drawing.Size(616, 45);
			this.trackUOffset.TabIndex = 0;
			this.trackUOffset.TickStyle = System.Windows.Forms.TickStyle.None;
			this.trackUOffset.Scroll += new System.EventHandler(this.trackUOffset_Scroll);
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(12, 116);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(46, 16);
			this.label1.TabIndex = 1;
			this.label1.Text = "uOffset:";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(14, 44);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(42, 12);
			this.label2.TabIndex = 2;
			this.label2.Text = "iOffset:";
			// 
			// trackIOffset
			// 
			this.trackIOffset.Location = new System.Drawing.Point(12, 66);
			this.trackIOffset.Maximum = 65536;
			this.trackIOffset.Name = "trackIOffset";
			this.trackIOffset.Size = new System.Drawing.Size(614, 45);
			this.trackIOffset.TabIndex = 3;
			this.trackIOffset.TickStyle = System.Windows.Forms.TickStyle.None;
			this.trackIOffset.Scroll += new System.EventHandler(this.trackIOffset_Scroll);
			// 
			// editIOffset
			// 
			this.editIOffset.BackColor = System.Drawing.Color.Transparent;
			this.editIOffset.EditColor = System.Drawing.SystemColors.Window;
			this.editIOffset.Format = "####.";
			this.editIOffset.Location = new System.Drawing.Point(68, 40);
			this.editIOffset.Name = "editIOffset";
			this.editIOffset.Size = new System.Drawing.Size(54, 20);
			this.editIOffset.TabIndex = 4;
			this.editIOffset.UsePrefix = true;
			this.editIOffset.Value = 0;
			this.editIOffset.WantedUnit = "A";
			this.editIOffset.TextChanged += new System.EventHandler(this.editIOffset_TextChanged);
			// 
			// editUOffset
			// 
			this.editUOffset.BackColor = System.Drawing.Color.Transparent;
			this.editUOffset.EditColor = System.Drawing.SystemColors.Window;
			this.editUOffset.Format = "####.";
			this.editUOffset.Location = new System.Drawing.Point(68, 114);
			this.editUOffset.Name = "editUOffset";
			this.editUOffset.Size = new System.Drawing.Size(54, 20);
			this.editUOffset.TabIndex = 5;
			this.editUOffset.UsePrefix = true;
			this.editUOffset.Value = 0;
			this.editUOffset.WantedUnit = "V";
			this.editUOffset.TextChanged += new System.EventHandler(this.editUOffset_TextChanged);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(10, 10);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(78, 18);
			this.label3.TabIndex = 6;
			this.label3.Text = "Calorimeter #:";
			// 
			// editCalorimeterIndex
			// 
			this.editCalorimeterIndex.Location = new System.Drawing.Point(94, 8);
			this.editCalorimeterIndex.Name = "editCalorimeterIndex";
			this.editCalorimeterIndex.Size = new System.Drawing.Size(56, 20);
			this.editCalorimeterIndex.TabIndex = 7;
			this.editCalorimeterIndex.Text = "0";
			this.editCalorimeterIndex.TextChanged += new System.EventHandler(this.editCalorimeterIndex_TextChanged);
			// 
			// button1
			// 
			this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.button1.Location = new System.Drawing.Point(568, 566);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(75, 23);
			this.button1.TabIndex = 8;
			this.button1.Text = "Done";
			// 
			// groupSignal
			// 
			this.groupSignal.Controls.Add(this.staticCurrentSignal);
			this.groupSignal.Controls.Add(this.radioShortCircuit);
			this.groupSignal.Controls.Add(this.radioB);
			this.groupSignal.Controls.Add(this.radioA);
			this.groupSignal.Controls.Add(this.radioDiff);
			this.groupSignal.Controls.Add(this.plot);
			this.groupSignal.Controls.Add(this.label4);
			this.groupSignal.Location = new System.Drawing.Point(12, 174);
			this.groupSignal.Name = "groupSignal";
			this.groupSignal.Size = new System.Drawing.Size(628, 314);
			this.groupSignal.TabIndex = 10;
			this.groupSignal.TabStop = false;
			this.groupSignal.Text = "Signal";
			// 
			// staticCurrentSignal
			// 
			this.staticCurrentSignal.BackColor = System.Drawing.Color.Transparent;
			this.staticCurrentSignal.DataSetKey = null;
			this.staticCurrentSignal.EditColor = System.Drawing.SystemColors.Control;
			this.staticCurrentSignal.Format = "####.";
			this.staticCurrentSignal.Location = new System.Drawing.Point(20, 150);
			this.staticCurrentSignal.Name = "staticCurrentSignal";
			this.staticCurrentSignal.ReadOnlyDefault = false;
			this.staticCurrentSignal.Size = new System.Drawing.Size(76, 20);
			this.staticCurrentSignal.Subscribe = true;
			this.staticCurrentSignal.TabIndex = 16;
			this.staticCurrentSignal.TabStop = false;
			this.staticCurrentSignal.UsePrefix = true;
			this.staticCurrentSignal.WantedUnit = "W";
			// 
			// radioShortCircuit
			// 
			this.radioShortCircuit.Location = new System.Drawing.Point(14, 42);
			this.radioShortCircuit.Name = "radioShortCircuit";
			this.radioShortCircuit.Size = new System.Drawing.Size(104, 24);
			this.radioShortCircuit.TabIndex = 15;
			this.radioShortCircuit.Text = "Short circuit";
			// 
			// radioB
			// 
			this.radioB.Location = new System.Drawing.Point(14, 88);
			this.radioB.Name = "radioB";
			this.radioB.Size = new System.Drawing.Size(104, 24);
			this.radioB.TabIndex = 14;
			this.radioB.Text = "B";
			this.radioB.CheckedChanged += new System.EventHandler(this.radioChanged);
			// 
			// radioA
			// 
			this.radioA.Location = new System.Drawing.Point(14, 64);
			this.radioA.Name = "radioA";
			this.radioA.Size = new System.Drawing.Size(104, 24);
			this.radioA.TabIndex = 13;
			this.radioA.Text = "A";
			this.radioA.CheckedChanged += new System.EventHandler(this.radioChanged);
			// 
			// radioDiff
			// 
			this.radioDiff.Location = new System.Drawing.Point(14, 20);
			this.radioDiff.Name = "radioDiff";
			this.radioDiff.Size = new System.Drawing.Size(104, 24);
			this.radioDiff.TabIndex = 12;
			this.radioDiff.Text = "Differential";
			this.radioDiff.CheckedChanged += new System.EventHandler(this.radioChanged);
			// 
			// plot
			// 
			this.plot.AutoScaleX = false;
			this.plot.AutoScaleY = false;
			this.plot.BackColor = System.Drawing.Color.Black;
			this.plot.BorderStyle = GaltaVan.UI.ControlBorderStyle.RectangularAll;
			this.plot.BoundingRectColor = System.Drawing.Color.White;
			this.plot.EndX = 300;
			this.plot.HasHorizontalScroller = true;
			this.plot.Location = new System.Drawing.Point(134, 12);
			this.plot.MajorGridLineColor = System.Drawing.Color.Green;
			this.plot.MajorTickColor = System.Drawing.Color.White;
			this.plot.MinorGridLineColor = System.Drawing.Color.Green;
			this.plot.MinorTickColor = System.Drawing.Color.White;
			this.plot.Name = "plot";
			this.plot.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.DYNAMIC;
			this.plot.Size = new System.Drawing.Size(490, 296);
			this.plot.TabIndex = 10;
			this.plot.TickTextColor = System.Drawing.Color.White;
			this.plot.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.BOTH;
			this.plot.ZoomRectColor = System.Drawing.Color.White;
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(32, 130);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(42, 20);
			this.label4.TabIndex = 11;
			this.label4.Text = "Signal:";
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(310, 10);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(46, 14);
			this.label5.TabIndex = 11;
			this.label5.Text = "Module:";
			// 
			// staticIndexRPC
			// 
			this.staticIndexRPC.Location = new System.Drawing.Point(350, 10);
			this.staticIndexRPC.Name = "staticIndexRPC";
			this.staticIndexRPC.Size = new System.Drawing.Size(18, 18);
			this.staticIndexRPC.TabIndex = 12;
			this.staticIndexRPC.Text = "3";
			// 
			// staticBoardId
			// 
			this.staticBoardId.Location = new System.Drawing.Point(408, 10);
			this.staticBoardId.Name = "staticBoardId";
			this.staticBoardId.Size = new System.Drawing.Size(22, 18);
			this.staticBoardId.TabIndex = 14;
			this.staticBoardId.Text = "12";
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(382, 10);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(26, 14);
			this.label7.TabIndex = 13;
			this.label7.Text = "AD:";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.label10);
			this.groupBox1.Controls.Add(this.editFlashIOffset);
			this.groupBox1.Controls.Add(this.editFlashUOffset);
			this.groupBox1.Controls.Add(this.label9);
			this.groupBox1.Controls.Add(this.staticFlashInfo);
			this.groupBox1.Controls.Add(this.label6);
			this.groupBox1.Controls.Add(this.buttonDownload);
			this.groupBox1.Controls.Add(this.buttonUpload);
			this.groupBox1.Location = new System.Drawing.Point(12, 494);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(628, 64);
			this.groupBox1.TabIndex = 18;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Flash";
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(140, 37);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(46, 14);
			this.label10.TabIndex = 25;
			this.label10.Text = "uOffset:";
			// 
			// editFlashIOffset
			// 
			this.editFlashIOffset.BackColor = System.Drawing.Color.Transparent;
			this.editFlashIOffset.EditColor = System.Drawing.SystemColors.Control;
			this.editFlashIOffset.Format = "####.";
			this.editFlashIOffset.Location = new System.Drawing.Point(52, 34);
			this.editFlashIOffset.Name = "editFlashIOffset";
			this.editFlashIOffset.ReadOnly = true;
			this.editFlashIOffset.Size = new System.Drawing.Size(54, 20);
			this.editFlashIOffset.TabIndex = 24;
			this.editFlashIOffset.UsePrefix = true;
			this.editFlashIOffset.Value = 0;
			this.editFlashIOffset.WantedUnit = "A";
			// 
			// editFlashUOffset
			// 
			this.editFlashUOffset.BackColor = System.Drawing.Color.Transparent;
			this.editFlashUOffset.EditColor = System.Drawing.SystemColors.Control;
			this.editFlashUOffset.Format = "####.";
			this.editFlashUOffset.Location = new System.Drawing.Point(188, 34);
			this.editFlashUOffset.Name = "editFlashUOffset";
			this.editFlashUOffset.ReadOnly = true;
			this.editFlashUOffset.Size = new System.Drawing.Size(54, 20);
			this.editFlashUOffset.TabIndex = 23;
			this.editFlashUOffset.UsePrefix = true;
			this.editFlashUOffset.Value = 0;
			this.editFlashUOffset.WantedUnit = "V";
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(12, 36);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(42, 16);
			this.label9.TabIndex = 22;
			this.label9.Text = "iOffset:";
			// 
			// staticFlashInfo
			// 
			this.staticFlashInfo.Location = new System.Drawing.Point(42, 16);
			this.staticFlashInfo.Name = "staticFlashInfo";
			this.staticFlashInfo.Size = new System.Drawing.Size(568, 12);
			this.staticFlashInfo.TabIndex = 21;
			this.staticFlashInfo.Text = "label8";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(12, 16);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(28, 14);
			this.label6.TabIndex = 20;
			this.label6.Text = "info:";
			// 
			// buttonDownload
			// 
			this.buttonDownload.Location = new System.Drawing.Point(504, 36);
			this.buttonDownload.Name = "buttonDownload";
			this.buttonDownload.Size = new System.Drawing.Size(116, 23);
			this.buttonDownload.TabIndex = 19;
			this.buttonDownload.Text = "Download from flash";
			this.buttonDownload.Click += new System.EventHandler(this.buttonDownload_Click);
			// 
			// buttonUpload
			// 
			this.buttonUpload.Location = new System.Drawing.Point(408, 36);
			this.buttonUpload.Name = "buttonUpload";
			this.buttonUpload.Size = new System.Drawing.Size(88, 23);
			this.buttonUpload.TabIndex = 18;
			this.buttonUpload.Text = "Upload to flash";
			this.buttonUpload.Click += new System.EventHandler(this.buttonUpload_Click);
			// 
			// TrimOffsetForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(664, 599);
			this.ControlBox = false;
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.staticBoardId);
			this.Controls.Add(this.label7);
			this.Controls.Add(this.staticIndexRPC);
			this.Controls.Add(this.label5);
			this.Controls.Add(this.groupSignal);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.editCalorimeterIndex);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.editUOffset);
			this.Controls.Add(this.editIOffset);
			this.Controls.Add(this.trackIOffset);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.trackUOffset);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TrimOffsetForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Trim Offset";
			((System.ComponentModel.ISupportInitialize)(this.trackUOffset)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.trackIOffset)).EndInit();
			this.groupSignal.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		/// <summary>
		/// Rolling buffer of 2*WINDOW_WIDTH samples shown by the plot curve. The plot reads it
		/// under doLock/doUnlock, which share the monitor used by Add and Clear.
		/// </summary>
		private class PlotArray : PlotDataArray
		{
			private const int WINDOW_WIDTH = 100;
			double [] data;
			double [] times;
			int nData;

			internal PlotArray() 
			{
				data = new double[WINDOW_WIDTH*2];
				times = new double[WINDOW_WIDTH*2];
			
			}
			
			internal void Add(double time, double value)
			{
				lock (this)
				{
					bool dataChanged = false;
					// When the buffer is full, the newest WINDOW_WIDTH samples move to the front.
					// For example, with nData = 200, indexes 100..199 are copied to 0..99 and
					// nData becomes 100. The next sample then goes to index 100.
					if (nData >= data.Length)
					{
						for (int i = 0; i < WINDOW_WIDTH; i++)
						{
							int indexOrg = nData + i - WINDOW_WIDTH;
							data[i] = data[indexOrg];
							times[i] = times[indexOrg];
						}
						nData = WINDOW_WIDTH;
						dataChanged = true;
					}

					data[nData] = value;
					times[nData] = time;
					nData++;
					// A shifted buffer invalidates every earlier position, so a full DataChanged
					// is needed; otherwise only an append is reported.
					if (dataChanged)
						DataChanged();
					else
					{
						DataAppended();
					}
				}
			}


			internal void Clear()
			{
				lock (this)
				{
					nData = 0;
					DataChanged();
				}
			}


			protected override void doLock()
			{
				System.Threading.Monitor.Enter(this);
			}
			
			protected override void doUnlock()
			{
				System.Threading.Monitor.Exit(this);
			}
			
			public override int getNumData()
			{
				return nData;
			}
			
			public override bool getDataAt(int pos, PlotData plotData)
			{
				// Entry 0 carries the time (x) and entry 1 the heatflow (y).
				plotData.entries[0].val = times[pos];
				plotData.entries[1].val = data[pos];
				return true;
			}

			public override PlotDataType[] getDataTypes()
			{
				PlotDataType[] types = new PlotDataType[2];
				types[1] = PlotDataType.Y;
				return types;
			}

		}

		/// <summary>
		/// A mutable struct held in an array. Code like offsets[i].iOffset = x changes the array
		/// element in place because an array element is a variable, not a copy.
		/// </summary>
		struct Offsets
		{
			internal double iOffset;
			internal double uOffset;
		}

		string getCalInfo(int indexCal)
		{
			if (indexCal == indexCachedCalInfo)
				return cachedCalInfo;

			try
			{
				cachedCalInfo = device.ReadCalorimeterInfo(indexCal);
			}
			catch (RPCException)
			{
				cachedCalInfo = null;
			}
			indexCachedCalInfo = indexCal;
			return cachedCalInfo;
		}

		void updateInfoStatics()
		{
			int indexCal = indexCurrentCalorimeter;
			if (indexCal < 0 || indexCal >= offsets.Length)
			{
				staticIndexRPC.Text = "";
				staticBoardId.Text = "";
				staticFlashInfo.Text = "null";
				editFlashIOffset.Undefined = true;
				editFlashUOffset.Undefined = true;
			}
			else
			{
				int indexRPC = deviceCache.GetIndexRPC(indexCal);
				int boardId = deviceCache.GetBoard(indexCal);

				// The RPC index is stored zero-based and shown one-based.
				staticIndexRPC.Text = ""+(indexRPC+1);
				staticBoardId.Text = ""+(boardId);
				string calInfo = getCalInfo(indexCal);
				if (calInfo == null)
					calInfo = "";
				staticFlashInfo.Text = "\""+calInfo+"\"";
				string iOffStr = DeviceUtil.lookupInfoData(calInfo, "i0");
				string uOffStr = DeviceUtil.lookupInfoData(calInfo, "u0");
				// A missing or empty key marks the flash field as undefined rather than showing a
				// stale number.
				if (iOffStr == null || iOffStr.Length == 0)
					editFlashIOffset.Undefined = true;
				else
				{
					double iOff = DoubleUtilities.parse(iOffStr);
					editFlashIOffset.Value = iOff;
					editFlashIOffset.Undefined = false;
				}

				if (uOffStr == null || uOffStr.Length == 0)
					editFlashUOffset.Undefined = true;
				else
				{
					double uOff = DoubleUtilities.parse(uOffStr);
					editFlashUOffset.Value = uOff;
					editFlashUOffset.Undefined = false;
				}
			}

		}

		private void editCalorimeterIndex_TextChanged(object sender, System.EventArgs e)
		{
			// Returns the previously selected calorimeter's input to signal 0 before switching.
			// The index is then set to -1, so any parse failure or out-of-range entry leaves
			// nothing selected.
			sendSignalSelect(indexCurrentCalorimeter, 0);
			indexCurrentCalorimeter = -1;

			try
			{
				string text = editCalorimeterIndex.Text;
				int indexInput = Int32.Parse(text);
				// The user enters a one-based number, so "3" selects index 2. Zero, negative
				// numbers or text give -1, which disables the controls and drops the subscription.
				int newIndex = indexInput-1;
				if (newIndex >= 0 && newIndex < offsets.Length)
				{
					indexCurrentCalorimeter = newIndex;
				}
			}
			catch (Exception)
			{}
			updateEdits();
			updateSliders();
			updateInfoStatics();
			SetSubstriptionIndex(indexCurrentCalorimeter);
			setSignalRadio(0);
			sendSignalSelect(indexCurrentCalorimeter, 0);


			plot.Update();
		}

		void setSignalRadio(int index)
		{
			radioDiff.Checked = (index == 0);
			radioShortCircuit.Checked = (index == 1);
			radioA.Checked = (index == 2);
			radioB.Checked = (index == 3);
		}

		/// <summary>
		/// Radio indexes are 0 Differential, 1 Short circuit, 2 A and 3 B. When none is checked,
		/// the result falls back to 0.
		/// </summary>
		int getSignalRadio()
		{
			if (radioDiff.Checked)
				return 0;
			else if (radioShortCircuit.Checked)
				return 1;
			else if (radioA.Checked)
				return 2;
			else if (radioB.Checked)
				return 3;
			else return 0;
		}

		/// <summary>
		/// Maps [-span, span] linearly onto [min, max]. With val 10e-9, span 20e-9 and range
		/// 0..65536, the result is Round(0.5*1.5*65536) = 49152.
		/// </summary>
		int toSliderCoord(double val, double span, int min, int max)
		{
			val = DoubleUtilities.clamp(val, -span, span);
			return min+ DoubleUtilities.Round(0.5*(1+ val/span)*(max-min));
		}
		void updateSliders()
		{
			int indexCal = indexCurrentCalorimeter;
			if (indexCal < 0 || indexCal >= offsets.Length)
			{
				trackIOffset.Enabled = false;
				trackUOffset.Enabled = false;
			}
			else
			{
				double newUOffset = offsets[indexCal].uOffset;
				double newIOffset = offsets[indexCal].iOffset;
				trackIOffset.Enabled = true;
				trackUOffset.Enabled = true;


				// Setting Value in code does not raise TrackBar.Scroll, so this update does not
				// loop back into the scroll handlers.
				trackIOffset.Value = toSliderCoord(newIOffset, SLIDER_I_SPAN,
					trackIOffset.Minimum, trackIOffset.Maximum);
				trackUOffset.Value = toSliderCoord(newUOffset, SLIDER_U_SPAN,
					trackUOffset.Minimum, trackUOffset.Maximum);
			}
		}

		void updateEdits()
		{
			int indexCal = indexCurrentCalorimeter;
			if (indexCal < 0 || indexCal >= offsets.Length)
			{
				editIOffset.Enabled = false;
				editUOffset.Enabled = false;
			}
			else
			{
				double newUOffset = offsets[indexCal].uOffset;
				double newIOffset = offsets[indexCal].iOffset;
				editIOffset.Enabled = true;
				editUOffset.Enabled = true;

				editIOffset.Value = newIOffset;
				editUOffset.Value = newUOffset;
			}
		}

		void sendOffset()
		{
			// Device errors are ignored, so the form stays usable when the device does not answer.
			if (indexCurrentCalorimeter < 0 || indexCurrentCalorimeter >= offsets.Length)
				return;
			double newUOffset = offsets[indexCurrentCalorimeter].uOffset;
			double newIOffset = offsets[indexCurrentCalorimeter].iOffset;
			try
			{

				device.TransmitInputAmplifierSettings(indexCurrentCalorimeter, 
					newIOffset, newUOffset);
			}
			catch (RPCException)
			{
			}
		}

		private void trackIOffset_Scroll(object sender, System.EventArgs e)
		{
			int indexCal = indexCurrentCalorimeter;
			if (indexCal < 0 || indexCal >= offsets.Length)
				return;

			int val = trackIOffset.Value;
			// Inverse of toSliderCoord. With Value 49152 on 0..65536, the offset is
			// 20e-9*(-1+2*0.75) = 10e-9 A.
			double newIOffset = SLIDER_I_SPAN * (-1+2.0*
				(val-trackIOffset.Minimum)/(trackIOffset.Maximum-trackIOffset.Minimum));
			offsets[indexCal].iOffset = newIOffset;
			updateEdits();
			sendOffset();
		}

		private void trackUOffset_Scroll(object sender, System.EventArgs e)
		{
			int indexCal = indexCurrentCalorimeter;
			if (indexCal < 0 || indexCal >= offsets.Length)
				return;
			int val = trackUOffset.Value;
			double newUOffset = SLIDER_U_SPAN * (-1+2.0*
				(val-trackUOffset.Minimum)/(trackUOffset.Maximum-trackUOffset.Minimum));
			offsets[indexCal].uOffset = newUOffset;
			updateEdits();
			sendOffset();
		}

		private void editUOffset_TextChanged(object sender, System.EventArgs e)
		{
			int indexCal = indexCurrentCalorimeter;
			if (indexCal < 0 || indexCal >= offsets.Length)
				return;

			// An edited value beyond the slider span is stored as typed; only the slider position
			// is clamped.
			double newUOffset = editUOffset.Value;
			offsets[indexCal].uOffset = newUOffset;
			updateSliders();
			sendOffset();
		}

		private void editIOffset_TextChanged(object sender, System.EventArgs e)
		{
			int indexCal = indexCurrentCalorimeter;
			if (indexCal < 0 || indexCal >= offsets.Length)
				return;

			double newIOffset = editIOffset.Value;
			offsets[indexCal].iOffset = newIOffset;
			updateSliders();
			sendOffset();
		}

		void sendSignalSelect(int indexCal, int signalSelect)
		{
			if (indexCal < 0 || indexCal >= offsets.Length)
				return;
			
			try
			{
				device.SelectAdInput(indexCal, signalSelect);
			}
			catch (RPCException)
			{
			}
		}

		private void radioChanged(object sender, System.EventArgs e)
		{
			int indexCal = indexCurrentCalorimeter;
			if (indexCal < 0 || indexCal >= offsets.Length)
				return;

			int index = getSignalRadio();
			sendSignalSelect(indexCal, index);
			plot.Update();
		}

		private void buttonUpload_Click(object sender, System.EventArgs e)
		{
			int indexCal = indexCurrentCalorimeter;
			if (indexCal < 0 || indexCal >= offsets.Length)
				return;
			// Forces a fresh read, so the rewrite starts from the current flash contents and not
			// from a cached copy.
			indexCachedCalInfo = -1;
			string calInfo = getCalInfo(indexCal);
			// Upload is skipped when the info could not be read, so the string is never built from
			// nothing.
			if (calInfo == null)
				return;
			string iOffString = BiasToFlashString(offsets[indexCal].iOffset);
			calInfo = DeviceUtil.setData(calInfo, "i0", iOffString );
			string uOffString = BiasToFlashString(offsets[indexCal].uOffset);
			calInfo = DeviceUtil.setData(calInfo, "u0", uOffString );
			device.WriteCalorimeterInfo(indexCal, calInfo);
			// Invalidated again so updateInfoStatics reads back what the device now holds.
			indexCachedCalInfo = -1;
			
			updateInfoStatics();
		}

		bool DownloadFlashBiasData(int indexCalorimeter)
		{
			// Returns false and leaves the stored offsets unchanged when the index is out of
			// range, the read fails, or either key is missing.
			if (indexCalorimeter < 0 || indexCalorimeter >= offsets.Length)
				return false;
			
			string calInfo = getCalInfo(indexCalorimeter);
			if (calInfo == null)
				return false;
			string iOffString = DeviceUtil.lookupInfoData(calInfo, "i0");
			string uOffString = DeviceUtil.lookupInfoData(calInfo, "u0");
			if (iOffString == null || uOffString == null)
				return false;
			double iOff = DoubleUtilities.parse(iOffString);
			double uOff = DoubleUtilities.parse(uOffString);
			offsets[indexCalorimeter].iOffset = iOff;
			offsets[indexCalorimeter].uOffset = uOff;
			return true;
		}

		private void buttonDownload_Click(object sender, System.EventArgs e)
		{
			int indexCal = indexCurrentCalorimeter;
			
			
			// No range check is needed here; this call and the three after it each ignore an
			// invalid index.
			DownloadFlashBiasData(indexCal);
			updateSliders();
			updateEdits();
			sendOffset();
		}

		private void Device_RawDataReceived(
			object source, RawDataEventArgs e)
		{
			if (!isActive)
				return;

			try
			{
				// Events for any other calorimeter are filtered out, so samples from a previous
				// selection never reach the plot.
				if (e.IndexCalorimeter == indexCurrentCalorimeter)
				{
					plotArray.Add(e.AbsTime.ToDouble(), e.RawHeatflow);
					// Also drives staticCurrentSignal, which was bound to this value in the
					// constructor.
					currentSignal.Set(e.RawHeatflow);
				}
			}
			catch (Exception)
			{
			}
		}


	}
}
