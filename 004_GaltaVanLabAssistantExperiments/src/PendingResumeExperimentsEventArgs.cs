using System;


namespace GaltaVan.LabAssistant.Experiments
{
	/// <summary>
	/// Class to hold the event arguments for event PendingResumeExperimentsEvent.
	/// </summary>
	public partial class PendingResumeExperimentsEventArgs : EventArgs
	{
	}
}
