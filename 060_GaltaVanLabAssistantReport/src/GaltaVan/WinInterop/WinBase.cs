using System;

namespace GaltaVan.WinInterop {
	/// <summary>The winbase.h values that the parts pass to and compare with Kernel calls.</summary>
	public static class WinBase {
		public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
		public const int PIPE_ACCESS_DUPLEX = 3;
		public const int PIPE_UNLIMITED_INSTANCES = 255;
	}
}
