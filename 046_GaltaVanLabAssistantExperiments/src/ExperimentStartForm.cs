/*
 * Dialog for choosing a new experiment start time by typing an absolute time, typing an offset, or
 * dragging a start marker on a plot of the device histories. The constructor fills a table plotter
 * with each device's extracted histories and puts the plot into a zoom-and-drag mode. Each time
 * the plotter redraws, a marker is attached to its time X axis. All three inputs lead to
 * setExperimentStart, which keeps the two text controls, the marker data and the plot in step. The
 * caller reads the chosen time through getNewExperimentStart.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.UI.Layouts;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.MediaSpace;
using GaltaVan.LabAssistant.Results.Client;
using GaltaVan.LabAssistant.ResultsDb;
using GaltaVan.LabAssistant.ResultsDb.Client;

using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.UI.Client;

namespace GaltaVan.LabAssistant.Experiments
{
	/// <summary>
	/// Dialog to set experiment start
	/// </summary>
	public class ExperimentStartForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Supplies the device interfaces, the actual start and the current set start; relative
		/// offsets are always measured from its ExperimentStart, not from newExperimentStart.
		/// </summary>
		private ExperimentControllerClientCache controllerCache;
		private double newExperimentStart;
		private ExperimentStartPlotDataArray expStartPlotDataArray = new ExperimentStartPlotDataArray();

		private ZoomAndEventMoveMode eventMoveMode;
		/// <summary>
		/// Stays null until tablePlotter_plotUpdated finds a time X axis; eventMover_eventMoving
		/// reads its axis without a null check.
		/// </summary>
		private EventPlotPart experimentStartPlotPart;
		private DateTimeLabel actualStartLabel;
		private DateTimeLabel setExpStartLabel;

		private TablePlotter tablePlotter;
		/// <summary>
		/// Re-entry guard: setExperimentStart writes to relativeTime and absTime, whose change
		/// handlers call setExperimentStart again.
		/// </summary>
		private bool settingExperimentStart = false;

		#region Generated variables
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Button scaleResetButton;
		private PlotControl plotControl;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Panel panel2;
		private GaltaVan.UI.FormattedDateTimePicker absTime;
		private GaltaVan.UI.RichTextLabel noteLabel;
		private FormattedEdit relativeTime;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Button helpButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.StatusBarPanel statusBarPanel;
		private System.Windows.Forms.GroupBox showData;
		private System.Windows.Forms.Panel panel3;
		private System.Windows.Forms.GroupBox groupBox2;
		private GridFlowLayout gridFlowLayout;
		#endregion

		public ExperimentStartForm(ExperimentControllerClientCache controllerCache)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			GaltaVan.UI.DisplayStateTracker.TrackForm(this);

			this.controllerCache = controllerCache;

			newExperimentStart = controllerCache.ExperimentStart;
			expStartPlotDataArray.setExperimentStart(newExperimentStart);
			absTime.setDoubleValue(newExperimentStart);

			tablePlotter = new TablePlotter(plotControl, null, showData,
				PlotterOptions.ShowAxesCheckbox | PlotterOptions.ShowHistoriesPanel | PlotterOptions.ShowEventsPanel,
				TablePlotter.EventsState);
			tablePlotter.PlotUpdated += new EventHandler(tablePlotter_plotUpdated);

			// Captured before the group may be hidden, so the plot can be resized by the
			// difference.
			int orgShowHeight = showData.Height;
			DeviceInterface[] devInterfaces = controllerCache.GetDeviceInterfaces();
			int nPlots = 0;
			for (int i = 0; i < devInterfaces.Length; ++i)
			{
				DeviceInterface devInterface = devInterfaces[i];
				IExtractedHistoriesProvider provider = controllerCache.GetExtractedHistoriesProvider(devInterface);
				ExtractedHistory[] extractedHistories = provider.GetExtractedHistories();

				for (int j = 0; j < extractedHistories.Length; j++)
				{
					// Histories that are neither tables nor vectors are skipped and not counted in
					// nPlots.
					Value val = devInterface.getHistory(extractedHistories[j].Key);
					if (val is TableValue)
					{
						TablePlotter.TablePlotEntry entry = TablePlotter.
							ExtractDefaultTablePlot((TableValue) val, extractedHistories[j].Name);

						tablePlotter.AddEntry(entry);
						++nPlots;
					}
					else if (val is VectorValue)
					{
						TablePlotter.EventVectorPlotEntry entry =
							new TablePlotter.EventVectorPlotEntry((VectorValue) val);
						entry.Name = extractedHistories[j].Name;

						tablePlotter.AddEntry(entry);
						++nPlots;
					}
				}
			}

			// Make sure lower right corner corresponds to current time.
			tablePlotter.DefaultTimeAxisRangeLength = getInitialTimeAxisRange();
			tablePlotter.Start();

			eventMoveMode = new ZoomAndEventMoveMode(plotControl.getPlotContainer());
			eventMoveMode.setZoomDirection(ZoomDirection.XOnly);
			plotControl.getPlotContainer().enterMode(eventMoveMode);

			EventMover eventMover = eventMoveMode.getEventMover();
			// The form scrolls the axis itself in eventMover_eventMoving, so the mover's own
			// autoscroll is turned off.
			eventMover.setAutoscroll(false);
			eventMover.EventMove += new EventMoveEventHandler(eventMover_eventMoved);
			eventMover.EventMoving += new EventMoveEventHandler(eventMover_eventMoving);

			int newShowHeight = (nPlots > 0 ? showData.Height : 0);
			if (nPlots <= 0)
				showData.Visible = false;

			// Change plot height to compensate.
			int deltaHeight = newShowHeight - orgShowHeight;
			plotControl.Top += deltaHeight;
			plotControl.Height -= deltaHeight;

			setExpStartLabel.setDoubleValue(newExperimentStart);
			actualStartLabel.setDoubleValue(controllerCache.ActualExperimentStart);
		}

		/// <summary>
		/// Adds 20% margin after the current time, but at least 600 s. A start one hour ago gives
		/// 3600 + 720 = 4320 s. A start ten minutes ago gives 600 + 600 = 1200 s.
		/// </summary>
		private double getInitialTimeAxisRange()
		{
			double secondsFromNewStartToNow = AbsTime.GetDoubleAbsoluteTime() - newExperimentStart;
			double extraSeconds = Math.Max(secondsFromNewStartToNow * 0.2, 600); // At least 10 minutes.

			return secondsFromNewStartToNow + extraSeconds;
		}

		public double getNewExperimentStart()
		{
			return newExperimentStart;
		}
		#region Generated code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// Stops the plotter before the designer components are released.
				tablePlotter.Stop();

				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#endregion

		private void tablePlotter_plotUpdated(object source, EventArgs e)
		{
			Axis[] axes = plotControl.getAxes();

			// Cleared first, so the field stays null if the redraw has no time X axis. Only the
			// first matching axis gets a marker.
			experimentStartPlotPart = null;
			for (int i = 0; i < axes.Length; i++)
			{
				if (axes[i] is ScalarAxis)
				{
					ScalarAxis axis = (ScalarAxis) axes[i];
					if (axis.AxisType == AxisType.X && axis.UnitType == AxisUnitType.Time)
					{
						experimentStartPlotPart = new EventPlotPart(axis, AxisType.X, expStartPlotDataArray);
						plotControl.addPlotPart(experimentStartPlotPart);
						return;
					}
				}
			}
		}

		private void ExperimentStartForm_click(object source, System.EventArgs e)
		{
		}

		private void setExperimentStart(double time)
		{
			// A nested call made while the flag is set does nothing, so each change updates the
			// controls only once.
			if (!settingExperimentStart)
			{
				settingExperimentStart = true;

				newExperimentStart = time;
				// A focused control is left alone so the value the user is typing is not
				// overwritten.
				if (!relativeTime.Focused)
					relativeTime.Value = time - controllerCache.ExperimentStart;
				if (!absTime.Focused)
					absTime.setDoubleValue(newExperimentStart);

				expStartPlotDataArray.setExperimentStart(newExperimentStart);
				plotControl.updatePlot();

				settingExperimentStart = false;
			}
		}

		private void eventMover_eventMoved(object source, EventMoveEventArgs e)
		{
			setExperimentStart(e.pos);
		}

		private void eventMover_eventMoving(object source, EventMoveEventArgs e)
		{
			ScalarAxis axis = experimentStartPlotPart.getAxis();
			GaltaVan.Util.Range range = axis.AxisRange;
			double currTime = AbsTime.GetDoubleAbsoluteTime();

			// Autoscroll plot if we are close to the boundary
			if (e.pos < range.From + range.Length * 0.05)
			{
				// Move span
				range.From = e.pos - range.Length * 0.05;
				axis.setRange(range);
				plotControl.updatePlot(true);
			}
			else if (e.pos > currTime)
			{
				// A drag past the current time is held at the current time.
				e.pos = currTime;
			}

			// Update event display.
			relativeTime.Value = e.pos - controllerCache.ExperimentStart;
			absTime.setDoubleValue(e.pos);
		}

		private void pickFromPlot_click(object source, System.EventArgs e)
		{
		}

		private void absTime_valueChanged(object source, System.EventArgs e)
		{
			setExperimentStart(absTime.getDoubleValue());
		}

		private void relativeTime_textChanged(object source, System.EventArgs e)
		{
			// The offset is added to the cache's start, so an offset of zero means the currently
			// set start.
			setExperimentStart(relativeTime.Value + controllerCache.ExperimentStart);
		}

		private void scaleResetButton_click(object source, System.EventArgs e)
		{
			// Recomputed because the current time has moved on since the form opened.
			tablePlotter.DefaultTimeAxisRangeLength = getInitialTimeAxisRange();
			tablePlotter.resetZoom();
		}

		#region Automatic generated code
		/// <summary>
		/// Besides the layout, this wires the Click, TextChanged and ValueChanged handlers. OK and
		/// Cancel close the dialog through their DialogResult values.
		/// </summary>
		private void InitializeComponent()
		{
			this.scaleResetButton = new System.Windows.Forms.Button();
			this.plotControl = new GaltaVan.UI.Plots.PlotControl();
			this.button1 = new System.Windows.Forms.Button();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.actualStartLabel = new GaltaVan.UI.DateTimeLabel();
			this.setExpStartLabel = new GaltaVan.UI.DateTimeLabel();
			this.label3 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.panel2 = new System.Windows.Forms.Panel();
			this.noteLabel = new GaltaVan.UI.RichTextLabel();
			this.showData = new System.Windows.Forms.GroupBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.relativeTime = new GaltaVan.UI.FormattedEdit();
			this.label5 = new System.Windows.Forms.Label();
			this.label4 = new System.Windows.Forms.Label();
			this.absTime = new GaltaVan.UI.FormattedDateTimePicker();
			this.helpButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.okButton = new System.Windows.Forms.Button();
			this.statusBarPanel = new System.Windows.Forms.StatusBarPanel();
			this.panel3 = new System.Windows.Forms.Panel();
			this.gridFlowLayout = new GaltaVan.UI.Layouts.GridFlowLayout();
			this.groupBox1.SuspendLayout();
			this.panel2.SuspendLayout();
			this.groupBox2.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.statusBarPanel)).BeginInit();
			this.panel3.SuspendLayout();
			this.SuspendLayout();
			// 
			// scaleResetButton
			// 
			this.scaleResetButton.Location = new System.Drawing.Point(10, 488);
			this.scaleResetButton.Name = "scaleResetButton";
			this.scaleResetButton.Size = new System.Drawing.Size(104, 23);
			this.scaleResetButton.TabIndex = 4;
			this.scaleResetButton.Text = "Reset graph scale";
			this.scaleResetButton.Click += new System.EventHandler(this.scaleResetButton_click);
			// 
			// plotControl
			// 
			this.plotControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.plotControl.BackColor = System.Drawing.Color.Black;
			this.plotControl.BorderStyle = GaltaVan.UI.ControlBorderStyle.OutsetDouble;
			this.plotControl.BoundingRectColor = System.Drawing.Color.White;
			this.plotControl.HasHorizontalScroller = true;
			this.plotControl.Location = new System.Drawing.Point(10, 132);
			this.plotControl.MajorGridLineColor = System.Drawing.Color.Green;
			this.plotControl.MajorTickColor = System.Drawing.Color.White;
			this.plotControl.MinorGridLineColor = System.Drawing.Color.Green;
			this.plotControl.MinorTickColor = System.Drawing.Color.White;
			this.plotControl.Name = "plotControl";
			this.plotControl.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.DragSelect;
			this.plotControl.Size = new System.Drawing.Size(640, 326);
			this.plotControl.TabIndex = 0;
			this.plotControl.TickTextColor = System.Drawing.Color.White;
			this.plotControl.ZoomRectColor = System.Drawing.Color.White;
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(180, 64);
			this.button1.Name = "button1";
			this.button1.TabIndex = 0;
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.actualStartLabel,
																					this.setExpStartLabel,
																					this.label3,
																					this.label2});
			this.groupBox1.Location = new System.Drawing.Point(338, 6);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(312, 80);
			this.groupBox1.TabIndex = 2;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Current experiment start";
			// 
			// actualStartLabel
			// 
			this.actualStartLabel.Location = new System.Drawing.Point(166, 48);
			this.actualStartLabel.Name = "actualStartLabel";
			this.actualStartLabel.Size = new System.Drawing.Size(130, 21);
			this.actualStartLabel.TabIndex = 4;
			this.actualStartLabel.TabStop = false;
			this.actualStartLabel.Text = "Jan 01, 1970 1:00:00";
			this.actualStartLabel.Undefined = false;
			this.actualStartLabel.Value = new System.DateTime(1970, 1, 1, 1, 0, 0, 0);
			// 
			// setExpStartLabel
			// 
			this.setExpStartLabel.Location = new System.Drawing.Point(166, 20);
			this.setExpStartLabel.Name = "setExpStartLabel";
			this.setExpStartLabel.Size = new System.Drawing.Size(130, 21);
			this.setExpStartLabel.TabIndex = 5;
			this.setExpStartLabel.TabStop = false;
			this.setExpStartLabel.Text = "Jan 07, 1970 0:00:00";
			this.setExpStartLabel.Undefined = false;
			this.setExpStartLabel.Value = new System.DateTime(1970, 1, 7, 0, 0, 0, 0);
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(10, 22);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(110, 14);
			this.label3.TabIndex = 1;
			this.label3.Text = "Set experiment start:";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(10, 50);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(130, 16);
			this.label2.TabIndex = 0;
			this.label2.Text = "Actual experiment start:";
			// 
			// panel2
			// 
			this.panel2.Controls.AddRange(new System.Windows.Forms.Control[] {
																				 this.noteLabel,
																				 this.plotControl,
																				 this.showData,
																				 this.groupBox2,
																				 this.groupBox1});
			this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(660, 479);
			this.panel2.TabIndex = 1;
			this.panel2.Text = "panel2";
			// 
			// noteLabel
			// 
			this.noteLabel.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.Hidden;
			this.noteLabel.Location = new System.Drawing.Point(10, 462);
			this.noteLabel.Name = "noteLabel";
			this.noteLabel.RTF = "{\\b NOTE!} You can use mouse in graph to move experiment start.";
			this.noteLabel.Size = new System.Drawing.Size(376, 14);
			this.noteLabel.TabIndex = 4;
			this.noteLabel.VerticalVisible = GaltaVan.UI.ScrollBarVisible.Hidden;
			// 
			// showData
			// 
			this.showData.Location = new System.Drawing.Point(10, 92);
			this.showData.Name = "showData";
			this.showData.Size = new System.Drawing.Size(640, 32);
			this.showData.TabIndex = 3;
			this.showData.TabStop = false;
			this.showData.Text = "Show data";
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.relativeTime,
																					this.label5,
																					this.label4,
																					this.absTime});
			this.groupBox2.Location = new System.Drawing.Point(10, 6);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(318, 80);
			this.groupBox2.TabIndex = 1;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "New experiment start";
			// 
			// relativeTime
			// 
			this.relativeTime.AllowFocus = false;
			this.relativeTime.Format = "##d##h##m##s";
			this.relativeTime.Location = new System.Drawing.Point(202, 48);
			this.relativeTime.Name = "relativeTime";
			this.relativeTime.ParsePrefix = false;
			this.relativeTime.ParseRelativeTime = true;
			this.relativeTime.Size = new System.Drawing.Size(100, 20);
			this.relativeTime.TabIndex = 3;
			this.relativeTime.Undefined = false;
			this.relativeTime.TextChanged += new System.EventHandler(this.relativeTime_textChanged);
			// 
			// label5
			// 
			this.label5.Location = new System.Drawing.Point(10, 52);
			this.label5.Name = "label5";
			this.label5.Size = new System.Drawing.Size(162, 16);
			this.label5.TabIndex = 2;
			this.label5.Text = "Relative from set experiment start";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(10, 22);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(100, 14);
			this.label4.TabIndex = 1;
			this.label4.Text = "Absolute time";
			// 
			// absTime
			// 
			this.absTime.CustomFormat = "MMM dd, yyyy H:mm:ss";
			this.absTime.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.absTime.Location = new System.Drawing.Point(166, 18);
			this.absTime.Modified = false;
			this.absTime.Name = "absTime";
			this.absTime.Size = new System.Drawing.Size(138, 20);
			this.absTime.TabIndex = 0;
			this.absTime.ValueChanged += new System.EventHandler(this.absTime_valueChanged);
			// 
			// helpButton
			// 
			this.helpButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.helpButton.Location = new System.Drawing.Point(574, 10);
			this.helpButton.Name = "helpButton";
			this.helpButton.TabIndex = 2;
			this.helpButton.Text = "&Help";
			// 
			// cancelButton
			// 
			this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(494, 10);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 1;
			this.cancelButton.Text = "&Cancel";
			// 
			// okButton
			// 
			this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(414, 10);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 0;
			this.okButton.Text = "&OK";
			// 
			// statusBarPanel
			// 
			this.statusBarPanel.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
			this.statusBarPanel.Width = 572;
			// 
			// panel3
			// 
			this.panel3.Controls.AddRange(new System.Windows.Forms.Control[] {
																				 this.helpButton,
																				 this.cancelButton,
																				 this.okButton});
			this.panel3.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel3.Location = new System.Drawing.Point(0, 479);
			this.panel3.Name = "panel3";
			this.panel3.Size = new System.Drawing.Size(660, 40);
			this.panel3.TabIndex = 2;
			this.panel3.Text = "panel3";
			// 
			// gridFlowLayout
			// 
			this.gridFlowLayout.AutoResizeTarget = GaltaVan.UI.AutoResize.Height;
			this.gridFlowLayout.BottomMargin = 8;
			this.gridFlowLayout.Columns = new GaltaVan.UI.Layouts.GridColumn[0];
			this.gridFlowLayout.FillColumns = false;
			this.gridFlowLayout.FillRows = false;
			this.gridFlowLayout.FixedHeight = false;
			this.gridFlowLayout.FixedWidth = false;
			this.gridFlowLayout.FlowDirection = GaltaVan.UI.FlowDirection.Horizontal;
			this.gridFlowLayout.HorizontalAlignment = System.Windows.Forms.HorizontalAlignment.Left;
			this.gridFlowLayout.HorizontalGap = 4;
			this.gridFlowLayout.HorizontalMargin = 8;
			this.gridFlowLayout.MaxColumns = 0;
			this.gridFlowLayout.MaxRows = 0;
			this.gridFlowLayout.MinColumns = 1;
			this.gridFlowLayout.MinRows = 1;
			this.gridFlowLayout.Rows = new GaltaVan.UI.Layouts.GridRow[0];
			this.gridFlowLayout.Target = this.showData;
			this.gridFlowLayout.TopMargin = 16;
			this.gridFlowLayout.TrimChildren = true;
			this.gridFlowLayout.VerticalAlignment = GaltaVan.UI.VerticalAlignment.Middle;
			this.gridFlowLayout.VerticalGap = 4;
			// 
			// ExperimentStartForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(660, 519);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.scaleResetButton,
																		  this.panel2,
																		  this.panel3,
																		  this.button1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ExperimentStartForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Set Experiment Start";
			this.Click += new System.EventHandler(this.ExperimentStartForm_click);
			this.groupBox1.ResumeLayout(false);
			this.panel2.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.statusBarPanel)).EndInit();
			this.panel3.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
