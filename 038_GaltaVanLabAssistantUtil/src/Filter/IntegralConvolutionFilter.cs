/*
 * Filters samples on an arbitrary time grid by integrating a kernel over each sample's interval.
 * Each value is treated as held until the next sample, and the first and last values are extended
 * to infinite lag. convolutionFn receives a lag interval measured back from the output time and
 * returns that interval's weight; an optional support range stops the sums early. Instance members
 * forward to the static routines with the stored function and support, and TableRawData is
 * filtered one y series at a time.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Filter
{
	/// <summary>
	/// Summary description for IntegralConvolutionFilter.
	/// </summary>
	public class IntegralConvolutionFilter
	{
		private IntegralConvolutionFunction m_fn;
		private DoubleRange m_support;

		public IntegralConvolutionFilter(IntegralConvolutionFunction convolutionFn, DoubleRange support)
		{
			m_fn = convolutionFn;
			m_support = support;
		}

		public IntegralConvolutionFilter(IntegralConvolutionFunction convolutionFn)
			:this(convolutionFn, default(DoubleRange))
		{
		}

		protected IntegralConvolutionFilter()
		{
		}

		protected IntegralConvolutionFunction Function
		{
			get
			{
				return m_fn;
			}
			set
			{
				if (value == null)
					throw new System.ArgumentException("Function must not be null");
				if (m_fn != null)
					throw new System.InvalidOperationException("Function has already been set");
				m_fn = value;
			}
		}
		protected DoubleRange Support
		{
			get
			{
				return m_support;
			}
		}

		protected void 
			SetFunction(IntegralConvolutionFunction value, DoubleRange support)
		{
			if (value == null)
				throw new System.ArgumentException("Function must not be null");
			if (m_fn != null)
				throw new System.InvalidOperationException("Function has already been set");
			m_fn = value;
			m_support = support;
		}

		public double FilterEntry(int indexEntry, double[] timeArray, double[] ySrcArray)
		{
			return FilterEntry(indexEntry, timeArray, ySrcArray, m_fn, m_support);
		}

		public double[] Filter(double[] timeArray, double[] yArray)
		{
			return FilterArray(timeArray, yArray, m_fn, m_support);
		}

		public TableRawData Filter(TableRawData source)
		{
			return Filter(source, m_fn, m_support);
		}

		/// <summary>
		/// Example with times 0, 1, 2 and indexEntry 1: y0 gets fn(0, 1), plus fn(1, +inf) for the
		/// span before time 0. y1 gets fn(-1, 0), and y2 gets fn(-inf, -1) for the span after time
		/// 2.
		/// </summary>
		public static double FilterEntry(int indexEntry, double[] timeArray, double[] ySrcArray, IntegralConvolutionFunction convolutionFn, DoubleRange support)
		{
			double endTime = timeArray[indexEntry];
            double sum = 0;
			// Sum up values at earlier times 
			double? lowerSupport = support.High.ToNullable();
			for (int i = indexEntry - 1; i >= 0; i--)
			{
				double curHighTime = timeArray[i];
				double curLowTime = timeArray[i + 1];

				double timeFromEnd = endTime - curLowTime;
				sum += ySrcArray[i] * convolutionFn(timeFromEnd, endTime - curHighTime);
				// When it has a value, support.High bounds how far back the sum runs; the segment
				// that crosses it is still added before stopping.
				if (lowerSupport.HasValue && timeFromEnd > lowerSupport.Value)
					break;
			}
			// And the contribution after 0
			sum += ySrcArray[0] * convolutionFn(endTime - timeArray[0], double.PositiveInfinity);

			double? higherSupport = support.Low.ToNullable();
			for (int i = indexEntry; i + 1 < timeArray.Length; i++)
			{
				double curLowTime = timeArray[i];
				double curHighTime = timeArray[i + 1];

				double timeFromEnd = endTime - curLowTime;
				sum += ySrcArray[i] * convolutionFn(endTime - curHighTime, timeFromEnd);
				// Likewise, support.Low bounds the negative lags taken from later samples.
				if (higherSupport.HasValue && timeFromEnd < higherSupport.Value)
					break;
			}
			// Contribution after end
			sum += ySrcArray[ySrcArray.Length - 1] * convolutionFn(double.NegativeInfinity, endTime - timeArray[timeArray.Length - 1]);
			return sum;
		}

		/// <summary>
		/// Runs FilterEntry once per output sample, each a walk over the grid, so without support
		/// bounds the cost grows with the square of the count.
		/// </summary>
		public static double[] FilterArray(double[] timeArray, double[] ySrcArray, IntegralConvolutionFunction convolutionFn, DoubleRange support)
		{
			double[] yDestArray = new double[ySrcArray.Length];
			for (int i = 0; i < yDestArray.Length; i++)
			{
				yDestArray[i] = FilterEntry(i, timeArray, ySrcArray, convolutionFn, support);
			}
			return yDestArray;
		}

		/// <summary>
		/// Filters a table data and returns the resulting table data.
		/// </summary>
		/// <remarks>The sampling style is the same for the result as for the source.</remarks>
		public static TableRawData Filter(TableRawData source, IntegralConvolutionFunction convolutionFn, DoubleRange support)
		{
			double[] timeData = source.TimeData;
            double[][] yData = new double[source.YDatas.Length][];
			for (int i = 0; i < yData.Length; i++)
			{
				double[] ySrc = source.YDatas[i];
                double[] yDest = FilterArray(timeData, ySrc, convolutionFn, support);
				yData[i] = yDest;
			}
			// The result shares the source's time and connect arrays and keeps its sample style.
			return new TableRawData(timeData, yData, source.ConnectData, source.SampleStyle);
		}
	}
}
