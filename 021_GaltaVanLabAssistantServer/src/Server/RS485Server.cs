/*
 * Runs a socket bus over an RS-485 simple bus. Sockets created here are dispatched packets by a
 * snooper according to their listen port, and outgoing packets go through one Connection per
 * target address. When transmit tokens are used, a high-priority thread rotates a token
 * round-robin over all known addresses, sending it through a sideband socket on port 2, and waits
 * for the owner to hand it back (type 4 packet) or fall silent. Broadcast slots, address 0, are
 * limited to one every two seconds. After a lost token or a NotifyProblems call, verbose logging
 * stays on for 120 seconds.
 */
#region

using System;
using System.IO;
using System.Threading;

using GaltaVan.Diagnostics;
using GaltaVan.Util;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Server.Server;

#endregion

namespace GaltaVan.LabAssistant.Server.Server {
	public class RS485Server : SocketBusInterface {
		/// <summary>
		/// A broadcast token (address 0) is issued at most once per this interval.
		/// </summary>
		private static readonly TimeSpan BROADCAST_DELTATIME = TimeSpan.FromSeconds(2);
		private const int TOKEN_TIMEOUT = 200; // I.e. bitrate is supposed to be 9600 => transmission time = #byte * 0.001 + 10 ms
		/// <summary>
		/// A broadcast slot lasts 50 ms instead of the 200 ms given to a directed token.
		/// </summary>
		private const int BROADCAST_TOKEN_TIMEOUT = 50;

		private SimpleBusInterface bus;

		private bool m_useTransmitToken;

		/// <summary>
		/// The sideband socket wraps the port-2 datagram socket, and the snooper is registered with
		/// the bus last, because snoopedPacket reads sidebandSocket and would fail if packets
		/// arrived earlier.
		/// </summary>
		public RS485Server(SimpleBusInterface bus, bool useTransmitToken) {
			this.bus = bus;
			m_useTransmitToken = useTransmitToken;

			packetSnooper = new PacketSnooper(this);
			ReceiverSocket datagramSocket = createDatagramSocket(2);
			sidebandSocket = new SidebandSocket(this, datagramSocket);

			packetSnooper.senderOpen(true);
			sidebandSocket.senderOpen(true);
			bus.addSnooper(packetSnooper);
		}

		private static GroupLogger dbgLogger = new GroupLogger(LoggerManager.GetLogger(typeof(RS485Server)));

		Thread thread = null;
		bool terminating = false;

		#region ** StartStop **

		public void start() {
			// Without the transmit token no arbitration thread runs; the snooper still relays
			// packets.
			if (m_useTransmitToken) {
				thread = new ThreadEx(new ThreadStart(run)).Thread;
				thread.Name = "RS485Server idle";
				thread.Start();
			}
		}

		public void stop() {
			// The run loop checks terminating after each wait of at most 20 ms, so Join returns
			// soon; then every receiver socket is failed and removed one at a time.
			try {
				terminating = true;
				if(thread!=null) {
					thread.Join();
				}
				thread = null;

				while (receiverSockets.Length > 0) {
					ReceiverSocket disconnectSocket = receiverSockets[0];
					disconnectSocket.receiverFailed();
					receiverSockets = (SubSocket[])ArrayUtilities.Remove(receiverSockets, disconnectSocket);
				}
			} catch (ThreadInterruptedException) {
			}
		}

		/// <summary>
		/// One entry per transmit address; nSockets counts the open sockets using it. Entries are
		/// never removed from connections, so the token rotation keeps every address once used.
		/// </summary>
		class Connection {
			RS485Server owner;
			internal int transmitAddress;
			internal int nSockets;

			internal Connection(RS485Server owner, int transmitAddress) {
				this.owner = owner;
				this.transmitAddress = transmitAddress;
			}

			internal void sendPacket(Packet packet, int port) {
				owner.bus.sendPacket(packet, transmitAddress, port);
			}
		}

		Connection[] connections = new Connection[0];

