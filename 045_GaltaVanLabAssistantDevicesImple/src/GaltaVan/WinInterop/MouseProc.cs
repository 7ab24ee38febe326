/*
 * Mouse hook callback signature taking a hook code and message parameters.
 */
using System;

namespace GaltaVan.WinInterop {

	internal delegate IntPtr MouseProc(int nCode, IntPtr wParam, IntPtr lParam);
}
