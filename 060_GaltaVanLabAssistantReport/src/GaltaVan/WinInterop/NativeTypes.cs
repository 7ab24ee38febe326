/*
 * Managed copies of Win32 GDI and windowing types: a blend descriptor, brush, font and
 * world-transform records, plus callback signatures for enumerating a thread's windows and for
 * mouse hooks. Field order and widths must match the native declarations, because struct fields
 * are marshaled in declared order.
 */
using System;
using System.Runtime.InteropServices;

namespace GaltaVan.WinInterop {
	internal struct BLENDFUNCTION {
		internal byte BlendOp;
		internal byte BlendFlags;
		internal byte SourceConstantAlpha;
		internal byte AlphaFormat;
	}

	internal delegate bool EnumThreadWndProc(IntPtr hwnd, IntPtr lParam);

	internal delegate IntPtr MouseProc(int nCode, IntPtr wParam, IntPtr lParam);

	internal struct V_LOGBRUSH {
		internal int lbStyle;
		internal int lbColor;
		internal int lbHatch;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
	internal struct V_LOGFONT {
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
		/// ByValTStr with SizeConst 32 embeds the face name inline as a fixed 32-character array,
		/// and the Auto character set decides its character width.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		internal string lfFaceName;
	}

	internal struct V_XFORM {
		internal float eM11;
		internal float eM12;
		internal float eM21;
		internal float eM22;
		internal float eDx;
		internal float eDy;
	}
}
