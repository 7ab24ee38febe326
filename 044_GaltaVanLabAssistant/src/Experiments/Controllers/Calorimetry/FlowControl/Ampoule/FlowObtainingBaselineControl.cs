/*
 * Shows the progress of a baseline measurement: total time, the current signal, and the slope and
 * standard deviation of the baseline's linear fit. The fit line and lines at ±2 standard
 * deviations are drawn on the ShowSignalsControl plot. OnShow subscribes to the selection and plot
 * events, refreshes the controls and starts a one-second timer; OnHide reverses each of these
 * steps. Each timer tick refits and writes the remaining time into an edit owned by the caller.
 * The fit lines live in three data arrays that are attached as curves whenever the plot is rebuilt
 * and changed in place when the fit changes.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Analysis;

using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Analysis;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.ReferenceData;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl.Ampoule;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Calorimetry;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl.Ampoule {
	public class FlowObtainingBaselineControl : System.Windows.Forms.UserControl, IDisplayStateListener {
		private Label singleSignalMsgLabel;
		private SubscriberEdit totalTime;
		private Label label21;
		private GroupBox groupBox5;
		private Label singleFitMsgLabel;
		private Label slopeLabel;
		private FormattedEdit slopeEdit;
		private Label stdDevLabel;
		private FormattedEdit stdDevEdit;
		private SubscriberEdit currentSignal;
		private Label currentSignalLabel;
		private ShowSignalsControl showSignalsControl;
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Either provider may be null. UpdateControls and UpdateFit then return early, and the
		/// timer starts only when a baseline provider exists.
		/// </summary>
		private GaltaVan.LabAssistant.Experiments.Controllers.IBaselineDataProvider baselineDataProvider;
		private IShowSignalsProvider showSignalsProvider;

		/// <summary>
		/// Curves created in showSignals_PlotUpdated keep these arrays, so OnCurrentFitChanged only
		/// changes their contents and then refreshes the plot.
		/// </summary>
		private LinePlotDataArray baselineDataArray = new LinePlotDataArray();
		private LinePlotDataArray highStdDevDataArray = new LinePlotDataArray();
		private LinePlotDataArray lowStdDevDataArray = new LinePlotDataArray();

		public FlowObtainingBaselineControl( GaltaVan.LabAssistant.Experiments.Controllers.IBaselineDataProvider baselineDataProvider, IShowSignalsProvider showSignalsProvider,
			FormattedEdit timeLeftEdit, FloatValue totalTimeValue, ShowSignalsState showSignalsState) {
			InitializeComponent();

			this.baselineDataProvider = baselineDataProvider;
			this.showSignalsProvider = showSignalsProvider;
			this.timeLeftEdit = timeLeftEdit;
			totalTime.SetDataSetValue( totalTimeValue);
			showSignalsControl.Init( showSignalsProvider, showSignalsState);
		}

		private Timer timer;
		private FormattedEdit timeLeftEdit;

		/// <summary>
		/// Guards against repeated OnShow or OnHide calls, so handlers are not added twice or
		/// removed when they were never added.
		/// </summary>
		private bool shown = false;

		void GaltaVan.UI.IDisplayStateListener.OnShow() {
			if( !shown) {
				shown = true;

				if( showSignalsProvider != null) {
					showSignalsProvider.ShowSignalsChanged += new EventHandler( showSignalsProvider_ShowSignalsChanged);
				}

				showSignalsControl.PlotUpdated += new EventHandler( showSignals_PlotUpdated);

				UpdateControls();
				
				if( this.baselineDataProvider != null) {
					timer.Enabled = true;
				}
			}
		}

		void GaltaVan.UI.IDisplayStateListener.OnHide() {
			if( shown) {
				if( showSignalsProvider != null) {
					// Removal through a new delegate works because delegates with the same target
					// and method compare equal.
					showSignalsProvider.ShowSignalsChanged -= new EventHandler( showSignalsProvider_ShowSignalsChanged);
				}

				showSignalsControl.PlotUpdated -= new EventHandler( showSignals_PlotUpdated);

				shown = false;

				// We stop the timer to prevent it from accessing the controls
				// after they have been disposed.
				timer.Enabled = false;
			}
		}

		/// <summary>
		/// Example: start 0, end 3600, offset 2, slope 0.001 gives endY = 3600*0.001 + 2 = 5.6.
		/// With a stdDev of 0.1, the upper line runs from 2.2 to 5.8 and the lower from 1.8 to 5.4.
		/// A null fit removes all three lines.
		/// </summary>
		protected virtual void OnCurrentFitChanged( System.EventArgs e) {
			SignalFitHelper.SignalFit currentFit = this.currentFit; // atomic reference
			if( currentFit != null) {
				double slope = currentFit.getSlope();
				double startTime = currentFit.getStartTime();
				double endTime = currentFit.getEndTime();
				double startY = currentFit.getOffset();
				double endY = (endTime - startTime)*slope + startY;

				double stdDev = currentFit.getStdDev();
				
				baselineDataArray.SetLine( startTime, startY, endTime, endY);
				highStdDevDataArray.SetLine( startTime, startY + 2.0*stdDev, endTime, endY + 2.0*stdDev);
				lowStdDevDataArray.SetLine( startTime, startY - 2.0*stdDev, endTime, endY - 2.0*stdDev);

				showSignalsControl.PlotControl.updatePlot();
				showSignalsControl.PlotControl.Update();
			}
			else {
				baselineDataArray.RemoveLine();
				highStdDevDataArray.RemoveLine();
				lowStdDevDataArray.RemoveLine();

				showSignalsControl.PlotControl.updatePlot();
				showSignalsControl.PlotControl.Invalidate();
			}
		}

		protected override void Dispose( bool disposing) {
			if( disposing) {
				if( components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing);
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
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
			this.timer = new System.Windows.Forms.Timer( this.components);
			this.groupBox5.SuspendLayout();
			this.SuspendLayout();
			// 
			// singleSignalMsgLabel
			// 
			this.singleSignalMsgLabel.Location = new System.Drawing.Point( 8, 4);
			this.singleSignalMsgLabel.Name = "singleSignalMsgLabel";
			this.singleSignalMsgLabel.Size = new System.Drawing.Size( 306, 14);
			this.singleSignalMsgLabel.TabIndex = 16;
			this.singleSignalMsgLabel.Text = "Select a single calorimeter to view the current signal";
			// 
			// totalTime
			// 
			this.totalTime.AllowFocus = false;
			this.totalTime.DataSetKey = null;
			this.totalTime.Format = "##m ##s";
			this.totalTime.Location = new System.Drawing.Point( 122, 24);
			this.totalTime.Name = "totalTime";
			this.totalTime.ParsePrefix = false;
			this.totalTime.ParseRelativeTime = true;
			this.totalTime.Size = new System.Drawing.Size( 60, 20);
			this.totalTime.Subscribe = true;
			this.totalTime.TabIndex = 15;
			this.totalTime.TabStop = false;
			this.totalTime.Text = "0s";
			this.totalTime.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.WhenVisible;
			// 
			// label21
			// 
			this.label21.Location = new System.Drawing.Point( 10, 26);
			this.label21.Name = "label21";
			this.label21.Size = new System.Drawing.Size( 54, 16);
			this.label21.TabIndex = 11;
			this.label21.Text = "Total time";
			// 
			// groupBox5
			// 
			this.groupBox5.Controls.AddRange( new System.Windows.Forms.Control[] {
																					 this.slopeLabel,
																					 this.slopeEdit,
																					 this.stdDevLabel,
																					 this.stdDevEdit,
																					 this.singleFitMsgLabel});
			this.groupBox5.Location = new System.Drawing.Point( 0, 64);
			this.groupBox5.Name = "groupBox5";
			this.groupBox5.Size = new System.Drawing.Size( 258, 66);
			this.groupBox5.TabIndex = 12;
			this.groupBox5.TabStop = false;
			this.groupBox5.Text = "Linear fit of the baseline";
			// 
			// slopeLabel
			// 
			this.slopeLabel.Location = new System.Drawing.Point( 12, 20);
			this.slopeLabel.Name = "slopeLabel";
			this.slopeLabel.Size = new System.Drawing.Size( 36, 16);
			this.slopeLabel.TabIndex = 0;
			this.slopeLabel.Text = "Slope:";
			// 
			// slopeEdit
			// 
			this.slopeEdit.AllowFocus = false;
			this.slopeEdit.EditColor = System.Drawing.SystemColors.Control;
			this.slopeEdit.Format = "#.###";
			this.slopeEdit.Location = new System.Drawing.Point( 142, 18);
			this.slopeEdit.Name = "slopeEdit";
			this.slopeEdit.ReadOnly = true;
			this.slopeEdit.Size = new System.Drawing.Size( 60, 20);
			this.slopeEdit.TabIndex = 2;
			this.slopeEdit.UsePrefix = true;
			this.slopeEdit.Value = 1E-06F;
			this.slopeEdit.WantedUnit = "W/h";
			// 
			// stdDevLabel
			// 
			this.stdDevLabel.Location = new System.Drawing.Point( 12, 42);
			this.stdDevLabel.Name = "stdDevLabel";
			this.stdDevLabel.Size = new System.Drawing.Size( 120, 16);
			this.stdDevLabel.TabIndex = 3;
			this.stdDevLabel.Text = "Standard deviation:";
			// 
			// stdDevEdit
			// 
			this.stdDevEdit.AllowFocus = false;
			this.stdDevEdit.EditColor = System.Drawing.SystemColors.Control;
			this.stdDevEdit.Format = "#.###";
			this.stdDevEdit.Location = new System.Drawing.Point( 142, 40);
			this.stdDevEdit.Name = "stdDevEdit";
			this.stdDevEdit.ReadOnly = true;
			this.stdDevEdit.Size = new System.Drawing.Size( 60, 20);
			this.stdDevEdit.TabIndex = 1;
			this.stdDevEdit.UsePrefix = true;
			this.stdDevEdit.Value = 1E-06F;
			this.stdDevEdit.WantedUnit = "W";
			// 
			// singleFitMsgLabel
			// 
			this.singleFitMsgLabel.Location = new System.Drawing.Point( 12, 20);
			this.singleFitMsgLabel.Name = "singleFitMsgLabel";
			this.singleFitMsgLabel.Size = new System.Drawing.Size( 228, 36);
			this.singleFitMsgLabel.TabIndex = 4;
			this.singleFitMsgLabel.Text = "Select a single calorimeter to view the results of the fit";
			// 
			// currentSignal
			// 
			this.currentSignal.AllowFocus = false;
			this.currentSignal.EditColor = System.Drawing.SystemColors.Info;
			this.currentSignal.DataSetKey = null;
			this.currentSignal.Format = "0000##.";
			this.currentSignal.Location = new System.Drawing.Point( 122, 0);
			this.currentSignal.Name = "currentSignal";
			this.currentSignal.Size = new System.Drawing.Size( 60, 20);
			this.currentSignal.Subscribe = true;
			this.currentSignal.TabIndex = 10;
			this.currentSignal.TabStop = false;
			this.currentSignal.Text = "0";
			this.currentSignal.UsePrefix = true;
			// 
			// currentSignalLabel
			// 
			this.currentSignalLabel.Location = new System.Drawing.Point( 10, 4);
			this.currentSignalLabel.Name = "currentSignalLabel";
			this.currentSignalLabel.Size = new System.Drawing.Size( 88, 14);
			this.currentSignalLabel.TabIndex = 17;
			this.currentSignalLabel.Text = "Current signal:";
			// 
			// showSignalsControl
			// 
			this.showSignalsControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.showSignalsControl.Location = new System.Drawing.Point( 370, 0);
			this.showSignalsControl.MessageText = "{\\b NOTE!} The selection only applies to what is shown on this page. The conditions" +
				" must be met by all signals before the baseline is automatically started.";
			this.showSignalsControl.Name = "showSignalsControl";
			this.showSignalsControl.Size = new System.Drawing.Size( 464, 344);
			this.showSignalsControl.TabIndex = 62;
			// 
			// timer
			// 
			this.timer.Interval = 1000;
			this.timer.Tick += new System.EventHandler( this.timer_Tick);
			// 
			// NonIsoObtainingBaselineControl
			// 
			this.Controls.AddRange( new System.Windows.Forms.Control[] {
																		   this.showSignalsControl,
																		   this.currentSignalLabel,
																		   this.totalTime,
																		   this.label21,
																		   this.groupBox5,
																		   this.currentSignal,
																		   this.singleSignalMsgLabel});
			this.Name = "NonIsoObtainingBaselineControl";
			this.Size = new System.Drawing.Size( 834, 344);
			this.groupBox5.ResumeLayout( false);
			this.ResumeLayout( false);

		}
		#endregion

		/// <summary>
		/// Runs every 1000 ms while the control is shown; an invalid time left marks the edit as
		/// undefined instead of leaving a stale value.
		/// </summary>
		private void timer_Tick(object sender, System.EventArgs e) {

			UpdateFit();

			DoubleEx timeLeft = baselineDataProvider.GetTimeLeft();
			if( timeLeft.Valid) {
				timeLeftEdit.Value = timeLeft.Value;
			}
			else {
				timeLeftEdit.Undefined = true;
			}
		}
		private SignalFitHelper.SignalFit currentFit = null;

		/// <summary>
		/// The current-signal edit is shown only when exactly one signal is selected; zero or
		/// several selected signals show the message label instead.
		/// </summary>
		private void UpdateControls() {
			if( showSignalsProvider == null || baselineDataProvider == null) {
				return;
			}

			int[] showSignalIndices = showSignalsProvider.GetShowSignals();

			bool singleSignal = (showSignalIndices.Length == 1);
			UpdateFit();

			if( singleSignal) {
				currentSignal.SetDataSetValue( baselineDataProvider.GetCurrentSignal( showSignalIndices[0]));
			}

			currentSignalLabel.Visible = singleSignal;
			currentSignal.Visible = singleSignal;

			singleSignalMsgLabel.Visible = !singleSignal;
		}

		/// <summary>
		/// A fit is shown only for exactly one selected signal. A fit that is present is redrawn on
		/// every call, which includes each timer tick. When there is no fit, the lines are removed
		/// and the plot refreshed only if a fit was showing, which avoids redundant redraws.
		/// </summary>
		private void UpdateFit() {
			if( !shown || showSignalsProvider == null || baselineDataProvider == null) {
				return;
			}

			int[] showSignalIndices = showSignalsProvider.GetShowSignals();
			if( showSignalIndices.Length == 1) {
				singleFitMsgLabel.Visible = false;

				stdDevEdit.Visible = true;
				stdDevLabel.Visible = true;
				slopeEdit.Visible = true;
				slopeLabel.Visible = true;

				SignalFitHelper.SignalFit signalFit = baselineDataProvider.GetSignalFit( showSignalIndices[0]);
				if( signalFit != null) {
					slopeEdit.Value = signalFit.getSlope();
					stdDevEdit.Value = signalFit.getStdDev();
					this.currentFit = signalFit;

					OnCurrentFitChanged( EventArgs.Empty);
				}
				else {
					slopeEdit.Undefined = true;
					stdDevEdit.Undefined = true;

					if( currentFit != null) {
						currentFit = null;
						OnCurrentFitChanged( EventArgs.Empty);
					}
				}
			}
			else {
				singleFitMsgLabel.Visible = true;

				stdDevEdit.Visible = false;
				stdDevLabel.Visible = false;
				slopeEdit.Visible = false;
				slopeLabel.Visible = false;

				stdDevEdit.Undefined = true;
				slopeEdit.Undefined = true;

				if( currentFit != null) {
					currentFit = null;
					OnCurrentFitChanged( EventArgs.Empty);
				}
			}
		}

		private void showSignalsProvider_ShowSignalsChanged(object source, EventArgs e) {
			UpdateControls();
		}

		/// <summary>
		/// Runs after the plot is rebuilt. The first ELAPSED scalar axis becomes x and the first
		/// HEATFLOW scalar axis becomes y. If either is missing, no fit curves are added. The fit
		/// line is green and the ±2σ lines are a darker green, RGB (0,128,0).
		/// </summary>
		private void showSignals_PlotUpdated( object source, EventArgs e) {
			PlotControl plotControl = showSignalsControl.PlotControl;
			Axis[] axes = plotControl.getAxes();

			ScalarAxis xAxis = null;
			ScalarAxis yAxis = null;

			for( int i = 0; i < axes.Length; i++) {
				if( axes[i] is ScalarAxis) {
					ScalarAxis scalarAxis = (ScalarAxis)axes[i];

					if( xAxis == null && scalarAxis.AxisType == AxisType.ELAPSED) {
						xAxis = scalarAxis;
					}

					if( yAxis == null && scalarAxis.AxisType == AxisType.HEATFLOW) {
						yAxis = scalarAxis;
					}
				}
			}

			if( xAxis != null && yAxis != null) {
				XYCurve curve;

				curve = new XYCurve( xAxis, yAxis, baselineDataArray);
				curve.setCurveLinePenColor( Color.Green);
				plotControl.addPlotPart( curve);

				curve = new XYCurve( xAxis, yAxis, highStdDevDataArray);
				curve.setCurveLinePenColor( Color.FromArgb( 0, 128, 0));
				plotControl.addPlotPart( curve);

				curve = new XYCurve( xAxis, yAxis, lowStdDevDataArray);
				curve.setCurveLinePenColor( Color.FromArgb( 0, 128, 0));
				plotControl.addPlotPart( curve);
			}
		}
	}
}
