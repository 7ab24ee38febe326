// Stand-in for the SQL Server host of the results database (022 DatabaseConnector, through
// System.Data.SqlClient), a server these machines lack. It answers SqlClient's TDS protocol on a TCP
// port of this machine (1433 unless told otherwise): pre-login without encryption, SQL logins, SQL
// batches, parameterised RPC calls (sp_executesql), transactions, result sets and errors. Each
// database is a SQLite file <folder>/<database>.sqlite, made on first login, and each statement runs
// on it through Mono.Data.Sqlite after TSqlRewriter has turned the T-SQL forms the results database
// sends into SQLite's. Logins given as user:password are checked; with none given any login is let in.
// Start: mono SqlServer.exe [-port:N] [folder] [user:password ...]; Enter (or SIGTERM) stops it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SqlServer
{
	public class SqlServerHost
	{
		public const int DefaultPort = 1433;

		readonly string folder;
		readonly Dictionary<string, string> logins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		readonly List<TcpClient> clients = new List<TcpClient>();
		TcpListener listener;
		int port;

		public SqlServerHost(string folder, int port)
		{
			this.folder = Path.GetFullPath(folder);
			this.port = port;
			Directory.CreateDirectory(this.folder);
		}

		/// <summary>The port it listens on (a free one when it was made with port 0).</summary>
		public int Port { get { return port; } }

		public string Folder { get { return folder; } }

		public void AddLogin(string user, string password)
		{
			logins[user] = password;
		}

		internal bool CheckLogin(string user, string password)
		{
			string known;
			return logins.Count == 0 || (logins.TryGetValue(user, out known) && known == password);
		}

		public void Start()
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			port = ((IPEndPoint)listener.LocalEndpoint).Port;
			Thread t = new Thread(AcceptLoop);
			t.IsBackground = true;
			t.Start();
		}

		public void Stop()
		{
			listener.Stop();
			lock(clients) {
				foreach(TcpClient c in clients)
					c.Close();
				clients.Clear();
			}
		}

		void AcceptLoop()
		{
			while(true) {
				TcpClient client;
				try {
					client = listener.AcceptTcpClient();
				} catch(Exception) {
					return;
				}
				client.NoDelay = true;
				lock(clients)
					clients.Add(client);
				Thread t = new Thread(delegate() {
					try {
						new TdsSession(this, client.GetStream()).Run();
					} catch(Exception e) {
						if(!(e is IOException || e is ObjectDisposedException || e is SocketException))
							Console.Error.WriteLine("sqlserver: " + e);
					} finally {
						lock(clients)
							clients.Remove(client);
						client.Close();
					}
				});
				t.IsBackground = true;
				t.Start();
			}
		}

		public static void Main(string[] args)
		{
			int port = DefaultPort;
			string folder = null;
			List<string> logins = new List<string>();
			foreach(string arg in args) {
				if(arg.StartsWith("-port:"))
					port = int.Parse(arg.Substring(6));
				else if(arg.IndexOf(':') > 0 && folder != null)
					logins.Add(arg);
				else if(folder == null)
					folder = arg;
				else
					logins.Add(arg);
			}
			SqlServerHost host = new SqlServerHost(folder ?? "SqlServerData", port);
			foreach(string login in logins) {
				int colon = login.IndexOf(':');
				host.AddLogin(login.Substring(0, colon), login.Substring(colon + 1));
			}
			host.Start();
			Console.WriteLine("SQL Server stand-in on 127.0.0.1:{0}, databases in {1}", host.Port, host.Folder);
			if(Console.IsInputRedirected || Console.In.ReadLine() == null)
				Thread.Sleep(Timeout.Infinite);
			host.Stop();
		}
	}
}
