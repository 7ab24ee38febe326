namespace GaltaVan.UI
{
	/// <summary>Window message numbers that controls look for in WndProc.</summary>
	public static class NativeMethods
	{
		public const int WM_KILLFOCUS = 0x0008;
	}
}
