using System;

namespace GaltaVan.LabAssistant.Server.Device
{
	/// <summary>
	/// A record containing the name of a com port and whether the name is an advanced one.
	/// </summary>
	[Serializable]
	public class PortName
	{
		private bool isAdvanced;
		private string name;

		public PortName(bool isAdvanced, string name)
		{
			this.isAdvanced = isAdvanced;
			this.name = name;
		}
	}
}
