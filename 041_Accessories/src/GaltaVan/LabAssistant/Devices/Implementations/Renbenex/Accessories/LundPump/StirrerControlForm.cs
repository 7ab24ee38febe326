/*
 * Builds a tab with one row per stirrer of a Lund pump: an edit for the wanted rate, a regulation
 * checkbox, a set button and a read-only edit that follows the measured rate from the data set.
 * The constructor builds the rows through AddStirrer, which also loads each stirrer's saved
 * regulation preference. Each set button calls SetRate with its stirrer's index. The tab control
 * and page are exposed so another form can take the page over.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using GaltaVan.LabAssistant.UI;
    using GaltaVan.UI;

    /// <summary>
    /// The stirrers of a Lund pump: for each of its two stirrers the rate set and the rate
    /// measured, whether the rate is regulated, and a button that sets the rate. The pump's control
    /// form moves the page into its own tabs.
    /// </summary>
    public class StirrerControlForm : Form
    {
        /// <summary>
        /// Sizes both arrays and bounds the row loop; rows are 60 pixels apart, at 8 and 68.
        /// </summary>
        private const int NumStirrers = 2;

        private LundPumpDevice device;
        private TabControl tabControl;
        private TabPage tabPageStirrer;
        /// <summary>
        /// Indexed by stirrer number from zero, filled by AddStirrer and read by SetRate.
        /// </summary>
        private FormattedEdit[] editRates = new FormattedEdit[NumStirrers];
        private CheckBox[] checkRegulated = new CheckBox[NumStirrers];

        public StirrerControlForm(LundPumpDevice device)
        {
            this.device = device;
            this.tabControl = new TabControl();
            this.tabPageStirrer = new TabPage("Stirrer");
            this.tabControl.Dock = DockStyle.Fill;
            this.tabControl.TabPages.Add(this.tabPageStirrer);
            for (int i = 0; i < NumStirrers; i++)
                AddStirrer(i, 8 + 60 * i);
            this.Controls.Add(this.tabControl);
            this.ClientSize = new Size(600, 140);
            this.Text = "Stirrer";
        }

        public TabControl TabControl
        {
            get { return this.tabControl; }
        }

        public TabPage TabPageStirrer
        {
            get { return this.tabPageStirrer; }
        }

        private void AddStirrer(int index, int top)
        {
            // Data set keys number the stirrers from 1, so index 0 reads stirrerState1.
            string state = "volatileData.publicData.stirrerState" + (index + 1);
            Label label = new Label();
            label.Text = "Stirrer " + (index + 1);
            label.Location = new Point(8, top + 4);
            label.Size = new Size(70, 18);

            // Has no data set key, unlike the measured rate edit, so it holds only what the user
            // types.
            FormattedEdit editRate = new FormattedEdit();
            editRate.Format = "##0.00";
            editRate.Location = new Point(80, top);
            editRate.Size = new Size(70, 20);
            this.editRates[index] = editRate;

            CheckBox regulated = new CheckBox();
            regulated.Text = "Regulated";
            regulated.Location = new Point(160, top);
            regulated.Size = new Size(90, 20);
            this.checkRegulated[index] = regulated;

            Button set = new Button();
            set.Text = "->";
            set.Location = new Point(254, top - 2);
            set.Size = new Size(42, 23);
            // The lambda captures the method parameter, so each button keeps its own stirrer
            // index.
            set.Click += delegate { SetRate(index); };

            SubscriberEdit currentRate = new SubscriberEdit();
            currentRate.DataSetKey = state + ".currentRate";
            currentRate.Format = "##0.00";
            currentRate.ReadOnlyDefault = true;
            currentRate.Subscribe = true;
            currentRate.TabStop = false;
            currentRate.Location = new Point(310, top);
            currentRate.Size = new Size(70, 20);

            Label unit = new Label();
            unit.Text = "rev/s";
            unit.Location = new Point(386, top + 4);
            unit.Size = new Size(50, 18);

            this.tabPageStirrer.Controls.AddRange(new Control[] { label, editRate, regulated, set, currentRate, unit });
            try
            {
                // If the preference cannot be read, the failure is reported as an update failure
                // and the box stays unchecked.
                regulated.Checked = this.device.GetStirrerRegulationPreference(index);
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.UpdateFailed(ex);
            }
        }

        private void SetRate(int index)
        {
            // Nothing is sent when the rate edit is empty.
            if (this.editRates[index].Undefined)
                return;
            try
            {
                // Sends the zero-based index, the typed rate and the current state of the
                // regulation box.
                this.device.SetStirrerRate(index, this.editRates[index].Value, this.checkRegulated[index].Checked);
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }
    }
}
