using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;
using Unexpected = GaltaVan.Util.Unexpected;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra
{
	#region Coord<->Index evaluators

	enum CalculatedTableType
	{
		Coord, Index
	}

	#endregion

	#region IR1 and derived interfaces

	/// <summary>
	/// Represents a column that can be edited by the user.
	/// </summary>
	public interface ICurrentColumn : IDisposableColumn
	{
		/// <summary>
		/// Raised when the column's source changes.
		/// </summary>
		event ColumnSourceChangedHandler SourceChanged;
	}

	/// <summary>
	/// A column whose rows carry coordinate entries.
	/// </summary>
	internal interface ICoordColumn : IColumn, IR1Evaluator
	{
		/// <summary>
		/// Returns the coordinate entry for a row with the specified index.
		/// </summary>
		new CoordEntry this[int index] { get; }
	}

	#endregion
}
