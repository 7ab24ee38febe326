using System.Diagnostics;

namespace GaltaVan.Diagnostics
{
	/// <summary>
	/// Checks of what the code takes for granted. A failed check does not stop the program: it is
	/// logged as an error, with the place it was made and the stack that led there.
	/// </summary>
	public static class Diagnostic
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(Diagnostic));

		/// <summary>Logs <paramref name="message"/> at <paramref name="location"/> when <paramref name="condition"/> is false.</summary>
		public static void Assert(bool condition, string message, string location)
		{
			if (condition)
				return;
			dbgLogger.Error(string.Format("Assertion failed in {0}: {1}", location, message),
				new StackTrace(1, true).ToString());
		}
	}
}
