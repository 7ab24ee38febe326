// Stand-in for an accessory box with the instruments that these machines lack, started on its own:
// the suite's accessory box emulation with a mass flow controller and a peristaltic pump (the 3814
// flow mix, in slot 2) on its stream bus, its serial side
// answering on a pseudo-terminal that the given port name (as the server opens it, "COM8" in the
// server's working folder) links to.
using System;
using System.Threading;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories;

namespace AccessoryBox
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: AccessoryBox <port link, e.g. COM8>");
				return 2;
			}
			SerialInstruments.Terminal terminal = SerialInstruments.Terminal.Open(args[0]);
			if (terminal == null)
				return 1;
			AccBoxEmulator accBox = new AccBoxEmulator();
			MockMassFlow.Create(accBox, 206, 6);
			MockPeristaltic.Create(accBox, 207, 7, 2);
			accBox.Open();
			Bridge bridge = new Bridge(accBox.EmulatedSerialPortSocket, terminal);
			bridge.senderOpen(true);
			Console.WriteLine("the accessory box answers on " + args[0] + " (" + terminal.Name + ")");
			bridge.Run();
			return 0;
		}

		/// <summary>Carries the bytes between the box's serial side and the pseudo-terminal.</summary>
		private class Bridge : ChainedSenderSocket
		{
			private readonly SerialInstruments.Terminal terminal;

			internal Bridge(ReceiverSocket box, SerialInstruments.Terminal terminal) : base(box)
			{
				this.terminal = terminal;
			}

			public override void receiveBackwardPacket(Packet packet, int hFrom)
			{
				terminal.Write(packet.Data, packet.start, packet.Length);
			}

			public override void senderFailed()
			{
			}

			internal void Run()
			{
				byte[] buffer = new byte[1024];
				for (;;)
				{
					int n;
					try
					{
						n = terminal.Read(buffer, 0, buffer.Length);
					}
					catch (System.IO.IOException)
					{
						Thread.Sleep(200);
						continue;
					}
					byte[] bytes = new byte[n];
					Array.Copy(buffer, bytes, n);
					relayForwardPacket(new UnmanagedPacket(bytes), 0);
				}
			}
		}
	}
}
