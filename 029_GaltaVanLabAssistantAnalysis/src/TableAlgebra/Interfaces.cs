using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Analysis;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra
{
	/// <summary>
	/// An abstraction of managers of columns and column evaluators. 
	/// </summary>
	public interface IColumnProvider
	{
		/// <summary>
		/// Creates a <see cref="IColumn"/>.
		/// </summary>
		/// <returns>Returns the created column.</returns>
		IColumn CreateColumnEvaluator(TableSource source);
		/// <summary>
		/// Builds rows that combine the sources by row index.
		/// </summary>
		IRNEvaluator CreateIndexRowEvaluator(TableSource[] sources);

		IR2Evaluator CreateCoordSourceEvaluator(TableSourcePair source);
		
		/// <summary>
		/// Creates a two-dimensional column.
		/// </summary>
		/// <param name="sources">The row and column evaluators for the columns in the table.</param>
		/// <returns>The created table column.</returns>
		IRNEvaluator CreateInterleavedRowEvaluator(TableSourcePair[] sources, bool absolute, double? minInterval, double? maxInterval);

		/// <summary>
		/// May be null.
		/// </summary>
		double? GetCoordOrigin(TableSourcePair source);
	}

	/// <summary>
	/// Enumerates different types of table manipulations.
	/// </summary>
	public enum SourceModificationType
	{
		/// <summary>
		/// An append has been performed.
		/// </summary>
		Append,
		/// <summary>
		/// An arbitrary modification has been performed
		/// </summary>
		Thorough
	}

	/// <summary>
	/// Enumerates the changes to any modified evaluator.
	/// </summary>
	public enum EvaluatorModificationConsequence
	{
		/// <summary>
		/// Evaluation continues as before the change.
		/// </summary>
		Append,
		/// <summary>
		/// The last value has changed.
		/// </summary>
		FlushLast,
		/// <summary>
		/// All values have chanded.
		/// </summary>
		FlushAll,
		/// <summary>
		/// The evaluator is dead and should be recreated.
		/// </summary>
		Recreate
	}

	/// <summary>
	/// An evaluator that is directly or indirectly dependent on another one.
	/// </summary>
	public interface IManufacturedRowEvaluator : IRowEvaluator
	{
		/// <summary>
		/// Called by an evaluator when the source changes.
		/// </summary>
		/// <param name="sourceModType">Describes the nature of change.</param>
		/// <returns>The consequence of the change.</returns>
		EvaluatorModificationConsequence HandleSourceModified(SourceModificationType sourceModType);
	}

	/// <summary>
	/// Enumerates the possible changes in a table.
	/// </summary>
	public enum SourceColumnChangeType
	{
		/// <summary>
		/// The table has been changed in an unknown way.
		/// </summary>
		Thorough,
		/// <summary>
		/// Only appends have been performed on the table.
		/// </summary>
		Append
	}

	/// <summary>
	/// Options for a source column.
	/// </summary>
	[Flags]
	public enum SourceColumnOptions
	{
		/// <summary>
		/// No options.
		/// </summary>
		None = 0,
		/// <summary>
		/// The coordinate origin is subtracted.
		/// </summary>
		SubtractOrigin = 1,
		/// <summary>
		/// The baseline is subtracted.
		/// </summary>
		SubtractBaseline = 2,
		/// <summary>
		/// The options that affect the coordinates.
		/// </summary>
		CoordOptionMask = 3,
		/// <summary>
		/// The options that affect the values.
		/// </summary>
		ValueOptionMask = 2
	}

	/// <summary>
	/// Creates manufactured row evaluators from stored data.
	/// </summary>
	public interface IEvaluatorFactory
	{
		IManufacturedRowEvaluator CreateEvaluator(IColumnProvider columnProvider, DataSet dataset);
	}

	#region IPhysicalSample and derived

	public interface IPointSampleFunction
	{
		/// <summary>
		/// Returns null where the function has no value at x.
		/// </summary>
		double? Evaluate(double x);
	}

	/// <summary>
	/// A function representing a point table.
	/// </summary>
	public interface IPointTable : IPointSampleFunction
	{
		/// <summary>
		/// The number of points in this point table.
		/// </summary>
		int Count { get; }

		/// <summary>
		/// Gives the point at a row index between 0 and Count.
		/// </summary>
		PointEval EvaluateIndex(int index);
	}

	#endregion
}
