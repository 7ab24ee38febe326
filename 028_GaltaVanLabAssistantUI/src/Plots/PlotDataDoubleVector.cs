using System;
using GaltaVan.UI.Plots;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.UI.Plots
{
	/// <summary>
	/// Read-only double vector over one column of a PlotDataArray: element i is that column of
	/// point i, read on each access, and the length follows the source array. Every mutator throws.
	/// </summary>
	public class PlotDataDoubleVector : ArrayDoubleVector
	{
		private readonly PlotDataArray sourceArray;
		private readonly int column;
		private readonly PlotData tmpPlotData;

		public PlotDataDoubleVector(PlotDataArray sourceArray, int column) :
			base(0)
		{
			this.sourceArray = sourceArray;
			this.column = column;
			tmpPlotData = new PlotData(sourceArray.getDataTypes().Length);
		}

		private static void throwReadonly()
		{
			throw new InvalidOperationException("PlotDataDoubleVector is readonly");
		}

		public override int Count
		{
			get { return sourceArray.getNumData(); }
		}

		public override double this[int index]
		{
			get
			{
				if (index < 0 || index >= sourceArray.getNumData())
					throw new ArgumentOutOfRangeException("index");
				sourceArray.getDataAt(index, tmpPlotData);
				return tmpPlotData.entries[column].val;
			}
			set { throwReadonly(); }
		}

		public override double[] getElementArray()
		{
			double[] result = new double[Count];
			for (int i = 0; i < result.Length; i++)
				result[i] = this[i];
			return result;
		}

		public override int Add(double value)
		{
			throwReadonly();
			return -1;
		}

		public override void Insert(int index, double value)
		{
			throwReadonly();
		}

		public override void Clear()
		{
			throwReadonly();
		}

		public override void removeElements(int index, int nRemovedElements)
		{
			throwReadonly();
		}

		public override void Set(double[] array, int start, int length)
		{
			throwReadonly();
		}
	}
}
