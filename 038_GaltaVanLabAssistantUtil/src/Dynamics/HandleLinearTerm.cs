/*
 * Provides three building blocks for the dynamics code. The first is a named, indexed handle that
 * forwards arithmetic to a wrapped LinearSystem. The second is a value type that keeps a number as
 * a mantissa times e to an exponent. The third is the shared base for integrators that keep a
 * table of integrals over two time-constant grids. That base owns the table, fades it, and reads
 * it back by interpolating between grid slots, while subclasses fill it and may override a hook
 * before cells are read.
 */
using System;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Core.Dynamics;

namespace GaltaVan.LabAssistant.Util.Dynamics
{
	/// <summary>
	/// Every operator unwraps to Term and returns a plain LinearSystem, so the result of any
	/// arithmetic carries no Index or Name.
	/// </summary>
	public class HandleLinearTerm
	{
		internal readonly int Index;
		public readonly LinearSystem Term;
		public string Name;

		internal HandleLinearTerm(int index, LinearSystem term, string name)
		{
			Index = index;
			Term = term;
			Name = name;
		}

		public LinearSystem Derivative
		{
			// Forwards to the wrapped term on each read; nothing is cached here.
			get { return Term.Derivative; }
		}

		/// <summary>
		/// Lets a handle be passed wherever a LinearSystem is expected; a null handle throws when
		/// Term is read.
		/// </summary>
		public static implicit operator LinearSystem(HandleLinearTerm handleTerm)
		{
			return handleTerm.Term;
		}

		public static LinearSystem operator +(HandleLinearTerm op1, HandleLinearTerm op2)
		{
			return op1.Term + op2.Term;
		}

		public static LinearSystem operator +(HandleLinearTerm op1, LinearSystem op2)
		{
			return op1.Term + op2;
		}

		public static LinearSystem operator +(LinearSystem op1, HandleLinearTerm op2)
		{
			return op1 + op2.Term;
		}

		public static LinearSystem operator +(HandleLinearTerm op1, double op2)
		{
			return op1.Term + op2;
		}

		public static LinearSystem operator +(double op1, HandleLinearTerm op2)
		{
			return op1 + op2.Term;
		}

		public static LinearSystem operator -(HandleLinearTerm op1, HandleLinearTerm op2)
		{
			return op1.Term - op2.Term;
		}

		public static LinearSystem operator -(HandleLinearTerm op1, LinearSystem op2)
		{
			return op1.Term - op2;
		}

		public static LinearSystem operator -(LinearSystem op1, HandleLinearTerm op2)
		{
			return op1 - op2.Term;
		}

		public static LinearSystem operator -(HandleLinearTerm op1, double op2)
		{
			return op1.Term - op2;
		}

		public static LinearSystem operator -(double op1, HandleLinearTerm op2)
		{
			return op1 - op2.Term;
		}

		public static LinearSystem operator *(HandleLinearTerm op, double factor)
		{
			return op.Term * factor;
		}

		public static LinearSystem operator *(double factor, HandleLinearTerm op)
		{
			return factor * op.Term;
		}

		public static LinearSystem operator /(HandleLinearTerm op, double divisor)
		{
			return op.Term / divisor;
		}
	}

	#region Optimized LinearSystems

	#region ExponentialValue stuff

	/// <summary>
	/// Represents Mantissa * e^Exponent, so values far outside the double range can be multiplied
	/// and divided without overflow. Note that 1 is stored as (1, 0), and the implicit conversion
	/// from double also uses exponent 0.
	/// </summary>
	public struct ExponentialValue
	{
		public static readonly ExponentialValue Zero = new ExponentialValue(0, 0);
		public static readonly ExponentialValue One = new ExponentialValue(1, 0);

		public readonly double Mantissa;
		public readonly double Exponent;

		public ExponentialValue(double mantissa, double exponent)
		{
			Mantissa = mantissa;
			Exponent = exponent;
		}

		public ExponentialValue(double mantissa) 
		{
			Mantissa = mantissa; 
			Exponent = 0;        
		}                       

		/// <summary>
		/// Folds ln|Mantissa| into Exponent so the mantissa becomes exactly 1 or −1. For example,
		/// (4, 1) becomes (1, 1 + ln 4), and a zero mantissa gives Zero whatever the exponent.
		/// </summary>
		public ExponentialValue Normalized
		{
			get 
			{
				if (Mantissa == 0)
				{
					return Zero;
				}

				double absMantissa = Math.Abs(Mantissa);
				if (absMantissa == 1)
				{
					return this;
				}

				double lnM = Math.Log(absMantissa);
				if (Mantissa > 0)
				{

					return new ExponentialValue(1, Exponent + lnM);
				}
				else
				{
					return new ExponentialValue(-1, Exponent + lnM);
				}
			}
		}

