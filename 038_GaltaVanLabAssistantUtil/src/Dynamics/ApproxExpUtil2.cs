using System;
namespace GaltaVan.LabAssistant.Util.Dynamics {
	/// <summary>
	/// A structure containing two double weights.
	/// </summary>
	internal struct AppendWeights {
		/// <summary>
		/// Weighting for input value.
		/// </summary>
		public readonly double WeightInput;
		/// <summary>
		/// Weighting of for integral value in the cache slot.
		/// </summary>
		public readonly double WeightIntegral;
		/// <summary>
		/// WeightInput scales the new input and WeightIntegral scales the value already in the
		/// slot.
		/// </summary>
		internal AppendWeights(double weightInput, double weightIntegral) {
			WeightInput = weightInput;
			WeightIntegral = weightIntegral;
		}
	}

	/// <summary>
	/// Support for <see cref="ApproxLaplaceIntegralSet2"/> that encapsulates the algorithmic complications related to
	/// controlled variable interval.
	/// </summary>
	internal class ApproxExpUtil2 {
		/// <summary>
		/// If the absolute value of tau * deltaTime is greater than this, use approximate value for exp. Done basically
		/// for setting up upper-bound on the relative error of results calculated using this utility for time-dependent
		/// variables.
		/// </summary>
		public const double ExpThreshold = 0.1;

		/// <summary>
		/// Structure for object that defines approximate time constant domain.
		/// </summary>
		public readonly ApproxExpData2 ApproxExpData;

		private readonly double m_logInterval;

		private readonly double m_ooAbsMaxTau;
		private readonly double m_absTauCutOff;
		private readonly double m_ooAbsTauCutOff;
		private readonly int? m_indexEpsilon;
		private readonly int m_indexIntegral;
		private readonly int? m_indexNegEpsilon;
		internal readonly int NumSlots;

		/// <summary>
		/// The slot layout is: positive epsilon slot, positive time constants, the integral slot,
		/// negative time constants, then negative epsilon slot.
		/// </summary>
		internal ApproxExpUtil2(ApproxExpData2 approxExpData) {
			ApproxExpData = approxExpData;
			m_logInterval = Math.Log(ApproxExpData.Interval);
			m_ooAbsMaxTau = 1.0 / approxExpData.AbsMaxTimeConstant;
			int maxTausPerSignage =
				Math.Max(ApproxExpData.NumPositiveTimeConstants,
				         ApproxExpData.NumNegativeTimeConstants);
			// The cutoff (the shortest exact time constant) is the largest time constant divided by
			// Interval raised to one less than the larger of the two per-sign counts, e.g. a maximum
			// of 100 s, an interval of 10 and 3 constants give 1 s (and 10 s, 100 s).
			m_absTauCutOff = ApproxExpData.AbsMaxTimeConstant /
				Math.Exp((maxTausPerSignage - 1) * m_logInterval);
			m_ooAbsTauCutOff = 1.0 / m_absTauCutOff;
			int numSlots = 0;
			// NumSlots starts at one for the integral slot and adds count + 1 per sign present,
			// e.g. 2 positive and 3 negative give 1 + 3 + 4 = 8.
			int numSlotsAll = 1;
			int numTausPos = ApproxExpData.NumPositiveTimeConstants;
			if (numTausPos > 0) {
				m_indexEpsilon = numSlots;
				numSlots += numTausPos + 1;
				numSlotsAll += numTausPos + 1;
			}
			m_indexIntegral = numSlots;
			int numTausNeg = ApproxExpData.NumNegativeTimeConstants;
			if (numTausNeg > 0) {
				numSlots += ApproxExpData.NumNegativeTimeConstants + 1;
				m_indexNegEpsilon = numSlots;
				numSlotsAll += numTausNeg + 1;
			}
			NumSlots = numSlotsAll;
		}

		#region Properties

		internal bool HasPositiveTimeConstants {
			get { return (ApproxExpData.NumPositiveTimeConstants > 0); }
		}

		internal bool HasNegativeTimeConstants {
			get { return (ApproxExpData.NumNegativeTimeConstants > 0); }
		}

		internal int? IndexEspilon {
			get { return m_indexEpsilon; }
		}

		internal int IndexIntegral {
			get { return m_indexIntegral; }
		}

