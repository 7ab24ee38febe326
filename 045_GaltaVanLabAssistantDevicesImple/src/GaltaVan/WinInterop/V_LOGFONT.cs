/*
 * Interop struct describing a font, laid out field by field in sequence for marshalling.
 */
using System.Runtime.InteropServices;

namespace GaltaVan.WinInterop {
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
		/// The face name is marshalled inline as a fixed 32-character array, ANSI or Unicode as
		/// CharSet.Auto chooses.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		internal string lfFaceName;
	}
}
