using System;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// The name of a server property that changed, and its new value.
	/// </summary>
	[Serializable]
	public class PropertyValueChangedEventArgs : EventArgs
	{
		private string name;
		private object value;

		public PropertyValueChangedEventArgs(string name, object value)
		{
			this.name = name;
			this.value = value;
		}

		public string Name
		{
			get { return name; }
		}

		public object Value
		{
			get { return value; }
		}
	}
}
