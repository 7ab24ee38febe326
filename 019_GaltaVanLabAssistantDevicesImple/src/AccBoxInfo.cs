/*
 * Holds two settings, a baud rate and a stream-bus flag. Both are set once in the constructor and
 * can only be read afterwards.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories
{
	public class AccBoxInfo
	{
		private int baudrate;
		private bool streamBusEnabled;
	    
		public AccBoxInfo(int baudrate, bool streamBusEnabled)
		{
			this.baudrate = baudrate;
			this.streamBusEnabled = streamBusEnabled;			
		}
		
		public int Baudrate
		{
		   get { return baudrate; }
		}
		
		public bool StreamBusEnabled
		{
			get { return streamBusEnabled;}
		}
		
	}
}
