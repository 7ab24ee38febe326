/*
 * Checks VanillaTimer and TimerEx. VanillaTimer ticks only while enabled and, when given a
 * SyncRootObject, runs its callback holding that lock. TimerEx keeps calling its periodic callback
 * after one call throws.
 */
using System;
using System.Threading;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	/// <summary>The rules of the timers.</summary>
	public class TimerTests
	{
		[Test]
		public void VanillaTimerTicksAtItsIntervalUntilStopped()
		{
			int ticks = 0;
			using (VanillaTimer timer = new VanillaTimer(delegate { Interlocked.Increment(ref ticks); }, 20))
			{
				Thread.Sleep(100);
				Assert.AreEqual(0, ticks, "ticks before it is enabled");
				timer.Enabled = true;
				Thread.Sleep(300);
				timer.Enabled = false;
				int counted = ticks;
				// 300 ms at a 20 ms interval would be about 15 ticks; the wide range allows for
				// scheduling delays.
				Assert.That(counted, Is.InRange(3, 16));
				Thread.Sleep(100);
				Assert.AreEqual(counted, ticks, "ticks after it is stopped");
			}
		}

		[Test]
		public void VanillaTimerTicksHoldingItsSyncRoot()
		{
			object syncRoot = new object();
			ManualResetEvent ticked = new ManualResetEvent(false);
			bool held = false;
			using (VanillaTimer timer = new VanillaTimer(delegate { held = Monitor.IsEntered(syncRoot); ticked.Set(); }, 10000))
			{
				timer.SyncRootObject = syncRoot;
				// With a 10 s interval, only a snappy start can tick within the 5 s wait.
				timer.SnappyStart = true;
				timer.Start();
				Assert.IsTrue(ticked.WaitOne(5000), "a snappy start ticks at once");
				Assert.IsTrue(held);
			}
		}

		[Test]
		public void TimerExKeepsTickingAfterACallbackThrows()
		{
			int calls = 0;
			ManualResetEvent second = new ManualResetEvent(false);
			// With a due time of 0 and a 20 ms period, the first call throws at once, and a second
			// call must still arrive.
			using (new TimerEx(delegate {
				if (Interlocked.Increment(ref calls) == 1)
					throw new InvalidOperationException("first call fails");
				second.Set();
			}, null, 0, 20))
			{
				Assert.IsTrue(second.WaitOne(5000));
			}
		}
	}
}
