/*
 * Interop struct holding a 2D affine transform: four matrix elements plus a translation.
 */
namespace GaltaVan.WinInterop {
	internal struct V_XFORM {
		internal float eM11;
		internal float eM12;
		internal float eM21;
		internal float eM22;
		internal float eDx;
		internal float eDy;
	}
}
