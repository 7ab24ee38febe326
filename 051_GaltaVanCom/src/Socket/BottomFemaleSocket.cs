using System;
using System.Threading;
using System.Collections.Generic;
using GaltaVan.Util;

namespace GaltaVan.Com.Socket {
	/// <summary>
	/// Pairs two in-process sockets so that a forward packet sent into one end is delivered as a
	/// backward packet out of the other end.
	/// </summary>
	public class BottomFemaleSocket
	{
		private class TargetedPacket {
			public Packet packet;
			public int hTarget;
		}
		private BottomSocket socket1, socket2;
		private string name;
		private bool useDedicatedThreads;

		public BottomFemaleSocket()
		{
			socket1 = new BottomSocket();
			socket2 = new BottomSocket();
			// The cross links are what make the pair work: receiveForwardPacket on one socket
			// always queues the packet on the other socket.
			socket1.otherSocket = socket2;
			socket2.otherSocket = socket1;			
		}

		public BottomFemaleSocket(string name)
			: this()
		{
			this.Name = name;
		}

		public string Name {
			get { return name; }
			set {
				name = value;
				// socket1 is labelled Remote and socket2 Local, so thread names follow the same
				// split as getSocket.
				socket1.Name = name + " Remote";
				socket2.Name = name + " Local";
			}
		}

		public bool UseDedicatedThreads {
			get { return useDedicatedThreads; }
			set {
				useDedicatedThreads = value;
				// Only takes effect at the next ReceiverOpen(true), which is when the dedicated
				// relaying thread is started.
				socket1.UseSingleThread = useDedicatedThreads;
				socket2.UseSingleThread = useDedicatedThreads;
			}
		}

		//*******************************************************************
		// getSocket
		//*******************************************************************
		/// <summary>
		/// This function sets the returns one of the sockets given a boolean input
		/// </summary>
		public ReceiverSocket getSocket(bool remote)
		{
			// remote=false returns socket1, which is the socket named " Remote"; the naming and
			// this argument are the reverse of each other.
			if(!remote)
				return socket1;
			else
				return socket2;
			
		}

		public static void KillProcess() {
		}

		// Objects
		private static TargetedPacket AllocateTargetedPacket(Packet packet, int hTarget) {
			// The packet is copied into a pooled packet because the caller may reuse its buffer
			// once the call returns.
			TargetedPacket targetedPacket = (TargetedPacket)targetedPacketPool.getObjectSynchronized();
			PooledPacket pooledPacket = PacketPool.StaticGetPacket(packet.Length);
			pooledPacket.SetData(packet);
			targetedPacket.packet = pooledPacket;
			targetedPacket.hTarget = hTarget;
			return targetedPacket;
		}

		private static Object CreateTargetedPacket() {
			return new TargetedPacket();
		}

		/// <summary>
		/// Shared by every pair; holds up to 1000 spare holders.
		/// </summary>
		private static LossyPool targetedPacketPool = new LossyPool(new CreateObjectHandler(CreateTargetedPacket), 1000);

		private class BottomSocket : ReceiverSocket {
			// State
			internal BottomSocket otherSocket;
			internal bool UseSingleThread;
			
			// Members
			private string name;
			
			// Actively being processed    
			private bool isDequeuePending;
            private bool shouldTerminate;
            private bool relayerStarted;

			// Objects
			private Queue<TargetedPacket> backwardQueue = new Queue<TargetedPacket>();

			// Status
			private EventSemaphore eventExited = new EventSemaphore(false);

			// Watchdog IDs
			private HangDetector hd_relayAndDispose = new HangDetector();

			// ThreadPool callbacks
			private ThreadPoolEx.Wrapper callbackThreadPool_Work;

			internal BottomSocket()
				: base()
			{
				callbackThreadPool_Work = ThreadPoolEx.WrapCallback(new WaitCallback(this.threadPool_Work));
			}

			internal string Name {
				get { return name; }
				set { name = value; }
			}

			// ReceiverSocket interface
			//*******************************************************************
			// receiveForwardPacket
			//*******************************************************************
			public override void receiveForwardPacket(Packet packet, int hSocket)
			{
				// Packets are dropped without notice while the other end is closed.
				if(otherSocket.isReceiverOpen())
					otherSocket.QueueBackwardPacket(packet, hSocket);
			}


            //*******************************************************************
            // isSuccessfullyConnected
            //*******************************************************************
            public override bool isSuccessfullyConnected() {                          
				return true;
			}
            

