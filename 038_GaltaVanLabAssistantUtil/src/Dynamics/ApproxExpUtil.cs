using System;
namespace GaltaVan.LabAssistant.Util.Dynamics {
	/// <summary>
	/// Defines a structure that produces an <c>exp</c> function with typological nearest-neighbor substitution to
	/// enable approximate evaluation of multiple exponential integrals.
	/// </summary>
	/// <remarks>
	/// <para>An approximating function for <c>exp</c> enables more efficient evaluation of operations with <c>exp</c> in
	/// the target algorithm, on the cost of reduced accuracy. More specifically, this "class" (enumeration) enables
	/// usage of algorithms based on bulk evaluation of convolution integrals, where:</para>
	/// <para>(1) The initial values of the history values are assumed to be known</para>
	/// <para>(2) The convoluting functions and the initial values of the integral variables are represented on a
	/// discrete number-line of time-constants, and the initial values in actual code are generally assumed to be zero.
	/// Use of a discrete domain enables increment of the integral variables for subsequent data with <c>exp</c>(sic)
	/// execution-free arithmetic operations. (Note the- because the behaviour of the functions on the domain between the
	/// time constants is interpolated by "as-simple-as possible" approximation, the "semi-additive" operations on the
	/// time-constant domain usually, generally show no difference of current state vs. previous or next state of the
	/// function.)</para>
	/// <para>This approximate <c>exp2</c> function uses exact time constants when time constant of the cache slot matches
	/// the search criteria ('nearest neighbour'-like behaviour). A compromise between absolute
	/// and relative approximation is approached by use of logarithmic number line that has its minimum adjacent to zero.
	/// See <see cref="ApproxExpData"/> for further information.</para>
	/// <para>When a required time constant is not within the given limits of the pre-set domain, the actual exponential
	/// operation is performed to preserve the extremes of the function.</para>
	/// </remarks>
	/// <seealso cref="ApproxExpData"/>
	internal class ApproxExpUtil {
		/// <summary>
		/// If the absolute value of <c>tau * deltaTime</c> is greater than this, use approximate value for exp. Done
		/// basically for setting up upper-bound on the relative error of results calculated using this utility for
		/// time-dependent variables.
		/// </summary>
		public const double ExpThreshold = 0.1;

		/// <summary>
		/// Structure for object that defines approximate time constant domain.
		/// </summary>
		public readonly ApproxExpData ApproxExpData;

		/// <summary>
		/// Logarithm of the interval, <c>ApproxTimeConstants.Interval</c>.
		/// </summary>
		/// <seealso cref="ApproxExpData.Interval"/>
		private double logInterval;

		/// <summary>
		/// Constructs an instance of concretisation for approximate <c>exp</c>.
		/// </summary>
		/// <param name="approxExpData">Configuration data for the function.</param>
		/// <seealso cref="ApproxExpData"/>
		internal ApproxExpUtil(ApproxExpData approxExpData) {
			ApproxExpData = approxExpData;
			logInterval = Math.Log(ApproxExpData.Interval);
		}

		/// <summary>
		/// Gets number of slots in the cache.
		/// </summary>
		internal int NumSlots {
			get { return ApproxExpData.NumActualTimeConstants + 2; }
		}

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
			double dtTau = dt * ooTau;
			if (dtTau > ExpThreshold)
				return Math.Exp(-dtTau);
			return 1.0 - dtTau;
		}

		/// <summary>
		/// Converts time constant into cache slot index.
		/// </summary>
		/// <param name="tau">A time constant.</param>
		/// <returns>Index of the cache slot as a real number.</returns>
		/// <remarks>
		/// <para>Whereas this method returns the (real) index rather than an integer, the intention is that its compared
		/// with returned value of any time constant.</para>
		/// </remarks>
		/// <seealso cref="ApproxExpData.MaxTimeConstant"/>
		/// <seealso cref="NumSlots"/>
		internal double CalculateSlotIndex(double tau) {
			// Slot 1 is the maximum time constant; each slot further down divides it by Interval,
			// with slot 0 and the last slot covering time constants beyond either end.
			double maxZoneTau = ApproxExpData.MaxTimeConstant;
			double logTerm = Math.Log(maxZoneTau / tau) / logInterval;
			if (logTerm < 0.0) {
				double epsilonTerm = maxZoneTau / tau;
				return 1.0 - epsilonTerm;
			}
			// Time constants shorter than the last grid point map into the last slot, approaching
			// 1 + NumActualTimeConstants + 1 as tau goes to zero.
			if (logTerm > ApproxExpData.NumActualTimeConstants) {
				double maximumZoneTime = maxZoneTau * Math.Exp(-(ApproxExpData.NumActualTimeConstants - 1) * logInterval);
				double epsilonTerm = tau / maximumZoneTime;
				return 1 + ApproxExpData.NumActualTimeConstants + (1.0 - epsilonTerm);
			}
			return logTerm + 1;
		}

		/// <summary>
		/// Returns closest exact time constant.
		/// </summary>
		/// <param name="timeConst">Approximated time constant.</param>
		/// <returns>Exact time constant used to generate the integral stored in this cache slot.</returns>
		public double GetClosestExactTimeConstant(double timeConst) {
			// Zero passes this check and gives an infinite log term, so it returns zero unchanged.
			if (timeConst < 0.0)
				throw new ArgumentException("Time constant must be greater than or equal to zero");
			double maxZoneTau = ApproxExpData.MaxTimeConstant;
			double logTerm = Math.Log(maxZoneTau / timeConst) / logInterval;
			if (logTerm < 0.0) {
				//Max slot is used for the approx time no matter what
				return maxZoneTau;
			}
			// Time constants below the grid are returned as they are, so they are evaluated
			// exactly.
			if (logTerm > ApproxExpData.NumActualTimeConstants - 1) {
				return timeConst;
			}
			int closestSlot = (int) Math.Round(logTerm);
			double maximumZoneTime = maxZoneTau * Math.Exp(-closestSlot * logInterval);
			return maximumZoneTime;
		}
	}
}
