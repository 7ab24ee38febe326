/*
 * RS485 bus running over a FrameworkRS232Socket fixed at 57600 baud, with its reader thread set to
 * the highest priority. Open brings the serial port up before the bus, and Close shuts the bus
 * down before the port.
 */
using System.Threading ;
using System.Net.Sockets ;

using GaltaVan.Com ;
using GaltaVan.Com.Socket ;

namespace GaltaVan.LabAssistant.Server.Server.RS485
{
	public class FrameworkRS485Bus : RS485Bus
	{
		private FrameworkRS232Socket m_rs232Socket ;
		
		public FrameworkRS485Bus( int comPort, int address, bool server ) : base( new FrameworkRS232Socket( comPort, 57600 ), address, server )
		{
			m_rs232Socket = (FrameworkRS232Socket)PhysicalBusSocket ;
			m_rs232Socket.ReaderPriority = ThreadPriority.Highest ;
		}
		
		public override void Open()
		{
		    m_rs232Socket.open() ;
			base.Open() ;
		}
		
		public override void Close()
		{
			base.Close();
			m_rs232Socket.close() ;
		}
	}
}
