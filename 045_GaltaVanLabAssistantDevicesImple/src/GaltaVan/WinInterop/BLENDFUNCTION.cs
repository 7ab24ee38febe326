/*
 * Interop struct holding four blend setting bytes: operation, flags, constant alpha and alpha
 * format.
 */
namespace GaltaVan.WinInterop {
	internal struct BLENDFUNCTION {
		internal byte BlendOp;
		internal byte BlendFlags;
		internal byte SourceConstantAlpha;
		internal byte AlphaFormat;
	}
}
