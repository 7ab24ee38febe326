using System;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Schema;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra
{
	/// <summary>
	/// Enumerates the combination types of a column.
	/// </summary>
	public enum CombinationType
	{
		/// <summary>
		/// Combination by index.
		/// </summary>
		Index,
		/// <summary>
		/// Relative combination.
		/// </summary>
		Relative,
		/// <summary>
		/// Absolute combination.
		/// </summary>
		Absolute,
		/// <summary>
		/// Two-dimensional combination.
		/// </summary>
		Generic,

		// The names that the linear combination editor gives the same types: its source columns
		// are combined by row index, by interpolation on the absolute time, by a relative
		// coordinate, or on a generic coordinate.
		ByOrdinal = Index,
		ByInterpolation = Absolute,
		ByCoord = Relative,
		SubBaseline = Generic
	}
}
