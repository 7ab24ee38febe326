/*
 * Shows the progress of a baseline collection beside a signal plot. It displays a title, the time
 * left, the current signal and total time, and the slope and standard deviation of a linear fit
 * when exactly one signal is selected. The constructor stores the providers and initializes the
 * embedded signal selector. Event subscriptions and the one-second timer start only when the
 * display-state listener's OnShow runs, and OnHide reverses both. Each timer tick recomputes the
 * fit and refreshes the time left. A fit change rewrites three line data arrays, which the
 * plot-updated handler attaches as curves on the plot's time and signal axes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using System.ComponentModel;
using GaltaVan.LabAssistant.Devices;
using System.Drawing;

namespace GaltaVan.LabAssistant.Experiments.Controllers {
	/// <summary>
	/// A user control used to display which sigals that must be selected to collect the baseline data, 
	/// when automatic is running a text is displayed describing that the calorimeters must meet the 
	/// conditions otherwise. The control also provides the user with a time estimate for how long 
	/// the current collection will take. Finally the fit of the baseline to a linear function is displayed.
	/// </summary>
	public class ObtainingBaselineControl: UserControl, IDisplayStateListener {
		private ShowSignalsControl showSignalsControl;
		private System.ComponentModel.IContainer components;
		private IBaselineDataProvider baselineDataProvider;
		private IShowSignalsProvider showSignalsProvider;
		private Timer timer;
		private FormattedEdit externalTimeLeftEdit;
		/// <summary>
		/// True between OnShow and OnHide. It keeps the subscriptions from being added twice, and
		/// UpdateFit does nothing while it is false.
		/// </summary>
		private bool shown;
		/// <summary>
		/// The fit currently drawn on the plot; null means no fit lines are shown.
		/// </summary>
		private SignalFitHelper.SignalFit currentFit;
		/// <summary>
		/// The fit line and the lines two standard deviations above and below it. These arrays are
		/// created once and only changed in place, so curves built on them in
		/// showSignals_PlotUpdated show later SetLine and RemoveLine calls.
		/// </summary>
		private GaltaVan.UI.Plots.LinePlotDataArray baselineDataArray = new LinePlotDataArray();
		private GaltaVan.UI.Plots.LinePlotDataArray highStdDevDataArray = new LinePlotDataArray();
		private GaltaVan.UI.Plots.LinePlotDataArray lowStdDevDataArray = new LinePlotDataArray();
		private Label currentSignalLabel;
		private LabAssistant.UI.SubscriberEdit totalTime;
		private Label label21;
		private GroupBox groupBox5;
		private Label slopeLabel;
		private FormattedEdit slopeEdit;
		private Label stdDevLabel;
		private FormattedEdit stdDevEdit;
		private Label singleFitMsgLabel;
		private LabAssistant.UI.SubscriberEdit currentSignal;
		private Label singleSignalMsgLabel;
		private Panel signalAndFitPanel;
		private RichTextLabel titleLabel;
		private Label elapsedTimeLabel;
		private Panel timePanel;
		private GaltaVan.LabAssistant.UI.SubscriberEdit timeLeftEdit;
		/// <summary>
		/// Vertical gaps between title and time panel, and between time panel and signal panel,
		/// taken from the designer layout. UpdateControls uses them to stack whichever sections are
		/// visible.
		/// </summary>
		private int[] ctrlDistances;


		/// <param name="baselineDataProvider">Provides the signalfits for the baseline control.</param>
		/// <param name="showSignalsProvider">The object providing which signals to plot.</param>
		/// <param name="externalTimeLeftEdit">An external time edit control to be used or null if no external control should be used.</param>
		public ObtainingBaselineControl(IBaselineDataProvider baselineDataProvider, IShowSignalsProvider showSignalsProvider, FormattedEdit externalTimeLeftEdit, GaltaVan.DataSets.FloatValue totalTimeValue)
			: this(baselineDataProvider, showSignalsProvider, externalTimeLeftEdit, totalTimeValue, new ShowSignalsState(true, false)) { }



		/// <summary>
		/// Creates a new ObtainingBaselineControl.
		/// </summary>
		/// <param name="baselineDataProvider">Provides the signalfits for the baseline control.</param>
		/// <param name="showSignalsProvider">The object providing which signals to plot.</param>
		/// <param name="externalTimeLeftEdit">An external time edit control to be used or null if no external control should be used.</param>
		public ObtainingBaselineControl(IBaselineDataProvider baselineDataProvider, IShowSignalsProvider showSignalsProvider, FormattedEdit externalTimeLeftEdit, GaltaVan.DataSets.FloatValue totalTimeValue, ShowSignalsState showSignalsState) {
			InitializeComponent();

			this.externalTimeLeftEdit = externalTimeLeftEdit;
			// Must be captured before UpdateControls moves the panels. With the designer positions
			// (title at 0, time panel at 30, signal panel at 50), this gives {30, 20}.
			ctrlDistances = new int[] { timePanel.Top - titleLabel.Top, signalAndFitPanel.Top - timePanel.Top };

			this.baselineDataProvider = baselineDataProvider;
			this.showSignalsProvider = showSignalsProvider;

			totalTime.SetDataSetValue(totalTimeValue);

			showSignalsControl.Init(showSignalsProvider, showSignalsState);

			// shown is still false here, so the fit part of UpdateControls has no effect until
			// OnShow.
			UpdateControls();
		}

		/// <summary>
		/// Stacks the visible sections from the title's top. With a non-empty Text and no external
		/// edit, the time panel lands at 30 and the signal panel at 50. With empty Text and an
		/// external edit, the signal panel moves up to the title's position. The null check also
		/// covers Text changing before the constructor has set ctrlDistances and the providers.
		/// </summary>
		private void UpdateControls() {
			if (showSignalsProvider == null || baselineDataProvider == null)
				return;
			int top = titleLabel.Top;
			if (Text.Length > 0) {
				top += ctrlDistances[0];
				titleLabel.Visible = true;
			} else
				titleLabel.Visible = false;
			if (externalTimeLeftEdit == null) {
				timePanel.Visible = true;
				timePanel.Top = top;
				top += ctrlDistances[1];
			} else
				timePanel.Visible = false;
			signalAndFitPanel.Top = top;
			int[] showSignals = showSignalsProvider.GetShowSignals();
			// An empty selection counts as not single, so the message label replaces the
			// current-signal readout.
			bool singleSignal = showSignals.Length == 1;
			UpdateFit();
			if (singleSignal)
				currentSignal.SetDataSetValue(baselineDataProvider.GetCurrentSignal(showSignals[0]));
			currentSignalLabel.Visible = singleSignal;
			currentSignal.Visible = singleSignal;
			singleSignalMsgLabel.Visible = !singleSignal;
		}

		/// <summary>
		/// The title's visibility depends on Text, so every text change triggers a relayout.
		/// </summary>
		protected override void OnTextChanged(EventArgs e) {
			base.OnTextChanged(e);
			titleLabel.Text = Text;
			UpdateControls();
		}

		[DefaultValue("")]
		public override string Text {
			get { return base.Text; }
			set { base.Text = value; }
		}

		/// <summary>
		/// Subscribes before calling UpdateControls, and UpdateControls now sees shown as true and
		/// evaluates the fit. The timer is enabled last.
		/// </summary>
		void IDisplayStateListener.OnShow() {
			if (!shown) {
				shown = true;
				if (showSignalsProvider != null)
					showSignalsProvider.ShowSignalsChanged += new EventHandler(showSignalsProvider_ShowSignalsChanged);
				showSignalsControl.PlotUpdated += new EventHandler(showSignals_PlotUpdated);

				UpdateControls();
				timer.Enabled = true;
			}
		}

		/// <summary>
		/// Removing a newly created delegate works because delegates with the same target and
		/// method compare equal.
		/// </summary>
		void IDisplayStateListener.OnHide() {
			if (shown) {
				if (showSignalsProvider != null)
					showSignalsProvider.ShowSignalsChanged -= new EventHandler(showSignalsProvider_ShowSignalsChanged);
				showSignalsControl.PlotUpdated -= new EventHandler(showSignals_PlotUpdated);
				shown = false;
				timer.Enabled = false;
			}
		}

		#region OnCurrentFitChanged

		/// <summary>
		/// The end value extends the line from the offset at the start time. For example, start 0
		/// s, end 100 s, slope 0.01, offset 5 gives an end value of 6, with bands at 5±2σ and 6±2σ.
		/// Drawing a fit repaints at once via Update, while clearing it only invalidates.
		/// </summary>
		protected virtual void OnCurrentFitChanged(EventArgs e) {
			SignalFitHelper.SignalFit sf = currentFit;
			if (sf != null) {
				double slope = sf.getSlope();
				double startTime = sf.getStartTime();
				double endTime = sf.getEndTime();
				double startValue = sf.getOffset();
				double endValue = (endTime - startTime) * slope + startValue;
				double stdDev = sf.getStdDev();
				baselineDataArray.SetLine(startTime, startValue, endTime, endValue);
				highStdDevDataArray.SetLine(startTime, startValue + 2 * stdDev, endTime, endValue + 2 * stdDev);
				lowStdDevDataArray.SetLine(startTime, startValue - 2 * stdDev, endTime, endValue - 2 * stdDev);
				showSignalsControl.PlotControl.updatePlot();
				showSignalsControl.PlotControl.Update();
			} else {
				baselineDataArray.RemoveLine();
				highStdDevDataArray.RemoveLine();
				lowStdDevDataArray.RemoveLine();
				showSignalsControl.PlotControl.updatePlot();
				showSignalsControl.PlotControl.Invalidate();
			}
		}

		#endregion

		/// <summary>
		/// Sets currentFit and raises the change on every call that gets a non-null fit, so the
		/// plot is redrawn on each tick. A null fit, or a selection that is not single, raises the
		/// change only when a fit was previously drawn.
		/// </summary>
		private void UpdateFit() {
			if (shown && showSignalsProvider != null && baselineDataProvider != null) {
				int[] showSignals = showSignalsProvider.GetShowSignals();
				if (showSignals.Length == 1) {
					singleFitMsgLabel.Visible = false;
					stdDevEdit.Visible = true;
					stdDevLabel.Visible = true;
					slopeEdit.Visible = true;
					slopeLabel.Visible = true;
					SignalFitHelper.SignalFit signalFit = baselineDataProvider.GetSignalFit(showSignals[0]);
					if (signalFit != null) {
						slopeEdit.Value = signalFit.getSlope();
						stdDevEdit.Value = signalFit.getStdDev();
						currentFit = signalFit;
						OnCurrentFitChanged(EventArgs.Empty);
					} else {
						slopeEdit.Undefined = true;
						stdDevEdit.Undefined = true;
						if (currentFit != null) {
							currentFit = null;
							OnCurrentFitChanged(EventArgs.Empty);
						}
					}
				} else {
					singleFitMsgLabel.Visible = true;
					stdDevEdit.Visible = false;
					stdDevLabel.Visible = false;
					slopeEdit.Visible = false;
					slopeLabel.Visible = false;
					stdDevEdit.Undefined = true;
					slopeEdit.Undefined = true;
					if (currentFit != null) {
						currentFit = null;
						OnCurrentFitChanged(EventArgs.Empty);
					}
				}
			}
		}

		private void showSignalsProvider_ShowSignalsChanged(object source, EventArgs e) {
			UpdateControls();
		}

		/// <summary>
		/// Uses the first scalar axis at the bottom with seconds as its unit as the time axis, and
		/// the first scalar left vertical axis as the signal axis. If either is missing, no fit
		/// curves are added. Three curves are added each time this event fires.
		/// </summary>
		private void showSignals_PlotUpdated(object source, EventArgs e) {
			PlotControl plotControl = showSignalsControl.PlotControl;

			// find a time axis
			Axis[] axes = plotControl.getAxes();
			ScalarAxis time = null, signal = null;
			for (int i = 0; i < axes.Length; i++) {
				if (axes[i] is ScalarAxis) {
					ScalarAxis timeCandidate = (ScalarAxis)axes[i];
					if (time == null &&
					   timeCandidate.AxisType == AxisType.HorizontalBottom &&
					   timeCandidate.UnitType == AxisUnitType.Seconds)
						time = timeCandidate;
					if (signal == null &&
					   timeCandidate.AxisType == AxisType.VerticalLeft)
						signal = timeCandidate;
				}
			}
			if (time != null && signal != null) {
				XYCurve c = new XYCurve(time, signal, baselineDataArray);
				c.setCurveLinePenColor(Color.Green);
				plotControl.addPlotPart(c);
				c = new XYCurve(time, signal, highStdDevDataArray);
				// Both deviation bands share this darker green to set them apart from the green
				// fit line.
				c.setCurveLinePenColor(Color.FromArgb(0, 96, 0));
				plotControl.addPlotPart(c);
				c = new XYCurve(time, signal, lowStdDevDataArray);
				c.setCurveLinePenColor(Color.FromArgb(0, 96, 0));
				plotControl.addPlotPart(c);
			}

		}

		/// <summary>
		/// The timer was created with the components container, so it is disposed along with it.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing && (components != null))
				components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.showSignalsControl = new GaltaVan.LabAssistant.Experiments.Controllers.ShowSignalsControl();
			this.timer = new System.Windows.Forms.Timer(this.components);
			this.signalAndFitPanel = new System.Windows.Forms.Panel();
			this.currentSignalLabel = new System.Windows.Forms.Label();
			this.totalTime = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label21 = new System.Windows.Forms.Label();
			this.groupBox5 = new System.Windows.Forms.GroupBox();
			this.slopeLabel = new System.Windows.Forms.Label();
			this.slopeEdit = new GaltaVan.UI.FormattedEdit();
			this.stdDevLabel = new System.Windows.Forms.Label();
			this.stdDevEdit = new GaltaVan.UI.FormattedEdit();
			this.singleFitMsgLabel = new System.Windows.Forms.Label();
			this.currentSignal = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.singleSignalMsgLabel = new System.Windows.Forms.Label();
			this.titleLabel = new GaltaVan.UI.RichTextLabel();
			this.timePanel = new System.Windows.Forms.Panel();
			this.elapsedTimeLabel = new System.Windows.Forms.Label();
			this.timeLeftEdit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.signalAndFitPanel.SuspendLayout();
			this.groupBox5.SuspendLayout();
			this.timePanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// showSignalsControl
			// 
			this.showSignalsControl.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
						| AnchorStyles.Left)
						| AnchorStyles.Right)));
			this.showSignalsControl.Location = new System.Drawing.Point(370, 0);
			this.showSignalsControl.MessageText = "{\\b NOTE!} The selection only applies to what is shown on this page. The conditions" +
				" must be met by all signals before the baseline is automatically started.";
			this.showSignalsControl.Name = "showSignalsControl";
			this.showSignalsControl.Size = new System.Drawing.Size(464, 344);
			this.showSignalsControl.TabIndex = 62;
			// 
			// timer
			// 
			this.timer.Interval = 1000;
			this.timer.Tick += new System.EventHandler(this.timer_Tick);
			// 
			// signalAndFitPanel
			// 
			this.signalAndFitPanel.Controls.AddRange(new Control[] {
            this.currentSignalLabel,
            this.totalTime,
            this.label21,
            this.groupBox5,
            this.currentSignal,
            this.singleSignalMsgLabel});
			this.signalAndFitPanel.Location = new System.Drawing.Point(0, 50);
			this.signalAndFitPanel.Name = "signalAndFitPanel";
			this.signalAndFitPanel.Size = new System.Drawing.Size(312, 146);
			this.signalAndFitPanel.TabIndex = 63;
			// 
			// currentSignalLabel
			// 
			this.currentSignalLabel.Location = new System.Drawing.Point(10, 4);
			this.currentSignalLabel.Name = "currentSignalLabel";
			this.currentSignalLabel.Size = new System.Drawing.Size(88, 14);
			this.currentSignalLabel.TabIndex = 23;
			this.currentSignalLabel.Text = "Current signal:";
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
			this.totalTime.TabIndex = 21;
			this.totalTime.TabStop = false;
			this.totalTime.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.Value;
			// 
			// label21
			// 
			this.label21.Location = new System.Drawing.Point(10, 26);
			this.label21.Name = "label21";
			this.label21.Size = new System.Drawing.Size(86, 16);
			this.label21.TabIndex = 19;
			this.label21.Text = "Total time:";
			// 
			// groupBox5
			// 
			this.groupBox5.Controls.AddRange(new Control[] {
            this.slopeLabel,
            this.slopeEdit,
            this.stdDevLabel,
            this.stdDevEdit,
            this.singleFitMsgLabel});
			this.groupBox5.Location = new System.Drawing.Point(0, 64);
			this.groupBox5.Name = "groupBox5";
			this.groupBox5.Size = new System.Drawing.Size(258, 66);
			this.groupBox5.TabIndex = 20;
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
			this.slopeEdit.ValueUnit = "W/s";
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
			this.stdDevEdit.ValueUnit = "W";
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
			this.currentSignal.TabIndex = 18;
			this.currentSignal.TabStop = false;
			this.currentSignal.UsePrefix = true;
			// 
			// singleSignalMsgLabel
			// 
			this.singleSignalMsgLabel.Location = new System.Drawing.Point(8, 4);
			this.singleSignalMsgLabel.Name = "singleSignalMsgLabel";
			this.singleSignalMsgLabel.Size = new System.Drawing.Size(270, 14);
			this.singleSignalMsgLabel.TabIndex = 22;
			this.singleSignalMsgLabel.Text = "Select a single calorimeter to view the current signal";
			// 
			// titleLabel
			// 
			this.titleLabel.Font = new Font("Arial", 10F, FontStyle.Bold);
			this.titleLabel.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			this.titleLabel.Name = "titleLabel";
			this.titleLabel.Size = new System.Drawing.Size(356, 23);
			this.titleLabel.TabIndex = 66;
			this.titleLabel.VerticalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			this.titleLabel.WordWrap = true;
			// 
			// timePanel
			// 
			this.timePanel.Controls.AddRange(new Control[] {
            this.elapsedTimeLabel,
            this.timeLeftEdit});
			this.timePanel.Location = new System.Drawing.Point(0, 30);
			this.timePanel.Name = "timePanel";
			this.timePanel.Size = new System.Drawing.Size(360, 20);
			this.timePanel.TabIndex = 67;
			// 
			// elapsedTimeLabel
			// 
			this.elapsedTimeLabel.Location = new System.Drawing.Point(10, 2);
			this.elapsedTimeLabel.Name = "elapsedTimeLabel";
			this.elapsedTimeLabel.Size = new System.Drawing.Size(88, 16);
			this.elapsedTimeLabel.TabIndex = 65;
			this.elapsedTimeLabel.Text = "Time left:";
			// 
			// timeLeftEdit
			// 
			this.timeLeftEdit.AllowFocus = false;
			this.timeLeftEdit.EditColor = System.Drawing.SystemColors.Control;
			this.timeLeftEdit.DataSetKey = null;
			this.timeLeftEdit.Format = "##m ##s";
			this.timeLeftEdit.Location = new System.Drawing.Point(122, 0);
			this.timeLeftEdit.Name = "timeLeftEdit";
			this.timeLeftEdit.ParsePrefix = false;
			this.timeLeftEdit.ReadOnly = true;
			this.timeLeftEdit.Size = new System.Drawing.Size(90, 20);
			this.timeLeftEdit.TabIndex = 66;
			this.timeLeftEdit.TabStop = false;
			// 
			// ObtainingBaselineControl
			// 
			this.Controls.AddRange(new Control[] {
            this.titleLabel,
            this.timePanel,
            this.signalAndFitPanel,
            this.showSignalsControl});
			this.Name = "ObtainingBaselineControl";
			this.Size = new System.Drawing.Size(834, 344);
			this.signalAndFitPanel.ResumeLayout(false);
			this.groupBox5.ResumeLayout(false);
			this.timePanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		/// <summary>
		/// Copies the time left to the external edit when one was given. An invalid duration or a
		/// missing provider marks both displays as undefined.
		/// </summary>
		private void timer_Tick(object sender, EventArgs e) {
			UpdateFit();
			if (baselineDataProvider != null) {
				GaltaVan.Util.DoubleEx dur = baselineDataProvider.GetTimeLeft();
				if (dur.Valid) {
					timeLeftEdit.Value = dur.Value;
					if (externalTimeLeftEdit != null)
						externalTimeLeftEdit.Value = dur.Value;
				} else {
					timeLeftEdit.Undefined = true;
					if (externalTimeLeftEdit != null)
						externalTimeLeftEdit.Undefined = true;
				}
			} else {
				timeLeftEdit.Undefined = true;
				if (externalTimeLeftEdit != null)
					externalTimeLeftEdit.Undefined = true;
			}
		}



	}
}
