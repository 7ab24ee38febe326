// Stand-in for the TAM Air thermostat's temperature controller (an E5GN-R03TC on the CompoWay
// RS485 bus, node 1) that these machines lack: it answers the bus's framed commands (STX, node,
// sub-address, SID, command, ETX, BCC) as the server's CompoWay driver sends them. It keeps the
// variables that the driver writes; its process value (area 0, read-only, address 0, in tenths of
// a degree) approaches the set point (area 0, address 3) with a time constant of a minute,
// starting at 25 °C.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SerialInstruments
{
	public class CompoWayThermostat : Instrument
	{
		private const byte STX = 0x02, ETX = 0x03;
		private const int Node = 1;
		private const double TimeConstant = 60;

		// Its set point (area 0, address 3) starts at the temperature it holds, 25.0 °C.
		private readonly Dictionary<int, int> variables = new Dictionary<int, int> { { (0xC1 << 16) | 3, 250 } };
		private double temperature = 25, lastSeconds;

		public override string Answer(string command)
		{
			return null;
		}

		/// <summary>Answers the frames read from the port until the port ends.</summary>
		public override void Serve(Stream port)
		{
			List<byte> frame = new List<byte>();
			bool inFrame = false, bccNext = false;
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
					System.Threading.Thread.Sleep(200);
					continue;
				}
				if (n <= 0)
					return;
				for (int i = 0; i < n; i++)
				{
					byte b = buffer[i];
					if (bccNext)
					{
						frame.Add(b);
						byte[] answer = AnswerFrame(frame.ToArray());
						if (answer != null)
						{
							port.Write(answer, 0, answer.Length);
							port.Flush();
						}
						frame.Clear();
						inFrame = bccNext = false;
					}
					else if (b == STX)
					{
						frame.Clear();
						frame.Add(b);
						inFrame = true;
					}
					else if (inFrame)
					{
						frame.Add(b);
						bccNext = b == ETX;
					}
				}
			}
		}

		/// <summary>The answer frame to one command frame (with its BCC), or null where the
		/// controller answers nothing: another node's frame, or one whose check byte is wrong.</summary>
		public byte[] AnswerFrame(byte[] frame)
		{
			if (frame.Length < 8 || frame[0] != STX || frame[frame.Length - 2] != ETX)
				return null;
			byte bcc = 0;
			for (int i = 1; i < frame.Length - 1; i++)
				bcc ^= frame[i];
			string text = Encoding.ASCII.GetString(frame, 1, frame.Length - 3);
			int node;
			if (bcc != frame[frame.Length - 1] || !int.TryParse(text.Substring(0, 2), out node) || node != Node)
				return null;
			string command = text.Substring(5);
			string data = command.Length >= 4 ? Execute(command.Substring(0, 4), command.Substring(4)) : null;
			// An unknown command answers the response code "command too short" (1002) with no data.
			string fins = command.Substring(0, Math.Min(4, command.Length)) + (data == null ? "1002" : "0000" + data);
			byte[] body = Encoding.ASCII.GetBytes(text.Substring(0, 4) + "00" + fins);
			byte[] answer = new byte[body.Length + 3];
			answer[0] = STX;
			body.CopyTo(answer, 1);
			answer[answer.Length - 2] = ETX;
			bcc = 0;
			for (int i = 1; i < answer.Length - 1; i++)
				bcc ^= answer[i];
			answer[answer.Length - 1] = bcc;
			return answer;
		}

		private string Execute(string mrcSrc, string data)
		{
			lock (variables)
			{
				switch (mrcSrc)
				{
					case "0101": // read variable area: type (2), address (4), 00, count (4)
						return Hex(Read(Key(data)), 8);
					case "0102": // write variable area: the same, then the value (8)
						variables[Key(data)] = int.Parse(data.Substring(12, 8), NumberStyles.HexNumber);
						return "";
					case "0503": // controller attributes: model (10), buffer size (4)
						return "E5GN-R03TC00D9";
					case "0601": // controller status: running, no status bits
						return "0000";
					case "0801": // echo back
						return data;
					case "3005": // operation command
						return "";
				}
				return null;
			}
		}

		private static int Key(string data)
		{
			return int.Parse(data.Substring(0, 6), NumberStyles.HexNumber);
		}

		/// <summary>Area 0's read-only address 0 is the process value; the rest is what was written.</summary>
		private int Read(int key)
		{
			// The keys are the command's variable type (0xC0: double word, area 0, read-only; 0xC1: the
			// same, read-write) and address.
			const int processValue = 0xC0 << 16, setPoint = (0xC1 << 16) | 3;
			if (key == processValue)
			{
				int target;
				double now = Seconds;
				if (variables.TryGetValue(setPoint, out target))
					temperature += (target / 10.0 - temperature) * (1 - Math.Exp(-(now - lastSeconds) / TimeConstant));
				lastSeconds = now;
				return (int)Math.Round(temperature * 10);
			}
			int value;
			return variables.TryGetValue(key, out value) ? value : 0;
		}

		private static string Hex(int value, int digits)
		{
			return ((uint)value).ToString("X" + digits, CultureInfo.InvariantCulture);
		}
	}
}
