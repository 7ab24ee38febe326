using System.Windows.Forms;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI
{
	/// <summary>
	/// A step of creating a calculated table. The create wizard moves from phase to phase until it
	/// reaches a <see cref="PropertiesAdjustPhase"/>, which holds the created table.
	/// </summary>
	public interface ICreationPhase
	{
	}

	/// <summary>
	/// Starts the creation of a calculated table of one registered kind.
	/// </summary>
	public delegate ICreationPhase TableCreationInitializer();

	/// <summary>
	/// A phase that waits for the user to choose one source column.
	/// </summary>
	public interface ITableColumnSourcePhase : ICreationPhase
	{
		ICreationPhase Process(TableSource source);
	}

	/// <summary>
	/// A phase that waits for the user to choose a data column with its coordinate column.
	/// </summary>
	public interface ITableColumnPairSourcePhase : ICreationPhase
	{
		ICreationPhase Process(TableSourcePair source);
	}

	/// <summary>
	/// A phase that shows a page of its own; Complete gives the next phase once the page is valid.
	/// </summary>
	public interface ICustomWizardPagePhase : ICreationPhase
	{
		Control Page { get; }
		ITableCalculatorPropertiesInterface Interface { get; }
		ICreationPhase Complete();
	}

	/// <summary>
	/// Creates a calculated table that needs no source.
	/// </summary>
	public interface ITableCreator
	{
		TableValue Create();
	}

	/// <summary>
	/// Creates a calculated table from one source column.
	/// </summary>
	public interface ITableColumnProcessor
	{
		TableValue Process(TableSource source);
	}

	/// <summary>
	/// Creates a calculated table from a data column and its coordinate column.
	/// </summary>
	public interface ITableColumnPairProcessor
	{
		TableValue Process(TableSourcePair source);
	}
}
