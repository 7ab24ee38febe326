/*
 * Lets the user manage the heatflow calibration points of a thermostat device and commit a
 * calibration from them. The list and two previewed parameter sets, one per flag value, are
 * rebuilt together in the constructor, on OnShow, and whenever the device reports a change to its
 * point set. The handler for that change is registered only while the form is shown. The previewed
 * sets are kept in fields, so each commit button sends exactly what its label currently displays.
 * Failures are passed to the device exception handlers instead of propagating out of UI events.
 */
using System;
using System.Text;
using System.Windows.Forms;

using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	public partial class ManageHeatflowCalibrationsForm : GaltaVan.UI.TopLevelForm, GaltaVan.UI.IDisplayStateListener
	{
        private TAM3ThermostatDevice device;
        /// <summary>
        /// Holds the result of PreviewHeatflowCalibration(false) from the last refresh. A null
        /// value disables its button, and the value is passed unchanged to
        /// CommitHeatflowCalibration.
        /// </summary>
        private ParameterSet reliableParameterSet;
        /// <summary>
        /// Like reliableParameterSet, but previewed and committed with the flag set to true.
        /// </summary>
        private ParameterSet boldParameterSet;

		public ManageHeatflowCalibrationsForm(TAM3ThermostatDevice device)
		{
            // Filling the list and previews here means the form already shows data before OnShow,
            // which repeats the refresh.
            InitializeComponent();
            this.device = device;
            this.UpdateList();
            this.UpdatePreviews();
		}

        public void OnShow()
        {
            try
            {
                device.HeatflowCalibrationPointSetChanged.AddMainThread
                    (new EventHandler(Device_HeatflowCalibrationPointSetChanged));
                // Refreshes on every show, because changes made while the form was hidden raise no
                // handler here.
                UpdateList();
                UpdatePreviews();
            }
            catch (Exception exc)
            {
                DeviceExceptionManager.OnShowFailed(exc);
            }
        }

        public void OnHide()
        {
            try
            {
                device.HeatflowCalibrationPointSetChanged.Remove
                    (new EventHandler(Device_HeatflowCalibrationPointSetChanged));
            }
            catch (Exception exc)
            {
                DeviceExceptionManager.OnHideFailed(exc);
            }
        }

        /// <summary>
        /// Turns a null set into a fixed message. Otherwise it produces "Results: " followed by
        /// name=value pairs in Keys order; for example, two keys give "Results: A=x, B=y".
        /// </summary>
        string BuildString(ParameterSet parSet)
        {
            if (parSet == null)
                return "Constants can not be calculated";
            else
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Results: ");
                string[] parNames = parSet.Keys;
                for (int idx = 0; idx < parNames.Length; ++idx)
                {
                    // The separator goes before every entry except the first, so the text never
                    // ends with a comma.
                    if (idx != 0)
                        sb.Append(", ");
                    string parName = parNames[idx];
                    double parValue = parSet[parName];
                    string parValueStr = NumberConvert.DoubleToString(parValue, "####.");
                    sb.Append(parName + "=" + parValueStr);
                }
                return sb.ToString();
            }
        }

        private void UpdatePreviews()
        {
            try
            {
                reliableParameterSet = device.PreviewHeatflowCalibration(false);
                boldParameterSet = device.PreviewHeatflowCalibration(true);
                // Each button is enabled only when its preview produced a set, so a null set
                // cannot be committed.
                this.bnReliableCalibration.Enabled = (reliableParameterSet != null);
                this.bnBoldCalibration.Enabled = (boldParameterSet != null);
                this.labelReliablePreview.Text = BuildString(reliableParameterSet);
                this.labelBoldPreview.Text = BuildString(boldParameterSet);
            }
            catch (Exception exc)
            {
                DeviceExceptionManager.UpdateFailed(exc);
            }
        }

        /// <summary>
        /// Both views are rebuilt, because the previews are computed from the same point set the
        /// list shows.
        /// </summary>
        private void Device_HeatflowCalibrationPointSetChanged(object source, EventArgs e)
        {
            UpdateList();
            UpdatePreviews();
        }

        private void UpdateList()
        {
            try
            {
                // Clearing first means each refresh replaces all rows rather than adding to them.
                listViewHeatflowPoints.Items.Clear();
                foreach (HeatflowCalibrationPoint cp in device.GetHeatflowCalibrationPoints())
                {
                    string preTh = "";
                    // When the prethermostat temperature is not valid, that column is left empty.
                    if (cp.PrethermostatTemperature.Valid)
                    preTh = NumberConvert.DoubleToString(cp.PrethermostatTemperature.Value, "0.#");
                    ListViewItem item =
                        new ListViewItem(new String[]
                                             {
                                                 NumberConvert.DoubleToString(cp.Temperature, "0.#"),
                                                 NumberConvert.DoubleToString(cp.DTemperatureDTime*3600, "###."),
                                                 NumberConvert.DoubleToString(cp.DAFineHeater, "0.###"),
                                                 NumberConvert.DoubleToString(cp.DAPeltier, "0.###"),
                                                 NumberConvert.DoubleToString(cp.DAPeltierFan, "0.###"),
												 NumberConvert.DoubleToString(cp.DAAdditionalHeater, "0.###"),
                                                 preTh
                                             });
                    // The point is stored on the row so buttonRemove_Click can get it back from
                    // the selection.
                    item.Tag = cp;
                    listViewHeatflowPoints.Items.Add(item);
                }

            }
            catch (Exception exc)
            {
                DeviceExceptionManager.UpdateFailed(exc);
            }
        }

        private void buttonRemove_Click(object sender, EventArgs e)
        {
            try
            {
                ListView.SelectedListViewItemCollection selItems = listViewHeatflowPoints.SelectedItems;
                // Removal may raise the change event and rebuild the list; the selection
                // collection is read live, so the selected points are copied before removing.
                HeatflowCalibrationPoint[] points = new HeatflowCalibrationPoint[selItems.Count];
                for (int index = 0; index < selItems.Count; ++index)
                {
                    points[index] =
                        (HeatflowCalibrationPoint)selItems[index].Tag;
                }
                // Each copied point is removed in turn; with no selection, nothing happens.
                foreach (HeatflowCalibrationPoint c in points)
                    device.RemoveHeatflowCalibrationPoint(c);
            }
            catch (Exception exc)
            {
                DeviceExceptionManager.ActionFailed(exc);
            }

        }

		private void bnSameAndAdd_Click(object sender, System.EventArgs e)
		{
            try
            {
                // This handler does not refresh the list itself.
                device.SampleAndAddHeatflowCalibrationPoint(HeatflowSampleType.GetStatus);
            }
            catch (UnauthorizedAccessException exc)
            {
                Security.SecurityMessage.UnauthorizedAccess(exc);
            }
            catch (Exception exc)
            {
                // Communication exceptions are dropped without a dialog; any other exception is
                // shown under the caption "Add failed".
                if (ExceptionManager.IsCommunicationException(exc))
                    return;

                MessageBox.Show(this, exc.Message, "Add failed", MessageBoxButtons.OK);
            }
		}

        private void bnReliableCalibration_Click(object sender, System.EventArgs e)
        {
            try
            {
                // This commits the set stored by the last UpdatePreviews call rather than
                // computing a new one.
                device.CommitHeatflowCalibration(false, reliableParameterSet);
            }
            catch (Exception exc)
            {
                DeviceExceptionManager.ActionFailed(exc);
            }
        }

        private void bnBoldCalibration_Click(object sender, System.EventArgs e)
        {
            try
            {
                device.CommitHeatflowCalibration(true, boldParameterSet);
            }
            catch (Exception exc)
            {
                DeviceExceptionManager.ActionFailed(exc);
            }
        }

        private void bnRestoreCooler_Click(object sender, System.EventArgs e)
        {
            try
            {
                // Any failure here is reported through ActionFailed, the same as the other action
                // buttons.
                device.RestoreDefaultCoolerParameters();
            }
            catch (Exception exc)
            {
                DeviceExceptionManager.ActionFailed(exc);
            }
        }

        private void bnRestoreAbsoluteBath_Click(object sender, System.EventArgs e)
        {
            try
            {
                device.RestoreDefaultAbsoluteBathRegulationParameters();
            }
            catch (Exception exc)
            {
                DeviceExceptionManager.ActionFailed(exc);
            }
        }

    }
}
