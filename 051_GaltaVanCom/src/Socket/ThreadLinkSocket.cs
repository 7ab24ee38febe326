using System;
using System.Threading;
using System.Collections.Generic;
using GaltaVan.Util;

namespace GaltaVan.Com.Socket {
	/// <summary>
	/// This class serves as a bridge between two ends in a communication channel.
	/// It buffers packets to solve the problem that a LinkSocket often has to be
	/// written to in a nonblocking manner. 
	/// 
	/// It is therefore a producer-consumer problem: One end can produce faster
	/// than it can be grabbed from the other end. For this purpose the class
	/// maintains a FIFO queue. 
	/// 
	/// Furthermore a button/switch pair may not call forwardPacket for multiple
	/// packets simultaneously. To guarantee this sequential behavior these must
	/// not be called from a thread outside, but must be done in a dedicated thread
	/// from within the link socket. To facilitate this dedicated thread a third
	/// socket should be used as input/output target.
	/// 
	/// As such this class satisfies:
	/// * Speedy returning of packet/write pair for the outside world
	/// * Guarantees that the same thread is responsible for switching forward packets
	/// </summary>
	public class ThreadLinkSocket : LinkSocket
	{
		// Debugging		
		private static readonly GaltaVan.Diagnostics.IDetailedLogger dbgLogger = GaltaVan.Diagnostics.LoggerManager.GetLogger(typeof(ThreadLinkSocket));
		
		// Objects
		private class TargetedPacket {
			public Packet packet;
			public int hTarget;
		}
		private static LossyPool targetedPacketPool = new LossyPool(new CreateObjectHandler(CreateTargetedPacket), 1000);
		
		private bool useSingleThread;
		internal bool shouldTerminate;

		private Forwarder forwarder;
		private Backwarder backwarder;
		/// <summary>
		/// Counts packets queued in every ThreadLinkSocket instance, not just this one.
		/// </summary>
		private static SynchronizedInt totalNumPackets = new SynchronizedInt();

		// Name to assign to the threads
		private string name;

		// Kill process
		private static bool shouldKillProcess;

		public ThreadLinkSocket(ReceiverSocket receiver)
			: base(receiver)
		{
		}

		public bool UseSingleThread {
			get { return useSingleThread; }
			set { useSingleThread = value; }
		}

		public string Name {
			set { name = value; }
		}

		// Not really part of Threadsockets, but somebody has to
		// send a stop signal
		public static void killProcess() {
			// Static: stops the dedicated relaying threads of every instance after their current
			// packet.
			shouldKillProcess = true;
		}

		//*******************************************************************
		// NumTotalBufferedPackets
		//*******************************************************************
		/// <summary>
		/// Contains the total for all the sockets
		/// </summary>		
		public static int NumTotalBufferedPackets {
			get { return totalNumPackets.Value; }
		}

		//*******************************************************************
		// processForwardPacket
		//*******************************************************************
		protected override void processForwardPacket(Packet packet, int hTarget)
		{
			if(packet.Length<=1) {
				Console.WriteLine("Wow! This is like really small");
			}

			// Enqueue takes the same lock again, which is allowed because Monitor locks are
			// reentrant; holding it here keeps the counter update in step with the enqueue.
			lock(forwarder.SyncRoot) {
				TargetedPacket targetedPacket = AllocateTargetedPacket(packet, hTarget);
				forwarder.Enqueue(targetedPacket);
				totalNumPackets.Increase();
			}
		}

		//*******************************************************************
		// processBackwardPacket
		//*******************************************************************
		/// <summary>
		/// Adds the packet to the queue and signals the main thread that there
		///  is now data in the queue
		/// </summary>		
		protected override void processBackwardPacket(Packet packet, int hFrom)
		{
			lock(backwarder.SyncRoot) {
				TargetedPacket targetedPacket = AllocateTargetedPacket(packet, hFrom);
				backwarder.Enqueue(targetedPacket);
				totalNumPackets.Increase();
			}
		}

