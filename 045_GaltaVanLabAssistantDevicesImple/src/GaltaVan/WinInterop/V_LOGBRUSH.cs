/*
 * Interop struct describing a brush: style, color and hatch as integers.
 */
namespace GaltaVan.WinInterop {
	internal struct V_LOGBRUSH {
		internal int lbStyle;
		internal int lbColor;
		internal int lbHatch;
	}
}