		private Connection findOrCreateConnection(int address) {
			// Lock on this is reentrant, so getConnection can call this while holding it.
			lock(this) {
				for (int i = 0; i < connections.Length; i++) {
					if (connections[i].transmitAddress == address)
						return connections[i];
				}
				Connection result = new Connection(this, address);
                connections = ArrayUtilities.Add(connections, result);
				return result;
			}
		}

		private Connection getConnection(int address) {
			lock(this) {
				Connection result = findOrCreateConnection(address);
				result.nSockets++;
				return result;
			}
		}

		private void returnConnection(Connection connection) {
			lock(this) {
				connection.nSockets--;
			}
		}

		private int AddressTokenOwner {
			get {
				lock(this) {
					// Zero both when no connection has been chosen yet (index -1) and when the
					// active one is the broadcast address.
					int result = 0;
					if (idCurrentlyActiveConnection >= 0) {
						result = connections[idCurrentlyActiveConnection].transmitAddress;
					}
					return result;
				}
			}
		}

		#endregion

		private void moveToken() {
			// Picks the next connection round-robin, skipping the broadcast address if one went
			// out under two seconds ago. Example: addresses [0, 5, 9], current index 2, last
			// broadcast one second ago: the index wraps to 0, address 0 is skipped, so address 5
			// gets the token.
			if (HavingProblems) {
				dbgLogger.Debug("moveToken entered");
			}

			int addressTokenOwner;
			lock (this) {
				if (HavingProblems) {
					dbgLogger.Debug("moveToken lock acquired");
				}


				TickCount now = TickCount.Now;

				// Don't allow broadcast too often...

				bool broadcastDiscarded = false;
				if (hasTimeLastBroadcast && now-timeLastBroadcast < RS485Server.BROADCAST_DELTATIME) {
					broadcastDiscarded = true;
				}

				int idNext = idCurrentlyActiveConnection;
				int trials = connections.Length;
				do {
					idNext++;
					if (idNext >= connections.Length) {
						// With no connections at all the index stays -1 and the token goes out as
						// a broadcast.
						if (connections.Length == 0) {
							// No bus activity has taken place
							idNext = -1;
							break;
						}
						idNext = 0;
					}
					if (!broadcastDiscarded || connections[idNext].transmitAddress != 0) {
						break;
					}
					// Don't allow broadcast too often...
				} while (--trials >= 0);
				if (HavingProblems) {
					dbgLogger.Info("moveToken loop complete");
				}
				idCurrentlyActiveConnection = idNext;

				addressTokenOwner = AddressTokenOwner;
				// The broadcast time is recorded for the no-connection case too, so the two-second
				// limit applies to it as well.
				if(addressTokenOwner == 0) {
					timeLastBroadcast = now;
					hasTimeLastBroadcast = true;
				}
				if (HavingProblems) {
					dbgLogger.Debug("moveToken pass");
				}
			}

			// Native-layer packet and debug logging follow the problem state on every token move.
			RS485Implementation.logSendPacket = HavingProblems;
			NativeDebugImplementation.DbgEnabled = HavingProblems;
			// The token is sent outside the lock, using the owner captured while it was held.
			sidebandSocket.passTokenTo(addressTokenOwner);
			if (HavingProblems) {
				dbgLogger.Debug("moveToken leave");
			}
		}

		private bool IsBroadcast {
			get {
				// Matches the cases where AddressTokenOwner is zero.
				if (idCurrentlyActiveConnection < 0) {
					return true;
				} else {
					return connections[idCurrentlyActiveConnection].transmitAddress == 0;
				}
			}
		}

		private bool HavingProblems {
			// True for 120 seconds after a lost token or a NotifyProblems call; once a window
			// expires its flag is cleared, so it stays false until the next event.
			get {
				TickCount now = TickCount.Now;
				if (hasBeenLost) {
					TimeSpan lostElapsed = now - tickLastLost;
					if (lostElapsed.TotalSeconds < 120){
						return true;
					}
				}
				hasBeenLost = false;

				if (hasTimeLastProblemNotification) {
					TimeSpan problemElapsed = now - tickLastProblemNotification;
					if (problemElapsed.TotalSeconds < 120) {
						return true;
					}
				}
				hasTimeLastProblemNotification = false;
				return false;
			}
		}

