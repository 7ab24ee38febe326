// Stand-in for a serial port of an instrument that these machines lack: a pseudo-terminal whose
// slave side the port name links to, so that the server opens it as the port.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SerialInstruments
{
	/// <summary>
	/// The master side of a pseudo-terminal as a stream; its slave side is what the port name
	/// links to.
	/// </summary>
	public class Terminal : Stream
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
		[DllImport("libc", SetLastError = true)]
		private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);
		[DllImport("libc", SetLastError = true)]
		private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

		private const int O_RDWR = 2;
		private const int O_NOCTTY = 0x100;

		private readonly int fd;
		public readonly string Name;

		private Terminal(int fd, string name)
		{
			this.fd = fd;
			Name = name;
		}

		/// <summary>A new pseudo-terminal with link pointing at its slave side; null (and a message) where it fails.</summary>
		public static Terminal Open(string link)
		{
			int fd = posix_openpt(O_RDWR | O_NOCTTY);
			if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
			{
				Console.Error.WriteLine("no pseudo-terminal: error " + Marshal.GetLastWin32Error());
				return null;
			}
			string slave = Marshal.PtrToStringAnsi(ptsname(fd));
			File.Delete(link);
			if (symlink(slave, link) != 0)
			{
				Console.Error.WriteLine("cannot link " + link + ": error " + Marshal.GetLastWin32Error());
				return null;
			}
			return new Terminal(fd, slave);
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

}
