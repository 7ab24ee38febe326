/*
 * Holds the shared parts of an emulated bus: a table of client interfaces keyed by address, start
 * and stop bookkeeping, and routing of packets to one client or to all of them. Each interface
 * copies every incoming packet into pooled buffers and queues it. A single thread-pool worker per
 * interface then drains the queue and hands each packet to the registered snoopers. Stopping sets
 * a shared flag that makes new packets be dropped and ends the drain loops, then waits for each
 * worker to finish.
 */
using System;
using System.Collections.Generic;
using GaltaVan.LabAssistant.Server.Server;
using GaltaVan.Com;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Server.MockBus
{
	public class BusEmulatorBase
	{
		/// <summary>
		/// Per-interface queue limit. Once more than 200 packets are queued, the oldest one is
		/// dropped before a new one is added, so a queue holds at most 201.
		/// </summary>
		private static int MAX_PENDING_PACKETS = 200;
		protected readonly object _SyncRoot;
		Dictionary<int, Client> _clients = new Dictionary<int, Client>();
		private bool _isStarted = false;
		protected bool _shouldTerminate = false;
        /// <summary>
        /// Static pool shared by every emulator and interface, refilled through CreateRS485Packet.
        /// </summary>
        private static LossyPool _rs485PacketPool = new LossyPool(CreateRS485Packet, 100);

		public BusEmulatorBase()
		{
			// The lock object is the client dictionary itself, so lock(_clients) and
			// lock(_SyncRoot) guard the same thing.
			_SyncRoot = _clients;
		}

		protected bool IsStarted
		{
			get { return _isStarted; }
		}

		public virtual void start()
		{
			lock (_clients)
			{
				foreach (Client client in _clients.Values)
					client.Start();

				_isStarted = true;
			}
		}

		public virtual void stop()
		{
			_shouldTerminate = true;
			// Clients are collected under the lock but waited on outside it, so workers that take
			// the lock can still finish.
			List<Client> clientList = new List<Client>();
			lock (_SyncRoot)
			{
				_isStarted = false;
				foreach (Client client in _clients.Values)
				{
					client.Terminate();
					clientList.Add(client);
				}
			}
			
			for (int i = 0; i < clientList.Count; i++)
			{
				Client client = clientList[i];
				client.WaitForExit();
			}
		}

		/// <summary>
		/// Throws InvalidOperationException on a duplicate address. A client added after start() is
		/// started here at once.
		/// </summary>
		protected void AddClient(int address, Client client )
		{
			lock (_SyncRoot)
			{
				if(_clients.ContainsKey(address))
					throw new InvalidOperationException("Address is already occupied");

				_clients.Add(address, client);
			}
			if (IsStarted)
				client.Start();
		}

		private static Object CreateRS485Packet()
		{
			return new RS485Packet();
		}

		/// <summary>
		/// Address 0 broadcasts to every client; an address with no client drops the packet
		/// silently.
		/// </summary>
		protected void DistributePacketToClient(int address, RS485Packet packet)
		{
			lock (_SyncRoot)
			{
				if (address == 0)
				{
					foreach (Client c in _clients.Values)
						c.receivePacket(packet);
				}
				else
				{
					if (!_clients.ContainsKey(address))
						return;

					Client c = _clients[address];
					c.receivePacket(packet);
				}
			}
		}

		/// <summary>
		/// Same routing as above, but each client makes its own pooled copy, so the caller keeps
		/// ownership of packet.
		/// </summary>
		protected void DistributePacketToClient(int address, int port, Packet packet)
		{
			lock (_SyncRoot)
			{
				if (address == 0)
				{
					foreach (Client c in _clients.Values)
						c.receivePacket(packet, port);
				}
				else
				{
					if (!_clients.ContainsKey(address))
						return;

					Client c = _clients[address];
					c.receivePacket(packet, port);
				}
			}
		}

		/// <summary>
		/// Base for bus endpoints: it copies received packets into a queue and drains that queue to
		/// snoopers on a thread-pool worker.
		/// </summary>
		protected abstract class InterfaceImpl : SimpleBusInterface
		{
			private BusEmulatorBase _owner;
			int _address;

			/// <summary>
			/// True while a worker is scheduled or running, so at most one worker drains this queue
			/// at a time.
			/// </summary>
			bool _isDequeuePending = false;
			Queue<RS485Packet> _pendingPackets = new Queue<RS485Packet>();
			GaltaVan.Util.ThreadPoolEx.Wrapper _callbackThreadPool_Work;

			List<GaltaVan.Com.Socket.SenderSocket> _snoopers = new List<GaltaVan.Com.Socket.SenderSocket>();

			internal InterfaceImpl(BusEmulatorBase owner, int address)
			{
				_owner = owner;
				_address = address;
				this._callbackThreadPool_Work = ThreadPoolEx.WrapCallback(new System.Threading.WaitCallback(this.threadPool_Work));
			}

			internal int Address { get { return _address; } }

			/// <summary>
			/// Copies the payload into a pooled packet, so the copy outlives the caller's buffer.
			/// Release the copy with DeallocateRS485Packet.
			/// </summary>
			protected RS485Packet AllocateRS485Packet(Packet packet, int port)
			{
				RS485Packet rs485Packet = (RS485Packet)_rs485PacketPool.getObjectSynchronized();
				PooledPacket tmpPacket = PacketPool.StaticGetPacket(packet.Length);
				tmpPacket.SetData(packet);
				rs485Packet.packet = tmpPacket;
				rs485Packet.port = port;
				return rs485Packet;
			}

			protected abstract void doSendPacket(RS485Packet packet, int address);

			protected void DeallocateRS485Packet(RS485Packet rs485Packet)
			{
				rs485Packet.packet.Dispose();
				rs485Packet.packet = null;
				_rs485PacketPool.returnObjectSynchronized(rs485Packet);
			}

			// SimpleBusInterface methods
			public void receivePacket(RS485Packet packet)
			{
				lock (_pendingPackets)
				{
					if (this._snoopers == null)
					{
						return;
					}

					if (_owner._shouldTerminate)
						return;

					// Dropped packets are returned to the pool so their buffers are not lost.
					if (_pendingPackets.Count > BusEmulatorBase.MAX_PENDING_PACKETS)
					{
						RS485Packet tmp = _pendingPackets.Dequeue();
						DeallocateRS485Packet(tmp);
					}

					// The queue always stores its own copy; the caller's packet stays the caller's
					// to release.
					RS485Packet rs485Packet = AllocateRS485Packet(packet.packet, packet.port);
					_pendingPackets.Enqueue(rs485Packet);
					// A worker is scheduled only when none is pending. Later packets are picked up
					// by the loop that is already running.
					if (!this._isDequeuePending)
					{
						this._isDequeuePending = true;
						ThreadPoolEx.QueueUserWorkItem(this._callbackThreadPool_Work);
					}
				}
			}

			/// <summary>
			/// The temporary copy can be freed right away, because receivePacket queues a second
			/// copy.
			/// </summary>
			public void receivePacket(Packet packet, int port)
			{
				RS485Packet rs485Packet = AllocateRS485Packet(packet, port);
				receivePacket(rs485Packet);
				DeallocateRS485Packet(rs485Packet);
			}

			public void addSnooper(GaltaVan.Com.Socket.SenderSocket senderSocket)
			{
				lock (_snoopers)
				{
					this._snoopers.Add(senderSocket);
				}
			}

			public void removeSnooper(GaltaVan.Com.Socket.SenderSocket senderSocket)
			{
				lock (_snoopers)
				{
					this._snoopers.Remove(senderSocket);
				}
			}

			/// <summary>
			/// Freeing right after doSendPacket relies on each receiver copying the packet before
			/// it queues it.
			/// </summary>
			public void sendPacket(Packet packet, int address, int port)
			{
				RS485Packet rs485Packet = AllocateRS485Packet(packet, port);
				doSendPacket(rs485Packet, address);
				DeallocateRS485Packet(rs485Packet);
			}

			public virtual void Start()
			{
			}

			public virtual void Terminate()
			{
			}

			/// <summary>
			/// Blocks until the worker clears _isDequeuePending and pulses. The 1000 ms timeout
			/// only makes the wait recheck the flag.
			/// </summary>
			public virtual void WaitForExit()
			{
				lock (_pendingPackets)
				{
					while (_isDequeuePending)
					{
						System.Threading.Monitor.Wait(_pendingPackets, 1000);
					}
				}
			}

			private RS485Packet DequeuePacket()
			{
				lock (_pendingPackets)
				{
					// Once termination is flagged, packets still queued are left undelivered and
					// the worker stops.
					if (_owner._shouldTerminate)
						return null;

					if (this._pendingPackets.Count == 0)
						return null;

					RS485Packet res = this._pendingPackets.Dequeue();
					return res;
				}
			}

			private void DistributeAndDeallocate(RS485Packet packet)
			{
				// Null means nothing was dequeued.
				if (packet == null)
					return;

				lock (this._snoopers)
				{
					for (int i = 0; i < this._snoopers.Count; i++)
					{
						GaltaVan.Com.Socket.SenderSocket sender = this._snoopers[i];
						sender.receiveBackwardPacket(packet.packet, packet.port);
					}
				}
				DeallocateRS485Packet(packet);
			}

			/// <summary>
			/// The drain loop re-enters the _pendingPackets lock that DequeuePacket also takes.
			/// Monitor locks allow this on the same thread.
			/// </summary>
			private void threadPool_Work(Object state)
			{
				while (true)
				{
					RS485Packet rs485Packet = null;
					lock (_pendingPackets)
					{
						rs485Packet = DequeuePacket();
						if (rs485Packet == null)
						{
							this._isDequeuePending = false;
							// Wakes WaitForExit. The flag is cleared inside the same lock, so a
							// packet queued afterwards schedules a new worker.
							System.Threading.Monitor.PulseAll(_pendingPackets);
							break;
						}
					}

					// Delivery happens outside the queue lock, so receivers can keep queuing while
					// snoopers are called.
					DistributeAndDeallocate(rs485Packet);
				}
			}
		}

		protected abstract class Client : InterfaceImpl
		{
			protected Client(BusEmulatorBase owner, int address) : base(owner, address)
			{
			}
		}
	}
}