		internal int? IndexNegEpsilon {
			get { return m_indexNegEpsilon; }
		}

		#endregion
		/// <summary>
		/// Calculates approximation for exp(-dt * ooTau) using the definition of exp by using the first order term
		/// by itself for small dt * tau, and exact results for dt.tau &gt; <see cref="ExpThreshold"/>.
		/// </summary>
		/// <param name="dt">Time difference present in the exact expression.</param>
		/// <param name="ooTau">Reciprocal of time constant.</param>
		/// <returns>Approximation for <c>exp(-dt * ooTau)</c>.</returns>
		/// <remarks>
		/// <para>A mathematical note on applying small absolute error: when one uses the definition of
		/// exponential function (in the blatantly inefficient form)</para>
		/// <para><c>exp(-dt * ooTau) = Sum{(-dt*ooTau)^n/n!, {n, 0, Infinity}}</c>, </para>
		/// <para>is used the error in one term <c>eps(n)</c> the error of the produced summation term
		/// <c>Sum{eps(n), {n, 0, n}}</c> is greater than error <c>eps(n)</c> for any summation counter value
		/// <c>n</c>. Therefore applying a constant threshold for this expression, seems slightly excessive, but
		/// optimization is measured on the basis of performance and variations in the magnitude of the error
		/// are considered to compensating each other.
		/// </para>
		/// <para>
		/// Use of the fast exp approximation has it's domain of application as well as those approximation related to
		/// the series converting piecewise integrals into equivalent integrals by definition of definite integral as a
		/// limit converging to Riemann integral.
		/// </para>
		/// </remarks>
		public static double FastExpDecau(double dt, double ooTau) {
			// Above the threshold the exact exponential is used; at or below it the first-order 1
			// - x is used, whose error is below x squared over 2, e.g. at most 0.005 for x = 0.1.
			double dtTau = dt * ooTau;
			if (dtTau > ExpThreshold)
				return Math.Exp(-dtTau);
			return 1.0 - dtTau;
		}

		/// <summary>
		/// Converts reciprocal of the time constant into cache slot index.
		/// </summary>
		/// <param name="ooTau">A reciprocal of the time constant (true reciprocal).</param>
		/// <returns>Index of the cache slot as a real number.</returns>
		/// <remarks>
		/// <para>Whereas this method returns the (double) index rather than an integer, the intention is that its compared
		/// with returned value of any time constant.</para>
		/// </remarks>
		/// <seealso cref="ApproxExpData2.AbsMaxTimeConstant"/>
		/// <seealso cref="NumSlots"/>
		/// <seealso cref="ApproxExpData2.NumPositiveTimeConstants"/>
		/// <seealso cref="ApproxExpData2.NumNegativeTimeConstants"/>
		internal double CalculateSlotIndex(double ooTau) {
			// A zero reciprocal maps exactly onto the integral slot; values within the longest
			// time constant move linearly away from it.
			if (ooTau == 0)
				return m_indexIntegral;
			double absOoTau = Math.Abs(ooTau);
			double epsilonTerm;
			if (absOoTau <= m_ooAbsMaxTau) {
				epsilonTerm = absOoTau / m_ooAbsMaxTau;
				if (ooTau > 0.0)
					return m_indexIntegral - epsilonTerm;
				return m_indexIntegral + epsilonTerm;
			}
			double logTerm;
			int? posIndex;
			// Beyond the cutoff the index shrinks towards 0 for positive values and towards the
			// negative epsilon slot for negative values, so the outermost slots stand for infinite
			// reciprocals.
			if (absOoTau >= m_ooAbsTauCutOff) {
				logTerm = m_ooAbsTauCutOff / absOoTau;
				if (ooTau > 0.0)
					return logTerm;
				posIndex = m_indexNegEpsilon;
				// For negative reciprocals m_indexNegEpsilon must hold a value, so this branch
				// requires at least one negative time constant.
				return posIndex.Value - logTerm;
			}
			// Between the two limits the index grows by one per factor of Interval, e.g. with an
			// interval of 10 a reciprocal ten times below the cutoff gives 1 + 1 = 2 for positive
			// values.
			logTerm = Math.Log(m_ooAbsTauCutOff / absOoTau) / m_logInterval;
			if (ooTau > 0.0)
				return logTerm + 1;
			int? negIndex = m_indexNegEpsilon;
			return negIndex.Value - 1 - logTerm;
		}

