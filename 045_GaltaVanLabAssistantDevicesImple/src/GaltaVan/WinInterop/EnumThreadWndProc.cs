/*
 * Callback signature for enumerating a thread's windows; the return value tells whether to
 * continue.
 */
using System;

namespace GaltaVan.WinInterop {

	internal delegate bool EnumThreadWndProc(IntPtr hwnd, IntPtr lParam);
}
