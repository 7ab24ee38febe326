/*
 * Shows signal plots next to a fit-conditions panel, keeps an elapsed-time field refreshed once a
 * second while that field is displayed, and overlays the current linear fit and its ±2σ bands on
 * the plot. Init hands the providers to the two child controls, subscribes to their fit-change and
 * plot-update events, and tracks display state on whichever elapsed-time edit is in use: the
 * external one if given, otherwise the internal one. Layout relies on ctrlDistances, which the
 * parameterless constructor captures before anything is moved. Dispose detaches the display-state
 * handler from the same edit that Init chose.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Documents;
using GaltaVan.LabAssistant.UI.PlotLayout;

namespace GaltaVan.LabAssistant.Experiments.Controllers {
	public class WaitForStabilityControl : System.Windows.Forms.UserControl {
		ShowSignalsControl signalStabilityShowSignalsControl;
		private ShowSignalsState showSignalsState;
		private System.Windows.Forms.Timer timer;
		private SignalConditionsFitControl signalConditionsFitControl;
		private System.ComponentModel.IContainer components;

		private ISignalConditionsDataProvider signalConditionsDataProvider;
		private ISignalConditionsProvider signalConditionsProvider;
		private GaltaVan.UI.FormattedEdit externalElapsedTimeEdit;
		private GaltaVan.UI.RichTextLabel titleLabel;
		private Panel elapsedTimePanel;
		private Label elapsedTimeLabel;
		private SubscriberEdit elapsedTimeEdit;


		/// <summary>
		/// These three arrays are created once and reused, so AddFitCurves can attach curves to
		/// them before any fit exists, and signalConditions_CurrentFitChanged only rewrites their
		/// points.
		/// </summary>
		LinePlotDataArray baselineDataArray = new LinePlotDataArray();
		LinePlotDataArray highStdDevDataArray = new LinePlotDataArray();
		LinePlotDataArray lowStdDevDataArray = new LinePlotDataArray();

		public WaitForStabilityControl(
			ISignalConditionsDataProvider signalConditionsDataProvider, 
			ISignalConditionsProvider signalConditionsProvider, 
			IShowSignalsProvider showSignalsProvider,
			GaltaVan.UI.FormattedEdit elapsedTimeEdit,
			ShowSignalsState showSignalsState) : this() {

			Init(signalConditionsDataProvider,signalConditionsProvider,showSignalsProvider, elapsedTimeEdit, showSignalsState);
		}

		/// <summary>
		/// Uses the default ShowSignalsState(false,false) through the four-argument Init.
		/// </summary>
		public WaitForStabilityControl(
			ISignalConditionsDataProvider signalConditionsDataProvider, 
			ISignalConditionsProvider signalConditionsProvider, 
			IShowSignalsProvider showSignalsProvider,
			GaltaVan.UI.FormattedEdit elapsedTimeEdit) : this() {

			Init(signalConditionsDataProvider,signalConditionsProvider,showSignalsProvider, elapsedTimeEdit);
		}
	

		public WaitForStabilityControl() {
			// This must run first: the distances below are read from the designer positions,
			// before UpdateControls moves anything.
			InitializeComponent();

			// "Magic" numbers
			this.ctrlDistances = new int[] { elapsedTimePanel.Top - titleLabel.Top, signalConditionsFitControl.Top - elapsedTimePanel.Top};


		}

		/// <summary>
		/// Vertical gaps from the designer layout: [0] is title top to elapsed-time panel top, and
		/// [1] is panel top to fit-control top. The title keeps its default Top of 0 and the others
		/// sit at 30 and 56, so this gives {30, 26}.
		/// </summary>
		private int[] ctrlDistances;

		/// <summary>
		/// Child controls are initialized before their events are subscribed. The timer starts in
		/// step with the tracked edit's current visibility, and later changes arrive through
		/// timeEdit_DisplayStateChanged. The last three calls fill in the time, lay out the
		/// controls and attach the fit curves.
		/// </summary>
		private void Init(
			ISignalConditionsDataProvider signalConditionsDataProvider, 
			ISignalConditionsProvider signalConditionsProvider, 
			IShowSignalsProvider showSignalsProvider,
			FormattedEdit externalElapsedTimeEdit,
			ShowSignalsState showSignalsState) {


			signalConditionsFitControl.Init(signalConditionsDataProvider,signalConditionsProvider,showSignalsProvider);
			signalStabilityShowSignalsControl.Init(showSignalsProvider,showSignalsState);
			this.signalConditionsDataProvider = signalConditionsDataProvider;
			this.signalConditionsProvider = signalConditionsProvider;
			this.externalElapsedTimeEdit = externalElapsedTimeEdit;

			signalConditionsFitControl.CurrentFitChanged  += new EventHandler(signalConditions_CurrentFitChanged);
			signalStabilityShowSignalsControl.PlotUpdated += new EventHandler(showSignals_PlotUpdated);

			// A null external edit means the internal panel is both shown and tracked.
			var editToTrack = externalElapsedTimeEdit ?? elapsedTimeEdit;
			DisplayStateTracker.AddOnDisplayStateChanged(editToTrack, new DisplayStateEventHandler(timeEdit_DisplayStateChanged));

			if(editToTrack.Visible)
				timer.Enabled = true;
			else
				timer.Enabled = false;

			UpdateSignals();
			UpdateControls();
			AddFitCurves();
		}
		private void Init(
			ISignalConditionsDataProvider signalConditionsDataProvider, 
			ISignalConditionsProvider signalConditionsProvider, 
			IShowSignalsProvider showSignalsProvider,
			FormattedEdit externalElapsedTimeEdit) {

			Init(signalConditionsDataProvider, signalConditionsProvider, 
				showSignalsProvider, externalElapsedTimeEdit, new ShowSignalsState(false,false));
		}

		/// <summary>
		/// Stacks the visible controls down from the title's top. With a title and no external
		/// edit, the panel goes to 0+30=30 and the fit control to 30+26=56. With no title and an
		/// external edit, the fit control moves up to 0.
		/// </summary>
		private void UpdateControls() {
			int vPos = titleLabel.Top;
			if(this.Text.Length > 0) {
				vPos += ctrlDistances[0];
				titleLabel.Visible = true;
			} else {
				titleLabel.Visible = false;
			}
			if(externalElapsedTimeEdit == null) {
				elapsedTimePanel.Visible = true;
				elapsedTimePanel.Top = vPos;
				vPos += ctrlDistances[1];
			} else {
				elapsedTimePanel.Visible = false;
			}

			signalConditionsFitControl.Top = vPos;
		}



		/// <summary>
		/// An empty Text hides the title, so every text change re-runs the layout.
		/// </summary>
		protected override void OnTextChanged(EventArgs e) {
			base.OnTextChanged(e);
			titleLabel.Text = this.Text;
			UpdateControls();
		}


		[DefaultValueAttribute("")]
		public override System.String Text {
			get { return base.Text; }
			set { base.Text = value; }
		}




		/// <summary>
		/// Not shown in the property grid and not serialized; it only passes through to the fit
		/// control.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Hidden)]
		public BooleanValue EnableSignalConditionsValue {
			get { return signalConditionsFitControl.EnableSignalConditionsValue; }
			set { signalConditionsFitControl.EnableSignalConditionsValue = value; }
		}

		[DefaultValueAttribute("")]
		public string EnableSignalConditionsText {
			get { return signalConditionsFitControl.EnableSignalConditionsText; }
			set { signalConditionsFitControl.EnableSignalConditionsText = value; }
		}

		/// <summary>
		/// The timer runs only while the tracked edit is displayed. On becoming visible, the time
		/// is refreshed at once instead of after the next 1000 ms tick.
		/// </summary>
		private void timeEdit_DisplayStateChanged(object source, DisplayStateEventArgs e) {
			if(e.Visible) {
				timer.Enabled = true;
				UpdateSignals();
			} else {
				timer.Enabled = false;
			}
		}

		/// <summary>
		/// Does nothing when no provider was given, as after the parameterless constructor alone.
		/// </summary>
		private void UpdateSignals() {
			if(signalConditionsDataProvider!=null) {
				if(externalElapsedTimeEdit!=null)
					externalElapsedTimeEdit.Value = signalConditionsDataProvider.GetElapsedTime();
				else
					elapsedTimeEdit.Value = signalConditionsDataProvider.GetElapsedTime();
			}
		}

		/// <summary>
		/// Offset is the value at startTime, so the end value is (end-start)*slope+offset. For
		/// start 0, end 60, slope 0.01, offset 5 and stdDev 0.1: the baseline runs 5→5.6, the upper
		/// band 5.2→5.8 and the lower band 4.8→5.4. With no fit, all three lines are cleared and
		/// the plot is redrawn.
		/// </summary>
		private void signalConditions_CurrentFitChanged(object source, System.EventArgs e) {
			SignalFitHelper.SignalFit sf = signalConditionsFitControl.CurrentFit;
			if(sf!=null) {
				double slope = sf.getSlope();
				double startTime = sf.getStartTime();
				double endTime = sf.getEndTime();
				double offset = sf.getOffset();
				double lastVal = (endTime-startTime)*slope+offset;
				double stdDev = sf.getStdDev();

				baselineDataArray.SetLine(startTime,offset,endTime,lastVal);
				highStdDevDataArray.SetLine(startTime,offset+2*stdDev,endTime,lastVal+2*stdDev);
				lowStdDevDataArray.SetLine(startTime,offset-2*stdDev,endTime,lastVal-2*stdDev);

				signalStabilityShowSignalsControl.PlotControl.updatePlot();
				signalStabilityShowSignalsControl.PlotControl.Update();
			} else {
				baselineDataArray.RemoveLine();
				highStdDevDataArray.RemoveLine();
				lowStdDevDataArray.RemoveLine();
				signalStabilityShowSignalsControl.PlotControl.updatePlot();
				signalStabilityShowSignalsControl.PlotControl.Invalidate();
			}
		}

		/// <summary>
		/// Picks the first X scalar axis and the first Y scalar axis whose unit type is Other. If
		/// either is missing, no curves are added. This runs from Init and again after every
		/// PlotUpdated.
		/// </summary>
		private void AddFitCurves() {
			PlotControl plotControl = signalStabilityShowSignalsControl.PlotControl;
			Axis [] axes = plotControl.getAxes();
			ScalarAxis xAxis = null;
			ScalarAxis yAxis = null;
			for(int i=0; i<axes.Length; i++) {
				if(axes[i] is ScalarAxis) {
					ScalarAxis sa = (ScalarAxis) axes[i];
					if(yAxis==null && sa.AxisType == AxisType.Y && sa.UnitType==AxisUnitType.Other)
						yAxis = sa;
					if(xAxis == null && sa.AxisType == AxisType.X)
						xAxis = sa;
				}
			}

			if(yAxis!=null && xAxis!=null) {
				XYCurve curv = new XYCurve(xAxis,yAxis,baselineDataArray);
				curv.setCurveLinePenColor(Color.Green);
				plotControl.addPlotPart(curv);

				curv = new XYCurve(xAxis,yAxis,highStdDevDataArray);
				curv.setCurveLinePenColor(Color.FromArgb(0,96,0));
				plotControl.addPlotPart(curv);

				curv = new XYCurve(xAxis,yAxis,lowStdDevDataArray);
				curv.setCurveLinePenColor(Color.FromArgb(0,96,0));
				plotControl.addPlotPart(curv);


			}
		}

		private void showSignals_PlotUpdated(object source, EventArgs e) {
			AddFitCurves();
		}

		/// <summary>
		/// Recomputes the same edit choice as Init, so the handler is removed from the edit it was
		/// added to.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing )	{
				if (components != null)
					components.Dispose();

				var editToTrack = externalElapsedTimeEdit ?? elapsedTimeEdit;
				DisplayStateTracker.RemoveOnDisplayStateChanged(editToTrack, new DisplayStateEventHandler(timeEdit_DisplayStateChanged));
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			this.signalStabilityShowSignalsControl = new GaltaVan.LabAssistant.Experiments.Controllers.ShowSignalsControl();
			this.signalConditionsFitControl = new GaltaVan.LabAssistant.Experiments.Controllers.SignalConditionsFitControl();
			this.timer = new System.Windows.Forms.Timer(this.components);
			this.titleLabel = new GaltaVan.UI.RichTextLabel();
			this.elapsedTimePanel = new System.Windows.Forms.Panel();
			this.elapsedTimeLabel = new System.Windows.Forms.Label();
			this.elapsedTimeEdit = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.elapsedTimePanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// signalStabilityShowSignalsControl
			// 
			this.signalStabilityShowSignalsControl.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.signalStabilityShowSignalsControl.Location = new System.Drawing.Point(370, 0);
			this.signalStabilityShowSignalsControl.MessageText = "{\\b NOTE!} The selection only applies to what is shown on this page. The conditio" +
				"ns must be met by all signals before the baseline is automatically started.";
			this.signalStabilityShowSignalsControl.Name = "signalStabilityShowSignalsControl";
			this.signalStabilityShowSignalsControl.Size = new System.Drawing.Size(464, 344);
			this.signalStabilityShowSignalsControl.TabIndex = 61;
			// 
			// signalConditionsFitControl
			// 
			this.signalConditionsFitControl.Location = new System.Drawing.Point(0, 56);
			this.signalConditionsFitControl.Name = "signalConditionsFitControl";
			this.signalConditionsFitControl.Size = new System.Drawing.Size(360, 240);
			this.signalConditionsFitControl.TabIndex = 60;
			this.signalConditionsFitControl.WantedSlopeUnit = "W/h";
			this.signalConditionsFitControl.WantedStdDevUnit = "";
			// 
			// timer
			// 
			this.timer.Interval = 1000;
			this.timer.Tick += new System.EventHandler(this.timer_Tick);
			// 
			// titleLabel
			// 
			this.titleLabel.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
			this.titleLabel.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			this.titleLabel.Name = "titleLabel";
			this.titleLabel.Size = new System.Drawing.Size(356, 23);
			this.titleLabel.TabIndex = 62;
			this.titleLabel.VerticalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			this.titleLabel.WordWrap = true;
			// 
			// elapsedTimePanel
			// 
			this.elapsedTimePanel.Controls.Add(this.elapsedTimeLabel);
			this.elapsedTimePanel.Controls.Add(this.elapsedTimeEdit);
			this.elapsedTimePanel.Location = new System.Drawing.Point(0, 30);
			this.elapsedTimePanel.Name = "elapsedTimePanel";
			this.elapsedTimePanel.Size = new System.Drawing.Size(356, 23);
			this.elapsedTimePanel.TabIndex = 65;
			// 
			// elapsedTimeLabel
			// 
			this.elapsedTimeLabel.Location = new System.Drawing.Point(10, 2);
			this.elapsedTimeLabel.Name = "elapsedTimeLabel";
			this.elapsedTimeLabel.Size = new System.Drawing.Size(88, 16);
			this.elapsedTimeLabel.TabIndex = 65;
			this.elapsedTimeLabel.Text = "Elapsed time:";
			// 
			// elapsedTimeEdit
			// 
			this.elapsedTimeEdit.AllowFocus = false;
			this.elapsedTimeEdit.EditColor = System.Drawing.SystemColors.Control;
			this.elapsedTimeEdit.DataSetKey = null;
			this.elapsedTimeEdit.Format = "##m ##s";
			this.elapsedTimeEdit.Location = new System.Drawing.Point(122, 0);
			this.elapsedTimeEdit.Name = "elapsedTimeEdit";
			this.elapsedTimeEdit.ParsePrefix = false;
			this.elapsedTimeEdit.ReadOnly = true;
			this.elapsedTimeEdit.Size = new System.Drawing.Size(90, 20);
			this.elapsedTimeEdit.TabIndex = 66;
			this.elapsedTimeEdit.TabStop = false;
			// 
			// WaitForStabilityControl
			// 
			this.Controls.Add(this.titleLabel);
			this.Controls.Add(this.signalStabilityShowSignalsControl);
			this.Controls.Add(this.signalConditionsFitControl);
			this.Controls.Add(this.elapsedTimePanel);
			this.Name = "WaitForStabilityControl";
			this.Size = new System.Drawing.Size(834, 344);
			this.elapsedTimePanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
		/// <summary>
		/// Each tick (interval 1000 ms) refreshes the elapsed time.
		/// </summary>
		private void timer_Tick(object sender, System.EventArgs e) {
			UpdateSignals();
		}

	
	}
}
