/*
 * Chooses the settings editor control for flow-controller run-sequence items. It returns an editor
 * only when exactly one item is selected and its settings are a scan-to-RH or relative scan-to-RH
 * type. The item itself is cast to the matching action.
 */
using System.Windows.Forms;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers.RunSequence
{
	internal class FlowControllerItemEditorFactory : ISequenceItemEditorFactory
	{
		public Control CreateItemSettingsEditor(
			IRunSequenceItem[] items,
			IValidationStateProvider validationStateProvider,
			ISequenceOperandsProvider operandsProvider,
			bool readOnly)
		{
			// Multiple or empty selections get no editor, so null here means there is nothing to
			// edit.
			if (items.Length != 1)
				return null;

			IRunSequenceItem item = items[0];

			if (item.Settings is ScanRHActionSettings)
			{
				return new ScanToRHControl((ScanRHAction) item, validationStateProvider, operandsProvider, readOnly);
			}

			if (item.Settings is ScanRHRelativeActionSettings)
			{
				return new ScanToRHRelativeControl((ScanRHRelativeAction) item, validationStateProvider, operandsProvider, readOnly);
			}

			return null;
		}
	}
}
