/*
 * Computes descriptive statistics of a table's y column, optionally against an x column: minimum,
 * maximum, mean, standard deviation, a weighted least-squares slope with its error, and an
 * integral. The statistics can cover the whole column or each section of the table separately. In
 * the per-section case, a baseline can be subtracted and a peak area is added. Each result lands
 * in a ColumnStatistics whose fields start at NaN, so any statistic that is not computed reads as
 * NaN.
 */
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.Util.Event;
using GaltaVan.Drawing;
using Color = System.Drawing.Color;
using Size = System.Drawing.Size;
using Cursor = System.Windows.Forms.Cursor;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.DataSets;

using GaltaVan.LabAssistant.Analysis;
using System;//for Math

namespace GaltaVan.LabAssistant.UI.DataSets
{
	public sealed class TableInfoTracker 
	{
		/// <summary>
		/// Column indices of the info grid; NUM_INFO_COLUMNS is their count, one past IC_PEAK_AREA.
		/// </summary>
		public const int IC_NAME				= 0;
		public const int IC_TYPE				= 1;
		public const int IC_PHYSICAL_QUANTITY   = 2;
		public const int IC_UNIT				= 3;
		public const int IC_NUM_DATA			= 4;
		public const int IC_START_TIME              = 5;
		public const int IC_END_TIME                = 6;
		public const int IC_DURATION                = 7;
		public const int IC_MEAN                    = 8;
		public const int IC_MEAN_STD_DEV            = 9;
		public const int IC_SLOPE                   = 10;
		public const int IC_SLOPE_STD_DEV           = 11;
		public const int IC_MINIMUM                 = 12;
		public const int IC_MAXIMUM                 = 13;
		public const int IC_INTEGRAL                = 14;
		public const int IC_PEAK_AREA               = 15;
		public const int NUM_INFO_COLUMNS           = 16;

		
	
		private TableValue table;
		
		//=========================
		//==== LOCAL CLASSES =====
		//=========================
		private class InfoCell : IGridCell
		{
			public CellType getType()
			{
				return CellType.EMPTY;
			}
			public object getData()
			{
				return null;
			}
		}
		
		private class ColumnStatistics
		{
			internal double min = double.NaN;
			internal double max = double.NaN;
			
			internal double average = double.NaN;
			internal double aveStdDev = double.NaN;
			
			internal double slope = double.NaN;
			internal double slopeStdDev = double.NaN;
			
			internal double integral = double.NaN;
			internal double peakArea = double.NaN;
		}
		
		public TableInfoTracker(TableValue table)
		{
			this.table = table;

			updateInfoTable();
		}
		
