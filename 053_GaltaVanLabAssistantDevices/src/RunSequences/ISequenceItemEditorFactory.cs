using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Devices.RunSequences
{
    /// <summary>
    /// Registered factories are asked in turn; returning null passes the items to the next factory
    /// and finally to the built-in data set editor, which handles one item only.
    /// </summary>
    public interface ISequenceItemEditorFactory
    {
		/// <summary>
		/// Creates an edit control for one or multiple run sequence item settings. If the factory cannot support the settings,
		/// it should return null.
		/// </summary>
		/// <param name="items">The items (IRunSequenceItem) to edit.</param>
		/// <param name="validationStateProvider">Validation error provider for single item.</param>
		/// <param name="operandsProvider">Operands for expression editor.</param>
		/// <param name="readOnly">True to create read-only editor.</param>
		/// <returns>The edit control. Must be Control because hosting control requires that.</returns>
        Control CreateItemSettingsEditor(IRunSequenceItem[] items, IValidationStateProvider validationStateProvider, ISequenceOperandsProvider operandsProvider, bool readOnly);
    }
}
