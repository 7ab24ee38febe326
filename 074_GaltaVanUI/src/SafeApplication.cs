using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GaltaVan.Util;

namespace GaltaVan.UI
{
	/// <summary>
	/// Application.Idle made safe for the forms that subscribe to it: a handler is held once however
	/// often it is added (several delayed requests give one pass), a handler removed while Idle runs
	/// is not called in that pass, and an exception from a handler is reported to
	/// <see cref="ExceptionManager"/> instead of ending the message loop; the other handlers still run.
	/// </summary>
	public static class SafeApplication
	{
		private static readonly object syncRoot = new object();
		private static readonly List<EventHandler> handlers = new List<EventHandler>();
		private static bool idleHooked;

		/// <summary>Raised, like Application.Idle, when the application's message queue is empty.</summary>
		public static event EventHandler Idle
		{
			add
			{
				if (value == null)
					return;
				lock (syncRoot)
				{
					if (!handlers.Contains(value))
						handlers.Add(value);
					if (!idleHooked)
					{
						Application.Idle += OnApplicationIdle;
						idleHooked = true;
					}
				}
			}
			remove
			{
				lock (syncRoot)
					handlers.Remove(value);
			}
		}

		private static void OnApplicationIdle(object sender, EventArgs e)
		{
			EventHandler[] current;
			lock (syncRoot)
				current = handlers.ToArray();
			foreach (EventHandler handler in current)
			{
				lock (syncRoot)
				{
					if (!handlers.Contains(handler))
						continue;
				}
				try
				{
					handler(sender, e);
				}
				catch (Exception ex)
				{
					ExceptionManager.UnexpectedException(ex);
				}
			}
		}
	}
}
