using System;

namespace GaltaVan.LabAssistant.WatchDog.Updater
{
	/// <summary>
	/// Delegate through which error events should be reported.
	/// </summary>
	public delegate void SystemUpdaterErrorEventHandler(object source, SystemUpdaterErrorEventArgs e);
}
