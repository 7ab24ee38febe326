using System;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis
{
	/// <summary>
	/// A curve fitter that fits a straight line to a dataset
	/// </summary>
	public class LinearFitter
	{
        private double[] ySourceData;
		private double[] xSourceData;
		private int nSourceData;
		/// <summary>
		/// In incremental mode the source arrays are used directly and must be sorted by x for the
		/// binary-style scanner to be valid.
		/// </summary>
		private bool isIncremental;
		
		private double[] xData;
		private double[] yData;
		
		private double xStart;
		private double xEnd;
		private int indexStart;
		private int nData;
 
		private IncrementalVectorScanner vectorScanner;
 
		private double[] twinTmpLine = new double[2];
		private double[] singleTmpLine = new double[1];

		private LeastSquareFitter twinFitter = new LeastSquareFitter(2);
		private LeastSquareFitter singleFitter = new LeastSquareFitter(1);
 
 		/// <summary>
 		/// Create a fitter instance with data specified
 		/// </summary>
 		/// <param name="xSourceData">The x axis data array</param>
 		/// <param name="ySourceData">The y axis data array</param>
 		/// <param name="nSourceData">The number of valid entries in the axes array</param>
 		/// <param name="isIncremental">If set to True, the fitter works in incremental mode with the argument xData array</param>
		public LinearFitter(double[] xSourceData, double[] ySourceData, int nSourceData, bool isIncremental)
	    {
	    	this.xSourceData = xSourceData;
	    	this.ySourceData = ySourceData;
	    	this.nSourceData = nSourceData;
	    	this.isIncremental = isIncremental;
	    	
	    	if (isIncremental)
	    	{
	    		xData = xSourceData;
	    		yData = ySourceData;
	    	}
	    	else
	    	{
	    		// In non-incremental mode, points in range are copied into these buffers on each
	    		// fit, so the source need not be sorted.
	    		xData = new double[nSourceData];
	    		yData = new double[nSourceData];
	    	}
	    	
	    	ArrayDoubleVector vector = new ArrayDoubleVector();
	    	vector.Set(xSourceData, 0, nSourceData);
			vectorScanner = new IncrementalVectorScanner(vector);
	    }
 
		private void InitiateFit(double xStart, double xEnd)
		{
			this.xStart = xStart;
			this.xEnd = xEnd;
			
			if (isIncremental)
			{
				// A negative index means no x is at or above xStart, so the range is empty.
				indexStart = vectorScanner.findFirstHigher(xStart);
				if (indexStart < 0)
				{
					nData = 0;
					return;
				}
				int indexEnd = vectorScanner.findLastLower(xEnd);
				// For example, if xStart maps to index 4 and xEnd to index 9, then 6 points are
				// fitted.
				nData = (indexEnd + 1 - indexStart);
			}
			else
			{
				int j = 0;
				for (int i = 0; i < nSourceData; i++)
				{
					double x = xSourceData[i];
					// Both range bounds are inclusive.
					if (x >= xStart && x <= xEnd)
					{
						// we found a valid point, copy it
						xData[j] = x;
						yData[j++] = ySourceData[i];
					}
				}
				indexStart = 0;
				nData = j;
			}
		}

		/// <summary>
		/// NaN or infinite results, for example from a degenerate fit, are reported as Undefined
		/// rather than as numbers.
		/// </summary>
		private DoubleEx ToDoubleEx(double val)
		{
			if (double.IsNaN(val) || double.IsInfinity(val))
			{
				return DoubleEx.Undefined;
			}
			else
			{
				return (DoubleEx)(double)val;
			}
		}
		
		/// <summary>
		/// Do the least square linear fitting with slope being determined
		/// </summary>
		/// <param name="xStart"></param>
		/// <param name="xEnd"></param>
		/// <returns></returns>
		public Solution FitSloped(double xStart, double xEnd)
		{
			InitiateFit(xStart, xEnd);
			
			// A line needs at least two points; a constant needs one.
			if (nData < 2)
			{
				throw new CalculationFailedException("Insufficient input data");
			}
 			
 			Input input = new Input(xStart, xEnd, true);

			twinFitter.beginFit();

			int i;
			double y;
			for (i = 0; i < nData; i++)
			{
				y = yData[i + indexStart];
				twinTmpLine[0] = 1.0;
				// x is measured from xStart, so the intercept C is the value at xStart, not at x =
				// 0.
				twinTmpLine[1] = xData[i + indexStart] - xStart;

				twinFitter.addLine(twinTmpLine, y);
			}

			LeastSquareFitter.RatedFit ratedFit = twinFitter.solveAndRate();
			if (ratedFit == null)
			{
				throw new CalculationFailedException("Insufficient input data");
			}

			int ndf = ratedFit.ndf;
			// With ndf equal to zero, for example exactly two points, this division gives NaN or
			// infinity.
			double stdDev = Math.Sqrt(ratedFit.squareError / ndf);

			double c = ratedFit.vector[0];
			double k = ratedFit.vector[1];
			double csigma = Math.Sqrt(ratedFit.estimatedSquareErrors[0]);
			double ksigma = Math.Sqrt(ratedFit.estimatedSquareErrors[1]);

			Solution solution = new Solution(input,
				ToDoubleEx(k), ToDoubleEx(c), ndf, stdDev,
				ToDoubleEx(ksigma), ToDoubleEx(csigma));
	    	return solution;
		}

		/// <summary>
		/// Do the least square fitting with constant forced.
		/// </summary>
		/// <param name="xStart"></param>
		/// <param name="xEnd"></param>
 		public Solution FitConstant(double xStart, double xEnd)
 		{
 			InitiateFit(xStart, xEnd);
 			
 			if (nData < 1)
			{
				throw new CalculationFailedException("Insufficient input data");
			}
 			
 			Input input = new Input(xStart, xEnd, true);

			singleFitter.beginFit();

			int i;
			double y;
			for (i = 0; i < nData; i++)
			{
				y = yData[i + indexStart];
				singleTmpLine[0] = 1.0;

				singleFitter.addLine(singleTmpLine, y);
			}

			LeastSquareFitter.RatedFit ratedFit = singleFitter.solveAndRate();
			if (ratedFit == null)
			{
				throw new CalculationFailedException("Insufficient input data");
			}

			int ndf = ratedFit.ndf;
			double stdDev = Math.Sqrt(ratedFit.squareError / ndf);

			double c = ratedFit.vector[0];
			double csigma = Math.Sqrt(ratedFit.estimatedSquareErrors[0]);

			// The slope is reported as exactly zero and its error as Undefined, since a constant
			// fit does not estimate a slope.
			Solution solution = new Solution(input,
                (DoubleEx)0.0,
				ToDoubleEx(c), ndf, stdDev,
				DoubleEx.Undefined,
				ToDoubleEx(csigma));
	    	return solution;
 		}
 		
 		/// <summary>
 		/// Interrupt the operation in case we're in a mammoth iterative fit
 		/// </summary>
		public void Interrupt()
		{
		}

 		/// <summary>
 		/// Clean all the data just created within the linear fit operation
 		/// </summary>
	    public void Reset()
	    {
	    }
	    
 		/// <summary>
 		/// The solution delivered by linear least square fitting
 		/// </summary>
 		public class Solution
 		{
 			internal Input input;
 			
 			/// <summary>
 			/// Slope
 			/// </summary>
 			public readonly DoubleEx K;
 			/// <summary>
 			/// Intercept
 			/// </summary>
 			public readonly DoubleEx C;
 			
 			/// <summary>
 			/// Number of degree of freedom
 			/// </summary>
 			public readonly int NDF;
 			/// <summary>
 			/// Standard deviation of the least square fit
 			/// </summary>
 			public readonly double StdDev;
 			
 			/// <summary>
 			/// Estimated standard deviation of the slope
 			/// </summary>
 			public readonly DoubleEx KErr;
 			/// <summary>
 			/// Estimated standard deviation of the intercept
 			/// </summary>
 			public readonly DoubleEx CErr;
 			
 			internal Solution(Input input, DoubleEx k, DoubleEx c, int nDF, double stdDev,
				DoubleEx kErr, DoubleEx cErr)
			{
				this.input = input;
				K = k;
				C = c;
				NDF = nDF;
				StdDev = stdDev;
				KErr = kErr;
				CErr = cErr;
			}
 		}

 		/// <summary>
 		/// The input that's used to make a linear fit solution
 		/// </summary>
 		public struct Input
		{
			internal double xStart;
			internal double xEnd;
			internal bool sloped;
			
			internal Input(double xStart, double xEnd, bool sloped)
			{
				this.xStart = xStart;
				this.xEnd = xEnd;
				this.sloped = sloped;
			}
		}
	}
}