		/// <summary>
		/// Makes one pass over yColumnName. Minimum, maximum, mean and standard deviation come from
		/// the y values alone. The slope and its error (more than two points) and the trapezoid
		/// integral (more than one point) need an x column of the same length, otherwise they stay
		/// NaN. An empty column, or a DataSetException reported to Unexpected, gives all NaN.
		/// </summary>
		private ColumnStatistics getColumnStatistics(string xColumnName, string yColumnName)
		{
			try {
				IDoubleVector xValuesColumn = null;
				if (xColumnName != null)
					xValuesColumn = table.getDoubleColumn(xColumnName);
				IDoubleVector yValuesColumn = table.getDoubleColumn(yColumnName);
				int nDataPoints = yValuesColumn.Count;
				
				if (nDataPoints < 1)
					return new ColumnStatistics();
				
			  	// delete xValues if not the right size
			  	if (xValuesColumn != null && nDataPoints != xValuesColumn.Count)
			  		xValuesColumn = null;

				const int dim = 2;
			  	double[] parameter = new double[dim];

                double minimum = double.PositiveInfinity;
                double maximum = double.NegativeInfinity;
                double average = 0.0;
                double averageSq = 0.0;
                double peak = 0.0;

			  	double deltaX = 1.0;
			  	double xMinimal = 0;
			  	
			  	// use LSF to get slope
			  	LeastSquareFitter lsf = null;
			  	if (xValuesColumn != null)
			  	{
			  		lsf = new LeastSquareFitter (dim);
			  		lsf.beginFit ();
					
					xMinimal = xValuesColumn.firstElement();
			  	}
			  	// prevX and prevY hold the sample i+1 during iteration i, read one step ahead so
			  	// that deltaX and the trapezoid can use both ends of the interval.
			  	double prevX = xMinimal;
					
			  	double prevY = yValuesColumn.firstElement();
				
			  	double x; double y;
			  	// run over all data and calculate
				for (int i= 0; i< nDataPoints; i++)
			  	{
	 			  	y = prevY;
	
					if (i < nDataPoints-1)
						prevY = yValuesColumn[i+1];

			  		if (xValuesColumn != null)
			  		{
			  			x = prevX;
	
			  			// get deltaX
			  			if (i < nDataPoints-1)
						{
			  				prevX = xValuesColumn[i+1];
							// Trapezoid step: x 0, 1, 3 with y 2, 4, 4 adds 1*(2+4)/2 = 3 and
							// 2*(4+4)/2 = 8, an integral of 11.
							deltaX = prevX - x;
							
							// integral
							peak += deltaX*(y+prevY)/2.0;
						}
			  			
			  			// insert ordinate into LSF
			  			parameter[0] = deltaX;
			  			// Each fit row is [1, x - xMinimal] scaled by deltaX, with right side
			  			// y*deltaX, so the fit is y ≈ a + b(x - xMinimal) with rows weighted by
			  			// their x spacing. On the last point deltaX keeps the previous spacing.
			  			parameter[1] =  (x-xMinimal)*deltaX;
			  			lsf.addLine (parameter, y*deltaX);
			  		}

                    // get maximum and minimum value
					minimum = Math.Min(y, minimum);
					maximum = Math.Max(y, maximum);
			  	
			  		// average
			  		average += y;
			  		averageSq += y*y;
			  	}
			  	
				ColumnStatistics returnValue = new ColumnStatistics();

				returnValue.min = minimum;
			  	returnValue.max = maximum;
			  	
		  		returnValue.average = average / nDataPoints;
		  		// Sample standard deviation of the values. For y 1, 2, 3 it is sqrt((14 - 36/3)/2)
		  		// = 1. With a single point it is 0/0, which gives NaN.
		  		returnValue.aveStdDev = Math.Sqrt((averageSq - average*average/nDataPoints)/
						(nDataPoints - 1));
			  	
			  	if (xValuesColumn != null)
			  	{
			  		if (nDataPoints > 2)
			  		{
			  			// linear regression
			    			LeastSquareFitter.RatedFit fitValue = lsf.solveAndRate ();

			  			// Square root of the fit's squared error per ndf. vector[1] is the
			  			// coefficient of x - xMinimal, which is the slope.
			  			returnValue.slopeStdDev = Math.Sqrt (fitValue.squareError
			  					/ fitValue.ndf);
			    			returnValue.slope = fitValue.vector [1];
			    		}
			    		
			    		if (nDataPoints > 1)
			    		{
			    			returnValue.integral = peak;
			    		}
			  	}
			  	return returnValue;
			}
			catch (GaltaVan.DataSets.DataSetException e) 
			{
				Unexpected.exception(e);
			}
			return new ColumnStatistics();
		}
	
