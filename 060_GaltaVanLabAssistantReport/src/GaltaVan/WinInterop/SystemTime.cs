using System;

namespace GaltaVan.WinInterop {
	/// <summary>
	/// The system clock as a double: seconds since 1.1.1970 00:00 UTC.
	/// </summary>
	public static class SystemTime {
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static double GetSystemDoubleTime() {
			return (DateTime.UtcNow - Epoch).Ticks / 1e7;
		}
	}
}
