using System;

namespace GaltaVan.UI.Plots
{
	/// <summary>Whether a logarithmic axis writes its tick texts as powers of its base (10^3).</summary>
	public enum BaseExponentFormUse
	{
		False = 0,
		True = 1,
		Auto = 2,
	}
}
