using System;
using System.Collections.Generic;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Schema;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra
{
	/// <summary>
	/// A row in a single-value column. 
	/// </summary>
	public struct R1Eval
	{
		public readonly double Value;
		public readonly bool ConnectWithNext;

		public R1Eval(
			double value,
			bool connectWithNext)
		{
			Value = value;
			ConnectWithNext = connectWithNext;
		}
	}

	/// <summary>
	/// A row in a linear-coordinate, single-value column. 
	/// </summary>
	public struct R2Eval
	{
		public readonly double Value;
		public readonly double Coord;
		public readonly bool ConnectWithNext;

		public R2Eval(
			double value,
			double coord,
			bool connectWithNext)
		{
			Value = value;
			Coord = coord;
			ConnectWithNext = connectWithNext;
		}
	}

	/// <summary>
	/// A row in a manufactured table.
	/// </summary>
	public struct RNEval : IDisposable
	{
		/// <summary>
		/// Null when the array need not be handed back on dispose; Dispose then only drops the
		/// reference.
		/// </summary>
		readonly IDoubleArrayPool m_arrayPool;
		double[] m_data;
		public readonly double? Coord;
		public readonly bool ConnectWithNext;

		/// <summary>
		/// The pool, when given, takes the data array back on Dispose, so the caller must not keep
		/// using it after that.
		/// </summary>
		public RNEval(IDoubleArrayPool arrayPool, double[] data, double? coord, bool connectWithNext)
		{
			m_arrayPool = arrayPool;
			m_data = data;
			Coord = coord;
			ConnectWithNext = connectWithNext;
		}

		public double this[int index]
		{
			get { return m_data[index]; }
		}

		/// <summary>
		/// The field is cleared before the array goes back to the pool, so a second Dispose on this
		/// copy returns nothing. Copies of the struct made before Dispose still hold the array and
		/// could return it again.
		/// </summary>
		public void Dispose()
		{
			if (m_data != null)
			{
				double[] data = m_data;
				m_data = null;
				if (m_arrayPool != null)
					m_arrayPool.ReturnArray(data);
			}
		}
	}

	/// <summary>
	/// A pool to which double arrays are returned.
	/// </summary>
	public interface IDoubleArrayPool
	{
		void ReturnArray(double[] array);
	}

	/// <summary>
	/// A common interface for all row evaluators.
	/// </summary>
	public interface IRowEvaluator
	{
		int Count
		{
			get;
		}
	}

	/// <summary>
	/// Rows in a single-value column.
	/// </summary>
	public interface IR1Evaluator : IRowEvaluator
	{
		/// <summary>
		/// Returns the eval for a row with the specified index.
		/// </summary>
		R1Eval this[int index] { get; }
	}

	/// <summary>
	/// Rows in a linear-coordinate, single-value column.
	/// </summary>
	public interface IR2Evaluator : IRowEvaluator
	{
		/// <summary>
		/// Returns the eval for a row with the specified index.
		/// </summary>
		R2Eval this[int index] { get; }
	}

	/// <summary>
	/// Rows in a multi-value table.
	/// </summary>
	public interface IRNEvaluator : IRowEvaluator
	{
		/// <summary>
		/// The number of values in each row.
		/// </summary>
		int ColumnCount { get; }
		/// <summary>
		/// Returns the eval for a row with the specified index.
		/// </summary>
		RNEval this[int index] { get; }
	}

	/// <summary>
	/// Routes stored evaluator data to a factory registered under the string stored as "id". The
	/// data handed to the factory is the nested "data" set.
	/// </summary>
	public class EvaluatorFactoryManager : IEvaluatorFactory
	{
		readonly Dictionary<string, IEvaluatorFactory> m_factories = new Dictionary<string, IEvaluatorFactory>();

		public static EvaluatorFactoryManager Instance = new EvaluatorFactoryManager();

		public void RegisterFactory(string id, IEvaluatorFactory factory)
		{
			// Dictionary.Add throws if the id is already registered, so each id can be registered
			// only once.
			m_factories.Add(id, factory);
		}

		#region IEvaluatorFactory Members

		public IManufacturedRowEvaluator CreateEvaluator(IColumnProvider columnProvider, DataSet dataset)
		{
			string id = dataset.getString("id");
			DataSet data = dataset.getDataSet("data");
			// An unknown id yields null rather than an exception, so callers must check the
			// result.
			if (!m_factories.ContainsKey(id))
				return null;
			IEvaluatorFactory factory = m_factories[id];
			return factory.CreateEvaluator(columnProvider, data);
		}

		#endregion

		public static string GetIdEvaluator(DataSet managedData)
		{
			return managedData.getString("id");
		}

		/// <summary>
		/// Builds the wrapper that CreateEvaluator reads: the id under "id" and the evaluator's own
		/// data under "data".
		/// </summary>
		public static DataSet CreateManagedData(string id, DataSet evaluatorData)
		{
			DataSet managedData = new DataSet();
			managedData.setString("id", id);
			managedData.addValue(evaluatorData, "data");
			return managedData;
		}

		public static DataSet GetEvaluatorData(DataSet managedData)
		{
			return managedData.getDataSet("data");
		}
	}
}
