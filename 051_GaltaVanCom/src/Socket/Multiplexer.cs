using System;
using System.Collections;
using System.IO;
using System.Threading;
using GaltaVan.Diagnostics;

namespace GaltaVan.Com.Socket {
	public abstract class ParallelSocket {
		private class WritableInt {
			private int val;

			internal WritableInt(int val) {
				this.val = val;
			}

			internal WritableInt() {}

			internal void Set(int val) {
				this.val = val;
			}

			public int Value {
				get {
					return val;
				}
			}

			/// <summary>
			/// A single WritableInt is reused as a lookup key; Equals and GetHashCode compare by
			/// value so a new key with the same number matches a stored one.
			/// </summary>
			public override bool Equals(object cmp) {
				if (cmp.GetType() != this.GetType()) {
					return false;
				}

				WritableInt other = (WritableInt) cmp;
				return other.val == this.val;
			}

			public override int GetHashCode() {
				return val;
			}
		}

		static readonly IDetailedLogger dbgLogger = GaltaVan.Diagnostics.LoggerManager.GetLogger(typeof(ParallelSocket));

		public class ChildSocket : OneOfMultipleSocket {
			private ParallelSocket parent;
			protected bool added = false;

			internal protected bool isMarked= false;

			protected internal ChildSocket(ParallelSocket parent, int hSocket)
				: base(hSocket) {
				this.parent = parent;
			}

			public override void receiveForwardPacket(Packet packet,
													  int hTarget) {
				// A socket marked with mark() still sends; the mark only adds a console line.
				if (isMarked) {
					Console.WriteLine("receiveForwardPacket to marked socket");
				}
				// Packets from a child not yet opened, or already removed, are dropped.
				if (!added) {
					return;
				}
				parent.sendForwardPacket(packet, InternalHSocket, hTarget);
			}

			public void removeSelf() {
				if (added) {
					parent.removeSocket(this);
					added = false;
				}
			}

			/// <summary>
			/// A child is added before the base open so it can get backward packets as soon as it
			/// is open, and removed only after the base has seen the close.
			/// </summary>
			public override void ReceiverOpen(bool open) {
				if (open) {
					parent.addSocket(this);
					added = true;
				}

				base.ReceiverOpen(open);

				if (!open) {
					removeSelf();
				}
			}

			public override int getHSocket() {
				return base.getHSocket();
			}

			public void mark() {
				isMarked = true;
			}
		}

		/**
		 * Child sockets
		 */
		ArrayList sockets = new ArrayList();

		/// <summary>
		/// used by failAllSockets() to make sure new sockets are added as failed
		/// </summary>
		private bool shouldFailNewSockets = false;

		/**
		 * Mutex for child backward calls, common to maintain order between
		 * packets of different sockets.
		 */
		protected object backwardMutex = new object();

		private Thread backwardThread;

		/// <summary>
		/// maps socket handles to their index in the list of child sockets
		/// </summary>
		private Hashtable indexCache = new Hashtable();

		/// <summary>
		/// used to avoid clutter of creating countless new integers 
		/// that are immeadetly destroyed
		/// </summary>
		private WritableInt tmpInt = new WritableInt();

		/// <summary>
		/// Snapshot of children for lock-free iteration; set to null whenever the list changes.
		/// </summary>
		ChildSocket[] cachedSocketsArray;

		public ParallelSocket() {
		}

		/// <summary>
		/// Called by children when packets are to be sent
		/// </summary>
		/// <param name="packet"></param>
		/// <param name="hFromSocket"></param>
		/// <param name="hTarget"></param>
		protected abstract void sendForwardPacket(Packet packet,
												  int hFromSocket,
												  int hTarget);


		protected ChildSocket getSocketAt(int index) {
			lock (this) {
				return (ChildSocket) sockets[index];
			}
		}

