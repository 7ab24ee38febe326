/*
 * Gives, for each row, the running time integral of the source column inside each baseline section
 * of the table, and NaN outside those sections. Baseline sections are turned into ranges that hold
 * a time span and the matching start and end rows, and each range has one Integral cache. The
 * indexer computes trapezoid sums lazily up to the requested row. It keeps them until the ranges
 * are rebuilt by update, by a section change, or by a source change that reaches a pending
 * boundary. For polynomial source baselines it also derives the integrated polynomial to serve as
 * this column's baseline.
 */
using System;
using System.Collections;
using System.Threading;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry
{
	/// <summary>
	/// Functional column that integrates the source column over the
	/// baseline sections of the table.
	/// </summary>
	public class MainIntegralColumn : TableSourceFunctionalColumn,IBaselineAwareColumn
	{
		private TableSectionsValue tableSectionsValue;
		private IDoubleVector timeVector;
		private string xColumnName;
		
		/// <summary>
		/// init runs lazily from the indexer, sourceChanged, writeBlockedValueChanged and
		/// calculateBaselineFunctions. isSubscribing becomes true once the column is both
		/// initialized and added to a parent, in either order.
		/// </summary>
		private bool isInited;
		private bool isAdded;
		private bool isSubscribing;

		private IncrementalVectorScanner vectorScanner = new IncrementalVectorScanner();

		/// <summary>
		/// The two arrays are parallel: integrals[i] caches the running sums for ranges[i].
		/// </summary>
		private IntegralRange[] ranges = new IntegralRange[0];
		private Integral[] integrals = new Integral[0];

		private BaselineFunction lastSourceFunction = null;
		private BaselineFunction lastCreatedFunction = null;
		

		/// <summary>
		/// The row indices come from the vector scanner. A negative endIndex means the section is
		/// open, or that no sample beyond its end exists yet.
		/// </summary>
		private struct IntegralRange
		{
			internal Range timeRange;
			internal int startIndex;
			internal int endIndex;
		}


		private class Integral
		{
			/// <summary>
			/// dataArray[k] holds the integral from the range start up to row startIndex + k, and
			/// only the first nValidValues entries are current.
			/// </summary>
			private double[] dataArray;
			private int nValidValues=0;

			public Integral(int initialSize)
			{
				dataArray = new double[initialSize];
			}

			public void AssureSize(int size)
			{
				// Used for open ranges and grows with headroom: a needed size of 100 reallocates
				// to 100*5/4+5 = 130.
				if (size>dataArray.Length)
					dataArray = MemUtilities.realloc(dataArray,size*5/4+5);
			}

			public void SetSize(int size)
			{
				// Used for closed ranges, which get an exact size and may shrink or grow.
				if (dataArray.Length==size)
					return;
				dataArray = MemUtilities.realloc(dataArray,size);
			}

			public double[] Data
			{
				get { return this.dataArray; }
			}

			public int NumValidValues
			{
				get { return nValidValues; }
				set { nValidValues = value; }
			}

			public void Flush()
			{
				// Only the count is reset; stored values are recomputed before they are read
				// again.
				NumValidValues = 0;
			}
		}

		
		public MainIntegralColumn(TableValue source,String xColumnName,String yColumnName) 
			: base(source,yColumnName)
		{
			DataSet ds = getSubclassData();
			ds.setString("xColumnName",xColumnName);
		}

		public MainIntegralColumn(DataSet data) : base(data)
		{
		}

		protected MainIntegralColumn(MainIntegralColumn src)
			: base(src)
		{
		}


		/// <summary>
		/// If the number of ranges has changed, the whole Integral array is replaced, which drops
		/// every cached sum; otherwise each existing cache is resized in place.
		/// </summary>
		private void assureIntegralsSize()
		{
			if (integrals.Length!=ranges.Length)
				integrals = new Integral[ranges.Length];

			IDoubleVector sourceVector = getSourceVector();
			int sourceVectorCount = sourceVector.Count;
			for (int i=0; i<ranges.Length; i++)
			{
				IntegralRange range = ranges[i];
				int endIndex = sourceVectorCount;
				bool doSetSize = false;
				if (range.endIndex>=0)
				{
					endIndex = range.endIndex;
					doSetSize=true;
				}
				// For example, rows 10 to 19 need 10 entries; an open range uses the current row
				// count in place of endIndex.
				int DesiredDataArraySize = endIndex+1-range.startIndex;
				if (integrals[i]==null)
				{
					integrals[i] = new Integral(DesiredDataArraySize);
				}
				else
				{
					if (doSetSize)
						integrals[i].SetSize(DesiredDataArraySize);
					else
						integrals[i].AssureSize(DesiredDataArraySize);
				}
			}
		}



		private void updateIntegralRanges()
		{
			IDoubleVector timeVector = getSource().getDoubleColumn(xColumnName);
			vectorScanner.setVector(timeVector); 
			ArrayList list = new ArrayList();

			int numSections = tableSectionsValue.getNumSections();
			for (int i=0; i<numSections; i++)
			{
				TableSection section = tableSectionsValue.Get(i);
				// Only baseline sections become ranges, and they keep the order in which the
				// sections are stored.
				if (section.getType() != SectionType.BASELINE)
					continue;
				Range range = new Range();
				range.From = section.getStart();
				if (section.getHasEnd())
					range.To = section.getEnd();
				IntegralRange integralRange = new IntegralRange();
				integralRange.timeRange = range;
				integralRange.startIndex = vectorScanner.findFirstHigher(range.From);
				integralRange.endIndex = -1;
				// The end row is located only once a sample beyond the section end exists, so a
				// section whose end lies in the future keeps endIndex at -1 and grows as rows
				// arrive.
				if (range.IsToValid)
				{
					int startIndex = vectorScanner.findFirstHigher(range.To);
					if (startIndex>=0)
						integralRange.endIndex = vectorScanner.findLastLower(range.To);
				}
				list.Add(integralRange);
			}//for i
			ranges = (IntegralRange[]) list.ToArray(typeof(IntegralRange));

			// Flushing after every rebuild forces all sums to be recomputed on the next read.
			assureIntegralsSize();
			for (int i=0; i<integrals.Length; i++)
				integrals[i].Flush();

			assureIntegralsSize();
		}



		private void init()
		{
			// The flag is set before the work, so an initialization that throws is not retried.
			isInited=true;
			try 
			{
				DataSet subclassData = getSubclassData();
				TableValue source;
				using (subclassData.Lock(LockType.WRITE))
				{
					// Replaces any earlier write-block values with the table's sections, so edits
					// to the sections reach writeBlockedValueChanged.
					removeAllWriteBlockValues();
					source = getSource();
					tableSectionsValue = TableSectionsValue.getSectionsFromTable(source,false);
					addWriteBlockValue(tableSectionsValue);
					xColumnName = subclassData.getString("xColumnName");
					timeVector = getSource().getTimeColumn(xColumnName);
					// If the column was added to a parent before it was initialized, subscribing
					// starts here.
					if (isAdded)
						isSubscribing = true;
				}//lock
			} 
			catch (DataSetException ex)
			{
				Unexpected.exception(ex);
			}
			return;
		}



		public String getColumnType()
		{
			return LabAssistantResources.GetDefaultString("heat");
		}

		public String getColumnUnit()
		{
			return "J";
		}

		/// <summary>
		/// Until update or a change handler builds the ranges, the list is empty and every row
		/// reads as NaN.
		/// </summary>
		protected override double this[int index]
		{
			get
			{
				if (!isInited)
					init();

				if (ranges.Length>0)
				{
					IntegralRange lastRange = ranges[ranges.Length-1];
					double lastTime = timeVector[timeVector.Count-1];
					if (lastRange.startIndex<0 && lastTime>=lastRange.timeRange.From)
					{
						vectorScanner.setVector(timeVector);
						lastRange.startIndex = vectorScanner.findFirstHigher(lastRange.timeRange.From);
					}
					if (lastRange.endIndex<0 && lastRange.timeRange.IsToValid && lastTime>=lastRange.timeRange.To)
					{
						vectorScanner.setVector(timeVector); 
						lastRange.endIndex = vectorScanner.findLastLower(lastRange.timeRange.To);
					}
				}
				int intRangeIndex = -1;
				int i;
				IntegralRange range;
				// Ranges are tested in order. A range whose start row is unknown, or a row that
				// lies before the start of the range being tested, ends the search with NaN, so
				// rows between sections read as NaN.
				for (i=0; i<ranges.Length; i++)
				{
					range = ranges[i];
					if (range.startIndex < 0)
						// This range has not been calculated yet.
						return Double.NaN;
					if (index<range.startIndex)
						// We have to wait until a new calculation
						return Double.NaN;
					if (range.endIndex<0 || index<=range.endIndex)
					{
						intRangeIndex = i;
						break;
					}
				}//for i

				if (intRangeIndex<0)
					// This index is outside any integral interval
					return Double.NaN;

				IntegralRange integralRange = ranges[intRangeIndex];
				Integral integral = integrals[intRangeIndex];
				int offs = integralRange.startIndex;

				int index2 = index-offs;

				// Sums are extended only from the last valid entry up to the requested row, so
				// reading rows in increasing order costs one trapezoid per new row.
				if (index2 >= integral.NumValidValues)
				{
					// Sizes are checked before Data is taken, because resizing reallocates the
					// array.
					assureIntegralsSize();
					IDoubleVector heatPowerVector = getSourceVector();
					double[] integralData = integral.Data;
					for (int i1=integral.NumValidValues; i1<=index2; i1++)
					{
						int index20 = offs + i1;
						if (index20>0)
						{
							double heatPower1 = heatPowerVector[index20];
							double time1 = timeVector[index20];
							double heatPower0 = heatPowerVector[index20-1];
							double time0 = timeVector[index20-1];
							double add;
							// Partial first step example: samples at times 0 and 10 with power 2
							// and 4, and a section starting at 5, give an interpolated power of 3
							// at time 5 and add (3 + 4) * 5 / 2 = 17.5.
							if (i1==0 && time0 < integralRange.timeRange.From)
							{
								// Calculate intersection point.
								double requestedTime = integralRange.timeRange.From;
								double intersectHeatPower 
									= heatPower0+(heatPower1-heatPower0)*(requestedTime-time0)
									/(time1-time0);

								add = (intersectHeatPower+heatPower1)*(time1-requestedTime)/2;
							}
							else
							{
								// Plain trapezoid: power 2 and then 4 over 10 time units adds 30.
								add = (heatPower0+heatPower1)*(time1-time0)/2;
							}
								
							if (i1==0)
								integralData[i1] = add;
							else
								integralData[i1] = add + integralData[i1-1];
						}
						else
						{
							// Row 0 has no predecessor, so its integral starts at zero.
							integralData[i1] = 0.0;
						}
					}//for i1
					integral.NumValidValues = index2+1;
				}//if index2
				return integral.Data[index2];
			}//get
		}//indexer


		protected override FunctionalColumn cloneMe()
		{
			try
			{
				return new MainIntegralColumn(this);
			}
			catch (DataSetException ex)
			{
				Unexpected.exception(ex);
				return null;
			}
		}

		protected override void OnAddedToTable(TableValue table, string columnName)
		{
			base.OnAddedToTable (table, columnName);
		}

		protected override void OnRemovedFromTable(TableValue table)
		{
			base.OnRemovedFromTable (table);
		}


		/// <summary>
		/// Marks the column as added; together with isInited this turns subscribing on.
		/// </summary>
		protected internal override void addValueParent(ValueParent parent)
		{
			base.addValueParent (parent);
			isAdded = true;
			if (isInited)
				isSubscribing = true;
		}

		protected internal override void removeValueParent(ValueParent parent)
		{
			if (isSubscribing)
			{
				isSubscribing = false;
			}
			base.removeValueParent (parent);
		}


		private void clearCache()
		{
			updateIntegralRanges();
		}

		protected override void onInitialValue(Value value)
		{
		}

		/// <summary>
		/// Every update rebuilds the ranges and discards all cached sums.
		/// </summary>
		protected override void update()
		{
			clearCache();
		}

		
		

		/// <summary>
		/// Integrates the source baseline polynomial term by term, moving each coefficient c from
		/// power i to power i + 1 as c / (i + 1). The constant is then chosen so the result is zero
		/// at the start of the first range. For example, with xOffset 0, the polynomial 2 + 4x and
		/// a first range starting at 3 give 2x + 2x^2 with constant -24. ranges must not be empty,
		/// because ranges[0] is read. The same source object returns the remembered result, and
		/// non-polynomial baselines give null.
		/// </summary>
		private BaselineFunction createBaselineFunction(BaselineFunction sourceFn,String ourColumnName)
		{
			if (sourceFn == lastSourceFunction)
				return lastCreatedFunction;
			if (sourceFn is BaselinePolynom)
			{
				BaselinePolynom polyFn = (BaselinePolynom) sourceFn;
				int deg = polyFn.getDegree();
				int degree = deg+1;
				double[] coefficients = new double[degree+1];
				double xOffset = polyFn.getXOffset();
				int i;
				for (i=0; i<=deg; i++)
				{
					coefficients[i+1] = polyFn.getCoefficient(i)/(i+1);
				}
				double xZero = ranges[0].timeRange.From-xOffset;
				double yZero = 0.0;
				double tmpMul = 1.0;
				for (i=0; i<=degree; i++)
				{
					yZero += coefficients[i]*tmpMul;
					tmpMul *= xZero;
				}
				coefficients[0] = -yZero;
				lastCreatedFunction = new BaselinePolynom(ourColumnName,coefficients,xOffset);
				lastSourceFunction = sourceFn;
				return lastCreatedFunction;
			}			
			else
				return null;
		}

		/// <summary>
		/// Returns one entry for each section of any type, with null where the section has no
		/// baseline for the source column. The memo is cleared first, so results are shared only
		/// within this call.
		/// </summary>
		public BaselineFunction[] calculateBaselineFunctions(String ourColumnName)
		{
			if (!isInited)
				init();

			TableValue source = getSource();
			TableSectionsValue sections = TableSectionsValue.getSectionsFromTable(source,false);
			int numSections = sections.getNumSections();
			BaselineFunction[] functions = new BaselineFunction[numSections];
			lastSourceFunction = null;
			lastCreatedFunction = null;
			for (int i=0; i<numSections; i++)
			{
				TableSection section = sections.Get(i);
				BaselineFunction sourceFn = section.getBaselineFunction(source,base.getSourceColumnName());
				if (sourceFn!=null)
				{
					BaselineFunction ourFn = createBaselineFunction(sourceFn,ourColumnName);
					functions[i] = ourFn;
				}
			}//for i;
			return functions;
		}



		protected override void sourceChanged(ValueChange change)
		{
			if (!isInited)
				init();

			bool needsRecalculation = false;
			// On an append, ranges are rebuilt only if the last time now reaches a range start or
			// end whose row was not yet found; otherwise the cached sums stay and the indexer
			// extends them lazily.
			if (change is TableValue.TableAppendChange)
			{
				double lastTime = timeVector[timeVector.Count-1];
				for (int i=0; i<ranges.Length; i++)
				{
					IntegralRange range = ranges[i];
					if (range.startIndex<0 && lastTime>=range.timeRange.From)
						needsRecalculation = true;
					if (range.endIndex<0 && range.timeRange.IsToValid && lastTime>=range.timeRange.To)
						needsRecalculation = true;
				}
				// The modification is marked as an append here, or as thorough for value changes,
				// only when isOwnerSource returns false; the base handler runs in every case.
				if (!isOwnerSource())
					setModificationAppend();
			}
			else if (change is TableValue.TableValueChange)
			{
				needsRecalculation = true;
				if (!isOwnerSource())
					setModificationThorough();
			}
			if (needsRecalculation)
			{
				updateIntegralRanges();
			}
			base.sourceChanged (change);
		}


		protected override void writeBlockedValueChanged(Value value,ValueChange change)
		{
			if (!isInited)
				init();
			if (value==tableSectionsValue)
			{
				// The source table stays write-locked while the ranges are rebuilt, and the
				// finally block unlocks it even if rebuilding throws.
				AcquiredLock sourceLock = getSource().Lock(LockType.WRITE);
				try
				{
					try {
						updateIntegralRanges();
					} 
					catch(DataSetException ex)
					{
						Unexpected.exception(ex);
					}
				}
				finally
				{
					sourceLock.Unlock();
				}
				setModificationThorough();
			}//if coll
		}//method

	}
}
