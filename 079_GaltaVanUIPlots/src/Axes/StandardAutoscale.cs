using System;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// How an axis follows its data (ScalarAxis.Autoscale). The stored form is the value less
	/// one (the report's "scaling.rescale"). The parts name the modes in several ways; each name
	/// below is one of the five.
	/// </summary>
	public enum StandardAutoscale
	{
		/// <summary>Manual: the range stays as set.</summary>
		NONE = 1,
		/// <summary>The range covers all data of the axis, widened to whole tick steps.</summary>
		MIN_MAX_ALL = 2,
		/// <summary>The range covers the data that lies in the visible range of the other axis.</summary>
		MIN_MAX_SCREEN = 3,
		/// <summary>The range keeps its length and ends at the latest data (scrolls right).</summary>
		LOCKED_X = 4,
		/// <summary>The range keeps its start and ends at the latest data.</summary>
		MAX_X = 5,

		None = NONE, Disable = NONE, CURRENT = NONE, NEXT = NONE, Unrestricted = NONE,

		Autoscale = MIN_MAX_ALL, Auto = MIN_MAX_ALL, Always = MIN_MAX_ALL, All = MIN_MAX_ALL,
		Yes = MIN_MAX_ALL, FitData = MIN_MAX_ALL, FitXY = MIN_MAX_ALL, ALL_X = MIN_MAX_ALL,
		ALL_Y = MIN_MAX_ALL, Both = MIN_MAX_ALL, AsSoonAsPossible = MIN_MAX_ALL, Primary = MIN_MAX_ALL,
		Present = MIN_MAX_ALL, FORCED = MIN_MAX_ALL, IncludeZero = MIN_MAX_ALL,
		EXACT = MIN_MAX_ALL, EXACT_BASELINE_ZERO = MIN_MAX_ALL, AutoscaleMax = MIN_MAX_ALL,

		VISIBLE = MIN_MAX_SCREEN, PartialAutoscale = MIN_MAX_SCREEN,

		LockRange = LOCKED_X, ScrollRight = LOCKED_X, startinguncheck = LOCKED_X, MoveOnly = LOCKED_X,
		GRID_X = LOCKED_X,

		start = MAX_X, AxisMaximum = MAX_X, LEFT_X_BORDER = MAX_X,
		ForceXValue = MAX_X, Plus = MAX_X,
	}
}
