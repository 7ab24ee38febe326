using System.Globalization;
using System.Resources;

namespace GaltaVan.LabAssistant.Core
{
	/// <summary>
	/// The suite's texts. The suite ships no string table, so a text is its own key, as command
	/// texts default to their ids.
	/// </summary>
	public static class LabAssistantResources
	{
		private static readonly ResourceManager defaultResources = new KeyResourceManager();

		/// <summary>The resource manager that the texts are looked up in.</summary>
		public static ResourceManager GetDefault()
		{
			return defaultResources;
		}

		public static string GetDefaultString(string key)
		{
			return defaultResources.GetString(key);
		}

		/// <summary>Answers every key with the key itself.</summary>
		private sealed class KeyResourceManager : ResourceManager
		{
			public override string GetString(string name)
			{
				return name;
			}

			public override string GetString(string name, CultureInfo culture)
			{
				return name;
			}
		}
	}
}
