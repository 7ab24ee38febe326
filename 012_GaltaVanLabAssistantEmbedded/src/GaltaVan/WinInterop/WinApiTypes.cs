/*
 * Holds Win32 interop structures and callback signatures: a blend function, a float transform
 * matrix, a brush description, and callbacks for window enumeration and mouse hooks.
 */
#region Using directives

using System;

#endregion

namespace GaltaVan.WinInterop
{
	internal struct BLENDFUNCTION
	{
		internal byte BlendOp;
		internal byte BlendFlags;
		internal byte SourceConstantAlpha;
		internal byte AlphaFormat;
	}

	internal struct V_XFORM
	{
		internal float eM11;
		internal float eM12;
		internal float eM21;
		internal float eM22;
		internal float eDx;
		internal float eDy;
	}

	internal struct V_LOGBRUSH
	{
		internal int lbStyle;
		internal int lbColor;
		internal int lbHatch;
	}

    /// <summary>
    /// Matches the EnumThreadWindows callback, where returning true continues the enumeration.
    /// </summary>
    internal delegate bool EnumThreadWndProc (IntPtr hwnd, IntPtr lParam);
    internal delegate IntPtr MouseProc (int nCode, IntPtr wParam, IntPtr lParam);
}
