/*
 * Watches the thermostat serial link from a background thread: every 10 seconds it peeks at the
 * bath regulator's receive buffer, turns the returned string back into bytes and replays them
 * through a packet-framing state machine. On a stray byte, an interrupted packet or a bad
 * checksum, the decoded bytes are dumped to the next numbered recvbuff file, and Test replays
 * those files in order. ExaminePacketLengths resets the framing state, and InputByte then updates
 * it byte by byte.
 */
using System;
using System.Threading;
using System.IO;
using GaltaVan.Util;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Devices.Com;
using GaltaVan.LabAssistant.Devices.Com.Rpc;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	
	public class CommMonitor
	{
		private const int RS485_MAXPACKETDATASIZE = 254;
		private const int RS485_PACKETOVERHEAD = 7;
		/// <summary>
		/// A packet is its first byte's value plus 7 bytes, the last two being the checksum, so the
		/// largest is 254 + 7 = 261 bytes, the size of buildBuffer.
		/// </summary>
		private const int RS485_MAXPACKETSIZE = RS485_MAXPACKETDATASIZE + RS485_PACKETOVERHEAD;

		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(CommMonitor));
		BathSupervisorServer owner;

		int fileNumber;

		int buildPos = 0;
		int buildLen = 0;
		bool lastWasMiniHuffman = false;

		byte[] buildBuffer = new byte[RS485_MAXPACKETSIZE];

		internal CommMonitor(BathSupervisorServer owner)
		{
			this.owner = owner;
		}

		internal void Start()
		{
			ThreadEx runThread = new ThreadEx(new ThreadStart(Run));
			runThread.Name = "CommMonitor";
			runThread.IsBackground = true;
			runThread.Start();
		}

		private void WriteByteArrayFile(byte[] byteArray)
		{
			string fn = "recvbuff" + fileNumber++ + ".raw";

			try
			{
				using (FileStream fo = new FileStream(fn, FileMode.Create, FileAccess.ReadWrite))
				{
					fo.Write(byteArray, 0, byteArray.Length);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// A char of 1 escapes the next char, which is stored minus 1, so the pair 1,1 gives byte 0
		/// and the pair 1,2 gives byte 1; an escape at the very end is dropped, and the array is
		/// trimmed to the bytes written.
		/// </summary>
		private byte[] ReCodeZeroes(string str)
		{
			byte[] byteArray = new byte[str.Length];
			int i = 0;
			int byteAIndex = 0;

			while (i < str.Length)
			{
				int checkChar = str[i++];
				if (checkChar == 1)
				{
					if (i >= str.Length)
						break;
					int valueChar = str[i++] - 1;
					byteArray[byteAIndex++] = (byte)valueChar;
				}
				else
				{
					byteArray[byteAIndex++] = (byte)checkChar;
				}
			}

			byteArray = MemUtilities.realloc(byteArray, byteAIndex);
			return byteArray;
		}

		private int DecodeUInt16(byte[] buffer, int index)
		{
			return buffer[index] +
				(buffer[index + 1] << 8);
		}

		/// <summary>
		/// Starts at 0x42, adds each little-endian 16-bit word, masks to 16 bits and rotates left
		/// by one, so a single word 0x0001 gives 0x43, rotated to 0x86; a trailing odd byte is
		/// added without rotation.
		/// </summary>
		private int CalcCheckSum(byte[] buffer, int length)
		{
			int csValue = 0x42;
			int wordLen = length / 2;

			for (int i = 0; i < wordLen; i++)
			{
				csValue += DecodeUInt16(buffer, i * 2);
				csValue &= 0xffff;
				csValue = (csValue << 1) | (csValue >> 15);
			}

			if ((length & 1) != 0)
			{
				csValue += buffer[wordLen * 2];
			}

			csValue &= 0xffff;

			return csValue;
		}

		/// <summary>
		/// Returns true on an anomaly. buildPos of -1 means waiting for a 0xff marker, which always
		/// restarts a packet and is reported as an interruption only if bytes were already
		/// collected.
		/// </summary>
		private bool InputByte(int inByte)
		{
			// Write in buffer
			if (buildPos < 0 && inByte != 0xff)
			{
				Console.WriteLine("Peek: Stray byte");
				dbgLogger.Warn("Peek: Stray byte");
				return true;
			}

			if (inByte == 0xff)
			{
				// New packet
				bool result = false;
				if (buildPos > 0)
				{
					Console.WriteLine("Peek: Interrupted packet");
					dbgLogger.Warn("Peek: Interrupted packet");
					result = true;
				}

				buildPos = 0;
				buildLen = 0;
				lastWasMiniHuffman = false;

				return result;
			}

			if (buildPos >= 0)
			{
				// Byte 254 escapes the following byte: 0 then stands for 254 and anything else for
				// 0xff, so both values can appear in packet data.
				if (inByte == RS485_MAXPACKETDATASIZE)
				{
					lastWasMiniHuffman = true;
				}
				else
				{
					if (lastWasMiniHuffman)
					{
						if (inByte == 0)
						{
							inByte = RS485_MAXPACKETDATASIZE;
						}
						else
						{
							inByte = 0xff;
						}

						lastWasMiniHuffman = false;
					}

					buildBuffer[buildPos++] = (byte)inByte;
					if (buildPos == 1)
					{
						buildLen = buildBuffer[0] + RS485_PACKETOVERHEAD;
					}

					// With a length byte of 3, buildLen is 10, so bytes 0 to 7 are checksummed and
					// compared with the value in bytes 8 and 9.
					if (buildPos >= buildLen)
					{
						int cs = DecodeUInt16(buildBuffer, buildPos - 2);
						int calcCS = CalcCheckSum(buildBuffer, buildLen - 2);
						if (calcCS == cs)
						{
							Console.WriteLine("Peek: Checksum correct!");
							dbgLogger.Debug("Peek: Checksum correct!");
						}
						else
						{
							Console.WriteLine("Peek: Bad checksum");
							dbgLogger.Warn("Peek: Bad checksum");
							return true;
						}

						buildPos = -1;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Bytes before the first 0xff are skipped, and a buffer without one counts as clean; with
		/// persist false the first anomaly returns false, and with persist true every byte is fed
		/// and the result is true.
		/// </summary>
		private bool ExaminePacketLengths(byte[] rawData, bool persist)
		{
			int idx = -1;
			for (int i = 0; i < rawData.Length; i++)
			{
				int inChar = rawData[i] & 0xff;

				if (inChar == 0xff)
				{
					idx = i;
					break;
				}
			}

			if (idx < 0)
				return true;

			buildPos = -1;
			buildLen = 0;
			lastWasMiniHuffman = false;

			for (int i = idx; i < rawData.Length; i++)
			{
				int inChar = rawData[i] & 0xff;
				bool bResult = InputByte(inChar);
				if (bResult && !persist)
				{
					return false;
				}
			}

			return true;
		}

		private void Run()
		{
			try
			{
				while (true)
				{
					System.Threading.Thread.Sleep(TimeSpan.FromSeconds(10));

					string result = owner.bathRegulator.dbgPeekComRcvBuffer(100);
					byte[] byteArray = ReCodeZeroes(result);

					if (!ExaminePacketLengths(byteArray, false))
					{
						WriteByteArrayFile(byteArray);
					}
				}
			}
			catch (RPCException)
			{
			}
		}

		private byte[] ReadByteArrayFile(int index)
		{
			string fn = "recvbuff" + index + ".raw";
			try
			{
				using (FileStream fo = new FileStream(fn, FileMode.Open, FileAccess.Read))
				{
					int length = (int)fo.Length;
					byte[] buffer = new byte[length];
					fo.Read(buffer, 0, length);
					return buffer;
				}
			}
			catch (Exception)
			{
				return null;
			}
		}

		private void TestFile(int index)
		{
			byte[] rawData = ReadByteArrayFile(index);
			ExaminePacketLengths(rawData, true);
		}

		/// <summary>
		/// The loop ends on the first exception, for example when file n cannot be read and the
		/// null buffer reaches ExaminePacketLengths; owner can be null because replay never uses
		/// it.
		/// </summary>
		public static void Test()
		{
			CommMonitor dbgdev = new CommMonitor(null);
			try
			{
				int n = 0;
				while (true)
				{
					dbgdev.TestFile(n++);
				}
			}
			catch (Exception)
			{
			}
		}
	}
}
