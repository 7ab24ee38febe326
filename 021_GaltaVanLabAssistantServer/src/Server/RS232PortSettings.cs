namespace GaltaVan.LabAssistant.Server.Server
{
/// <summary>
/// This class is used to store common settings for rs232communication. Constructors help overloading.
/// </summary>
public class RS232PortSettings
{	
	/// <summary>
	/// This constant is not read by the shown code. The parity field below uses the System.IO.Ports
	/// enum.
	/// </summary>
	public const int PARITY_NONE = 0;

	/// <summary>
	/// These defaults give 9600 baud, 8 data bits, no parity, one stop bit. xOnxOff selects
	/// software flow control in FrameworkRS232Socket.
	/// </summary>
	public int baudrate = 9600;
	public int databits = 8;
	public System.IO.Ports.StopBits stopbits = System.IO.Ports.StopBits.One;
	public System.IO.Ports.Parity parity = System.IO.Ports.Parity.None;
	public bool xOnxOff = false;

	/// <summary>Constructor that allows setting the baud rate. Others are set to commonly used values.</summary>
	/// <param name="baudrate">the desired baud rate.</param>
	public RS232PortSettings(int baudrate)
	{
		this.baudrate = baudrate;
	}

	/// <summary>Simple constructor, defaults are 9600 8N1 </summary>
	public RS232PortSettings()
	{
	}
}
}
