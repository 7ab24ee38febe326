/*
 * Holds the sparse matrices that describe a dynamic state model and checks, as each holder is
 * built, that their dimensions agree. StateConstraints pairs initial and final constraint matrices
 * of equal shape. StackedVectorDefinition relates a stacked vector Y to y, its time derivative and
 * i in both directions. EquationProjection splits the equations into an error part and an exact
 * part, and StateDefinition combines these with a noisy linear equation set. Any mismatch throws
 * ArgumentException, so an existing instance has passed these checks.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Dynamics
{
	/// <summary>
	/// Summary description for StateConstraints.
	/// </summary>
	public class StateConstraints
	{
		public readonly SimpleSparseMatrix Initial;
		public readonly SimpleSparseMatrix Final;
		
		public StateConstraints(SimpleSparseMatrix initial, SimpleSparseMatrix final)
		{
			if (initial.Height != final.Height)
			{
				throw new System.ArgumentException("Height mismatch");
			}
			if (initial.Width != final.Width)
			{
				throw new System.ArgumentException("Width mismatch");
			}
			Initial = initial;
			Final = final;
		}

		public int Height
		{
			get
			{
				return Initial.Height;
			}
		}
	}

	/// <summary>
	/// Summary description for StackedVector.
	/// </summary>
	public class StackedVectorDefinition
	{
		public readonly SimpleSparseMatrix dYdy;
		public readonly SimpleSparseMatrix dYdydot;
		public readonly SimpleSparseMatrix dYdi;
		public readonly SimpleSparseMatrix dydY;
		public readonly SimpleSparseMatrix dydotdY;
		public readonly SimpleSparseMatrix didY;

		public StackedVectorDefinition(SimpleSparseMatrix dYdy,
			SimpleSparseMatrix dYdydot,
			SimpleSparseMatrix dYdi,
			SimpleSparseMatrix dydY,
			SimpleSparseMatrix dydotdY,
			SimpleSparseMatrix didY)
		{
			// Shapes come from dYdy (rows = size of Y, columns = y states) and dYdi (columns = i
			// states). The forward maps must have Y's row count, and the back maps dydY, dydotdY
			// and didY must have the transposed shape.
			int ySize = dYdy.Height;
			int yNumStates = dYdy.Width;
			int iNumStates = dYdi.Width;
			if ((dYdy.Width != yNumStates) || (dYdy.Height != ySize))
			{
				throw new System.ArgumentException("dYdy");
			}
			if ((dYdydot.Width != yNumStates) || (dYdydot.Height != ySize))
			{
				throw new System.ArgumentException("dYdydot");
			}
			if ((dYdi.Width != iNumStates) || (dYdi.Height != ySize))
			{
				throw new System.ArgumentException("dYdi");
				
			}
			if ((dydY.Height != yNumStates) || (dydY.Width != ySize))
			{
				throw new System.ArgumentException("dydY");
			}
			if ((dydotdY.Height != yNumStates) || (dydotdY.Width != ySize))
			{
				throw new System.ArgumentException("dydotdY");
			}
			if ((didY.Height != iNumStates) || (didY.Width != ySize))
			{
				throw new System.ArgumentException("didY");
			}
			this.dYdy = dYdy;
			this.dYdydot = dYdydot;
			this.dYdi = dYdi;
			this.dydY = dydY;
			this.dydotdY = dydotdY;
			this.didY = didY;
		}

		public int Height
		{
			get
			{
				return dYdy.Height;
			}
		}
	}

	public class EquationProjection
	{
		public readonly SimpleSparseMatrix Erroneous;
		public readonly SimpleSparseMatrix Exact;

		public EquationProjection(SimpleSparseMatrix erroneous, SimpleSparseMatrix exact)
		{
			if (erroneous.Width != exact.Width)
			{
				throw new System.ArgumentException("Size mismatch");
			}
			// The two row counts must add up to the column count, so together the parts form a
			// square split of the equations; for example, 3 error rows and 2 exact rows over width
			// 5.
			if (erroneous.Height + exact.Height != erroneous.Width)
			{
				throw new System.ArgumentException("Size mismatch");
			}
			Erroneous = erroneous;
			Exact = exact;
		}

		public int Width
		{
			get
			{
				return Erroneous.Width;
			}
		}

		public int NumErrorEquations
		{
			get
			{
				return Erroneous.Height;
			}
		}

		public int NumExactEquations
		{
			get
			{
				return Exact.Height;
			}
		}

		/// <summary>
		/// Right-multiplies both parts by op2. The result goes through the constructor, so op2 must
		/// yield a width equal to the combined row count or this throws.
		/// </summary>
		public static EquationProjection operator*(EquationProjection op1, SimpleSparseMatrix op2)
		{
			SimpleSparseMatrix newErr = op1.Erroneous*op2;
			SimpleSparseMatrix newExact = op1.Exact*op2;
			return new EquationProjection(newErr, newExact);
		}

	}

	public class StateDefinition
	{
		public readonly NoisyLinearEquationSet EquationSet;
		public readonly StateConstraints Constraints;
		public readonly StackedVectorDefinition Y;
		public readonly EquationProjection EquationProjection;
		public readonly SimpleSparseMatrix dSdY;

		public StateDefinition(NoisyLinearEquationSet equationSet,
			StateConstraints constraints,
			StackedVectorDefinition Y,
			EquationProjection equationProjection,
			SimpleSparseMatrix dSdY)
		{
			// A's column count must match both the constraint width and the dSdY width, and the
			// projection must span exactly the equation set's rows.
			if (equationSet.A.Width != constraints.Initial.Width)
			{
				throw new System.ArgumentException("Size mismatch");
			}
			if (equationSet.A.Width != dSdY.Width)
			{
				throw new System.ArgumentException("Size mismatch");
			}
			if (equationProjection.Width != equationSet.Height)
			{
				throw new System.ArgumentException("Size mismatch");
			}
			if (equationProjection.NumErrorEquations + equationProjection.NumExactEquations != equationSet.Height)
			{
				throw new System.ArgumentException("Size mismatch");
			}
			EquationSet = equationSet;
			Constraints = constraints;
			this.Y = Y;
			this.EquationProjection = equationProjection;
			this.dSdY = dSdY;
		}

		/// <summary>
		/// Only the equation set is examined here; the other parts were size-checked in the
		/// constructor.
		/// </summary>
		public static bool CheckSuperficialValidity(StateDefinition stateDefinition)
		{
			if (!NoisyLinearEquationSet.CheckSuperficialValidity(stateDefinition.EquationSet))
			{
				return false;
			}
			return true;
		}
	}
}
