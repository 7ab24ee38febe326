/*
 * Opens an accessory box on a port and ties the parts that serve it into one session. OpenPort
 * builds a socket from the port handle and opens an AccBoxMonitor on it. From 38400 baud up it
 * also adds an RS485 server and an RPC connector over a stream bus monitor. The Session starts the
 * server and the sender in Open, and the monitor's Closing event stops them, so they end whether
 * Close is called or the monitor shuts itself down in CloseIfEmpty.
 */
using System;
using System.IO;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Server.Server;
using GaltaVan.LabAssistant.Server.Device;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories {
	public class AccBoxPortHandler : IRS232PortHandler, IRS232VarSpeedPortHandler {

		private const int DefaultBaudrate = 9600;

		private const string USBProductDescription = "TM Accessory Box";

		private class Session : IMonitoredRS232PortSession {
			private AccBoxMonitor accBoxMonitor;
			private RS485Server rs485Server;
			private RPCConnector rpcConnector;

			internal Session( AccBoxMonitor accBoxMonitor, RS485Server rs485Server, RPCConnector rpcConnector ) {
				this.accBoxMonitor = accBoxMonitor;
				this.rs485Server = rs485Server;
				this.rpcConnector = rpcConnector;

				// Subscribing here ties the shutdown of the server and the sender to every close
				// of the monitor, including its own close from CloseIfEmpty.
				accBoxMonitor.Closing += new EventHandler( accBoxMonitor_Closing );
			}

			public void Open() {
				if ( rs485Server != null )
					rs485Server.start();
				if ( rpcConnector != null )
					 rpcConnector .senderOpen( true );
			}

			/// <summary>
			/// AccBoxMonitor.Close throws when the monitor is already closed, so this must not be
			/// called after the monitor has closed itself through CloseIfEmpty.
			/// </summary>
			public void Close() {
				accBoxMonitor.Close();
			}

			public bool Failed {
				get {
					return false;
				}
			}

			/// <summary>
			/// Stops things in the reverse order of Open: the sender first, then the server. Both
			/// are null below 38400 baud.
			/// </summary>
			private void accBoxMonitor_Closing( object sender, EventArgs e ) {
				if ( rpcConnector != null )
					 rpcConnector .senderOpen( false );
				if ( rs485Server != null )
					rs485Server.stop();
			}

			public bool CloseIfEmpty() {
				if ( accBoxMonitor.CloseIfEmpty() )
					return true;

				return false;
			}
		}

		public IHandledRS232PortSession OpenPort( IPortHandle portHandle, int baudrate ) {
			RS232PortSettings portSettings = new RS232PortSettings( baudrate );
			portSettings.xOnxOff = false;
			ReceiverSocket socket = null;

			if ( portHandle is ComPortHandle ) {
				int comPort = ( (ComPortHandle)portHandle ).ComPort;
				socket = new FrameworkRS232Socket( comPort, portSettings );
			}
			if ( portHandle is FTDIPortHandle ) {
				string serialNo = ( (FTDIPortHandle)portHandle ).SerialNo;
				socket = new FTDI232Socket( serialNo, portSettings );
			}

			// This check comes last, so an emulated handle replaces any socket built by the two
			// checks above.
			if ( portHandle is IEmulatedBinaryPortHandle )
				socket = ( (IEmulatedBinaryPortHandle)portHandle ).CreateSocket();

			if ( socket == null )
				throw new System.IO.IOException( "Unknown type of PortHandle" );

			// The default 9600 gives false and no server, while 38400 or more gives true.
			bool isRS485 = ( baudrate >= 38400 );
			AccBoxInfo accBoxInfo = new AccBoxInfo( baudrate, isRS485 );
			AccBoxMonitor accBoxMonitor = new AccBoxMonitor( socket, accBoxInfo );
			accBoxMonitor.Open();

			RS485Server rs485Server = null;
			RPCConnector rpcConnector = null;

			if ( isRS485 ) {
				AccBoxStreamBusMonitor busMonitor = new AccBoxStreamBusMonitor( accBoxMonitor );
				rs485Server = new RS485Server( busMonitor, false );
				rpcConnector = RPCConnector.create( rs485Server );
			}

			Session session = new Session( accBoxMonitor, rs485Server, rpcConnector );
			return session;
		}

		public IHandledRS232PortSession OpenPort( IPortHandle portHandle ) {
			int baudrate = AccBoxPortHandler.DefaultBaudrate;
			return this.OpenPort( portHandle, baudrate );
		}
	}
}
