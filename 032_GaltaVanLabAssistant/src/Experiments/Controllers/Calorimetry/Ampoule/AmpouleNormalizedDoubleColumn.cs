using System;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.DataSets;

using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.ControllerData;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.ControlProgram;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule
{
	/// <summary>
	/// A column that normalizes a source column by dividing it with a sample value.
	/// </summary>
	public class AmpouleNormalizedDoubleColumn : CachedTableSourceDoubleColumn , IBaselineAwareColumn
	{
		#region Internal types

		/// <remarks>
		/// The parameter object holds the normalize value
		/// </remarks>
		private class NormalizeParameters : SuperParameters 
		{
			/// <summary>
			/// Captures the reciprocal of the divide value at parameter retrieval, so entries
			/// computed later use one consistent factor even if the sample value changes meanwhile.
			/// </summary>
			internal NormalizeParameters(IParameters baseParameters, double? multiplier)
				: base(baseParameters) 
			{
				this.Multiplier = multiplier;
			}

            /// <summary>
            /// Null when no divide value is found or it holds no number; entries then become NaN
            /// and no baseline is produced.
            /// </summary>
            internal readonly double? Multiplier;
		}

		#endregion

		#region Instance data

		/// <summary>
		/// Set only in CommitParameters; CalculateEntry reads it without a null check, so entries
		/// must not be calculated before a commit.
		/// </summary>
		private NormalizeParameters m_activePars;

		/// <summary>
		/// Last unit string passed to SetColumnUnit, kept so the unit is only reset when it
		/// actually differs.
		/// </summary>
		private string m_columnUnitStr;

		/// <summary>
		/// Caches info about the last fetched baseline function for performance.
		/// </summary>
		private BaselineFunction m_lastSourceFunction, m_lastCreatedFunction;

		#endregion

		#region Init methods

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="source"></param>
        /// <param name="srcColumnName"></param>
		public AmpouleNormalizedDoubleColumn(TableValue source, String srcColumnName, DataSet normalizeData): base(source, srcColumnName) 
		{
		    // The normalizeData set is stored by reference under the column's subclass data, so
		    // Init and GetDivideValue find it by this name.
		    DataSet columnData = getSubclassData();
			columnData.addValue(normalizeData, "normalizeData");
		}

        /// <summary>
        /// Constructor for reconstruction
        /// </summary>
        /// <param name="ds"></param>
		public AmpouleNormalizedDoubleColumn(DataSet ds): base(ds) 
		{
		}

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="src"></param>
		protected AmpouleNormalizedDoubleColumn(AmpouleNormalizedDoubleColumn src): base(src) 
		{
            
		}

		/// <summary>
		/// We need to make sure that the coulumn has a normalizeData subdata item, that contains the
		/// normalize values.
		/// </summary>
		protected override void Init() 
		{
			// Switch off caching on this column. This makes it way too complicated to prevent
			// it to fetch new values if the divide value is changed at an inconvenient
            // time. We could basically handle any time, except for the case when the divideValue
            // is changed at the same time the original source has changed, e.g. 
			// by a second resample request. We could possibly handle this too if we had a mechanism
			// for stopping update of the cache midway, but not right now.
			UseCache = false;

			base.Init();
			DataSet columnData = getSubclassData();
			using(columnData.Lock(1, UploaderLenience.ThrowIfUploader)) {
				// The path is resolved only once; once "normValuePath" exists, later Init calls
				// keep it as it stands.
				DataSet normalizeData = getSubclassData().getDataSet("normalizeData");

				if(!normalizeData.exists("normValuePath")) {
				    // May remove "divideValue" and return null, in which case the custom value is
				    // used from then on.
				    String normValuePath = TranslateDivideValue(normalizeData);
					normalizeData.setString("normValuePath", normValuePath);
				}
			}
		}

        /// <summary>
        /// Non-normalized parameters for column computation
        /// </summary>
        /// <returns></returns>
        protected override CachedTableSourceDoubleColumn.IParameters RetrieveParameters() 
        {
            CachedTableSourceDoubleColumn.IParameters basePars = base.RetrieveParameters();
            // Also updates the column unit as a side effect, so the unit follows the current
            // divide value each time parameters are fetched.
            double? multiplier = GetAndCalculateMultiplier();
            return new NormalizeParameters(basePars, multiplier);
        }


		/// <summary>
		/// Set new calibration parameters
		/// </summary>
		protected override void CommitParameters(CachedTableSourceDoubleColumn.IParameters parameters) 
		{
			// Only NormalizeParameters produced by RetrieveParameters are expected here; any other
			// type throws an invalid cast.
			NormalizeParameters normPars = (NormalizeParameters) parameters;
			// The base class receives the wrapped parameters, not the wrapper.
			base.CommitParameters(normPars.SubParameters);
			m_activePars = normPars;
		}
		#endregion

		#region Static methods

		/// <summary>
		/// Try to translate the core divide value reference into a string pointer.
		/// The divideValue value on the normalizeData item can point to:<br />
		/// - nothing, in which case we will leave it as the custom value.<br />
		/// - a value that is a property of the sample/mixture mass, in which case we will set 
		///   the normValuePath string.<br/>
		/// - a custom value created for the sole purpose of divideing, in which case we will 
		///   remove the divideValue reference and leave it to the custom value.
		/// </summary>
		private static string TranslateDivideValue(DataSet normalizeData) {
			DataSet sampleInfo = normalizeData.getDataSet("sampleInfo");

			// first check if the normalizeData has a divideValue subdata item pointing at a core value.
			if(!normalizeData.exists("divideValue")) {
				return null;
			}
			ReadOnlyFloatValue divideToValue = 
				(ReadOnlyFloatValue) normalizeData.getValue("divideValue");

			// then check if this divide points to a custom value. Then we have nothing to do.
			FloatValue customDivide = (FloatValue) normalizeData.getValue("customDivideValue");
			// Reference comparison: only the same value object counts, not an equal number.
			if(divideToValue == customDivide) {
				normalizeData.removeValue("divideValue");
				return null;
			}

			// Then check if this divide points to the mass/totmass, the most common option.
			String key = InfoCollectionManager.getActiveValueKey(sampleInfo, "mass");
			// Compared by reference against the currently active mass entry, so a value equal in
			// number but stored elsewhere does not match.
			if(key != null && sampleInfo.getValue(key) == divideToValue) {
				normalizeData.removeValue("divideValue");
				return key;
			}

			// Then try finding it in the component masses. This will not be practical in a single
			// component experiment since it will then always locate it as pointing at the first
			// component even if it actually pointed to another variable.
			VectorValue components = (VectorValue) sampleInfo.getValue("components");
			// The first matching component wins; a "components" value of null would throw here.
			for(int i = 0; i < components.Count; i++) {
				DataSet component = (DataSet) components[i];
				key = InfoCollectionManager.getActiveValueKey(component, "mass");
				if(key != null&& component.getValue(key) == divideToValue) {
					normalizeData.removeValue("divideValue");
					// Builds a relative path such as "components[2].mass" that getValueWeak
					// resolves against sampleInfo later.
					String pointerPath = "components[" + i + "]." + key;
					return pointerPath;
				}
			}
			return null;
		}

		#endregion

		#region Other methods

		public static DataSet createNormalizeData(DataSet sampleInfo, String normValuePath) {

			DataSet ds = new DataSet();
			ds.addValue(sampleInfo, "sampleInfo");
			ds.setString("normValuePath", normValuePath);
			// Starts empty, so until a number is entered the multiplier is null and every entry is
			// NaN.
			ds.setFloat("customDivideValue", null);
			return ds;
		}

		public DataSet getNormalizeData() {
			try {
				return getSubclassData().getDataSet("normalizeData");
			} catch(DataSetException e) {
				Unexpected.exception(e);
			}
			return null;
		}

		/// <summary>
		/// This method returns the value a value that should be divided by the column value to yield
		/// the desired normalized value.
		/// </summary>
		private ReadOnlyFloatValue GetDivideValue() {
			DataSet normalizeData = getSubclassData().getDataSet("normalizeData");
			DataSet sampleInfo = normalizeData.getDataSet("sampleInfo");

			String normValuePath = normalizeData.getString("normValuePath");
			ReadOnlyFloatValue divideValue = null;
			if(normValuePath != null) {
				// A path that no longer resolves, or that points to a non-float value, falls back
				// to the custom value below.
				divideValue = sampleInfo.getValueWeak(normValuePath) as ReadOnlyFloatValue;
			}
			if(divideValue == null) {
				divideValue = (FloatValue) normalizeData.getValue("customDivideValue");
			}

			// Monitoring is rebuilt on every call, so a switch between path and custom value drops
			// the watchers on the previously used value.
			removeAllWriteBlockValues();
			RemoveAllMonitoredChildren();
			AddMonitoredChildValue(normalizeData);
			// Watching the divide value makes an edit to the sample mass or custom value trigger a
			// recalculation of this column.
			AddMonitoredChildValue(divideValue);

			DataSet divideValueInfo = divideValue.getInfo();
			if(divideValueInfo != null) {
				Value active = divideValueInfo.getValueWeak("active");
				// The "active" flag is watched too, since changing which mass is active changes
				// which value the path selects.
				if(active != null) AddMonitoredChildValue(active);
			}
			return divideValue;
		}

		/// <summary>
		/// Calculates the multiplier. It can be used as a normal function, but will also
		/// ensure that the column unit reflects the column entries.
		/// </summary>
		private double? GetAndCalculateMultiplier() 
		{
			ReadOnlyFloatValue divideValue = null;
			try {
				divideValue = GetDivideValue();

				string columnUnitStr = null;
				if(divideValue != null) {

					// Calculate the column unit.
					Unit divideUnit = Unit.Create(divideValue.Unit);
					TableValue sampleTable = getSource();
					Unit sourceColumnUnit = Unit.Create(
						sampleTable.getColumnUnit(getSourceColumnName()));
				
					if(sourceColumnUnit != null) {
						Unit newColumnUnit = null;
						if(divideUnit != null) {
							// Example: source unit W divided by divide unit g gives W/g after
							// simplification.
							newColumnUnit = Unit.DivideUnits(sourceColumnUnit, divideUnit, UnitTransform.Simplify);
						} else {
							// A unitless divide value leaves the source unit unchanged.
							newColumnUnit = sourceColumnUnit;
						}

						if(newColumnUnit != null) {
							columnUnitStr = newColumnUnit.GetSymbolString(true);
						}
					}
				}

				// Only change column unit if it has changed hence we avoid an unlimited recursion
				// with the cache commit process.
				if(!StringUtilities.Equals(columnUnitStr, m_columnUnitStr)) {
					SetColumnUnit(columnUnitStr);
					m_columnUnitStr = columnUnitStr;
				}
			} catch(DataSetException e) {
				Unexpected.exception(e);
			}

			if(divideValue == null) {
				return null;
			}
			double? divisor = divideValue.Get().ToNullable();
			// Stored as the reciprocal so each entry needs a multiplication only: a mass of 0.5 g
			// gives 2.0. A divisor of 0 yields positive infinity rather than null.
			return divisor.HasValue ? (double?) (1d / divisor.Value) : null;
		}

		#endregion

		#region CachedTableSourceDoubleColumn overrides

		protected override double CalculateEntry(int index, IDoubleVector timeVector, IDoubleVector sourceVector) {
            // Uses the committed parameters, not a fresh lookup, so a whole pass uses the same
            // factor.
            double? multiplier = m_activePars.Multiplier;
            if (multiplier == null || !multiplier.HasValue) {
                return Double.NaN;
            }

			return sourceVector[index] * multiplier.Value;
		}

		#endregion

		protected override FunctionalColumn cloneMe()
		{
			try {
				return new AmpouleNormalizedDoubleColumn(this);
			} catch (DataSetException e) {
				Unexpected.exception(e);
				return null;
			}
		}

		#region FunctionalColumn tools 

		private static bool isXColumn(TableValue table, String key) {
			DataType type = table.getColumnType(key);
			return type is TimeValue.TimeType;
		}

        /// <summary>
        /// Creates a baseline function for this column by scaling the source function
        /// with the active multiplier.
        /// </summary>
        /// <param name="sourceFn"></param>
        /// <param name="ourColumnName"></param>
        /// <returns></returns>
        private BaselineFunction CreateBaselineFunction(BaselineFunction sourceFn,
		                                                string ourColumnName) {
            // If we get the same source function as last call we will
            // return our already created function to save time.
			if(sourceFn == m_lastSourceFunction)
				return m_lastCreatedFunction;

            NormalizeParameters p = m_activePars;
			if(p == null)
				return null;

			double? multiplier = p.Multiplier;
			if(!multiplier.HasValue) {
				return null;
			}

			// Only polynomial baselines can be scaled; any other function type yields no baseline
			// for this column.
			if(sourceFn is BaselinePolynom) {
				BaselinePolynom sourcePolynom = (BaselinePolynom) sourceFn;
				int degree = sourcePolynom.getDegree();
				double [] coefficients = new double[degree+1];
				double xOffset = sourcePolynom.getXOffset();
				for(int i = 0; i <= degree; i++) {
					// Scaling every coefficient by the multiplier scales the whole polynomial, so
					// the baseline stays aligned with the normalized data; the x offset is
					// unchanged because time is not normalized.
					coefficients[i] = multiplier.Value * sourcePolynom.getCoefficient(i);
				}

				m_lastCreatedFunction =
					new BaselinePolynom(ourColumnName, coefficients, xOffset);
				m_lastSourceFunction = sourceFn;
				return m_lastCreatedFunction;
			}
			return null;
		}

		/// <summary>
		/// Retreive the baseline functions for the specified column.
		/// </summary>
        /// <param name="ourColumnName"></param>
		/// <returns></returns>
		public BaselineFunction [] calculateBaselineFunctions(String ourColumnName) {
			// Applies any pending parameter commit first, so baselines are scaled with the same
			// multiplier as the entries.
			PollPendingCommit();
			TableValue sampleTable = getSource();
		
			// Retreive the sections holding baseline functions
			TableSectionsValue sections =
				TableSectionsValue.getSectionsFromTable(sampleTable, false);
			int sectionCount = sections.getNumSections();
			// One slot per section; a slot stays null where the section has no source baseline or
			// it cannot be scaled.
			BaselineFunction [] ourBaseLines = new BaselineFunction[sectionCount];
			// Reset so a function cached from an earlier call with a different multiplier is not
			// reused.
			m_lastSourceFunction = null;
			m_lastCreatedFunction = null;
			for(int i = 0; i < sectionCount; i++) {
				TableSection section = sections.Get(i);
				BaselineFunction sourceFn = section.getBaselineFunction(sampleTable,
				                                                        getSourceColumnName());
				// If we have a function define it.
				if(sourceFn != null) {
					BaselineFunction ourFn = CreateBaselineFunction(sourceFn, ourColumnName);
					ourBaseLines[i] = ourFn;
				}
			}

			return ourBaseLines;
		}
		#endregion
	}
}
