/*
 * Displays the progress of a baseline measurement: total time, the current signal, and the slope
 * and standard deviation of a linear baseline fit. It also draws the fitted baseline on the signal
 * plot, with lines two standard deviations above and below it. OnShow attaches the selection and
 * plot-update handlers, refreshes everything and starts a one-second timer; OnHide detaches them
 * and stops it. Each tick and each selection change runs UpdateFit, which reads a fit only when
 * exactly one signal is selected and stores it in currentFit. OnCurrentFitChanged writes that fit
 * into three line arrays, which the plot-update handler turns into curves.
 */
#region Using directives

using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Experiments.Controllers;

#endregion

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal.Ampoule
{
	public class NonIsoObtainingBaselineControl : System.Windows.Forms.UserControl, IDisplayStateListener
	{
		private System.Windows.Forms.Label singleSignalMsgLabel;
		private LabAssistant.UI.SubscriberEdit totalTime;
		private System.Windows.Forms.Label label21;
		private System.Windows.Forms.GroupBox groupBox5;
		private System.Windows.Forms.Label singleFitMsgLabel;
        private System.Windows.Forms.Label slopeLabel;
        private GaltaVan.UI.FormattedEdit slopeEdit;
        private System.Windows.Forms.Label stdDevLabel;
        private GaltaVan.UI.FormattedEdit stdDevEdit;
		private LabAssistant.UI.SubscriberEdit currentSignal;
		private System.Windows.Forms.Label currentSignalLabel;
		private ShowSignalsControl showSignalsControl;
		private System.ComponentModel.IContainer components;

		private IBaselineDataProvider baselineDataProvider;
		private IShowSignalsProvider showSignalsProvider;
		private System.Windows.Forms.Timer timer;
		/// <summary>
		/// Edit supplied by the caller, not built here; timer_Tick writes the remaining time into
		/// it.
		/// </summary>
		private GaltaVan.UI.FormattedEdit timeLeftEdit;
		
		/// <summary>
		/// Makes OnShow and OnHide act only on a real change, so handlers are attached once and
		/// detached only when attached; UpdateFit does nothing while this is false.
		/// </summary>
		private bool shown = false;

		/// <summary>
		/// Fit whose lines are drawn; null means the three line arrays are cleared.
		/// </summary>
		private LabAssistant.Devices.SignalFitHelper.SignalFit currentFit;

		/// <summary>
		/// Plot data for the baseline line.
		/// </summary>
		private LinePlotDataArray baselineDataArray = new LinePlotDataArray();

		/// <summary>
		/// Plot data for the upper standard deviation line.
		/// </summary>
		private LinePlotDataArray highStdDevDataArray = new LinePlotDataArray();

		/// <summary>
		/// Plot data for the lower standard deviation line.
		/// </summary>
		private LinePlotDataArray lowStdDevDataArray = new LinePlotDataArray();
		
		public NonIsoObtainingBaselineControl(IBaselineDataProvider baselineDataProvider, IShowSignalsProvider showSignalsProvider, GaltaVan.UI.FormattedEdit timeLeftEdit, FloatValue totalTimeValue, ShowSignalsState showSignalsState)
		{
			InitializeComponent();

			this.baselineDataProvider = baselineDataProvider;
			this.showSignalsProvider = showSignalsProvider;
			this.timeLeftEdit = timeLeftEdit;

			this.totalTime.SetDataSetValue(totalTimeValue);

			this.showSignalsControl.Init(showSignalsProvider, showSignalsState);
		}

		void IDisplayStateListener.OnShow()
		{
			if(!this.shown)
			{
				// Set before UpdateControls runs, because UpdateFit checks it; set afterwards, the
				// first refresh would skip the fit.
				this.shown = true;

				if (showSignalsProvider != null)
				{
					showSignalsProvider.ShowSignalsChanged += new EventHandler(this.showSignalsProvider_ShowSignalsChanged);
				}

				showSignalsControl.PlotUpdated += new EventHandler(this.showSignals_PlotUpdated);
			
				UpdateControls();

				// timer_Tick calls baselineDataProvider without a null check, so the timer starts
				// only when a provider exists.
				if(baselineDataProvider != null)
					this.timer.Enabled = true;
			}
		}

		void IDisplayStateListener.OnHide()
		{
			if(this.shown)
			{
				if (showSignalsProvider != null)
				{
					// A new delegate for the same method and instance compares equal to the one
					// added in OnShow, so this removes that subscription.
					showSignalsProvider.ShowSignalsChanged -= new EventHandler(this.showSignalsProvider_ShowSignalsChanged);
				}

				showSignalsControl.PlotUpdated -= new EventHandler(this.showSignals_PlotUpdated);

				this.shown = false;
				this.timer.Enabled = false;
			}
		}
		protected virtual void OnCurrentFitChanged(EventArgs e)
		{
			LabAssistant.Devices.SignalFitHelper.SignalFit fit = this.currentFit;

			if(fit != null)
			{
				double slope = fit.getSlope();
				double startTime = fit.getStartTime();
				double endTime = fit.getEndTime();
				double offset = fit.getOffset();
				// The line runs from (startTime, offset) to (endTime, offset + slope × duration).
				// For example, start 10, end 70, slope 0.5 and offset 2 give an end signal of 32.
				double baseEndSignal = (endTime - startTime) * slope + offset;
				double stdDev = fit.getStdDev();

				this.baselineDataArray.SetLine(startTime, offset, endTime, baseEndSignal);
				// With the example above and stdDev 1, the upper line runs from 4 to 34 and the
				// lower line from 0 to 30.
				this.highStdDevDataArray.SetLine(startTime, offset + 2 * stdDev, endTime, baseEndSignal + 2 * stdDev);
				this.lowStdDevDataArray.SetLine(startTime, offset - 2 * stdDev, endTime, baseEndSignal - 2 * stdDev);
	
				this.showSignalsControl.PlotControl.updatePlot();
				this.showSignalsControl.PlotControl.Update();
	
			}
			else
			{
				this.baselineDataArray.RemoveLine();
				this.highStdDevDataArray.RemoveLine();
				this.lowStdDevDataArray.RemoveLine();

				this.showSignalsControl.PlotControl.updatePlot();
				this.showSignalsControl.PlotControl.Invalidate();
			}
		}

		private void UpdateControls()
		{
			// Without both providers, the current-signal edit and its labels keep their designer
			// visibility.
			if(showSignalsProvider == null || baselineDataProvider == null)
				return;

			int[] showSignals = this.showSignalsProvider.GetShowSignals();

			// No selection counts as not single, the same as several selected signals.
			bool singleSignal = showSignals.Length == 1;
			UpdateFit();
			
			if (singleSignal)
			{
				this.currentSignal.SetDataSetValue(this.baselineDataProvider.GetCurrentSignal(showSignals[0]));
			}
			
			this.currentSignalLabel.Visible = singleSignal;
			this.currentSignal.Visible = singleSignal;
			
			this.singleSignalMsgLabel.Visible = ! singleSignal;
		}

		private void UpdateFit()
		{
			if(shown && showSignalsProvider != null && baselineDataProvider != null)
			{
				int[] showSignals = this.showSignalsProvider.GetShowSignals();
		
				if (showSignals.Length == 1)
				{
					this.singleFitMsgLabel.Visible = false;
					this.stdDevEdit.Visible = true;
					this.stdDevLabel.Visible = true;
					this.slopeEdit.Visible = true;
					this.slopeLabel.Visible = true;

					// The provider may return null, for example when no fit is available yet; the
					// else branch then marks both values undefined.
					LabAssistant.Devices.SignalFitHelper.SignalFit fit = baselineDataProvider.GetSignalFit(showSignals[0]);
					if(fit != null)
					{
						slopeEdit.Value = fit.getSlope();
						stdDevEdit.Value = fit.getStdDev();
					
						// Replaced on every call, even with an equal fit, so each timer tick
						// redraws the baseline lines.
						this.currentFit = fit;
						OnCurrentFitChanged(EventArgs.Empty);
					}
					else
					{
						this.slopeEdit.Undefined = true;
						this.stdDevEdit.Undefined = true;
						
						// Clears the lines only if some were drawn, which avoids a plot refresh on
						// every tick while no fit exists.
						if(this.currentFit != null)
						{
							this.currentFit = null;
							OnCurrentFitChanged(EventArgs.Empty);
						}
					}
				}
				else
				{
					this.singleFitMsgLabel.Visible = true;
					this.stdDevEdit.Visible = false;
					this.stdDevLabel.Visible = false;
					this.slopeEdit.Visible = false;
					this.slopeLabel.Visible = false;
					
					this.stdDevEdit.Undefined = true;
					this.slopeEdit.Undefined = true;

					if(this.currentFit != null)
					{
						this.currentFit = null;
						OnCurrentFitChanged(EventArgs.Empty);
					}
				}
			}
		}

		private void showSignalsProvider_ShowSignalsChanged(object source, EventArgs e)
		{
			UpdateControls();
		}

		private void showSignals_PlotUpdated(object source, EventArgs e)
		{
			// Runs whenever the signals control rebuilds its plot. The baseline curves are added
			// again each time, over the same three arrays.
			PlotControl plotControl = this.showSignalsControl.PlotControl;
				
			Axis[] axes = plotControl.getAxes();
			
			ScalarAxis timeAxis = null;
			ScalarAxis signalAxis = null;
			
			for(int i = 0; i < axes.Length; i++)
			{
				if(axes[i] is ScalarAxis)
				{
					ScalarAxis axis = (ScalarAxis)axes[i];
					
					// Takes the first scalar axis at the top with time units, and the first scalar
					// axis on the left, as the signal axis.
					if(timeAxis == null && axis.AxisType == AxisType.TopAxis &&
						axis.UnitType == AxisUnitType.TimeAxis)
					{
						timeAxis = axis;
					}
					
					if(signalAxis == null && axis.AxisType == AxisType.LeftAxis)
					{
						signalAxis = axis;
					}
				}
			}
			
			// If either axis is missing, no baseline curves are added, and the arrays are still
			// updated but not shown.
			if(timeAxis != null && signalAxis != null)
			{
				XYCurve curve;

				curve = new XYCurve(timeAxis, signalAxis,  baselineDataArray);
				curve.setCurveLinePenColor(Color.Green);
				plotControl.addPlotPart(curve);
				
				curve = new XYCurve(timeAxis, signalAxis,  highStdDevDataArray);
				// FromArgb(0, 128, 0) is the same value as Color.Green, so all three lines share
				// one colour.
				curve.setCurveLinePenColor(Color.FromArgb(0, 128, 0));
				plotControl.addPlotPart(curve);
				
				curve = new XYCurve(timeAxis, signalAxis,  lowStdDevDataArray);
				curve.setCurveLinePenColor(Color.FromArgb(0, 128, 0));
				plotControl.addPlotPart(curve);
			}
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
					// The timer was created inside components, so it is disposed here too.
					components.Dispose();
				}
			}

			base.Dispose(disposing);
		}

		#region Component Designer generated code
		/// <summary>
		/// The timer is created in components with a 1000 ms interval, so once enabled it ticks
		/// once a second.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.singleSignalMsgLabel = new System.Windows.Forms.Label();
            this.totalTime = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label21 = new System.Windows.Forms.Label();
            this.groupBox5 = new System.Windows.Forms.GroupBox();
            this.slopeLabel = new System.Windows.Forms.Label();
            this.slopeEdit = new GaltaVan.UI.FormattedEdit();
            this.stdDevLabel = new System.Windows.Forms.Label();
            this.stdDevEdit = new GaltaVan.UI.FormattedEdit();
            this.singleFitMsgLabel = new System.Windows.Forms.Label();
            this.currentSignal = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.currentSignalLabel = new System.Windows.Forms.Label();
            this.showSignalsControl = new GaltaVan.LabAssistant.Experiments.Controllers.ShowSignalsControl();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.groupBox5.SuspendLayout();
            this.SuspendLayout();
            // 
            // singleSignalMsgLabel
            // 
            this.singleSignalMsgLabel.Location = new System.Drawing.Point(8, 4);
            this.singleSignalMsgLabel.Name = "singleSignalMsgLabel";
            this.singleSignalMsgLabel.Size = new System.Drawing.Size(306, 14);
            this.singleSignalMsgLabel.TabIndex = 16;
            this.singleSignalMsgLabel.Text = "Select a single calorimeter to view the current signal";
            // 
            // totalTime
            // 
            this.totalTime.AllowFocus = false;
            this.totalTime.DataSetKey = null;
            this.totalTime.Format = "##m ##s";
            this.totalTime.Location = new System.Drawing.Point(122, 24);
            this.totalTime.Name = "totalTime";
            this.totalTime.ParsePrefix = false;
            this.totalTime.ParseRelativeTime = true;
            this.totalTime.Size = new System.Drawing.Size(60, 20);
            this.totalTime.Subscribe = true;
            this.totalTime.TabIndex = 15;
            this.totalTime.TabStop = false;
            this.totalTime.Text = "0s";
            this.totalTime.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Read;
            // 
            // label21
            // 
            this.label21.Location = new System.Drawing.Point(10, 26);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(54, 16);
            this.label21.TabIndex = 11;
            this.label21.Text = "Total time";
            // 
            // groupBox5
            // 
            this.groupBox5.Controls.Add(this.slopeLabel);
            this.groupBox5.Controls.Add(this.slopeEdit);
            this.groupBox5.Controls.Add(this.stdDevLabel);
            this.groupBox5.Controls.Add(this.stdDevEdit);
            this.groupBox5.Controls.Add(this.singleFitMsgLabel);
            this.groupBox5.Location = new System.Drawing.Point(0, 64);
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.Size = new System.Drawing.Size(258, 66);
            this.groupBox5.TabIndex = 12;
            this.groupBox5.TabStop = false;
            this.groupBox5.Text = "Linear fit of the baseline";
            // 
            // slopeLabel
            // 
            this.slopeLabel.Location = new System.Drawing.Point(12, 20);
            this.slopeLabel.Name = "slopeLabel";
            this.slopeLabel.Size = new System.Drawing.Size(36, 16);
            this.slopeLabel.TabIndex = 0;
            this.slopeLabel.Text = "Slope:";
            // 
            // slopeEdit
            // 
            this.slopeEdit.AllowFocus = false;
            this.slopeEdit.EditColor = System.Drawing.SystemColors.Control;
            this.slopeEdit.Format = "#.###";
            this.slopeEdit.Location = new System.Drawing.Point(142, 18);
            this.slopeEdit.Name = "slopeEdit";
            this.slopeEdit.ReadOnly = true;
            this.slopeEdit.Size = new System.Drawing.Size(60, 20);
            this.slopeEdit.TabIndex = 2;
            this.slopeEdit.UsePrefix = true;
            this.slopeEdit.Value = 9.999999974752427E-07;
            this.slopeEdit.WantedUnit = "W/h";
            // 
            // stdDevLabel
            // 
            this.stdDevLabel.Location = new System.Drawing.Point(12, 42);
            this.stdDevLabel.Name = "stdDevLabel";
            this.stdDevLabel.Size = new System.Drawing.Size(120, 16);
            this.stdDevLabel.TabIndex = 3;
            this.stdDevLabel.Text = "Standard deviation:";
            // 
            // stdDevEdit
            // 
            this.stdDevEdit.AllowFocus = false;
            this.stdDevEdit.EditColor = System.Drawing.SystemColors.Control;
            this.stdDevEdit.Format = "#.###";
            this.stdDevEdit.Location = new System.Drawing.Point(142, 40);
            this.stdDevEdit.Name = "stdDevEdit";
            this.stdDevEdit.ReadOnly = true;
            this.stdDevEdit.Size = new System.Drawing.Size(60, 20);
            this.stdDevEdit.TabIndex = 1;
            this.stdDevEdit.UsePrefix = true;
            this.stdDevEdit.Value = 9.999999974752427E-07;
            this.stdDevEdit.WantedUnit = "W";
            // 
            // singleFitMsgLabel
            // 
            this.singleFitMsgLabel.Location = new System.Drawing.Point(12, 20);
            this.singleFitMsgLabel.Name = "singleFitMsgLabel";
            this.singleFitMsgLabel.Size = new System.Drawing.Size(228, 36);
            this.singleFitMsgLabel.TabIndex = 4;
            this.singleFitMsgLabel.Text = "Select a single calorimeter to view the results of the fit";
            // 
            // currentSignal
            // 
            this.currentSignal.AllowFocus = false;
            this.currentSignal.EditColor = System.Drawing.SystemColors.Info;
            this.currentSignal.DataSetKey = null;
            this.currentSignal.Format = "0000##.";
            this.currentSignal.Location = new System.Drawing.Point(122, 0);
            this.currentSignal.Name = "currentSignal";
            this.currentSignal.Size = new System.Drawing.Size(60, 20);
            this.currentSignal.Subscribe = true;
            this.currentSignal.TabIndex = 10;
            this.currentSignal.TabStop = false;
            this.currentSignal.Text = "0";
            this.currentSignal.UsePrefix = true;
            // 
            // currentSignalLabel
            // 
            this.currentSignalLabel.Location = new System.Drawing.Point(10, 4);
            this.currentSignalLabel.Name = "currentSignalLabel";
            this.currentSignalLabel.Size = new System.Drawing.Size(88, 14);
            this.currentSignalLabel.TabIndex = 17;
            this.currentSignalLabel.Text = "Current signal:";
            // 
            // showSignalsControl
            // 
            this.showSignalsControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.showSignalsControl.Location = new System.Drawing.Point(370, 0);
            this.showSignalsControl.MessageText = "{\\b NOTE!} The selection only applies to what is shown on this page. The condition" +
                "s must be met by all signals before the baseline is automatically started.";
            this.showSignalsControl.Name = "showSignalsControl";
            this.showSignalsControl.Size = new System.Drawing.Size(464, 344);
            this.showSignalsControl.TabIndex = 62;
            // 
            // timer
            // 
            this.timer.Interval = 1000;
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // NonIsoObtainingBaselineControl
            // 
            this.Controls.Add(this.showSignalsControl);
            this.Controls.Add(this.currentSignalLabel);
            this.Controls.Add(this.totalTime);
            this.Controls.Add(this.label21);
            this.Controls.Add(this.groupBox5);
            this.Controls.Add(this.currentSignal);
            this.Controls.Add(this.singleSignalMsgLabel);
            this.Name = "NonIsoObtainingBaselineControl";
            this.Size = new System.Drawing.Size(834, 344);
            this.groupBox5.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

		private void timer_Tick(object sender, EventArgs e)
		{
			// Refreshes the fit first, then copies the provider's remaining time into the caller's
			// edit.
			this.UpdateFit();

			DoubleEx timeLeft = this.baselineDataProvider.GetTimeLeft();
			this.timeLeftEdit.ValueEx = timeLeft;
		}
	}
}
