/*
 * Port handler for a Grant bath controller. Opening a port only records the COM number and baud
 * rate; a session creates the GrantBathControl on Open and disposes of it on Close. Both OpenPort
 * overloads go through DoOpenPort, and the overload without a baud rate passes IntEx.Undefined.
 */
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat.Grant
{
	class GrantBathControlPortHandler : IRS232OptionallyVarSpeedPortHandler
	{
		class PortSession : IHandledRS232PortSession
		{
			int comPort;
			IntEx baudrate;
			GrantBathControl bathControl;

			internal PortSession(int comPort, IntEx baudrate)
			{
				this.comPort = comPort;
				this.baudrate = baudrate;
			}

			public void Open()
			{
				bathControl = new GrantBathControl(comPort, baudrate);
			}

			public void Close()
			{
				bathControl.Dispose();
				bathControl = null;
			}

			public bool Failed
			{
				// Always reports the session as not failed.
				get { return false; }
			}
		}		

		const int DefaultBaudrate = 9600;

		internal GrantBathControlPortHandler() { }

		public IHandledRS232PortSession DoOpenPort(IPortHandle portHandle, IntEx baudrate)
		{
			// Only COM port handles are accepted; any other handle raises an IOException.
			if (!(portHandle is ComPortHandle))
				throw new System.IO.IOException("Unknown type of PortHandle");
			int port = ((ComPortHandle)portHandle).ComPort;
			return new PortSession(port, baudrate);
		}

		#region IRS232OptionallyVarSpeedPortHandler Members

		public IHandledRS232PortSession OpenPort(IPortHandle portHandle, int baudrate)
		{
			return DoOpenPort(portHandle, (IntEx)baudrate);
		}

		#endregion

		#region IRS232PortHandler Members

		public IHandledRS232PortSession OpenPort(IPortHandle portHandle)
		{
			return DoOpenPort(portHandle, IntEx.Undefined);
		}

		#endregion
	}

}