		private void endOfTransmissionFrom(int address) {
            if (!m_useTransmitToken) {
                dbgLogger.Warn("End of token received on a non-token bus");
            }
			lock (tokenEvent) {
				int oldOwner = sidebandSocket.AddressTokenOwner;
				// Only the current owner may end its slot; a late return from a previous owner
				// does not shorten the new slot.
				if (oldOwner != address) {
					dbgLogger.Warn("Token was returned too late");
					return;
				}
				// tokenReceived makes the run loop's wait end in this slice and counts the token
				// as returned.
				tokenEvent.tokenReceived = true;
				tokenEvent.timedOut = false;
				Monitor.PulseAll(tokenEvent);
			}
		}

		private void snoopedPacket(Packet packet, int port) {
			// Every open socket listening on the packet's port receives it; in token mode a packet
			// from the token owner, during a broadcast, or on a socket with no fixed target pulses
			// tokenEvent, which restarts the run loop's full wait. A packet from another address
			// only logs a warning and is still relayed.
			int addressTokenOwner = sidebandSocket.AddressTokenOwner;
			if (m_useTransmitToken && addressTokenOwner == 0) {
				dbgLogger.Warn("Packet received on broadcast");
			}

			// Reads the field once, so the loop uses one array even if createSocket or
			// removeSocket assign a new one meanwhile.
			SubSocket[] receiver = receiverSockets;
			for (int i = 0; i < receiver.Length; i++) {
				if (receiver[i].listenPort == port && receiver[i].isReceiverOpen()) {
					if (m_useTransmitToken) {
						int targetAddress = receiver[i].targetAddress;
						if (addressTokenOwner != 0 && targetAddress != -1 && targetAddress != addressTokenOwner) {
							dbgLogger.Warn("Transmission from non-token-owner");
						} else {
							// Force a check on good reception...
							lock (tokenEvent) {
								tokenEvent.timedOut = false;
								Monitor.PulseAll(tokenEvent);
							}
						}
					}

					if (HavingProblems) {
						dbgLogger.Debug("Packet snooped");
					}
					receiver[i].relayBackwardPacket(packet, 0);
				}
			}
		}

		private void SenderFailed() {
			// A bus sender failure is passed on to every receiver socket.
			foreach(SubSocket subSocket in this.receiverSockets) {
				subSocket.receiverFailed();
			}
		}

		private class TokenEvent {
			internal bool tokenReceived;
			internal bool timedOut;
		}
		private TokenEvent tokenEvent = new TokenEvent();

		private bool shouldTerminate() {
			return terminating;
		}

