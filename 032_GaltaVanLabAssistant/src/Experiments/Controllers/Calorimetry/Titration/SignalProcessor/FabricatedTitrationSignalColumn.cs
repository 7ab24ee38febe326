/*
 * Builds a heat flow column in watts. Each entry keeps the measured signal's deviation from a
 * fitted titration model, but the model's own contribution is replaced by a fabricated signal.
 * RetrieveParameters reads the fabricationData sub data set and the injection vector, under a read
 * lock, into a FabParameters snapshot. CommitParameters then hands that snapshot to the analytic
 * simulator and the smooth-bump fabricator and clears the filter caches. CalculateEntry filters
 * the source lazily, subtracts the filtered baseline and the simulated model, and adds the
 * fabricated value for the same time interval.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.LabAssistant.Util.Dynamics;
using GaltaVan.Util;
using System.Linq;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration.SignalProcessor {
	internal class FabricatedTitrationSignalColumn : CachedTableSourceDoubleColumn {
		private static readonly string DefaultKeyRawDataColumn = "rawHeatflow";
		private static readonly string DefaultKeyHeaterColumn = "heater";

		/// <summary>
		/// Two-state linear filter in diagonal form, used to evaluate the filtered baseline
		/// analytically: D holds the two eigenvalues, P is the fourth output of Diagonalize, and
		/// PInvB is the second output multiplied by the input vector B.
		/// </summary>
		private class FilterRCSolution {
			internal readonly double[,] P;
			internal readonly double[] D;
			internal readonly double[,] PInvB;

			internal FilterRCSolution(double[,] p, double[] d, double[,] pInvB) {
				P = p;
				D = d;
				PInvB = pInvB;
			}
		}

		/// <summary>
		/// Output of the first RC stage, kept so incremental filtering can resume from the last
		/// valid entry.
		/// </summary>
		private double[] halfFiltMeasured = new double[0];
		/// <summary>
		/// Final filtered (or copied) measured values, read by index in CalculateEntry; only the
		/// first numValidFiltMeasured entries are valid.
		/// </summary>
		private double[] filtMeasured = new double[0];
		private int numValidFiltMeasured = 0;

		private TitrationSignalAnalyticSimulator filtSim = new TitrationSignalAnalyticSimulator();
		private TitrationSignalSmoothBumpFabricator filtFabricator = new TitrationSignalSmoothBumpFabricator();

		/// <summary>
		/// Snapshot of fabrication settings read by RetrieveParameters, so the active calculation
		/// does not read the live data set. m_ooHalfTauFilter is 2/tau, the rate of each of the two
		/// RC stages.
		/// </summary>
		private class FabParameters : SuperParameters {
			internal string keyHeaterColumn;

			internal double m_tauFilter;
			internal double m_ooHalfTauFilter;
			internal double m_smearWidth;
			internal bool m_useBumpFilter;

			internal bool m_isBaselineFinal;
			internal FilterRCSolution m_filterBaselineSolution;

			internal TitrationHeatflowSet m_heatflowSet;
			internal TitrationModelParameterSet m_model;
			internal InjectionInterval[] m_injectionIntervals;

			internal FabParameters(IParameters baseParameters)
				: base(baseParameters) {
			}
		}

		private FabParameters m_activePars;

		/// <summary>
		/// fabData is stored under "fabricationData" and the heater key under "keyHeater". The
		/// injection vector is added only when it is non-null, so later lookups of "injections" may
		/// find nothing.
		/// </summary>
		public FabricatedTitrationSignalColumn(TableValue source, string keyRawDataColumn, string keyHeaterColumn, DataSet fabData, VectorValue injectionVector) 
			: base(source, keyRawDataColumn) {
			DataSet subData = getSubclassData();
			subData.addValue(fabData, "fabricationData");

			subData.setString("keyHeater", keyHeaterColumn);

			if(injectionVector != null) {
				subData.addValue(injectionVector, "injections");
			}
		}

		public FabricatedTitrationSignalColumn(TableValue source, DataSet fabData, VectorValue injectionVector) 
			: this(source, DefaultKeyRawDataColumn, null, fabData, injectionVector) {
		}

		public FabricatedTitrationSignalColumn(DataSet data) : base(data) {
		}

		private FabricatedTitrationSignalColumn(FabricatedTitrationSignalColumn src)
			: base(src) {
		}

		/// <summary>
		/// Declares the column as heat flow in W before the expected noise is transferred.
		/// </summary>
		protected override void InitializeTable() {
			base.InitializeTable();

			SetColumnUnit("W");
			SetColumnQuantity("Heat flow");

			TransferExpectedNoise();
		}

		private bool m_trapezIntegration = true;
		public bool TrapezIntegration {
			get { return m_trapezIntegration; }
			set {
				m_trapezIntegration = value;
			}
		}

		internal VectorValue InjectionVector {
			get {
				return (VectorValue)this.SubClassData.getValueWeak("injections");
			}
			// Replaces or adds the stored vector only when it differs from the current one, and
			// only then queues a new parameter retrieval.
			set {
				DataSet subData = SubClassData;

				if(subData.getValueWeak("injections") != value) {
					if(subData.exists("injections")) {
						subData.replaceValue(value, "injections");
					} else {
						subData.addValue(value, "injections");
					}
					QueueParameterRetrieval();
				}
			}
		}

		public DataSet ModelData {
			get {
				DataSet subData = getSubclassData();
				// Reads the nested path fabricationData.fitParameters, the same data set
				// RetrieveParameters turns into the model and heatflow set.
				return subData.getDataSet("fabricationData.fitParameters");
			}
		}

		internal double FilterTimeConstant {
			get {
				var subData = getSubclassData();
				var fabData = subData.getDataSet("fabricationData");
				return fabData.getRawFloat("tauFilter");
			}
			// This setter and the ones below write into the fabrication data set that Init
			// registers with AddMonitoredChildValue; unlike InjectionVector, they do not call
			// QueueParameterRetrieval themselves.
			set {
				var subData = getSubclassData();
				var fabData = subData.getDataSet("fabricationData");
				fabData.setFloat("tauFilter", value);
			}
		}

		internal double SmearWidth {
			get {
				var subData = getSubclassData();
				var fabData = subData.getDataSet("fabricationData");
				return fabData.getRawFloat("smearWidth");
			}
			set {
				var subData = getSubclassData();
				var fabData = subData.getDataSet("fabricationData");
				fabData.setFloat("smearWidth", value);
			}
		}

		internal bool IsBaselineFinal {
			get {
				var subData = getSubclassData();
				var fabData = subData.getDataSet("fabricationData");
				return fabData.getRawBoolean("isBaselineFinal");
			}
			set {
				var subData = getSubclassData();
				var fabData = subData.getDataSet("fabricationData");
				fabData.setBoolean("isBaselineFinal", value);
			}
		}

		internal bool UseBumpFilter {
			get {
				var subData = getSubclassData();
				var fabData = subData.getDataSet("fabricationData");
				return fabData.getRawBoolean("useBumpFilter");
			}
			set {
				var subData = getSubclassData();
				var fabData = subData.getDataSet("fabricationData");
				fabData.setBoolean("useBumpFilter", value);
			}
		}

		protected override void Init() {
			base.Init();

			DataSet subData = getSubclassData();

			using(subData.Lock(LockType.READ)) {
				DataSet fabData = subData.getDataSet("fabricationData");

				// The fabrication data set is registered as a monitored child while the read lock
				// is held.
				AddMonitoredChildValue(fabData);
			}
		}

		private double[] tmpBaselineVec = new double[2];
		private NetMatrixUtilities netMatrixInstance = new NetMatrixUtilities();
		/// <summary>
		/// Builds two cascaded first-order stages: state 0 follows the input at rate a1/tau and
		/// state 1 follows state 0 at rate a2/tau. The rates differ, so the eigenvalues -a1/tau and
		/// -a2/tau are distinct and the matrix is diagonalizable; with equal rates it would not be.
		/// Returns null when Diagonalize reports failure.
		/// </summary>
		private FilterRCSolution SolveBaselineFilter(BaselineParameterSet baseline, double tauFilter) {
			double[,] matF = new double[2,2];
			double[,] matB = new double[2,1];

			double a1 = 2.02;
			double a2 = 2.0;
			matF[0,0] = -a1 / tauFilter;
			matB[0,0] = +a1 / tauFilter;
			matF[1,1] = -a2 / tauFilter;
			matF[1,0] = +a2 / tauFilter;

			double[,] matP = new double[2,2];
			double[] vecD = new double[2];
			double[,] matX = new double[2,2];
			bool diagOK = netMatrixInstance.Diagonalize(matF, matP, vecD, matX);
			if(!diagOK) {
				return null;
			}

			double[,] matPInvB = new double[2,1];
			NetMatrixUtilities.Multiply(matP, matB, matPInvB);

			var rv = new FilterRCSolution(matX, vecD, matPInvB);
			return rv;
		}

		protected override IParameters RetrieveParameters() {
			IParameters inputPars = base.RetrieveParameters();
			var outPars = new FabParameters(inputPars);

			var subData = getSubclassData();

			VectorValue injValues = (VectorValue)subData.getValueWeak("injections");
			SetMonitoredChildValue("injections", injValues);

			if(subData.exists("keyHeater")) {
				outPars.keyHeaterColumn = subData.getString("keyHeater");
			}

			DataSet fabData = subData.getDataSet("fabricationData");
			using(fabData.Lock(LockType.READ)) {
				outPars.m_tauFilter = fabData.getRawFloat("tauFilter");
				// A tau of 0 makes this infinite, but FilterSource then copies the source instead
				// of RC filtering, so the value is not used.
				outPars.m_ooHalfTauFilter = 2.0 / outPars.m_tauFilter;

				outPars.m_smearWidth = fabData.getRawFloat("smearWidth");
				outPars.m_useBumpFilter = fabData.getRawBoolean("useBumpFilter");
				outPars.m_isBaselineFinal = fabData.getRawBoolean("isBaselineFinal");

				DataSet fitParamData = fabData.getDataSet("fitParameters");
				outPars.m_heatflowSet = TitrationModelParameterSet.GetReactionHeatflowSet(fitParamData);

				var sim = TitrationModelParameterSet.FromDataSet(fitParamData);
				outPars.m_model = sim;

				// Without a fitted baseline there is nothing to subtract before filtering, so the
				// final-baseline path, which reads the baseline without a null check, is switched
				// off.
				if(sim.Baseline == null) {
					outPars.m_isBaselineFinal = false;
				}

				outPars.m_filterBaselineSolution = SolveBaselineFilter(sim.Baseline, outPars.m_tauFilter);
			}

			outPars.m_injectionIntervals = InjectionInterval.ArrayFromVectorValue(injValues);
			return outPars;
		}

		protected override void CommitParameters(IParameters parameters) {
			FabParameters fabParameters = (FabParameters)parameters;

			// The base class receives only its own sub-parameters; the full snapshot becomes
			// m_activePars for the filter and evaluation methods.
			base.CommitParameters(fabParameters.SubParameters);
			m_activePars = fabParameters;

			filtSim.SpecifyModel(fabParameters.m_model);
			// On the bump-filter path, UpdateBumpFilteredP_sim smooths the simulated values
			// afterwards with IntegralSmoothBumpFilter, so the simulator gets zero here; otherwise
			// it is given tau.
			filtSim.FilterTimeConstant = fabParameters.m_useBumpFilter ? 0.0 : fabParameters.m_tauFilter;

			filtFabricator.SpecifyReactionHeatflowSet(fabParameters.m_heatflowSet);
			filtFabricator.BumpWidth = fabParameters.m_smearWidth;

			filtSim.SpecifyInjections(fabParameters.m_injectionIntervals);
			filtFabricator.SpecifyInjections(fabParameters.m_injectionIntervals);

			// Resetting the valid count and the bump cache forces the next CalculateEntry to
			// refilter the source and resimulate with the new parameters.
			numValidFiltMeasured = 0;
			isBumpFilteredP_simValid = false;
		}

		/// <summary>
		/// Used when tau is not positive. It copies only entries beyond numValidFiltMeasured, so
		/// repeated calls extend the buffer incrementally.
		/// </summary>
		private void CopySource(IDoubleVector timeVector, IDoubleVector sourceVector) {
			int capacity = sourceVector.Capacity;
			if(filtMeasured.Length != capacity) {
				filtMeasured = MemUtilities.realloc(filtMeasured, capacity);
			}

			int count = sourceVector.Count;
			while(numValidFiltMeasured < count) {
				filtMeasured[numValidFiltMeasured] = sourceVector[numValidFiltMeasured];
				numValidFiltMeasured++;
			}
		}
		
		private void RCFilterSource(IDoubleVector timeVector, IDoubleVector sourceVector)  {
			int capacity = sourceVector.Capacity;
			int count = sourceVector.Count;

			double tau = m_activePars.m_tauFilter;
			BaselineParameterSet baseline = m_activePars.m_model.Baseline;

			// With a final baseline, the linear baseline is subtracted before filtering and the
			// whole vector is refiltered from zero on each call, so EvaluateP_residualBaseline
			// returns 0 for this path.
			if(m_activePars.m_isBaselineFinal) {
				if(filtMeasured.Length != capacity) {
					filtMeasured = MemUtilities.realloc(filtMeasured, capacity);
				}

				TwinRCFilter onePole = new TwinRCFilter(tau);
				onePole.Set(0.0);
				double origTime = baseline.TimeOrigin;
				double dPdt = baseline.DPDt;
				double p0 = baseline.P0;

				for(int indexEntry = 0; indexEntry < count; indexEntry++) {
					double entry = sourceVector[indexEntry];
					double entryTime = timeVector[indexEntry];
					double P_base = p0 + dPdt * (entryTime - origTime);
					double P_resid = entry - P_base;

					double filtSample = onePole.filterAbsolute(P_resid, entryTime);
					filtMeasured[indexEntry] = filtSample;
				}

				numValidFiltMeasured = count;
				return;
			}

			if(halfFiltMeasured.Length != capacity) {
				halfFiltMeasured = MemUtilities.realloc(halfFiltMeasured, capacity);
				filtMeasured = MemUtilities.realloc(filtMeasured, capacity);
			}
			// Nothing has been filtered and the source is empty, so there is no first sample to
			// seed from.
			if(numValidFiltMeasured == 0 && count == 0)
				return;

			double half_old, full_old;
			// A fresh start seeds both stages with the first sample and records it in P_rc_root,
			// which EvaluateP_residualBaseline uses as the filter's starting level.
			if(numValidFiltMeasured == 0 && sourceVector.Count > 0) {
				full_old = half_old = sourceVector[0];
				P_rc_root = full_old;
			} else {
				full_old = filtMeasured[numValidFiltMeasured-1];
				half_old = halfFiltMeasured[numValidFiltMeasured-1];
			}

			double time_old;
			// The first step starts from the previous sample, or else the baseline origin, or else
			// the first sample time, in which case the first dT is 0 and the seed passes through
			// unchanged.
			if(numValidFiltMeasured > 0) {
				time_old = timeVector[numValidFiltMeasured-1];
			} else if(baseline != null) {
				time_old = baseline.TimeOrigin;
			} else {
				time_old = timeVector[0];
			}

			double ooHalfTau = m_activePars.m_ooHalfTauFilter;
			//compute filtered P_resid
			while(numValidFiltMeasured < count) {
				double value_new = sourceVector[numValidFiltMeasured];
				double time_new = timeVector[numValidFiltMeasured];

				double dT = time_new - time_old;
				// Each stage is an exact exponential update over the sample gap. Example: tau 10,
				// dT 1 gives exp(-0.2) of about 0.819, so half_new = 0.819*half_old +
				// 0.181*value_new, and the second stage smooths half_new the same way.
				double eExpT = System.Math.Exp(-dT * ooHalfTau);

				double half_new = half_old * eExpT + value_new * (1 - eExpT);
				double full_new = full_old * eExpT + half_new * (1 - eExpT);
				halfFiltMeasured[numValidFiltMeasured] = half_new;
				filtMeasured[numValidFiltMeasured] = full_new;
				half_old = half_new;
				full_old = full_new;
				time_old = time_new;
				++numValidFiltMeasured;
			}
		}

		/// <summary>
		/// Subtracts the linear baseline (zero when there is none) and then bump-filters the whole
		/// vector, so each call recomputes every entry.
		/// </summary>
		private void BumpFilterSource(IDoubleVector timeVector, IDoubleVector sourceVector) {
			double tau = m_activePars.m_tauFilter;
			BaselineParameterSet baseline = m_activePars.m_model.Baseline;

			double[] timeArray = timeVector.ToArray();
			double[] baselineSubbed = new double[sourceVector.Count];

			{
				double origTime = baseline != null ? baseline.TimeOrigin : 0.0;
				double dPdt = baseline != null ? baseline.DPDt : 0.0;
				double p0 = baseline != null ? baseline.P0 : 0.0;
				for(int indexEntry = 0; indexEntry < baselineSubbed.Length; indexEntry++) {
					double entry = sourceVector[indexEntry];
					double entryTime = timeArray[indexEntry];
					double P_base = p0 + (entryTime - origTime) * dPdt;
					baselineSubbed[indexEntry] = entry - P_base;
				}
			}
			var onePole = new IntegralSmoothBumpFilter(tau, SmoothBumpShift.Positive);
			filtMeasured = onePole.Filter(timeArray, baselineSubbed);
			numValidFiltMeasured = filtMeasured.Length;
		}

		/// <summary>
		/// Selects copying when tau is not positive, otherwise the bump filter or the two-stage RC
		/// filter.
		/// </summary>
		private void FilterSource(IDoubleVector timeVector, IDoubleVector sourceVector) { //computes filter if necessary
			if(m_activePars.m_tauFilter > 0.0) {
				if(m_activePars.m_useBumpFilter) {
					BumpFilterSource(timeVector, sourceVector);
				} else {
					RCFilterSource(timeVector, sourceVector);
				}
			} else {
				CopySource(timeVector, sourceVector);
			}
		}

		private double EvaluateP_residualBaseline(double time) {
			// On both of these paths the baseline was subtracted before filtering, so nothing is
			// left to remove here.
			if(m_activePars.m_useBumpFilter || m_activePars.m_isBaselineFinal) {
				return 0.0;
			}

			var baseline = m_activePars.m_model.Baseline;
			if(baseline == null) {
				return 0.0;
			}

			double tDelt = time - baseline.TimeOrigin;
			// The RC filter starts at P_rc_root, so by linearity only the baseline's offset from
			// that root is filtered and the root is added back at the end.
			double p = 1 * (baseline.P0 - P_rc_root);
			double pDot = baseline.DPDt;

			var sol = m_activePars.m_filterBaselineSolution;

			for(int u = 0; u < 2; u++) {
				double diag = sol.D[u];
				double ooDiag = 1 / diag;
				// Zero-state solution of y' = d*y + p + pDot*t at t = tDelt, i.e. (1/d)[(p +
				// pDot/d)e^(d t) - (p + pDot/d + pDot t)], which is 0 at t = 0. It is scaled by
				// the input weight of mode u.
				double untransVal = ooDiag * ((p + pDot * ooDiag) * System.Math.Exp(diag * tDelt) + -(p + pDot * ooDiag + pDot * tDelt));

				tmpBaselineVec[u] = untransVal * sol.PInvB[u,0];
			}

			// Row 1 of P maps the modal states back to the second stage, the filter output.
			double rv = sol.P[1,0] * tmpBaselineVec[0] + sol.P[1,1] * tmpBaselineVec[1];

			return rv + P_rc_root;
		}

		private bool m_hasHeaterVec = false;
		private double P_rc_root = 0;

		/// <summary>
		/// The flag is set whether or not a heater column was found, so the lookup runs once for
		/// this instance.
		/// </summary>
		private void FetchHeaterVec(IDoubleVector timeVec) {
			if(m_activePars.keyHeaterColumn != null && this.HasSourceVector(m_activePars.keyHeaterColumn)) {
				var heaterRaw = this.GetSourceVector(m_activePars.keyHeaterColumn);
				var hist = new DoubleArrayHistory(timeVec, heaterRaw);
				filtSim.SpecifyHeaterHistory(hist);
			}
			m_hasHeaterVec = true;
		}

		/// <summary>
		/// With trapezoid integration an entry covers the midpoints to its neighbours. Example:
		/// times 0, 2, 6 give entry 1 the interval [1, 4]; entry 0 starts at its own time and the
		/// last entry ends at its own time. Without it, the interval is [t(i-1), t(i)], which has
		/// zero width for entry 0.
		/// </summary>
		private double GetTimeStart(int indexEntry, IDoubleVector timeVector) {
			if(m_trapezIntegration) {
				double time0 = timeVector[indexEntry];
				double time0Before = timeVector[Math.Max(indexEntry-1, 0)];
				return 0.5*(time0 + time0Before);
			} else {
				return timeVector[Math.Max(indexEntry-1, 0)];
			}
		}

		private double GetTimeEnd(int indexEntry, IDoubleVector timeVector) {
			if(m_trapezIntegration) {
				double time0 = timeVector[indexEntry];
				double time0After = timeVector[Math.Min(indexEntry+1, timeVector.Count - 1)];
				return 0.5*(time0 + time0After);
			} else {
				return timeVector[indexEntry];
			}
		}

		private bool isBumpFilteredP_simValid = false;
		private double[] m_bumpFilteredP_sim;
		/// <summary>
		/// Simulates every interval and then applies the same bump filter used on the measured
		/// data, so both sides of the difference in CalculateEntry are smoothed alike.
		/// </summary>
		private void UpdateBumpFilteredP_sim(IDoubleVector timeVector) { //compute bumpFiltered simulation
			if(!m_hasHeaterVec) {
				FetchHeaterVec(timeVector);
			}

			double[] entryArray = new double[timeVector.Count];

			for(int indexEntry = 0; indexEntry<entryArray.Length; indexEntry++) {
				double time0 = GetTimeStart(indexEntry, timeVector);
				double time1 = GetTimeEnd(indexEntry, timeVector);

				entryArray[indexEntry] = filtSim.EvaluateP(time0, time1);
			}

			var bumpFilter = new IntegralSmoothBumpFilter(m_activePars.m_tauFilter, SmoothBumpShift.Positive);
			double[] timeArray = timeVector.ToArray();
			m_bumpFilteredP_sim = bumpFilter.Filter(timeArray, entryArray);
			isBumpFilteredP_simValid = true;
		}

		private double EvaluateP_simulated(int indexEntry, IDoubleVector timeVector) {
			if(!m_hasHeaterVec) {
				FetchHeaterVec(timeVector);
			}
			if(m_activePars.m_useBumpFilter) {
				if(!isBumpFilteredP_simValid || m_bumpFilteredP_sim.Length != timeVector.Count) {
					// The filtered simulation is computed for the whole time vector at once and
					// then read by index. It is reset when parameters are committed or the time
					// vector length changes.
					UpdateBumpFilteredP_sim(timeVector);
				}
				return m_bumpFilteredP_sim[indexEntry];
			}

			// On the RC path the simulator itself was given tau in CommitParameters, so the raw
			// interval value is used.
			double time0 = GetTimeStart(indexEntry, timeVector);
			double time1 = GetTimeEnd(indexEntry, timeVector);
			double power = filtSim.EvaluateP(time0, time1);

			return power;
		}

		protected override double CalculateEntry(int index, IDoubleVector timeVector, IDoubleVector sourceVector) {

			// Filtering is extended only when the requested entry lies beyond the filtered range;
			// an index still beyond the source count yields NaN.
			if(index >= numValidFiltMeasured) {
				FilterSource(timeVector, sourceVector);

				if(index >= sourceVector.Count) {
					return double.NaN;
				}
			}

			double time0 = GetTimeStart(index, timeVector);
			double time1 = GetTimeEnd(index, timeVector);

			double simVal = EvaluateP_simulated(index, timeVector);
			double filtVal = filtMeasured[index];
			// The baseline is evaluated at the midpoint of the entry's interval.
			double baseline = EvaluateP_residualBaseline((time0 + time1) * 0.5);

			double residVal = filtVal - baseline;
			double deltaVal = residVal - simVal;

			double smearedOut = filtFabricator.EvaluateP(time0, time1);

			// Fabricated signal plus residual. Example: filtered 5.0, baseline 1.0 and simulated
			// 3.5 leave 0.5; with a fabricated 2.0 the entry is 2.5.
			double rv = smearedOut + deltaVal;
			return rv;
		}

		/// <summary>
		/// Copies through the private constructor; a DataSetException is reported through
		/// Unexpected.exception and null is returned.
		/// </summary>
		protected override FunctionalColumn cloneMe() {
			try {
				return new FabricatedTitrationSignalColumn(this);
			} catch(DataSetException ex) {
				Unexpected.exception(ex);
				return null;
			}
		}
	}
}
