using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace GaltaVan.Util
{
	/// <summary>
	/// A plain text log file: each line tells the time, the level, the source file and method and
	/// the message. Messages above the file's level are left out.
	/// </summary>
	public class LogFile
	{
		public enum LogLevel
		{
			Error = 1,
			Info = 2,
			Debug = 3,
		}

		private readonly string path;
		private readonly LogLevel level;
		private readonly object syncRoot = new object();

		/// <summary>
		/// Logs to <paramref name="path"/>; <paramref name="clobber"/> empties the file first,
		/// otherwise lines are added to what it holds.
		/// </summary>
		public LogFile(string path, bool clobber, LogLevel level)
		{
			this.path = path;
			this.level = level;
			string folder = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(folder))
				Directory.CreateDirectory(folder);
			if (clobber)
				File.WriteAllText(path, string.Empty);
		}

		/// <summary>The log of this program: its name with ".log", in the temporary folder.</summary>
		public static string GetLogPath()
		{
			return Path.Combine(Path.GetTempPath(), Process.GetCurrentProcess().ProcessName + ".log");
		}

		/// <summary>Whether a new log empties the old file: no, lines are added to it.</summary>
		public static bool Clobber()
		{
			return false;
		}

		/// <summary>The level that logs are written at: errors and information.</summary>
		public static LogLevel GetLogLevel()
		{
			return LogLevel.Info;
		}

		public void LogError(string file, string method, string message)
		{
			Write(LogLevel.Error, file, method, message);
		}

		public void LogInfo(string file, string method, string message)
		{
			Write(LogLevel.Info, file, method, message);
		}

		public void LogDebug(string file, string method, string message)
		{
			Write(LogLevel.Debug, file, method, message);
		}

		private void Write(LogLevel messageLevel, string file, string method, string message)
		{
			if (messageLevel > level)
				return;
			string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-5} {2} {3}: {4}{5}",
				DateTime.Now, messageLevel.ToString().ToUpperInvariant(), file, method, message, Environment.NewLine);
			lock (syncRoot)
				File.AppendAllText(path, line, Encoding.UTF8);
		}
	}
}
