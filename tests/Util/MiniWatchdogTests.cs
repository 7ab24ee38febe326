/*
 * Checks MiniWatchdog: it warns once through the given ILogger under its name when it is not reset
 * within its timeout, and stays quiet while reset in time and after disposal. WarningLog keeps
 * only warnings, under a lock, and drops the other levels.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using GaltaVan.Diagnostics;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class MiniWatchdogTests
	{
		/// <summary>Keeps the warnings that reach it.</summary>
		private sealed class WarningLog : ILogger
		{
			internal readonly List<string> Warnings = new List<string>();

			public void Warn(string message) { lock (Warnings) Warnings.Add(message); }
			public void Warn(string message, Exception t) { Warn(message); }
			public void Debug(string message) { }
			public void Debug(string message, Exception t) { }
			public void Info(string message) { }
			public void Info(string message, Exception t) { }
			public void Error(string message) { }
			public void Error(string message, Exception t) { }
			public void Fatal(string message) { }
			public void Fatal(string message, Exception t) { }
			public bool IsDebugEnabled { get { return false; } }
			public bool IsInfoEnabled { get { return false; } }
			public bool IsWarnEnabled { get { return true; } }
			public bool IsErrorEnabled { get { return true; } }
			public bool IsFatalEnabled { get { return true; } }
		}

		[Test]
		public void WithoutResetItWarnsOnceUnderItsName()
		{
			WarningLog log = new WarningLog();
			using (new MiniWatchdog(TimeSpan.FromMilliseconds(100), "StirrerRate", log))
				Thread.Sleep(500);
			Assert.AreEqual(1, log.Warnings.Count);
			StringAssert.Contains("StirrerRate", log.Warnings[0]);
		}

		[Test]
		public void RegularResetsKeepItQuiet()
		{
			WarningLog log = new WarningLog();
			using (MiniWatchdog watchdog = new MiniWatchdog(TimeSpan.FromMilliseconds(300), "receiveBackwardPacket", log))
			{
				for (int i = 0; i < 10; i++)
				{
					// Each 60 ms gap is well under the 300 ms timeout.
					Thread.Sleep(60);
					watchdog.Reset();
				}
			}
			// Waiting past the timeout after disposal shows the disposed watchdog does not warn.
			Thread.Sleep(400);
			CollectionAssert.IsEmpty(log.Warnings);
		}
	}
}
