/*
 * Wraps one serial port: Open starts a background thread that reads blocks of bytes and passes
 * each block to every registered snooper. SendPacket writes packets from any thread. Close stops
 * the reader by closing the port under it. The snooper array is replaced rather than changed in
 * place, always under snooperMutex.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.Diagnostics;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Server.Server
{
	/// <summary>
	/// One serial port (comPort 0 is "COM1") through the framework's SerialPort: a reader thread
	/// hands what arrives to the snoopers, and SendPacket writes a packet's bytes.
	/// </summary>
	public class RS232Implementation
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(RS232Implementation));

		private readonly SerialPort serialPort;
		private readonly object snooperMutex = new object();
		private SenderSocket[] snoopers = new SenderSocket[0];
		private Thread readerThread;
		private volatile bool isExiting;

		public RS232Implementation(int comPort, int baudrate, int dataBits, StopBits stopBits, Parity parity, bool xOnxOff)
		{
			// comPort is zero-based: 0 gives "COM1" and 2 gives "COM3".
			serialPort = new SerialPort("COM" + (comPort + 1), baudrate, parity, dataBits, stopBits);
			serialPort.Handshake = xOnxOff ? Handshake.XOnXOff : Handshake.None;
		}

		public void Open()
		{
			serialPort.Open();
			readerThread = new Thread(Read);
			// A background thread does not keep the process alive while it is blocked in Read.
			readerThread.IsBackground = true;
			readerThread.Name = "RS232Reader " + serialPort.PortName;
			readerThread.Start();
		}

		public void Close()
		{
			// Set before closing, so the exception that closing throws in the blocked Read is
			// taken as a normal exit.
			isExiting = true;
			serialPort.Close();
		}

		public void SendPacket(Packet packet)
		{
			// Serializes writes from several callers so packets do not interleave.
			lock (this)
				serialPort.BaseStream.Write(packet.Data, packet.start, packet.Length);
		}

		internal void AddSnooper(SenderSocket snooper)
		{
			lock (snooperMutex)
				snoopers = ArrayUtilities.Add(snoopers, snooper);
		}

		internal void RemoveSnooper(SenderSocket snooper)
		{
			lock (snooperMutex)
				snoopers = ArrayUtilities.Remove(snoopers, snooper);
		}

		private void Read()
		{
			byte[] buffer = new byte[1024];
			// One packet object wraps the buffer and is reused for every read; each snooper sees
			// it only during its own call.
			UnmanagedPacket packet = new UnmanagedPacket();
			packet.Data = buffer;
			try
			{
				while (!isExiting)
				{
					int nRead = serialPort.BaseStream.Read(buffer, 0, buffer.Length);
					if (nRead <= 0)
						continue;
					packet.start = 0;
					packet.end = nRead;
					lock (snooperMutex)
						foreach (SenderSocket snooper in snoopers)
							snooper.receiveBackwardPacket(packet, 0);
				}
			}
			catch (Exception e)
			{
				// On a real failure the error is logged, every snooper is told through
				// senderFailed, and the thread ends.
				if (isExiting)
					return;
				dbgLogger.Error("Failed to read from " + serialPort.PortName, e);
				lock (snooperMutex)
					foreach (SenderSocket snooper in snoopers)
						snooper.senderFailed();
			}
		}
	}
}
