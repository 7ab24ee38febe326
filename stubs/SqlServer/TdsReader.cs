// Part of the SQL Server stand-in (see SqlServerHost.cs): reads the parameters of an RPC request,
// each a TDS type description followed by its value, into .NET values.
using System;
using System.IO;
using System.Text;

namespace SqlServer
{
	/// <summary>
	/// Reads the parameter values of a TDS request from a byte array, moving one position forward
	/// through it. Value reads a type description first, then the value in the form that type uses.
	/// </summary>
	class TdsReader
	{
		readonly byte[] m;
		int at;

		internal TdsReader(byte[] message, int offset)
		{
			m = message;
			at = offset;
		}

		internal bool End { get { return at >= m.Length || m[at] == 0x80 || m[at] == 0xFF; } }

		internal int U8() { return m[at++]; }
		internal int U16() { int v = BitConverter.ToUInt16(m, at); at += 2; return v; }
		internal int I32() { int v = BitConverter.ToInt32(m, at); at += 4; return v; }

		internal string Chars(int count)
		{
			string s = Encoding.Unicode.GetString(m, at, count * 2);
			at += count * 2;
			return s;
		}

		byte[] Bytes(int count)
		{
			byte[] b = new byte[count];
			Buffer.BlockCopy(m, at, b, 0, count);
			at += count;
			return b;
		}

		/// <summary>Reads a type description and the value after it; null for a NULL value.</summary>
		internal object Value()
		{
			int type = U8();
			switch(type) {
				case 0x30: return (int)Bytes(1)[0];	// tinyint
				case 0x34: return (int)BitConverter.ToInt16(Bytes(2), 0);
				case 0x38: return I32();
				case 0x7F: return BitConverter.ToInt64(Bytes(8), 0);
				case 0x32: return U8() != 0;
				case 0x3E: return BitConverter.ToDouble(Bytes(8), 0);
				case 0x3B: return (double)BitConverter.ToSingle(Bytes(4), 0);
				case 0x3D: return DateTimeOf(Bytes(8));
				case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: {	// intn, bitn, floatn, datetimen, guid
					U8();
					int length = U8();
					if(length == 0)
						return null;
					byte[] b = Bytes(length);
					if(type == 0x68) return b[0] != 0;
					if(type == 0x24) return new Guid(b);
					if(type == 0x6D) return length == 8 ? BitConverter.ToDouble(b, 0) : BitConverter.ToSingle(b, 0);
					if(type == 0x6F) return DateTimeOf(b);
					return length == 1 ? b[0] : length == 2 ? BitConverter.ToInt16(b, 0) : length == 4 ? (object)BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
				}
				case 0x6A: case 0x6C: {	// decimal, numeric
					U8(); U8();
					int scale = U8(), length = U8();
					if(length == 0)
						return null;
					bool positive = U8() == 1;
					byte[] b = Bytes(length - 1);
					int[] bits = new int[4];
					Buffer.BlockCopy(b, 0, bits, 0, Math.Min(b.Length, 12));
					return new decimal(bits[0], bits[1], bits[2], !positive, (byte)scale);
				}
				case 0xE7: case 0xA7: case 0xEF: case 0xAF: case 0xA5: case 0xAD: {	// (n)(var)char, (var)binary
					int max = U16();
					bool text = type != 0xA5 && type != 0xAD;
					if(text)
						at += 5;	// collation
					byte[] b = max == 0xFFFF ? Plp() : Short();
					if(b == null)
						return null;
					if(!text)
						return b;
					return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Default.GetString(b);
				}
				case 0x63: case 0x23: case 0x22: {	// ntext, text, image
					I32();
					if(type != 0x22)
						at += 5;
					int length = I32();
					if(length == -1)
						return null;
					byte[] b = Bytes(length);
					return type == 0x63 ? Encoding.Unicode.GetString(b) : type == 0x23 ? (object)Encoding.Default.GetString(b) : b;
				}
				// Type codes this switch does not list throw here, although SQL Server accepts
				// them. These include the date, time, datetime2 and money types.
				default:
					throw new InvalidDataException("TDS type " + type + " is not supported by the SQL Server stand-in");
			}
		}

		byte[] Short()
		{
			int length = U16();
			return length == 0xFFFF ? null : Bytes(length);
		}

		byte[] Plp()
		{
			long total = BitConverter.ToInt64(m, at);
			at += 8;
			if(total == -1)
				return null;
			MemoryStream b = new MemoryStream();
			int chunk;
			while((chunk = I32()) != 0)
				b.Write(Bytes(chunk), 0, chunk);
			return b.ToArray();
		}

		static DateTime DateTimeOf(byte[] b)
		{
			return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
		}
	}
}