		/// <summary>
		/// Search the list of children to find the specified idSocket,
		/// and return the array offset.
		/// </summary>
		protected int findSocket(int hSocket) {
			// Lookup order is cached index, then the guess that handle n sits at index n-1, then a
			// full scan; an index is trusted only if the socket there still has the handle.
			lock (this) {
				tmpInt.Set(hSocket);
				Object o = indexCache[tmpInt];
				// if this test is false its is invalid, so we do a searc
				if (o is Int32) {
					int index = (int) o;
					if (index >= 0 && index < sockets.Count) {
						ChildSocket socket =
							(ChildSocket) sockets[index];

						if (socket != null && socket.InternalHSocket == hSocket) {
							return index;
						}
					}
				}

				// Try to guess its in the array
				int indexGuess = (hSocket - 1);
				if (indexGuess >= 0 && indexGuess < sockets.Count) {
					ChildSocket socket =
						(ChildSocket) sockets[indexGuess];

					if (socket != null && socket.InternalHSocket == hSocket) {
						return indexGuess;
					}
				}

				dbgLogger.Debug("Ack! ParallelSocket cache lookup and guess failed. Must do exhaustive search.");

				// It was not in the cache, and not found by the guess, so we need to search
				// for it the hard way
				for (int j = 0; j < sockets.Count; j++) {
					ChildSocket socket = getSocketAt(j);

					if (socket != null && socket.InternalHSocket == hSocket) {

						// The cache keeps only one entry per handle, so a stale entry under this
						// key is removed before adding.
						if (indexCache.Contains(tmpInt)) {
							indexCache.Remove(tmpInt);
						}

						// A new key object goes in the table, as tmpInt is changed on every call.
						indexCache.Add(new WritableInt(hSocket), j);

						return j;
					}
				}

				dbgLogger.Debug("Ack again! ParallelSocket didn't find the socket at all. (Should cache this result, really)");

				return -1;
			}
		}

		/// <returns> null if socket not found </returns>
		protected ChildSocket findAndGetSocket(int hSocket) {
			lock (this) {
				int index = findSocket(hSocket);
				if (index < 0) {
					return null;
				} else {
					return getSocketAt(index);
				}
			}
		}

		private ChildSocket[] getAllSockets() {
			lock (this) {
				if (cachedSocketsArray == null) {
					cachedSocketsArray = new ChildSocket[sockets.Count];
					for (int i = 0; i < sockets.Count; i++) {
						cachedSocketsArray[i] = getSocketAt(i);
					}
				}
				return cachedSocketsArray;
			}
		}

		protected void failAllSockets() {
			// Taking the backward mutex keeps failures from interleaving with packets being
			// relayed backward.
			lock (backwardMutex) { // make sure we don't interweave backward packets

				backwardThread = Thread.CurrentThread;

				// make a fast copy
				ChildSocket[] sockets;
				lock (this) {
					sockets = getAllSockets();
					// Set under the same lock as addSocket, so a socket added after the snapshot
					// is still failed.
					shouldFailNewSockets = true;
				}
				for (int i = 0; i < sockets.Length; i++) {
					ChildSocket socket = sockets[i];
					if (socket != null && socket.isReceiverOpen()
						&& !socket.hasReceiverFailed()) {
						socket.receiverFailed();
					}
				}

				backwardThread = null;
			}
		}

		protected void relayBackwardPacket(Packet packet,
										   int hSocket,
										   int hFrom) {
			lock (backwardMutex) {

				backwardThread = Thread.CurrentThread;

				// Handle zero broadcasts to every open child; other handles go to one child, and
				// unknown or closed targets are logged and dropped.
				if (hSocket != 0) {
					ChildSocket childSocket = findAndGetSocket(hSocket);

					if (childSocket == null) {
						dbgLogger.Warn("ParallelSocket.relayBackwardPacket:  unknown idSocket "
							+ hSocket);
						return;
					}

					if (!childSocket.isReceiverOpen()) {
						dbgLogger.Warn("ParallelSocket.relayBackwardPacket:  packet to closed socket");
						return;
					}
					if (childSocket.isMarked) {
						System.Console.WriteLine("receiveBackwardPacket to marked socket");
					}

					childSocket.relayBackwardPacket(packet, hFrom);
				} else {
					ChildSocket[] childSockets = getAllSockets();

					foreach (ChildSocket socket in childSockets) {
						if (socket != null && socket.isReceiverOpen()) {
							socket.relayBackwardPacket(packet, hFrom);
						}
					}
				}
				backwardThread = null;
			}
		}

		protected void addSocket(ChildSocket socket) {
			// This function is called by children when they become open receivers

			lock (this) {
				int index = sockets.Count;
				sockets.Add(socket);
				cachedSocketsArray = null;

				int hSocket = socket.InternalHSocket;

                tmpInt.Set(hSocket);
				if (indexCache.ContainsKey(tmpInt)) {
					indexCache.Remove(tmpInt);
				}

				indexCache.Add(new WritableInt(hSocket), index);

				// After failAllSockets, a socket added later fails right away so none misses the
				// failure.
				if (shouldFailNewSockets) {
					socket.receiverFailed();
				}
			}
		}

