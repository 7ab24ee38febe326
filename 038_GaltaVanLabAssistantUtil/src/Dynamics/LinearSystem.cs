/*
 * Represents a linear combination as a coefficient array tied to an ILinearSystemManager, plus an
 * expected error that tracks noise. Arithmetic operators build new instances through the manager's
 * AllocateCoeffArray. Constant terms are added by scaling the coefficients of the manager's
 * Identity term. Errors combine in quadrature when both are nonzero, and a system can be
 * differentiated only while its error is zero. Binary operations between two systems require both
 * to share the same manager instance.
 */
namespace GaltaVan.LabAssistant.Util.Dynamics {
	public struct LinearSystem {
		/// <summary>
		/// Coefficients indexed by the manager's layout; null only in a default-constructed struct.
		/// </summary>
		private double[] m_coeffs;
		/// <summary>
		/// Non-negative noise magnitude; zero marks an exact system.
		/// </summary>
		private float m_expectedError;
		private ILinearSystemManager m_solver;

		private LinearSystem(double[] coeffs, float expectedError, ILinearSystemManager solver) {
			// Only negative values are rejected, so zero is accepted and means an exact system.
			if ( expectedError < 0 ) throw new System.ArgumentException("expectedError must be positive");
			m_coeffs = coeffs;
			m_expectedError = expectedError;
			m_solver = solver;
		}

		/// <summary>
		/// A default(LinearSystem) never passed through the constructor, so its array is null and
		/// this returns false.
		/// </summary>
		public bool HasValue { get { return m_coeffs != null; } }

		internal double[] Coeffs {
			get { return m_coeffs; }
		}

		internal float ExpectedError {
			get { return m_expectedError; }
		}

		public LinearSystem Derivative {
			get {
				// Differentiation is only defined for exact systems. The manager computes the new
				// coefficients, and the result is exact again, with error 0.
				if ( m_expectedError != 0 ) throw new System.InvalidOperationException("Noisy systems cannot be differentiated");
				double[] newCoeffs = m_solver.Differentiate(m_coeffs);
				return new LinearSystem(newCoeffs, 0, m_solver);
			}
		}
		
		internal static LinearSystem Create(double[] coeffs, float expectedError, ILinearSystemManager solver) {
			// Clones the array so later changes to the caller's array cannot alter this system.
			return new LinearSystem((double[]) coeffs.Clone(), expectedError, solver);
		}

		#region Operator Overloads

		public static LinearSystem operator *(double factor, LinearSystem sys) {
			ILinearSystemManager solver = sys.m_solver;
			double[] op1Coeffs = sys.m_coeffs;
			double[] result = solver.AllocateCoeffArray(op1Coeffs.Length);
			for ( int i = 0; i < op1Coeffs.Length; i ++ ) {
				result[i] = op1Coeffs[i] * factor;
			}
			// Error scales by the magnitude of the factor: factor -2 with error 0.5 gives error 1.
			return new LinearSystem(result, (float) System.Math.Abs(factor * sys.m_expectedError), sys.m_solver);
		}
		public static LinearSystem operator *(LinearSystem sys, double factor) {
			ILinearSystemManager solver = sys.m_solver;
			double[] op1Coeffs = sys.m_coeffs;
			double[] result = solver.AllocateCoeffArray(op1Coeffs.Length);
			for ( int i = 0; i < op1Coeffs.Length; i ++ ) {
				result[i] = op1Coeffs[i] * factor;
			}
			return new LinearSystem(result, (float) System.Math.Abs(factor * sys.m_expectedError), sys.m_solver);
		}
		public static LinearSystem operator /(LinearSystem sys, double divisor) {
			// Delegates to multiplication by the reciprocal. For example, divisor 4 scales
			// coefficients and error by 0.25.
			return sys * (1/divisor);
		}