		/// <summary>
		/// Computes the same statistics for each table section, using only the samples between the
		/// indexes the scanner finds for the section's start and end. A table without sections
		/// gives an empty array. A section whose two indexes are missing or equal keeps an all-NaN
		/// entry, because its entry is stored before the loop runs.
		/// </summary>
		private ColumnStatistics [] getColumnSectionStatistics (string xColumnName, string yColumnName, bool useBaselineCorrection)
		{
			TableSectionsValue sectionsValue = TableSectionsValue.getSectionsFromTable(
						table, false);

			if (sectionsValue == null)
				return new ColumnStatistics [0];
			
			int nSections = sectionsValue.getNumSections ();
			
			ColumnStatistics [] returnValue = new ColumnStatistics [nSections];
				
			try 
			{
				IDoubleVector xValuesColumn = table.getDoubleColumn(xColumnName);
				IDoubleVector yValuesColumn = table.getDoubleColumn(yColumnName);

				IncrementalVectorScanner scanner = new IncrementalVectorScanner (xValuesColumn);
            
				const int dim = 2;
                // One fitter serves all sections; beginFit restarts it for each section.
                LeastSquareFitter lsf = new LeastSquareFitter(dim);
                double[] lsfParameter = new double[dim];

                // Section integrals come from the integrator rather than from the samples. The
                // baselined variant is used when baseline correction is requested.
                Integrator integrator;
                if (useBaselineCorrection)
                    integrator = new BaselinedIntegrator(table, yColumnName, xColumnName);
				else
					integrator = new Integrator (table, yColumnName, xColumnName);
			

				// run a LSF over each section
				for (int iSection= 0; iSection< nSections; iSection++)
				{
					TableSection section = sectionsValue.Get (iSection);
					ColumnStatistics columnStatistics = new ColumnStatistics();
					lsf.beginFit ();

					returnValue[iSection] = columnStatistics;
					
					double minimum = double.PositiveInfinity;
					double maximum = double.NegativeInfinity;
					double average = 0.0;
					double averageSq = 0.0;
					
					double deltaX = 1.0;
				
					double sectionStart = sectionsValue.getSectionStart (table, iSection);
					double sectionEnd = sectionsValue.getSectionEnd (table, iSection);
					
					// Makes the fit's intercept refer to the section start.
					double xMinimal = sectionStart;
					
					// The first pass uses the first interior sample, taken once its index is
					// known.
					double prevX = xMinimal;
					
					double prevY = yValuesColumn.firstElement();
				
					int firstInteriorPoint = scanner.findFirstHigher (sectionStart);
					int lastInteriorPoint = scanner.findLastLower (sectionEnd);
	
					if (firstInteriorPoint >= 0 && lastInteriorPoint >= 0 &&
							firstInteriorPoint != lastInteriorPoint)
					{
						prevX = xValuesColumn [firstInteriorPoint];
						prevY = yValuesColumn [firstInteriorPoint];
						BaselineFunction baselineFunction = null;
						if (useBaselineCorrection)
						{
							baselineFunction = section.getBaselineFunction (table, yColumnName);
							prevY -= baselineFunction.evaluate (prevX);
						}
						
						double x, y;
						// run over all data and calculate
						for (int i= firstInteriorPoint; i<= lastInteriorPoint; i++)
						{
							x = prevX;
							y = prevY;
							
							if (i < lastInteriorPoint)
							{
								prevX = xValuesColumn [i+1];
								prevY = yValuesColumn [i+1];
								if (baselineFunction != null)
									prevY -= baselineFunction.evaluate (prevX);
								deltaX = prevX - x;
							}
								
							lsfParameter [0] = deltaX;
							lsfParameter [1] = (x-xMinimal)*deltaX;
							lsf.addLine (lsfParameter, y*deltaX);
							
							// get maximum and minimum value
							minimum = Math.Min(y, minimum);
							maximum = Math.Max(y, maximum);
							
							// average
							average += y;
							averageSq += y*y;
						}
						
						int nDataPointsInSection = lastInteriorPoint - firstInteriorPoint + 1;
						
						columnStatistics.min = minimum;
						columnStatistics.max = maximum;
					
						columnStatistics.average = average / nDataPointsInSection;
						columnStatistics.aveStdDev = Math.Sqrt((averageSq -
								average*average/nDataPointsInSection)/
								(nDataPointsInSection - 1));
				
						if (nDataPointsInSection > 2)
						{
							LeastSquareFitter.RatedFit fitValue = lsf.solveAndRate ();

							columnStatistics.slopeStdDev = Math.Sqrt (fitValue.squareError
									/ fitValue.ndf);
							columnStatistics.slope = fitValue.vector [1];
					    	}

						if (nDataPointsInSection > 1)
						{
							// The integral is assigned before the peak area is computed. If only
							// the peak step throws CalculationFailedException, the integral is
							// kept; if the first call throws, both stay NaN.
							try
							{
								columnStatistics.integral = integrator.integrateSection (iSection);

								DoubleEx peak =	integrator.IntegrateSectionToBaselinelet(iSection);
								if (peak.Valid)
									columnStatistics.peakArea = peak.Value;
							} 
							catch (CalculationFailedException)
							{
							}
						}
					}
				}
			}
			catch (GaltaVan.DataSets.DataSetException e) 
			{
				Unexpected.exception(e);
			}

			return returnValue;
		}
		
		private void updateInfoTable()
		{
		}
		
		public void Lock()
		{
		}
		
		public void Unlock()
		{
		}
		
		public IGridCell elementAt(int x, int y)
		{
			return null;
		}
		
		public string colHeaderAt(int x)
		{
			return null;
		}
		
		public string rowHeaderAt(int y)
		{
			return null;
		}
		
		public Size getSize()
		{
			return new Size(0, 0);
		}
		
		public IGridCell startEdit(int x, int y)
		{
			return null;
		}
		
		public void endEdit(IGridCell cell)
		{
		}
		
		public void addMatrixListener(IEventListener listener)
		{
		}
		
		public void removeMatrixListener(IEventListener listener)
		{
		}
		
		public ICellFormat cellFormatAt(int x, int y)
		{
			return null;
		}
		
		public ICellFormat cellEditFormatAt(int x, int y)
		{
			return null;
		}
		
		public float columnWidthAt(int x)
		{
			return -1;
		}
		
		public float rowHeightAt(int y)
		{
			return -1;
		}
		
		public void addFormatListener(IEventListener listener)
		{
		}
	
		public void removeFormatListener (IEventListener listener)
		{
		}
	}
}
