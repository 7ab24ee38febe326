// Stand-in for a serial laboratory instrument that these machines lack: the base of the emulated
// instruments. It reads command lines from its port and writes each answer as a line.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace SerialInstruments
{
	public abstract class Instrument
	{
		private readonly Stopwatch clock = Stopwatch.StartNew();

		/// <summary>The instrument's answer to one command line, or null where it answers nothing.</summary>
		public abstract string Answer(string command);

		/// <summary>Seconds since the instrument was switched on.</summary>
		protected double Seconds
		{
			get { return clock.Elapsed.TotalSeconds; }
		}

		/// <summary>A value that drifts slowly around its mean, with a little noise.</summary>
		protected double Drift(double mean, double amplitude, double period)
		{
			double t = Seconds;
			return mean + amplitude * Math.Sin(2 * Math.PI * t / period) + amplitude * 0.01 * Math.Sin(2 * Math.PI * t / 1.7);
		}

		protected static string Format(double value)
		{
			return value.ToString("+0.00000000E+00;-0.00000000E+00", CultureInfo.InvariantCulture);
		}

		protected static bool Is(string command, string prefix)
		{
			return command.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Answers the lines read from the port until the port ends.</summary>
		public virtual void Serve(Stream port)
		{
			StringBuilder line = new StringBuilder();
			byte[] buffer = new byte[256];
			for (;;)
			{
				int n;
				try
				{
					n = port.Read(buffer, 0, buffer.Length);
				}
				catch (IOException)
				{
					// A pseudo-terminal whose other end is closed fails its reads until it is opened.
					System.Threading.Thread.Sleep(200);
					continue;
				}
				if (n <= 0)
					return;
				for (int i = 0; i < n; i++)
				{
					char c = (char)buffer[i];
					if (c != '\r' && c != '\n')
					{
						line.Append(c);
						continue;
					}
					string command = line.ToString().Trim();
					line.Length = 0;
					if (command.Length == 0)
						continue;
					string answer = Answer(command);
					if (answer == null)
						continue;
					byte[] bytes = Encoding.ASCII.GetBytes(answer + "\n");
					port.Write(bytes, 0, bytes.Length);
					port.Flush();
				}
			}
		}
	}
}
