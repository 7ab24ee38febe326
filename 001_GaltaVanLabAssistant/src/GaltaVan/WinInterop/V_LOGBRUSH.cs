/*
 * Brush description, held as three integers: style, colour and hatch, in declared order.
 */
namespace GaltaVan.WinInterop
{
	internal struct V_LOGBRUSH
	{
		internal int lbStyle;
		internal int lbColor;
		internal int lbHatch;
	}
}
