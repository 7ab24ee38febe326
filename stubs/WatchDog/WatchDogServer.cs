// Stand-in for the watchdog of an instrument's embedded computer, a device these machines lack. It
// answers the system updater (GaltaVan.LabAssistant.WatchDog.Updater.SystemUpdater) on TCP port
// 25000 of this machine and keeps the instrument's drives in a folder: C:\ is <folder>/c, D:\ is
// <folder>/d, a name matched whatever its case, as on Windows. Files sent to it are written there,
// with folders made as needed; their attributes are not kept. Commands, service installs and
// restarts are logged (on the console and in C:\WatchDogLog.txt), not run: a restart ends the
// connection, as the instrument's would. The versions it reports are the last ones set (kept in its
// Watchdog folder), else its own and the runtime's. Start: mono WatchDog.exe [folder]; Enter stops it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace WatchDog
{
	public class WatchDogServer
	{
		public const int Port = 25000;

		private readonly string root;
		private readonly List<TcpClient> clients = new List<TcpClient>();
		private TcpListener listener;
		private int logLevel = 1;
		private bool console;

		public WatchDogServer(string root)
		{
			this.root = Path.GetFullPath(root);
			Directory.CreateDirectory(Path.Combine(this.root, "c"));
			Directory.CreateDirectory(Path.Combine(this.root, "d"));
		}

		public void Start()
		{
			listener = new TcpListener(IPAddress.Loopback, Port);
			listener.Start();
			Log("watchdog started");
			new Thread(Accept) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener.Stop();
			lock (clients)
				foreach (TcpClient client in clients)
					client.Close();
		}

		private void Accept()
		{
			try
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					lock (clients)
						clients.Add(client);
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
				}
			}
			catch (SocketException) { }
			catch (ObjectDisposedException) { }
		}

		private void Serve(TcpClient client)
		{
			try
			{
				NetworkStream stream = client.GetStream();
				BinaryReader reader = new BinaryReader(stream, Encoding.Unicode);
				BinaryWriter writer = new BinaryWriter(stream, Encoding.Unicode);
				while (Run(reader.ReadInt16(), reader, writer))
					writer.Flush();
				writer.Flush();
			}
			catch (Exception e)
			{
				if (!(e is IOException || e is ObjectDisposedException))
					Log(e.ToString());
			}
			finally
			{
				client.Close();
				lock (clients)
					clients.Remove(client);
			}
		}

		/// <summary>
		/// Runs one command of the updater's protocol and writes its answer: a status byte, 1 for
		/// success, or 0 and a Win32 error code. Returns false where the connection ends.
		/// </summary>
		private bool Run(short command, BinaryReader reader, BinaryWriter writer)
		{
			switch (command)
			{
				case 0x7AF1:
					string versions = File.Exists(VersionsPath) ? File.ReadAllText(VersionsPath) :
						"WatchDog:" + typeof(WatchDogServer).Assembly.GetName().Version + "\r\n.NET Framework:" + Environment.Version + "\r\n";
					writer.Write((short)versions.Length);
					writer.Write(versions.ToCharArray());
					writer.Write((byte)1);
					return true;
				case 0x7AF2:
					string text = ReadString(reader);
					return Answer(writer, () => WriteFile(VersionsPath, Encoding.UTF8.GetBytes(text)));
				case 0x7AFB:
				case 0x7AFC:
					Log(command == 0x7AFB ? "update mode entered" : "update mode left");
					return Answer(writer, () => { });
				case 0x7AFD:
				case 0x7AFE:
					Log("restart");
					Answer(writer, () => { });
					return false;
				case 0x7AFF:
					byte[] watchDog = ReadData(reader);
					Answer(writer, () => WriteFile(MapPath(@"C:\Program files\GaltaVan\Watchdog\WatchDog.exe"), watchDog));
					Log("restart with the new watchdog");
					return false;
				case 0:
				case 8:
					string destination = ReadString(reader);
					if (command == 8)
						reader.ReadInt32();
					byte[] data = ReadData(reader);
					return Answer(writer, () => WriteFile(MapPath(destination), data));
				case 1:
					string file = MapPath(ReadString(reader));
					return Answer(writer, () => File.Delete(file));
				case 2:
					string folder = MapPath(ReadString(reader));
					return Answer(writer, () =>
					{
						if (Directory.Exists(folder))
							Directory.Delete(folder, true);
						Directory.CreateDirectory(Path.Combine(root, "c"));
						Directory.CreateDirectory(Path.Combine(root, "d"));
					});
				case 3:
				case 12:
				case 13:
					string commandLine = ReadString(reader);
					reader.ReadInt32();
					Log((command == 3 ? "execute " : command == 12 ? "install service " : "uninstall service ") + commandLine);
					Answer(writer, () => { });
					writer.Write(0);
					return true;
				case 4:
					string source = MapPath(ReadString(reader));
					byte[] content = null;
					if (Answer(writer, () => content = File.ReadAllBytes(source)) && content != null)
					{
						writer.Write(content.Length);
						writer.Write(content);
					}
					return true;
				case 5:
					logLevel = reader.ReadInt32();
					return Answer(writer, () => { });
				case 6:
					Answer(writer, () => { });
					writer.Write(logLevel);
					return true;
				case 7:
				case 9:
					string newFolder = MapPath(ReadString(reader));
					if (command == 9)
						reader.ReadInt32();
					return Answer(writer, () => Directory.CreateDirectory(newFolder));
				case 10:
				case 11:
					string listed = MapPath(ReadString(reader));
					string names = null;
					if (Answer(writer, () => names = string.Join("\n", Array.ConvertAll(command == 10 ?
							Directory.GetFiles(listed) : Directory.GetDirectories(listed), Path.GetFileName))))
					{
						writer.Write((short)names.Length);
						writer.Write(names.ToCharArray());
					}
					return true;
				default:
					Log("unknown command " + command);
					return false;
			}
		}

		/// <summary>
		/// Writes to the watchdog's log on the instrument, C:\WatchDogLog.txt, and to the console where
		/// the program runs on its own.
		/// </summary>
		private void Log(string text)
		{
			if (console)
				Console.WriteLine(text);
			lock (clients)
				File.AppendAllText(Path.Combine(root, "c/WatchDogLog.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine);
		}

		private string VersionsPath
		{
			get { return MapPath(@"C:\Program files\GaltaVan\Watchdog\Versions.txt"); }
		}

		/// <summary>
		/// Runs a file operation and writes its status. The answer is the one a Windows file call
		/// gives: file not found 2, path not found 3, access denied 5, else general failure 31.
		/// </summary>
		private bool Answer(BinaryWriter writer, System.Action operation)
		{
			try
			{
				operation();
				writer.Write((byte)1);
				return true;
			}
			catch (Exception e)
			{
				Log(e.Message);
				writer.Write((byte)0);
				writer.Write(e is FileNotFoundException ? 2 : e is DirectoryNotFoundException ? 3 : e is UnauthorizedAccessException ? 5 : 31);
				return false;
			}
		}

		private void WriteFile(string path, byte[] data)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllBytes(path, data);
			Log("written " + path + " (" + data.Length + " bytes)");
		}

		/// <summary>
		/// The file in the folder for a path on the instrument (C:\..., D:\..., or relative to C:\),
		/// each name matched to an existing one whatever its case.
		/// </summary>
		public string MapPath(string path)
		{
			string[] names = path.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
			int first = (names.Length > 0 && names[0].Length == 2 && names[0][1] == ':') ? 1 : 0;
			string result = Path.Combine(root, first == 1 ? names[0].Substring(0, 1).ToLowerInvariant() : "c");
			for (int i = first; i < names.Length; i++)
			{
				if (names[i] == "..")
					throw new UnauthorizedAccessException("Outside the instrument's drives: " + path);
				string next = Path.Combine(result, names[i]);
				if (!File.Exists(next) && !Directory.Exists(next) && Directory.Exists(result))
					foreach (string entry in Directory.GetFileSystemEntries(result))
						if (string.Equals(Path.GetFileName(entry), names[i], StringComparison.OrdinalIgnoreCase))
							next = entry;
				result = next;
			}
			return result;
		}

		private static string ReadString(BinaryReader reader)
		{
			short length = reader.ReadInt16();
			return Encoding.Unicode.GetString(ReadExactly(reader, length * 2));
		}

		private static byte[] ReadData(BinaryReader reader)
		{
			return ReadExactly(reader, reader.ReadInt32());
		}

		private static byte[] ReadExactly(BinaryReader reader, int count)
		{
			byte[] data = reader.ReadBytes(count);
			if (data.Length < count)
				throw new EndOfStreamException();
			return data;
		}

		public static void Main(string[] args)
		{
			WatchDogServer server = new WatchDogServer(args.Length > 0 ? args[0] : ".");
			server.console = true;
			server.Start();
			Console.WriteLine("Watchdog stand-in on port {0}, instrument drives in {1}; Enter stops it.", Port, server.root);
			if (Console.ReadLine() == null)
				Thread.Sleep(Timeout.Infinite);
			server.Stop();
		}
	}
}
