using System;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

using GaltaVan.LabAssistant.DataSets.BaselineFunctions;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule
{
	/// <summary>
	/// Integrates the source column over time with the trapezoid rule, starting at the time of
	/// marker id 2 and ending at marker id 3, and offers a matching integrated baseline per table
	/// section.
	/// </summary>
	public class AmpouleIntegralDoubleColumn : CachedTableSourceDoubleColumn, IBaselineAwareColumn
	{
		/// <summary>
		/// Scanner shared by RetrieveParameters and GetStartIndex; each use rebinds it with
		/// setVector first.
		/// </summary>
		private IncrementalVectorScanner m_ivs = new IncrementalVectorScanner();
		private VectorValue m_timeMarkers;

		#region Constructors

		public AmpouleIntegralDoubleColumn(TableValue source, string yColumnName,
				VectorValue timeMarkers)
			: base(source, yColumnName)
		{
			// The markers are also stored in the subclass data set so that Init can recover them
			// when the column is rebuilt from a DataSet.
			m_timeMarkers = timeMarkers;
			DataSet data = getSubclassData();
			data.addValue(timeMarkers, "timeMarkers");
		}

		public AmpouleIntegralDoubleColumn(DataSet data)
			: base(data)
		{
		}

		protected AmpouleIntegralDoubleColumn(AmpouleIntegralDoubleColumn src)
			: base(src)
		{
		}
		#endregion
		#region Initialization

		protected override void Init()
		{
			// init base class
			base.Init();

			DataSet data = getSubclassData();
			// Values and monitored children are cleared first, so repeated Init calls do not
			// register the time markers twice.
			using (data.Lock(LockType.READ)) {
				// remove all values, so we can add them again
				removeAllWriteBlockValues();
				RemoveAllMonitoredChildren();

				// now retrieve
				m_timeMarkers = (VectorValue)data.getValue("timeMarkers");

				AddMonitoredChildValue(m_timeMarkers);
			}
		}

		#endregion

		#region Auxiliary query methods

		/// <summary>
		/// Returns the first marker whose "markerId" equals idEvent, or null when none matches or
		/// timeMarkers is null.
		/// </summary>
		private DataSet GetTimeMarker(VectorValue timeMarkers, int idEvent)
		{
			if (timeMarkers == null)
				return null;
			using (AcquiredLock lck = timeMarkers.Lock(LockType.READ)) {
				for (int i = 0; i < timeMarkers.Count; i++) {
					// A marker that is not a DataSet or has no integer "markerId" throws here and
					// is skipped instead of ending the search.
					try {
						DataSet marker = (DataSet)timeMarkers[i];
						IntegerValue idVal = marker.getValueWeak("markerId") as IntegerValue;
						CInteger idEventValue = idVal.Get();
						if (idEventValue == null)
							continue;
						if (idEventValue.intValue() == idEvent) {
							return marker;
						}
					} catch (Exception) {
					} // weak query of non-existant values
				}
			}
			return null;
		}

		/// <summary>
		/// Null when the marker is missing, has no TimeValue "time", or its time is unset.
		/// </summary>
		private double? GetTimeOfMarker(VectorValue timeMarkers, int idEvent)
		{
			DataSet timeMarker = GetTimeMarker(timeMarkers, idEvent);
			if (timeMarker == null)
				return null;

			TimeValue timeValue = timeMarker.getValueWeak("time") as TimeValue;
			if (timeValue == null)
				return null;

			return timeValue.Get().ToNullable();
		}

		#endregion

		#region DoubleColumn implementation

		protected override IParameters RetrieveParameters()
		{
			IParameters superParams = base.RetrieveParameters();
			BaseParameters baseParams = (BaseParameters)superParams;

			// Figure out the time bounds for the integration
			double? integralStartTime = GetTimeOfMarker(m_timeMarkers, 2);
			double? integralEndTime = GetTimeOfMarker(m_timeMarkers, 3);

			// Figure out also, the integration endpoints as indices
			m_ivs.setVector(baseParams.TimeVector);
			int? integralStartIndex = null;
			if (integralStartTime != null) {
				// Start index is the first sample after the start time, and end index the last
				// sample before the end time; a negative result means none and leaves the index
				// null.
				int idx = m_ivs.findFirstHigher(integralStartTime.Value);
				if (idx >= 0)
					integralStartIndex = idx;
			}

			int? integralEndIndex = null;
			if (integralEndTime != null) {
				int idx = m_ivs.findLastLower(integralEndTime.Value);
				if (idx >= 0)
					integralEndIndex = idx;
			}

			return new IntegralParameters(
				superParams,
				integralStartTime, integralStartIndex,
				integralEndTime, integralEndIndex
			);
		}

		protected override void CommitParameters(IParameters parameters)
		{
			IntegralParameters iParameters = (IntegralParameters)parameters;

			base.CommitParameters(iParameters.SubParameters);

			// the following invalidates the pulse interval
			m_activePars = iParameters;
			// Dropping the running-integral cursor makes the next CalculateEntry restart from the
			// start index under the new bounds.
			m_indexLastValidIntegral = null;
		}

		public string getColumnType()
		{
			return LabAssistantResources.GetDefaultString("heat");
		}

		public string getColumnUnit()
		{
			return "J";
		}

		/// <summary>
		/// Falls back to searching the time vector when no start index was resolved at commit; the
		/// caller has already checked that IntegralStartTime is set.
		/// </summary>
		private int? GetStartIndex(IDoubleVector timeVector)
		{
			int? startIndex = m_activePars.IntegralStartIndex;
			if (startIndex != null)
				return m_activePars.IntegralStartIndex;

			m_ivs.setVector(timeVector);
			int idx = m_ivs.findFirstHigher(m_activePars.IntegralStartTime.Value);
			if (idx < 0)
				return null;

			return idx;
		}

		/// <summary>
		/// Values are accumulated incrementally: m_indexLastValidIntegral and
		/// m_valLastValidIntegral hold the integral up to that index, so forward requests only add
		/// the missing trapezoids.
		/// </summary>
		protected override double CalculateEntry(int index, IDoubleVector timeVector, IDoubleVector sourceVector)
		{
			// assumptions:
			//	parsAreValid (by base class)
			//	index lies in interval of valid indices (by base class)

			// no integration without a start time
			if (m_activePars.IntegralStartTime == null)
				return double.NaN;

			// make sure no integration endpoints are violated
			if (m_activePars.IntegralStartIndex != null && index < m_activePars.IntegralStartIndex)
				return double.NaN;
			if (m_activePars.IntegralEndIndex != null && index > m_activePars.IntegralEndIndex)
				return double.NaN;

			// also test wrt. the underlying time markers in case they move
			double tNow = timeVector[index];
			if (tNow < m_activePars.IntegralStartTime.Value)
				return double.NaN;
			if (m_activePars.IntegralEndTime != null && tNow > m_activePars.IntegralEndTime.Value)
				return double.NaN;

			// first, possibly revalidate the integral boundary
			if (m_indexLastValidIntegral != null && index < m_indexLastValidIntegral.Value) {
				m_indexLastValidIntegral = null;
			}
			if (m_indexLastValidIntegral == null) {
				m_indexLastValidIntegral = GetStartIndex(timeVector);
				if (m_indexLastValidIntegral == null)
					return double.NaN;

				// set up the first valid value
				if (m_indexLastValidIntegral.Value > 0) {
					double tPrev = timeVector[m_indexLastValidIntegral.Value - 1];
					double t0 = timeVector[m_indexLastValidIntegral.Value];

					double sPrev = sourceVector[m_indexLastValidIntegral.Value - 1];
					double s0 = sourceVector[m_indexLastValidIntegral.Value];

					// interpolating correction to exact value
					double sStart = sPrev + (s0 - sPrev) * (m_activePars.IntegralStartTime.Value - tPrev) / (t0 - tPrev);

					// first integration step (this is a suspect source of bias; but, it only matters on the first level)
					m_valLastValidIntegral = (sStart + s0) * 0.5 * (t0 - m_activePars.IntegralStartTime.Value);
				} else {
					// The start sample is the first in the vector, so there is nothing earlier to
					// interpolate from and the integral begins at zero.
					m_valLastValidIntegral = 0;
				}
			}

			// perform integration in the forward direction from m_indexLastValidIntegral
			// until we reach the current index
			for (int i = m_indexLastValidIntegral.Value; i < index; ++i) {
				// store the latest valid integral
				SetCacheEntry(i, m_valLastValidIntegral);

				// perform integration
				double tThis = timeVector[i];
				double tNext = timeVector[i + 1];

				double sThis = sourceVector[i];
				double sNext = sourceVector[i + 1];

				// trapezoid integration
				double stepValue = (sThis + sNext) * 0.5 * (tNext - tThis);

				m_valLastValidIntegral += stepValue;
				++m_indexLastValidIntegral;	// also advance the integration base index
			}

			return m_valLastValidIntegral;
		}

		protected override FunctionalColumn cloneMe()
		{
			try {
				return new AmpouleIntegralDoubleColumn(this);
			} catch (DataSetException ex) {
				// just cannot happen, since we have been initialized
				Unexpected.exception(ex);
				return null;
			}
		}

		#endregion



		/// <summary>
		/// Immutable snapshot of the resolved integration bounds. A null start time disables
		/// integration, and a null end time or index leaves that side open.
		/// </summary>
		private class IntegralParameters : CachedTableSourceDoubleColumn.SuperParameters
		{
			internal readonly double? IntegralStartTime;
			internal readonly int? IntegralStartIndex;
			internal readonly double? IntegralEndTime;
			internal readonly int? IntegralEndIndex;

			internal IntegralParameters(IParameters baseParameters,
					double? integralStartTime, int? integralStartIndex,
					double? integralEndTime, int? integralEndIndex)
				: base(baseParameters)
			{
				this.IntegralStartTime = integralStartTime;
				this.IntegralStartIndex = integralStartIndex;
				this.IntegralEndTime = integralEndTime;
				this.IntegralEndIndex = integralEndIndex;
			}
		}

		private IntegralParameters m_activePars;
		private int? m_indexLastValidIntegral;
		private double m_valLastValidIntegral;

		//
		// IBaselineAwareColumn Members
		//

		private BaselineFunction lastSourceFunction;
		private BaselineFunction lastCreatedFunction;

		/// <summary>
		/// Turns a baseline polynomial into its antiderivative, with the integration constant
		/// chosen so the result is zero at the integral start time. Only BaselinePolynom is
		/// handled; other kinds give null. The last source and result are cached by reference.
		/// </summary>
		private BaselineFunction createBaselineFunction(BaselineFunction sourceFn, string ourColumnName)
		{
			if (sourceFn == lastSourceFunction)
				return lastCreatedFunction;

			if (sourceFn is BaselinePolynom) {
				BaselinePolynom poly = (BaselinePolynom)sourceFn;

				int srcDegree = poly.getDegree();
				// Integrating raises the degree by one. For example, c0 + c1*x becomes C + c0*x +
				// c1/2*x^2.
				int ourDegree = srcDegree + 1;
				double[] coeffs = new double[ourDegree + 1];

				double xoffset = poly.getXOffset();

				for (int i = 0; i <= srcDegree; ++i) {
					// the integral coefficients
					coeffs[i + 1] = poly.getCoefficient(i) / (i + 1);
				}


				// -calculate the value at integral start time
				double t0 = 0;
				if (m_activePars.IntegralStartTime != null) {
					t0 = m_activePars.IntegralStartTime.Value - xoffset;
				}
				
				double t0i = 0;
				double t0p = 1;
				// Evaluates the antiderivative at t0 while coeffs[0] is still 0, so the sum holds
				// only the non-constant terms.
				for (int i = 0; i <= ourDegree; ++i) {
					t0i += coeffs[i] * t0p;
					t0p *= t0;
				}

				// -integration
				//  for x = polynom(x) + const_of_integration, we then set
				//  const such that polynom(x0) will be zero, since the integral
				//  should start at that point, and should be zero there.
				coeffs[0] = -t0i;

				lastCreatedFunction = new BaselinePolynom(ourColumnName, coeffs, xoffset);
				lastSourceFunction = sourceFn;
				return lastCreatedFunction;
			}

			// unrecognized format
			return null;
		}

		public BaselineFunction[] calculateBaselineFunctions(string ourColumnName)
		{
			// Pending parameters are committed first because createBaselineFunction reads
			// m_activePars.
			PollPendingCommit();

			TableValue srcTable = getSource();
			TableSectionsValue sections = TableSectionsValue.getSectionsFromTable(srcTable, false);
			int numSections = sections.getNumSections();

			BaselineFunction[] outFns = new BaselineFunction[numSections];

			// The cache is cleared per call so a function from an earlier call is not handed back
			// for a new source function at the same reference.
			lastSourceFunction = null;
			lastCreatedFunction = null;

			for (int i = 0; i < numSections; ++i) {
				TableSection section = sections.Get(i);
				string srcColumnName = getSourceColumnName();
				BaselineFunction srcFn = section.getBaselineFunction(srcTable, srcColumnName);

				// A section without a source baseline keeps a null entry in the result array.
				if (srcFn != null) {
					BaselineFunction outFn = createBaselineFunction(srcFn, ourColumnName);
					outFns[i] = outFn;
				}
			}

			return outFns;
		}
	}
}
