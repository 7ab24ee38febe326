/*
 * Hands out socket ids from an IdBag. When confirmation is on, an id released by a closing socket
 * is held back until the remote side confirms it is free; the exchange uses a sideband channel on
 * socket id 1. returnId sends COMMAND_FREEID with the id. A SidebandResponder on the remote side,
 * or a SidebandSnooper further along a link chain, answers with COMMAND_CONFIRMFREEID and the same
 * id. ManagerSideband passes that reply to receiveSidebandPacket, which puts the id back into the
 * bag. Every access to idBag happens under lock(this).
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.Com.Socket
{
	public class ManagedMultiplexerSocket : MultiplexerSocket
	{
		public const int MANAGER_IDSIDEBANDSOCKET	 	= 1;
		public const int COMMAND_FREEID		 	= 0;
		public const int COMMAND_CONFIRMFREEID	 	= 1;

		/// <summary>
		/// Source of ids built from firstId and nIds; touched only inside lock(this).
		/// </summary>
		IdBag idBag;
		BuildBufferPool buildBufferPool = new BuildBufferPool();
		/// <summary>
		/// When true, a released id goes back to the bag only after the remote side confirms it;
		/// when false it goes back at once.
		/// </summary>
		bool confirmFreeId;

		ManagerSideband sidebandSocket;

		public ManagedMultiplexerSocket(ReceiverSocket receiver, int firstId, int nIds, bool subAddress, bool confirmFreeId) : base(receiver, subAddress) {
			idBag = new IdBag(firstId, nIds);
			this.confirmFreeId = confirmFreeId;

			// Create Sideband socket
			ReceiverSocket sidebandReceiver = base.openSocket(MANAGER_IDSIDEBANDSOCKET);
			// The sideband is opened at construction, so it exists before any id is handed out or
			// returned.
			sidebandSocket = new ManagerSideband(this, sidebandReceiver);
			sidebandSocket.senderOpen(true);
		}

		/// <summary>
		/// Confirmation of freed ids defaults to on.
		/// </summary>
		public ManagedMultiplexerSocket(ReceiverSocket receiver, int firstId, int nIds, bool subAddress) : this(receiver, firstId, nIds, subAddress, true)
		{
		
		}

		/// <summary>
		/// Sub-addressing and confirmation both default to on.
		/// </summary>
		public ManagedMultiplexerSocket(ReceiverSocket receiver, int firstId, int nIds) : this(receiver, firstId, nIds, true, true)
		{
			
		}

		/// <summary>
		/// Class ManagerSideband
		/// </summary>
		protected class ManagerSideband : ChainedSenderSocket
		{
			ManagedMultiplexerSocket parent;
			ExtractBuffer exBuffer = new ExtractBuffer();

			internal ManagerSideband(ManagedMultiplexerSocket parent, ReceiverSocket receiver) : base(receiver)
			{
				this.parent = parent;
			}

			public override void receiveBackwardPacket(Packet packet, int hFrom)
			{
				// Only packets from the sideband handle are handled; anything else is dropped
				// here.
				if (hFrom != MANAGER_IDSIDEBANDSOCKET)
					return;

				exBuffer.setInput(packet);
                parent.receiveSidebandPacket(exBuffer);
            }
            public override void senderFailed()
            {
            }
		}

		/// <summary>
		/// Class SidebandSnooper
		/// </summary>
		public class SidebandSnooper : LinkSocket
		{
			ExtractBuffer exBuffer = new ExtractBuffer();
			BuildBufferPool buildBufferPool = new BuildBufferPool();
			
			public SidebandSnooper(ReceiverSocket receiver) : base(receiver)
			{
			}
		
			protected override void processBackwardPacket(Packet packet, int hFrom)
			{
				// The literal 1 equals MANAGER_IDSIDEBANDSOCKET; packets from any other handle
				// pass through the link unchanged.
				if (hFrom != 1)
				{
					base.processBackwardPacket (packet, hFrom);
					return;
				}

				exBuffer.setInput(packet);
				int command = exBuffer.readByte();

				switch(command)
				{
					case ManagedMultiplexerSocket.COMMAND_FREEID:
					{
						int id = exBuffer.readInt32();
						
						BuildBuffer buffer = buildBufferPool.getBuildBufferSynchronized();
						buffer.appendByte(ManagedMultiplexerSocket.COMMAND_CONFIRMFREEID);
						buffer.appendInt32(id);
						
						// The FREEID is answered at this point and not passed on, so the manager
						// gets its COMMAND_CONFIRMFREEID from the snooper.
						relayForwardPacket(buffer.toPacketAndFlush(), hFrom);
						buildBufferPool.returnObjectSynchronized(buffer);
						break;
					}
					default:
					{
						System.Console.WriteLine("ManagedMultiplexerSocket.SidebandSnooper received unknown command");
						break;
					}
				}
			}
		}
		
		/// <summary>
		/// Class SidebandResponder
		/// </summary>
		public class SidebandResponder : ChainedSenderSocket
		{
			ExtractBuffer exBuffer = new ExtractBuffer();
			BuildBufferPool buildBufferPool = new BuildBufferPool();
			
			public SidebandResponder(MultiplexerSocket multiplexer) : base(multiplexer.openSocket(MANAGER_IDSIDEBANDSOCKET))
			{
				// The responder belongs on the other end of the link, so a managing multiplexer
				// here is rejected with ArgumentException.
				if (multiplexer is ManagedMultiplexerSocket)
					throw new System.ArgumentException("'Client'-side is not supposed to use a ManagedMultiplexerSocket");
			}
			
			public override void receiveBackwardPacket(Packet packet, int hFrom)
			{
				if (hFrom != MANAGER_IDSIDEBANDSOCKET)
					return;

				exBuffer.setInput(packet);
				int command = exBuffer.readByte();

				switch(command)
				{
					case ManagedMultiplexerSocket.COMMAND_FREEID:
					{
						int id = exBuffer.readInt32();
						
						BuildBuffer buffer = buildBufferPool.getBuildBufferSynchronized();
						buffer.appendByte(ManagedMultiplexerSocket.COMMAND_CONFIRMFREEID);
						buffer.appendInt32(id);
						
						// Echoing the same id back makes the managing side return it to its IdBag.
						relayForwardPacket(buffer.toPacketAndFlush(), hFrom);
						buildBufferPool.returnObjectSynchronized(buffer);
						break;
					}
					default:
					{
						System.Console.WriteLine("ManagedMultiplexerSocket.SidebandResponder received unknown command");
						break;
					}
				}
				
			}
            public override void senderFailed()
            {
            }
		}

		#region Procedures

		protected void sendSidebandPacket(Packet packet)
		{
			sidebandSocket.relayForwardPacket(packet, 0);
		}

		protected int getFreeId()
		{
			int internalId;
			
			lock(this)
			{
				internalId = idBag.getId();
			}

			return internalId;
		}

		protected internal void returnId(int id)
		{
			lock(this)
			{
				if (confirmFreeId)
				{
                    // Send ID on sideband
					BuildBuffer buildBuffer = buildBufferPool.getBuildBufferSynchronized();
					// The first byte 0 is COMMAND_FREEID; the id returns to the bag only when the
					// matching COMMAND_CONFIRMFREEID arrives through receiveSidebandPacket.
					buildBuffer.appendByte(0);
					buildBuffer.appendInt32(id);
					sendSidebandPacket(buildBuffer.toPacketAndFlush());
					buildBufferPool.returnObjectSynchronized(buildBuffer);
				}
				else
					idBag.returnId(id);
			}
		}

		protected void receiveSidebandPacket(ExtractBuffer buffer)
		{
            lock (this)
			{
				int command = buffer.readByte();
				switch(command)
				{
					// The managing side only sends FREEID, so receiving one is just logged.
					case COMMAND_FREEID:
						System.Console.WriteLine("COMMAND_FREEID was received by the 'server'");
						break;
					case COMMAND_CONFIRMFREEID:
						// Returning the id under the same lock keeps it consistent with getFreeId.
						int id = buffer.readInt32();
						idBag.returnId(id);
						break;
					default:
						System.Console.WriteLine("Unknown sideband command");
						break;
				}
			}
		}

		override public ReceiverSocket openSocket(int id)
		{
			return base.openSocket(id);
		}

		public void senderOpenBackward(bool newState)
		{
		}

		/// <summary>
		/// Class MultiplexedSocket
		/// </summary>
		public class MultiplexedSocket : ParallelSocket.ChildSocket
		{
			internal protected MultiplexedSocket(ManagedMultiplexerSocket parent, int id, bool allocatedId) : base (parent, id)
			{
				this.parent = parent;
				this.allocatedId = allocatedId;
			}

			ManagedMultiplexerSocket parent;
			bool allocatedId;

			public override void ReceiverOpen(bool newState)
			{
				base.ReceiverOpen(newState);
				if (!newState)
				{
					// Only ids taken from the bag by openSocket() are returned on close; sockets
					// created with allocatedId false keep theirs.
					if (allocatedId)
						parent.returnId(InternalHSocket);
				}
			}

			public int getIdSocket()
			{
				return getHSocket();
			}

		}

		public ManagedMultiplexerSocket.MultiplexedSocket openSocket()
		{
			// getFreeId locks this instance around idBag.getId, and the new socket is marked as
			// owning an allocated id.
			int id = getFreeId();
			
			return new ManagedMultiplexerSocket.MultiplexedSocket(this, id, true);
		}
		#endregion
	}
}
