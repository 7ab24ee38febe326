/*
 * Runs the supplied ThreadStart through the private Run method, so exceptions escaping it are
 * caught there. The wrapped Thread is created unstarted in the constructor, so its name,
 * background flag, priority and cultures can be set before Start. The other members pass straight
 * through to that Thread.
 */
using System;
using System.Globalization;
using System.Threading;
using GaltaVan.Diagnostics;

namespace GaltaVan.Util
{
	/// <summary>
	/// A thread whose body is guarded: an exception that escapes it is logged, with the thread's
	/// name, instead of ending the process.
	/// </summary>
	public class ThreadEx
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ThreadEx));

		private readonly ThreadStart start;
		private readonly Thread thread;

		public ThreadEx(ThreadStart start)
		{
			this.start = start;
			thread = new Thread(new ThreadStart(Run));
		}

		private void Run()
		{
			try
			{
				// An abort ends the thread without a log entry; only other exceptions are logged.
				start();
			}
			catch (ThreadAbortException)
			{
			}
			catch (Exception e)
			{
				// Uses the thread's Name, or, when none was set, the name of the start delegate's
				// method; a start method named Loop logs as "Loop".
				dbgLogger.Error("Unhandled exception on thread " + (thread.Name ?? start.Method.Name), e);
			}
		}

		/// <summary>
		/// The underlying thread.
		/// </summary>
		public Thread Thread
		{
			get { return thread; }
		}

		public string Name
		{
			get { return thread.Name; }
			set { thread.Name = value; }
		}

		public bool IsBackground
		{
			get { return thread.IsBackground; }
			set { thread.IsBackground = value; }
		}

		public ThreadPriority Priority
		{
			get { return thread.Priority; }
			set { thread.Priority = value; }
		}

		public CultureInfo CurrentCulture
		{
			get { return thread.CurrentCulture; }
			set { thread.CurrentCulture = value; }
		}

		public CultureInfo CurrentUICulture
		{
			get { return thread.CurrentUICulture; }
			set { thread.CurrentUICulture = value; }
		}

		public bool IsAlive
		{
			get { return thread.IsAlive; }
		}

		public int ManagedThreadId
		{
			get { return thread.ManagedThreadId; }
		}

		/// <summary>
		/// As with Thread, Start can be called only once, and settings such as IsBackground belong
		/// before it.
		/// </summary>
		public void Start()
		{
			thread.Start();
		}

		public void Join()
		{
			thread.Join();
		}

		public bool Join(int millisecondsTimeout)
		{
			return thread.Join(millisecondsTimeout);
		}

		public void Interrupt()
		{
			thread.Interrupt();
		}

		public void Abort()
		{
			thread.Abort();
		}
	}
}
