using System;

namespace GaltaVan.UI.Plots
{
	/// <summary>Options of an axis given at construction.</summary>
	[Flags]
	public enum AxisFlags
	{
		None = 0,
		/// <summary>The tick texts and unit use a unit prefix (k, m, u, ...) instead of an exponent.</summary>
		IncludePrefixes = 1,
	}
}
