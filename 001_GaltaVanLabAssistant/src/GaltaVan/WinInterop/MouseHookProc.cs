/*
 * Signature for a Windows hook callback: hook code, two message parameters, pointer-sized result.
 */
using System;

namespace GaltaVan.WinInterop
{
	internal delegate IntPtr MouseProc(int nCode, IntPtr wParam, IntPtr lParam);
}
