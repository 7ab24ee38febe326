/*
 * Builds a window over a flow device that shows the set, current and measured humidity and the
 * total flow, lets the user send a new humidity or flow, and starts or stops a humidity ramp.
 * AddRow builds each row from a label, an edit tied to a data set key and a unit label. Writable
 * settings also get a set button wired to SetRH or SetTotalFlow. Those handlers send the edit's
 * value to the device, read back the value in force and let CheckTaken turn a mismatch into a
 * reported failure. When the device is also peristaltic, a manual control page adds a tab, and
 * OnShow and OnHide are passed on to it.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using GaltaVan.DataSets;
    using GaltaVan.LabAssistant.UI;
    using GaltaVan.UI;
    using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.Peristaltic3814;

    /// <summary>
    /// Displays and controls a flow controller (the mass flow and the peristaltic pump): the
    /// relative humidity set, reached and measured, the total flow, and a humidity ramp. A
    /// peristaltic pump's manual control page is added as a second tab.
    /// </summary>
    public class MassFlowControlForm : Form, IValueProvider, IDisplayStateListener
    {
        /// <summary>
        /// The device is cast once in the constructor, and every read and command goes through it.
        /// </summary>
        private FlowDevice device;
        private TabControl tabControl;
        private TabPage generalPage;
        private FormattedEdit editSetRH;
        private FormattedEdit editTotalFlow;
        private FormattedEdit editRampStart;
        private FormattedEdit editRampEnd;
        private FormattedEdit editRampDuration;
        /// <summary>
        /// Null unless the device is peristaltic; OnShow and OnHide test it before forwarding.
        /// </summary>
        private PeristalticManualControlPage manualPage;

        public MassFlowControlForm(Device device)
        {
            // The cast throws InvalidCastException for any device that is not a FlowDevice, so the
            // form can only be opened on one.
            this.device = (FlowDevice)device;
            this.tabControl = new TabControl();
            this.tabControl.Dock = DockStyle.Fill;
            this.generalPage = new TabPage("General");
            this.tabControl.TabPages.Add(this.generalPage);

            // A running vertical position shared with AddRow, which moves it down 26 pixels per
            // row. Rows land at 8, 34, 60 and 86, the extra 10 puts the ramp rows at 122, 148 and
            // 174, and the ramp buttons end up at 200.
            int top = 8;
            this.editSetRH = AddRow("Set RH", "persistentData.publicData.setRH", "%", ref top, SetRH);
            AddRow("Current RH", "volatileData.publicData.currentRH", "%", ref top, null);
            AddRow("Measured RH", "volatileData.publicData.measuredRH", "%", ref top, null);
            this.editTotalFlow = AddRow("Total flow", "persistentData.publicData.totalMassFlow", "ml/min", ref top, SetTotalFlow);
            top += 10;
            // The ramp edits get no set button; their values are only read when Start ramp is
            // clicked.
            this.editRampStart = AddRow("Ramp from", "persistentData.publicData.ramp.start", "%", ref top, null);
            this.editRampEnd = AddRow("Ramp to", "persistentData.publicData.ramp.end", "%", ref top, null);
            this.editRampDuration = AddRow("Ramp duration", "persistentData.publicData.ramp.duration", "s", ref top, null);
            Button start = new Button();
            start.Text = "Start ramp";
            start.Location = new Point(110, top);
            start.Size = new Size(90, 23);
            start.Click += new EventHandler(startRamp_Click);
            Button stop = new Button();
            stop.Text = "Stop ramp";
            stop.Location = new Point(210, top);
            stop.Size = new Size(90, 23);
            stop.Click += new EventHandler(stopRamp_Click);
            this.generalPage.Controls.Add(start);
            this.generalPage.Controls.Add(stop);

            if (this.device is IPeristalticDevice)
            {
                this.manualPage = new PeristalticManualControlPage(this.device);
                // Moves the manual page's tab into this form's tab control as the second tab,
                // after General.
                UIUtil.TransferTabPage(this.tabControl, 1, this.manualPage.tabControl, 0);
                ExtractedControlsTracker.controlsExtracted(this.manualPage, this);
            }

            this.Controls.Add(this.tabControl);
            this.ClientSize = new Size(600, 320);
            this.Text = "Flow";
        }

        /// <summary>A row of a label, an edit that follows the value at key, and its unit; a setter adds a button.</summary>
        private FormattedEdit AddRow(string text, string key, string unit, ref int top, EventHandler setter)
        {
            Label label = new Label();
            label.Text = text;
            label.Location = new Point(8, top + 4);
            label.Size = new Size(100, 18);
            SubscriberEdit edit = new SubscriberEdit();
            edit.DataSetKey = key;
            edit.Format = "####0.00";
            edit.WantedUnit = unit;
            edit.Subscribe = true;
            // Keys under volatileData are the readings (current and measured humidity) and are
            // read-only; persistent settings stay editable.
            edit.ReadOnlyDefault = key.StartsWith("volatileData");
            edit.Location = new Point(110, top);
            edit.Size = new Size(80, 20);
            Label unitLabel = new Label();
            unitLabel.Text = unit;
            unitLabel.Location = new Point(196, top + 4);
            unitLabel.Size = new Size(50, 18);
            this.generalPage.Controls.AddRange(new Control[] { label, edit, unitLabel });
            if (setter != null)
            {
                Button set = new Button();
                set.Text = "->";
                set.Location = new Point(250, top - 2);
                set.Size = new Size(42, 23);
                set.Click += setter;
                this.generalPage.Controls.Add(set);
            }
            // Advances the caller's position so the next row sits below this one.
            top += 26;
            return edit;
        }

        public Value GetValue(string path)
        {
            return this.device.GetValue(path);
        }

        public void OnShow()
        {
            if (this.manualPage != null)
                this.manualPage.OnShow();
        }

        public void OnHide()
        {
            if (this.manualPage != null)
                this.manualPage.OnHide();
        }

        private void SetRH(object sender, EventArgs e)
        {
            // An empty or invalid entry sends nothing, so no failure is reported either.
            if (this.editSetRH.Undefined)
                return;
            try
            {
                this.device.SetRH(this.editSetRH.Value);
                // Reads the target back from the device; because this is inside the try block, a
                // refusal is reported through the same ActionFailed path as a device error.
                CheckTaken(this.editSetRH, "RH", this.device.TargetRH);
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        private void SetTotalFlow(object sender, EventArgs e)
        {
            if (this.editTotalFlow.Undefined)
                return;
            try
            {
                // The total flow is read back through the same property right after the
                // assignment.
                this.device.TotalMassflow = this.editTotalFlow.Value;
                CheckTaken(this.editTotalFlow, "total flow", this.device.TotalMassflow);
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        /// <summary>
        /// The server logs a value that it refuses and keeps the one in force: the edit shows that
        /// one again and the refusal is shown as a failed device action.
        /// </summary>
        private static void CheckTaken(FormattedEdit edit, string what, double inForce)
        {
            // The tolerance is one millionth of the entered value. Entering 50.00 accepts an
            // in-force value of 50.00003 (difference 3e-5, limit 5e-5) but not 45. An entry of 0
            // needs a value in force of exactly zero.
            if (Math.Abs(inForce - edit.Value) <= 1e-6 * Math.Abs(edit.Value))
                return;
            // The text is saved before the edit is overwritten, so the message names the entry
            // that was refused, such as "Failed to set RH to 50.00".
            string refused = edit.Text;
            edit.Value = inForce;
            throw new DeviceActionException(String.Format("Failed to set {0} to {1}", what, refused));
        }

        private void startRamp_Click(object sender, EventArgs e)
        {
            // All three ramp fields must hold values; if any is empty the click does nothing.
            if (this.editRampStart.Undefined || this.editRampEnd.Undefined || this.editRampDuration.Undefined)
                return;
            try
            {
                this.device.StartRHRamp(this.editRampStart.Value, this.editRampEnd.Value, this.editRampDuration.Value);
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

        private void stopRamp_Click(object sender, EventArgs e)
        {
            try
            {
                // Stopping needs no input; any error goes to ActionFailed.
                this.device.StopRHRamp();
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }
    }
}
