// Stand-in for a serial instrument that these machines lack, started on its own: it opens a
// pseudo-terminal, links the given port name (as the server opens it, "COM4" in the server's
// working folder) to it and answers there until it is stopped.
using System;

namespace SerialInstruments
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			Instrument instrument = args.Length == 2 ? Create(args[0]) : null;
			if (instrument == null)
			{
				Console.Error.WriteLine("usage: SerialInstruments 34401A|34970A|1522|1523|E5GN <port link, e.g. COM4>");
				return 2;
			}
			Terminal terminal = Terminal.Open(args[1]);
			if (terminal == null)
				return 1;
			Console.WriteLine(args[0] + " answers on " + args[1] + " (" + terminal.Name + ")");
			instrument.Serve(terminal);
			return 0;
		}

		public static Instrument Create(string model)
		{
			switch (model.ToUpperInvariant())
			{
				case "34401A": return new Multimeter34401A();
				case "34970A": return new Multimeter34970A();
				case "1522": return new Thermometer1522();
				case "1523": return new Thermometer1523();
				case "E5GN": return new CompoWayThermostat();
			}
			return null;
		}
	}
}
