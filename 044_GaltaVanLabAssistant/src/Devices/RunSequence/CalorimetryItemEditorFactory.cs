/*
 * Supplies a settings editor control for run sequence items: only a single item whose settings are
 * signal stability condition settings gets one, and any other selection yields null.
 */
using System.Windows.Forms;
using GaltaVan.ComponentModel;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Devices.RunSequence
{
    class CalorimetryItemEditorFactory:ISequenceItemEditorFactory
    {
        #region ISequenceItemEditorFactory Members

        public System.Windows.Forms.Control CreateItemSettingsEditor(IRunSequenceItem[] items, GaltaVan.LabAssistant.Devices.RunSequences.IValidationStateProvider validationStateProvider, GaltaVan.LabAssistant.Devices.RunSequences.ISequenceOperandsProvider operandsProvider, bool readOnly)
        {
            // Empty or multiple selections get no editor, so callers must handle a null control.
            if (items.Length != 1)
                return null;

            IRunSequenceItem item = items[0];
            // The test is on Settings but the item itself is cast, so such an item must be a
            // SignalStabilityCondition or the cast throws.
            if (item.Settings is SignalStabilityConditionSettings)
                return new SignalStabilityConditionControl((SignalStabilityCondition)item, validationStateProvider, operandsProvider, readOnly);

            return null;
        }   

        #endregion
    }
}
