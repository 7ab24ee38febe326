/*
 * Checks the two composite loggers of GaltaVan.Diagnostics against RecordingLogger, which records
 * each call as level:text. MultiLogger forwards every call to each leaf, including leaves of
 * nested MultiLoggers. GroupLogger queues calls, drops levels its target has disabled, and writes
 * the rest in order. After Shutdown, later calls still reach the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GaltaVan.Diagnostics;
using NUnit.Framework;

namespace GaltaVan.Tests.Diagnostics
{
	[TestFixture]
	public class LoggerTests
	{
		/// <summary>Records what reaches it; levels below the given one are disabled.</summary>
		private sealed class RecordingLogger : IDetailedLogger
		{
			internal readonly List<string> Lines = new List<string>();
			private readonly int minLevel;

			internal RecordingLogger(int minLevel = 0) { this.minLevel = minLevel; }

			/// <summary>
			/// The lock keeps Lines consistent when calls arrive from another thread.
			/// </summary>
			private void Add(int level, string text) { lock (Lines) Lines.Add(level + ":" + text); }

			public void Debug(string message) { Add(0, message); }
			public void Debug(string message, Exception t) { Add(0, message + "!" + t.Message); }
			public void Debug(string message, string detailsText) { Add(0, message + "|" + detailsText); }
			public void Info(string message) { Add(1, message); }
			public void Info(string message, Exception t) { Add(1, message + "!" + t.Message); }
			public void Info(string message, string detailsText) { Add(1, message + "|" + detailsText); }
			public void Warn(string message) { Add(2, message); }
			public void Warn(string message, Exception t) { Add(2, message + "!" + t.Message); }
			public void Warn(string message, string detailsText) { Add(2, message + "|" + detailsText); }
			public void Error(string message) { Add(3, message); }
			public void Error(string message, Exception t) { Add(3, message + "!" + t.Message); }
			public void Error(string message, string detailsText) { Add(3, message + "|" + detailsText); }
			public void Fatal(string message) { Add(4, message); }
			public void Fatal(string message, Exception t) { Add(4, message + "!" + t.Message); }
			public void Fatal(string message, string detailsText) { Add(4, message + "|" + detailsText); }
			/// <summary>
			/// Levels run from 0 for Debug to 4 for Fatal, and a level is enabled when it is at
			/// least minLevel.
			/// </summary>
			public bool IsDebugEnabled { get { return minLevel <= 0; } }
			public bool IsInfoEnabled { get { return minLevel <= 1; } }
			public bool IsWarnEnabled { get { return minLevel <= 2; } }
			public bool IsErrorEnabled { get { return minLevel <= 3; } }
			public bool IsFatalEnabled { get { return minLevel <= 4; } }
		}

		[Test]
		public void MultiLoggerReachesEachLeaf()
		{
			RecordingLogger a = new RecordingLogger(), b = new RecordingLogger(), c = new RecordingLogger(3);
			MultiLogger multi = new MultiLogger(a, new MultiLogger(b, c));

			CollectionAssert.AreEqual(new[] { a, b, c }, MultiLogger.GetLeafLoggers(multi).ToArray());
			CollectionAssert.AreEqual(new[] { a }, MultiLogger.GetLeafLoggers(a).ToArray());

			// c has minLevel 3, so Warn is disabled for it, yet the line still reaches c.
			// MultiLogger forwards calls without checking each leaf's level.
			multi.Warn("hot", "bath 41.2");
			foreach (RecordingLogger leaf in new[] { a, b, c })
				CollectionAssert.AreEqual(new[] { "2:hot|bath 41.2" }, leaf.Lines);
			// This is true even though c disables Debug, because a and b allow it.
			Assert.IsTrue(multi.IsDebugEnabled);
		}

		[Test]
		public void GroupLoggerWritesQueuedMessagesInOrder()
		{
			RecordingLogger target = new RecordingLogger(1);
			GroupLogger logger = new GroupLogger(target);
			// The target's minLevel is 1, so this Debug call never reaches it.
			logger.Debug("dropped: level disabled");
			for (int i = 0; i < 100; i++)
				logger.Info("m" + i);
			logger.Error("failed", new InvalidOperationException("bus"));

			// Shutdown is static and acts for every GroupLogger. The 101 queued lines must be in
			// the target by the assert below.
			GroupLogger.Shutdown();
			// This Warn still reaches the target after Shutdown, and arrives last.
			logger.Warn("after shutdown");

			List<string> expected = Enumerable.Range(0, 100).Select(i => "1:m" + i).ToList();
			expected.Add("3:failed!bus");
			expected.Add("2:after shutdown");
			CollectionAssert.AreEqual(expected, target.Lines);
		}
	}
}