		/// <summary>
		/// Rewrites the same value for a chosen exponent as Mantissa·e^(Exponent − exponent); (3,
		/// 2) at exponent 0 gives 3·e².
		/// </summary>
		public double GetMantissa(double exponent)
		{
			if (exponent == Exponent) 
			{
				return Mantissa;
			}

			return Mantissa * Math.Exp(Exponent - exponent);
		}

		public static implicit operator ExponentialValue(double val)
		{
			return new ExponentialValue(val, 0);
		}

		/// <summary>
		/// Collapses back to a plain double, so a mantissa of 1 with an exponent above roughly 709
		/// yields infinity through Math.Exp.
		/// </summary>
		public static explicit operator double(ExponentialValue val)
		{
			return val.Mantissa * Math.Exp(val.Exponent);
		}

		/// <summary>
		/// Gives the same shape as Normalized applied to a converted double: −5 becomes (−1, ln 5),
		/// and 0 becomes Zero.
		/// </summary>
		public static ExponentialValue NormalizedFromDouble(double value)
		{
			if (value < 0)
			{
				double lnM = Math.Log(-value);
				return new ExponentialValue(-1, lnM);
			}
			else if (value > 0)
			{
				double lnM = Math.Log(value);
				return new ExponentialValue(1, lnM);
			}
			else
			{
				return Zero;
			}
		}

		/// <summary>
		/// Multiplies mantissas and adds exponents without normalizing; call Normalized to fold a
		/// grown mantissa back into the exponent.
		/// </summary>
		public static ExponentialValue operator *(ExponentialValue op1, ExponentialValue op2)
		{
			double mainFactor = op1.Mantissa * op2.Mantissa;
			double expFactor = op1.Exponent + op2.Exponent;

			return new ExponentialValue(mainFactor, expFactor);
		}

		public static ExponentialValue operator /(ExponentialValue op1, ExponentialValue op2)
		{
			double mainFactor = op1.Mantissa / op2.Mantissa;
			double expFactor = op1.Exponent - op2.Exponent;

			return new ExponentialValue(mainFactor, expFactor);
		}

		/// <summary>
		/// Rescales both operands to the midpoint exponent before adding. For example, (1, 10) +
		/// (1, 0) uses exponent 5 with mantissas e⁵ and e⁻⁵, giving about (148.42, 5).
		/// </summary>
		public static ExponentialValue operator +(ExponentialValue op1, ExponentialValue op2)
		{
			double exponent = (op1.Exponent + op2.Exponent) * 0.5;
			double m1 = op1.GetMantissa(exponent);
			double m2 = op2.GetMantissa(exponent);

			double mantissa = m1 + m2;

			return new ExponentialValue(mantissa, exponent);
		}

		/// <summary>
		/// Uses the same midpoint rescaling as addition.
		/// </summary>
		public static ExponentialValue operator -(ExponentialValue op1, ExponentialValue op2)
		{
			double exponent = (op1.Exponent + op2.Exponent) * 0.5;
			double m1 = op1.GetMantissa(exponent);
			double m2 = op2.GetMantissa(exponent);

			double mantissa = m1 - m2;

			return new ExponentialValue(mantissa, exponent);
		}
	}

	#endregion

	/// <summary>
	/// Holds integrals[row, col], one cell per pair of slots from the first and second
	/// time-constant grids, sized by each ApproxExpUtil's NumSlots. Subclasses add into the cells,
	/// FadeIntegrals decays them, and InterpolateNormalizedIntegral reads them back for arbitrary
	/// time constants.
	/// </summary>
	internal class TwinTauApproxIntegratorBase
	{
		/// <summary>
		/// Null disables fading; otherwise every cell is scaled by e^(−dt/value) before each new
		/// input is added.
		/// </summary>
		private double? m_fadeTimeConstant;
		protected double[,] integrals;
		private double sumDeltaTimes;
		/// <summary>
		/// When true, interpolation uses a 4×4 spline window whenever one fits inside the table.
		/// </summary>
		private bool spline = true;

		protected readonly ApproxExpUtil ApproxExpUtil1;
		protected readonly ApproxExpUtil ApproxExpUtil2;

		protected TwinTauApproxIntegratorBase(ApproxExpData approxExpData1, ApproxExpData approxExpData2)
		{
			ApproxExpUtil1 = new ApproxExpUtil(approxExpData1);
			ApproxExpUtil2 = new ApproxExpUtil(approxExpData2);
			integrals = new double[ApproxExpUtil1.NumSlots, ApproxExpUtil2.NumSlots];
		}

