using System;

namespace GaltaVan.Diagnostics
{
	/// <summary>
	/// Checks of what the code takes for granted: a check that fails throws.
	/// </summary>
	public static class Assert
	{
		public static void que(bool condition)
		{
			if (!condition)
				throw new InvalidOperationException("Assertion failed");
		}
	}
}
