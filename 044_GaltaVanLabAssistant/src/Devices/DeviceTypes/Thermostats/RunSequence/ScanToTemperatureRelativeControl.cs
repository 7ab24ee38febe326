/*
 * Provides the settings editor for a relative temperature scan step in a run sequence. The
 * designer binds each edit box and radio button to a key in the settings DataSet, and getDataSet
 * hands that DataSet to the bound controls. Both radio buttons share the key
 * "definingScanParameter" and are told apart only by their Tag. Typing a duration or a rate
 * selects the matching radio button, and a read-only control locks all five inputs.
 */
using System;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats.RunSequence {
	/// <summary>
	/// Summary description for ScanToTemperatureRelativeControl.
	/// </summary>
	public partial class ScanToTemperatureRelativeControl : System.Windows.Forms.UserControl, IDataSetProvider {
		private readonly ScanTemperatureRelativeActionSettings m_settings;
		private readonly SequenceSettingsControlValidator m_validator;

		public ScanToTemperatureRelativeControl(ScanTemperatureRelativeAction item, IValidationStateProvider validationStateProvider, ISequenceOperandsProvider operandsProvider, bool readOnly) {

			// The cast throws InvalidCastException if the action's Settings is not a
			// ScanTemperatureRelativeActionSettings.
			m_settings = (ScanTemperatureRelativeActionSettings)item.Settings;
			InitializeComponent();

			// The validator is built after InitializeComponent, so the child controls already
			// exist when it receives this control.
			m_validator = new SequenceSettingsControlValidator(this, item, validationStateProvider, operandsProvider);

			// The Tag values 0 and 1 are the only thing that tells apart the two radio buttons
			// bound to the same DataSetKey.
			radioDuration.Tag = 0;
			radioRate.Tag = 1;

			// In read-only mode only ReadOnlyDefault changes on each bound input. The labels are
			// left as they are.
			if ( readOnly ) {
				editTemperature.ReadOnlyDefault = true;
				editDuration.ReadOnlyDefault = true;
				editRate.ReadOnlyDefault = true;
				radioDuration.ReadOnlyDefault = true;
				radioRate.ReadOnlyDefault = true;
			}
		}

		#region IDataSetProvider Members

		/// <summary>
		/// Returns the DataSet of the settings object cast in the constructor, so edits land
		/// directly in the action's settings.
		/// </summary>
		public DataSet getDataSet() {
			return m_settings.SettingsData;
		}

		#endregion

		private void radioDuration_CheckedChanged(object sender, System.EventArgs e) {
		}

		private void radioRate_CheckedChanged(object sender, System.EventArgs e) {
		}

		/// <summary>
		/// Any text change in the duration box marks duration as the defining scan parameter.
		/// </summary>
		private void editDuration_TextChanged(object sender, System.EventArgs e) {
			radioDuration.Checked = true;
		}

		/// <summary>
		/// Any text change in the rate box marks rate as the defining scan parameter.
		/// </summary>
		private void editRate_TextChanged(object sender, System.EventArgs e) {
			radioRate.Checked = true;
		}

		private void ScanToTemperatureRelativeControl_Load(object sender, System.EventArgs e) {
		}
	}
}
