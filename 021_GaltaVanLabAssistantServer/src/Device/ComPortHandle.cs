/*
 * Identifies a serial port by a zero-based index: equality and hash code depend only on that
 * index, and the display name adds one, so index 0 prints as COM1.
 */
using System.IO.Ports;

namespace GaltaVan.LabAssistant.Server.Device {
    public class ComPortHandle : IPortHandle {
        int comPort;
		public ComPortHandle(int comPort) {
			this.comPort = comPort;
		}
        public int ComPort {
            get {
                return comPort;
            }
        }
		public override int GetHashCode() {
			return comPort+7;
		}
        public override bool Equals(object obj) {
			if (!(obj is ComPortHandle)) {
				return false;
			}
	        ComPortHandle other = (ComPortHandle)obj;
			return comPort == other.comPort;
        }		
		public override string ToString() {
			return "COM"+(comPort+1);
		}
    }
}
