using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI
{
	/// <summary>
	/// An editor of a calculated table's settings: whether they are modified and valid, and
	/// applying them to the table.
	/// </summary>
	public interface ITableCalculatorPropertiesInterface
	{
		IReadProperty<bool> Modified { get; }
		IReadProperty<bool> Valid { get; }

		/// <summary>
		/// Null when the settings are valid.
		/// </summary>
		ValidationErrors ValidateProperties();

		void ApplyProperties();
	}

	/// <summary>
	/// The editor of one kind of evaluator's settings (the data set that it edits), with the
	/// column settings that it leaves to the user and the quantity and unit that it suggests (either
	/// may be null).
	/// </summary>
	public interface ITableCalculatorEvaluatorInterface : ITableCalculatorPropertiesInterface, IDataSetProvider
	{
		ColumnInfoEditFlags ColumnInfoEditFlags { get; }
		IReadProperty<string> SuggestedQuantity { get; }
		IReadProperty<string> SuggestedUnit { get; }
	}

	/// <summary>
	/// Makes the editor of a calculated table's evaluator settings.
	/// </summary>
	public interface IPropertiesEditorFactory
	{
		ITableCalculatorEvaluatorInterface CreateEditor(TableValue table, bool applicable);
	}
}
