using System;
using GaltaVan.LabAssistant.Server.Server;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Server.MockBus
{
	/// <summary>
	/// Tracks token ownership from backward packets on port 2 and releases the token when the bus
	/// is idle.
	/// </summary>
	public class RS485Client
	{
		static readonly TimeSpan EXCLUSIVE_TIMEOUT = TimeSpan.FromSeconds(2);

		/// <summary>
		/// The bus that this client is connected to.
		/// </summary>
		TokenBus _bus;
		
		/// <summary>
		/// Address of this client.
		/// </summary>
		int _ourAddress;

		Snooper _snooper;

		/// <summary>
		/// Specifies we have a token.
		/// When this variable is true, an idle timer should be running, that checks for, whether
		/// we should release the token.
		/// </summary>
		bool _haveToken = false;

		/// <summary>
		/// Specifies if we have exclusive access.
		/// </summary>
		bool _exclusiveToken = false;
		bool _hasTimeLastExclusive = false;
		DateTime _timeLastExclusive;

		VanillaTimer _idleTimer;

		Packet _releaseTokenPacket;

		public RS485Client(TokenBus bus, int ourAddress)
		{
			_bus = bus;
			_ourAddress = ourAddress;
			_snooper = new Snooper(this);
			// Idle checks run every 20 timer units while started.
			_idleTimer = new VanillaTimer(new EventHandler(idleTimer_Tick), 20);
			BuildBuffer bb = new BuildBuffer();
			bb.appendByte(4);
			bb.appendInt16(_ourAddress);
			// Release packet is byte 4 followed by our address as a 16-bit value.
			_releaseTokenPacket = bb.toPacketAndFlush();
		}

		public void start()
		{
			_bus.addSnooper(_snooper);
			_idleTimer.Enabled = true;
		}

		public void stop()
		{
			_bus.removeSnooper(_snooper);
			_idleTimer.Enabled = false;
		}

		private void handleBackwardPacket(Packet packet)
		{
			lock(this)
			{
				ExtractBuffer eb = new ExtractBuffer(packet);
				int targetAddress = eb.readByte();
				// Only packets whose first byte is 1 grant a token; the next byte 0 means
				// non-exclusive.
				if (targetAddress == 1)
				{
					byte packetType = eb.readByte();
					DateTime now = DateTime.Now;
					if (packetType != 0)
					{
						_timeLastExclusive = now;
						_hasTimeLastExclusive = true;
					}
					else
					{
						// A non-exclusive grant within two seconds of the last exclusive grant is
						// ignored, so the exclusive holder is not overridden.
						if (_hasTimeLastExclusive && ((now - _timeLastExclusive) < EXCLUSIVE_TIMEOUT))
							return;
					}

					_haveToken = true;
					_exclusiveToken = packetType != 0;
					_bus.setToken(true);
				}
			}
		}

		private void Idle()
		{
			lock (this)
			{
				if (_haveToken && _bus.couldTransmitImmediately(_releaseTokenPacket))
				{
					// Only an exclusive token is released with an explicit packet, sent to address
					// 1 on port 2; otherwise it is just dropped locally.
					if (_exclusiveToken)
					{
						_bus.sendPacket(_releaseTokenPacket, 1, 2);
					}

					_bus.setToken(false);
					_haveToken = false;
				}
			}
		}

		private void idleTimer_Tick(object sender, EventArgs e)
		{
			Idle();
		}

		private class Snooper : SenderSocket
		{
			RS485Client owner;

			internal Snooper(RS485Client owner)
			{
				this.owner = owner;
			}

			public override void receiveBackwardPacket(Packet packet, int port)
			{
				if (port != 2)
					return;

				owner.handleBackwardPacket(packet);
			}

			public override void senderFailed()
			{
				
			}
		}
	}
}
