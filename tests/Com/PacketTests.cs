/*
 * Round-trips a packet. BuildBuffer appends values of several kinds, including a null string,
 * toPacketAndFlush turns them into a Packet, and ExtractBuffer reads them back with the matching
 * methods in the same order. The test ends by checking that nothing is left to read.
 */
using GaltaVan.Com;
using NUnit.Framework;

namespace GaltaVan.Tests.Com
{
	public class PacketTests
	{
		[Test]
		public void PacketBuiltIsReadBack()
		{
			BuildBuffer build = new BuildBuffer();
			build.appendInt32(-123456);
			build.appendDouble(2.5e-7);
			build.appendString("TAM calorimeter");
			build.appendString(null);
			build.appendPackedInt(300);
			build.appendBoolean(true);
			Packet packet = build.toPacketAndFlush();

			ExtractBuffer extract = new ExtractBuffer(packet);
			Assert.AreEqual(-123456, extract.readInt32());
			Assert.AreEqual(2.5e-7, extract.readDouble());
			Assert.AreEqual("TAM calorimeter", extract.readString());
			Assert.IsNull(extract.readString());
			Assert.AreEqual(300, extract.readPackedInt());
			Assert.IsTrue(extract.readBoolean());
			Assert.AreEqual(0, extract.getRemainingSize());
		}
	}
}