		public static LinearSystem operator +(LinearSystem op1, LinearSystem op2) {
			// Reference comparison: both operands must come from the same manager instance, since
			// coefficient positions are only meaningful within one manager.
			if ( op1.m_solver != op2.m_solver )
				throw new System.ArgumentException("Mismatching systems");
			ILinearSystemManager solver = op1.m_solver;
			double[] op1Coeffs = op1.m_coeffs;
			double[] op2Coeffs = op2.m_coeffs;
			// The result is as long as the longer operand. The first loop copies op1 and the
			// second accumulates op2 into the leading positions.
			double[] result = solver.AllocateCoeffArray(System.Math.Max(op1Coeffs.Length, op2Coeffs.Length));
			int i;
			for ( i = 0; i < op1Coeffs.Length; i ++ ) {
				result[i] = op1Coeffs[i];
			}
			for ( i = 0; i < op2Coeffs.Length; i ++ ) {
				result[i] += op2Coeffs[i];
			}
			float expectedError;
			// If either error is zero, their sum is simply the other error. Otherwise independent
			// errors combine in quadrature: 3 and 4 give 5.
			if ( op1.m_expectedError * op2.m_expectedError == 0 ) {
				expectedError = op1.m_expectedError + op2.m_expectedError;
			} else {
				expectedError = (float) System.Math.Sqrt(op1.m_expectedError*op1.m_expectedError + op2.m_expectedError*op2.m_expectedError);
			}
			return new LinearSystem(result, expectedError, op1.m_solver);
		}
		/// <summary>
		/// Adds value to component with name "1"
		/// </summary>
		/// <param name="op1">System to which to add</param>
		/// <param name="op2">Value to add to system</param>
		public static LinearSystem operator +(LinearSystem op1, double op2) {
			ILinearSystemManager solver = op1.m_solver;
			double[] op1Coeffs = op1.m_coeffs;
			// The constant is applied by scaling the Identity term's coefficients, so it lands
			// wherever that term's coefficients are nonzero.
			double[] op2Coeffs = op1.m_solver.Identity.Term.m_coeffs;
			double[] result = solver.AllocateCoeffArray(System.Math.Max(op1Coeffs.Length, op2Coeffs.Length));
			int i;
			for ( i = 0; i < op1Coeffs.Length; i ++ ) {
				result[i] = op1Coeffs[i];
			}
			for ( i = 0; i < op2Coeffs.Length; i ++ ) {
				result[i] += op2 * op2Coeffs[i];
			}
			// Adding an exact constant leaves the expected error unchanged.
			return new LinearSystem(result, op1.m_expectedError, op1.m_solver);
		}
		/// <summary>
		/// Adds value to component with name "1"
		/// </summary>
		/// <param name="op1">Value to add to system</param>
		/// <param name="op2">System to which to add</param>
		public static LinearSystem operator +(double op1, LinearSystem op2) {
			ILinearSystemManager solver = op2.m_solver;
			double[] op1Coeffs = solver.Identity.Term.m_coeffs;
			double[] op2Coeffs = op2.m_coeffs;
			double[] result = solver.AllocateCoeffArray(System.Math.Max(op1Coeffs.Length, op2Coeffs.Length));
			int i;
			for ( i = 0; i < op1Coeffs.Length; i ++ ) {
				result[i] = op1 * op1Coeffs[i];
			}
			for ( i = 0; i < op2Coeffs.Length; i ++ ) {
				result[i] += op2Coeffs[i];
			}
			return new LinearSystem(result, op2.m_expectedError, op2.m_solver);
		}
		/// <summary>
		/// Subtract value from component with name "1"
		/// </summary>
		/// <param name="op1">System from which to subtract</param>
		/// <param name="op2">Value to subtract</param>
		public static LinearSystem operator -(LinearSystem op1, double op2) {
			ILinearSystemManager solver = op1.m_solver;
			double[] op1Coeffs = op1.m_coeffs;
			// Mirrors constant addition, subtracting op2 times the Identity term's coefficients.
			// The error is kept as is.
			double[] op2Coeffs = solver.Identity.Term.m_coeffs;
			double[] result = solver.AllocateCoeffArray(System.Math.Max(op1Coeffs.Length, op2Coeffs.Length));
			int i;
			for ( i = 0; i < op1Coeffs.Length; i ++ ) {
				result[i] = op1Coeffs[i];
			}
			for ( i = 0; i < op2Coeffs.Length; i ++ ) {
				result[i] -= op2 * op2Coeffs[i];
			}
			return new LinearSystem(result, op1.m_expectedError, op1.m_solver);
		}
		/// <summary>
		/// Subtract value with name "1"
		/// </summary>
		/// <param name="op1">Value to subtract from</param>
		/// <param name="op2">System to subtract</param>
		public static LinearSystem operator -(double op1, LinearSystem op2) {
			ILinearSystemManager solver = op2.m_solver;
			double[] op1Coeffs = solver.Identity.Term.m_coeffs;
			double[] op2Coeffs = op2.m_coeffs;
			double[] result = solver.AllocateCoeffArray(System.Math.Max(op1Coeffs.Length, op2Coeffs.Length));
			int i;
			for ( i = 0; i < op1Coeffs.Length; i ++ ) {
				// The constant's Identity coefficients form the base, and the system's
				// coefficients are then subtracted from it.
				result[i] = op1 * op1Coeffs[i];
			}
			for ( i = 0; i < op2Coeffs.Length; i ++ ) {
				result[i] -= op2Coeffs[i];
			}
			return new LinearSystem(result, op2.m_expectedError, op2.m_solver);
		}
		public static LinearSystem operator -(LinearSystem op1, LinearSystem op2) {
			if ( op1.m_solver != op2.m_solver )
				throw new System.ArgumentException("Mismatching systems");
			ILinearSystemManager solver = op1.m_solver;
			double[] op1Coeffs = op1.m_coeffs;
			double[] op2Coeffs = op2.m_coeffs;
			double[] result = solver.AllocateCoeffArray(System.Math.Max(op1Coeffs.Length, op2Coeffs.Length));
			int i;
			for ( i = 0; i < op1Coeffs.Length; i ++ ) {
				result[i] = op1Coeffs[i];
			}
			for ( i = 0; i < op2Coeffs.Length; i ++ ) {
				result[i] -= op2Coeffs[i];
			}
			float expectedError;
			// Subtraction combines errors the same way as addition, because errors do not cancel:
			// 3 and 4 still give 5.
			if ( op1.m_expectedError * op2.m_expectedError == 0 ) {
				expectedError = op1.m_expectedError + op2.m_expectedError;
			} else {
				expectedError = (float) System.Math.Sqrt(op1.m_expectedError*op1.m_expectedError + op2.m_expectedError*op2.m_expectedError);
			}
			return new LinearSystem(result, expectedError, op1.m_solver);
		}
		public static LinearSystem operator -(LinearSystem op1) {
			double[] op1Coeffs = op1.m_coeffs;
			double[] result = op1.m_solver.AllocateCoeffArray(op1Coeffs.Length);
			for ( int i = 0; i < op1Coeffs.Length; i ++ ) {
				result[i] = -op1Coeffs[i];
			}
			// Negation flips every coefficient but keeps the error, since error is a magnitude.
			return new LinearSystem(result, op1.m_expectedError, op1.m_solver);
        }
        public LinearSystem Compiled {
            get {
                // Copies the coefficients into a freshly sized plain array rather than one from
                // the manager's allocator.
                double[] resD = new double[m_coeffs.Length];
                System.Array.Copy(m_coeffs, resD, resD.Length);
                // Replaces this instance's array with the copy, then returns a new system that
                // shares that same copy.
                m_coeffs = resD;
                return new LinearSystem(m_coeffs, m_expectedError, m_solver);
            }
        }

		#endregion
	}
}
