using System;
using System.Collections.Generic;

namespace GaltaVan.Diagnostics
{
	/// <summary>
	/// A logger that hands every message on to each of several loggers, which may themselves be
	/// MultiLoggers. A level is enabled when it is enabled in any of them.
	/// </summary>
	public class MultiLogger : IDetailedLogger
	{
		private readonly IDetailedLogger[] loggers;

		public MultiLogger(params IDetailedLogger[] loggers)
		{
			this.loggers = (IDetailedLogger[])loggers.Clone();
		}

		/// <summary>
		/// The loggers that do the writing behind logger: the logger itself when it is not a
		/// MultiLogger, else the leaves of each of its loggers, depth first, in order.
		/// </summary>
		public static IEnumerable<IDetailedLogger> GetLeafLoggers(IDetailedLogger logger)
		{
			List<IDetailedLogger> leaves = new List<IDetailedLogger>();
			AddLeaves(logger, leaves);
			return leaves;
		}

		private static void AddLeaves(IDetailedLogger logger, List<IDetailedLogger> leaves)
		{
			MultiLogger multi = logger as MultiLogger;
			if (multi == null)
			{
				if (logger != null)
					leaves.Add(logger);
				return;
			}
			foreach (IDetailedLogger child in multi.loggers)
				AddLeaves(child, leaves);
		}

		public void Debug(string message) { foreach (IDetailedLogger l in loggers) l.Debug(message); }
		public void Debug(string message, Exception t) { foreach (IDetailedLogger l in loggers) l.Debug(message, t); }
		public void Debug(string message, string detailsText) { foreach (IDetailedLogger l in loggers) l.Debug(message, detailsText); }
		public void Info(string message) { foreach (IDetailedLogger l in loggers) l.Info(message); }
		public void Info(string message, Exception t) { foreach (IDetailedLogger l in loggers) l.Info(message, t); }
		public void Info(string message, string detailsText) { foreach (IDetailedLogger l in loggers) l.Info(message, detailsText); }
		public void Warn(string message) { foreach (IDetailedLogger l in loggers) l.Warn(message); }
		public void Warn(string message, Exception t) { foreach (IDetailedLogger l in loggers) l.Warn(message, t); }
		public void Warn(string message, string detailsText) { foreach (IDetailedLogger l in loggers) l.Warn(message, detailsText); }
		public void Error(string message) { foreach (IDetailedLogger l in loggers) l.Error(message); }
		public void Error(string message, Exception t) { foreach (IDetailedLogger l in loggers) l.Error(message, t); }
		public void Error(string message, string detailsText) { foreach (IDetailedLogger l in loggers) l.Error(message, detailsText); }
		public void Fatal(string message) { foreach (IDetailedLogger l in loggers) l.Fatal(message); }
		public void Fatal(string message, Exception t) { foreach (IDetailedLogger l in loggers) l.Fatal(message, t); }
		public void Fatal(string message, string detailsText) { foreach (IDetailedLogger l in loggers) l.Fatal(message, detailsText); }

		public bool IsDebugEnabled { get { return Array.Exists(loggers, l => l.IsDebugEnabled); } }
		public bool IsInfoEnabled { get { return Array.Exists(loggers, l => l.IsInfoEnabled); } }
		public bool IsWarnEnabled { get { return Array.Exists(loggers, l => l.IsWarnEnabled); } }
		public bool IsErrorEnabled { get { return Array.Exists(loggers, l => l.IsErrorEnabled); } }
		public bool IsFatalEnabled { get { return Array.Exists(loggers, l => l.IsFatalEnabled); } }
	}
}
