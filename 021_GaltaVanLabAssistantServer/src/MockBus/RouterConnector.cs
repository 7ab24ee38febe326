/*
 * Connects a mock device to a router over the simple bus. A snooper listens on bus port 1 for
 * router packets: a topology change (type 0) drops any current connection and re-enables
 * greetings, and an assignment (type 2) builds a socket chain to the router and connects the
 * device interface to it, then answers with a type 3 greeting carrying the device RPC info. While
 * no connector instance id has been assigned, an idle timer broadcasts type 1 greetings on each
 * tick. start registers the snooper and enables the timer; stop undoes both and disconnects the
 * device if it was connected.
 */
using System;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.Diagnostics;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Server.Server;

namespace GaltaVan.LabAssistant.Server.MockBus {
	public class RouterConnector {
		SimpleBusInterface _simpleBus;
		int _ourAddress;
		MockDeviceInterface _deviceInterface;
		GaltaVan.LabAssistant.Devices.Com.Rpc.ExtensiveRPCInfo _deviceRPCInfo;

		private static ILogger _dbgLogger = LoggerManager.GetLogger(typeof(RouterConnector));

		public RouterConnector(SimpleBusInterface simpleBus, int ourAddress, MockDeviceInterface deviceInterface, GaltaVan.LabAssistant.Devices.Com.Rpc.ExtensiveRPCInfo deviceRPCInfo) {
			_simpleBus = simpleBus;
			_ourAddress = ourAddress;
			_deviceInterface = deviceInterface;
			_deviceRPCInfo = deviceRPCInfo;

			_snooper = new Snooper(this);
			// The timer calls idleTimer_Tick with an interval of 1000; it stays disabled until
			// start is called.
			_idleTimer = new VanillaTimer(new EventHandler(idleTimer_Tick), 1000);
        }

		public void start() {
			_simpleBus.addSnooper(_snooper);
			_idleTimer.Enabled = true;
        }

		public void stop() {
			_simpleBus.removeSnooper(_snooper);
			_idleTimer.Enabled = false;
			if (_isServerCreated) {
				deleteServer();
            }
        }

		private void createServer(ReceiverSocket receiver) {
			// receiver is a SubAddressSocket wrapped around a SimpleBusSocket
			_deviceInterface.connect(receiver);
		}

		private void deleteServer() {
			_deviceInterface.disconnect();
		}
        
		/// <summary>
		/// A non-zero router socket id builds SimpleBusSocket, then Transporter, then
		/// SubAddressSocket and connects the device through it; zero tears the connection down and
		/// drops the transporter.
		/// </summary>
		private void resetRouterConnection(int routerSocketId) {

            _dbgLogger.Info("ResetRouterConnection( " + routerSocketId + " )");
            if (routerSocketId != 0) {
                // Sends to bus address 1 on the router's socket id and listens for replies on that
                // same id.
                SimpleBusSocket busSocket = new SimpleBusSocket(_simpleBus, routerSocketId, 1, routerSocketId);
				_transporter = new Transporter(busSocket);

				// Need a a sub-receiver socket in order to get a unique socket id and
				// dispatch packets correctly to the device
				SubAddressSocket subReceiver = new SubAddressSocket(_transporter, 1);
				createServer(subReceiver);
				_isServerCreated = true;
			} else {
				if(_isServerCreated){
					deleteServer();
					_isServerCreated = false;
				}
				_transporter = null;
			}
		}
        
		private void relayForwardPacket(Packet packet) {
			_simpleBus.sendPacket(packet, 1, 1);
        }

