using System;

namespace GaltaVan.UI.Plots
{
	/// <summary>How the plot parts on one axis share it: one scale for all, each its own
	/// scale (MultiScale), or each its own offset (MultiOffset).</summary>
	public enum AxisMergeType
	{
		NONE = 0,
		NOTHING = NONE,
		SCALE = 1,
		OFFSET = 2,

		MERGE_SCALING = SCALE,
		MERGE_OFFSET = OFFSET,
		MULTISCALE = SCALE,
		MULITPLEOFFSET = OFFSET,
	}
}
