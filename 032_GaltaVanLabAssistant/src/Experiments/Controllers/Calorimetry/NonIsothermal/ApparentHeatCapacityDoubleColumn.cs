/*
 * Computes an apparent heat capacity for each row as the heat flow in the source column divided by
 * the rate of temperature change. Time and temperature come from columns named time and
 * temperature in the same table, fetched lazily. Without filtering, the rate is the difference to
 * the previous row. With filtering, it is the slope of a straight-line least-squares fit over
 * about 600 time units on each side, and those results are cached per row and invalidated by
 * raising a cookie on every update.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal
{
	/// <summary>
	/// Read-only, functional column, that calculates the apparent
	/// heat capacity from the heat flow and scanning rate.
	/// </summary>
	public class ApparentHeatCapacityDoubleColumn : TableSourceFunctionalColumn
	{
		private IDoubleVector timeVector;
		private IDoubleVector temperatureVector;
		private bool filter;

		private const int polyDeg = 1;
		private LeastSquareFitter lsFitter = new LeastSquareFitter(polyDeg+1);
		private double[] tmpLine = new double[polyDeg+1];

		private string timeColumnName = "time";
		private string temperatureColumnName = "temperature";

		/// <summary>
		/// A cache slot is valid only while its cookie equals currentCookie, so raising
		/// currentCookie discards every cached value without clearing the arrays.
		/// </summary>
		private int currentCookie = 1;
		private double[] cachedData = new double[0];
		private int[] cacheCookies = new int[0];


		/// <summary>
		/// Creates a new instance with the heat flows in the given column
		/// of source.
		/// </summary>
		public ApparentHeatCapacityDoubleColumn(TableValue source,string heatflowColumnName) : 
			base(source,heatflowColumnName)
		{
		}

		public ApparentHeatCapacityDoubleColumn(DataSet ds) : base(ds)
		{
			
		}

		protected ApparentHeatCapacityDoubleColumn(ApparentHeatCapacityDoubleColumn src)
			: base(src)
		{
		}


		protected IDoubleVector getTimeVector()
		{
			// If the lookup throws, the exception is passed to Unexpected.exception and null is
			// returned; because the field stays null, the lookup is retried on the next call.
			if (timeVector==null)
			{
				TableValue source = getSource();
				try 
				{
					timeVector = source.getDoubleColumn(timeColumnName);
				} 
				catch (DataSetException ex)
				{
					Unexpected.exception(ex);
				}
			}
			return this.timeVector;
		}

		protected IDoubleVector getTemperatureVector()
		{
			if (temperatureVector==null)
			{
				TableValue source = getSource();
				try 
				{
					temperatureVector = source.getDoubleColumn(temperatureColumnName);
				} 
				catch (DataSetException ex)
				{
					Unexpected.exception(ex);
				}
			}
			return this.temperatureVector;
		}


		/// <summary>
		/// Adds the row [1, dt] with target dT, so fit[1] becomes the slope of temperature over
		/// time. For example, the points (-10, -0.5), (0, 0) and (10, 0.5) give 0.05.
		/// </summary>
		private void addLSPoint(double dt,double dT)
		{
			double curTPow = 1.0;
			for (int i=0; i<=polyDeg; i++)
			{
				tmpLine[i] = curTPow;
				curTPow *= dt;
			}
			lsFitter.addLine(tmpLine,dT);
		}


		protected override double this[int index]
		{
			get
			{
				IDoubleVector heatflowVector = getSourceVector();
				IDoubleVector temperatureVector = getTemperatureVector();
				IDoubleVector timeVector = getTimeVector();
				
				if (filter)
				{
					if (index<cacheCookies.Length && cacheCookies[index]==currentCookie)
					{
						return cachedData[index];
					}

					if (heatflowVector.Count>cacheCookies.Length)
					{
						// Growth leaves headroom, so 100 rows give 155 slots. The fresh cookie
						// array is all zero, so resetting currentCookie to 1 marks every slot as
						// invalid.
						int newSize = heatflowVector.Count*5/4+30;
						cachedData = new double[newSize];
						cacheCookies = new int[newSize];
						currentCookie = 1;
					}

					double range = 1200;
					double halfRange = range/2;

					double curTime = timeVector[index];
					double curTemp = temperatureVector[index];

					lsFitter.beginFit();
					// The fit is anchored at the current point itself, and each scan also takes in
					// the first sample beyond half the window.
					addLSPoint(0.0,0.0);
					// Calculate the fit
					int i1;
					for (int i= index; ;i++)
					{
						i1=i+1;
						if (i1>=timeVector.Count)
							break;
						double dt = timeVector[i1]-curTime;
					
						addLSPoint(dt,temperatureVector[i1]-curTemp);
						if (timeVector[i1]-curTime > halfRange)
							break;
					}
					for (int i= index; ;i--)
					{
						i1=i-1;
						// Reaching the first row before leaving the window gives NaN, so rows
						// closer than half the window to the start of the data have no filtered
						// value.
						if (i1<0)
							return double.NaN;
						double dt = timeVector[i1]-curTime;
					
						addLSPoint(dt,temperatureVector[i1]-curTemp);
						if (curTime-timeVector[i1] > halfRange)
							break;
					}

					double[] fit = lsFitter.solve();
					if (fit==null)
						return double.NaN;
					double speed = fit[1];
					// A zero slope would divide by zero, so a flat temperature gives no value.
					if (speed==0.0)
						return double.NaN;
					double heatflow = heatflowVector[index];
					double res = heatflow / speed;
					cachedData[index] = res;
					cacheCookies[index] = currentCookie;

					return res;
				}
				else
				{
					int prev = index-1;
					if (prev<0)
						return double.NaN;

					double dT = temperatureVector[index]-temperatureVector[prev];
					double dt = timeVector[index]-timeVector[prev];

					if (dT==0.0)
						return double.NaN;

					double heatflow = heatflowVector[index];
					// Example: a heat flow of 0.01 with dt 10 and dT 0.5 gives 0.01 * 10 / 0.5 =
					// 0.2.
					double res = heatflow * dt / dT;
					return res;
				}
			}
		}

		protected override void writeBlockedValueChanged(Value value,ValueChange change)
		{
		}

		protected override void onInitialValue(Value value)
		{
			base.onInitialValue(value);
			// Raising the cookie makes every filtered value be recomputed on its next read.
			currentCookie++;
		}

		protected override void update()
		{
			base.update();
			currentCookie++;
		}

		protected override FunctionalColumn cloneMe()
		{
			try
			{
				return new ApparentHeatCapacityDoubleColumn(this);
			}
			catch (DataSetException ex)
			{
				Unexpected.exception(ex);
				return null;
			}
		}
		
		private static bool isXColumn(TableValue table,string key)
		{
			DataType columnType = table.getColumnType(key);
			return (columnType is TimeValue.TimeType);
		}

	}
}
