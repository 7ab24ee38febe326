/*
 * Supplies the settings editor for a run-sequence item. An editor is created only when exactly one
 * item is selected and its settings are wizard-page condition settings. In every other case the
 * method returns null, so no editor is shown.
 */
using System.Windows.Forms;

using GaltaVan;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Experiments.RunSequences
{
	class ExperimentSequenceSettingsEditorFactory : ISequenceItemEditorFactory
	{
		#region ISequenceItemEditorFactory Members

		public System.Windows.Forms.Control CreateItemSettingsEditor(
			IRunSequenceItem[] items, IValidationStateProvider validationStateProvider,
			ISequenceOperandsProvider operandsProvider, bool readOnly)
		{
			if (items.Length != 1)
			{
				return null;
			}

			IRunSequenceItem item = items[0];

			// The type is checked on the item's Settings, but the item itself is what gets cast to
			// WizardPageCondition.
			if (item.Settings is WizardPageConditionSettings)
			{
				WizardPageConditionControl control = new WizardPageConditionControl(
					(WizardPageCondition) item, validationStateProvider, operandsProvider, readOnly);

				return control;
			}

			return null;
		}

		#endregion
	}
}
