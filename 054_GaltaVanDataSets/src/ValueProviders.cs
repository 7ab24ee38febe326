/*
 * Adapts one or more DataSets to the multi-value provider interface, so a path lookup returns an
 * array of Values. The single-dataset provider returns zero or one value. The multi-dataset
 * provider returns one slot per dataset, left null where the path is missing or the lookup throws.
 * Another adapter wraps a single-value provider as a one-element result.
 */
using System;
using GaltaVan.Com;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	#region FullValueID
	/// <summary>
	/// A structure used for uniquely identifying values among different valueservers.
	/// </summary>
	[Serializable()]
	public struct FullValueID
	{
		#region Variables
		private ValueServerId idServer; // The id of the valueserver to which this value belongs
		private ValueID idValue; // The id of the value on this valueserver
		#endregion

		#region Constructor
		/// <summary>
		/// Pairs a value id with the server that owns it. Since this is a struct, copies carry both
		/// ids by value.
		/// </summary>
		public FullValueID(ValueServerId idServer, ValueID idValue)
		{
			this.idServer = idServer;
			this.idValue = idValue;
		}
		#endregion

		#region Properties
		public ValueID IdValue
		{
			get { return idValue; }
		}

		public ValueServerId IdServer
		{
			get { return idServer; }
		}
		#endregion
	}
	#endregion
	#region DataSetValueProvider
	/// <summary>
	/// A class that can provide a value from a Dataset.
	/// </summary>
	public class DataSetValueProvider : IMultiValueProvider
	{		
		#region Variables
		private DataSet dataSet;
		#endregion

		#region Constructor
		public DataSetValueProvider(DataSet dataSet)
		{
			this.dataSet = dataSet;
		}
		#endregion

		#region IValueProvider Members
		/// <summary>
		/// A zero-length array has no slots to change, so one shared instance serves every miss.
		/// </summary>
		private static readonly Value[] EmptyValues = new Value[0];

		public Value[] GetValues(string path)
		{
			try
			{
				// A DataSetException from the lookup is treated like a missing path and also
				// yields the empty array.
				if (dataSet.exists(path))
					return new Value[] {dataSet.getValue(path)};
				else 
					return EmptyValues;
			}
			catch (DataSetException)
			{ return EmptyValues; }
		}
		#endregion

		public DataSet DataSet {
			get { return dataSet; }
		}
	}
	#endregion
	#region MultiDataSetProvider
	public class MultiDataSetProvider : IMultiDataSetProvider 
	{		
		#region Variables
		private DataSet[] datasets;
		#endregion

		#region Constructor
		public MultiDataSetProvider(DataSet[] datasets)
		{
			this.datasets = datasets;
		}
		#endregion

		#region IMultiDataSetProvider Members
		public DataSet[] GetDataSets()
		{
			// Returns the array given to the constructor, not a copy.
			return datasets;
		}
		#endregion
	}
	#endregion
	#region SingleMultiValueProvider
	public class SingleMultiValueProvider : IMultiValueProvider
	{
		#region Variables
		private IValueProvider valueProvider;
		#endregion

		#region Constructor
		public SingleMultiValueProvider(IValueProvider valueProvider)
		{
			this.valueProvider = valueProvider;
		}

		#endregion

		#region IMultiValueProvider Members

		public Value[] GetValues(string path)
		{
			// The result always has one element, which is whatever GetValue returned.
			Value val = valueProvider.GetValue(path);
			return new Value[] {val};
		}

		#endregion

		public DataSet GetDataSet()
		{
			// Only a wrapped DataSetValueProvider exposes a dataset. Any other provider gives
			// null.
			return (valueProvider is DataSetValueProvider ? ((DataSetValueProvider) valueProvider).DataSet : null);
		}
	}
	#endregion
	#region MultiDataSetValueProvider
	public class MultiDataSetValueProvider : IMultiValueProvider
	{
		#region Variables
		private IMultiDataSetProvider datasetProvider;
		#endregion

		#region Constructor
		public MultiDataSetValueProvider(IMultiDataSetProvider datasetProvider)
		{
			this.datasetProvider = datasetProvider;
		}

		public MultiDataSetValueProvider(DataSet[] datasets)
		{
			this.datasetProvider = new MultiDataSetProvider(datasets);
		}
		#endregion

		#region IValueProvider Members

		public Value[] GetValues(string path)
		{
			// The datasets are fetched again on each call, so the result follows the provider's
			// current set.
			DataSet[] datasets = datasetProvider.GetDataSets();
			Value[] values = new Value[datasets.Length];
			int i = 0;
			for (int j = 0; j < datasets.Length; j++)
			{
				try
				{
					if (datasets[j].exists(path))
						values[i] = datasets[j].getValue(path);
				}
				catch (DataSetException)
				{
					// do nothing
				}
				// i advances for every dataset, found or not, so values[k] always belongs to
				// datasets[k]. With three datasets and the path only in the second, the result is
				// [null, value, null].
				i++;
			}
			return values;
		}

		#endregion
			
		#region IMultiValueProvider Members


		public DataSet[] GetDataSets()
		{
			return datasetProvider.GetDataSets();
		}

		#endregion		
	}
	#endregion
}
