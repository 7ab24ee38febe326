/*
 * Lets the user pick x-axis intervals on a plot to set an offset or a gain through an
 * IManualGainAndOffsetCalculator. Start registers this object as a command listener for the plot,
 * and Stop removes it. While it is registered, processCommand toggles an interval-selection mode
 * for the offset command; for the gain command it first asks for the expected gain signal in a
 * dialog. The chosen interval reaches the IntervalChosen handlers, which pass its bounds to the
 * calculator, leave the mode and clear the stored mode, so the next command starts a fresh
 * selection.
 */
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
    /// <summary>
    /// Coordinates a set of commands used to manually define gain and
    /// offset in a mixed power plot.
    /// </summary>
    public class InteractiveGainAndOffsetCalculator : IUICommandListener
    {
        private TablePlotter plotter;
        private PlotControl plot;
        /// <summary>
        /// Guards Start and Stop so the listener is added once per start and removed once per stop.
        /// </summary>
        private bool started = false;
        private IntervalSelectMode offsetIntervalSelectMode;
        private IntervalSelectMode gainIntervalSelectMode;
        private IManualGainAndOffsetCalculator gainAndOffsetCalculator;
        /// <summary>
        /// Expected signal entered in the gain dialog, kept until gain_intervalChosen uses it.
        /// </summary>
        private double expectedGainSignal;

        /// <summary>
        /// Constructor
        /// </summary>
        public InteractiveGainAndOffsetCalculator(TablePlotter plotter, IManualGainAndOffsetCalculator gainAndOffsetCalculator)
        {
            this.plotter = plotter;
            this.plot = plotter.getPlotControl();
            this.gainAndOffsetCalculator = gainAndOffsetCalculator;
        }

        /// <summary>
        /// Returns the plot's only X axis, or null when there is none or more than one. The cast
        /// throws InvalidCastException if that axis is not a ScalarAxis.
        /// </summary>
        private ScalarAxis getXAxis()
        {
            Axis[] axes = plot.getAxes();
            ScalarAxis axis = null;
            foreach (Axis a in axes)
            {
                if (a.AxisType == AxisType.X)
                {
                    if (axis != null)
                        return null;
                    axis = (ScalarAxis)a;
                }
            }

            return axis;
        }
        #region	Methods predefined in ToolListener.

        /// <summary>
        /// From ToolListener.
        /// Starts the tool.
        /// </summary>
        public void Start()
        {
            if (!started)
            {
                started = true;
                UICommandManager.AddDocCommandListener(this.plot, this);
            }
        }

        /// <summary>
        /// From ToolListener.
        /// Stops the tool.
        /// </summary>
        public void Stop()
        {
            if (started)
            {
                started = false;
                UICommandManager.RemoveDocCommandListener(plot, this);
            }
        }

        #endregion

        #region	Methods predefined in CommandListener.
        /// <summary>
        /// From CommandListener.
        /// Processes a command.
        /// </summary>
        /// <param name="cmd">The actual command.</param>
        /// <param name="cmdState">Information about exactly how the command was invoked.</param>
        /// <returns>Whether the command was processed.</returns>
        public bool processCommand(UICommand cmd, CommandState cmdState)
        {
            if (cmd == LabAssistantCommand.SUBTRACT_OFFSET)
            {
                // Repeating the command while its own selection mode is current leaves that mode,
                // so the command acts as a toggle.
                if (offsetIntervalSelectMode != null &&
                    plot.getPlotContainer().getCurrentMode() == offsetIntervalSelectMode)
                    plot.getPlotContainer().leaveMode();
                else
                {
                    ScalarAxis xaxis = getXAxis();

                    // Without a single X axis the command enters no mode, but it still counts as
                    // handled.
                    if (xaxis != null)
                    {
                        // A new chooser and mode are created each time, and the chosen interval is
                        // routed to offset_intervalChosen.
                        AxisIntervalChooser intervalChooser = new AxisIntervalChooser(this.plot.getPlotContainer(), xaxis);
                        intervalChooser.IntervalChosen += new AxisIntervalEventHandler(offset_intervalChosen);
                        offsetIntervalSelectMode = new IntervalSelectMode(plot.getPlotContainer(), intervalChooser);
                        plot.getPlotContainer().enterMode(offsetIntervalSelectMode);

                        LabAssistantMessage.ShowOptional(null, "msg_subtractOffset", 
                        MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
                    }
                }
                return true;
            }
            else if (cmd == LabAssistantCommand.DEFINE_GAIN)
            {
                if (gainIntervalSelectMode != null &&
                    plot.getPlotContainer().getCurrentMode() == gainIntervalSelectMode)
                    plot.getPlotContainer().leaveMode();
                else
                {
                    ScalarAxis xaxis = getXAxis();

                    if (xaxis != null)
                    {
                        using (DefineGainForm defineGainForm = new DefineGainForm())
                        {
                            // The dialog starts with the calculator's common output power. The
                            // value is read back only on OK; cancelling enters no mode.
                            defineGainForm.ExpectedGainSignal = gainAndOffsetCalculator.GetCommonOutputPower();
                            if (BaseUIProvider.ShowDialog(defineGainForm) == DialogResult.OK)
                            {
                                expectedGainSignal = defineGainForm.ExpectedGainSignal.Value;
                                AxisIntervalChooser intervalChooser = new AxisIntervalChooser(this.plot.getPlotContainer(), xaxis);
                                intervalChooser.IntervalChosen += new AxisIntervalEventHandler(gain_intervalChosen);
                                gainIntervalSelectMode = new IntervalSelectMode(plot.getPlotContainer(), intervalChooser);
                                plot.getPlotContainer().enterMode(gainIntervalSelectMode);
                            }
                        }
                    }
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region	Methods predefined in CommandUpdateListener.
        /// <summary>
        /// From CommandUpdateListener.
        /// Updates a command.
        /// </summary>
        /// <param name="cmd">The actual command.</param>
        /// <param name="cu">Updatable information about the command.</param>
        /// <returns>Whether the command was recognized.</returns>
        public bool updateCommand(UICommand cmd, CommandUpdater cu)
        {
            if (cmd == LabAssistantCommand.SUBTRACT_OFFSET)
            {
                // Both commands are always enabled, and Checked mirrors whether their selection
                // mode is the container's current one.
                cu.enable();
                cu.Checked = offsetIntervalSelectMode != null && plot.getPlotContainer().getCurrentMode() == offsetIntervalSelectMode;
                return true;
            }
            else if (cmd == LabAssistantCommand.DEFINE_GAIN)
            {
                cu.enable();
                cu.Checked = gainIntervalSelectMode != null && plot.getPlotContainer().getCurrentMode() == gainIntervalSelectMode;
                return true;
            }

            return false;
        }

        #endregion

        private void offset_intervalChosen(object source, AxisIntervalEventArgs e)
        {
            // Sets the event's remove flag and computes the offset from the interval bounds before
            // leaving the mode. Clearing the field afterwards makes the next offset command create
            // a new mode.
            e.remove = true;
            gainAndOffsetCalculator.CalculateAndSetOffset(e.range.From, e.range.To);
            plot.getPlotContainer().leaveMode();
            offsetIntervalSelectMode = null;
        }

        private void gain_intervalChosen(object source, AxisIntervalEventArgs e)
        {
            // Uses the expected signal stored when the dialog was confirmed, then leaves the mode
            // and clears the field, just as the offset handler does.
            e.remove = true;
            gainAndOffsetCalculator.CalculateAndSetGain(e.range.From, e.range.To, expectedGainSignal);
            plot.getPlotContainer().leaveMode();
            gainIntervalSelectMode = null;
        }
    }
}
