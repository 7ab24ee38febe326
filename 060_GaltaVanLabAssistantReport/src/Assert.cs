using System;

namespace GaltaVan.LabAssistant.Report
{
	/// <summary>
	/// Checks of what the report code takes for granted: a check that fails throws.
	/// </summary>
	internal static class Assert
	{
		internal static void que(bool condition)
		{
			if (!condition)
				throw new InvalidOperationException("Assertion failed");
		}
	}
}