		public bool Spline
		{
			get { return spline; }
			set { spline = value; }
		}

		public double? FadeTimeConstant
		{
			get { return m_fadeTimeConstant; }
			set { m_fadeTimeConstant = value; }
		}

		public virtual void Clear()
		{
			int rows = integrals.GetLength(0);
			int cols = integrals.GetLength(1);
			for (int row = 0; row < rows; row++) 
			{
				for (int col = 0; col < cols; col++) 
				{
					integrals[row, col] = 0;
				}
			}
			sumDeltaTimes = 0;
		}

		protected double CalculateIndex(ApproxExpUtil expUtil, double tau)
		{
			return expUtil.CalculateSlotIndex(tau);
		}

		/// <summary>
		/// Returns a new <see cref="TimeConstantPair"/> where both time constants are replaced by 
		/// the closest of the exact time constants that this instance is set to be elaborating (presimulating).
		/// </summary>
		public TimeConstantPair GetClosestExactTimeConstantSet(TimeConstantPair pair)
		{
			// Zero time constants are accepted here, while CalculateDistance requires strictly
			// positive ones.
			if (pair.TimeConstant1 < 0 || pair.TimeConstant2 < 0) 
			{
				throw new ArgumentException("Time constant must be greater than or equal to zero", "pair");
			}

			double timeConst1 = ApproxExpUtil1.GetClosestExactTimeConstant(pair.TimeConstant1);
			double timeConst2 = ApproxExpUtil2.GetClosestExactTimeConstant(pair.TimeConstant2);

			return new TimeConstantPair(timeConst1, timeConst2);
		}

		/// <summary>
		/// Measures distance in fractional slot-index units of the two grids, not in time units, as
		/// the Euclidean length of the two index differences.
		/// </summary>
		public double CalculateDistance(TimeConstantPair pair1, TimeConstantPair pair2)
		{
			if (pair1.TimeConstant1 <= 0 || pair1.TimeConstant2 <= 0) 
			{
				throw new ArgumentException("Time constants must be greater than zero", "pair1");
			}
			if (pair2.TimeConstant1 <= 0 || pair2.TimeConstant2 <= 0) 
			{
				throw new ArgumentException("Time constants must be greater than zero", "pair2");
			}

			// Calculates logarithms of the actual index
			double index1 = CalculateIndex(ApproxExpUtil1, pair1.TimeConstant1);
			double index2 = CalculateIndex(ApproxExpUtil2, pair1.TimeConstant2);

			double neighIndex1 = CalculateIndex(ApproxExpUtil1, pair2.TimeConstant1);
			double neighIndex2 = CalculateIndex(ApproxExpUtil2, pair2.TimeConstant2);

			double d1 = index1 - neighIndex1;
			double d2 = index2 - neighIndex2;

			double squareDistance = (d1 * d1 + d2 * d2);
			return Math.Sqrt(squareDistance);
		}

		/// <summary>
		/// Called with the slot ranges that interpolation is about to read, so an override can
		/// prepare those cells; it does nothing in this class.
		/// </summary>
		protected virtual void EnsureIntegralsCalculated(int index1Low, int index2Low, int index1High, int index2High)
		{
		}

		protected void FadeIntegrals(double dt)
		{
			if (m_fadeTimeConstant == null)
			{
				return;
			}

			// With dt 1 and a fade time constant of 10, the factor is about 0.905, applied to
			// every cell.
			double faded = Math.Exp(-dt / m_fadeTimeConstant.Value);
			int rows = integrals.GetLength(0);
			int cols = integrals.GetLength(1);
			for (int row = 0; row < rows; row++) 
			{
				for (int col = 0; col < cols; col++) 
				{
					integrals[row, col] *= faded;
				}
			}
		}

