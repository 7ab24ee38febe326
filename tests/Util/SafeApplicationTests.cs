/*
 * Checks SafeApplication.Idle against WinForms Idle events raised by hand. A handler added twice
 * runs once per Idle, runs only on the thread that added it, is skipped once removed (even partway
 * through a pass), and still runs when an earlier handler throws. Count tallies the calls, and
 * RaiseIdle tallies the Idle events seen on the test thread so the two can be compared.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using GaltaVan.UI;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class SafeApplicationTests
	{
		private int calls;
		private int idles;

		private Thread testThread;

		private void Count(object sender, EventArgs e) { calls++; }

		/// <summary>
		/// Counts Idle only on the test thread, so events raised on other threads don't change the
		/// expected number.
		/// </summary>
		private void CountIdle(object sender, EventArgs e) { if (Thread.CurrentThread == testThread) idles++; }

		[SetUp]
		public void SetUp()
		{
			testThread = Thread.CurrentThread;
			calls = 0;
		}

		/// <summary>Raises Idle once and tells how many Idle events the application saw meanwhile.</summary>
		private int RaiseIdle()
		{
			idles = 0;
			Application.Idle += CountIdle;
			try
			{
				Application.RaiseIdle(EventArgs.Empty);
			}
			finally
			{
				Application.Idle -= CountIdle;
			}
			return idles;
		}

		[Test]
		public void AHandlerAddedTwiceRunsOncePerIdle()
		{
			SafeApplication.Idle += Count;
			SafeApplication.Idle += Count;
			int seen;
			try
			{
				// One call per Idle seen, even though Count was added twice.
				seen = RaiseIdle();
				Assert.AreNotEqual(0, seen);
				Assert.AreEqual(seen, calls);
			}
			finally
			{
				SafeApplication.Idle -= Count;
			}
			// After removal, another Idle must add no calls.
			RaiseIdle();
			Assert.AreEqual(seen, calls);
		}

		[Test]
		public void AHandlerRunsOnlyOnTheThreadThatAddedIt()
		{
			SafeApplication.Idle += Count;
			try
			{
				// Idle raised on another thread must not reach a handler added on this thread.
				Thread other = new Thread(() => Application.RaiseIdle(EventArgs.Empty));
				other.Start();
				other.Join();
				Assert.AreEqual(0, calls);
				Assert.AreNotEqual(0, RaiseIdle());
				Assert.AreNotEqual(0, calls);
			}
			finally
			{
				SafeApplication.Idle -= Count;
			}
		}

		[Test]
		public void AHandlerRemovedDuringIdleIsNotCalledInThatPass()
		{
			// The remover is added first and takes Count off, so Count gets no call in that same
			// pass.
			EventHandler remover = delegate { SafeApplication.Idle -= Count; };
			SafeApplication.Idle += remover;
			SafeApplication.Idle += Count;
			try
			{
				RaiseIdle();
				Assert.AreEqual(0, calls);
			}
			finally
			{
				SafeApplication.Idle -= remover;
				SafeApplication.Idle -= Count;
			}
		}

		[Test]
		public void AThrowingHandlerDoesNotStopTheOthers()
		{
			EventHandler thrower = delegate { throw new InvalidOperationException("idle failure"); };
			SafeApplication.Idle += thrower;
			SafeApplication.Idle += Count;
			try
			{
				int seen = 0;
				Assert.DoesNotThrow(() => seen = RaiseIdle());
				Assert.AreEqual(seen, calls);
			}
			finally
			{
				SafeApplication.Idle -= thrower;
				SafeApplication.Idle -= Count;
			}
		}
	}
}