		/// <summary>
		/// Calculates the absolute "distance" between two cache slots the given time constants belong to, by
		/// comparing the indexes of given time constant (in actual increasing order) on the number line of reciprocal
		/// time constants.
		/// </summary>
		/// <param name="ooTau1">First reciprocal time constant whose cache slot is identified.</param>
		/// <param name="ooTau2">Second reciprocal time constant whose cache slot is identified.</param>
		/// <returns>
		/// The distance between the slots in number of slots (as if possible slots were dense on the number line).
		/// </returns>
		internal double CalculateDistance(double ooTau1, double ooTau2) {
			double slotIndex1 = CalculateSlotIndex(ooTau1);
			double slotIndex2 = CalculateSlotIndex(ooTau2);
			return Math.Abs(slotIndex1 - slotIndex2);
		}

		/// <summary>
		/// Returns closest exact reciprocal time constant this cache slot index can present.
		/// </summary>
		/// <param name="ooTau">Reciprocal time constant approximated by cache slot of interest.</param>
		/// <returns>Reciprocal time constant associated with integral stored in this cache slot.</returns>
		/// <remarks>When time constant specified by is in the domain of approximate values, this method returns
		/// approximate value of the specified time constant. For time constants off the domain, the exact value of
		/// the specified time constant is returned.</remarks>
		public double GetClosestExactReciprocalTimeConstant(double ooTau) {
			double absOoTau = Math.Abs(ooTau);
			if (absOoTau < m_ooAbsMaxTau) {
				double epsilonTerm = absOoTau / m_ooAbsMaxTau;
				// Rounding to zero means the value is closer to zero than to the longest time
				// constant, so the integral slot is chosen.
				int epsilonLoops = (int) Math.Round(epsilonTerm);
				if (epsilonLoops == 0)
					return 0.0;
				if (ooTau > 0.0)
					return m_ooAbsTauCutOff * Math.Exp(-m_logInterval * (ApproxExpData.NumPositiveTimeConstants - 1));
				return -m_ooAbsTauCutOff * Math.Exp(-m_logInterval * (ApproxExpData.NumNegativeTimeConstants - 1));
			}
			if (absOoTau > m_ooAbsTauCutOff) {
				if (ooTau > 0.0)
					return m_ooAbsTauCutOff;
				return -m_ooAbsTauCutOff;
			}
			double logTerm = Math.Log(m_ooAbsTauCutOff / absOoTau) / m_logInterval;
			int loops = (int) Math.Round(logTerm);
			if (ooTau > 0.0)
				return m_ooAbsTauCutOff * Math.Exp(-m_logInterval * loops);
			return -m_ooAbsTauCutOff * Math.Exp(-m_logInterval * loops);
		}

		/// <summary>
		/// Time constant corresponding to the reciprocal time constant of a cache slot, after being discretized into
		/// unused time constant domain.
		/// </summary>
		/// <param name="indexSlot">Zero-based index of the slot.</param>
		/// <returns>Reciprocal time constant truncated to the slot.</returns>
		internal double GetSlotReciprocalTimeConstant(int indexSlot) {
			int loops;
			if (indexSlot < m_indexIntegral) {
				// The positive epsilon slot stands for an infinite reciprocal, i.e. a zero time
				// constant.
				if (indexSlot == m_indexEpsilon.Value)
					return double.PositiveInfinity;
				loops = indexSlot - 1;
				return m_ooAbsTauCutOff * Math.Exp(-m_logInterval * loops);
			}
			if (indexSlot > m_indexIntegral) {
				if (indexSlot == m_indexNegEpsilon.Value)
					return Double.NegativeInfinity;
				loops = m_indexNegEpsilon.Value - indexSlot - 1;
				return -m_ooAbsTauCutOff * Math.Exp(-m_logInterval * loops);
			}
			return 0.0;
		}

