/*
 * Declares managed mirrors of Win32 structures for alpha blending, brushes, fonts and world
 * transforms, plus the callback delegate shapes for thread window enumeration and mouse hooks, for
 * use with native calls.
 */
using System;
using System.Runtime.InteropServices;

namespace GaltaVan.WinInterop
{
    internal struct BLENDFUNCTION
	{
		// Fields
		internal byte BlendOp;
		
		internal byte BlendFlags;
		
		internal byte SourceConstantAlpha;
		
		internal byte AlphaFormat;
	}

    internal delegate bool EnumThreadWndProc ( IntPtr hwnd, IntPtr lParam);

    internal delegate IntPtr MouseProc(int nCode, IntPtr wParam, IntPtr lParam);	

    /// <summary>Used when drawing to the control window.</summary>
	internal struct V_LOGBRUSH
	{
		// Fields
		internal int lbStyle;

		internal int lbColor;

		internal int lbHatch;
	}

	[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
	internal struct V_LOGFONT
	{
		// Fields
		internal int lfHeight;

		internal int lfWidth;

		internal int lfEscapement;

		internal int lfOrientation;

		internal int lfWeight;

		internal byte lfItalic;

		internal byte lfUnderline;

		internal byte lfStrikeOut;

		internal byte lfCharSet;

		internal byte lfOutPrecision;

		internal byte lfClipPrecision;

		internal byte lfQuality;

		internal byte lfPitchAndFamily;

		/// <summary>
		/// ByValTStr with SizeConst 32 marshals the face name inline as a fixed 32-character
		/// buffer, terminator included, in the character width chosen by CharSet.Auto.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst=32)]
		internal string lfFaceName;
	}

	/// <summary>Used for transformation in draw control.</summary>
	internal struct V_XFORM
	{
		// Fields
		internal float eM11;

		internal float eM12;

		internal float eM21;

		internal float eM22;

		/// <summary>
		/// The transform maps x to x*eM11 + y*eM21 + eDx and y to x*eM12 + y*eM22 + eDy.
		/// </summary>
		internal float eDx;

		internal float eDy;
	}
}