		private void run() {
			// Highest priority keeps token timing close to the millisecond figures below.
			Thread.CurrentThread.Priority = ThreadPriority.Highest;
			try {
				while (!shouldTerminate()) {
					// This is where I can call any arbitration mechanism

					moveToken();

					bool timeIsUp = false;
					int totalDelta = IsBroadcast ? RS485Server.BROADCAST_TOKEN_TIMEOUT : RS485Server.TOKEN_TIMEOUT;
					// The trick here is that this timeout is symmetrical to the timeout by the 
					// driver loop if no packet is received.  I.e.if the addressed device cannot respond it has
					// not time to indicate the end of the transmission.  Conversely, a device receiving a broadcast
					// could be waiting for the transmit token for up to TOKEN_TIMEOUT.
					int remainingDelta = totalDelta;
					bool serverToken = false;
					// Waits in slices of at most 20 ms. timedOut is preset and cleared only by a
					// pulse. Example: a directed token with silence for ten slices takes remaining
					// from 200 to 0 and passes on; a packet from the owner after 100 ms resets
					// remaining to 200. A broadcast waits 20, 20, then 10 ms.
					do {
						lock (tokenEvent) {
							tokenEvent.timedOut = true;
							int msTimeout = remainingDelta>20 ? 20 : remainingDelta;
							Monitor.Wait(tokenEvent, msTimeout);
							if (shouldTerminate()) {
								return;
							}
							// This is an issue as long as the token cannot be returned...
							if(HavingProblems) {
								dbgLogger.Debug("Waited");
							}
							bool tryPassToken = false;
							if (tokenEvent.timedOut) {
								remainingDelta -= msTimeout;
								tryPassToken = remainingDelta <= 0;
							} else {
								remainingDelta = totalDelta;
								if(HavingProblems) {
									dbgLogger.Debug("Timeout reset");
								}
							}
							// The returned-token flag is consumed each slice so it cannot carry
							// over into the next token's wait.
							serverToken = tokenEvent.tokenReceived;
							timeIsUp = serverToken || tryPassToken;
							tokenEvent.tokenReceived = false;
						}
					} while (!timeIsUp); //Wait a while for the token - save 20 for processing packets!!!

					if (!IsBroadcast) {
						// A directed slot that ended without a type 4 return counts as lost and
						// turns on HavingProblems for 120 seconds.
						if (!serverToken) {
							dbgLogger.Warn("Token was lost ( index: " + idCurrentlyActiveConnection + " )");
							hasBeenLost = true;
							tickLastLost = TickCount.Now;
						} else if(HavingProblems) {
							dbgLogger.Debug("Token was returned!!!! ( index: " + idCurrentlyActiveConnection + " )");
						}
					} else if (!tokenEvent.timedOut) {
						dbgLogger.Error("WTF!!!!!!!!!!!! Broadcast token was returned??????");
					}
				}
			} catch (ThreadInterruptedException) {
			} finally {
				dbgLogger.Info("Leaving RS485Server.run");
			}
		}

		bool hasBeenLost;
		TickCount tickLastLost;

		TickCount timeLastBroadcast;
		bool hasTimeLastBroadcast = false;

		/// <summary>
		/// -1 until moveToken first picks a connection; otherwise an index into connections.
		/// </summary>
		private int idCurrentlyActiveConnection = -1;

		#region ** BusInterface **

		SubSocket[] receiverSockets = new SubSocket[0];

		public ReceiverSocket createSocket(int trgAddress, int port) {
			// The connection for the target address is taken only when the socket is opened, not
			// here.
			SubSocket result = new SubSocket(this, trgAddress, port);
			lock(this) {
				receiverSockets = ArrayUtilities.Add(receiverSockets, result);
			}
			return result;
		}

		public void removeSocket(ReceiverSocket receiver) {
			lock(this) {
				receiverSockets = (SubSocket[])ArrayUtilities.Remove(receiverSockets, receiver);
			}
		}

		public ReceiverSocket createDatagramSocket(int port) {
			// No target address (-1): each forward packet is sent to the address passed as
			// hTarget.
			SubSocket result = new SubSocket(this, port);
			lock(this) {
				receiverSockets = ArrayUtilities.Add(receiverSockets, result);
			}
			return result;
		}

		private class SubSocket : ReceiverSocket {
			RS485Server owner;
			internal int listenPort;
			Connection connection;
			internal int targetAddress = -1;

			internal SubSocket(RS485Server owner, int targetAddress, int listenPort) {
				this.owner = owner;
				this.listenPort = listenPort;
				this.targetAddress = targetAddress;
			}

			// For datagram sockets, the target addresses are exploited by the RPC mechanism;
			// for broadcast sockets we can choose not to specify a target address.
			internal SubSocket(RS485Server owner, int listenPort) {
				this.owner = owner;
				this.listenPort = listenPort;
			}

			public override void ReceiverOpen(bool open) {
				base.ReceiverOpen(open);
				if (open) {
					// Opening a socket with a fixed target takes a counted connection reference;
					// closing releases it. Datagram sockets hold none.
					if (targetAddress>=0) {
						connection = owner.getConnection(targetAddress);
					}
				}
				else if (connection != null) {
					owner.returnConnection(connection);
					connection = null;
				}
			}

			public override void receiveForwardPacket(Packet packet, int hTarget) {
				if (targetAddress < 0) {
					// Borrows the connection for a single send; an address not seen before gets a
					// new Connection and so joins the token rotation.
					Connection connection = owner.getConnection(hTarget);
					connection.sendPacket(packet, listenPort);
					owner.returnConnection(connection);
				} else {
					// A fixed-target socket that is not open has no connection and drops the
					// packet.
					if (connection != null) {
						connection.sendPacket(packet, listenPort);
					}
				}
			}

