// Stand-ins for the Hart 1522 and Fluke 1523 thermometers that these machines lack: a probe
// temperature that drifts slowly around 25 °C.
using System.Globalization;

namespace SerialInstruments
{
	/// <summary>The Hart 1522: "t" answers "t: 25.0123 C".</summary>
	public class Thermometer1522 : Instrument
	{
		public override string Answer(string command)
		{
			if (Is(command, "*IDN?"))
				return "HART,1522,0,1.00";
			if (command == "t")
				return "t: " + Drift(25, 0.05, 900).ToString("0.0000", CultureInfo.InvariantCulture) + " C";
			return null;
		}
	}

	/// <summary>The Fluke 1523: "fetc?" answers the temperature alone.</summary>
	public class Thermometer1523 : Instrument
	{
		public override string Answer(string command)
		{
			if (Is(command, "*IDN?"))
				return "FLUKE,1523,0,1.00";
			if (Is(command, "fetc?"))
				return Drift(25, 0.05, 900).ToString("0.0000", CultureInfo.InvariantCulture);
			return null;
		}
	}
}
