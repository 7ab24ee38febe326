using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using GaltaVan.Util;

namespace GaltaVan.UI
{
	/// <summary>
	/// Application.Idle made safe for the forms that subscribe to it: a handler runs only on the
	/// thread that added it (Mono raises Application.Idle for the message loops of all threads), it
	/// is held once however often it is added (several delayed requests give one pass), a handler
	/// removed while Idle runs is not called in that pass, and an exception from a handler is
	/// reported to <see cref="ExceptionManager"/> instead of ending the message loop; the other
	/// handlers still run.
	/// </summary>
	public static class SafeApplication
	{
		private struct Entry
		{
			internal EventHandler Handler;
			internal Thread Thread;
		}

		private static readonly object syncRoot = new object();
		private static readonly List<Entry> entries = new List<Entry>();
		private static bool idleHooked;

		/// <summary>Raised, like Application.Idle, when the message queue of the subscribing thread is empty.</summary>
		public static event EventHandler Idle
		{
			add
			{
				if (value == null)
					return;
				lock (syncRoot)
				{
					if (IndexOf(value, Thread.CurrentThread) < 0)
						entries.Add(new Entry { Handler = value, Thread = Thread.CurrentThread });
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
				{
					int index = IndexOf(value, Thread.CurrentThread);
					if (index < 0)
						index = entries.FindIndex(e => e.Handler == value);
					if (index >= 0)
						entries.RemoveAt(index);
				}
			}
		}

		private static int IndexOf(EventHandler handler, Thread thread)
		{
			return entries.FindIndex(e => e.Handler == handler && e.Thread == thread);
		}

		private static void OnApplicationIdle(object sender, EventArgs e)
		{
			Thread thread = Thread.CurrentThread;
			List<EventHandler> current = new List<EventHandler>();
			lock (syncRoot)
			{
				foreach (Entry entry in entries)
					if (entry.Thread == thread)
						current.Add(entry.Handler);
			}
			foreach (EventHandler handler in current)
			{
				lock (syncRoot)
				{
					if (IndexOf(handler, thread) < 0)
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
