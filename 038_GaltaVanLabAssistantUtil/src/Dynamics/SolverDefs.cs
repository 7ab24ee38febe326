/*
 * Holds one compile-time boolean constant, Spline, set to true.
 */
namespace GaltaVan.LabAssistant.Util.Dynamics {
	internal class SolverDefs {
		internal const bool Spline = true;
	}
}
