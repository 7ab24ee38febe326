using System;

namespace GaltaVan.Util
{
	/// <summary>The short way to report an exception that should not have happened.</summary>
	public static class Unexpected
	{
		/// <summary>Logs the exception and tells the user through <see cref="ExceptionManager.UnhandledException"/>.</summary>
		public static void exception(Exception e)
		{
			ExceptionManager.UnexpectedException(e, true);
		}
	}
}
