/*
 * Implements a fair, re-entrant lock with wait and pulse on one private gate object. Entering
 * takes a numbered ticket and waits until the serving counter reaches it, and each release
 * advances that counter, so owners follow ticket order. Wait lists a waiter, releases fully, waits
 * for its flag or the timeout, then takes a new ticket and restores the saved recursion count.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace GaltaVan.Util
{
	/// <summary>
	/// A fair <see cref="MonitorBase"/>: threads get the lock in the order they asked for it, so a
	/// thread that releases and at once re-enters cannot starve the others under contention. It is
	/// re-entrant; Wait leaves it fully and re-enters at the back of the line.
	/// </summary>
	public class MutexMonitor : MonitorBase
	{
		/// <summary>
		/// Pulse sets this flag and takes the waiter off the list, so a waiter still listed at
		/// timeout was never pulsed.
		/// </summary>
		private sealed class Waiter
		{
			internal bool pulsed;
		}

		private readonly object gate = new object();
		private readonly LinkedList<Waiter> waiters = new LinkedList<Waiter>();
		private Thread owner;
		private int recursion;
		private long nextTicket;
		private long serving;

		public override void Enter()
		{
			lock (gate)
			{
				if (owner == Thread.CurrentThread)
				{
					recursion++;
					return;
				}
				Acquire(1);
			}
		}

		public override void Exit()
		{
			lock (gate)
			{
				CheckOwner();
				if (--recursion == 0)
					Release();
			}
		}

		public override bool Wait(int millisecondsTimeout)
		{
			lock (gate)
			{
				CheckOwner();
				int saved = recursion;
				Waiter waiter = new Waiter();
				LinkedListNode<Waiter> node = waiters.AddLast(waiter);
				Release();
				DateTime end = millisecondsTimeout == Timeout.Infinite ? DateTime.MaxValue : DateTime.UtcNow.AddMilliseconds(millisecondsTimeout);
				while (!waiter.pulsed)
				{
					if (millisecondsTimeout == Timeout.Infinite)
					{
						Monitor.Wait(gate);
						continue;
					}
					TimeSpan left = end - DateTime.UtcNow;
					if (left <= TimeSpan.Zero)
						break;
					Monitor.Wait(gate, left);
				}
				// Unlisting a timed-out waiter keeps a later Pulse from being spent on a thread
				// that is no longer waiting.
				if (!waiter.pulsed)
					waiters.Remove(node);
				Acquire(saved);
				return waiter.pulsed;
			}
		}

		public override void Pulse()
		{
			lock (gate)
			{
				CheckOwner();
				if (waiters.Count == 0)
					return;
				waiters.First.Value.pulsed = true;
				waiters.RemoveFirst();
				// Every thread waits on gate, whether for a ticket or a pulse, so all are woken
				// and each rechecks its own condition.
				Monitor.PulseAll(gate);
			}
		}

		public override void PulseAll()
		{
			lock (gate)
			{
				CheckOwner();
				foreach (Waiter waiter in waiters)
					waiter.pulsed = true;
				waiters.Clear();
				Monitor.PulseAll(gate);
			}
		}

		private void Acquire(int count)
		{
			// Tickets go out in order: with serving at 1, ticket 1 owns the lock while ticket 2
			// waits for the next Release.
			long ticket = nextTicket++;
			while (ticket != serving)
				Monitor.Wait(gate);
			owner = Thread.CurrentThread;
			recursion = count;
		}

		private void Release()
		{
			owner = null;
			recursion = 0;
			serving++;
			Monitor.PulseAll(gate);
		}

		private void CheckOwner()
		{
			if (owner != Thread.CurrentThread)
				throw new SynchronizationLockException("The monitor is not held by this thread");
		}
	}
}
