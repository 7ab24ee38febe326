using System.Globalization;

namespace GaltaVan.LabAssistant.Core
{
	/// <summary>
	/// The user's culture, recorded at start before the threads are switched to en-US, for what
	/// is read or written in the user's own format (CSV import and export).
	/// </summary>
	public static class LabAssistantCulture
	{
		private static CultureInfo defaultCulture;

		/// <summary>The recorded culture; the current culture until one is recorded.</summary>
		public static CultureInfo DefaultCulture
		{
			get { return defaultCulture ?? CultureInfo.CurrentCulture; }
		}

		public static void SetDefaultCulture(CultureInfo culture)
		{
			defaultCulture = culture;
		}
	}
}
