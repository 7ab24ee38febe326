namespace GaltaVan.LabAssistant.WatchDog.Updater
{
	/// <summary>
	/// Event handler for status report events from the system updater.
	/// </summary>
	/// <param name="source">a reference to the system updator that initiated the report.</param>
	/// <param name="e">a SystemUpdaterStatusEventArgs instance containing the arguments to the report</param>
	public delegate void SystemUpdaterStatusEventHandler(object source, SystemUpdaterStatusEventArgs e);
}
