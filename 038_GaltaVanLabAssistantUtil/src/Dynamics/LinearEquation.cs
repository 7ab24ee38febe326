namespace GaltaVan.LabAssistant.Util.Dynamics {
	/// <summary>
	/// A linear equation.
	/// </summary>
	/// <remarks>This class represents an equation of the form <code>system = value</code>.</remarks>
	public struct LinearEquation {
		/// <summary>
		/// The left-hand side of the equation.
		/// </summary>
		public readonly LinearSystem System;
		/// <summary>
		/// The value of the right-hand side of the equation.
		/// </summary>
		public readonly double Value;

		/// <summary>
		/// Creates an equation of the from <code>system = value</code>.
		/// </summary>
		/// <param name="system">The left-hand side of the equation.</param>
		/// <param name="value">The value of the right-hand side of the equation.</param>
		public LinearEquation(LinearSystem system, double value) {
			// The system is stored as given; equations share its coefficient array rather than
			// copying it.
			System = system;
			Value = value;
		}

		/// <summary>
		/// Creates an equation of the from <code>system = 0</code>.
		/// </summary>
		/// <param name="system">The left-hand side of the equation.</param>
		public LinearEquation(LinearSystem system) {
			System = system;
			Value = 0;
		}

		/// <summary>
		/// Each given combination is set equal to zero. The overloads only cover one to five
		/// equations, in argument order.
		/// </summary>
		public static LinearEquation[] WrapSet( LinearSystem op1) { return new LinearEquation[]{new LinearEquation(op1)}; } 
		public static LinearEquation[] WrapSet( LinearSystem op1, LinearSystem op2) { return new LinearEquation[]{new LinearEquation(op1),new LinearEquation(op2)}; } 
		public static LinearEquation[] WrapSet( LinearSystem op1, LinearSystem op2, LinearSystem op3) { return new LinearEquation[]{new LinearEquation(op1),new LinearEquation(op2),new LinearEquation(op3)}; } 
		public static LinearEquation[] WrapSet( LinearSystem op1, LinearSystem op2, LinearSystem op3, LinearSystem op4) { return new LinearEquation[]{new LinearEquation(op1),new LinearEquation(op2),new LinearEquation(op3),new LinearEquation(op4)}; } 
		public static LinearEquation[] WrapSet( LinearSystem op1, LinearSystem op2, LinearSystem op3, LinearSystem op4, LinearSystem op5) { return new LinearEquation[]{new LinearEquation(op1),new LinearEquation(op2),new LinearEquation(op3),new LinearEquation(op4),new LinearEquation(op5)}; } 
		#region Operator overloads

		public static LinearEquation operator +(LinearEquation op1, LinearEquation op2) {
			// Sides are added separately. The system error combines through the system operator,
			// and mismatching solvers throw there.
			return new LinearEquation(op1.System+op2.System, op1.Value+op2.Value);
		}
		public static LinearEquation operator -(LinearEquation op1, LinearEquation op2) {
			// The right-hand values are subtracted alongside the systems, so the difference still
			// holds when both equations hold.
			return new LinearEquation(op1.System-op2.System, op1.Value-op2.Value);
		}
		public static LinearEquation operator *(double op1, LinearEquation op2) {
			// Scaling both sides keeps the equation valid. A factor of 0 turns it into 0 = 0 with
			// zero error.
			return new LinearEquation(op1*op2.System, op1*op2.Value);
		}
		public static LinearEquation operator *(LinearEquation op1, double op2) {
			return new LinearEquation(op1.System*op2, op1.Value*op2);
		}

		#endregion
	}
}
