using System.IO;

namespace GaltaVan.Com.Socket {

	/// <summary>
	/// This socket does two things:
	/// It adds a hSubAddress argument e.g. to the forward call, and
	/// passes it as the hSocket argument to the backward call.
	/// 
	/// It also removes an hTarget argument to the forward call and puts
	/// the resulting packet in the hTarget argument of the backward call.
	/// </summary>
	public class SubAddressSocket : LinkSocket {

		protected int hSubAddress;
		private ExtractBuffer extractBuffer = new ExtractBuffer();
		private BuildBufferPool buildBufferPool = new BuildBufferPool();

		public SubAddressSocket(ReceiverSocket receiver, int hSubAddress) 
			: base(receiver) {
			this.hSubAddress = hSubAddress;
		}

		protected override void processForwardPacket(Packet packet,
													 int hTarget) {

			// The lock keeps one build buffer's content and its relay in order when several
			// threads forward at once.
			lock (this) {
				BuildBuffer bb = buildBufferPool.getBuildBufferSynchronized();

				bb.appendPackedInt(hTarget);
				bb.appendPacket(packet);

				// Forward layout is the packed hTarget followed by the payload, sent under
				// hSubAddress; processBackwardPacket reads the same layout back.
				relayForwardPacket(bb.toPacketAndFlush(), hSubAddress);

				buildBufferPool.returnObjectSynchronized(bb);
			}
		}

		protected override void processBackwardPacket(Packet packet,
													  int hFrom) {

			// A packet too short for its packed header is reported and dropped, never relayed.
			try {
				extractBuffer.setInput(packet);
				int hSocket = extractBuffer.readPackedInt();
				using (Packet packet2 = extractBuffer.toPacket()) {
					relayBackwardPacket(packet2, hSocket);
				}
			} catch (EndOfStreamException e) {
				GaltaVan.Util.Unexpected.exception(e);
			}
		}

	}

}
