// Stand-ins for the HP 34401A and 34970A multimeters that these machines lack: each measures an
// input that drifts slowly, in the function and range its driver configures; a reading above the
// range answers the overload value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SerialInstruments
{
	/// <summary>What a multimeter input measures in one function and range.</summary>
	public class MeterChannel
	{
		public string Function = "VOLT:DC";
		public double Range = 10;
		public bool AutoRange;
		public double Offset;

		/// <summary>The reading of an input whose level is level (volts, ohms or degrees).</summary>
		public double Read(double level)
		{
			double value;
			string f = Function.ToUpperInvariant();
			if (f.StartsWith("RES") || f.StartsWith("FRES"))
				value = 100 * (1 + 0.00385 * level);
			else if (f.StartsWith("TEMP"))
				value = level;
			else if (f.StartsWith("CURR"))
				value = level / 1000;
			else
				value = level / 10;
			value -= Offset;
			if (!AutoRange && !f.StartsWith("TEMP") && Math.Abs(value) > 1.2 * Range)
				return 9.9E37;
			double step = (AutoRange ? 10 : Range) * 1e-7;
			return Math.Round(value / step) * step;
		}

		/// <summary>Takes the function, range and resolution of a CONF command ("CONF:VOLT:DC 1,0.001").</summary>
		public void Configure(string function, string[] parameters)
		{
			Function = function;
			AutoRange = false;
			if (parameters.Length == 0 || parameters[0].Length == 0 || parameters[0].Equals("DEF", StringComparison.OrdinalIgnoreCase))
				Range = 10;
			else if (parameters[0].Equals("AUTO", StringComparison.OrdinalIgnoreCase))
				AutoRange = true;
			else
				Range = double.Parse(parameters[0], CultureInfo.InvariantCulture);
		}
	}

	/// <summary>The HP 34401A: one input, read by READ?.</summary>
	public class Multimeter34401A : Instrument
	{
		public readonly MeterChannel Channel = new MeterChannel();

		/// <summary>The level of the input (with the default function, ten times the volts read).</summary>
		protected virtual double Level
		{
			get { return Drift(25, 0.5, 600); }
		}

		public override string Answer(string command)
		{
			if (Is(command, "*IDN?"))
				return "HEWLETT-PACKARD,34401A,0,11-5-2";
			if (Is(command, "READ?") || Is(command, "FETC?"))
				return Format(Channel.Read(Level));
			if (Is(command, "*RST"))
			{
				Channel.Function = "VOLT:DC";
				Channel.Range = 10;
				Channel.AutoRange = false;
				Channel.Offset = 0;
			}
			else if (Is(command, "CONF:"))
			{
				int space = command.IndexOf(' ');
				string function = space < 0 ? command.Substring(5) : command.Substring(5, space - 5);
				string[] parameters = space < 0 ? new string[0] : command.Substring(space + 1).Split(',');
				Channel.Configure(function, parameters);
			}
			else if (Is(command, "SENSE:") && command.IndexOf(":RANGE:AUTO", StringComparison.OrdinalIgnoreCase) > 0)
				Channel.AutoRange = command.EndsWith("ON", StringComparison.OrdinalIgnoreCase);
			else if (Is(command, "CALC:NULL:OFFSET "))
				Channel.Offset = double.Parse(command.Substring(17), CultureInfo.InvariantCulture);
			return null;
		}
	}

	/// <summary>
	/// The HP 34970A data acquisition unit: channels 1xx to 3xx, scanned at the trigger timer's
	/// interval once INIT starts a scan; R? answers the readings taken since the last R? as a
	/// length-encoded block of "value,seconds since the scan started,channel".
	/// </summary>
	public class Multimeter34970A : Instrument
	{
		private readonly Dictionary<int, MeterChannel> channels = new Dictionary<int, MeterChannel>();
		private int[] scanList = new int[0];
		private double interval = 1;
		private bool scanning;
		private double scanStart;
		private DateTime scanStartTime;
		private int scansTaken;

		public MeterChannel this[int channel]
		{
			get
			{
				MeterChannel c;
				if (!channels.TryGetValue(channel, out c))
				{
					c = new MeterChannel();
					channels[channel] = c;
				}
				return c;
			}
		}

		public override string Answer(string command)
		{
			string upper = command.ToUpperInvariant();
			DateTime now = DateTime.Now;
			if (Is(command, "*IDN?"))
				return "HEWLETT-PACKARD,34970A,0,13-2-2";
			if (Is(command, "SYSTEM:DATE?") || Is(command, "SYST:DATE?"))
				return now.ToString("yyyy,MM,dd", CultureInfo.InvariantCulture);
			if (Is(command, "SYSTEM:TIME:SCAN?"))
				return scanStartTime.ToString("yyyy,MM,dd,HH,mm,ss.fff", CultureInfo.InvariantCulture);
			if (Is(command, "SYSTEM:TIME?") || Is(command, "SYST:TIME?"))
				return now.ToString("HH,mm,ss.fff", CultureInfo.InvariantCulture);
			if (Is(command, "R?"))
				return Block(TakeReadings());
			if (Is(command, "*RST") || Is(command, "ABORT"))
				scanning = false;
			else if (Is(command, "INIT"))
			{
				scanning = true;
				scanStart = Seconds;
				scanStartTime = now;
				scansTaken = 0;
			}
			else if (Is(command, "TRIG:TIM "))
				interval = Math.Max(0.01, double.Parse(command.Substring(9), CultureInfo.InvariantCulture));
			else if (Is(command, "ROUT:SCAN "))
				scanList = Channels(command);
			else if (Is(command, "CONF:"))
			{
				int space = command.IndexOf(' ');
				string function = command.Substring(5, space - 5);
				string parameters = command.Substring(space + 1);
				int list = parameters.IndexOf("(@");
				string[] values = list > 0 ? parameters.Substring(0, list).TrimEnd(',').Split(',') : new string[0];
				foreach (int ch in Channels(command))
					this[ch].Configure(function, values);
			}
			else if (upper.StartsWith("CALC:SCALE:OFFSET "))
				foreach (int ch in Channels(command))
					this[ch].Offset = double.Parse(command.Substring(18, command.IndexOf(',') - 18), CultureInfo.InvariantCulture);
			return null;
		}

		/// <summary>The channels of a command's channel list, "(@101,102)" or "(@101:103)".</summary>
		private static int[] Channels(string command)
		{
			List<int> result = new List<int>();
			int start = command.IndexOf("(@");
			if (start < 0)
				return result.ToArray();
			string list = command.Substring(start + 2).TrimEnd(')');
			foreach (string item in list.Split(','))
			{
				if (item.Length == 0)
					continue;
				string[] range = item.Split(':');
				int first = int.Parse(range[0], CultureInfo.InvariantCulture);
				int last = range.Length > 1 ? int.Parse(range[1], CultureInfo.InvariantCulture) : first;
				for (int ch = first; ch <= last; ch++)
					result.Add(ch);
			}
			return result.ToArray();
		}

		/// <summary>The scans that the trigger timer has made since the last readout.</summary>
		private string TakeReadings()
		{
			StringBuilder readings = new StringBuilder();
			if (!scanning)
				return "";
			int due = (int)Math.Floor((Seconds - scanStart) / interval) + 1;
			for (; scansTaken < due; scansTaken++)
			{
				double time = scansTaken * interval;
				foreach (int ch in scanList)
				{
					if (readings.Length > 0)
						readings.Append(',');
					double level = Drift(20 + (ch % 100), 0.5, 600);
					readings.Append(Format(this[ch].Read(level))).Append(',');
					readings.Append(time.ToString("000000000.000", CultureInfo.InvariantCulture)).Append(',');
					readings.Append(ch.ToString(CultureInfo.InvariantCulture));
				}
			}
			return readings.ToString();
		}

		private static string Block(string data)
		{
			string length = data.Length.ToString(CultureInfo.InvariantCulture);
			return "#" + length.Length + length + data;
		}
	}
}