		//*******************************************************************
		// ReceiverOpen
		//*******************************************************************
		/// <summary>
		/// Starts or stops the relaying of queued packets
		/// </summary>
		public override void ReceiverOpen(bool open) {
			if(!open) {
				shouldTerminate = true;
				// Disabling blocks until the relayers have stopped, so the base close happens
				// after the last packet has been transmitted.
				forwarder.Enabled = false;
				backwarder.Enabled = false;
			}

			base.ReceiverOpen(open);

			if(open) {
				shouldTerminate = false;
				// New relayers on every open, because a disabled Relayer's exit event stays set
				// once set.
				forwarder = new Forwarder(this, useSingleThread);
				backwarder = new Backwarder(this, useSingleThread);
				// Names must be set before Enabled=true, because Name throws while the relayer is
				// enabled.
				if(name != null) {
					forwarder.Name = name + " forward";
					backwarder.Name = name + " backward";
				}
				forwarder.Enabled = true;
				backwarder.Enabled = true;
			}
		}
        
		//*******************************************************************
		// CreateTargetedPacket
		//*******************************************************************
		private static Object CreateTargetedPacket() {
			return new TargetedPacket();
		}

		private TargetedPacket AllocateTargetedPacket(Packet packet, int hTarget) {
			TargetedPacket targetedPacket = (TargetedPacket) targetedPacketPool.getObjectSynchronized();
			PooledPacket pooledPacket = PacketPool.StaticGetPacket(packet.Length);
			pooledPacket.SetData(packet);
			targetedPacket.packet = pooledPacket;
			targetedPacket.hTarget = hTarget;
			return targetedPacket;
		}

		private abstract class Relayer {
			// State
			protected ThreadLinkSocket parent;
            protected Queue<TargetedPacket> queue = new Queue<TargetedPacket>();
			private bool m_bySingleThread;

			private string name;
			
			// State
			private bool isEnabled;
			
			// Actively being processed
			private bool isDequeuePending;

			// Status
			private EventSemaphore eventExited = new EventSemaphore(false);

			// Watchdog IDs
			private HangDetector hd_transmitAndDispose = new HangDetector();

			// ThreadPool callbacks
			private ThreadPoolEx.Wrapper callbackThreadPool_Work;

			public Relayer(ThreadLinkSocket parent, bool bySingleThread) {
				this.parent = parent;
				this.m_bySingleThread = bySingleThread;
				callbackThreadPool_Work = ThreadPoolEx.WrapCallback(new WaitCallback(this.threadPool_Work));
			}

			internal Object SyncRoot {
				get { return queue; }
			}

			internal string Name {
				get { return name; }
				set {
					if(isEnabled)
						throw new InvalidOperationException("Cannot change name while enabled");
					name = value;
				}
			}

			internal bool Enabled {
				get { return isEnabled; }
				set {
					if(value==isEnabled) return;
					lock(queue) {
						isEnabled = value;
						if(isEnabled) {
							if(m_bySingleThread) {
								ThreadEx thread = new ThreadEx(new ThreadStart(Run));
								thread.Name = name;
								thread.Start();
							}
						} else {
							// Wakes a Run loop that is waiting on an empty queue so it sees
							// isEnabled=false.
							Monitor.PulseAll(queue); // If one of the threads is waiting for events
						}
					}

					if(!value) {
						// Stopping
						if(m_bySingleThread) {
							eventExited.@await();
						} else {
							// The flag is read outside the lock; the 1 s wait bounds how long a
							// missed pulse can delay this check.
							while(isDequeuePending) {
								lock(queue) {
									Monitor.Wait(queue, 1000);
								}
							}
						}
					}
				}
			}

			public void DbgWaitTillEmpty() {
                lock (queue) {
                    while (queue.Count != 0) {
                        Monitor.Wait(queue, TimeSpan.FromMilliseconds(1000));
                    }
                }
            }

