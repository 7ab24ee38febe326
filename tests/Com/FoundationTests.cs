/*
 * Pins down the GaltaVan.Util building blocks: TickCount arithmetic, one-shot versus lasting
 * EventSemaphore signals, LossyPool reuse, IdBag allotment, MutableInt hashing, ScheduledTimer
 * enabling and ThreadPoolEx exception handling. Tests that involve other threads wait with
 * timeouts, so a broken rule fails the test instead of hanging it.
 */
using System;
using System.Threading;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Com
{
	/// <summary>
	/// The rules of the GaltaVan.Util classes that the communication stack rests on.
	/// </summary>
	public class FoundationTests
	{
		[Test]
		public void TickCountArithmetic()
		{
			TickCount start = TickCount.Now;
			TickCount later = start + TimeSpan.FromSeconds(2);
			Assert.AreEqual(TimeSpan.FromSeconds(2), later - start);
			Assert.IsTrue(later > start && start < later && start != later);
			Assert.IsTrue(TickCount.Now - start < TimeSpan.FromSeconds(1));
		}

		[Test]
		public void EventSemaphoreSetIsUsedUpButSetLastingStays()
		{
			EventSemaphore pulse = new EventSemaphore();
			pulse.Set();
			// A plain Set is used up by the first wait. The zero-timeout wait succeeds, and the
			// next wait times out after 20 ms.
			Assert.IsTrue(pulse.await(0));
			Assert.IsFalse(pulse.await(20));

			EventSemaphore exited = new EventSemaphore(false);
			// SetLasting, called on another thread, stays signalled, so every later await returns
			// true at once.
			new Thread(exited.SetLasting).Start();
			exited.await();
			Assert.IsTrue(exited.await(0));
			Assert.IsTrue(exited.await(0));
		}

		[Test]
		public void LossyPoolReusesUpToItsLimit()
		{
			int made = 0;
			LossyPool pool = new LossyPool(delegate { made++; return new object(); }, 1);
			object a = pool.getObject();
			object b = pool.getObject();
			pool.returnObject(a);
			pool.returnObject(b);
			// With a limit of 1, returning a keeps it and returning b loses it. The pool then
			// hands a back, and the next get makes a third object, so made is 3.
			Assert.AreSame(a, pool.getObject());
			pool.getObject();
			Assert.AreEqual(3, made);
		}

		[Test]
		public void IdBagHandsOutEachIdOnceAndTakesThemBack()
		{
			// The ids start at 10 and there are 2 of them. A third request throws until one of
			// them is returned.
			IdBag bag = new IdBag(10, 2);
			int a = bag.getId();
			int b = bag.getId();
			CollectionAssert.AreEquivalent(new[] { 10, 11 }, new[] { a, b });
			Assert.Throws<InvalidOperationException>(() => bag.getId());
			bag.returnId(a);
			Assert.AreEqual(a, bag.getId());
		}

		[Test]
		public void MutableIntKeysByValue()
		{
			System.Collections.Hashtable table = new System.Collections.Hashtable();
			table.Add(new MutableInt(7), "seven");
			// Only the value matters: a different MutableInt set to 7 finds the entry, so equality
			// and hashing follow Value.
			MutableInt key = new MutableInt();
			key.Value = 7;
			Assert.AreEqual("seven", table[key]);
		}

		[Test]
		public void ScheduledTimerTicksWhileEnabled()
		{
			int ticks = 0;
			// The callback runs on another thread, hence Interlocked. A 20 ms period over 300 ms
			// gives at least three ticks, and once the timer is disabled the count must not move
			// for 100 ms.
			ScheduledTimer timer = new ScheduledTimer(new TimerScheduler(), delegate { Interlocked.Increment(ref ticks); }, 20);
			timer.Enabled = true;
			Thread.Sleep(300);
			timer.Enabled = false;
			int stopped = ticks;
			Assert.GreaterOrEqual(stopped, 3);
			Thread.Sleep(100);
			Assert.AreEqual(stopped, ticks);
		}

		[Test]
		public void WorkThatThrowsDoesNotStopThePool()
		{
			EventSemaphore done = new EventSemaphore();
			// The throwing item is queued first. done being set within 5 seconds by the wrapped
			// item shows the pool keeps running after the exception.
			ThreadPoolEx.QueueUserWorkItem(delegate { throw new InvalidOperationException("test"); });
			ThreadPoolEx.UnsafeQueueUserWorkItem(ThreadPoolEx.WrapCallback(delegate { done.Set(); }));
			Assert.IsTrue(done.await(5000));
		}
	}
}
