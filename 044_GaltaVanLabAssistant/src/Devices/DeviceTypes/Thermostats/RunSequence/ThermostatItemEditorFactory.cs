using System.Windows.Forms;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats.RunSequence
{
	/// <summary>
	/// Settings editors of the thermostat run sequence items: the scans to an absolute and to a
	/// relative temperature.
	/// </summary>
	internal class ThermostatItemEditorFactory : ISequenceItemEditorFactory
	{
		public Control CreateItemSettingsEditor(
			IRunSequenceItem[] items,
			IValidationStateProvider validationStateProvider,
			ISequenceOperandsProvider operandsProvider,
			bool readOnly)
		{
			if (items.Length != 1)
				return null;

			IRunSequenceItem item = items[0];
			if (item.Settings is ScanTemperatureActionSettings)
				return new ScanToTemperatureControl((ScanTemperatureAction) item, validationStateProvider, operandsProvider, readOnly);
			if (item.Settings is ScanTemperatureRelativeActionSettings)
				return new ScanToTemperatureRelativeControl((ScanTemperatureRelativeAction) item, validationStateProvider, operandsProvider, readOnly);
			return null;
		}
	}
}
