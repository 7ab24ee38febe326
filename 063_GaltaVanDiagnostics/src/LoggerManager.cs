using System;
using log4net;

namespace GaltaVan.Diagnostics
{
	/// <summary>
	/// Hands out the loggers of the suite. They write through log4net: Init configures it from the
	/// program's configuration file, or to the console where that file has no log4net section.
	/// </summary>
	public static class LoggerManager
	{
		private static readonly IDetailedLogger nullLogger = new Log4NetLogger(null);

		/// <summary>
		/// A logger that writes nothing and reports every level as disabled.
		/// </summary>
		public static IDetailedLogger NullLogger
		{
			get { return nullLogger; }
		}

		public static void Init()
		{
			log4net.Config.XmlConfigurator.Configure();
			if (!LogManager.GetRepository().Configured)
				log4net.Config.BasicConfigurator.Configure();
		}

		public static void Shutdown()
		{
			LogManager.Shutdown();
		}

		public static IDetailedLogger GetLogger(Type type)
		{
			return new Log4NetLogger(LogManager.GetLogger(type));
		}

		public static IDetailedLogger GetLogger(string name)
		{
			return new Log4NetLogger(LogManager.GetLogger(name));
		}

		/// <summary>
		/// Writes to a log4net logger; a details text goes on a line of its own below the message.
		/// </summary>
		private sealed class Log4NetLogger : IDetailedLogger
		{
			private readonly ILog log;

			internal Log4NetLogger(ILog log)
			{
				this.log = log;
			}

			private static string Join(string message, string detailsText)
			{
				return detailsText == null ? message : message + Environment.NewLine + detailsText;
			}

			public void Debug(string message) { if (IsDebugEnabled) log.Debug(message); }
			public void Debug(string message, Exception t) { if (IsDebugEnabled) log.Debug(message, t); }
			public void Debug(string message, string detailsText) { if (IsDebugEnabled) log.Debug(Join(message, detailsText)); }
			public void Info(string message) { if (IsInfoEnabled) log.Info(message); }
			public void Info(string message, Exception t) { if (IsInfoEnabled) log.Info(message, t); }
			public void Info(string message, string detailsText) { if (IsInfoEnabled) log.Info(Join(message, detailsText)); }
			public void Warn(string message) { if (IsWarnEnabled) log.Warn(message); }
			public void Warn(string message, Exception t) { if (IsWarnEnabled) log.Warn(message, t); }
			public void Warn(string message, string detailsText) { if (IsWarnEnabled) log.Warn(Join(message, detailsText)); }
			public void Error(string message) { if (IsErrorEnabled) log.Error(message); }
			public void Error(string message, Exception t) { if (IsErrorEnabled) log.Error(message, t); }
			public void Error(string message, string detailsText) { if (IsErrorEnabled) log.Error(Join(message, detailsText)); }
			public void Fatal(string message) { if (IsFatalEnabled) log.Fatal(message); }
			public void Fatal(string message, Exception t) { if (IsFatalEnabled) log.Fatal(message, t); }
			public void Fatal(string message, string detailsText) { if (IsFatalEnabled) log.Fatal(Join(message, detailsText)); }

			public bool IsDebugEnabled { get { return log != null && log.IsDebugEnabled; } }
			public bool IsInfoEnabled { get { return log != null && log.IsInfoEnabled; } }
			public bool IsWarnEnabled { get { return log != null && log.IsWarnEnabled; } }
			public bool IsErrorEnabled { get { return log != null && log.IsErrorEnabled; } }
			public bool IsFatalEnabled { get { return log != null && log.IsFatalEnabled; } }
		}
	}
}
