/*
 * Checks DelayCaller, which turns a burst of Trig calls into one callback after its delay and
 * drops a pending callback when disposed.
 */
using System;
using System.Threading;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class DelayCallerTests
	{
		[Test]
		public void BurstOfTriggersGivesOneDelayedCall()
		{
			int calls = 0;
			using (DelayCaller caller = new DelayCaller(TimeSpan.FromMilliseconds(100), delegate { Interlocked.Increment(ref calls); }))
			{
				caller.Trig();
				caller.Trig();
				caller.Trig();
				// Nothing runs synchronously; the callback waits out the 100 ms delay.
				Assert.AreEqual(0, calls);
				Thread.Sleep(400);
				Assert.AreEqual(1, calls);
				// Once a call has fired, a new trigger arms it again.
				caller.Trig();
				Thread.Sleep(400);
				Assert.AreEqual(2, calls);
			}
		}

		[Test]
		public void DisposeDropsThePendingCall()
		{
			int calls = 0;
			DelayCaller caller = new DelayCaller(TimeSpan.FromMilliseconds(100), delegate { calls++; });
			caller.Trig();
			caller.Dispose();
			caller.Trig();
			Thread.Sleep(300);
			Assert.AreEqual(0, calls);
		}
	}
}
