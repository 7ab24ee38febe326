/*
 * Checks that HangMonitor.PostHangReport logs one message that starts with the hang text, names
 * each blocking thread and carries the caller's stack. The message is captured by a MemoryAppender
 * on HangMonitor's log4net logger.
 */
using System.Threading;
using GaltaVan.Util;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class HangMonitorTests
	{
		[Test]
		public void TheReportNamesTheHangAndTheBlockingThreads()
		{
			Logger logger = (Logger)LogManager.GetLogger(typeof(HangMonitor)).Logger;
			MemoryAppender memory = new MemoryAppender();
			logger.Repository.Configured = true;
			logger.AddAppender(memory);
			Thread blocker = new Thread(() => { }) { Name = "value writer" };
			try
			{
				HangMonitor.PostHangReport("Waiting for value lock acquisition", new[] { blocker }, 0);
			}
			finally
			{
				// The appender is detached in finally, so later logging does not reach it.
				logger.RemoveAppender(memory);
			}

			Assert.AreEqual(1, memory.GetEvents().Length);
			string report = memory.GetEvents()[0].RenderedMessage;
			StringAssert.StartsWith("Hang: Waiting for value lock acquisition", report);
			StringAssert.Contains("blocked by thread 'value writer'", report);
			// The test's own method name appears, so the report carries the calling stack.
			StringAssert.Contains("TheReportNamesTheHangAndTheBlockingThreads", report);
		}
	}
}
