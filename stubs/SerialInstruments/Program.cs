// Stand-in for a serial instrument that these machines lack, started on its own: it opens a
// pseudo-terminal, links the given port name (as the server opens it, "COM4" in the server's
// working folder) to it and answers there until it is stopped.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SerialInstruments
{
	public static class Program
	{
		[DllImport("libc", SetLastError = true)]
		private static extern int posix_openpt(int flags);
		[DllImport("libc", SetLastError = true)]
		private static extern int grantpt(int fd);
		[DllImport("libc", SetLastError = true)]
		private static extern int unlockpt(int fd);
		[DllImport("libc")]
		private static extern IntPtr ptsname(int fd);
		[DllImport("libc", SetLastError = true)]
		private static extern int symlink(string target, string path);

		private const int O_RDWR = 2;
		private const int O_NOCTTY = 0x100;

		public static int Main(string[] args)
		{
			Instrument instrument = args.Length == 2 ? Create(args[0]) : null;
			if (instrument == null)
			{
				Console.Error.WriteLine("usage: SerialInstruments 34401A|34970A|1522|1523 <port link, e.g. COM4>");
				return 2;
			}
			int fd = posix_openpt(O_RDWR | O_NOCTTY);
			if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
			{
				Console.Error.WriteLine("no pseudo-terminal: error " + Marshal.GetLastWin32Error());
				return 1;
			}
			string slave = Marshal.PtrToStringAnsi(ptsname(fd));
			File.Delete(args[1]);
			if (symlink(slave, args[1]) != 0)
			{
				Console.Error.WriteLine("cannot link " + args[1] + ": error " + Marshal.GetLastWin32Error());
				return 1;
			}
			Console.WriteLine(args[0] + " answers on " + args[1] + " (" + slave + ")");
			instrument.Serve(new TerminalStream(fd));
			return 0;
		}

		[DllImport("libc", SetLastError = true)]
		private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
		[DllImport("libc", SetLastError = true)]
		private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

		/// <summary>The master side of the pseudo-terminal as a stream.</summary>
		private class TerminalStream : Stream
		{
			private readonly int fd;

			internal TerminalStream(int fd)
			{
				this.fd = fd;
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				byte[] bytes = new byte[count];
				int n = (int)read(fd, bytes, (IntPtr)count);
				if (n < 0)
					throw new IOException("read failed: error " + Marshal.GetLastWin32Error());
				Array.Copy(bytes, 0, buffer, offset, n);
				return n;
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				byte[] bytes = new byte[count];
				Array.Copy(buffer, offset, bytes, 0, count);
				if ((int)write(fd, bytes, (IntPtr)count) < 0)
					throw new IOException("write failed: error " + Marshal.GetLastWin32Error());
			}

			public override void Flush() { }
			public override bool CanRead { get { return true; } }
			public override bool CanWrite { get { return true; } }
			public override bool CanSeek { get { return false; } }
			public override long Length { get { throw new NotSupportedException(); } }
			public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
			public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
			public override void SetLength(long value) { throw new NotSupportedException(); }
		}

		public static Instrument Create(string model)
		{
			switch (model.ToUpperInvariant())
			{
				case "34401A": return new Multimeter34401A();
				case "34970A": return new Multimeter34970A();
				case "1522": return new Thermometer1522();
				case "1523": return new Thermometer1523();
			}
			return null;
		}
	}
}
