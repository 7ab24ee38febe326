using System;

namespace GaltaVan.Diagnostics
{
	/// <summary>
	/// A named logger: messages at five levels, with or without an exception.
	/// </summary>
	public interface ILogger
	{
		void Debug(string message);
		void Debug(string message, Exception t);
		void Info(string message);
		void Info(string message, Exception t);
		void Warn(string message);
		void Warn(string message, Exception t);
		void Error(string message);
		void Error(string message, Exception t);
		void Fatal(string message);
		void Fatal(string message, Exception t);

		bool IsDebugEnabled { get; }
		bool IsInfoEnabled { get; }
		bool IsWarnEnabled { get; }
		bool IsErrorEnabled { get; }
		bool IsFatalEnabled { get; }
	}
}
