using System;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra
{
	/// <summary>
	/// A single-value column: its rows, each with a value and whether it connects to the next.
	/// </summary>
	public interface IColumn : IR1Evaluator
	{
	}

	/// <summary>
	/// A column that holds on to cached source data until it is disposed.
	/// </summary>
	public interface IDisposableColumn : IColumn, IDisposable
	{
	}

	/// <summary>
	/// A manufactured single-value column, told when its sources change.
	/// </summary>
	public interface IManufacturedR1Evaluator : IR1Evaluator, IManufacturedRowEvaluator
	{
	}

	/// <summary>
	/// A manufactured linear-coordinate, single-value column, told when its sources change.
	/// </summary>
	public interface IManufacturedR2Evaluator : IR2Evaluator, IManufacturedRowEvaluator
	{
	}

	/// <summary>
	/// The column type ids that <c>TableValue.getColumnTypeId</c> gives for the columns whose
	/// origin a column cache reads: DOUBLE for time columns (seconds, counted from the table's
	/// "timeOrigin"), INT for the other numeric columns.
	/// </summary>
	internal static class STDTypes
	{
		public const int DOUBLE = GaltaVan.DataSets.TableValue.TYPE_TIME;
		public const int INT = GaltaVan.DataSets.TableValue.TYPE_DOUBLE;
	}
}
