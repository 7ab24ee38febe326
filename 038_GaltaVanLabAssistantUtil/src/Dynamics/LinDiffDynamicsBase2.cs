using System;

using GaltaVan;
using GaltaVan.Diagnostics;
using GaltaVan.Util;
using GaltaVan.Util.NetMath;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Util.Dynamics
{
	/// <summary>
	/// Summary description for LinDiffDynamicsBase2.
	/// </summary>
	public class LinDiffDynamicsBase2
	{
		readonly ILinDiffEquationSetProvider m_eqSetProvider;
		readonly NetMatrixUtilities m_matrixUtilities = new NetMatrixUtilities();

		public LinDiffDynamicsBase2(ILinDiffEquationSetProvider eqSetProvider)
		{
			m_eqSetProvider = eqSetProvider;
		}

		protected EquationInfo GetEquationInfo(LinDiffEquationSet eqSet)
		{
			return new EquationInfo(eqSet.NumSources, eqSet.NumStates, eqSet.NumConstraints);
		}


		protected EquationInfo GetEquationInfo(double[] parameters)
		{
			LinDiffEquationSet eqSet = m_eqSetProvider.GetEquationSet(parameters);
			return GetEquationInfo(eqSet);
		}

		/// <summary>
		/// Determines whether index i of state of the system should be treated
		/// as initial conditions
		/// </summary>
		/// <param name="coeffs">Vector of coefficients we use</param>
		/// <param name="indexCoeff">The initial coefficient index</param>
		protected bool IsCoeffZero(double[] coeffs, int indexCoeff)
		{
			// An index past the end of the array counts as a zero coefficient.
			if(indexCoeff >= coeffs.Length) return true;
			return coeffs[indexCoeff] == 0;
		}

		/// <summary>
		/// Holds the initial and final state values found when the constraints are solved; the
		/// arrays are stored as given, without copying.
		/// </summary>
		protected class SolvedConstraints
		{
			internal readonly double [] InitialValues;
			internal readonly double [] FinalValues;

			internal SolvedConstraints(double [] initialValues, double[] finalValues)
			{			
				InitialValues = initialValues;
				FinalValues = finalValues;
			}
		}

		/// <summary>
		/// Type that represents the diffeq set remaining when the
		/// initial and final values have been transformed to
		/// unknown sources with high certainties.
		/// </summary>
		protected class SolvedConstraintsDiffEquationSet
		{
			internal readonly SolvedConstraints SolvedConstraints;
			internal readonly LinDiffEquationSet EquationSet;
			
			internal SolvedConstraintsDiffEquationSet(SolvedConstraints solvedConstraints, LinDiffEquationSet equationSet)
			{
				this.SolvedConstraints = solvedConstraints;
				this.EquationSet = equationSet;
			}
		}
		

		/// <summary>
		/// Holds the source, state and constraint counts read from an equation set.
		/// </summary>
		protected class EquationInfo
		{	
			public readonly int NumSources;
			public readonly int NumStates;
			public readonly int NumConstraints;

			internal EquationInfo(int numSources, int numStates, int numConstraints)
			{
				this.NumSources = numSources;
				this.NumStates = numStates;
				this.NumConstraints = numConstraints;
			}
		}

		/// <summary>
		/// One shared logger serves every instance of this type.
		/// </summary>
		static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(LinDiffDynamicsBase2));

	}
}
