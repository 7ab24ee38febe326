using GaltaVan.LabAssistant.Server.Device;

namespace GaltaVan.LabAssistant.Server
{
	/// <summary>
	/// This class allows the RS232VarSpeedPortHandler to be used when a port handler
	/// with a fixed speed expected.
	/// </summary>
	internal class RS232FixSpeedPortHandler : IRS232PortHandler
	{
		private IRS232VarSpeedPortHandler portHandler;
		private int baudrate;

		/// <summary>
		/// Creates a new RS232FixSpeedPortHandler instance.
		/// </summary>
		/// <param name="portHandler">The varspeed portHandler</param>
		/// <param name="baudrate">The baudrate the 
		/// <seealso cref="IRS232VarSpeedPortHandler"/>
		/// should use.</param>
		internal RS232FixSpeedPortHandler(IRS232VarSpeedPortHandler portHandler, int baudrate)
		{
			this.portHandler = portHandler;
			this.baudrate = baudrate;
		}

        public IHandledRS232PortSession OpenPort(IPortHandle portHandle)
		{
			// Every session opened through this wrapper uses the same baud rate.
			return portHandler.OpenPort(portHandle, baudrate);
		}
	}
}
