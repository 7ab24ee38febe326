using System.Globalization;

namespace GaltaVan.LabAssistant.Devices.Protocols.RS485
{
	internal static class Tools
	{
		/// <summary>
		/// A number stored as text with a dot as decimal separator, whatever the user's language.
		/// </summary>
		internal static double ConvertEnUSStrToDouble(string text)
		{
			return double.Parse(text, NumberStyles.Float, CultureInfo.GetCultureInfo("en-US"));
		}
	}
}
