/*
 * Hands out one session per COM port. Open starts a PicoADC16 interface on that port and Close
 * disposes it. Sessions always report that they have not failed and never close themselves when
 * idle.
 */
using System.IO;
using System.IO.Ports;



using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Devices.Protocols.PicoADC16 {
	internal class PicoADC16PortHandler: IRS232PortHandler {
		internal PicoADC16PortHandler() {}

		class PortSession: IMonitoredRS232PortSession, IHandledRS232PortSession{
			private int comPort;
			private PicoADC16Interface adc16Interface;

			internal PortSession(int comPort) {
				this.comPort=comPort;
			}

			public void Open() {
				adc16Interface = PicoADC16Interface.OpenUnit(comPort);
			}

			public void Close() {
				adc16Interface.Dispose();
				adc16Interface=null;
			}

			public bool Failed{
				get {
					return false;
				}
			}
			 
			public bool CloseIfEmpty() {
				// Allways keep the port open...
				return false;
			}
		}


		/// <summary>
		/// Only ComPortHandle is accepted. The session only stores the port number; the device is
		/// opened when Open is called.
		/// </summary>
		public IHandledRS232PortSession OpenPort(IPortHandle portHandle) {
			if(!(portHandle is ComPortHandle)) {
				throw new IOException("Unknown type of PortHandle");
			}

			int comPort=((ComPortHandle)portHandle).ComPort;
			PortSession newPortSession=new PortSession(comPort);
			return newPortSession;
		}
	}
}
