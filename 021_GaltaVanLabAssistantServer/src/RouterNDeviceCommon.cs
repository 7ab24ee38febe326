namespace GaltaVan.LabAssistant.Server
{
	/// <summary>
	/// Command codes in the control protocol between RouterNDeviceServer and RouterNDeviceClient.
	/// The values must match on both ends.
	/// </summary>
	public class RouterNDeviceCommon
	{
		//
		// This message is the command from the RouterNDeviceServer that it would like
		// to transmit a message.  This is different than the other messages because
		// it is in-band - each byte is transmitted as a 9-bit byte.
		public const int RSCC_BEGIN_TRANSMIT = 1;

		//
		// This is the confirmation from the RouterNDeviceClient that it is willing
		// to receive a message.
		public const int RSCC_BEGIN_TRANSMIT_CONFIRM = 2;

		//
		// This is a message to tell the RouterNDeviceServer to stop transmitting because
		// we are out of buffers.
		public const int RSCC_STOP_TRANSMIT = 3;

		//
		// This message indicates the end of the data transmission - the checksum
		// bytes will be after this byte.
		public const int RSCC_END_OF_TRANSMISSION = 4;
	}
}
