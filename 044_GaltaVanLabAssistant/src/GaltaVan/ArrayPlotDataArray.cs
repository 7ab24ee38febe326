/*
 * Plot data source backed by parallel x and y arrays. It reports the point count, values and
 * connect flags to the plotting layer, and raises DataChanged when the arrays are swapped.
 */
using GaltaVan.UI.Plots;


namespace GaltaVan
{
	namespace LabAssistant.Analysis.Ligand {
		public class ArrayPlotDataArray : PlotDataArray
		{
			protected int length;
			protected double[] xArray = new double[0];
			protected double[] yArray = new double[0];
			/// <summary>
			/// Per-point flag returned by getDataAt; while it is null, every point counts as
			/// connected.
			/// </summary>
			protected bool[] connectArray;
			/// <summary>
			/// While false, getNumData reports zero points.
			/// </summary>
			protected bool enabled = true;

			public ArrayPlotDataArray()
			{
				int length = 0;

				xArray = new double[length];
				yArray = new double[length];
			}

			public ArrayPlotDataArray(double[] xArray, double[] yArray) 
			{
				// The length comes from xArray only, so yArray must be at least as long.
				this.length = xArray.Length;
				this.xArray = xArray;
				this.yArray = yArray;
			}

			#region Implementation of PlotDataArray

			public override int getNumData() 
			{
				if (!enabled) 
				{
					return 0;
				}
				return length;
			}

			public override bool getDataAt(int pos, PlotData plotData) 
			{
				plotData.entries[0].val = xArray[pos];
				plotData.entries[1].val = yArray[pos];
				return connectArray == null || connectArray[pos];
			}

			public override PlotDataType[] getDataTypes() 
			{
				PlotDataType[] types = new PlotDataType[2];

				types[1] = PlotDataType.Y;

				return types;
			}

			#endregion

			public void Update() 
			{
				DataChanged();
			}

			public void setArrays(double[] xArray, double[] yArray) 
			{
				// Disabling first makes getNumData report zero while the arrays are swapped;
				// starting from enabled, this method raises DataChanged three times.
				setEnabled(false);

				this.length = xArray.Length;
				this.xArray = xArray;
				this.yArray = yArray;

				setEnabled(true);

				Update();
			}

			private void setEnabled(bool enabled) 
			{
				// Notifies only on a real change, so passing the current state does nothing.
				bool changed = (enabled != this.enabled);

				this.enabled = enabled;

				if(changed) 
				{
					Update();
				}
			}
		}
	}
}
