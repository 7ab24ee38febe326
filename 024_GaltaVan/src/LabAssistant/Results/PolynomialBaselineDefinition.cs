/*
 * Fits polynomial baselines to a table's float columns section by section and keeps them current
 * as the table changes. The definition is a list of segments, and each segment pairs a polynomial
 * degree with the section indices whose data are fitted and the section indices that receive the
 * result. createAndTrackBaselines only subscribes a private Subscriber to the table, and that
 * subscriber calls updateBaselineFunctions with the initial value and on every change. Plain float
 * columns are fitted first. Baseline-aware function columns are then resolved in repeated passes,
 * because they can depend on other baselines. getValue and setValue convert the segment list to
 * and from a vector of data sets.
 */
using System;
using System.Collections.Generic;

using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Results {
	/// <summary>
	/// Base for definitions that attach to a table and maintain its baselines; subclasses decide
	/// how createAndTrackBaselines does this.
	/// </summary>
	public abstract class BaselineDefinition : WrappedValue {

		public abstract void createAndTrackBaselines(TableValue table);

		protected BaselineDefinition(DataType type) : base(type) {}

	}

	public class PolynomialBaselineDefinition : BaselineDefinition {

		/// <summary>
		/// These negative values are never turned into a section here: getSection maps any negative
		/// index to -1, so such entries are skipped during fitting and assignment.
		/// </summary>
		public const int ALL = -1;
		public const int FIRST = -2;
		public const int LAST = -3;
		public const int TO = -4;
		/// <summary>
		/// One DataType is shared by every instance; registerType hands it to DataTypeManager.
		/// </summary>
		private static DataType type = new WrappedType("PolynomialBaselineDefinition", typeof(PolynomialBaselineDefinition));

		/// <summary>
		/// One fit rule. The constructor stores the caller's arrays as given, while the FitSections
		/// and UseInSections properties return clones, so callers cannot alter the stored arrays
		/// through them.
		/// </summary>
		public class PolynomSegment {
			internal int polyDegree;
			internal int[] fitSections;
			internal int[] useInSections;
			

			internal PolynomSegment(int polyDegree, int[] fitSections, int[] useInSections) {
				this.polyDegree = polyDegree;
				this.fitSections = fitSections;
				this.useInSections = useInSections;			
			}

			public int PolyDegree { get { return this.polyDegree; } }

			public int[] FitSections { get { return (int[])fitSections.Clone(); } }

			public int[] UseInSections { get { return (int[])useInSections.Clone(); } }
			

		}
		/// <summary>
		/// Starts empty, so until a segment is added or setValue runs, a refit assigns no
		/// polynomial baselines.
		/// </summary>
		PolynomSegment[] segments = new PolynomSegment[0];

		/// <summary>
		/// Built in each constructor and bound to this instance; the same object is passed to every
		/// table given to createAndTrackBaselines.
		/// </summary>
		Subscriber subscriber;

		public PolynomialBaselineDefinition() : base(type) {
			subscriber = new Subscriber(this);
		}
	
		
		/// <summary>
		/// The copy gets its own subscriber rather than sharing the other's, so it tracks no table
		/// until createAndTrackBaselines is called on it.
		/// </summary>
		public PolynomialBaselineDefinition(PolynomialBaselineDefinition other) : base(type) {
			segments = MemUtilities.realloc(other.segments, other.segments.Length);
			subscriber = new Subscriber(this);			
		}

		protected override Value cloneMe() {
			return new PolynomialBaselineDefinition(this);
		}

		public static void registerType() {
			DataTypeManager.register(type);
		}
		
		/// <summary>
		/// Appends at the end by growing the array by one, so segments are fitted and assigned in
		/// the order they were added.
		/// </summary>
		public void addPolynomSegment(int polyDegree, int[] fitSections, int[] useInSections) {
			segments = MemUtilities.realloc(segments, segments.Length + 1);
			segments[segments.Length - 1] = new PolynomSegment(polyDegree, fitSections, useInSections);
		}

		public int NumSegments { get { return segments.Length; } }
		public PolynomSegment GetSegment(int index) {return segments[index];}

		#region PolynomialBaselineDefinition Members

		/// <summary>
		/// Produces one DataSet per segment under the keys polyDegree, fitSections and
		/// useInSections, which are the same keys setValue reads back.
		/// </summary>
		protected override Value getValue() {
			VectorValue vector = new VectorValue();
			vector.BeginBuild();
			for(int i=0; i< segments.Length; i++) {
				DataSet segmentVal = new DataSet();
				segmentVal.BeginBuild();

				// The serialised form is constant throughout, as the table sections' is: a client
				// that uploads it has no ids for these temporary values, so they go inline.
				DataSetUtil.SetIntegerConstant(segmentVal, "polyDegree", segments[i].polyDegree);
				
				IntegerVectorValue intVector = new IntegerVectorValue(segments[i].fitSections);
				intVector.BeginBuild();
				segmentVal.addValue(intVector, "fitSections");
				intVector.EndBuild();
				intVector.IsConstant = true;

				IntegerVectorValue intVector2 = new IntegerVectorValue(segments[i].useInSections);
				intVector2.BeginBuild();
				segmentVal.addValue(intVector2, "useInSections");
				intVector2.EndBuild();
				intVector2.IsConstant = true;

				segmentVal.EndBuild();
				segmentVal.IsConstant = true;
				vector.Add(segmentVal);
			}
			vector.EndBuild();
			return vector;
		}

		/// <summary>
		/// Replaces all segments at once. Any value other than a VectorValue throws
		/// DataSetException, and each element is cast to DataSet, so an element of another type
		/// throws InvalidCastException.
		/// </summary>
		protected override void setValue(Value value) {
			if(!(value is VectorValue))
				throw new DataSetException("Expected a VectorValue");
			VectorValue vector = (VectorValue)value;
			this.segments = new PolynomSegment[vector.Count];
			for(int i=0; i < vector.Count; i++) {
				DataSet segmentVal = (DataSet)vector[i];
				int[] fitSections = segmentVal.getIntegerVector("fitSections").toIntArray();
				int[] useInSections = segmentVal.getIntegerVector("useInSections").toIntArray();
				PolynomSegment segment = new PolynomSegment(segmentVal.getInteger("polyDegree").intValue(), 
					fitSections, useInSections);
				segments[i] = segment;
			}
		}
		
		

		protected override Value createEmptyValue() {
			return new VectorValue();
		}
		#endregion
		#region BaselineDefinition Members

		/// <summary>
		/// No fitting happens here; the first fit runs when the subscriber receives initialValue.
		/// </summary>
		public override void createAndTrackBaselines(TableValue table) {
			table.subscribe(subscriber);
		}

		#endregion

		/// <summary>
		/// Returns the index unchanged when it is in range and -1 otherwise. With 3 sections, 2
		/// gives 2, while 3 and -2 both give -1.
		/// </summary>
		private int getSection(TableSectionsValue sectionsValue, int index) {
			if(index >= 0 && index < sectionsValue.getNumSections())
				return index;
			return -1;
		}
		
		/// <summary>
		/// Forwards table notifications to the owner. initialValue casts unconditionally, while
		/// valueChanged ignores values that are not tables.
		/// </summary>
		private class Subscriber : ValueSubscriber {
			PolynomialBaselineDefinition owner; 

			internal Subscriber(PolynomialBaselineDefinition owner) {
				this.owner = owner;
			}

			
			#region ValueSubscriber Members
			public void initialValue(Value value)
			{
                owner.updateBaselineFunctions((TableValue)value);
            }
	
			public void valueChangedWriteLocked(Value value, ValueChange change, AbsTime time) {}
	
			public void valueChanged(Value value, ValueChange change, AbsTime time) {
				if(value is TableValue) {
					owner.updateBaselineFunctions((TableValue)value);
				}							
			}

			#endregion
		}
		/// <summary>
		/// Returns without changing anything when the table has no sections, no time column, no
		/// float columns or an empty time column.
		/// </summary>
		private void updateBaselineFunctions(TableValue table) {
			TableSectionsValue sectionsValue = TableSectionsValue.getSectionsFromTable(table, false);
			if(sectionsValue == null)
				return;
			TableInfoDistiller.ColumnInfo timeColumn = TableInfoDistiller.findTimeColumn(table);
			TableInfoDistiller.ColumnInfo[] floatColumns = TableInfoDistiller.findFloatColumns(table);
			if(timeColumn == null || floatColumns == null || floatColumns.Length == 0)
				return;
            List<TableInfoDistiller.ColumnInfo> floatFunctionColumns = new List<TableInfoDistiller.ColumnInfo>();
			// Held until the finally block, so the lock covers every fit and every baseline
			// assignment, including the early return on an empty time column.
			AcquiredLock sectionsLock = sectionsValue.Lock(3);
			try {
				IDoubleVector vector = table.getDoubleColumn(timeColumn.name);
				if(vector == null || vector.Count == 0)
					return;
				// The first time value becomes the polynomial origin, so each BaselinePolynom is
				// evaluated at x − xOffset. With times 100, 101 and 102, the first row maps to x =
				// 0.
				double xOffset = vector[0];
				for(int s=0; s < segments.Length; s++) {
					PolynomSegment segment = segments[s];
					// Holds one function per column whose fit succeeded. A column whose fit throws
					// CalculationFailedException is left out, so the array can be shorter than
					// floatColumns.
					List<BaselineFunction> funcsList = new List<BaselineFunction>();
					for(int c=0; c < floatColumns.Length; c++) {
                        // Baseline-aware function columns are not fitted. They are set aside and
                        // resolved after all segments have been processed.
                        if (table.isFunctionColumn(floatColumns[c].name)) {
                            FunctionalColumn fColumn = table.getFunctionColumn(floatColumns[c].name);
                            if (fColumn is IBaselineAwareColumn) {
                                floatFunctionColumns.Add(floatColumns[c]);
                                continue;
                            }					
                        }
                        PolynomialFitter fitter = new PolynomialFitter(table, floatColumns[c].name, 
							timeColumn.name, xOffset);
						try {
							fitter.beginFit(segment.polyDegree);
							int numSpecs = sectionsValue.getNumSections();
							// Each valid fit section adds one range. Suppose sections start at 0,
							// 10 and 20 and none has an end: section 1 fits 10 to 20, and section
							// 2, as the last, fits from 20 to the end of the table.
							for(int i=0; i < segment.fitSections.Length; i++) {
								int k = getSection(sectionsValue, segment.fitSections[i]);
								if(k >= 0) {
									TableSection section = sectionsValue.Get(k);
									if(section.getHasEnd()) 
										fitter.addRange(section.getStart(), section.getEnd());
									else  // section has no end value
										if(k >= numSpecs-1) // k is the last section
											// have to use end of table
											fitter.addRange(section.getStart());
										else // use start of next section as end
											fitter.addRange(section.getStart(), sectionsValue.Get(k+1).getStart());
								} // if sectionindex >= 0
							}
							double[] polynom = fitter.endFit();
							// Receives the same xOffset the fitter used, so evaluation and
							// integration shift x exactly as the fit did.
							funcsList.Add(new BaselinePolynom(floatColumns[c].name, polynom, xOffset));
						} catch(CalculationFailedException) {}
					}  // loop over columns
					// The same function array is given to every valid section in useInSections;
					// out-of-range entries are ignored.
					BaselineFunction[] funcs = funcsList.ToArray();
					for(int k=0; k < segment.useInSections.Length; k++) {
						int index = getSection(sectionsValue, segment.useInSections[k]);
						if(index >= 0)
							sectionsValue.Get(index).setBaselineFunctions(table, funcs);
                    }
				}  // loop over segments
                // Now we set the baselines for the columns that are calculated using functions
                while(floatFunctionColumns.Count > 0) {
                    // Must continue looping because evaluating one baseline may require 
                    // evaluating another baseline.
                    bool noProgress = true; // Keeps track of evaluation--if we run through the loop without being able to
                    // evalue any functions, we have circular dependency or some other problem.
                    for(int i=0; i < floatFunctionColumns.Count; i++) {
                        TableInfoDistiller.ColumnInfo colInfo = floatFunctionColumns[i];
                        FunctionalColumn fColumn = table.getFunctionColumn(colInfo.name);
                        IBaselineAwareColumn bColumn = (IBaselineAwareColumn)fColumn;
                        // A null result means this column cannot be computed yet and stays in the
                        // list for the next pass. A non-null array is indexed by section, so it
                        // must have an entry for every section; null entries leave that section
                        // alone.
                        BaselineFunction [] baselineFunctions = bColumn.calculateBaselineFunctions(colInfo.name);
                        if(baselineFunctions != null) {                                
                            for(int j=0; j < sectionsValue.getNumSections(); j++) {
                                if(baselineFunctions[j] != null) {
                                    TableSection section = sectionsValue.Get(j);
                                    section.addBaselineFunction(table, baselineFunctions[j]);
                                }
                            }
                            // Stepping i back after RemoveAt keeps the next column, which has just
                            // shifted into slot i, from being skipped.
                            floatFunctionColumns.RemoveAt(i);
                            noProgress = false;
                            --i;
                        }
                    }
                    // This exception is not a DataSetException, so it leaves the method, with the
                    // finally block still releasing the lock.
                    if(noProgress)
                        throw new InvalidOperationException("No baseline calculated by function columns");
                }
			} catch(DataSetException exc) {
				// Data set errors are reported here and do not reach the caller; the baselines set
				// before the error stay in place.
				Unexpected.exception(exc);
			} finally {
				sectionsLock.Unlock();
			}
		}



	}
}
