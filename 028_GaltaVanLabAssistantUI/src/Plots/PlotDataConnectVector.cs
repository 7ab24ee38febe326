/*
 * Presents a PlotDataArray as a read-only boolean vector whose length follows the array's current
 * point count on every size call. Each mutator throws InvalidOperationException.
 */
using System;
using GaltaVan.UI.Plots;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.UI.Plots
{
	public class PlotDataConnectVector : ArrayBoolVector
	{
		private PlotDataArray sourceArray;
		/// <summary>
		/// Scratch buffer sized to the array's data types and refilled by every getDataAt call.
		/// </summary>
		private PlotData tmpPlotData;

		public PlotDataConnectVector( PlotDataArray sourceArray ) :
			base(0)
		{
			this.sourceArray = sourceArray;

			PlotDataType[] dataTypes = sourceArray.getDataTypes();
			int length = dataTypes.Length;
			tmpPlotData = new PlotData( length );

			Update();
		}

		private void Update()
		{
			this.nElements = sourceArray.getNumData();
		}

		private void throwReadonly()
		{
			throw new System.InvalidOperationException( "PlotDataDoubleVector is readonly" );
		}

		#region IDoubleVector Members

		public int size()
		{
			Update();
			return this.nElements;
		}

		public void setSize( int size )
		{
			throwReadonly();
		}

		public void Add( double value )
		{
			throwReadonly();
		}

		public void Insert( int index, double value )
		{
			throwReadonly();
		}

		public void setElementAt( double value, int index )
		{
			throwReadonly();
		}

		public override void RemoveAt( int index )
		{
			throwReadonly();
		}

		public override bool this[ int index ]
		{
			get
			{
				// Element i reports the fetch of point i+1, so the last element is always false;
				// with 3 points, indexes 0 and 1 query points 1 and 2 and index 2 is false.
				return index + 1 < sourceArray.getNumData() && sourceArray.getDataAt( index + 1, tmpPlotData );
			}
		}

		public override bool[] getElementArray()
		{
			int size = sourceArray.getNumData();
			bool[] tmp = new bool[ size ];
			for( int i = 0; i < size; i++ )
				tmp[ i ] = this[ i ];
			return tmp;
		}

		#endregion

	}
}
