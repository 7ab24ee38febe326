/*
 * Drives a bath toward a destination temperature while steering attached heatsinks whose own
 * regulators refused activation, so that they arrive there with the bath. Heatsinks register
 * through AddHeatsink, which returns a listener. Their readings are posted to a sequential worker
 * and folded into a per-heatsink RC filter under the bath regulator's lock, which guards the
 * shared state here. GetTargetTemperature is the periodic entry point: at most once a second it
 * refreshes and sorts the filtered heatsink temperatures and rebuilds a target curve, then returns
 * a full-speed target, no target, or the curve's value and slope clamped to limits. The curve is a
 * polynomial in reversed relative time whose shape coefficients are fitted by least squares from
 * precomputed first-order lag responses. SetDestinationTemperature has to come first, since it
 * sets the destination and the slope limits that everything else uses.
 */
using System;

using System.Collections;

using GaltaVan.LabAssistant.Util;

using GaltaVan.LabAssistant.Util.Filter;

using GaltaVan.Util;
using StdMath = GaltaVan.Util.StdMath;
using TempAndSlopeEx = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.TempAndSlopeEx;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat {

	public class HeatsinkRegulator {
		#region Constants
		internal const double MaxTemperateOvershoot = 4.0;
		/// <summary>
		/// Largest amount, in Celsius, by which the curve start may differ from the last measured
		/// bath temperature in ReThinkCurve; also the smallest tau/span ratio the response table
		/// covers.
		/// </summary>
		private const double MaxRegulationLead = 0.01;
		private const double DiffMargin = 0.6;
		/// <summary>
		/// Ratio between neighbouring response-table entries and the factor by which SelectSpan
		/// grows its trial span; a table index is log(ratio)/log(1.2) plus an offset.
		/// </summary>
		private const double PreCalcLog = 1.2;
		private static readonly double LogPreCalcLog = Math.Log(PreCalcLog);

		/// <summary>
		/// Upper bound in seconds (four hours) for the span SelectSpan returns.
		/// </summary>
		private const double MaxCoaxDuration = 4 * 60 * 60;
		/// <summary>
		/// Two hours, scaled by 0.1 in GetTargetTemperature to size the cone within which coaxing
		/// starts.
		/// </summary>
		private const double CoaxDurationGuideline = 2 * 60 * 60;
		/// <summary>
		/// Fixed extra-duration guess of one hour, reported while active without a curve.
		/// </summary>
		private const double BadGuessCoaxDuration = 60 * 60;
		/// <summary>
		/// SelectSpan multiplies the first span that passes by this, giving slack over the shortest
		/// workable span.
		/// </summary>
		private const double SpanMargin = 1.5;
		/// <summary>
		/// Also used as the relative step of the response simulation, where 0.001 times 1000 steps
		/// covers exactly one span.
		/// </summary>
		private const double BrakingTemperatureDiffThreshold = 0.001; // [Celsius]
		#endregion Constants

		#region FilteredHeatsinkTemp class
		/// <summary>
		/// Per-heatsink listener that smooths incoming readings and, on each query, extrapolates
		/// them toward the estimated bath temperature at the rate set by the heatsink's time
		/// constant.
		/// </summary>
		private class FilteredHeatsinkTemp : GaltaVan.LabAssistant.Devices.Implementations.IHeatsinkListener {
			#region Fields
			HeatsinkRegulator owner;
			double tau;
			AbsTime timeHeatsink;
			double temperatureHeatsink;
			bool hasTemperatureHeatsink;
			/// <summary>
			/// Smoothing time constant is a tenth of the tau passed to the constructor.
			/// </summary>
			TwinRCFilter rcFilter;
			/// <summary>
			/// Time of the previous GetFilteredTemperature call, used to advance the filter by the
			/// elapsed interval.
			/// </summary>
			AbsTime timeLastFilter;
			bool hasTimeLastFilter;
			private EventHandler heatsinkTempHandler;
			#endregion Fields
			#region Constructor
			internal FilteredHeatsinkTemp(HeatsinkRegulator owner, double tau) {
				this.owner = owner;
				this.tau = tau;
				rcFilter = new TwinRCFilter(tau / 10);
				this.heatsinkTempHandler = new EventHandler(InputHeatsinkTemp_Work);
			}
			#endregion Constructor

			/// <summary>
			/// Runs on the sequential worker rather than the device's callback thread; the sample
			/// is stored under SyncRoot because GetFilteredTemperature reads it there.
			/// </summary>
			private void InputHeatsinkTemp_Work(object sender, System.EventArgs e) {
				SingleDataEventArgs eventArgs = (SingleDataEventArgs) e;
				double temperatureHeatsink = eventArgs.Data;
				
				using (TrackedMonitorLock swLock = owner.SyncRoot.Lock()) {
					this.timeHeatsink = eventArgs.Time;
					this.temperatureHeatsink = temperatureHeatsink;
					hasTemperatureHeatsink = true;
					// Fast convergence:
					if (!double.IsNaN(temperatureHeatsink)) {
						double temperatureFiltered = rcFilter.Get();
						double diff = Math.Abs(temperatureHeatsink - temperatureFiltered);
						// A jump above 0.1 °C, or an empty filter, reseeds the filter with the raw
						// sample instead of letting it crawl toward a distant value; NaN samples
						// are stored but skip this step.
						if (double.IsNaN(temperatureFiltered) || diff > 0.1) {
							rcFilter.resetFilter();
							rcFilter.filter(temperatureHeatsink, 1);
						}
					}
				}
				
			}
			public void InputHeatsinkTemperature(AbsTime time, double temperatureHeatsink) {
				// Only queues the sample; it reaches the filter later, on the worker thread.
				owner.sequentialWorker.PostJob(heatsinkTempHandler, new SingleDataEventArgs(time, temperatureHeatsink));
				
			}
			internal double Tau {
				get { return tau; }
				set { tau = value; }
			}
			/// <summary>
			/// Called under SyncRoot through Heatsink.UpdateFilteredTemperature, so the bath
			/// estimate and the filter state are read consistently.
			/// </summary>
			internal double GetFilteredTemperature(AbsTime time) {
				// Has to be updated at all time if we should be able to switch between
				// the three regulation methods.

				double temperatureBath = owner.EstimateBathTemperature(time);

				// Returns NaN until a sample has arrived and seeded the filter; timeLastFilter is
				// not stamped in that case.
				if (!hasTemperatureHeatsink || double.IsNaN(rcFilter.Get())) {
					return double.NaN;
				}

				// Rate of first-order drift toward the bath in °C per second: bath 25, filtered 24
				// and tau 100 give 0.01.
				double diffHeatsinkBathOverTau = (temperatureBath - rcFilter.Get()) / tau;

				// Extrapolates the last raw sample to the query time; continuing the example, a
				// 24.1 reading taken 5 s earlier becomes 24.15.
				double currentTemperatureHeatsink = temperatureHeatsink
					+ diffHeatsinkBathOverTau * (time.ToDouble() - timeHeatsink.ToDouble());

				// Shift and advance by time
				double deltaTime = 0;
				// The filter state is moved by the same drift over the interval since the previous
				// query, keeping it aligned with the extrapolated input; the first query neither
				// shifts nor advances it.
				if (hasTimeLastFilter) {
					deltaTime = time.ToDouble() - timeLastFilter.ToDouble();
					rcFilter.shift(deltaTime * diffHeatsinkBathOverTau);
				}
				timeLastFilter = time;
				hasTimeLastFilter = true;

				double filteredHeatsinkTemp = rcFilter.filter(currentTemperatureHeatsink, deltaTime);
				return filteredHeatsinkTemp;
			}
		}
		#endregion FilteredHeatsinkTemp class

		#region Heatsink class
		/// <summary>
		/// Pairs a device with its filter and records whether it needs coaxing: coaxing is wanted
		/// only when the device's own regulator refused activation, and acted on only if the device
		/// allows coaxing.
		/// </summary>
		private class Heatsink {
			#region Fields
			GaltaVan.LabAssistant.Devices.Implementations.IHeatsink heatsink;
			FilteredHeatsinkTemp filtHeatsinkTemp;
			GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters.HeatsinkId id;
			bool wantCoaxing;
			/// <summary>
			/// Filtered temperature from the last UpdateFilteredTemperature; NaN until readings
			/// arrive. It is the key for sorting and for every pick.
			/// </summary>
			double tempLastUpdate;
			#endregion Fields
			#region Constructor
			internal Heatsink(GaltaVan.LabAssistant.Devices.Implementations.IHeatsink heatsink, FilteredHeatsinkTemp filtHeatsinkTemp) {
				this.heatsink = heatsink;
				this.filtHeatsinkTemp = filtHeatsinkTemp;
				this.id = heatsink.Id;
			}
			#endregion Constructor
			#region Properties
			internal GaltaVan.LabAssistant.Devices.Implementations.IHeatsink AddedHeatsink {
				get { return heatsink; }
			}
			internal FilteredHeatsinkTemp FilteredHeatsinkTemp {
				get { return filtHeatsinkTemp; }
			}
			internal GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters.HeatsinkId Id {
				get { return id; }
			}
			#endregion Properties
			#region Methods
			/// <summary>
			/// A false result from the device marks this heatsink for coaxing; true clears the
			/// mark.
			/// </summary>
			internal void ActivateRegulator() {
				bool ok = heatsink.ActivateRegulator();
				wantCoaxing = !ok;
			}
			internal void ResetActivate() {
				wantCoaxing = false;
			}
			internal bool AllowsCoaxing {
				get { 
					return heatsink.AllowsCoaxing; }
			}
			internal bool CoaxMe {
				get { return AllowsCoaxing && wantCoaxing; }
			}
			internal bool HasRegulator {
				get { return heatsink.HasRegulator; }
			}
			internal double Tau {
				get { return filtHeatsinkTemp.Tau; }
			}
			/// <summary>
			/// Refreshes tau from the device first, so both the extrapolation rate and the fit's
			/// tau/span use the current value.
			/// </summary>
			internal void UpdateFilteredTemperature(AbsTime time) {
				double tau = heatsink.GetTau(time);

				filtHeatsinkTemp.Tau = tau;
				tempLastUpdate = filtHeatsinkTemp.GetFilteredTemperature(time);
			}
			internal double TemperatureLastUpdate {
				get { return tempLastUpdate; }
			}
			#endregion Methods
		}
		#endregion Heatsink class

		#region PolyFilter class
		/// <summary>
		/// Holds one shape polynomial of relative time and a table of where a first-order follower
		/// ends after tracking that shape over a whole span, as a function of tau/span;
		/// CalculateCurve uses these values as least-squares columns.
		/// </summary>
		private class PolyFilter {
			#region Constants
			private const int NumericSteps = 1000;
			#endregion Constants

			/// <summary>
			/// Coefficients by ascending power of relative time r, which runs from 1 at curve start
			/// to 0 at its end.
			/// </summary>
			double[] polynom;
			/// <summary>
			/// Table index at which tau/span equals 1; entry i holds the response for tau/span =
			/// 1.2^(i - indexTauOne).
			/// </summary>
			int indexTauOne;
			double[] dT1dCTable;
			
			#region Constructor
			internal PolyFilter(double[] polynom) {
				this.polynom = (double[]) polynom.Clone();
				Precalculate();
			}
			#endregion Constructor

			#region Properties
			internal double[] Polynomial {
				get { return polynom; }
			}
			#endregion Properties

			#region Methods
			/// <summary>
			/// Looks the response up on the logarithmic table. Example: tau/span 1 gives index 25
			/// exactly and returns that entry; 1.1 gives about 25.52 and blends entries 25 and 26
			/// by 0.52.
			/// </summary>
			public double CalculateDT1DC(double tauOverSpan) {
				double tableDouble = Math.Log(tauOverSpan) / LogPreCalcLog + indexTauOne;
				int indexLow = (int) Math.Floor(tableDouble);
				// Below the first entry (tau/span under about 0.0105) the value falls linearly to
				// 0 at tau/span 0, that is table[0] times tauOverSpan divided by the first entry's
				// ratio.
				if (indexLow < 0) {
					// Steep fall
					double y0 = dT1dCTable[0];
					double x0 = 0;
					double x1 = Math.Exp(-indexTauOne*LogPreCalcLog);
					double y1 = 0;
					double result = y1 + (y0 - y1) * (tauOverSpan - x0) / (x1 - x0);
					return result;
				}

				// Above the last entry the response is held at its last value.
				if (indexLow + 1 >= dT1dCTable.Length) {
					// Clamp to constant
					return dT1dCTable[dT1dCTable.Length - 1];
				}

				// Interpolate between table values
				double lerp = tableDouble - indexLow;
				
				double valueLow = dT1dCTable[indexLow];
				double valueHigh = dT1dCTable[indexLow + 1];
				double resultAligned = valueLow + (valueHigh - valueLow) * lerp;

				return resultAligned;
			}
			private double EvalPolynom(double t) {
				return HeatsinkRegulator.EvalPolynom(polynom, t);
			}
			private double EulerNumCalcDT1DC(double tauOverSpan) {
				double timeDone = 0;
				double stepTime = BrakingTemperatureDiffThreshold;
				int steps = NumericSteps;
				while (--steps >= 0) {
					double timeRelative = (double) steps / NumericSteps;

					double tempDst = EvalPolynom(timeRelative);
					double diff = tempDst - timeDone;
					double velo = diff / tauOverSpan;
					timeDone += velo * stepTime;
				}
				return timeDone;
			}
			/// <summary>
			/// Simulates a follower obeying y' = (p - y)/tau, with time and tau in span units, from
			/// y = 0 while r steps from 1 down to 0. Each step treats p as a ramp and applies the
			/// exact ramp solution, with decay factor exp(-step/tau). The follower's end value is
			/// returned. It is linear in the polynomial, so a fitted coefficient scales the table
			/// entry directly.
			/// </summary>
			private double NumCalcDT1DC(double tauOverSpan) {
				double timeDone = 0;
				double stepTime = BrakingTemperatureDiffThreshold;
				// Input starts from 0, so for a polynomial with p(1) = 1, such as the line, the
				// first step ramps from 0 to p(0.999) within that one step.
				double tempDstLast = 0;

				double multipleLast = Math.Exp(-stepTime / tauOverSpan);

				int steps = NumericSteps;
				while (--steps >= 0) {
					double prevAlpha = (steps + 1) / (double) NumericSteps;
					double currAlpha = (steps) / (double) NumericSteps;

					double tempDst = EvalPolynom(currAlpha);

					double tempStartStep = tempDstLast;
					double tempDstStep = tempDst;

					double velo = (tempDstStep - tempDstLast) / stepTime;

					// Under a ramp the steady solution lags the input by slope times tau; both
					// ends of the step get that lag.
					double startGoalDiff = - velo * tauOverSpan;
					double startTarget = tempStartStep + startGoalDiff;
					double endTarget = tempDst + startGoalDiff;

					double diffSolutions = startTarget - timeDone;
					// The start's distance from the steady solution decays over the step and is
					// kept, with sign, at the end target.
					double diffSolutionsEnd = multipleLast * diffSolutions;
					double diffEndSolutions = endTarget - diffSolutionsEnd;

					timeDone = diffEndSolutions;
					tempDstLast = tempDst;
				}
				return timeDone;
			}
			/// <summary>
			/// With tauMin 0.01 and ratio 1.2, indexTauOne is round(25.26) = 25, and the table
			/// holds (int)(50.52 + 25) = 75 entries covering tau/span from about 0.0105 to about
			/// 7600.
			/// </summary>
			private void Precalculate() {

				double tauMin = MaxRegulationLead;
				double tauMax = 10000;

				indexTauOne = (int) Math.Round(Math.Log(1 / tauMin) / LogPreCalcLog);
				int indexMax = (int) (Math.Log(tauMax) / LogPreCalcLog + indexTauOne);

				dT1dCTable = new double[indexMax];
				for (int index = 0; index < dT1dCTable.Length; index++) {
					double tauOverSpan = Math.Exp((index - indexTauOne) * LogPreCalcLog);
					double methodClassicVelocity = NumCalcDT1DC(tauOverSpan);
					dT1dCTable[index] = methodClassicVelocity;
				}

				double testTau = 2.2;
				
				NumCalcDT1DC(testTau);
				CalculateDT1DC(testTau);
				EulerNumCalcDT1DC(testTau);

				Console.WriteLine("lkdsfsdf");
				

			}

			#endregion Methods

		}
		#endregion PolyFilter class

		#region HeatsinkRegulator
		BathSupervisorServer server;
		/// <summary>
		/// Only entries 2 and 3 carry non-zero shapes, r - r^2 and r - r^3; CalculateCurve reads
		/// polyFilters[index + 2].
		/// </summary>
		PolyFilter[] polyFilters;
		/// <summary>
		/// Response of the straight line p(r) = r, which carries the move from the start
		/// temperature to the destination.
		/// </summary>
		PolyFilter lineFilter;
		// Protected by SyncRoot
		bool isActive;
		
		/// <summary>
		/// Set by GetTargetTemperature when it returns the full-speed target;
		/// ApproximateTimeTillDone reads it.
		/// </summary>
		bool isGoingFullSpeed;
		/// <summary>
		/// Last measured bath temperature from InputActualBathTemperature; meaningful only once
		/// hasActualTemperature is set.
		/// </summary>
		double lastActualTemperature;
		bool hasActualTemperature;
		double currentDstTemperature;
		/// <summary>
		/// Allowed rate of change in °C per second, From at or below 0 and To at or above 0,
		/// derived by FetchValidDiffRange when the destination is set.
		/// </summary>
		Range validDiffRange;
		/// <summary>
		/// Active target curve; null means the next rethink picks a fresh span through SelectSpan.
		/// </summary>
		Curve currentCurve;

		bool allowMultiCoaxing = true;

		/// <summary>
		/// Both start at time zero, so the first GetTargetTemperature call refreshes and rethinks
		/// at once.
		/// </summary>
		AbsTime timeLastBubble = AbsTime.FromDouble(0);
		AbsTime timeLastThink = AbsTime.FromDouble(0);
		
		/// <summary>
		/// heatsinks keeps registration order and heatsinksById maps device ids;
		/// heatsinksByTemperature is reset to registration order on every add or remove and sorted
		/// ascending by BubbleUpdateHeatsinkSort.
		/// </summary>
		ArrayList heatsinks = new ArrayList();
		Hashtable heatsinksById = new Hashtable();
		Heatsink[] heatsinksByTemperature = new Heatsink[0];

		/// <summary>
		/// Delivers heatsink readings off the callers' threads; started by the constructor.
		/// </summary>
		SequentialWorker sequentialWorker = new SequentialWorker();

		/// <summary>
		/// Builds the shape filters, each precomputing a 75-entry response table, then starts the
		/// worker.
		/// </summary>
		public HeatsinkRegulator(BathSupervisorServer server) {
			this.server = server;

			polyFilters = new PolyFilter[4];
			for (int index = 0; index < polyFilters.Length; index++) {
				double[] vector = new double[index + 1];
				if (index > 1) {
					vector[index] = -1;
					vector[1] = 1;
				}
				polyFilters[index] = new PolyFilter(vector);
			}
			double[] lineVector = new double[2];
			lineVector[1] = 1;
			lineFilter = new PolyFilter(lineVector);

			this.sequentialWorker.Start(System.Threading.ThreadPriority.Normal, true,
				"HeatsinkRegulator marshaller");
		}
		internal bool AllowMultiCoaxing {
			get { return allowMultiCoaxing; }
			set { allowMultiCoaxing = value; }
		}
		/// <summary>
		/// True only while active with a curve in place; full-speed and uncoaxed phases report
		/// false.
		/// </summary>
		internal bool IsActivelyCoaxing {
			get {
				if (!isActive) {
					return false;
				}
				return currentCurve != null;
			}
		}
		#region SyncRoot
		/// <summary>
		/// Taken from the bath regulator, so this class and that regulator serialize on one
		/// monitor.
		/// </summary>
		TrackedMonitor SyncRoot {
			get { return server.AbsoluteBathRegulator.SyncRoot; }
		}
		#endregion SyncRoot
		#region Small Helpers
		/// <summary>
		/// Ordering for the sort that places NaN after every number: a NaN second argument is never
		/// exceeded, and a NaN first argument exceeds everything else.
		/// </summary>
		static bool IsGreater(double temp1, double temp2) {
			if (double.IsNaN(temp2)) {
				return false;
			}
			else if (double.IsNaN(temp1)) {
				return true;
			}
			return temp1 > temp2;
		}
		double DestinationTemperature {
			get { return server.AbsoluteBathRegulator.getFinalTemperature(); }
		}
		void Log(string message) {
		}
		#endregion Small Helpers
		/// <summary>
		/// Refreshes every filtered temperature, then runs an insertion pass into ascending order.
		/// It stamps timeLastBubble, which GetTargetTemperature uses to limit refreshes to once per
		/// second.
		/// </summary>
		void BubbleUpdateHeatsinkSort(AbsTime time) {
			for (int index = 0; index < heatsinksByTemperature.Length; index++) {
				heatsinksByTemperature[index].UpdateFilteredTemperature(time);
			}
			// Bubble sort
			for (int index = 1; index < heatsinksByTemperature.Length; index++) {
				Heatsink savedHeatsink = heatsinksByTemperature[index];
				double savedTemp = savedHeatsink.TemperatureLastUpdate;
				int i = index;
				for (; i > 0 && 
					IsGreater(heatsinksByTemperature[i - 1].TemperatureLastUpdate, savedTemp); i--) {
					heatsinksByTemperature[i] = heatsinksByTemperature[i - 1];
				}
				heatsinksByTemperature[i] = savedHeatsink;
			}

			timeLastBubble = time;
		}
		/// <summary>
		/// Called after every add or remove; the new array stays in registration order until the
		/// next refresh sorts it.
		/// </summary>
		void FlagSortHeatsinks() {
			// A bit too hard coded with IterativeBubbleSort
			heatsinksByTemperature = new Heatsink[heatsinks.Count];
			heatsinks.CopyTo(0, heatsinksByTemperature, 0, heatsinks.Count);
		}
		#region Filtering Functions
		/// <summary>
		/// Each heatsink starts with tau 100 until the first refresh reads the device's tau. The
		/// returned listener is the handle RemoveHeatsink later expects.
		/// </summary>
		internal GaltaVan.LabAssistant.Devices.Implementations.IHeatsinkListener AddHeatsink(GaltaVan.LabAssistant.Devices.Implementations.IHeatsink heatsinkToAdd) {
			FilteredHeatsinkTemp filtHeatsink;
			Heatsink heatsink;

			using (TrackedMonitorLock swLock = SyncRoot.Lock()) {

				filtHeatsink = new FilteredHeatsinkTemp(this, 100);
				heatsink = new Heatsink(heatsinkToAdd, filtHeatsink);
				heatsinks.Add(heatsink);
				heatsinksById.Add(heatsink.Id, heatsink);
				FlagSortHeatsinks();
			}			
			return filtHeatsink;
		}
		internal void RemoveHeatsink(GaltaVan.LabAssistant.Devices.Implementations.IHeatsinkListener heatsinkListener) {
			// Walks the list backwards so RemoveAt does not shift entries not yet visited;
			// matching is by listener reference, so every heatsink using that listener is removed.
			using (TrackedMonitorLock swLock = SyncRoot.Lock()) {
				// Dependency with update rows
				// Remove from Heatsinks array
				for (int index = heatsinks.Count; --index >= 0; ) {
					Heatsink heatsink = (Heatsink) heatsinks[index];
					if (heatsink.FilteredHeatsinkTemp == heatsinkListener) {
						heatsinks.RemoveAt(index);
						heatsinksById.Remove(heatsink.Id);
					}
				}
				FlagSortHeatsinks();
			}
		}
		#endregion Filtering Functions

		/// <summary>
		/// While a curve exists, the bath is assumed to follow it, so the curve's value replaces
		/// the measurement; this feeds both the heatsink extrapolation and the curve start.
		/// </summary>
		double EstimateBathTemperature(AbsTime time) {
			if (currentCurve == null) {
				return server.BathMeasurer.getBathTemperature(time);
			}
			double currTemp = currentCurve.Eval(time);
			return currTemp;
		}

		/// <summary>
		/// Evaluates the sum of polynom[i]*t^i by accumulating powers; an empty array gives 0.
		/// </summary>
		static double EvalPolynom(double[] polynom, double t) {
			double tP = 1;
			double val = 0;
			for (int index = 0; index < polynom.Length; index++) {
				val += polynom[index] * tP;
				tP *= t;
			}
			return val;
		}
		/// <summary>
		/// Derivative with respect to t: the sum of i*polynom[i]*t^(i-1).
		/// </summary>
		static double EvalPolynomDiff(double[] polynom, double t) {
			double tP = 1;
			double val = 0;
			for (int index = 1; index < polynom.Length; index++) {
				val += polynom[index] * tP * index;
				tP *= t;
			}
			return val;
		}

		/// <summary>
		/// Builds one least-squares row per heatsink so that, by superposition, the heatsink's
		/// decayed start offset, its response to the line, and the weighted shape responses add up
		/// to zero offset at curve end. The unknowns are the shape coefficients; nPolynoms above 2
		/// would index past polyFilters.
		/// </summary>
		double[] CalculateCurve(double currTemp, double span, Heatsink[] selectedHeatsinks, int nPolynoms) {

			StdMath.LeastSquareFitter fitter = new StdMath.LeastSquareFitter(nPolynoms);

			double[] heatsinkPolynomA = new double[nPolynoms];
			for (int jj = 0; jj < selectedHeatsinks.Length; jj++ ) {
				
				Heatsink heatsink = selectedHeatsinks[jj];

				double tempHeatsink = heatsink.TemperatureLastUpdate;
				double tauHeatsink = heatsink.Tau;

				double tauOverSpan = (tauHeatsink) / span;
				
				// dt1/dC
				double lineVelocity = lineFilter.CalculateDT1DC(tauOverSpan);

				// End offset contributed by the line part, whose size is currTemp - dst.
				double lineValue = lineVelocity * (currTemp - this.currentDstTemperature);

				// The heatsink output based on its current position
				double polyValueHeatsink = (tempHeatsink - this.currentDstTemperature) * Math.Exp(-1 / tauOverSpan) + this.currentDstTemperature;

				// The difference
				double pdstValueHeatsink = this.currentDstTemperature - polyValueHeatsink;

				// Target for the shape terms, which must cancel the heatsink's undriven offset,
				// decayed by exp(-span/tau), and the line's share. Example: heatsink 26, dst 25,
				// tau 300 and span 900 decay to about 25.0498, so the target is -0.0498 minus
				// lineValue.
				double lineVal = pdstValueHeatsink - lineValue;

				for (int index = 0; index < nPolynoms; index++) {
					PolyFilter filter = polyFilters[index + 2];
					double polyVelocity = filter.CalculateDT1DC(tauOverSpan);

					heatsinkPolynomA[index] = polyVelocity;
				}

				// Tau, floored at 1, is passed to the fitter with each row.
				double maxDiff = tauHeatsink;
				if (maxDiff < 1) {
					maxDiff = 1;
				}

				fitter.addLine(heatsinkPolynomA, lineVal, maxDiff, false);
			}
			// One heatsink with one coefficient, or two with two, gives a square system.
			double[] coeffs = fitter.solve();
			return coeffs;
		}
		/// <summary>
		/// Assembles dst + (currTemp - dst)*r + the sum of c_k*shape_k(r). Each shape is 0 at r = 0
		/// and r = 1, so the curve starts at currTemp and ends at dst whatever the coefficients; a
		/// null fit yields no curve.
		/// </summary>
		Curve CalculateCurve(double currTemp, double span, AbsTime timeDone, double[] coeffs) {
			if (coeffs == null) {
				return null;
			}

			double[] polynom = new double[coeffs.Length + 2];

			// The position of the curve is in this polynom
			polynom[0] = this.currentDstTemperature;

			// The straight line
			// Should have peak = val, ie f'(0) = val so when 1/f'(0) = dT/C = tau/val
			// This is important when only doing a 1 part final approach

			double lineVal = currTemp - this.currentDstTemperature;
			polynom[1] = lineVal;

			for (int index = 0; index < coeffs.Length; index++) {
				double coeff = coeffs[index];
				PolyFilter polyFilter = polyFilters[index + 2];
				double[] vector = polyFilter.Polynomial;
				for (int index2 = 0; index2 < vector.Length; index2++) {
					polynom[index2] += coeff * vector[index2];
				}
			}

			// TimeDone marks r = 0; the curve starts span seconds earlier.
			Curve newCurve = new Curve(timeDone, span, polynom);
			
			return newCurve;
		}

		/// <summary>
		/// Samples the slope at 31 evenly spaced times over the span, endpoints included, and
		/// returns its lowest and highest values.
		/// </summary>
		Range NumCalculateDiffRange(Curve curve) {
			double span = curve.Span;
			double timeDone = curve.TimeDone.ToDouble();

			int steps = 30;
			double minimum = double.PositiveInfinity;
			double maximum = double.NegativeInfinity;

			// Quick numeric minimum/maximum
			for (int index = 0; index <= steps; index++) {
				AbsTime time = AbsTime.FromDouble(timeDone - span + span * index / steps); 
				double val = curve.EvalDiff(time);
				if (val < minimum) {
					minimum = val;
				}
				if (val > maximum) {
					maximum = val;
				}
			}
			return new Range(minimum, maximum);
		}

		/// <summary>
		/// A curve passes only if its sampled slope stays inside validDiffRange; null fails.
		/// </summary>
		bool IsCurveTempered(Curve curve) {
			if (curve == null) {
				return false;
			}
			Range curveDiffRange = NumCalculateDiffRange(curve);
			if (curveDiffRange.From < validDiffRange.From
				|| curveDiffRange.To > validDiffRange.To) {
				return false;
			}
			return true;
		}

		void TestSimulate2(Curve curve, Heatsink heatsink) {
			if (curve == null || heatsink == null) {
				return;
			}
			double tau = heatsink.Tau;
			double span = curve.Span;

			double tauOverSpan = tau / span;

			int steps = 1000;

			double dt = 1.0 / steps;
			
			double tBath = currentDstTemperature;
			double tHeatsink = heatsink.TemperatureLastUpdate;

			int index = steps;
			while (--index >= 0) {
				double alpha = (double) index/steps;

				double p = EvalPolynom(curve.Polynomial, alpha);

				double dpdst = p - tBath;

				double dbath = dpdst / tauOverSpan;

				tBath += dbath * dt;

				// Heatsink

				double dp = p - tHeatsink;

				double dhs = dp / tauOverSpan;

				tHeatsink += dhs * dt;
			}

			double dd = curve.Eval(AbsTime.FromDouble(curve.TimeDone.ToDouble() - span));
			double dd2 = curve.Eval(curve.TimeDone);
			double dd3 = heatsink.TemperatureLastUpdate;
			double e = Math.Exp(-1/tauOverSpan);

			Console.WriteLine("T: " + tHeatsink);
			
		}
		void TestSimulate(Curve curve, Heatsink heatsink) {
			if (curve == null || heatsink == null) {
				return;
			}
			double tau = heatsink.Tau;
			double span = curve.Span;
			int steps = 1000;
			double dt = span / steps;
			double tHeatsink = heatsink.TemperatureLastUpdate;
			for (int index = 0; index < steps; index++) {
				AbsTime time = AbsTime.FromDouble(curve.TimeDone.ToDouble() - span + span * index / steps);
				double temp = curve.Eval(time);
				
				double diff = temp - tHeatsink;
				
				double diffTau = diff / tau;
				tHeatsink += diffTau * dt;
			}

			double dd = curve.Eval(AbsTime.FromDouble(curve.TimeDone.ToDouble() - span));
			double dd2 = curve.Eval(curve.TimeDone);
			
			Console.WriteLine("T: " + tHeatsink);
				
		}

		/// <summary>
		/// Scans the sorted array from the top, so the warmest non-NaN heatsink that wants coaxing
		/// is returned, or null.
		/// </summary>
		Heatsink PickWarmest() {
			for (int index = heatsinksByTemperature.Length; --index >= 0; ) {
				Heatsink heatsink = heatsinksByTemperature[index];
				if (!double.IsNaN(heatsink.TemperatureLastUpdate) 
					&& heatsink.CoaxMe) {

					return heatsink;
				}
			}
			return null;
		}
		/// <summary>
		/// Scans from the bottom, returning the coldest non-NaN heatsink that wants coaxing, or
		/// null.
		/// </summary>
		Heatsink PickColdest() {
			for (int index = 0; index < heatsinksByTemperature.Length; index++) {
				Heatsink heatsink = heatsinksByTemperature[index];
				if (!double.IsNaN(heatsink.TemperatureLastUpdate) 
					&& heatsink.CoaxMe) {

					return heatsink;
				}
			}
			return null;
		}
		/// <summary>
		/// Chooses the coaxable heatsink with the largest tau, the slowest one; a heatsink whose
		/// tau is not above 0 is never chosen.
		/// </summary>
		Heatsink PickSingle() {
			Heatsink resultHeatsink = null;
			double maxTau = 0;
			for(int index = 0; index < heatsinks.Count; index++) {
				Heatsink heatsink = (Heatsink) heatsinks[index];
				if (!double.IsNaN(heatsink.TemperatureLastUpdate)
					&& heatsink.Tau > maxTau && heatsink.CoaxMe) {
					maxTau = heatsink.Tau;
					resultHeatsink = heatsink;
				}
			}

			return resultHeatsink;
		}

		/// <summary>
		/// Clears every wantCoaxing flag, so no heatsink counts as coaxable until ActivateHeatsinks
		/// runs again.
		/// </summary>
		void ResetActivateHeatsinks() {
			using (TrackedMonitorLock swLock = SyncRoot.Lock()) {
				for (int index = 0; index < heatsinks.Count; index++) {
					Heatsink heatsink = (Heatsink) heatsinks[index];
					heatsink.ResetActivate();
				}
			}
		}
		/// <summary>
		/// Tries spans from 15 minutes upward by factors of 1.2 until every coaxable heatsink,
		/// fitted alone, yields a curve whose slope stays within limits, then applies the 1.5
		/// margin. Example: 900 s fails and 1080 s passes, returning 1620 s. With no coaxable
		/// heatsink the first trial passes and 1350 s is returned; if nothing passes before
		/// span*1.5 exceeds four hours, four hours is returned.
		/// </summary>
		double SelectSpan(double currTemp) {
			// The idea is to have a time short enough that all(?) regulators can manage it.

			double span = 15 * 60;
			Heatsink[] heatsinkSingleton = new Heatsink[1];

			do {
				bool valid = true;
				for(int index = 0; index < heatsinks.Count; index++) {
					Heatsink heatsink = (Heatsink) heatsinks[index];
					if (!double.IsNaN(heatsink.TemperatureLastUpdate) && heatsink.CoaxMe) {

						heatsinkSingleton[0] = heatsink;
					
						double[] coeffs = CalculateCurve(currTemp, span, heatsinkSingleton, 1);
					
						// Only the slope range is tested, which depends on the span but not on the
						// end time chosen here.
						Curve curve = CalculateCurve(currTemp, span, AbsTime.FromDouble(timeLastBubble.ToDouble() + span), coeffs);

						if (!IsCurveTempered(curve)) {
							valid = false;
							break;
						}
					}
				}
				if (valid) {
					return span * SpanMargin;
				}
				span *= PreCalcLog;

			} while (span * SpanMargin <= MaxCoaxDuration);

			return MaxCoaxDuration;
		}
		/// <summary>
		/// Returns a new curve, or null to end coaxing. A fresh start gets its span from
		/// SelectSpan; while a curve exists, its end time is kept and only the remaining span is
		/// refitted from the current state.
		/// </summary>
		Curve ReThinkCurve(AbsTime time) {
			if (!isActive) {
				return null;
			}

			double currTemp = EstimateBathTemperature(time);
			if (double.IsNaN(currTemp)) {
				return null;
			}

			if (hasActualTemperature) {
				// Keeps the curve start within 0.01 °C of the last measured bath temperature,
				// since the estimate comes from the old curve while one exists.
				currTemp = DoubleUtilities.clamp(currTemp, 
					lastActualTemperature - MaxRegulationLead,
					lastActualTemperature + MaxRegulationLead);
			}
			

			double span;
			if (currentCurve == null) {
				span = SelectSpan(currTemp);
			}
			else {
				span = currentCurve.TimeDone.ToDouble() - time.ToDouble();
			}

			// Reaching or passing the end time finishes coaxing: deactivate and drop all coaxing
			// flags.
			if (span <= 0) {
				isActive = false;
				ResetActivateHeatsinks();
				return null;
			}

			// Long span can even be 3/2 the shortest regulation time as we will be 3/4 of the way

			if (allowMultiCoaxing) {
				// Pick warmest and coldest which has CoaxMe
				Heatsink heatsinkColdest = PickColdest();
				// With two distinct coaxable heatsinks, both shapes are fitted to the coldest and
				// warmest so they arrive together; the result is kept only if its slope stays
				// within limits, otherwise the single fit below is used.
				Heatsink heatsinkWarmest = PickWarmest();

				if (heatsinkColdest != heatsinkWarmest) {
					Heatsink[] polyCoaxingHeatsinks = new Heatsink[] {
																		 heatsinkColdest,
																		 heatsinkWarmest
																	 };

					double[] coeffs = CalculateCurve(currTemp, span, polyCoaxingHeatsinks, 2);
					Curve curve = CalculateCurve(currTemp, span, AbsTime.FromDouble(time.ToDouble() + span), coeffs);

					if (IsCurveTempered(curve)) {
						return curve;
					}
				}
			}

			Heatsink heatsinkSingle = PickSingle();

			// The fit on the slowest heatsink is accepted without the slope test;
			// GetTargetTemperature clamps its output later.
			if (heatsinkSingle != null) {
				Heatsink[] polyCoaxingHeatsinks = new Heatsink[] {
																	 heatsinkSingle
																 };

				double[] coeffs = CalculateCurve(currTemp, span, polyCoaxingHeatsinks, 1);
				Curve curve = CalculateCurve(currTemp, span, AbsTime.FromDouble(time.ToDouble() + span), coeffs);
				if (curve != null) {
					return curve;
				}
			}
			else {
				// No coaxable heatsink is left; null makes the caller deactivate.
				return null;
			}

			// A failed single fit falls back to a constant at dst, whose degree of 0 makes
			// GetTargetTemperature return no target while staying active.
			return new Curve(time, 1, new double[] {this.currentDstTemperature});
		}

		/// <summary>
		/// Full speed is chosen when the bath is more than 0.001 °C from dst and every coaxable
		/// heatsink lies on the same side of dst as the bath. Without a measurement it returns
		/// true, which the caller turns into no target.
		/// </summary>
		bool ShouldGoFullSpeed() {
			if (!hasActualTemperature) {
				return true;
			}

			if(Math.Abs(lastActualTemperature - currentDstTemperature) < BrakingTemperatureDiffThreshold) {
				return false;
			}

			int switchDirection = (lastActualTemperature < currentDstTemperature) ? -1 : +1;

			for (int index = 0; index < heatsinks.Count; index++) {
				Heatsink heatsink = (Heatsink) heatsinks[index];

				if (!double.IsNaN(heatsink.TemperatureLastUpdate) && heatsink.CoaxMe) {
					double currHsTemp = heatsink.TemperatureLastUpdate;
					int currDirection = (currHsTemp < currentDstTemperature) ? -1 : +1;
					if (currDirection != switchDirection) {
						return false;
					}
				}
			}
			return true;

		}

		/// <summary>
		/// Tests whether the bath is within span*scale seconds of dst at the allowed slope.
		/// Example: bath below dst, To 0.002 °C/s, span 7200 and scale 0.1 give a cone reaching
		/// 1.44 °C below dst. Without a measurement it is false.
		/// </summary>
		bool IsInsideCone(double span, double scale) {
			if (!hasActualTemperature) {
				return false;
			}
			if (lastActualTemperature < currentDstTemperature) {
				double diff = currentDstTemperature - validDiffRange.To * span * scale;
				return lastActualTemperature >= diff;
			}
			else {
				double diff = currentDstTemperature - validDiffRange.From * span * scale;
				return lastActualTemperature <= diff;
			}
		}
		#region Public Methods
		/// <summary>
		/// Order matters: refresh the heatsinks, choose between full speed and waiting outside the
		/// cone before any curve exists, rethink the curve at most once a second, then evaluate and
		/// clamp.
		/// </summary>
		internal TempAndSlopeEx GetTargetTemperature(AbsTime time) {
			using (TrackedMonitorLock swLock = SyncRoot.Lock()) {

				if (time.ToDouble() - timeLastBubble.ToDouble() > 1) {
					BubbleUpdateHeatsinkSort(time);
				}
				
				if (isActive && currentCurve == null && ShouldGoFullSpeed()) {
					if (hasActualTemperature) {
						isGoingFullSpeed = true;
						// Full-speed target is the destination itself with a slope of 1 °C/s
						// pointing toward it.
						double diffVelo = 1;
						return new TempAndSlopeEx(currentDstTemperature, 
							currentDstTemperature > lastActualTemperature ? diffVelo : -diffVelo);
					}
					else {
						isGoingFullSpeed = false;
						return TempAndSlopeEx.Undefined;
					}
				}
				if (isActive && currentCurve == null) {
					// Allow uncoaxed regulation near destination; it is more stable
					// the coaxer will basically slide into position and handle
					// unexpected overshoots.
					isGoingFullSpeed = false;

					// Outside the cone no target is given; once inside, control falls through, and
					// the next rethink creates the first curve.
					if (!IsInsideCone(CoaxDurationGuideline, 0.1)) {
						return TempAndSlopeEx.Undefined;
					}
				}

				isGoingFullSpeed = false;

				// Rethinks even with a curve in place, refitting the remaining span to the latest
				// heatsink temperatures; a null result ends coaxing and clears the flags.
				if (time.ToDouble() - timeLastThink.ToDouble() > 1) {
					currentCurve = ReThinkCurve(time);
					timeLastThink = time;
					if(currentCurve == null) {
						if (isActive) {
							ResetActivateHeatsinks();
						}
						isActive = false;
					}
				}

				if (!isActive) {
					return TempAndSlopeEx.Undefined;
				}

				// The constant fallback curve has degree 0 and produces no target.
				if (currentCurve == null || currentCurve.Degree <= 0) {
					return TempAndSlopeEx.Undefined;
				}

				// Eval current curve
				double targetTemp = currentCurve.Eval(time);
				double targetSlope = currentCurve.EvalDiff(time);

				double duration = currentCurve.TimeDone.ToDouble() - time.ToDouble();
				if (duration < 0) {
					return TempAndSlopeEx.Undefined;
				}

				// Band around dst that the allowed slopes can still close in the remaining time:
				// with dst 25, 600 s left, From -0.002 and To 0.002, it runs from 23.8 to 26.2.
				// Clamping to an edge replaces the slope with that edge's limit.
				double slopeHi = this.currentDstTemperature - duration * validDiffRange.From;
				double slopeLo = this.currentDstTemperature - duration * validDiffRange.To;

				if (targetTemp < slopeLo) {
					targetTemp = slopeLo;
					targetSlope = validDiffRange.To;
				}
				if (targetTemp > slopeHi) {
					targetTemp = slopeHi;
					targetSlope = validDiffRange.From;
				}

				// Finally held to the server's valid range and to within 4 °C of dst, with slope 0
				// when clipped.
				DoubleRange validTemperatureRange = server.ValidTemperatureRange;
				double low = Math.Max(validTemperatureRange.Low.Value, this.currentDstTemperature - 4);
				if (targetTemp < low) {
					targetTemp = low;
					targetSlope = 0;
				}

				double high = Math.Min(validTemperatureRange.High.Value, this.currentDstTemperature + 4);
				if (targetTemp > high) {
					targetTemp = high;
					targetSlope = 0;
				}
				return new TempAndSlopeEx(targetTemp, targetSlope);
			}
		}
		/// <summary>
		/// A null id list activates every heatsink; unknown ids are skipped because the Hashtable
		/// indexer yields null for them.
		/// </summary>
		internal void ActivateHeatsinks(GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters.HeatsinkId[] idHeatsinks) {
			using (TrackedMonitorLock swLock = SyncRoot.Lock()) {
				if (idHeatsinks != null) {
					for (int index = 0; index < idHeatsinks.Length; index++) {
						GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters.HeatsinkId idHeatsink = idHeatsinks[index];

						Heatsink heatsink = (Heatsink) heatsinksById[idHeatsink];
						if (heatsink != null) {
							heatsink.ActivateRegulator();
						}
						else {
							Log("Could not activate heatsink \"" + idHeatsink.Name + "\" - unknown id");
						}
					}
				}
				else {
					for (int index = 0; index < heatsinks.Count; index++) {
						Heatsink heatsink = (Heatsink) heatsinks[index];
						heatsink.ActivateRegulator();
					}
				}
			}
		}
		/// <summary>
		/// Takes 40% of the cooler's estimated maximum rates at dst, then clips the larger side to
		/// the geometric mean of both magnitudes. Example: From -0.01 and To 0.0025 give -0.004 and
		/// 0.001, mean 0.002, so the range becomes -0.002 to 0.001. If either rate is 0, the range
		/// collapses to 0..0.
		/// </summary>
		private void FetchValidDiffRange() {
			// The range of the difference between the temperature and the final
			// temperature, and its derivative.

			// The max speed estimation needs a upper and a lower limit for allowed
			// derivatives of the curve differential to the destination temperature.

			Range maxDiffRange = server.CoolerRegulator.EstimateMaxSpeedRange(currentDstTemperature);

			double safe = 0.4;
			double minimum = -Math.Abs(maxDiffRange.From) * safe;
			double maximum = Math.Abs(maxDiffRange.To) * safe;

			// Equalize at +-sqrt(min*max)
			double middle = Math.Sqrt(-minimum * maximum);

			double newMinimum = Math.Max(minimum, -middle);
			double newMaximum = Math.Min(maximum, middle);

			validDiffRange = new Range(newMinimum, newMaximum);
		}
		/// <summary>
		/// Dropping the curve while staying active makes the next rethink choose a new span from
		/// the current state.
		/// </summary>
		internal void Reset() {
			using (TrackedMonitorLock swLock = SyncRoot.Lock()) {
				// Current curve is last known method, reset will take this into effect.
				currentCurve = null;
			}
		}
		/// <summary>
		/// True if any heatsink can be coaxed or has its own regulator.
		/// </summary>
		internal bool IsActivationUseful {
			get {
				using (TrackedMonitorLock swLock = SyncRoot.Lock()) {
					for(int index = 0; index < heatsinks.Count; index++) {
						Heatsink heatsink = (Heatsink) heatsinks[index];
						if (heatsink.AllowsCoaxing || heatsink.HasRegulator) {
							return true;
						}
					}
				}
				return false;
			}
		}
		/// <summary>
		/// Deactivates first, which clears the curve and coaxing flags, then sets isActive to the
		/// activate argument. The slope limits are fetched only after the destination is stored,
		/// and ActivateHeatsinks then decides per device whether coaxing is wanted. The nested
		/// calls take SyncRoot again while it is held.
		/// </summary>
		internal void SetDestinationTemperature(double finalTemperature, 
			bool activate, GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters.HeatsinkId[] idHeatsinks) {
			using(TrackedMonitorLock swLock = SyncRoot.Lock()) {
				currentDstTemperature = finalTemperature;
				DeActivate();
				isActive |= activate;
				FetchValidDiffRange();
				if (activate) {
					ActivateHeatsinks(idHeatsinks);
				}
			}
		}

		// No reason to track coaxers starvation, there are other coaxers (theoretically)

		internal void DeActivate() {
			// Stops coaxing and drops the curve; heatsinks must be activated again before they
			// count as coaxable.
			using (TrackedMonitorLock swLock = SyncRoot.Lock()) {
				isActive = false;
				// The heatsink control state will change when next regulation cycle
				// begins. Might be a bad idea to change it now.
				currentCurve = null; // Re-evaluate when next called, also force evaluation later.
				ResetActivateHeatsinks();
				// Reset heatsink switching state
			}
		}
		/// <summary>
		/// Only the value is kept; ShouldGoFullSpeed, IsInsideCone and the curve-start clamp all
		/// depend on it.
		/// </summary>
		internal void InputActualBathTemperature(AbsTime time, double bathTemperature) {
			using (TrackedMonitorLock swLock = SyncRoot.Lock()) {
				this.lastActualTemperature = bathTemperature;
				hasActualTemperature = true;
			}
		}

		/// <summary>
		/// Splits the remaining distance into five equal parts and divides each by the maximum rate
		/// at its midpoint. Example: 20 to 25 °C at 0.005 °C/s throughout gives five 200 s parts,
		/// 1000 s in all. Any rate of zero or pointing away gives no estimate.
		/// </summary>
		GaltaVan.Util.DoubleEx EstimateFullSpeedTimeTillDestination() {
			if (!hasActualTemperature) {
				return DoubleEx.Undefined;
			}
			double temp1 = lastActualTemperature;
			double temp2 = currentDstTemperature;
			int nSteps = 5;
			double spannedStep = 0;
			for (int index = 0; index < nSteps; index++) {
				double t1 = temp1 + (temp2 - temp1) * index / nSteps;
				double t2 = temp1 + (temp2 - temp1) * (index + 1) / nSteps;
				double tm = (t1 + t2) * 0.5;
				GaltaVan.Util.Range maxSpeedRange = server.CoolerRegulator.EstimateMaxSpeedRange(tm);
				// Max is used when heating toward dst, Min when cooling.
				double speed = (currentDstTemperature > temp1) ? maxSpeedRange.Max : maxSpeedRange.Min;

				if ((temp2 - temp1) * speed <= 0) {
					return DoubleEx.Undefined;	
				}

				double deltaSec = (t2 - t1) / speed;
				spannedStep += deltaSec;
			}
			return (DoubleEx) spannedStep;
		}
		/// <summary>
		/// Returns the flat one-hour guess only while active and still without a curve.
		/// </summary>
		internal GaltaVan.Util.DoubleEx GetEstimatedAdditionalDuration() {
			// Duration after the destination is reached
			using (TrackedMonitorLock swLock = SyncRoot.Lock()) {
				if (isActive && currentCurve == null) {
					return (DoubleEx) BadGuessCoaxDuration;
				}
				return DoubleEx.Undefined;
			}
		}
		/// <summary>
		/// Without a curve, an estimate exists only at full speed: travel time plus the one-hour
		/// guess. With a curve it is the wall-clock time left until TimeDone, which turns negative
		/// once that has passed.
		/// </summary>
		internal GaltaVan.Util.DoubleEx ApproximateTimeTillDone() {
			// Look at current leads and look at the coaxers and see how much is allowed
			using(TrackedMonitorLock swLock = SyncRoot.Lock()) {
				if (currentCurve == null) {
					if (isActive && isGoingFullSpeed) {
						DoubleEx fullSpeedTimeTillDestination = EstimateFullSpeedTimeTillDestination();
						if (fullSpeedTimeTillDestination.Valid) {
							DoubleEx regulationTime = GetEstimatedAdditionalDuration();
							if(regulationTime.Valid) {
								return (DoubleEx) (fullSpeedTimeTillDestination.Value + regulationTime.Value);
							}
							else {
								return fullSpeedTimeTillDestination;
							}
						}
					}
					return DoubleEx.Undefined;
				}
				AbsTime now = AbsTime.Now;
				double timeRest = (currentCurve.TimeDone - now).TotalSeconds;
				return (DoubleEx) (timeRest);
			}
		}
		#endregion Public Methods
		#endregion HeatsinkRegulator

		#region Curve class
		/// <summary>
		/// Target path given by a polynomial in r = (TimeDone - t)/span; the array is stored as
		/// passed, and Polynomial exposes that same array.
		/// </summary>
		private class Curve {
			AbsTime timeDone;
			double span;
			double[] polynom;
			internal Curve(AbsTime timeDone, double span, double[] polynom) {
				this.timeDone = timeDone;
				
				this.span = span;
				
				this.polynom = polynom;
			}
			
			internal AbsTime TimeDone {
				get { return timeDone; }
			}
			internal double Span {
				get { return span; }
			}
			/// <summary>
			/// Degree 0 marks the constant fallback from ReThinkCurve.
			/// </summary>
			internal int Degree {
				get { return polynom.Length - 1; }
			}
			internal double[] Polynomial {
				get { return polynom; }
			}
			internal double Eval(AbsTime time) {
				// Time runs backwards here: relativeTimeDone is 1 at TimeDone - span and 0 at
				// TimeDone, so polynom[0] is the value at the end of the curve. Past TimeDone this
				// returns that end value, the destination.
				double relativeTimeDone = (timeDone.ToDouble() - time.ToDouble()) / span;
				if (relativeTimeDone < 0) {
					return polynom[0];
				}
				double rVal = HeatsinkRegulator.EvalPolynom(polynom, relativeTimeDone);
				return rVal;
			}
			/// <summary>
			/// Slope in °C per second: r falls by 1/span each second, so dp/dt = -p'(r)/span; after
			/// TimeDone the slope is 0, and before the start, where r &gt; 1, the polynomial is
			/// extrapolated.
			/// </summary>
			internal double EvalDiff(AbsTime time) {
				double relativeTimeDone = (timeDone.ToDouble() - time.ToDouble()) / span;
				if (relativeTimeDone < 0) {
					return 0;
				}
				double rVal = -HeatsinkRegulator.EvalPolynomDiff(polynom, relativeTimeDone) / span;
				return rVal;
			}
		}
		#endregion Curve
	}
}
