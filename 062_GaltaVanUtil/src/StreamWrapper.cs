using System;
using System.IO;

namespace GaltaVan.Util
{
	/// <summary>
	/// A stream that passes every call on to a base stream, for subclasses that add to some calls.
	/// The base stream can be swapped (<see cref="SetBaseStream"/> closes the one it replaces);
	/// closing the wrapper closes the base stream once and then calls <see cref="OnClosed"/>.
	/// </summary>
	public class StreamWrapper : Stream
	{
		private Stream baseStream;
		private bool closed;

		public StreamWrapper(Stream baseStream)
		{
			this.baseStream = baseStream;
		}

		/// <summary>The stream that calls go to; null once closed.</summary>
		protected Stream BaseStream
		{
			get { return baseStream; }
		}

		/// <summary>Replaces the base stream, closing the previous one (null leaves none).</summary>
		protected void SetBaseStream(Stream stream)
		{
			Stream old = baseStream;
			baseStream = stream;
			if (old != null && old != stream)
				old.Close();
		}

		/// <summary>Called once, after <see cref="Close"/> has closed the base stream.</summary>
		protected virtual void OnClosed()
		{
		}

		private Stream Base
		{
			get
			{
				if (baseStream == null)
					throw new ObjectDisposedException(GetType().Name);
				return baseStream;
			}
		}

		public override void Close()
		{
			if (closed)
				return;
			closed = true;
			try
			{
				SetBaseStream(null);
			}
			finally
			{
				OnClosed();
				base.Close();
			}
		}

		public override bool CanRead { get { return baseStream != null && baseStream.CanRead; } }
		public override bool CanSeek { get { return baseStream != null && baseStream.CanSeek; } }
		public override bool CanWrite { get { return baseStream != null && baseStream.CanWrite; } }
		public override long Length { get { return Base.Length; } }

		public override long Position
		{
			get { return Base.Position; }
			set { Base.Position = value; }
		}

		public override void Flush() { Base.Flush(); }
		public override int Read(byte[] buffer, int offset, int count) { return Base.Read(buffer, offset, count); }
		public override int ReadByte() { return Base.ReadByte(); }
		public override void Write(byte[] buffer, int offset, int count) { Base.Write(buffer, offset, count); }
		public override void WriteByte(byte value) { Base.WriteByte(value); }
		public override long Seek(long offset, SeekOrigin origin) { return Base.Seek(offset, origin); }
		public override void SetLength(long value) { Base.SetLength(value); }

		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			return Base.BeginRead(buffer, offset, count, callback, state);
		}

		public override int EndRead(IAsyncResult asyncResult) { return Base.EndRead(asyncResult); }

		public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
		{
			return Base.BeginWrite(buffer, offset, count, callback, state);
		}

		public override void EndWrite(IAsyncResult asyncResult) { Base.EndWrite(asyncResult); }
	}
}
