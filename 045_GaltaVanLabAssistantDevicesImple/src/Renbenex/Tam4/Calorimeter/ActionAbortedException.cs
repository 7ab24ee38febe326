using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	/// <summary>
	/// Thrown when a running action (a flash transfer) is aborted before it ends.
	/// </summary>
	public class ActionAbortedException : Exception
	{
		public ActionAbortedException()
			: base("The action was aborted.")
		{
		}
	}
}
