using System;
using System.Security;

namespace GaltaVan.WinInterop
{
	/// <summary>
	/// Callback used when enumerating the windows of a thread.
	/// </summary>
	internal delegate bool EnumThreadWndProc(IntPtr hwnd, IntPtr lParam);
}
