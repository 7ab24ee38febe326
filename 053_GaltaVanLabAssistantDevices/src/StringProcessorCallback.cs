using System;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Summary description for StringProcessorCallback.
	/// </summary>
	public delegate void StringProcessorCallback(String str);
}
