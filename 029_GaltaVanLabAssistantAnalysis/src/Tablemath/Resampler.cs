using System;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.DataSets;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.Tablemath
{
	/// <summary>
	/// Resamples all columns of a table onto a new set of x-values.
	/// </summary>
	public class Resampler
	{
		protected TableValue destinationTable;
		protected string xDestinationColumnName;
		private AcquiredLock acquiredLock;
		protected bool createUnion;

		public Resampler(TableValue destinationTable)
		{
			this.destinationTable = destinationTable;

			// The exclusive lock is taken at construction and held until UnlockDestination is
			// called.
			LockDestination();
		}
		
		protected void LockDestination()
		{
			if (this.acquiredLock == null)
				this.acquiredLock = destinationTable.Lock(LockType.WRITE);
		}

		protected void UnlockDestination()
		{
			if (acquiredLock != null)
			{
				acquiredLock.Unlock();
				acquiredLock = null;
			}
		}
		
		protected class XVectorAndConnect
		{
			internal IDoubleVector xVector;
			internal IBoolVector connectVector;
		}
	
		/// <summary>
		/// Merges two sorted x-vectors into one sorted vector. An equal x from both sources becomes
		/// a single entry. The connect flags mark whether each point is joined to the next.
		/// </summary>
		protected XVectorAndConnect mergeXVectors(IDoubleVector xSource1, IBoolVector connectSource1,
			IDoubleVector xSource2, IBoolVector connectSource2, double xOffset)
		{
			IDoubleVector newX = new ArrayDoubleVector();
			IBoolVector newConnect = new ArrayBoolVector();
			
			int i1 = 0;
			int i2 = 0;

			// NOTE: the proper way to handle this would be to calculate X = min(X1', X2'),
			// where X1' = X1 and X2' = X2 - X0 such that the offset is added to the zero-point
			// in temporal or physical units but not the x-values themselves. However, to keep
			// the merging algorithm simple, we instead calculate X2* = X2 - X0 and then
			// calculate X = min(X1, X2*). This will lead to a shift of the X tickmarks if
			// X0 != 0.
			
			while (!(i1 >= xSource1.Count && i2 >= xSource2.Count))
			{
				bool end1 = i1 >= xSource1.Count;
				bool end2 = i2 >= xSource2.Count;
				
				double x1 = end1 ? double.PositiveInfinity : xSource1[i1];
				// A point counts as connected when the previous point of its own source connects
				// forward to it, meaning it lies inside a segment of that source.
				bool connect1 = (!end1) && i1 != 0 && connectSource1[i1 - 1];
				double x2 = end2 ? double.PositiveInfinity : xSource2[i2] - xOffset;
				bool connect2 = (!end2) && i2 != 0 && connectSource2[i2 - 1];
				
				// Smallest entry
				double smaller = x2 < x1 ? x2 : x1;
				
				bool doShow = true;
				
				// If we're producing intersection, skip entries as early as possible
				if (!createUnion 
					&& smaller < x1 && !connect1 )
					doShow = false;
				if (!createUnion
					&& smaller < x2 && !connect2)
					doShow = false;

				// Connect together XY1 with XY2 if they already were together or
				// if we're building the union and the only one of them was!
				bool connectUs =
					createUnion
						? (connect1 || connect2)
						: (connect1 && connect2);

				if (doShow)
				{
					newX.Add(smaller);
					// The new point's connection decides the flag of the previous output point;
					// the new point's own flag is a placeholder until the next point arrives.
					if (newConnect.Count > 0)
						newConnect[newConnect.Count - 1] = connectUs;

					newConnect.Add(true); // Next is always true - setting it if more x-entries appear
				}

				// Advance iterators
				if (x1 == smaller)
					++i1;
				if (x2 == smaller)
					++i2;
			}

			XVectorAndConnect ret = new XVectorAndConnect();
			ret.xVector = newX;
			ret.connectVector = newConnect;
			return ret;
		}
		
		/* Interpolates between data points. Some points may become NaN:
		 * 
		 * (1) Any x-point where no data is known (xSource has no entries)
		 *  */
		protected IDoubleVector interpolate(IDoubleVector ySource, IDoubleVector xSource, IBoolVector connectSource, IDoubleVector xNew)
		{
			double[] yVector = ySource.ToArray();
			
			double[] yNew = new double[xNew.Count];
			
			int outer = 0;
			int i;
			
			for (i = 0; i < xNew.Count; ++i)
			{
				double xq = xNew[i];
				// outer points to the first x-value >= xq. If outer == xSource.Count, we need to round down
				for (; outer < xSource.Count && xSource[outer] < xq; ++outer) ;
				
				// Check for available interpolation point(s)
				if (outer < xSource.Count)
				{
					bool hasPrevious = (outer != 0) && connectSource[outer - 1];
					double xu = xSource[outer];
					// An exact match copies the source value; otherwise linear interpolation is
					// used, but only when the previous point connects to this one, so gaps produce
					// NaN.
					if (xu > xq)
					{
						// need interpolation
						if (hasPrevious)
						{
							double yl = ySource[outer - 1];
							double yu = ySource[outer];
							double xl = xSource[outer-1];
							// For example, with xl = 0, xu = 2 and xq = 0.5, t = 0.25, giving 0.75
							// of yl plus 0.25 of yu.
							double t = (xq - xl)/(xu - xl);
							double yq = t*yu + (1-t)*yl;
							yNew[i] = yq;
						}
						else
							yNew[i] = double.NaN;
					} else
					{
						// Point exists...
						yNew[i] = yVector[outer];
					}
				} else
				{
					// nothing to take data from
					yNew[i] = double.NaN;
				}
			}
			
			IDoubleVector ret = new ArrayDoubleVector();
			ret.Set(yNew, 0, yNew.Length);
			return ret;
		}
		
		protected void resample(IDoubleVector ySource, IDoubleVector xSource, IBoolVector connectSource, IDoubleVector xNew)
		{
			IDoubleVector yNewVec = interpolate(ySource, xSource, connectSource, xNew);
			ySource.Set(yNewVec);
		}
		
		/* Copies text from source to destination - each new point collects the text of all
		 * source points up to and including its x-value that were not collected before */
		protected StringVector SampleTextColumn(StringVector textSource, IDoubleVector xSource, IBoolVector connectSource, IDoubleVector xNew)
		{
			string[] text = textSource.ToArray();
			
			string[] yNew = new string[xNew.Count];
			
			// Index of greatest entry in xSource no greater than current xq (-1 if none)
			int outer = -1;
			int i;
			
			for (i = 0; i < xNew.Count; ++i)
			{
				double xq = xNew[i];
				string agg = null;
				// Each source text is used once, in the first new point at or after its x. Several
				// texts are joined with ". ", and null is produced when there is none.
				while ((outer + 1 < xSource.Count) && xSource[outer + 1] <= xq)
				{
					++outer;
					// note: no interpolation being done
					string text2 = textSource[outer];
					if (text2 != null)
					{
						if (agg == null)
							agg = text2;
						else
							agg = agg + ". " + text2;
					}
				}

				yNew[i] = agg;
			}
			
			StringVector ret = new StringVector();
			ret.Set(yNew, 0, yNew.Length);
			return ret;
		}
		
		protected IBoolVector clearGaps(IBoolVector boolSource, IDoubleVector xSource, IBoolVector connectSource, IDoubleVector xNew)
		{
			IBoolVector newVector = new ArrayBoolVector();
			
			
			int outer = 0;
			int i;
			
			for (i = 0; i < xNew.Count; ++i)
			{
				double xq = xNew[i];
				for (; outer < xSource.Count && xSource[outer] < xq; ++outer) ;
				
				if (outer < xSource.Count)
				{
					double xu = xSource[outer];
					// Bool values are kept only where the x-values match exactly
					if (xu==xq)
						newVector.Add(boolSource[outer]);
					else
						newVector.Add(false);
				}
				else
					newVector.Add(false);
			}
			
			return newVector;
		}
		
		protected void resample(IBoolVector boolSource, IDoubleVector xSource, IBoolVector connectSource, IDoubleVector xNew)
		{
			IBoolVector newYVec = clearGaps(boolSource, xSource, connectSource, xNew);
			boolSource.Set(newYVec);
		}

		protected void resample(StringVector stringSource, IDoubleVector xSource, IBoolVector connectSource, IDoubleVector xNew)
		{
			StringVector newYVec = SampleTextColumn(stringSource, xSource, connectSource, xNew);
			stringSource.Set(newYVec);
		}
		
		protected void resample(XVectorAndConnect mergedVectors)
		{
			IDoubleVector newX = mergedVectors.xVector;
			IDoubleVector oldX = destinationTable.getDoubleColumn(xDestinationColumnName);
							
			/* Loop over table keys, and resample on every column except the x column, which is
			 * merged in separate pass. */
			KeyEnumerator enumerator = destinationTable.enumerateKeys();
			while (enumerator.hasMoreKeys())
			{
				string key = enumerator.nextKey();
				if (!key.Equals(xDestinationColumnName))
				{
					int columnType = destinationTable.getColumnTypeId(key);
					
					switch(columnType)
					{
						// Columns of other types are left untouched and may then differ in length
						// from the new x-column.
						case ColumnType.XQ:
							IBoolVector oldBoolean = destinationTable.getBooleanColumn(key);
							resample(oldBoolean, oldX, destinationTable.getConnectionColumn(), newX);
							break;
						case ColumnType.YQ:
						case ColumnType.X:
							IDoubleVector oldY = destinationTable.getDoubleColumn(key);
							resample(oldY, oldX, destinationTable.getConnectionColumn(), newX);
							break;
						case ColumnType.TEXT:
							StringVector oldString = destinationTable.getStringColumn(key);
							resample(oldString, oldX, destinationTable.getConnectionColumn(), newX);
							break;
					}
				}
			}
			
			// Update x-column last
			oldX.Set(newX);
			destinationTable.getConnectionColumn().Set(mergedVectors.connectVector);
		}
		
		protected bool isXColumn(TableValue table, string key)
		{
			int columnType = table.getColumnTypeId(key);
			return(columnType == ColumnType.X);
		}
		
		/**
		 * Assigns to this.xDestinationColumnName the name of the one (and only) time column in the
		 * result table. This method is run only if somethig explicitly asks for resampling.
		 */
		protected void findXColumn()
		{
			if (xDestinationColumnName == null)
			{
				LabAssistant.DataSets.TableInfoDistiller.ColumnInfo[] timeColumns =
					LabAssistant.DataSets.TableInfoDistiller.findTimeColumns(destinationTable);
							
				if (timeColumns.Length<1)
					throw new DataSetException("Couldn't find an X-column");
				else if (timeColumns.Length>1)
					throw new DataSetException("Cannot resample table with more than one X-column");
				
				xDestinationColumnName = timeColumns[0].name;
			}
		}
		
		public void resampleAdditional(IDoubleVector xSamples)
		{
			findXColumn();
			
			IDoubleVector oldX = destinationTable.getDoubleColumn(xDestinationColumnName);
			IBoolVector oldConnect = destinationTable.getConnectionColumn();
			
			IBoolVector connectExtra = new ArrayBoolVector();
			
			int i;
			for (i = 0; i < xSamples.Count; ++i)
				connectExtra.Add(true);
			
			XVectorAndConnect mergedVectors = mergeXVectors(oldX, oldConnect, xSamples, connectExtra, 0.0);
			resample(mergedVectors);
		}
		
		public void resampleExact(IDoubleVector xSamples)
		{
			findXColumn();
			
			IDoubleVector oldX = destinationTable.getDoubleColumn(xDestinationColumnName);
			IBoolVector oldConnect = destinationTable.getConnectionColumn();
			
			IBoolVector connectVector = new ArrayBoolVector();

			int outer = 0;
			int i;
			for (i = 0; i < xSamples.Count; ++i)
			{
				double x = xSamples[i];
				connectVector.Add(true);
				
				// Look for gaps
				bool foundGap = false;
				// Any break in the old data between the previous sample and this one is carried
				// over as a gap before this sample.
				for (; outer < oldX.Count && x > oldX[outer]; ++outer)
				{
					if (!oldConnect[outer])
						foundGap = true;
				}
				
				// Create gap: note: resampleExact() should only be called internally where we know
				// that our sample vectors are sorted.
				if (foundGap && (i>0))
					connectVector[i - 1] = false;
			}
					
			XVectorAndConnect ret = new XVectorAndConnect();
			ret.xVector = xSamples;
			ret.connectVector = connectVector;
			resample(ret);
		}

		public void resample(double delta, double timeOrigin, bool includeGaps) 
		{
			findXColumn();
			
			IDoubleVector oldX = destinationTable.getDoubleColumn(xDestinationColumnName);
			IBoolVector oldConnect = destinationTable.getConnectionColumn();
			
			IDoubleVector xSamples = new ArrayDoubleVector();
			
			// Running grid position; it is snapped onto the grid at the start of each segment.
			double temporary2 = Double.NegativeInfinity;
			
			// Construct a linear time-series
			int i;
			for (i=0; i<oldX.Count; ++i) {
				bool connectWithPrevious = (i != 0) && oldConnect[i - 1];
				double xat = oldX[i];
				
				
				// Inside a segment, or across gaps when those are included, grid points are
				// emitted up to the current x. At the start of a segment the position instead
				// jumps to the first grid point at or after it.
				if (connectWithPrevious || ((createUnion || includeGaps) && i!=0))
				{
					// Matching iterations to the time series provided by the resample parameters
					for (; temporary2 < xat; temporary2 += delta)
					{
						xSamples.Add(temporary2);
					}
				} 
				else
				{
					// For example, with origin 0, delta 0.5 and xat 1.2, the grid restarts at 1.5.
					temporary2 = Math.Ceiling((xat - timeOrigin)/delta)*delta + timeOrigin;
				}
			}

			resampleExact(xSamples);
		}
	}
}
