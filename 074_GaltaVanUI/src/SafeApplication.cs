using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>
	/// Application events whose handlers are called one by one: an exception in one handler is
	/// traced and does not keep the others from running, nor reach the message loop.
	/// </summary>
	public static class SafeApplication
	{
		private static EventHandler idle;

		public static event EventHandler Idle
		{
			add
			{
				if (idle == null)
					Application.Idle += new EventHandler(application_Idle);
				idle += value;
			}
			remove
			{
				idle -= value;
				if (idle == null)
					Application.Idle -= new EventHandler(application_Idle);
			}
		}

		private static void application_Idle(object sender, EventArgs e)
		{
			EventHandler handlers = idle;
			if (handlers == null)
				return;
			foreach (EventHandler handler in handlers.GetInvocationList())
			{
				try
				{
					handler(sender, e);
				}
				catch (Exception ex)
				{
					Trace.WriteLine("Application idle handler failed: " + ex);
				}
			}
		}
	}
}
