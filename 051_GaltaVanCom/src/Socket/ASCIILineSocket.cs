using System;

using GaltaVan.Diagnostics;

namespace GaltaVan.Com.Socket {
	/// <summary>
	/// Bit flags: CRLF is CR|LF, so both checks in processForwardPacket match it.
	/// </summary>
	public enum ASCIILineTerminator : byte { CR=0x01, LF=0x02, CRLF=0x3 };

	public class ASCIILineSocket : LinkSocket
	{
		// */ Debugging		
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(ASCIILineSocket));
		
		// */ Objects		
		BuildBuffer txBuildBuffer = new BuildBuffer();
		/// <summary>
		/// Holds a partial line from one backward packet to the next until a CR or LF arrives.
		/// </summary>
		BuildBuffer rxBuildBuffer = new BuildBuffer();

		// */ Variables		
		private ASCIILineTerminator lineTerminator = ASCIILineTerminator.CR;

		public ASCIILineSocket(ReceiverSocket receiver) : base(receiver) {
		}

		/**----------------------------------------------------------------------------------
	    * LineTerminator
		* Specifies the way that a line is terminated
		---------------------------------------------------------------------------------*/
		public ASCIILineTerminator LineTerminator {
			get { return lineTerminator; }
			set { lineTerminator = value; }
		}

		/**----------------------------------------------------------------------------------
	    * processForwardPacket
		* When data is forwarded the CR or LF extra character(s) are appended depending on
		 the line terminator
		---------------------------------------------------------------------------------*/
		protected override void processForwardPacket(Packet packet, int hTarget) {
			txBuildBuffer.appendPacket(packet);
			if((lineTerminator & ASCIILineTerminator.CR) != 0)
				txBuildBuffer.appendByte(13);
			if((lineTerminator & ASCIILineTerminator.LF) != 0)
				txBuildBuffer.appendByte(10);

			// Each outgoing packet becomes exactly one line, e.g. "AT" with CRLF is sent as the
			// four bytes 'A','T',13,10.
			relayForwardPacket(txBuildBuffer.toPacketAndFlush(), hTarget);				
		}

		/**----------------------------------------------------------------------------------
	    * flushRxPacket
		* Send the rxBuildBuffer to the source
		---------------------------------------------------------------------------------*/
		private void flushRxPacket(int hFrom) {
			Packet rxPacket = rxBuildBuffer.toPacketAndFlush();
			// A CRLF pair gives an empty second line, which this check drops.
			if(rxPacket.end>rxPacket.start) { // discard empty lines
				try {
					relayBackwardPacket(rxPacket, hFrom);
				} catch(Exception e) {
					dbgLogger.Error("Caught exception when relaying backward packet", e);
				}
			}
		}
			
		/**----------------------------------------------------------------------------------
	    * processBackwardPacket
		* The bytes within the packet packet are collected in a build buffer until a
		 line terminator is reached
		---------------------------------------------------------------------------------*/
		protected override void processBackwardPacket(Packet packet, int hFrom) {
			byte[] data = packet.Data;
			while(packet.start<packet.end) {
				// This consumes the caller's packet by advancing its start index.
				byte c = data[packet.start++];
				// Either CR or LF ends a line here, whatever LineTerminator is set to.
				if(c==13 || c==10) { // Mid termination
					flushRxPacket(hFrom);
				} else {
					rxBuildBuffer.appendByte(c);
				}
			}
		}
	}
}
