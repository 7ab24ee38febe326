/*
 * A form that shows four time markers from the shared client cache on a signal plot and lets the
 * user move them, either by dragging a marker or by editing the date-time and duration fields. The
 * constructor fills the fields from the marker data sets under a read lock. Every edit or drag
 * ends in markerChanged. That method clamps the new time between the nearest defined neighbouring
 * markers (and section bounds), writes it to the field and the marker data set, and moves the
 * first Main section's start or end for the last two markers. The changingMarker flag stops the
 * fields' own change events from feeding back into markerChanged while code is setting them.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.UI.Plots;
using GaltaVan.UI;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule
{
	public class AwAdjustTimesPage : System.Windows.Forms.Form
	{
		/// <summary>
		/// Marker ids, matched against each marker data set's "markerId". GetNextTimeMarkerTime and
		/// GetPrevTimeMarkerTime treat them as a time-ordered chain 0, 1, 2, 3, and callers pass
		/// only these four values.
		/// </summary>
		private const int EQ_TIME_ID = 0;
		private const int MEASURING_TIME_ID = 1;
		private const int SAMPLE_CORRECT_TIME_ID = 2;
		private const int REMOVE_TIME_ID = 3;

		private GaltaVan.LabAssistant.Experiments.Controllers.ShowSignalsControl adjustTimesSignals;
		private GaltaVan.UI.FormattedDateTimePicker removeTimeEdit;
		private GaltaVan.UI.FormattedDateTimePicker eqTimeEdit;

		private System.Windows.Forms.Label label35;
		private GaltaVan.UI.RichTextLabel richTextLabel6;
		private GaltaVan.UI.FormattedEdit correctDurationEdit;
		private System.Windows.Forms.Label labelAdjustReactionStart;
		private System.Windows.Forms.Label label34;
		private System.Windows.Forms.Label labelAdjustMeasuring;
		private GaltaVan.UI.FormattedDateTimePicker measuringTimeEdit;
		private System.Windows.Forms.Label labelAdjustSignalCorrectDuration;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		private AmpouleWizardClientCache clientCache;

		/// <summary>
		/// Re-entry guard. It is true while the constructor or markerChanged sets field values, so
		/// the ValueChanged/TextChanged handlers those assignments raise return early in
		/// markerChanged instead of writing back.
		/// </summary>
		private bool changingMarker = false;

		/// <summary>
		/// Cyan, non-selectable plot entry drawing the TimeMarkers vector; also the key used to
		/// look up its EventPlotPart for the event mover.
		/// </summary>
		GaltaVan.LabAssistant.UI.Plots.TablePlotter.PlotEntry timeMarkersEntry;

		/// <summary>
		/// Stays null until the plotter has produced a plot part for timeMarkersEntry; see
		/// AddEventMover.
		/// </summary>
		private EventMover eventMover;

		public AwAdjustTimesPage(AmpouleWizardClientCache clientCache)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			this.clientCache = clientCache;

			timeMarkersEntry = GaltaVan.LabAssistant.UI.Plots.TablePlotter.CreateEventVectorPlotEntry(clientCache.TimeMarkers, null, Color.Cyan);
			timeMarkersEntry.IsSelectable = false;

			GaltaVan.LabAssistant.UI.Plots.PlotterState plotterState = new GaltaVan.LabAssistant.UI.Plots.PlotterState(StandardAutoscale.Auto, StandardAutoscale.Auto);
			plotterState.Flags = plotterState.Flags | PlotterStateFlags.FullPresetSignalVisible;
			adjustTimesSignals.Init(clientCache, true, PlotterOptions.GraphFit | PlotterOptions.GraphRange, plotterState);
			adjustTimesSignals.Plotter.PlotUpdated += new EventHandler(tablePlotter_plotUpdated);
			adjustTimesSignals.PlotControl.ModeTracker.ModeChanged += new UIModeChangedEventHandler(ModeTracker_ModeChanged);
			adjustTimesSignals.AddAdditionalEntry(timeMarkersEntry);

			// Set before the field assignments below, which can raise ValueChanged and would
			// otherwise run markerChanged during setup.
			changingMarker = true;

			AcquiredLock timeMarkersLock = clientCache.TimeMarkers.Lock(LockType.READ);
			try {

				eqTimeEdit.AbsTimeValue = GetTimeMarkerTime(EQ_TIME_ID);
				eqTimeEdit.Enabled = !eqTimeEdit.Undefined;

				// With "sampleLowered" the measuring field shows the sample-correct marker
				// instead, and the duration field and its label are hidden.
				if (clientCache.WizardSettings.getRawBoolean("sampleLowered")) {
					labelAdjustMeasuring.Text = "Time when signal was considered correct:";
					measuringTimeEdit.AbsTimeValue = GetTimeMarkerTime(SAMPLE_CORRECT_TIME_ID);
					measuringTimeEdit.Enabled = !measuringTimeEdit.Undefined;
					correctDurationEdit.Visible = false;
					labelAdjustSignalCorrectDuration.Visible = false;
				}else {
					labelAdjustMeasuring.Text = "Time when ampoule was lowered into measuring position:";
					AbsTime measuringTime = GetTimeMarkerTime(MEASURING_TIME_ID);
					measuringTimeEdit.AbsTimeValue = measuringTime;
					measuringTimeEdit.Enabled = measuringTime.Valid;

					if (measuringTime.Valid) {
						AbsTime sampleCorrectTime = GetTimeMarkerTime(SAMPLE_CORRECT_TIME_ID);
						if (sampleCorrectTime.Valid) {
							// Duration is the gap between the two markers, e.g. measuring at 1000
							// s and sample-correct at 3700 s gives 2700 s.
							correctDurationEdit.Value = sampleCorrectTime.ToDouble() - measuringTime.ToDouble();
						} else {
							correctDurationEdit.Undefined = true;
							correctDurationEdit.Enabled = false;
						}
					}

					correctDurationEdit.Visible = true;
					labelAdjustSignalCorrectDuration.Visible = true;
				}

				removeTimeEdit.AbsTimeValue = GetTimeMarkerTime(REMOVE_TIME_ID);
				removeTimeEdit.Enabled = !removeTimeEdit.Undefined;

			}
			catch (DataSetException x) {
				Unexpected.exception(x);
			}
			finally {
				// Released in finally so a DataSetException, reported through
				// Unexpected.exception, cannot leave TimeMarkers read-locked.
				timeMarkersLock.Unlock();
			}

			changingMarker = false;

		}

		private DataSet GetTimeMarker(int id) {
			return AmpouleWizard.getTimeMarker(clientCache.TimeMarkers, id);
		}

		/// <summary>
		/// Returns Undefined when no marker with this id exists or its "time" field is null.
		/// </summary>
		private AbsTime GetTimeMarkerTime(int id) {
			DataSet ds = AmpouleWizard.getTimeMarker(clientCache.TimeMarkers, id);
			if (ds != null) {
				CDouble time = ds.getTime("time");
				if (time == null)
					return AbsTime.Undefined;
				else
					return AbsTime.FromDouble(time.doubleValue());
			} else
				return AbsTime.Undefined;
		}

		/// <summary>
		/// Upper bound for moving a marker. It steps forward through the chain and recurses past
		/// undefined markers; e.g. with the measuring marker undefined, the bound for the first
		/// marker is the sample-correct time. After the removal marker the bound is the start of
		/// the last section, but only if that section is Main; otherwise there is no bound.
		/// </summary>
		private AbsTime GetNextTimeMarkerTime(int id) {
			int nextId = -1;
			switch (id) {
				case EQ_TIME_ID:
					nextId = MEASURING_TIME_ID;
					break;
				case MEASURING_TIME_ID:
					nextId = SAMPLE_CORRECT_TIME_ID;
					break;
				case SAMPLE_CORRECT_TIME_ID:
					nextId = REMOVE_TIME_ID;
					break;
				case REMOVE_TIME_ID:
					using (clientCache.Sections.Lock(LockType.READ)) {
						int nSections = clientCache.Sections.getNumSections();
						if (nSections > 0) {
							TableSection lastSection = clientCache.Sections.Get(nSections - 1);
							if (lastSection.getType() == SectionType.MAIN)
								return AbsTime.FromDouble(lastSection.getStart());
						}
					}
					return AbsTime.Undefined;
			}

			AbsTime nextTime = GetTimeMarkerTime(nextId);
			if (nextTime.Valid)
				return nextTime;
			else
				return GetNextTimeMarkerTime(nextId);
		}

		/// <summary>
		/// Lower bound for moving a marker, stepping backward and skipping undefined markers; the
		/// first marker has none. For the measuring marker, the bound is the later of the first
		/// marker's time and the end of the first section (if Main with an end). E.g. first marker
		/// at 500 and section ending at 800 gives 800.
		/// </summary>
		private AbsTime GetPrevTimeMarkerTime(int id) {
			int prevId = -1;
			AbsTime prevTime;
			switch (id) {
				case EQ_TIME_ID:
					return AbsTime.Undefined;
				case MEASURING_TIME_ID:
					prevId = EQ_TIME_ID;
					break;
				case SAMPLE_CORRECT_TIME_ID:
					prevId = MEASURING_TIME_ID;
					break;
				case REMOVE_TIME_ID:
					prevId = SAMPLE_CORRECT_TIME_ID;
					break;
			}

			prevTime = GetTimeMarkerTime(prevId);
			if (id == MEASURING_TIME_ID) {
				using (clientCache.Sections.Lock(LockType.READ)) {
					int nSections = clientCache.Sections.getNumSections();
					if (nSections > 0) {
						TableSection firstSection = clientCache.Sections.Get(0);
						if ((firstSection.getType() == SectionType.MAIN) && firstSection.getHasEnd()) {
							if ((!prevTime.Valid) || (firstSection.getEnd() > prevTime.ToDouble()))
								prevTime = AbsTime.FromDouble(firstSection.getEnd());
						}
					}
				}
			}

			if (prevTime.Valid)
				return prevTime;
			else
				return GetPrevTimeMarkerTime(prevId);
		}

		/// <summary>
		/// The first update creates the mover. Later updates point the existing mover at the plot
		/// part the plotter now returns for the marker entry.
		/// </summary>
		private void tablePlotter_plotUpdated(object source, EventArgs e) {
			if (eventMover == null)
				AddEventMover();
			else
				eventMover.SingleEventPlotPart = (EventPlotPart)adjustTimesSignals.Plotter.getPlotPart(timeMarkersEntry);
		}

		/// <summary>
		/// Does nothing if the marker plot part is not there yet; ModeChanged calls this again,
		/// each time building and registering a new mover.
		/// </summary>
		private void AddEventMover() {
			PlotControl plotControl = adjustTimesSignals.PlotControl;
			EventPlotPart eventPlotPart = (EventPlotPart)adjustTimesSignals.Plotter.getPlotPart(timeMarkersEntry);

			if (eventPlotPart != null) {

				eventMover = new EventMover(plotControl.getPlotContainer(), eventPlotPart);
				eventMover.EventMove += new EventMoveEventHandler(eventMover_eventMoved);
				eventMover.EventMoving += new EventMoveEventHandler(eventMover_eventMoving);
				plotControl.AddInteractor(eventMover, true);

			}
		}

		private void ModeTracker_ModeChanged(object source, UIModeChangedEventArgs e) {
			AddEventMover();
		}

		/// <summary>
		/// The next-marker clamp is applied before the previous-marker clamp, so if the bounds
		/// cross, the lower bound wins. E.g. moving the measuring marker to 1200 with next at 1100
		/// and previous at 900 stores 1100.
		/// </summary>
		private void markerChanged(int id, double pos) {
			if (changingMarker)
				return;

			changingMarker = true;

			GaltaVan.DataSets.VectorValue timeMarkers = clientCache.TimeMarkers;
			using (timeMarkers.Lock(LockType.WRITE)) {
				DoubleEx adjustmentStart = DoubleEx.Undefined;
				DoubleEx adjustmentEnd = DoubleEx.Undefined;

				AbsTime nextTime = GetNextTimeMarkerTime(id);
				if (nextTime.Valid && (nextTime.ToDouble() < pos))
					pos = nextTime.ToDouble();

				AbsTime prevTime = GetPrevTimeMarkerTime(id);
				if (prevTime.Valid && (prevTime.ToDouble() > pos))
					pos = prevTime.ToDouble();

				switch (id) {
					case EQ_TIME_ID:
						eqTimeEdit.setDoubleValue(pos);
						DataSet eqMarker = GetTimeMarker(EQ_TIME_ID);
						if (eqMarker != null)
							eqMarker.setTime("time", pos);
						break;
					case MEASURING_TIME_ID:
						measuringTimeEdit.setDoubleValue(pos);
						DataSet measuringMarker = GetTimeMarker(MEASURING_TIME_ID);
						if (measuringMarker != null)
							measuringMarker.setTime("time", pos);
						// When a duration is set, the sample-correct marker follows at the same
						// offset: moving measuring to 1000 with duration 2700 moves it to 3700.
						// The guard is cleared so the nested call runs. The early return leaves
						// the plot refresh and guard reset to that call.
						if (!correctDurationEdit.Undefined) {
							// Update correct duration edit
							changingMarker = false;
							markerChanged(SAMPLE_CORRECT_TIME_ID, pos + correctDurationEdit.Value);
							return;
						}
						break;
					case SAMPLE_CORRECT_TIME_ID:
						// In "sampleLowered" mode the measuring field displays this marker;
						// otherwise the duration is recomputed from the measuring field.
						if (clientCache.WizardSettings.getRawBoolean("sampleLowered"))
							measuringTimeEdit.setDoubleValue(pos);
						else
							correctDurationEdit.Value = pos - measuringTimeEdit.getDoubleValue();

						DataSet correctMarker = GetTimeMarker(SAMPLE_CORRECT_TIME_ID);
						if (correctMarker != null) {
							correctMarker.setTime("time", pos);
							// Only set when the marker data set exists, so the section is not
							// moved for a marker that has no data set.
							adjustmentStart = pos;
						}
						break;
					case REMOVE_TIME_ID:
						removeTimeEdit.setDoubleValue(pos);
						DataSet removeMarker = GetTimeMarker(REMOVE_TIME_ID);
						if (removeMarker != null) {
							removeMarker.setTime("time", pos);
							adjustmentEnd = pos;
						}
						break;
				}

				// Only the correct-signal and removal markers move the first Main section,
				// as its start and end respectively. Other sections are left as they are.
				if (adjustmentStart.Valid || adjustmentEnd.Valid) {
					TableSectionsValue sections = clientCache.Sections;
					using (sections.Lock(LockType.WRITE)) {
						for (int i = 0; i < sections.getNumSections(); i++) {
							TableSection section = sections.Get(i);
							if (section.getType() == SectionType.MAIN) {
								// Each call sets at most one of the two bounds. The start change
								// keeps the section's end, and the end change keeps its start.
								if (adjustmentStart.Valid)
									sections.Set(i, new TableSection(SectionType.MAIN, section.getName(), adjustmentStart.Value, section.getEnd()));
								else
									sections.Set(i, new TableSection(SectionType.MAIN, section.getName(), section.getStart(), adjustmentEnd.Value));
								break;
							}
						}
					}
				}
			}
			// Plot refresh happens after the marker write lock is released; resetting the guard
			// re-enables the field handlers.
			adjustTimesSignals.PlotControl.updatePlot();
			changingMarker = false;
		}

		private void eventMover_eventMoved(object source, EventMoveEventArgs e) {
			GaltaVan.DataSets.VectorValue timeMarkers = clientCache.TimeMarkers;
			AcquiredLock timeMarkersLock = timeMarkers.Lock(LockType.WRITE);
			try {

                // The marker's stored "markerId", not its index in the vector, picks which marker
                // logic runs.
                DataSet marker      = (DataSet) timeMarkers[e.eventIndex];
                markerChanged(marker.getRawInteger("markerId"), e.pos);

			}
			catch(DataSetException x) {
				Unexpected.exception(x);
			}
			finally {
				timeMarkersLock.Unlock();
			}
		}

		/// <summary>
		/// Intermediate drag positions change nothing; only the completed move reaches
		/// markerChanged.
		/// </summary>
		private void eventMover_eventMoving(object source, EventMoveEventArgs e) {
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				// Detaches the field handlers so later value changes during teardown do not reach
				// markerChanged.
				removeTimeEdit.ValueChanged -= new EventHandler(removeTimeEdit_ValueChanged);
				eqTimeEdit.ValueChanged -= new EventHandler(eqTimeEdit_ValueChanged);
				measuringTimeEdit.ValueChanged -= new EventHandler(measuringTimeEdit_ValueChanged);

				if (components != null)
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
			this.adjustTimesSignals = new GaltaVan.LabAssistant.Experiments.Controllers.ShowSignalsControl();
			this.removeTimeEdit = new GaltaVan.UI.FormattedDateTimePicker();
			this.eqTimeEdit = new GaltaVan.UI.FormattedDateTimePicker();
			this.label35 = new System.Windows.Forms.Label();
			this.richTextLabel6 = new GaltaVan.UI.RichTextLabel();
			this.correctDurationEdit = new GaltaVan.UI.FormattedEdit();
			this.labelAdjustReactionStart = new System.Windows.Forms.Label();
			this.label34 = new System.Windows.Forms.Label();
			this.labelAdjustMeasuring = new System.Windows.Forms.Label();
			this.measuringTimeEdit = new GaltaVan.UI.FormattedDateTimePicker();
			this.labelAdjustSignalCorrectDuration = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// adjustTimesSignals
			// 
			this.adjustTimesSignals.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.adjustTimesSignals.Location = new System.Drawing.Point(10, 160);
			this.adjustTimesSignals.Name = "adjustTimesSignals";
			this.adjustTimesSignals.Size = new System.Drawing.Size(854, 286);
			this.adjustTimesSignals.TabIndex = 75;
			// 
			// removeTimeEdit
			// 
			this.removeTimeEdit.CustomFormat = "MMM dd, yyyy H:mm:ss";
			this.removeTimeEdit.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.removeTimeEdit.Location = new System.Drawing.Point(306, 130);
			this.removeTimeEdit.Modified = false;
			this.removeTimeEdit.Name = "removeTimeEdit";
			this.removeTimeEdit.Size = new System.Drawing.Size(140, 20);
			this.removeTimeEdit.TabIndex = 67;
			this.removeTimeEdit.ValueChanged += new System.EventHandler(this.removeTimeEdit_ValueChanged);
			// 
			// eqTimeEdit
			// 
			this.eqTimeEdit.CustomFormat = "MMM dd, yyyy H:mm:ss";
			this.eqTimeEdit.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.eqTimeEdit.Location = new System.Drawing.Point(306, 78);
			this.eqTimeEdit.Modified = false;
			this.eqTimeEdit.Name = "eqTimeEdit";
			this.eqTimeEdit.Size = new System.Drawing.Size(140, 20);
			this.eqTimeEdit.TabIndex = 74;
			this.eqTimeEdit.ValueChanged += new System.EventHandler(this.eqTimeEdit_ValueChanged);
			// 
			// label35
			// 
			this.label35.Location = new System.Drawing.Point(10, 134);
			this.label35.Name = "label35";
			this.label35.Size = new System.Drawing.Size(286, 16);
			this.label35.TabIndex = 68;
			this.label35.Text = "Time when ampoule was removed:";
			// 
			// richTextLabel6
			// 
			this.richTextLabel6.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
			this.richTextLabel6.Location = new System.Drawing.Point(10, 10);
			this.richTextLabel6.Name = "richTextLabel6";
			this.richTextLabel6.RTF = "Adjust times (if necessary)";
			this.richTextLabel6.Size = new System.Drawing.Size(164, 16);
			this.richTextLabel6.TabIndex = 72;
			this.richTextLabel6.WordWrap = true;
			// 
			// correctDurationEdit
			// 
			this.correctDurationEdit.Format = "#m ##s";
			this.correctDurationEdit.Location = new System.Drawing.Point(688, 126);
			this.correctDurationEdit.Name = "correctDurationEdit";
			this.correctDurationEdit.ParsePrefix = false;
			this.correctDurationEdit.ParseRelativeTime = true;
			this.correctDurationEdit.Size = new System.Drawing.Size(88, 20);
			this.correctDurationEdit.TabIndex = 65;
			this.correctDurationEdit.Undefined = false;
			this.correctDurationEdit.Value = 2700;
			this.correctDurationEdit.TextChanged += new System.EventHandler(this.correctDurationEdit_TextChanged);
			// 
			// labelAdjustReactionStart
			// 
			this.labelAdjustReactionStart.Location = new System.Drawing.Point(10, 82);
			this.labelAdjustReactionStart.Name = "labelAdjustReactionStart";
			this.labelAdjustReactionStart.Size = new System.Drawing.Size(282, 16);
			this.labelAdjustReactionStart.TabIndex = 73;
			this.labelAdjustReactionStart.Text = "Reaction start time:";
			// 
			// label34
			// 
			this.label34.Location = new System.Drawing.Point(10, 40);
			this.label34.Name = "label34";
			this.label34.Size = new System.Drawing.Size(486, 30);
			this.label34.TabIndex = 71;
			this.label34.Text = "If a time marker is not placed at the correct time you can drag the marker in the " +
				"plot or enter it using the fields below.";
			// 
			// labelAdjustMeasuring
			// 
			this.labelAdjustMeasuring.Location = new System.Drawing.Point(10, 108);
			this.labelAdjustMeasuring.Name = "labelAdjustMeasuring";
			this.labelAdjustMeasuring.Size = new System.Drawing.Size(296, 16);
			this.labelAdjustMeasuring.TabIndex = 69;
			this.labelAdjustMeasuring.Text = "Time when ampoule was lowered into measuring position:";
			// 
			// measuringTimeEdit
			// 
			this.measuringTimeEdit.CustomFormat = "MMM dd, yyyy H:mm:ss";
			this.measuringTimeEdit.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
			this.measuringTimeEdit.Location = new System.Drawing.Point(306, 104);
			this.measuringTimeEdit.Modified = false;
			this.measuringTimeEdit.Name = "measuringTimeEdit";
			this.measuringTimeEdit.Size = new System.Drawing.Size(140, 20);
			this.measuringTimeEdit.TabIndex = 70;
			this.measuringTimeEdit.ValueChanged += new System.EventHandler(this.measuringTimeEdit_ValueChanged);
			// 
			// labelAdjustSignalCorrectDuration
			// 
			this.labelAdjustSignalCorrectDuration.Location = new System.Drawing.Point(450, 102);
			this.labelAdjustSignalCorrectDuration.Name = "labelAdjustSignalCorrectDuration";
			this.labelAdjustSignalCorrectDuration.Size = new System.Drawing.Size(232, 28);
			this.labelAdjustSignalCorrectDuration.TabIndex = 66;
			this.labelAdjustSignalCorrectDuration.Text = "Duration before signal is considered correct after lowering sample into measuring" +
				" position";
			// 
			// AwAdjustTimesPage
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(872, 454);
			this.Controls.Add(this.adjustTimesSignals);
			this.Controls.Add(this.removeTimeEdit);
			this.Controls.Add(this.eqTimeEdit);
			this.Controls.Add(this.label35);
			this.Controls.Add(this.richTextLabel6);
			this.Controls.Add(this.correctDurationEdit);
			this.Controls.Add(this.labelAdjustReactionStart);
			this.Controls.Add(this.label34);
			this.Controls.Add(this.labelAdjustMeasuring);
			this.Controls.Add(this.measuringTimeEdit);
			this.Controls.Add(this.labelAdjustSignalCorrectDuration);
			this.Name = "AwAdjustTimesPage";
			this.Text = "AwAdjustTimesPage";
			this.ResumeLayout(false);

		}
		#endregion

		private void eqTimeEdit_ValueChanged(object sender, System.EventArgs e)
		{
			markerChanged(EQ_TIME_ID, eqTimeEdit.getDoubleValue());
		}

		private void measuringTimeEdit_ValueChanged(object sender, System.EventArgs e)
		{
			// In "sampleLowered" mode this field stands for the sample-correct marker, matching
			// how the constructor filled it.
			if (clientCache.WizardSettings.getRawBoolean("sampleLowered"))
				markerChanged(SAMPLE_CORRECT_TIME_ID, measuringTimeEdit.getDoubleValue());
			else
				markerChanged(MEASURING_TIME_ID, measuringTimeEdit.getDoubleValue());
		}

		private void removeTimeEdit_ValueChanged(object sender, System.EventArgs e)
		{
			markerChanged(REMOVE_TIME_ID, removeTimeEdit.getDoubleValue());
		}

		private void correctDurationEdit_TextChanged(object sender, System.EventArgs e)
		{
			// Recomputes the sample-correct marker as measuring time plus duration. It is skipped
			// while either field is undefined, and runs on every text change, including partial
			// input.
			if (!measuringTimeEdit.Undefined && !correctDurationEdit.Undefined) {
				markerChanged(SAMPLE_CORRECT_TIME_ID, measuringTimeEdit.getDoubleValue() + correctDurationEdit.Value);
			}
		}
	}

}
