/*
 * GDI-style transform: the eM fields form the 2×2 matrix, and eDx and eDy translate.
 */
namespace GaltaVan.WinInterop
{
	internal struct V_XFORM
	{
		internal float eM11;
		internal float eM12;
		internal float eM21;
		internal float eM22;
		internal float eDx;
		internal float eDy;
	}
}
