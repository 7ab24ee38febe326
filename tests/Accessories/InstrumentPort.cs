using System.Text;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using SerialInstruments;

namespace GaltaVan.Tests.Accessories
{
	/// <summary>
	/// The serial line between a driver and an instrument's stand-in: the lines the driver sends
	/// go to the instrument, its answers come back as lines, as the server's line socket over a
	/// serial port hands them on.
	/// </summary>
	public class InstrumentPort : ReceiverSocket, SocketProvider
	{
		private readonly Instrument instrument;
		private readonly StringBuilder line = new StringBuilder();
		private readonly ASCIILineSocket lines;

		public InstrumentPort(Instrument instrument)
		{
			this.instrument = instrument;
			lines = new ASCIILineSocket(this);
			lines.LineTerminator = ASCIILineTerminator.LF;
		}

		public ReceiverSocket getSocket()
		{
			return lines;
		}

		public override void receiveForwardPacket(Packet packet, int hTarget)
		{
			for (int i = packet.start; i < packet.end; i++)
			{
				char c = (char)packet.Data[i];
				if (c != '\n' && c != '\r')
				{
					line.Append(c);
					continue;
				}
				string answer = line.Length > 0 ? instrument.Answer(line.ToString()) : null;
				line.Length = 0;
				if (answer != null)
					relayBackwardPacket(new UnmanagedPacket(Encoding.ASCII.GetBytes(answer + "\n")), hTarget);
			}
		}

		public override bool isSuccessfullyConnected()
		{
			return true;
		}
	}
}