		/// <summary>
		/// Returns the exponent in the exact integration result using the specified reciprocal time constant.
		/// </summary>
		/// <param name="ooTau">A reciprocal time constant of the exponential kernel in the Laplace integral of exponentially convolved source. Reciprocal of time scale in units [ooTau] = 1 / Second</param>
		/// <param name="sumDeltaTime">Sum of time intervals on the interval of Laplace integral in units [1 / ooTau] = Second.</param>
		/// <returns>Logarithm of the integral of the exponential kernel over <paramref name="sumDeltaTime"/>.</returns>
		public double CalculateExponent(double ooTau, double sumDeltaTime) {
			// For positive reciprocals the log of (1 - exp(-a T)) / a is returned directly; for
			// negative ones the growing part is kept in log form so large spans do not overflow
			// exp.
			if (ooTau > 0.0) {
				double exponTerm = (1 - Math.Exp(-ooTau * sumDeltaTime)) / ooTau;
				return Math.Log(exponTerm);
			}
			if (ooTau < 0.0) {
				double exponTerm = -ooTau * sumDeltaTime - Math.Log(-ooTau) + Math.Log(1.0 - Math.Exp(ooTau * sumDeltaTime));
				return exponTerm;
			}
			// A zero reciprocal gives the log of the span itself, so a zero span yields negative
			// infinity.
			return Math.Log(sumDeltaTime);
		}

		/// <summary>
		/// Calculates the exponent for cache slot.
		/// </summary>
		/// <param name="indexSlot">Zero-based index of the slot.</param>
		/// <param name="sumDeltaTime">Sum of time intervals.</param>
		/// <returns>Double exponent</returns>
		public double CalculateSlotExponent(int indexSlot, double sumDeltaTime) {
			double ooTau = GetSlotReciprocalTimeConstant(indexSlot);
			return CalculateExponent(ooTau, sumDeltaTime);
		}

		/// <summary>
		/// Calculates weighting for new data in the source history when <c>dt</c> seconds from the last cache
		/// refresh, and proximity on the time constant domain compared to the existing data.
		/// </summary>
		/// <param name="ooTau">Reciprocal of time constant that weights the exponential kernel of the false integral.</param>
		/// <param name="sumDeltaTimePre">The time difference in data before <paramref name="dt"/> seconds, or the
		/// standard setup additionally in account of weird subunit data update- and forgetTau-rate.</param>
		/// <param name="dt">Subsequently updated value.</param>
		/// <returns>
		/// <see cref="AppendWeights"/> object containing both weights.</returns>
		public AppendWeights CalculateAppendWeights(double ooTau, double sumDeltaTimePre, double dt) {
			// With no earlier time the slot holds nothing yet and the new input takes full weight.
			if (sumDeltaTimePre == 0.0) {
				return new AppendWeights(1.0, 0.0);
			}
			// An infinite positive reciprocal forgets everything at once, while an infinite
			// negative one keeps only the stored integral.
			if (double.IsPositiveInfinity(ooTau)) {
				return new AppendWeights(1.0, 0.0);
			}
			if (double.IsNegativeInfinity(ooTau)) {
				return new AppendWeights(0.0, 1.0);
			}
			double exPart = Math.Exp(-ooTau * dt) - 1.0;
			double expleft = CalculateExponent(ooTau, sumDeltaTimePre);
			double procpart = CalculateExponent(ooTau, sumDeltaTimePre + dt);
			// The old normalised average keeps its share of the norm, decayed over dt; the weights
			// sum to one.
			double wIntegral = Math.Exp(expleft - procpart) * (exPart + 1.0);
			double wInput = 1.0 - wIntegral;
			return new AppendWeights(wInput, wIntegral);
		}

		/// <summary>
		/// Calculate weights for the input data Y and the integral Integral respectively.
		/// </summary>
		/// <param name="indexSlot">Zero-based index of the slot to append.</param>
		/// <param name="sumDeltaTimePre">Sum of delta-times before the new delta-time gets into account.</param>
		/// <param name="dt">Delta-time to add to the calculation.</param>
		/// <returns>weight to be applied to "Y" (input value) in input history update, and to "Z" (calculated sum)
		/// for the update of the calculated sum.</returns>
		public AppendWeights CalculateSlotAppendWeights(int indexSlot, double sumDeltaTimePre, double dt) {
			double ooTau = GetSlotReciprocalTimeConstant(indexSlot);
			return CalculateAppendWeights(ooTau, sumDeltaTimePre, dt);
		}
	}
}