			public override bool isSuccessfullyConnected() {
				return true;
			}
		}

		private class PacketSnooper : SenderSocket {
			RS485Server owner;

			internal PacketSnooper(RS485Server owner) {
				this.owner = owner;
			}

			public override void senderFailed() {
				owner.SenderFailed();
			}

			public override void receiveBackwardPacket(Packet packet, int port) {
				owner.snoopedPacket(packet, port);
			}
		}

		/// <summary>
		/// Carries token traffic on the port-2 datagram socket and records which address currently
		/// holds the token.
		/// </summary>
		private class SidebandSocket : ChainedSenderSocket {
			RS485Server owner;
			int addressTokenOwner;

			internal SidebandSocket(RS485Server owner, ReceiverSocket receiver)
				: base(receiver) {
				this.owner = owner;
			}

			public override void receiveBackwardPacket(Packet packet, int hSocket) {
				try {
                    if (!owner.m_useTransmitToken) {
                        dbgLogger.Warn("Received token sideband packet on a non-token bus");
                    }

					// Reuses the owner's extract buffer, refilled from each packet.
					ExtractBuffer extractBuffer = owner.tmpExtractBuffer;
					extractBuffer.setInput(packet);

					int packetType = extractBuffer.readByte();
					switch (packetType) {
                        // Type 4 is end of transmission with the sender's address as int16; types
                        // 2 and 3 are accepted and ignored.
                        case 4: {
                            int address = extractBuffer.readInt16();
                            owner.endOfTransmissionFrom(address);
                            break;
                        }
						case 2:
							break;
						case 3:
							break;
					}
				} catch (EndOfStreamException) {
				}
			}

			public override void senderFailed() {
				owner.SenderFailed();
			}

			internal int AddressTokenOwner {
				get {
					return addressTokenOwner;
				}
			}

			internal void passTokenTo(int address) {
				// The owner is recorded before sending, so packets snooped right after are checked
				// against the new owner. Layout: type byte 1, then whether the token is directed
				// (address not zero).
				addressTokenOwner = address;

				BuildBuffer buildBuffer = owner.tmpTokenBuildBuffer;
				buildBuffer.appendByte(1);
				bool isDirected = address != 0;
				buildBuffer.appendBoolean(isDirected);
				relayForwardPacket(buildBuffer.toPacketAndFlush(), address);
			}
		}

		private class PendingPacket {
			internal byte[] packet;
			internal int size;
			internal int port;
			/// <summary>
			/// Copies the first size bytes into an array of exactly that length, so later changes
			/// to the caller's buffer do not reach it.
			/// </summary>
			private PendingPacket(byte[] packet, int size, int port) {
				this.packet = new byte[size];
				this.size = size;
				this.port = port;
				for (int i = size - 1; i >= 0; i--) {
					this.packet[i] = packet[i];
				}
			}
		}

		private SidebandSocket sidebandSocket;
		private PacketSnooper packetSnooper;

		#endregion

		#region  HAVING PROBLEMS  

		bool hasTimeLastProblemNotification = false;
		TickCount tickLastProblemNotification;

		/// <summary>
		/// Turns on verbose diagnostics for the next 120 seconds, the same window used after a lost
		/// token.
		/// </summary>
		public void NotifyProblems() {
			tickLastProblemNotification = TickCount.Now;
			hasTimeLastProblemNotification = true;
		}

		#endregion

		Thread lastSnoopThread = null;

		/// <summary>
		/// Scratch buffers shared by the nested sockets: the extract buffer by the sideband
		/// receive, the token build buffer by passTokenTo.
		/// </summary>
		ExtractBuffer tmpExtractBuffer = new ExtractBuffer();
		BuildBuffer tmpBuildBuffer = new BuildBuffer();
		BuildBuffer tmpTokenBuildBuffer = new BuildBuffer();
	}
}