		/// <summary>
		/// The first byte selects the packet type; types other than 0 and 2 are read and ignored.
		/// </summary>
		private void handleBackwardPacket(Packet packet) {
            lock(this) {
				ExtractBuffer extractBuffer = new ExtractBuffer(packet);
				int packetType = extractBuffer.readByte();
				switch (packetType) {
					case 0: { // Arbitrator says changed topology
						int newConnectorInstanceId = extractBuffer.readInt32();
						// Only a new topology instance id resets the connection; clearing
						// _connectorInstanceId lets Idle resume sending type 1 greetings. A
						// repeated id just re-enables greetings.
						if (newConnectorInstanceId != _resetterInstanceId) {
							_resetterInstanceId = newConnectorInstanceId;
							_connectorInstanceId = 0;
							resetRouterConnection(0);
						}
						_sendGreetings = true;
						break;
					}
					case 2: {
						int routerSocketId = extractBuffer.readInt16();
						int connectorInstanceId = extractBuffer.readInt32();

						// A repeated assignment with the same instance id keeps the existing
						// connection and only sends the greeting again.
						if (connectorInstanceId != _connectorInstanceId) {
							_connectorInstanceId = connectorInstanceId;
							_resetterInstanceId = connectorInstanceId;
							resetRouterConnection(routerSocketId);
						}

						BuildBuffer greetingsBuildBuffer = new BuildBuffer();
						// The timestamp is set on this freshly built instance, so the stored
						// _deviceRPCInfo is never assigned a timeStart here.
						GaltaVan.LabAssistant.Devices.Com.Rpc.ExtensiveRPCInfo deviceRPCInfo = new GaltaVan.LabAssistant.Devices.Com.Rpc.ExtensiveRPCInfo(_deviceRPCInfo);

						// Reply layout: type byte 3, our address as int16, the connector instance
						// id as int32, then the streamed RPC info.
						greetingsBuildBuffer.appendByte(3);
						greetingsBuildBuffer.appendInt16(_ourAddress);
						greetingsBuildBuffer.appendInt32(_connectorInstanceId);
						deviceRPCInfo.timeStart = new AbsTime(AbsTime.GetDoubleAbsoluteTime());
						deviceRPCInfo.streamTo(greetingsBuildBuffer);

						relayForwardPacket(greetingsBuildBuffer.toPacketAndFlush());
						break;
					}
				}
            }
		}

		class Snooper : SenderSocket {
			RouterConnector _owner;
            
			internal Snooper(RouterConnector owner) {
				_owner = owner;
			}

			public override void receiveBackwardPacket(Packet packet, int port) {
				// Router traffic arrives on port 1; packets on any other port are ignored.
				if(port == 1)
					_owner.handleBackwardPacket(packet);
			}

			public override void senderFailed() {
			}
		}



		private void Idle() {
			// Greetings are sent only while unassigned (connector id 0) and enabled, so the
			// appended instance id is always 0 here. Layout: type byte 1, int16 256, our address,
			// instance id, then the device slot.
			if (_connectorInstanceId == 0) {
				if (_sendGreetings) {
					BuildBuffer _greetingsBuildBuffer = new BuildBuffer();
					_greetingsBuildBuffer.appendByte(1);
					_greetingsBuildBuffer.appendInt16(256);
					_greetingsBuildBuffer.appendInt16(_ourAddress);
					_greetingsBuildBuffer.appendInt32(_connectorInstanceId);
					_greetingsBuildBuffer.appendInt16(_deviceRPCInfo.slot);

					relayForwardPacket(_greetingsBuildBuffer.toPacketAndFlush());
				}
			}
		}

		public void enableGreetings(bool enable) {
			_sendGreetings = enable;
		}

		/// <summary>
		/// Set by type 0 packets and by enableGreetings; read by Idle on each timer tick.
		/// </summary>
		bool _sendGreetings;
		/// <summary>
		/// Zero means no router assignment yet; a type 0 change with a new id resets it to zero.
		/// </summary>
		int _connectorInstanceId;
		/// <summary>
		/// The last topology instance id seen, so a repeated type 0 packet does not tear the
		/// connection down again.
		/// </summary>
		int _resetterInstanceId;

		Transporter _transporter;

		bool _isServerCreated = false;
		Snooper _snooper;

		private void idleTimer_Tick(object sender, EventArgs e) {
			// Exceptions are logged here so a failed greeting does not escape the timer callback.
			try {
				Idle();
			} catch (Exception ex) {
				_dbgLogger.Error("Idle exception", ex);
			}
		}
		VanillaTimer _idleTimer;
	}
}