			// ReceiverSocket overrides
			//*******************************************************************
			// receiverOpen
			//*******************************************************************
			public override void ReceiverOpen(bool open)
			{
				if(!open) {
                    // Set before waking the relayer so that DequeuePacket returns null and the
                    // relaying loop exits.
                    shouldTerminate = true;

					if(relayerStarted) {
						lock (this) {
							Monitor.PulseAll(this); // If Backwarder was waiting for packets
						}
						// Blocks until RunBackwardRelayer's finally has run, so the base close
						// never races a packet that is still being relayed.
						eventExited.@await();
					} else {
						// Wait till we stop invoking the empty callback
						while(true) {
							lock(this) {
								// The 1000 ms timeout re-checks the flag even if the pool worker's
								// PulseAll came before this Wait.
								Monitor.Wait(this, 1000); // If the backwarder was waiting on
								if(!isDequeuePending) break;
							}
						}
					}
                }

				// Closing drains the relayer first, and opening starts the thread only after the
				// base is open, so no relaying happens while the receiver is closed.
				if(open) {
					shouldTerminate = false;
					eventExited = new EventSemaphore(false);
					relayerStarted = UseSingleThread;
				}

				base.ReceiverOpen(open);

				if(open && UseSingleThread) {
					ThreadEx thread = new ThreadEx(new ThreadStart(RunBackwardRelayer));
					if(name != null) thread.Name = name;
					thread.IsBackground = true;
					thread.Start();
				}
			}

			//*******************************************************************
			// queueBackwardPacket
			//*******************************************************************
            internal void QueueBackwardPacket(Packet packet, int hSocket) {
				TargetedPacket targetedPacket = AllocateTargetedPacket(packet, hSocket);
                
                // we have exclusive control on the critical sections
                lock(this) {
                    backwardQueue.Enqueue(targetedPacket);
                    // Only one pool work item is in flight at a time; isDequeuePending stays true
                    // until that worker finds the queue empty.
                    Monitor.Pulse(this); // To signal that the dequeueing thread has work to do
	                if(!UseSingleThread && !isDequeuePending) {
                        isDequeuePending = true;
						ThreadPoolEx.UnsafeQueueUserWorkItem(callbackThreadPool_Work);
					}
                }
			}

			//*******************************************************************
			// DequeuePacket
			//*******************************************************************
			/// <summary>
			/// Takes the next packet from the backward queue, or returns null
			///   when the queue is empty or the socket is terminating
			/// </summary>
			private TargetedPacket DequeuePacket()
			{
				// Get packet
                lock(this) // all other threads must wait till this call
                {
					if (backwardQueue.Count == 0) return null;
					// Once terminating, queued packets are left in the queue; they are relayed only
					// after the socket is opened again.
					if (shouldTerminate) return null;
				    return backwardQueue.Dequeue();
                }
			}
			
			//*******************************************************************
			// RelayAndDispose
			//*******************************************************************
			/// <summary>
			/// Send the packet to the target
			///  dispose of the packet
			///  return it to the packet pool
			/// </summary>
			private void RelayAndDispose(TargetedPacket targetedPacket)
			{
				try {
					relayBackwardPacket(targetedPacket.packet, targetedPacket.hTarget);
				} finally {
					targetedPacket.packet.Dispose();
					targetedPacket.packet = null;
					targetedPacketPool.returnObjectSynchronized(targetedPacket);
				}
			}

			//*******************************************************************
			// RunBackwardRelayer
			//*******************************************************************
			/// <summary>
			/// Relays queued packets from the dedicated thread until the socket
			///  terminates, then signals that it has exited
			/// </summary>
			private void RunBackwardRelayer()
			{
                try
                {
					while (!shouldTerminate) {
						TargetedPacket targetedPacket;
						lock (this) {
							if (backwardQueue.Count == 0) {
								// The timed wait lets the loop re-check shouldTerminate about
								// every second even if no pulse arrives.
								Monitor.Wait(this, TimeSpan.FromMilliseconds(1000));
							}
							targetedPacket = DequeuePacket();
							if (targetedPacket == null)
								continue;
                        }
						// The thread runs as foreground while relaying, so the process cannot exit
						// halfway through a packet.
						Thread.CurrentThread.IsBackground = false;
						using (hd_relayAndDispose.CommenceDetection()) {
							RelayAndDispose(targetedPacket);
						}
						Thread.CurrentThread.IsBackground = true;
					}
                }
                finally
                {
					// In finally so that a close waiting in ReceiverOpen is released even if
					// relaying throws.
					eventExited.SetLasting();
                    // Signal that we have exited
				}
			}

			/// <summary>
			/// Pool-thread mode: drains the queue, then clears isDequeuePending under the lock so
			/// that a packet enqueued afterwards schedules a new work item.
			/// </summary>
			private void threadPool_Work(Object state)
			{
				while (true) {
					TargetedPacket targetedPacket = null;
					lock (this) {
						targetedPacket = DequeuePacket();
						if (targetedPacket == null) {
							isDequeuePending = false;
							// Wakes the ReceiverOpen(false) loop that waits for the draining to
							// finish.
							Monitor.PulseAll(this); // To signal that we're actually finished
							break;
						}
					}
					try {
						RelayAndDispose(targetedPacket);
					} catch {
						lock (this) {
							isDequeuePending = false;
							Monitor.PulseAll(this);
						}
						throw;
					}
				}
			}
		}
	}
}
