/*
 * Keeps one x-coordinate in step between an input control (a SubscriberEdit for plain values, a
 * SubscriberDateTimePicker for absolute time) and a cyan marker drawn by a TablePlotter. Typed
 * values go from the control to the marker through TransferToEventVector. Positions from the plot,
 * whether from dragging with an EventMover or from picking with an AxisCoordinateChooser, go
 * through SetCoord, which writes the marker and the control and raises CoordChanged. Enabling
 * subscribes to control, plot-update and mode-change events and creates the EventMover once a plot
 * part exists; disabling unsubscribes and clears the marker.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.Util;
using GaltaVan.UI.Plots;
using System.Collections;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI
{
    /// <summary>
    /// Used to represent relative and absolute coordinates in a plot.
    /// Coordinates are automatically represented in events.
    /// </summary>
    internal class CoordEventUtility : IDisplayStateListener
    {
        /// <summary>
        /// Chooses which control Undefined, Coordinate, DoSetEnabled and CommitToDataSet read or
        /// write, and the marker's x-axis unit type.
        /// </summary>
        TablePlotter m_tablePlotter;
        bool m_isAbsoluteTime;
        Panel m_controlPanel;

        /// <summary>
        /// Owns the event vector the marker plots; SetEventCoord with a value shows the marker
        /// there, with null it is given no coordinate.
        /// </summary>
        SubscriberCoordVector m_eventVectorManager;
        TablePlotter.MarkerVectorPlotEntry m_eventEntry;
        SubscriberEdit m_edit;
        SubscriberDateTimePicker m_dateTimePicker;
        Button m_buttonPickInPlot;
        /// <summary>
        /// Stays null until the plotter has a plot part for the marker entry; once set, plot
        /// updates only rebind its plot part.
        /// </summary>
        EventMover m_eventMover;
        bool m_isEnabled;

        /// <summary>
        /// Holds the temporary pick mode from the button click until LeaveCoordinatePickerMode
        /// clears it.
        /// </summary>
        CoordinateSelectMode m_coordinateSelectMode;

        internal event EventHandler CoordChanged;

        /// <summary>
        /// Shared setup for the public constructors, which then attach their control before calling
        /// DoSetEnabled(false), because DoSetEnabled dereferences that control.
        /// </summary>
        private CoordEventUtility(TablePlotter tablePlotter, string text,
            QuantifiedUnit xQuantAndUnit, bool isAbsoluteTime)
        {
            m_tablePlotter = tablePlotter;
            m_isAbsoluteTime = isAbsoluteTime;

            m_eventVectorManager = new SubscriberCoordVector(text);
            m_eventEntry = TablePlotter.CreateEventVectorPlotEntry(m_eventVectorManager.EventVector, text, Color.Cyan);
            m_eventEntry = new TablePlotter.MarkerVectorPlotEntry();
            m_eventEntry.Vector = m_eventVectorManager.EventVector;
            m_eventEntry.Color = Color.Cyan;
            m_eventEntry.Name = "Coord";
            m_eventEntry.XUnit = xQuantAndUnit;
            m_eventEntry.XUnitType = isAbsoluteTime ? AxisUnitType.DateTimeTicsSecs : AxisUnitType.Default;
            m_eventEntry.IsSelectable = false;

            tablePlotter.AddEntry(m_eventEntry);
        }

        internal CoordEventUtility(SubscriberEdit edit, TablePlotter tablePlotter, string text,
            QuantifiedUnit xQuantAndUnit, bool isAbsoluteTime)
            : this(tablePlotter, text, xQuantAndUnit, isAbsoluteTime)
        {
            m_edit = edit;
            DoSetEnabled(false);
        }

        internal CoordEventUtility(SubscriberDateTimePicker dateTimePicker, TablePlotter tablePlotter, string text,
            QuantifiedUnit xQuantAndUnit, bool isAbsoluteTime)
            : this(tablePlotter, text, xQuantAndUnit, isAbsoluteTime)
        {
            m_dateTimePicker = dateTimePicker;
            DoSetEnabled(false);
        }

        internal CoordEventUtility(Panel panel, TablePlotter tablePlotter, string dataSetKey,
            string text, QuantifiedUnit xQuantAndUnit, bool isAbsoluteTime)
            : this(tablePlotter, text, xQuantAndUnit, isAbsoluteTime)
        {
            m_controlPanel = panel;
            // Vertical centre of the panel; each control is raised by half its height to centre
            // it, e.g. panel height 40 and control height 20 puts its top at 10.
            double yPos = panel.Height * 0.5;

            m_buttonPickInPlot = new Button();
            m_buttonPickInPlot.Text = "Pick in plot";
            m_controlPanel.Controls.Add(m_buttonPickInPlot);

            if (isAbsoluteTime)
            {
                m_dateTimePicker = new SubscriberDateTimePicker();
                m_dateTimePicker.DataSetKey = dataSetKey;
                m_dateTimePicker.Location = new Point(0, (int)(yPos - m_dateTimePicker.Height * 0.5));
                // The button lies over the picker at the same top and height, narrower by the
                // scroll bar width; UpdatePanel shows it only while the picker is undefined.
                int buttonWidth = m_dateTimePicker.Width - SystemInformation.VerticalScrollBarWidth;

                m_buttonPickInPlot.Location = new Point(0, m_dateTimePicker.Top);
                m_buttonPickInPlot.Size = new Size(buttonWidth, m_dateTimePicker.Height);

                m_controlPanel.Controls.Add(m_dateTimePicker);
            }
            else
            {
                m_edit = new SubscriberEdit();
                m_edit.DataSetKey = dataSetKey;
                m_edit.Location = new Point(0, (int)(yPos - m_edit.Height * 0.5));
                m_edit.ExtractValueUnit = false;
                m_edit.UsePrefix = true;
                m_edit.ValueUnit = xQuantAndUnit.Unit.GetSymbolString(true);
                m_edit.Format = "#####.";

                // Leaves a gap of a quarter of the edit's width, e.g. an edit at 0 with width 80
                // puts the button's left edge at 100.
                int buttonLeft = m_edit.Right + m_edit.Width / 4;
                m_buttonPickInPlot.Location = new Point(buttonLeft, (int)(yPos - m_buttonPickInPlot.Height * 0.5));

                m_controlPanel.Controls.Add(m_edit);
            }

            m_buttonPickInPlot.Click += new EventHandler(m_buttonPickInPlot_Click);
            DoSetEnabled(false);
        }

        private void UpdatePanel()
        {
            // Only absolute-time mode hides the button; in numeric mode it stays visible.
            if (m_isAbsoluteTime && m_buttonPickInPlot != null)
                m_buttonPickInPlot.Visible = m_dateTimePicker.Undefined;
        }

        // Implement IDisplayStateListener
        public void OnShow()
        {
            UpdatePanel();
        }

        public void OnHide()
        {
        }

        /// <summary>
        /// Sets the controls' Enabled first, so the TransferToEventVector at the end reads a
        /// disabled control as null and removes the marker coordinate, or reads the enabled
        /// control's current value.
        /// </summary>
        private void DoSetEnabled(bool value)
        {
            m_isEnabled = value;

            if (m_isAbsoluteTime)
                m_dateTimePicker.Enabled = value;
            else
                m_edit.Enabled = value;

            if (m_buttonPickInPlot != null)
                m_buttonPickInPlot.Enabled = value;

            if (value)
            {
                // Handle changes
                if (m_isAbsoluteTime)
                    m_dateTimePicker.ValueChanged += new EventHandler(m_dateTimePicker_ValueChanged);
                else
                    m_edit.TextChanged += new EventHandler(m_edit_TextChanged);

                m_tablePlotter.PlotUpdated += new EventHandler(tablePlotter_plotUpdated);
                PlotControl plotControl = m_tablePlotter.getPlotControl();
                plotControl.ModeTracker.ModeChanged += new UIModeChangedEventHandler(ModeTracker_ModeChanged);
            }
            else
            {
                // Remove handlers
                m_tablePlotter.PlotUpdated -= new EventHandler(tablePlotter_plotUpdated);
                PlotControl plotControl = m_tablePlotter.getPlotControl();
                plotControl.ModeTracker.ModeChanged -= new UIModeChangedEventHandler(ModeTracker_ModeChanged);

                // The handler to remove is chosen by whether m_edit is set, not by
                // m_isAbsoluteTime.
                if (m_edit != null)
                    m_edit.TextChanged -= m_edit_TextChanged;
                else
                    m_dateTimePicker.ValueChanged -= m_dateTimePicker_ValueChanged;
            }

            TransferToEventVector();

            // If no plot part exists yet, AddEventMover does nothing and tablePlotter_plotUpdated
            // retries after the next plot update.
            if (value && m_eventMover == null)
                AddEventMover();
        }

        internal bool Enabled
        {
            get { return m_isEnabled; }
            set
            {
                // Without this guard a repeated true would run the subscriptions again and each
                // event would reach its handler twice.
                if (value == m_isEnabled)
                    return;
                DoSetEnabled(value);
            }
        }

        internal bool Undefined
        {
            get
            {
                if (m_isAbsoluteTime)
                    return m_dateTimePicker.Undefined;
                else
                    return m_edit.Undefined;
            }
        }

        internal double? Coordinate
        {
            get
            {
                // An undefined control yields null; otherwise absolute time gives the picker's
                // double value and numeric mode the edit's Value.
                if (this.Undefined)
                    return null;
                if (m_isAbsoluteTime)
                    return m_dateTimePicker.getDoubleValue();
                else
                    return m_edit.Value;
            }

            set
            {
                // Goes through SetCoord, so the marker and control are updated and CoordChanged
                // fires even if the value is unchanged.
                SetCoord(value);
            }
        }

        /// <summary>
        /// Reads only an enabled control, choosing the picker whenever it exists; a disabled one
        /// leaves coord null.
        /// </summary>
        private void TransferToEventVector()
        {
            double? coord = null;
            if (m_dateTimePicker != null)
            {
                if (m_dateTimePicker.Enabled)
                    coord = m_dateTimePicker.getUndefined() ? null : (double?)m_dateTimePicker.getDoubleValue();
            }
            else
            {
                if (m_edit.Enabled)
                    coord = m_edit.ValueEx.ToNullable();
            }
            m_eventVectorManager.SetEventCoord(coord);
            UpdatePanel();
        }

        internal void TransferFromControls()
        {
            TransferToEventVector();
        }

        /// <summary>
        /// Writes the control's value to its data set; marker updates alone never do this.
        /// </summary>
        internal void CommitToDataSet()
        {
            if (m_isAbsoluteTime)
                m_dateTimePicker.TransferToDataSet();
            else
                m_edit.TransferToDataSet();
        }

        /// <summary>
        /// Marker first, then listeners, so CoordChanged subscribers see the marker already moved.
        /// </summary>
        private void m_dateTimePicker_ValueChanged(Object sender, EventArgs e)
        {
            TransferToEventVector();
            OnCoordChanged();
        }

        private void m_edit_TextChanged(Object sender, EventArgs e)
        {
            TransferToEventVector();
            OnCoordChanged();
        }

        /// <summary>
        /// After every redraw the existing mover is pointed at whatever part getPlotPart now
        /// returns for the marker entry.
        /// </summary>
        private void tablePlotter_plotUpdated(object source, EventArgs e)
        {
            if (m_eventMover == null)
                AddEventMover();
            else
                m_eventMover.SingleEventPlotPart = (EventPlotPart)m_tablePlotter.getPlotPart(m_eventEntry);

        }

        /// <summary>
        /// Called on enabling, on plot updates while no mover exists, and on every mode change;
        /// each call that finds a plot part builds and registers a new EventMover and stores it in
        /// m_eventMover.
        /// </summary>
        private void AddEventMover()
        {
            PlotControl plotControl = m_tablePlotter.getPlotControl();
            EventPlotPart eventPlotPart = (EventPlotPart)m_tablePlotter.getPlotPart(m_eventEntry);
            if (eventPlotPart != null)
            {
                m_eventMover = new EventMover(plotControl.getPlotContainer(), eventPlotPart);
                m_eventMover.EventMove += new EventMoveEventHandler(eventMover_eventMoved);
                m_eventMover.EventMoving += new EventMoveEventHandler(eventMover_eventMoving);
                plotControl.AddInteractor(m_eventMover, true);
            }
        }

        private void ModeTracker_ModeChanged(object source, UIModeChangedEventArgs e)
        {
            AddEventMover();
        }

        private void OnCoordChanged()
        {
            if (CoordChanged != null)
                CoordChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Updates the marker before the control. With null, the edit receives
        /// DoubleEx.FromNullable(null) and the picker is only marked undefined, keeping its stored
        /// value.
        /// </summary>
        private void SetCoord(double? coord)
        {
            m_eventVectorManager.SetEventCoord(coord);

            if (m_edit != null)
                m_edit.ValueEx = DoubleEx.FromNullable(coord);
            else if (coord != null)
            {
                m_dateTimePicker.setDoubleValue(coord.Value);
                m_dateTimePicker.setUndefined(false);
            }
            else
                m_dateTimePicker.setUndefined(true);

            OnCoordChanged();
        }

        private void eventMover_eventMoved(object source, EventMoveEventArgs e)
        {
            // The final drop position is committed like any other coordinate.
            SetCoord(e.pos);
        }

        private void eventMover_eventMoving(object source, EventMoveEventArgs e)
        {
            // Intermediate drag positions are applied too, so the control and CoordChanged
            // listeners follow the drag live.
            SetCoord(e.pos);
        }

        /// <summary>
        /// Returns the first ScalarAxis from getAxes whose type is X_AXIS, else the plot control's
        /// default x-axis.
        /// </summary>
        private ScalarAxis FindXAxis()
        {
            PlotControl plotControl = m_tablePlotter.getPlotControl();
            IPlotContainer plotContainer = plotControl.getPlotContainer();
            IEnumerator axisEnum = plotControl.getAxes().GetEnumerator();
            while (axisEnum.MoveNext())
            {
                ScalarAxis axis = axisEnum.Current as ScalarAxis;
                if (axis != null && axis.AxisType == AxisType.X_AXIS)
                    return axis;
            }
            // No X-axis found, fallback to the plotcontainer default
            return plotControl.getDefaultXAxis();
        }

        internal event EventHandler PickingInPlot;

        /// <summary>
        /// Raised after the pick mode has been entered and before the optional message is shown.
        /// </summary>
        protected void OnPickingInPlot()
        {
            if (PickingInPlot != null)
                PickingInPlot(this, EventArgs.Empty);
        }

        private void m_buttonPickInPlot_Click(object sender, EventArgs e)
        {
            PlotControl plotControl = m_tablePlotter.getPlotControl();
            IPlotContainer plotContainer = plotControl.getPlotContainer();

            ScalarAxis axis = FindXAxis();

            // Set up temporary UIMode
            AxisCoordinateChooser coordinateChooser = new AxisCoordinateChooser(plotContainer, axis);
            coordinateChooser.ChoosingCoordinate += new AxisCoordinateEventHandler(coordinateChooser_ChoosingCoordinate);
            coordinateChooser.CoordinateChosen += new AxisCoordinateEventHandler(coordinateChooser_CoordinateChosen);
            coordinateChooser.Cancelled += new EventHandler(coordinateChooser_Cancelled);
            // The chooser is wrapped in a mode so the plot container routes input to it until the
            // mode is left.
            m_coordinateSelectMode = new CoordinateSelectMode(plotContainer, coordinateChooser);

            plotContainer.enterMode(m_coordinateSelectMode);

            OnPickingInPlot();

            // Shown with a null owner; the pick mode is already active while it is open.
            LabAssistantMessage.ShowOptional(null, "msg_pickCoordinate", MessageBoxButtons.OK,
                MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
        }

        private void LeaveCoordinatePickerMode()
        {
            PlotControl plotControl = m_tablePlotter.getPlotControl();
            IPlotContainer plotContainer = plotControl.getPlotContainer();

            // Leaves only if the current mode is a coordinate-select mode, so a different mode
            // that replaced it is not popped.
            if (plotContainer.getCurrentMode() is CoordinateSelectMode)
            {
                plotContainer.leaveMode();
            }

            m_coordinateSelectMode = null;
        }

        private void coordinateChooser_CoordinateChosen(object sender, AxisCoordinateEventArgs e)
        {
            double coordinate = e.Coordinate;

            // Leaves the mode before SetCoord, so CoordChanged listeners see the plot back in its
            // previous mode.
            LeaveCoordinatePickerMode();

            SetCoord(coordinate);
        }

        private void coordinateChooser_ChoosingCoordinate(object sender, AxisCoordinateEventArgs e)
        {
            double coordinate = e.Coordinate;
            // Live updates while choosing; the mode stays active until a coordinate is chosen or
            // picking is cancelled.
            SetCoord(coordinate);
        }

        private void coordinateChooser_Cancelled(object sender, EventArgs e)
        {
            // Cancelling keeps whatever coordinate ChoosingCoordinate last set.
            LeaveCoordinatePickerMode();
        }
    }
}
