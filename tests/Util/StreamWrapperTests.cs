/*
 * Checks StreamWrapper through two helpers. The subclass counts its OnClosed calls and can swap
 * its base stream through SetBaseStream. The inner stream counts its own closes.
 */
using System.IO;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class StreamWrapperTests
	{
		private sealed class CountingStream : MemoryStream
		{
			internal int Closes;

			public override void Close()
			{
				Closes++;
				base.Close();
			}
		}

		private sealed class Wrapper : StreamWrapper
		{
			internal int ClosedCalls;

			internal Wrapper(Stream stream) : base(stream) { }

			internal void Swap(Stream stream) { SetBaseStream(stream); }

			protected override void OnClosed() { ClosedCalls++; }
		}

		[Test]
		public void CloseClosesTheBaseStreamOnceAndThenTellsTheSubclass()
		{
			CountingStream inner = new CountingStream();
			Wrapper wrapper = new Wrapper(inner);
			wrapper.Write(new byte[] { 1, 2, 3 }, 0, 3);
			Assert.AreEqual(3, inner.Length);

			wrapper.Close();
			// Dispose after Close must neither close the inner stream again nor call OnClosed a
			// second time.
			wrapper.Dispose();
			Assert.AreEqual(1, inner.Closes);
			Assert.AreEqual(1, wrapper.ClosedCalls);
		}

		[Test]
		public void SwappingTheBaseStreamClosesTheOldOne()
		{
			CountingStream first = new CountingStream();
			Wrapper wrapper = new Wrapper(first);
			// The old stream is closed, and reads now come from the new stream, starting at its
			// first byte.
			wrapper.Swap(new MemoryStream(new byte[] { 9, 8 }));

			Assert.AreEqual(1, first.Closes);
			Assert.AreEqual(9, wrapper.ReadByte());
		}
	}
}
