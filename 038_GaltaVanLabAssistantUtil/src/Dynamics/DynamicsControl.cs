/*
 * Delegates and interfaces for linear differential models driven by a parameter vector. A provider
 * tests a parameter vector with CheckValidity and builds the equation set and projections from
 * that vector. Its source assembler takes inputs per linear-term handle between Begin, called at
 * an absolute time, and End, which returns the assembled sources. The delegates carry parameter
 * functions and timed single or paired samples, with relative or absolute time.
 */
using GaltaVan.Util.NumericInterOp;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Query;
using GaltaVan.Core;
using GaltaVan.Core.Logging;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	public delegate double MultiParameterFunction(double[] parameters);

	public delegate void TimedSingleDataHandler(double time, double data);
	public delegate void TimedTwinDataHandler(double time, double data1, double data2);

	public delegate void AbsTimedSingleDataHandler(GaltaVan.Util.AbsTime time, double data);
	public delegate void AbsTimedTwinDataHandler(GaltaVan.Util.AbsTime time, double data1, double data2);

	public interface ILinDiffEquationSetProvider {
		ILinDiffSourceAssembler SourceAssembler { get; }

		bool CheckValidity(double[] parameters);

		LinDiffEquationSet GetEquationSet(double[] parameters);

		LinDiffProjection GetProjection(
				LinearSystem term, double[] parameters);
	}

	public interface ILinDiffSourceAssembler {
		void Begin(GaltaVan.Util.AbsTime time);
		void Input(HandleLinearTerm hTerm, double value);
		AssembledSources End();
	}
}