		protected void removeSocket(ChildSocket socket) {
			lock (this) {
				int hSocket = socket.InternalHSocket;
                tmpInt.Set(hSocket);
				if (indexCache.ContainsKey(tmpInt)) {
					indexCache.Remove(tmpInt);
				}

				sockets.Remove(socket);
				cachedSocketsArray = null;
			}
		}

		public abstract void open(bool newState);

		public bool Failed {
			get {
				return shouldFailNewSockets;
			}
		}

		public int NumChildSockets {
			get {
				lock (this) {
					return sockets.Count;
				}
			}
		}

		private static int idCount = 0;
		/// <summary>
		/// Not thread-safe; two instances built at once may get the same id.
		/// </summary>
		protected int idUs = ++idCount;
	}

	public abstract class OneOfMultipleSocket : ReceiverSocket {

		private int hSocket;

		public OneOfMultipleSocket(int hSocket) {
			this.hSocket = hSocket;
		}
		public override bool isSuccessfullyConnected() {
			return true; // because multiplexer only accepts connected
		}
		/// <summary>
		/// This is for internal use. getHSocket can be overloaded for 
		/// consistency checking.
		/// </summary>
		internal int InternalHSocket {
			get {
				return hSocket;
			}
		}

		public virtual int getHSocket() {
			return hSocket;
		}
    }

	public class MultiplexerSocket : ParallelSocket {
		private class Sender : ChainedSenderSocket {
			MultiplexerSocket parent;
			ExtractBuffer exBuffer = new ExtractBuffer();
			public Sender(MultiplexerSocket parent, ReceiverSocket receiver)
				: base(receiver) {

				this.parent = parent;
			}

			public override void receiveBackwardPacket(Packet packet, int hFromSocket) {
				try {
					// In sub-address mode each backward packet starts with the packed handle of
					// the target child, which is stripped off before relaying.
					if (parent.subAddress) {
						lock (exBuffer) {
							exBuffer.setInput(packet);
							int hSocket = exBuffer.readPackedInt();
							using (Packet packet2 = exBuffer.toPacket()) {
								parent.relayBackwardPacket(packet2, hSocket, hSocket);
							}
						}
					} else {
						parent.relayBackwardPacket(packet, hFromSocket, hFromSocket);
					}
				} catch (EndOfStreamException) { }
			}
			/// <summary>
			/// Failing the children first makes sockets opened after this also start as failed.
			/// </summary>
			public override void senderFailed() {
				parent.failAllSockets();
				parent.open(false);
			}
		}

		Sender sender;

		/// <summary>
		/// Adds a field "hSubAddress" when forwarding packets to the next
		/// level of sockets. Becomes the hSocket field adding to backward
		/// packets. The hTarget field also moves position to the packet.
		/// </summary>
		protected internal bool subAddress;

		private BuildBufferPool buildBufferPool = new BuildBufferPool();

		public MultiplexerSocket(ReceiverSocket receiver, bool subAddress)
			: base() {
			this.subAddress = subAddress;
			sender = new Sender(this, receiver);
		}

		public MultiplexerSocket(ReceiverSocket receiver)
			: this (receiver, true) {
		}

		protected void directSendForwardPacket(Packet packet, int hSocket) {
			sender.relayForwardPacket(packet, hSocket);
		}


		protected override void sendForwardPacket(Packet packet,
												  int hFromSocket,
												  int hTarget) {

			// In sub-address mode the child handle travels inside the packet and the packet goes
			// out on handle 0; otherwise the child handle is the target itself.
			if (subAddress) {
				using (BuildBuffer bb = buildBufferPool.getBuildBufferSynchronized()) {
					bb.appendPackedInt(hFromSocket);
					bb.appendPacket(packet);
					directSendForwardPacket(bb.toPacketAndFlush(), 0);
				}
			} else {
				directSendForwardPacket(packet, hFromSocket);
			}
		}

		/// <param name="id"> Identifies the socket. Must not be zero </param>
		public virtual ReceiverSocket openSocket(int id) {
			return new ChildSocket(this, id);
		}

		public override void open(bool newState) {
			sender.senderOpen(newState);
		}
	}
}
