using System;

namespace GaltaVan.LabAssistant.WatchDog.Updater
{
	/// <summary>
	/// Delegate type through which the SystemUpdater client can cancel the SystemUpdater object.
	/// </summary>
	public delegate void CancelInvoker();
}
