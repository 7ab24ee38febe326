using GaltaVan.DataSets;

using GaltaVan.LabAssistant.DataSets;
using GaltaVan.Util.StdMath;

using DataSet = GaltaVan.DataSets.DataSet;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.Implementations
{
	/// <summary>
	/// Describes which type of differentiator to use.
	/// </summary>
	public enum DifferentiationType
	{
		/// <summary>
		/// A fitter that uses all the data in evaluations.
		/// </summary>
		SlidingWindow,
		/// <summary>
		/// A fitter that uses a prefix of the data in evaluations.
		/// </summary>
		SlidingWindowPartial,
		/// <summary>
		/// A simple, recurrence equation based differentiator.
		/// </summary>
		RC
	}

}
