using System;
using System.Threading;
using GaltaVan.Diagnostics;

namespace GaltaVan.Util
{
	/// <summary>
	/// Queues work on the .NET thread pool. An exception that escapes a work item is logged instead
	/// of ending the process.
	/// </summary>
	public static class ThreadPoolEx
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ThreadPoolEx));

		/// <summary>
		/// A callback wrapped once, so that queueing it again and again makes no new delegate.
		/// </summary>
		public sealed class Wrapper
		{
			private readonly WaitCallback callback;
			internal readonly WaitCallback Guarded;

			internal Wrapper(WaitCallback callback)
			{
				this.callback = callback;
				Guarded = new WaitCallback(Run);
			}

			private void Run(object state)
			{
				try
				{
					callback(state);
				}
				catch (Exception e)
				{
					dbgLogger.Error("Unhandled exception in thread pool work item " + callback.Method.Name, e);
				}
			}
		}

		public static Wrapper WrapCallback(WaitCallback callback)
		{
			return new Wrapper(callback);
		}

		public static bool QueueUserWorkItem(WaitCallback callback)
		{
			return QueueUserWorkItem(callback, null);
		}

		public static bool QueueUserWorkItem(WaitCallback callback, object state)
		{
			return ThreadPool.QueueUserWorkItem(new Wrapper(callback).Guarded, state);
		}

		public static bool QueueUserWorkItem(Wrapper wrapper)
		{
			return ThreadPool.QueueUserWorkItem(wrapper.Guarded, null);
		}

		public static bool UnsafeQueueUserWorkItem(Wrapper wrapper)
		{
			return UnsafeQueueUserWorkItem(wrapper, null);
		}

		public static bool UnsafeQueueUserWorkItem(Wrapper wrapper, object state)
		{
			return ThreadPool.UnsafeQueueUserWorkItem(wrapper.Guarded, state);
		}
	}
}
