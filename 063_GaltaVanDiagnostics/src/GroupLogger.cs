/*
 * All instances share one static queue, its writer thread and the shutDown flag, and all three are
 * guarded by locking the queue; each instance adds only its own target logger to the messages it
 * queues. Enqueue starts the writer on first use and pulses it. Run exits only when the flag is
 * set and the queue is empty, so the join in Shutdown returns only after the last queued message
 * has been written.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GaltaVan.Diagnostics
{
	/// <summary>
	/// A logger for time-critical threads: a message is only queued by the caller, and one shared
	/// background thread writes the queued messages, in groups and in order, to the loggers they
	/// were meant for. Shutdown writes what is still queued and stops that thread; messages logged
	/// after it are written at once.
	/// </summary>
	public class GroupLogger : ILogger
	{
		private enum Level { Debug, Info, Warn, Error, Fatal }

		/// <summary>
		/// Each message carries its target because the queue is shared by every GroupLogger
		/// instance.
		/// </summary>
		private struct Message
		{
			internal ILogger Target;
			internal Level Level;
			internal string Text;
			internal Exception Exception;
		}

		private static readonly Queue<Message> queue = new Queue<Message>();
		private static Thread writer;
		private static bool shutDown;

		private readonly ILogger logger;

		public GroupLogger(ILogger logger)
		{
			this.logger = logger;
		}

		/// <summary>Writes every queued message and stops the writer thread.</summary>
		public static void Shutdown()
		{
			Thread thread;
			lock (queue)
			{
				shutDown = true;
				Monitor.PulseAll(queue);
				thread = writer;
				writer = null;
			}
			// The join happens outside the lock, because the writer needs the lock to drain the
			// queue; called from the writer thread itself, the join would never return, so in that
			// case only the flag is set.
			if (thread != null && thread != Thread.CurrentThread)
				thread.Join();
		}

		private void Enqueue(Level level, string text, Exception exception)
		{
			Message message = new Message();
			message.Target = logger;
			message.Level = level;
			message.Text = text;
			message.Exception = exception;
			lock (queue)
			{
				if (!shutDown)
				{
					queue.Enqueue(message);
					// Started here rather than in a static constructor, so no thread exists until
					// something is logged; it is a background thread, so it does not keep the
					// process alive, and only Shutdown waits for it.
					if (writer == null)
					{
						writer = new Thread(Run);
						writer.Name = "GroupLogger writer";
						writer.IsBackground = true;
						writer.Start();
					}
					Monitor.Pulse(queue);
					return;
				}
			}
			// After Shutdown the message is written on the caller's thread, outside the lock.
			Write(message);
		}

		private static void Run()
		{
			for (;;)
			{
				Message[] group;
				lock (queue)
				{
					// Loops so that it waits again whenever it wakes and finds neither a message
					// nor the flag.
					while (queue.Count == 0 && !shutDown)
						Monitor.Wait(queue);
					if (queue.Count == 0)
						return;
					// Takes the whole queue at once and in order, and writes it after releasing
					// the lock, so callers can keep adding messages meanwhile.
					group = queue.ToArray();
					queue.Clear();
				}
				foreach (Message message in group)
					Write(message);
			}
		}

		private static void Write(Message message)
		{
			ILogger target = message.Target;
			switch (message.Level)
			{
				case Level.Debug:
					if (message.Exception == null) target.Debug(message.Text); else target.Debug(message.Text, message.Exception);
					break;
				case Level.Info:
					if (message.Exception == null) target.Info(message.Text); else target.Info(message.Text, message.Exception);
					break;
				case Level.Warn:
					if (message.Exception == null) target.Warn(message.Text); else target.Warn(message.Text, message.Exception);
					break;
				case Level.Error:
					if (message.Exception == null) target.Error(message.Text); else target.Error(message.Text, message.Exception);
					break;
				// Fatal is the only level left for this branch.
				default:
					if (message.Exception == null) target.Fatal(message.Text); else target.Fatal(message.Text, message.Exception);
					break;
			}
		}

		/// <summary>
		/// The level is checked now, on the caller's thread, so a disabled level costs no queuing.
		/// </summary>
		public void Debug(string message) { if (logger.IsDebugEnabled) Enqueue(Level.Debug, message, null); }
		public void Debug(string message, Exception t) { if (logger.IsDebugEnabled) Enqueue(Level.Debug, message, t); }
		public void Info(string message) { if (logger.IsInfoEnabled) Enqueue(Level.Info, message, null); }
		public void Info(string message, Exception t) { if (logger.IsInfoEnabled) Enqueue(Level.Info, message, t); }
		public void Warn(string message) { if (logger.IsWarnEnabled) Enqueue(Level.Warn, message, null); }
		public void Warn(string message, Exception t) { if (logger.IsWarnEnabled) Enqueue(Level.Warn, message, t); }
		public void Error(string message) { if (logger.IsErrorEnabled) Enqueue(Level.Error, message, null); }
		public void Error(string message, Exception t) { if (logger.IsErrorEnabled) Enqueue(Level.Error, message, t); }
		public void Fatal(string message) { if (logger.IsFatalEnabled) Enqueue(Level.Fatal, message, null); }
		public void Fatal(string message, Exception t) { if (logger.IsFatalEnabled) Enqueue(Level.Fatal, message, t); }

		public bool IsDebugEnabled { get { return logger.IsDebugEnabled; } }
		public bool IsInfoEnabled { get { return logger.IsInfoEnabled; } }
		public bool IsWarnEnabled { get { return logger.IsWarnEnabled; } }
		public bool IsErrorEnabled { get { return logger.IsErrorEnabled; } }
		public bool IsFatalEnabled { get { return logger.IsFatalEnabled; } }
	}
}