			//*******************************************************************
			// queuePacket
			//*******************************************************************
			internal void Enqueue(TargetedPacket packet) {
				lock(queue) {
					queue.Enqueue(packet);
					Monitor.Pulse(queue); // Notify that dequeueing can continue
					// Only one pool work item is scheduled at a time, which keeps packets
					// transmitted one at a time and in order.
					if(!m_bySingleThread && !isDequeuePending) {
						isDequeuePending = true;
						ThreadPoolEx.UnsafeQueueUserWorkItem(callbackThreadPool_Work);
					}
				}
			}

			//*******************************************************************
			// TransmitAndDispose
			//*******************************************************************
			private void TransmitAndDispose(TargetedPacket targetedPacket) {
				// Exceptions are logged so that the packet and its holder are always returned to
				// their pools.
				try {
					using(hd_transmitAndDispose.CommenceDetection()) {
						Transmit(targetedPacket.packet, targetedPacket.hTarget);
					}
				} catch(Exception e) {
					dbgLogger.Error("Caught exception on transmit", e);
				}
				targetedPacket.packet.Dispose();
				targetedPacket.packet = null;
				targetedPacketPool.returnObjectSynchronized(targetedPacket);
			}

			protected abstract void Transmit(Packet packet, int hTarget);

			//*******************************************************************
			// DequeuePacket
			//*******************************************************************
			private TargetedPacket DequeuePacket() {
				lock(queue) {
					if(queue.Count == 0) return null;
					else {
						TargetedPacket targetedPacket = queue.Dequeue();
						ThreadLinkSocket.totalNumPackets.Decrease();
						return targetedPacket;
					}
				}
			}
			
			//*******************************************************************
			// run
			//*******************************************************************
            private void Run() {
				try
                {
					// Stops on disable or on the process-wide kill; packets still queued are not
					// transmitted.
					while (isEnabled && !ThreadLinkSocket.shouldKillProcess) {
						TargetedPacket targetedPacket = null;
						lock (queue) {
							// Dequeue a packet while locked to avoid extra synchronization instructions
							if (queue.Count == 0) {
								Monitor.Wait(queue, TimeSpan.FromMilliseconds(1000));
							}
							targetedPacket = DequeuePacket();
                            if (targetedPacket == null)
                                continue;
						}
                        TransmitAndDispose(targetedPacket);
                    }
                }
                finally
                {
                    // Removes the packets left behind from the global count.
                    ThreadLinkSocket.totalNumPackets.Subtract(queue.Count);
					eventExited.SetLasting();
					lock(queue) {
						Monitor.PulseAll(queue); // In case someone was waiting for the emptying of the queue
					}
                }
            }

			private void threadPool_Work(Object state) {
				while (true) {
					TargetedPacket targetedPacket = null;
					lock (queue) {
						targetedPacket = DequeuePacket();
						if (targetedPacket == null) {
							isDequeuePending = false;
							// Wakes an Enabled=false loop that waits for isDequeuePending to
							// clear.
							Monitor.PulseAll(queue); // To signal that we're actually finished
							break;
						}
					}
					TransmitAndDispose(targetedPacket);
				}
			}
		}

		private class Forwarder : Relayer {
			public Forwarder(ThreadLinkSocket parent, bool bySingleThread) : base(parent, bySingleThread) {
			}

			protected override void Transmit(Packet packet, int hTarget) {
				try {
					parent.relayForwardPacket(packet, hTarget);
				} catch(Exception e) {
					dbgLogger.Error("Caught exception when relaying forward packet", e);
				}
			}
		}

		private class Backwarder : Relayer {
			public Backwarder(ThreadLinkSocket parent, bool bySingleThread) : base(parent, bySingleThread) {
			}

			protected override void Transmit(Packet packet, int hTarget) {
				try {
					parent.relayBackwardPacket(packet, hTarget);
				} catch(Exception e) {
					dbgLogger.Error("Caught exception when relaying backward packet", e);
				}
			}
		}

	}
}
