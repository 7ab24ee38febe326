#define TEST_STREAM_BUS_MONITOR

using System;
using GaltaVan.LabAssistant.Server.Server;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.Diagnostics;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories {

	public class AccBoxStreamBusMonitor : ChainedSenderSocket, SimpleBusInterface, ISimpleSnoopableBus, IRawSocketMonitor {
		static ILogger dbgLogger = LoggerManager.GetLogger(typeof(AccBoxStreamBusMonitor));
		static readonly char STREAMBUS_TAG = '*';
		static readonly TimeSpan WatchdogTimeout = TimeSpan.FromSeconds(40.0);

		readonly SimpleBusInterfaceHelper busInterfaceHelper = new SimpleBusInterfaceHelper();
		readonly SimpleSnoopableBusBase snoopableBusHelper = new SimpleSnoopableBusBase();

		const int STREAMBUS_MAX_PACKET_SIZE = 300;
		const int STREAMBUS_PACKETOVERHEAD = 6;

		AccBoxSocket accBoxSocket;
		AccBoxMonitor accBoxMonitor;
		int? ourAddress = 1;

		int behId;
		static int countie = 0;

		TickCount tickLastWatchdogTickle;
		bool hasTickLastWatchdogTickle;

		public AccBoxStreamBusMonitor(AccBoxSocket accBoxSocket)
			: base(accBoxSocket.CreateMonitor(STREAMBUS_TAG)) {
			this.accBoxSocket = accBoxSocket;
			behId = ++countie;
			this.senderOpen(true);
		}

		public AccBoxStreamBusMonitor(AccBoxMonitor accBoxMonitor)
			: this(accBoxMonitor.AccBoxSocket) {
			this.accBoxMonitor = accBoxMonitor;
			accBoxMonitor.AddRawSocketMonitor(this);
		}

		public int? Address {
			get {
				return ourAddress;
			}
			set {
				this.ourAddress = value;
			}
		}

		public void addSnooper(SenderSocket snooper) {
			busInterfaceHelper.addSnooper(snooper);
		}
		public void removeSnooper(SenderSocket snooper) {
			busInterfaceHelper.removeSnooper(snooper);
		}

		#region ISimpleSnoopableBus Members

		public void AddSnooper(IPacketSnooper snooper) {
			snoopableBusHelper.AddSnooper(snooper);
		}

		public void RemoveSnooper(IPacketSnooper snooper) {
			snoopableBusHelper.RemoveSnooper(snooper);
		}

		#endregion

		void TickleWatchdog() {
			tickLastWatchdogTickle = TickCount.Now;
			hasTickLastWatchdogTickle = true;
		}

		public bool MayHaveConnectedUnits {
			get {
				bool isEmpty = false;
				if (!hasTickLastWatchdogTickle || (TickCount.Now - tickLastWatchdogTickle) > WatchdogTimeout) {
					isEmpty = true;
				}

				if (isEmpty) {
					nEmptyQueries++;
					if (nEmptyQueries >= HickupPatience) {
						return false;
					}
				} else {
					nEmptyQueries = 0;
				}

				return true;
			}
		}

		public bool HasHadConnectedUnits {
			get {
				return hasTickLastWatchdogTickle;
			}
		}

		const int HickupPatience = 3;
		int nEmptyQueries = 0;

		// Decodes 7 bit characters from the packet.  Each 7 bit
		// character is spread out over two 8 bit bytes in the
		// packet by setting the high bit in each byte.
		Packet decodePacket(ExtractBuffer source, int size) {
			lock (tmpDecodeBuffer) {
				if (size + 1 > tmpDecodeBuffer.Length) {
					dbgLogger.Info("Packet too big for decoding");
					return null;
				}

				int shiftPos = 0;

				int outPos = 0;
				tmpDecodeBuffer[0] = 0;
				while (outPos < size) {
					if (source.getRemainingSize() == 0) {
						dbgLogger.Info("Source was too short");
						return null;
					}
					int data1 = source.readByte() & 0xff;
					if ((data1 & 0x80) == 0) {
						dbgLogger.Info("Non hibyte character");
						return null;
					}
					data1 &= 0x7f;
					tmpDecodeBuffer[outPos] |= (byte)(data1 << shiftPos);
					tmpDecodeBuffer[outPos + 1] = (byte)(data1 >> (8 - shiftPos));
					shiftPos += (7);
					if (shiftPos >= 8) {
						shiftPos -= 8;
						outPos++;
					}
				}
				PooledPacket outPacket = PacketPool.StaticGetPacket(size);
				outPacket.SetData(tmpDecodeBuffer, 0, size);

				return outPacket;
			}
		}

		/// <summary>
		/// Hibyte encodes the packet as 7 bit characters, each 7 bit
		/// set is spread out over two 8 bit bytes.  To signal the end
		/// of the buffer a 0x80 byte is used.
		/// </summary>
		Packet encodePacket(byte[] data, int size) {
			lock (tmpExtractBuffer) {
				int shiftPos = 0;

				int inPos = 0;
				int outPos = 0;
				tmpEncodeBuffer[0] = 0x80;
				for (inPos = 0; inPos < size; inPos++) {
					int inByte = data[inPos] & 0xff;
					if (outPos >= tmpEncodeBuffer.Length) {
						return null;
					}

					tmpEncodeBuffer[outPos] |= (byte)(inByte << shiftPos);
					tmpEncodeBuffer[outPos + 1] = (byte)((inByte >> (7 - shiftPos)) | 0x80);
					shiftPos += 8;
					while (shiftPos >= 7) {
						shiftPos -= 7;
						outPos++;
						tmpEncodeBuffer[outPos + 1] = 0x80;
					}
				}
				int outSize = (shiftPos > 0 ? outPos + 1 : outPos);

				PooledPacket outPacket = PacketPool.StaticGetPacket(outSize);
				outPacket.SetData(tmpEncodeBuffer, 0, outSize);

				return outPacket;
			}
		}

		int calculateChecksum(byte[] data, int size) {
			try {
				lock (tmpChecksumBuffer) {
					tmpChecksumBuffer.setInput(data, size);
					int checksum = 0x42;

					int sizeInShorts = size / 2;
					for (int i = 0; i < sizeInShorts; i++) {
						checksum = (checksum + tmpChecksumBuffer.readUInt16()) & 0xffff;
						checksum = (((checksum << 1) | (checksum >> 15)) & 0xffff);
					}
					if ((size & 1) != 0)
						checksum = (checksum + (tmpChecksumBuffer.readByte() & 0xff)) & 0xffff;

					return checksum & 0xffff;
				}
			} catch (Exception) {
				return 0;
			}
		}

#if TEST_STREAM_BUS_MONITOR
		void VerifyPacket(Packet codedPacket, Packet srcPacket, int address, int port) {
			int codedSize = srcPacket.Length + STREAMBUS_PACKETOVERHEAD;
			ExtractBuffer ex = new ExtractBuffer();
			ex.setInput(codedPacket);
			using (Packet packet = decodePacket(ex, codedSize)) {
				if (packet == null) {
					dbgLogger.Warn("VerifyPacket: Failed to decode packet");
					return;
				}
				ExtractBuffer b = new ExtractBuffer();
				b.setInput(packet);
				int cmpAddress = b.readUInt16();
				if (cmpAddress != address) {
					dbgLogger.Warn("VerifyPacket: trgAddress != address");
				}
				int cmpPort = b.readUInt16();
				if (cmpPort != port) {
					dbgLogger.Warn("VerifyPacket: socketId != port");
				}

				int cmpDataLength = codedSize - STREAMBUS_PACKETOVERHEAD;
				byte[] packetData = new byte[cmpDataLength];
				b.get(packetData, 0, cmpDataLength);
				int checksum = b.readUInt16();

				int cmpChecksum = calculateChecksum(packet.Data, codedSize - 2);
				if (cmpChecksum != checksum) {
					dbgLogger.Warn("VerifyPacket: cmpChecksum != checksum");
				}

				byte[] srcData = srcPacket.Data;
				for (int i = 0; i < cmpDataLength; i++) {
					if (packetData[i] != srcData[i]) {
						dbgLogger.Warn("VerifyPacket: packetData[" + i + "] != srcData[" + i
							+ "]");
						break;
					}
				}
			}
		}
#endif

		public void sendPacket(Packet packet, int address, int port) {
			Packet codedPacket;
			lock (tmpEncodeBuffer) {
				tmpBuildBuffer.flush();
				tmpBuildBuffer.appendInt16(address);
				tmpBuildBuffer.appendInt16(port);
				tmpBuildBuffer.appendPacket(packet);
				Packet p2 = tmpBuildBuffer.toPacket();
				int checksum = calculateChecksum(p2.Data, p2.Length);
				tmpBuildBuffer.appendInt16(checksum);
				Packet p = tmpBuildBuffer.toPacket();
				codedPacket = encodePacket(p.Data, p.Length);
			}
#if TEST_STREAM_BUS_MONITOR
			VerifyPacket(codedPacket, packet, address, port);
#endif
			lock (tmpEncodeBuffer) {
				relayForwardPacket(codedPacket, packet.Length + STREAMBUS_PACKETOVERHEAD);
			}
			codedPacket.Dispose();
		}

		#region SimpleBusInterface Members

		public void SendPacket(Packet packet, int address, int port) {
			sendPacket(packet, address, port);
		}

		#endregion

		byte[] tmpEncodeBuffer = new byte[347];
		ExtractBuffer tmpExtractBuffer = new ExtractBuffer();
		byte[] tmpDecodeBuffer = new byte[STREAMBUS_MAX_PACKET_SIZE];
		byte[] tmpPacketData = new byte[STREAMBUS_MAX_PACKET_SIZE];
		UnmanagedPacket tmpDistributedPacket = new UnmanagedPacket();
		BuildBuffer tmpBuildBuffer = new BuildBuffer();
		ExtractBuffer tmpChecksumBuffer = new ExtractBuffer();

		string packetToString(Packet packet) {
			byte[] b = packet.Data;
			char[] charData = new char[packet.Length];
			for (int i = 0; i < packet.Length; i++) {
				charData[i] = (char)b[i + packet.start];
			}
			return new string(charData);
		}

		HangDetector m_hd_receiveBackwardPacket = new HangDetector();
		public override void receiveBackwardPacket(Packet packet, int rawSize) {
			try {
				tmpExtractBuffer.setInput(packet);

				using (Packet xxxpacket = decodePacket(tmpExtractBuffer, rawSize)) {
					if (xxxpacket == null) {
						dbgLogger.Info("Failed to decode packet");
						return;
					}

					if (tmpExtractBuffer.getRemainingSize() != 0) {
						dbgLogger.Info("Packet was longer than expected");
						return;
					}

					if (rawSize < STREAMBUS_PACKETOVERHEAD) {
						dbgLogger.Info("Packet was illegally short");
						return;
					}

					tmpExtractBuffer.setInput(xxxpacket);

					int address = tmpExtractBuffer.readUInt16();
					if (ourAddress != null && address != ourAddress.Value) {
						return;
					}
					int port = tmpExtractBuffer.readUInt16();
					int dataLength = rawSize - STREAMBUS_PACKETOVERHEAD;
					tmpExtractBuffer.get(tmpPacketData, 0, dataLength);
					int packetChecksum = tmpExtractBuffer.readUInt16();

					int cmpChecksum = calculateChecksum(xxxpacket.Data, rawSize - 2);
					if (cmpChecksum != packetChecksum) {
						dbgLogger.Warn("Bad checksum");
						return;
					}

					TickleWatchdog();

					tmpDistributedPacket.SetData(tmpPacketData, 0, dataLength);

					try {
						using (m_hd_receiveBackwardPacket.CommenceDetection("receiveBackwardPacket:Pass to snoopers")) {
							// Old version...
							busInterfaceHelper.snoopedPacket(tmpDistributedPacket, port);
							// New version
							snoopableBusHelper.SnoopedPacket(tmpDistributedPacket, address, port);
						}

					} catch (Exception e) {
						dbgLogger.Error("Snooper threw exception", e);
					}
				}
			} catch (Exception e) {
				dbgLogger.Warn("Failed to parse packet", e);
			}
		}



		public override void senderFailed() {
			busInterfaceHelper.SenderFailed();
		}

		public static void main(string[] args) {
			try {
				BottomFemaleSocket serverSocket = new BottomFemaleSocket("AccBusTest");
				AccBoxInfo info = new AccBoxInfo(9600, true);
				AccBoxSocket accbox = new AccBoxSocket(serverSocket.getSocket(false), info);
				AccBoxStreamBusMonitor monitor = new AccBoxStreamBusMonitor(accbox);

				int DATASIZE = 33;
				Random rand = new Random(123456);
				for (int i = 0; i < 1000; i++) {
					byte[] indata = new byte[DATASIZE];
					rand.NextBytes(indata);
					Packet packet = monitor.encodePacket(indata, DATASIZE);
					ExtractBuffer b = new ExtractBuffer(packet);
					Packet decodedPacket = monitor.decodePacket(b, DATASIZE);
					byte[] data = decodedPacket.Data;
					for (int j = 0; j < DATASIZE; j++) {
						if (indata[j] != data[j]) {
							Console.WriteLine("Mismatch at " + j);
						}
					}
				}
				Console.WriteLine("Blah");
			} catch (Exception e) {
				Unexpected.exception(e);
			}
		}
	}
}
