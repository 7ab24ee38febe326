using System;

namespace GaltaVan.LabAssistant.Server.Device
{
	/// <summary>
	/// A protocol that a com port can be set to use: its key, as the registry stores it, and the
	/// name that it is shown by.
	/// </summary>
	[Serializable]
	public class ComPortProtocol
	{
		private readonly string key;
		private readonly string displayName;

		public ComPortProtocol(string key, string displayName)
		{
			this.key = key;
			this.displayName = displayName;
		}

		public string Key
		{
			get { return key; }
		}

		public string DisplayName
		{
			get { return displayName; }
		}

		public override string ToString()
		{
			return displayName;
		}
	}
}
