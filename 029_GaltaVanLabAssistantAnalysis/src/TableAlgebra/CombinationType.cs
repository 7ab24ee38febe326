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
		Generic
	}
}