		protected double InterpolateNormalizedIntegral(double tau1, double tau2)
		{
			if (tau1 < 0) 
			{
				throw new ArgumentException("Time constant must be greater than or equal to zero", "tau1");
			}
			if (tau2 < 0) 
			{
				throw new ArgumentException("Time constant must be greater than or equal to zero", "tau2");
			}

			// Calculates logarithms of the actual index
			double index1 = CalculateIndex(ApproxExpUtil1, tau1);
			double index2 = CalculateIndex(ApproxExpUtil2, tau2);

			int rows = integrals.GetLength(0);
			int cols = integrals.GetLength(1);

			// Locate closes integration indexes; a time constant of zero maps one past the last
			// slot, so it is held at the last slot.
			int low1 = Math.Min((int)Math.Floor(index1), rows - 1);
			int low2 = Math.Min((int)Math.Floor(index2), cols - 1);
            
			// Other integral values follows from this
			double alpha = index1 - low1;
			int high1 = Math.Min(low1 + 1, rows - 1);
			double oneMinusAlpha = 1 - alpha;
			if (low1 == 0)
			{
				// Special case when extrapolation below 
				// (index1 is smaller than lowest lowIndex, 
				//  but interpolationIndex1 is just the smallest value of the table).
				// In this case scale alpha so that a small time constant 
				// is always approximated well.
				double interval = 1 / tau1;
				// After this scaling the two weights on the first axis no longer sum to 1.
				alpha *= (ApproxExpUtil1.ApproxExpData.MaxTimeConstant * interval);
				oneMinusAlpha *= interval;
			}
			
			double beta = index2 - low2;
			int high2 = Math.Min(low2 + 1, cols - 1);
			double oneMinusBeta = 1 - beta;
			if (low2 == 0)
			{
				// Special case when extrapolation below 
				// (tau2 is smaller than lowest lowIndex, 
				//  but interpolationIndex2 is just the smallest value of the table).
				// In this case scale alpha so that a small time constant 
				// is always approximated well.
				double interval = 1 / tau2;
				beta *= (ApproxExpUtil2.ApproxExpData.MaxTimeConstant * interval);
				oneMinusBeta *= interval;
			}

			// The window spans low−1 to low+2 on each axis, so low must exceed 1 and leave room
			// above it. As a result, the low-0 weight scaling never reaches this branch. Each row
			// is splined along the second axis with beta, then the four row results are splined
			// along the first axis with alpha.
			if (spline && low1 > 1 && low1 + 3 < rows && low2 > 1 && low2 + 3 < cols) 
			{
				double subSpline1;
				double subSpline2;
				double subSpline3;
				double subSpline4;

				EnsureIntegralsCalculated(low1 - 1, low2 - 1, low1 + 2, low2 + 2);
				subSpline1 = SplineUtil.Spline(beta, integrals[low1 - 1, low2 - 1], integrals[low1 - 1, low2], integrals[low1 - 1, low2 + 1], integrals[low1 - 1, low2 + 2]);
				subSpline2 = SplineUtil.Spline(beta, integrals[low1, low2 - 1], integrals[low1, low2], integrals[low1, low2 + 1], integrals[low1, low2 + 2]);
				subSpline3 = SplineUtil.Spline(beta, integrals[low1 + 1, low2 - 1], integrals[low1 + 1, low2], integrals[low1 + 1, low2 + 1],  integrals[low1 + 1, low2 + 2]);
				subSpline4 = SplineUtil.Spline(beta, integrals[low1 + 2, low2 - 1], integrals[low1 + 2, low2], integrals[low1 + 2, low2 + 1],  integrals[low1 + 2, low2 + 2]);

				double result = SplineUtil.Spline(alpha, subSpline1, subSpline2, subSpline3, subSpline4);
				return result;
			}

			// The bilinear fallback reads only the four corner cells.
			EnsureIntegralsCalculated(low1, low2, high1, high2);

			double integral = integrals[low1, low2] * oneMinusAlpha * oneMinusBeta  
							+ integrals[low1, high2] * oneMinusAlpha * beta
							+ integrals[high1, low2] * alpha * oneMinusBeta
							+ integrals[high1, high2] * alpha * beta;

			return integral; 
		}

		protected double InterpolateIntegral(double timeConst1, double timeConst2)
		{
			double integral = InterpolateNormalizedIntegral(timeConst1, timeConst2);

			// The integral values are normalized to assume a value of 1 for all tau values,
			// while the actual value is the normalized integral scaled by the time constants
			// multiplied
			double result = integral * timeConst1 * timeConst2;
			return result;
		}

		/// <summary>
		/// Copies cell by cell, so dst's table must be at least as large as src's. Spline and
		/// FadeTimeConstant on dst are left unchanged.
		/// </summary>
		public static void CopyState(TwinTauApproxIntegratorBase src, TwinTauApproxIntegratorBase dst)
		{
			int rows = src.integrals.GetLength(0);
			int cols = src.integrals.GetLength(1);

			double[,] srcIntegrals = src.integrals;
			double[,] dstIntegrals = dst.integrals;
			for (int row = 0; row < rows; row++) 
			{
				for (int col = 0; col < cols; col++) 
				{
					dstIntegrals[row, col] = srcIntegrals[row, col];
				}
			}

			dst.sumDeltaTimes = src.sumDeltaTimes;
		}
	}

	#endregion
}
