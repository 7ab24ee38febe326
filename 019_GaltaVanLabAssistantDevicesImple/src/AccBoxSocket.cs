/*
 * Multiplexes one byte stream into many child sockets, keyed by a tag character and, for
 * connections, an index. Outgoing data from a ChildSocket gets its tag and decimal index put in
 * front and goes through sendPacket to the shared Sender. Incoming data reaches
 * Sender.receiveBackwardPacket, which splits it at tag bytes and hands each segment to
 * distributeReceivedPacket. Both directions share the 256-entry taggedSockets table. A child must
 * come from CreateConnection or CreateMonitor, which build its SocketSet, before ReceiverOpen can
 * add it there; a sender failure is passed down to every registered child.
 */
using System.Collections;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.Diagnostics;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories {
	public class AccBoxSocket {
		static IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(AccBoxSocket));

		/// <summary>
		/// Per-tag state: monitors receive every index of the tag, and indexedSockets holds one set
		/// per index 0-15.
		/// </summary>
		class Tag {
			internal bool isUsed = true;

			internal SocketSet[] indexedSockets = new SocketSet[16];
			internal SocketSet monitors;
			internal void fail() {
				if (monitors != null) {
					monitors.fail();
				}
				for (int i = 0; i < indexedSockets.Length; i++) {
					if (indexedSockets[i] != null)
						indexedSockets[i].fail();
				}
			}
		}

		/// <summary>
		/// Children currently open on one tag/index or on one tag's monitor slot; relay and fail
		/// reach each of them in insertion order.
		/// </summary>
		class SocketSet {
			System.Collections.ArrayList sockets = new ArrayList();

			internal void relay(Packet packet, int index) {
				for (int i = 0; i < sockets.Count; i++) {
					ChildSocket s = (ChildSocket)sockets[i];
					s.relayBackwardPacket(packet, index);
				}
			}

			internal void fail() {
				for (int i = 0; i < sockets.Count; i++) {
					ChildSocket s = (ChildSocket)sockets[i];
					s.receiverFailed();
				}
			}

			internal void Add(ChildSocket socket) {
				sockets.Add(socket);
			}

			internal void Remove(ChildSocket socket) {
				sockets.Remove(socket);
			}
		}

		class Sender : ChainedSenderSocket {
			AccBoxSocket owner;
			BuildBuffer tmpBuffer = new BuildBuffer();

			internal Sender(AccBoxSocket owner, ReceiverSocket receiver) : base(receiver) {
				this.owner = owner;
			}

			string ToString(Packet packet) {
				char[] data = new char[packet.Length];
				for (int i = 0; i < packet.Length; i++) {
					data[i] = (char)packet.Data[i + packet.start];
				}
				string str = new string(data);
				return str;
			}

			public override void receiveBackwardPacket(Packet packet, int hSocket) {
				dbgLogger.Debug("AccBoxSocket received: \"" + ToString(packet) + "\"");
				byte[] data = packet.Data;
				int packetEnd = packet.end;
				// Each segment is a tag byte, an optional decimal index, and data running up to
				// the next byte that is a registered tag. With tags 'A' and '*' known, "A3hi*12ok"
				// yields tag 'A', index 3, data "hi", then tag '*', index 12, data "ok".
				for (int pos = packet.start; pos < packetEnd; ) {
					int tag = data[pos++] & 0xff;
					int index = 0;
					{
						// Parse number
						while (pos < packetEnd) {
							char c = (char)data[pos];

							if (c >= '0' && c <= '9') {
								// Digits at the start of the data are absorbed into the index,
								// since parsing stops only at a non-digit.
								index = index * 10 + c - '0';
							} else {
								break;
							}
							pos++;
						}
					}
					// A tag and number with nothing after them end parsing without delivering
					// anything.
					if (pos >= packetEnd) {
						return;
					}

					int dataEnd = pos;
					while (dataEnd < packetEnd) {
						int c = data[dataEnd] & 0xff;
						// Any tag slot created by getTag stops the data, so such bytes cannot
						// appear inside a segment.
						Tag aTag = owner.taggedSockets[c];
						if (aTag != null && aTag.isUsed) {
							break;
						}
						dataEnd++;
					}

					tmpBuffer.add(data, pos, dataEnd - pos);
					owner.distributeReceivedPacket(tag, index, tmpBuffer.toPacket());
					tmpBuffer.flush();
					pos = dataEnd;
				}
			}

			/// <summary>
			/// Propagates the failure to every monitor and indexed child of every tag.
			/// </summary>
			public override void senderFailed() {
				for (int i = 0; i < owner.taggedSockets.Length; i++) {
					Tag tag = owner.taggedSockets[i];
					if (tag != null) {
						tag.fail();
					}
				}
			}
		}

		Sender sender;
		private AccBoxInfo accBoxInfo;

		public AccBoxSocket(ReceiverSocket receiver, AccBoxInfo accBoxInfo) {
			this.accBoxInfo = accBoxInfo;
			// Traffic in both directions passes through an ASCIILineSocket wrapped around the
			// given receiver.
			ReceiverSocket aSocket = new ASCIILineSocket(receiver);
			this.sender = new Sender(this, aSocket);
		}

		public void open() {
			sender.senderOpen(true);
		}

		public void close() {
			sender.senderOpen(false);
		}


		/// <summary>
		/// Returns information on the currently connected AccBox, or null if not connected or
		/// not known.
		/// </summary>
		public AccBoxInfo AccBoxInfo {
			get { return accBoxInfo; }
		}

		/// <summary>
		/// Indexed by tag byte value; getTag creates slots on demand and nothing here removes them.
		/// </summary>
		Tag[] taggedSockets = new Tag[256];

		Tag getTag(char tagChar) {
			int ind = tagChar & 0xff;
			if (taggedSockets[ind] == null) {
				taggedSockets[ind] = new Tag();
			}
			return taggedSockets[ind];
		}

		public ReceiverSocket CreateConnection(char tagChar, int id) {
			// Ids outside 0-15 return null rather than throwing, which OpenConnection checks for.
			if (id < 0 || id >= 16) {
				return null;
			}

			Tag tag = getTag(tagChar);

			if (id >= tag.indexedSockets.Length) {
				int newSize = id + 1;
				SocketSet[] newIndexed = new SocketSet[newSize];
				for (int i = 0; i < tag.indexedSockets.Length; i++) {
					newIndexed[i] = tag.indexedSockets[i];
				}
				tag.indexedSockets = newIndexed;
			}

			// The child is not registered here; it joins the set only when ReceiverOpen(true) is
			// called.
			ChildSocket socket = new ChildSocket(this, tagChar, id);
			if (tag.indexedSockets[id] == null) {
				tag.indexedSockets[id] = new SocketSet();
			}

			return socket;
		}

		public ReceiverSocket OpenConnection(char tagChar, int id) {
			ReceiverSocket socket = CreateConnection(tagChar, id);
			if (socket != null)
				socket.ReceiverOpen(true);
			return socket;
		}

		public ReceiverSocket CreateMonitor(char tagChar) {
			Tag tag = getTag(tagChar);

			if (tag.monitors == null) {
				tag.monitors = new SocketSet();
			}

			ChildSocket socket = new ChildSocket(this, tagChar);

			return socket;
		}

		public ReceiverSocket OpenMonitor(char tagChar) {
			ReceiverSocket socket = CreateMonitor(tagChar);
			if (socket != null)
				socket.ReceiverOpen(true);
			return socket;
		}

		void sendPacket(Packet packet) {
			sender.relayForwardPacket(packet, 0);
		}

		/// <summary>
		/// Segments for unknown tags are dropped; known ones go to all monitors of the tag and then
		/// to the matching index.
		/// </summary>
		void distributeReceivedPacket(int tagIndex, int index, Packet packet) {
			Tag tag = taggedSockets[tagIndex];
			if (tag == null)
				return;

			if (tag.monitors != null) {
				tag.monitors.relay(packet, index);
			}
			if ((index >= 0) && (index < tag.indexedSockets.Length)) {
				SocketSet o = tag.indexedSockets[index];
				if (o != null) {
					o.relay(packet, index);
				}
			}

			// Indices 16-31 are also delivered to the set at index-16 with the original index,
			// e.g. index 19 reaches index 3's set as 19.
			int mirroredIndex = index - 16;
			if ((mirroredIndex >= 0) && (mirroredIndex < tag.indexedSockets.Length)) {
				SocketSet o = tag.indexedSockets[mirroredIndex];
				if (o != null) {
					o.relay(packet, index);
				}
			}
		}

		class ChildSocket : ReceiverSocket {
			AccBoxSocket owner;
			char tagChar;
			int index;
			BuildBuffer buildBuffer = new BuildBuffer();
			Packet prefix;
			byte[] tmpByteArray = new byte[3];
			bool isMonitor;

			/// <summary>
			/// The prefix is the tag followed by the decimal id as bytes; tag 'A' with id 7 gives
			/// "A7".
			/// </summary>
			internal ChildSocket(AccBoxSocket owner, char tag, int index) {
				this.owner = owner;
				this.tagChar = tag;
				this.index = index;

				string str = tag + "" + index;
				char[] data = str.ToCharArray();

				BuildBuffer b = new BuildBuffer();
				for (int i = 0; i < data.Length; i++) {
					b.appendByte((byte)data[i]);
				}
				prefix = b.toPacket();

				isMonitor = false;
			}

			/// <summary>
			/// A monitor's prefix holds only the tag; its index is taken from hSocket at send time.
			/// </summary>
			internal ChildSocket(AccBoxSocket owner, char tag) {
				this.owner = owner;
				this.tagChar = tag;
				this.prefix = new UnmanagedPacket(new byte[] { (byte)tag });
				isMonitor = true;
			}

			public override void ReceiverOpen(bool open) {
				Tag tag = owner.getTag(tagChar);

				// Removal comes before the base close and adding after the base open, so the child
				// is in its set only while open. Both paths rely on the set made by
				// CreateConnection or CreateMonitor.
				if (!open) {
					if (isMonitor) {
						tag.monitors.Remove(this);
					} else {
						tag.indexedSockets[this.index].Remove(this);
					}
				}

				base.ReceiverOpen(open);

				if (open) {
					if (isMonitor) {
						tag.monitors.Add(this);
					} else {
						tag.indexedSockets[this.index].Add(this);
					}
				}
			}

			public override void receiveForwardPacket(Packet packet, int hSocket) {
				// The lock guards the per-socket buildBuffer, which is reused for every send.
				lock (this) {
					buildBuffer.appendPacket(prefix);
					if (isMonitor) {
						int tmpLength = 0;
						// Digits are stored least significant first and then appended in reverse:
						// hSocket 123 stores '3','2','1' and sends "123". A value of 0 still
						// yields "0", because the loop runs while nothing is stored.
						for (int t = hSocket; t > 0 || tmpLength == 0; t /= 10) {
							int digit = t % 10;
							if (tmpLength >= tmpByteArray.Length) {
								tmpByteArray = GaltaVan.Util.MemUtilities.realloc(tmpByteArray);
							}
							tmpByteArray[tmpLength++] = (byte)(digit + '0');
						}
						for (int t = tmpLength; --t >= 0; ) {
							buildBuffer.appendByte(tmpByteArray[t]);
						}
					}
					buildBuffer.appendPacket(packet);

					owner.sendPacket(buildBuffer.toPacket());
					buildBuffer.flush();
				}
			}

			public override bool isSuccessfullyConnected() {
				return true;
			}
		}
	}
}
