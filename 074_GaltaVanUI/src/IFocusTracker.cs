using System;

namespace GaltaVan.UI
{
	/// <summary>Told by a dropped-down control which window took the focus from it.</summary>
	public interface IFocusTracker
	{
		void NewFocusWindow(IntPtr hwnd);
	}
}
