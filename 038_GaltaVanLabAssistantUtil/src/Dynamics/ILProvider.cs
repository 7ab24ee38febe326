using GaltaVan.DataSets;
using GaltaVan.DataSets.Query;

namespace GaltaVan.LabAssistant.Util.Dynamics {
    /// <summary>
    /// This abstract delegate points to a function to be used as a provider
    /// for a single (almost always unconstrained) equation.
    /// </summary>
	public delegate LinearEquation SingleEquationProvider(double[] parameters);
	public delegate LinearEquation[] EquationProvider(double[] parameters);
	public delegate LinearSystem LinearSystemProvider(double[] parameters);
	public delegate bool ReasonProvider(double[] parameters);

	/// <summary>
    /// A lagrangian provider is a set of methods that access a space
    /// of lagrangians.
    /// </summary>
	public interface ILagrangianProvider : ILinDiffEquationSetProvider {
	    /// <summary>
	    /// Returns the lagrangian for any given number of parameters.
	    /// </summary>
	    LinDiffLagrangian GetLagrangian(double[] parameters);
    	/// <summary>
    	/// Indices of parameters on which the Lagrangian depends only linearly.
    	/// </summary>
    	int[] GuaranteedLinearParameterIndices { get; }
	}
}
