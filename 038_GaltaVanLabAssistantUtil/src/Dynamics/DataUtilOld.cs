/*
 * Holds two pieces of time-integration state. LinDiffProjection pairs a state vector with a source
 * vector and gives them elementwise scaling, sum, difference and negation, each returning new
 * arrays. ApproxDecayConvoIntegrator subscribes to an ApproximateLaplaceIntegrator through its
 * nested IntegratorHandler. Every input from that integrator runs Step, which adds the
 * integrator's averages into a table indexed by convolution slot and decay slot. Lookups turn a
 * pair of time constants into fractional slot indices and interpolate the table, either bilinearly
 * or with splines. Clear and CopyState reset or transfer the table, elapsed time and timer
 * together.
 */
using System;
using GaltaVan.Mathematics;
using GaltaVan.Mathematics.Linear;
using GaltaVan.Util;
using static GaltaVan.Mathematics.Linear.MatrixUtil;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	/// <summary>
	/// Represents a projection of input to the projected state and source.
	/// </summary>
	public class LinDiffProjection {
		/// <summary>
		/// The state part of the projection 
		/// </summary>
		public readonly double[] State;
		/// <summary>
		/// the source part of the projection
		/// </summary>
		public readonly double[] Source;
		/// <summary>
		/// Keeps the given arrays as they are. The operators below always build fresh arrays, so
		/// their results never share storage with their operands.
		/// </summary>
		public LinDiffProjection(double[] state, double[] source) {
			State = state;
			Source = source;
		}

		/// <summary>
		/// Scales every element of both parts by op1. For example, 2 * (State {1, 3}, Source {4})
		/// gives State {2, 6}, Source {8}.
		/// </summary>
		public static LinDiffProjection operator *(double op1, LinDiffProjection op2) {
			double[] prodState = new double[op2.State.Length];
			int i;
			for(i = 0; i < prodState.Length; i++) {
				prodState[i] = op1*op2.State[i];
			}
			double[] prodSource = new double[op2.Source.Length];
			for(int j = 0; j < prodSource.Length; j++) {
				prodSource[j] = op1*op2.Source[j];
			}
			LinDiffProjection result = new LinDiffProjection(prodState, prodSource);
			return result;
		}

		/// <summary>
		/// Lets the scalar stand on either side by delegating to the scalar-first form.
		/// </summary>
		public static LinDiffProjection operator *(LinDiffProjection op1, double op2) {
			return op2*op1;
		}

		/// <summary>
		/// Adds part by part. The two State arrays must match in length and so must the two Source
		/// arrays, otherwise ArgumentException is thrown. State and Source may still differ in
		/// length from each other.
		/// </summary>
		public static LinDiffProjection operator +(LinDiffProjection op1, LinDiffProjection op2) {
			if(op1.State.Length != op2.State.Length) {
				throw new ArgumentException("Size mismatch");
			}
			if(op1.Source.Length != op2.Source.Length) {
				throw new ArgumentException("Size mismatch");
			}
			double[] sumState = new double[op1.State.Length];
			int i;
			for(i = 0; i < sumState.Length; i++) {
				sumState[i] = op1.State[i] + op2.State[i];
			}
			double[] sumSource = new double[op1.Source.Length];
			for(int j = 0; j < sumSource.Length; j++) {
				sumSource[j] = op1.Source[j] + op2.Source[j];
			}
			LinDiffProjection result = new LinDiffProjection(sumState, sumSource);
			return result;
		}

		/// <summary>
		/// Uses the same length checks as addition, then subtracts op2 from op1 element by element.
		/// </summary>
		public static LinDiffProjection operator -(LinDiffProjection op1, LinDiffProjection op2) {
			if(op1.State.Length != op2.State.Length) {
				throw new ArgumentException("Size mismatch");
			}
			if(op1.Source.Length != op2.Source.Length) {
				throw new ArgumentException("Size mismatch");
			}
			double[] diffState = new double[op1.State.Length];
			int i;
			for(i = 0; i < diffState.Length; i++) {
				diffState[i] = op1.State[i] - op2.State[i];
			}
			double[] diffSource = new double[op1.Source.Length];
			for(int j = 0; j < diffSource.Length; j++) {
				diffSource[j] = op1.Source[j] - op2.Source[j];
			}
			LinDiffProjection result = new LinDiffProjection(diffState, diffSource);
			return result;
		}

		/// <summary>
		/// Unary minus negates each element into new arrays, so the operand is left unchanged.
		/// </summary>
		public static LinDiffProjection operator -(LinDiffProjection op) {
			double[] nState = new double[op.State.Length];
			int i;
			for(i = 0; i < nState.Length; i++) {
				nState[i] = -op.State[i];
			}
			double[] nSource = new double[op.Source.Length];
			for(int j = 0; j < nSource.Length; j++) {
				nSource[j] = -op.Source[j];
			}
			LinDiffProjection result = new LinDiffProjection(nState, nSource);
			return result;
		}

	}

	/// <summary>
	/// Calculates integrals of approximate decay convolution integrals based on interpolated Laplace integrals.
	/// </summary>
	class ApproxDecayConvoIntegrator {

		/// <summary>
		/// Supplies the averages read on each step. Its ApproxExpData also defines the slot layout
		/// of the convolution axis.
		/// </summary>
		private ApproximateLaplaceIntegrator m_convolutor;
		/// <summary>
		/// Maps convolution time constants to fractional slot indices for lookups and distances.
		/// </summary>
		private ApproxExpUtil approxExpUtilConvo;
		/// <summary>
		/// Maps decay time constants to fractional slot indices and supplies MaxTimeConstant and
		/// Interval for the decay weights in Step.
		/// </summary>
		private ApproxExpUtil approxExpUtilDecay;
		private double?	m_fadeTimeConstant;
		private IntegratorHandler convoHandler;
		/// <summary>
		/// Accumulated table: each row is a convolution slot in the layout of GetExpAvgs, and each
		/// column is a decay slot. Column 0 is the plain time integral, and the column after the
		/// decay columns holds first-input values.
		/// </summary>
		private double[,] integrals;
		/// <summary>
		/// Time elapsed since Clear, summed from the timer deltas. Step uses it both for the decay
		/// weight and to detect the first input.
		/// </summary>
		private double sumDeltaTimes;
		/// <summary>
		/// On by default. Even when on, lookups take the spline path only when enough neighbouring
		/// slots exist.
		/// </summary>
		private bool spline = true;
		/// <summary>
		/// Gives the time since the previous input. Clear resets it and CopyState copies it.
		/// </summary>
		private DoubleDelta deltaTimer = new DoubleDelta();

		/// <summary>
		/// The handler is built with subscribe set, so every input of the convolutor drives Step.
		/// The table is sized after the handler exists because its row count comes from the
		/// handler's slot count.
		/// </summary>
		public ApproxDecayConvoIntegrator(ApproximateLaplaceIntegrator convolutor, ApproxExpData approxExpDataDecay) {
			this.m_convolutor = convolutor;
			approxExpUtilConvo = new ApproxExpUtil(convolutor.ApproxExpData);
			approxExpUtilDecay = new ApproxExpUtil(approxExpDataDecay);
			bool subscribe = true;
			convoHandler = new IntegratorHandler(this, convolutor, subscribe);
			integrals = new double[convoHandler.NumSlots, approxExpUtilDecay.NumSlots];
		}

		/// <summary>
		/// Raised at the end of each Step, after the table has been updated, with the step time and
		/// the convolutor's last input.
		/// </summary>
		public event AbsTimedSingleDataHandler OnInput;

		/// <summary>
		/// The integrator that supplies the Laplace integrals
		/// </summary>
		public ApproximateLaplaceIntegrator Convolutor {
			get { return m_convolutor; }
		}
		/// <summary>
		/// Whether to use the splined integration maps or not.
		/// </summary>
		public bool Spline {
			get { return spline; }
			set { spline = value; }
		}
		/// <summary>
		/// If not null, after each input the accumulated integrals' contribution to
		/// the state will decay exponentially with this time constant.
		/// </summary>
		public double? FadeTimeConstant {
			get { return m_fadeTimeConstant;  }
			set { m_fadeTimeConstant = value;  }
		}

		/// <summary>
		/// Zeros the table and elapsed time and resets the timer, so the next Step is treated as a
		/// first input again.
		/// </summary>
		public void Clear() {
			int nd = integrals.GetLength(0);
			int nt = integrals.GetLength(1);
			for(int i = 0; i < nd; i++) {
				for(int j = 0; j < nt; j++) {
					integrals[i,j] = 0;
				}
			}
			sumDeltaTimes = 0;
			convoHandler.Clear();
			deltaTimer.reset();
		}
		/// <summary>
		/// Multiplies the whole table by exp(-dt/FadeTimeConstant), and does nothing when no fade
		/// constant is set. For dt = 10 and a constant of 100 the factor is about 0.905.
		/// </summary>
		protected void FadeIntegrals(double dt) {
			if(!m_fadeTimeConstant.HasValue) {
				return;
			}
			double fade = Math.Exp(-dt/m_fadeTimeConstant.Value);
			int nd = integrals.GetLength(0);
			int nt = integrals.GetLength(1);
			for(int i = 0; i < nd; i++) {
				for(int j = 0; j < nt; j++) {
					integrals[i,j] *= fade;
				}
			}
		}
		/// <summary>
		/// Takes an input step.
		/// </summary>
		private void Step(AbsTime time) {
			double dt = deltaTimer.delta(time.ToDouble());
			// Fading comes before this step's contributions are added, so only history older than
			// this input is damped.
			FadeIntegrals(dt);

			sumDeltaTimes += dt;
			// The returned buffer is owned and reused by the handler, so it is read at once and
			// not kept.
			double[] convoExpAvgs = convoHandler.GetExpAvgs();
			int nd = approxExpUtilDecay.ApproxExpData.NumActualTimeConstants;
			int n1 = approxExpUtilConvo.NumSlots;
			for(int i = 0; i < n1; i++) {
				double conValue = convoExpAvgs[i];
				// Column 0 integrates each average over time with no decay.
				integrals[i, 0] += dt*conValue;
			}
			// Starts from the slowest decay rate, and each pass multiplies it by Interval. With
			// MaxTimeConstant 100 and Interval 2, the columns use rates 0.01, 0.02, 0.04 and so
			// on.
			double decay = 1/this.approxExpUtilDecay.ApproxExpData.MaxTimeConstant;
			double interval = approxExpUtilDecay.ApproxExpData.Interval;
			for(int i = 0; i < nd; i++) {
				// This step's weight in column i+1 is dt times the decay kernel
				// rate*exp(-rate*elapsed). For dt 1, elapsed 50 and rate 0.01 it is about 0.00607.
				double factor = dt*Math.Exp(-sumDeltaTimes*decay)*decay;
				for(int j = 0; j < n1; j++) {
					double conValue = convoExpAvgs[j];
					integrals[j, i + 1] += factor*conValue;
				}
				decay *= interval;
			}
			// True only when nothing had been accumulated before this step, as after Clear.
			if(sumDeltaTimes == dt) {
				// The first input, just put it everywhere
				for(int i = 0; i < n1; i++) {
					double conValue = convoExpAvgs[i];
					// This column is assigned rather than added to, so it keeps the averages as
					// they were at the first input.
					integrals[i, nd + 1] = conValue;
				}
			}
			OnInput?.Invoke(time, Convolutor.LastInput);
		}



		private double CalculateIndex(ApproxExpUtil expUtil, double tau) {
			return expUtil.CalculateSlotIndex(tau);
		}

		/// <summary>
		/// Calculates the closest time constant pair for which there is an exact
		/// integral.
		/// </summary>
		/// <param name="pair"></param>
		/// <returns></returns>
		public TimeConstantPair GetClosestExactTimeConstantSet(TimeConstantPair pair) {
			// Zero is allowed here. The convolution value is snapped by the convolutor itself and
			// the decay value by the decay slot layout.
			if(pair.TimeConstant1 < 0 || pair.TimeConstant2 < 0) {
				throw new ArgumentException("Time constant must be greater than or equal to zero", "pair");
			}
			double tau1 = Convolutor.GetClosestExactTimeConstant(pair.TimeConstant1);
			double tau2 = approxExpUtilDecay.GetClosestExactTimeConstant(pair.TimeConstant2);
			return new TimeConstantPair(tau1, tau2);
		}
		/// <summary>
		/// Calculates the distance between two time constant pairs based exact integral slots
		/// </summary>
		/// <param name="pair1"></param>
		/// <param name="pair2"></param>
		/// <returns></returns>
		public double CalculateDistance(TimeConstantPair pair1, TimeConstantPair pair2) {
			// Unlike the lookup, this rejects zero.
			if(pair1.TimeConstant1 <= 0 || pair1.TimeConstant2 <= 0) {
				throw new ArgumentException("Time constants must be greater than zero", "pair1");
			}
			if(pair2.TimeConstant1 <= 0 || pair2.TimeConstant2 <= 0) {
				throw new ArgumentException("Time constants must be greater than zero", "pair2");
			}
			double index1Convo = CalculateIndex(approxExpUtilConvo, pair1.TimeConstant1);
			double index1Decay = CalculateIndex(approxExpUtilDecay, pair1.TimeConstant2);
			double index2Convo = CalculateIndex(approxExpUtilConvo, pair2.TimeConstant1);
			double index2Decay = CalculateIndex(approxExpUtilDecay, pair2.TimeConstant2);
			double diffConvo = index1Convo - index2Convo;
			double diffDecay = index1Decay - index2Decay;
			// Euclidean distance in slot-index space. For example, indices (2.5, 1) and (1.5, 3)
			// are sqrt(1 + 4) ≈ 2.24 apart.
			double var = diffConvo*diffConvo + diffDecay*diffDecay;
			return Math.Sqrt(var);
		}

		/// <summary>
		/// Interpolates the table at the fractional slot indices of the two time constants. When
		/// the bilinear path is taken with slotConvo 2.3 and slotDecay 4.6, entries [2,4], [2,5],
		/// [3,4] and [3,5] get weights 0.28, 0.42, 0.12 and 0.18, which sum to 1.
		/// </summary>
		public double CalculateApproxDecayExpAverageIntegral(double tauConvolution, double tauDecay) {
			if(tauConvolution < 0) {
				throw new ArgumentException("Time constant must be greater than or equal to zero", "tauConvolution");
			}
			if(tauDecay < 0) {
				throw new ArgumentException("Time constant must be greater than or equal to zero", "tauDecay");
			}
			double slotConvo = CalculateIndex(approxExpUtilConvo, tauConvolution);
			double slotDecay = CalculateIndex(approxExpUtilDecay, tauDecay);
			int nd = integrals.GetLength(0);
			int nt = integrals.GetLength(1);
			// Bilinear weights between neighbouring slots. In slot 0 the weights are rescaled by
			// 1/tau, which ties them to MaxTimeConstant. A time constant of zero maps one past the
			// last slot, so it is held at the last slot.
			int indConvo = Math.Min((int)Math.Floor(slotConvo), nd - 1);
			int indDecay = Math.Min((int)Math.Floor(slotDecay), nt - 1);
			double alphaConvo = slotConvo - indConvo;
			// When clamped at the last slot, the upper neighbour equals the lower one, so both
			// weights fall on the same entry.
			int indConvoPlus = Math.Min(indConvo + 1, nd - 1);
			double alphaConvoComp = 1 - alphaConvo;
			if(indConvo == 0) {
				double convRecip = 1/tauConvolution;
				alphaConvo *= Convolutor.MaxTimeConstant*convRecip;
				alphaConvoComp *= convRecip;
			}
			double alphaDecay = slotDecay - indDecay;
			int indDecayPlus = Math.Min(indDecay + 1, nt - 1);
			double alphaDecayComp = 1 - alphaDecay;
			if(indDecay == 0) {
				double decayRecip = 1/tauDecay;
				alphaDecay *= approxExpUtilDecay.ApproxExpData.MaxTimeConstant*decayRecip;
				alphaDecayComp *= decayRecip;
			}
			// The spline needs rows indConvo-1 to indConvo+2 and columns indDecay-1 to indDecay+2,
			// so it is used only away from both table edges. Elsewhere the bilinear form below
			// applies.
			if(spline && indConvo > 1 && indConvo + 3 < nd && indDecay > 1 && indDecay + 3 < nt) {
				double lower = SplineUtil.Spline(alphaDecay, integrals[indConvo - 1, indDecay - 1], integrals[indConvo - 1, indDecay], integrals[indConvo - 1, indDecay + 1], integrals[indConvo - 1, indDecay + 2]);
				double upper = SplineUtil.Spline(alphaDecay, integrals[indConvo, indDecay - 1], integrals[indConvo, indDecay], integrals[indConvo, indDecay + 1], integrals[indConvo, indDecay + 2]);
				double middle = SplineUtil.Spline(alphaDecay, integrals[indConvo + 1, indDecay - 1], integrals[indConvo + 1, indDecay], integrals[indConvo + 1, indDecay + 1], integrals[indConvo + 1, indDecay + 2]);
				double higher = SplineUtil.Spline(alphaDecay, integrals[indConvo + 2, indDecay - 1], integrals[indConvo + 2, indDecay], integrals[indConvo + 2, indDecay + 1], integrals[indConvo + 2, indDecay + 2]);
				// Splines first along the decay axis in four neighbouring convolution rows, then
				// across those four results along the convolution axis.
				double splined = SplineUtil.Spline(alphaConvo, lower, upper, middle, higher);
				return splined;
			}
			double[] lambdas = {
					integrals[indConvo, indDecay]*alphaConvoComp*alphaDecayComp,
					integrals[indConvo, indDecayPlus]*alphaConvoComp*alphaDecay,
					integrals[indConvoPlus, indDecay]*alphaConvo*alphaDecayComp,
					integrals[indConvoPlus, indDecayPlus]*alphaConvo*alphaDecay };
			double integral = lambdas[0] + lambdas[1] + lambdas[2] + lambdas[3];
			return integral;
		}


		public double CalculateApproxDecayConvolutionIntegral(double timeConstConvolution, double timeConstDecay) {
			double expAvg = CalculateApproxDecayExpAverageIntegral(timeConstConvolution, timeConstDecay);
			// Turns the averaged value into a convolution integral by scaling it with both time
			// constants. An average of 0.5 with constants 10 and 20 gives 100.
			return expAvg*timeConstConvolution*timeConstDecay;
		}

		/// <summary>
		/// Transfers only accumulated state: the table, elapsed time, timer and handler buffers.
		/// Spline and FadeTimeConstant stay as set on dst, and dst's table must be at least as
		/// large as src's.
		/// </summary>
		public static void CopyState(ApproxDecayConvoIntegrator src, ApproxDecayConvoIntegrator dst){
			int length1 = src.integrals.GetLength(0);
			int length2 = src.integrals.GetLength(1);
			double[,] srcIntegrals = src.integrals;
			double[,] dstIntegrals = dst.integrals;
			for(int i = 0; i < length1; i++) {
				for(int j = 0; j < length2; j++) {
					dstIntegrals[i, j] = srcIntegrals[i, j];
				}
			}
			dst.sumDeltaTimes = src.sumDeltaTimes;
			dst.deltaTimer.Set(src.deltaTimer);
			IntegratorHandler.CopyState(src.convoHandler, dst.convoHandler);
		}


		/// <summary>
		/// Wraps the convolutor, optionally forwarding its inputs to the owner's Step, and packs
		/// its averages into one slot vector.
		/// </summary>
		class IntegratorHandler {
			private ApproxDecayConvoIntegrator owner;
			internal readonly ApproximateLaplaceIntegrator Integrator;
			private bool m_subscribe;
			private int nSlots;
			private double[] tmpExpAvgs;
			private double[] tmpAvgExpAvgs;

			internal IntegratorHandler(ApproxDecayConvoIntegrator owner, ApproximateLaplaceIntegrator integrator, bool subscribe) {
				this.owner = owner;
				this.Integrator = integrator;
				m_subscribe = subscribe;
				// Adds two slots beyond the time constants: the full average first and the last
				// input at the end.
				nSlots = integrator.NumTimeConstants + 2;
				tmpExpAvgs = new double[nSlots];
				tmpAvgExpAvgs = new double[nSlots];
				if(m_subscribe) {
					// From here on, each input of the integrator runs the owner's Step
					// synchronously.
					Integrator.OnInput += Integrator_OnInput;
				}
			}

			private void Integrator_OnInput(AbsTime time, double data) {
				owner.Step(time);
			}
			internal int NumSlots { get { return nSlots; } }

			internal void Clear() {
			}
			/// <summary>
			/// Fills the layout as [0] full average, [1..n] exponential averages by index, and
			/// [n+1] last input. The count is reread on each call and the buffer reallocated only
			/// if it changed; otherwise the same array is returned every time.
			/// </summary>
			internal double[] GetExpAvgs() {
				int n = Integrator.NumTimeConstants;
				nSlots = n + 2;
				if(tmpExpAvgs.Length != nSlots) {
					tmpExpAvgs = new double[nSlots];
				}
				tmpExpAvgs[0] = Integrator.GetFullAverage();
				for(int i = 0; i < n; i++) {
					tmpExpAvgs[i + 1] = Integrator.GetExpAverage(i);
				}
				tmpExpAvgs[n + 1] = Integrator.LastInput;

				return tmpExpAvgs;
			}

			/// <summary>
			/// Copies src's full length, so dst's buffers must be at least as long.
			/// </summary>
			internal static void CopyState(IntegratorHandler src, IntegratorHandler dst) {
				Array.Copy(src.tmpExpAvgs, dst.tmpExpAvgs, src.tmpExpAvgs.Length);
				Array.Copy(src.tmpAvgExpAvgs, dst.tmpAvgExpAvgs, src.tmpAvgExpAvgs.Length);
			}


		}

	}
}
