/*
 * Checks event dispatch. An EventDispatcher calls its handlers in the order they were added. A
 * handler added for the main thread is posted through DelegateDispatcher.MainThreadInvoker rather
 * than run in place. An EventMulticaster reaches plain, ImmediateListener and MainThreadListener
 * listeners. QueueInvoker stands in for the main thread: it queues each posted call until
 * RunQueued drains the queue, so a test can see when a main-thread call runs. Tests that install
 * it save the static invoker first and restore it in finally.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using GaltaVan.Util;
using GaltaVan.Util.Event;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	/// <summary>The rules of event dispatch: dispatchers, handler collections and multicasters.</summary>
	public class EventDispatchTests
	{
		[Test]
		public void DispatcherCallsAddedHandlersInOrderAndDropsRemovedOnes()
		{
			EventDispatcher<ElementEventArgs> dispatcher = new EventDispatcher<ElementEventArgs>();
			List<string> calls = new List<string>();
			EventHandler<ElementEventArgs> first = delegate(object s, ElementEventArgs e) { calls.Add("first " + e.Index); };
			EventHandler<ElementEventArgs> second = delegate(object s, ElementEventArgs e) { calls.Add("second " + e.Index); };
			dispatcher.Collection.Add(first);
			dispatcher.Collection.Add(second);
			dispatcher.Invoke(this, new ElementEventArgs(1, null));
			dispatcher.Collection.Remove(first);
			dispatcher.Invoke(this, new ElementEventArgs(2, null));
			CollectionAssert.AreEqual(new[] { "first 1", "second 1", "second 2" }, calls);

			dispatcher.Collection.Remove(second);
			Assert.IsTrue(dispatcher.IsEmpty);
		}

		/// <summary>A control stand-in whose thread is never the caller's: calls go through its queue.</summary>
		private sealed class QueueInvoker : ISynchronizeInvoke
		{
			/// <summary>
			/// Calls posted by BeginInvoke, each with its argument array, waiting for RunQueued.
			/// </summary>
			internal readonly Queue<KeyValuePair<Delegate, object[]>> queued = new Queue<KeyValuePair<Delegate, object[]>>();
			internal bool onOwnThread;

			/// <summary>
			/// True outside RunQueued, so callers must post rather than call directly.
			/// </summary>
			public bool InvokeRequired { get { return !onOwnThread; } }

			public IAsyncResult BeginInvoke(Delegate method, object[] args)
			{
				queued.Enqueue(new KeyValuePair<Delegate, object[]>(method, args));
				return null;
			}

			public object EndInvoke(IAsyncResult result) { return null; }

			/// <summary>
			/// Synchronous invoke is refused, so any dispatch that takes that path throws.
			/// </summary>
			public object Invoke(Delegate method, object[] args) { throw new NotSupportedException(); }

			internal void RunQueued()
			{
				// Set while draining, so a call made from a queued handler sees InvokeRequired
				// false.
				onOwnThread = true;
				while (queued.Count > 0)
				{
					KeyValuePair<Delegate, object[]> call = queued.Dequeue();
					// The loop rechecks Count, so a call queued while draining also runs before it
					// ends.
					call.Key.DynamicInvoke(call.Value);
				}
				onOwnThread = false;
			}
		}

		[Test]
		public void MainThreadHandlerRunsOnlyOnTheMainThreadAndCanBeRemoved()
		{
			QueueInvoker mainThread = new QueueInvoker();
			ISynchronizeInvoke saved = DelegateDispatcher.MainThreadInvoker;
			DelegateDispatcher.MainThreadInvoker = mainThread;
			try
			{
				EventDispatcher dispatcher = new EventDispatcher();
				int calls = 0;
				EventHandler handler = delegate { calls++; };
				dispatcher.Collection.AddMainThread(handler);
				dispatcher.Invoke(this, EventArgs.Empty);
				// The handler was only posted to the main-thread queue, not run.
				Assert.AreEqual(0, calls);
				mainThread.RunQueued();
				Assert.AreEqual(1, calls);

				// Remove takes the same delegate that AddMainThread was given.
				dispatcher.Collection.Remove(handler);
				dispatcher.Invoke(this, EventArgs.Empty);
				mainThread.RunQueued();
				// The removed handler does not run, so the count stays 1.
				Assert.AreEqual(1, calls);
			}
			finally
			{
				DelegateDispatcher.MainThreadInvoker = saved;
			}
		}

		private interface INumberListener : IEventListener
		{
			void number(int n);
		}

		private sealed class NumberListener : INumberListener
		{
			internal readonly List<int> numbers = new List<int>();
			public void number(int n) { numbers.Add(n); }
		}

		private sealed class NumberMulticaster : EventMulticaster
		{
			/// <summary>
			/// Turns the generic dispatch into the typed call; the event object is the boxed int
			/// passed to callListeners.
			/// </summary>
			protected override object callListener(IEventListener listener, object _event)
			{
				((INumberListener) listener).number((int) _event);
				return null;
			}
		}

		[Test]
		public void MulticasterReachesPlainImmediateAndMainThreadListeners()
		{
			QueueInvoker mainThread = new QueueInvoker();
			ISynchronizeInvoke saved = DelegateDispatcher.MainThreadInvoker;
			DelegateDispatcher.MainThreadInvoker = mainThread;
			try
			{
				NumberMulticaster multicaster = new NumberMulticaster();
				NumberListener plain = new NumberListener();
				NumberListener onMain = new NumberListener();
				EventStream stream = new EventStream();
				multicaster.addListener(plain);
				multicaster.addListener(stream);
				// The wrapper is registered, yet removeListener below is given the wrapped
				// listener itself.
				multicaster.addListener(new MainThreadListener(onMain));

				multicaster.callListeners(7);
				CollectionAssert.AreEqual(new[] { 7 }, plain.numbers);
				// The EventStream, an ImmediateListener, holds the event for awaitEvent to return.
				Assert.AreEqual(7, stream.awaitEvent());
				CollectionAssert.IsEmpty(onMain.numbers);
				mainThread.RunQueued();
				CollectionAssert.AreEqual(new[] { 7 }, onMain.numbers);

				multicaster.removeListener(onMain);
				multicaster.callListeners(8);
				mainThread.RunQueued();
				CollectionAssert.AreEqual(new[] { 7 }, onMain.numbers);
				// The plain listener and the stream remain after the main-thread one is removed.
				Assert.AreEqual(2, multicaster.numListeners());
			}
			finally
			{
				DelegateDispatcher.MainThreadInvoker = saved;
			}
		}

		[Test]
		public void EventStreamEndsWithItsMarkerAfterQueuedEvents()
		{
			EventStream stream = new EventStream();
			((ImmediateListener) stream).handleEvent("a");
			System.Threading.Thread reader = new System.Threading.Thread(delegate() {
				Assert.AreEqual("a", stream.awaitEvent());
				// After the queued event comes the termination marker, which is not a string.
				Assert.IsNotInstanceOf<string>(stream.awaitEvent());
			});
			reader.Start();
			stream.terminateStream(true);
			// Join has a timeout, so a reader stuck in awaitEvent fails the test instead of
			// hanging it.
			Assert.IsTrue(reader.Join(5000));
		}
	}
}
