using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace GaltaVan.ApplicationFramework
{
    /// <summary>
    /// The context of an application that runs once per user: the first start runs it, and a
    /// later start hands its arguments to the instance already running and ends. The running
    /// instance listens on a loopback port that it writes, under the application's name, to a file
    /// in the user's temporary folder.
    /// </summary>
    public class SingletonApplicationContext : ApplicationContext
    {
        private TcpListener listener;
        private Control invoker;

        protected SingletonApplicationContext()
        {
        }

        /// <summary>
        /// Runs the application of the type (a SingletonApplicationContext, made through its
        /// constructor without arguments) unless it already runs under that name; then hands the
        /// arguments to it. Returns when the application ends.
        /// </summary>
        public static void Run(string[] args, Type contextType, string applicationName)
        {
            string portFile = PortFileOf(applicationName);
            if (HandOn(portFile, args))
                return;

            SingletonApplicationContext context =
                (SingletonApplicationContext)Activator.CreateInstance(contextType, true);
            context.Start(portFile, args);
        }

        private static string PortFileOf(string applicationName)
        {
            StringBuilder name = new StringBuilder();
            foreach (char ch in applicationName)
                name.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            return Path.Combine(Path.GetTempPath(), name + "." + Environment.UserName + ".instance");
        }

        /// <summary>Sends the arguments to the running instance; false when none answers.</summary>
        private static bool HandOn(string portFile, string[] args)
        {
            int port;
            if (!File.Exists(portFile) || !int.TryParse(File.ReadAllText(portFile).Trim(), out port))
                return false;
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    using (StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.UTF8))
                    {
                        foreach (string arg in args)
                            writer.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(arg)));
                    }
                }
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private void Start(string portFile, string[] args)
        {
            invoker = new Control();
            invoker.CreateControl();
            IntPtr handle = invoker.Handle;
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            File.WriteAllText(portFile, ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            Thread thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Name = "Start arguments";
            thread.Start();
            try
            {
                OnInitialStartup(new StartupArgumentsEventArgs(args, true));
                Application.Run(this);
            }
            finally
            {
                listener.Stop();
                try
                {
                    File.Delete(portFile);
                }
                catch (IOException)
                {
                }
                OnShutdown(EventArgs.Empty);
                invoker.Dispose();
            }
        }

        private void Listen()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                List<string> args = new List<string>();
                try
                {
                    using (client)
                    using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                            args.Add(Encoding.UTF8.GetString(Convert.FromBase64String(line)));
                    }
                }
                catch (IOException)
                {
                    continue;
                }
                StartupArgumentsEventArgs e = new StartupArgumentsEventArgs(args.ToArray(), false);
                try
                {
                    invoker.BeginInvoke(new StartupArgumentsEventHandler(delegate { OnStartupArguments(e); }),
                        new object[] { this, e });
                }
                catch (InvalidOperationException)
                {
                    return;
                }
            }
        }

        /// <summary>Called once, on the start of this instance, before the message loop runs.</summary>
        protected virtual void OnInitialStartup(StartupArgumentsEventArgs e)
        {
        }

        /// <summary>Called on the thread of the message loop with the arguments of each later start.</summary>
        protected virtual void OnStartupArguments(StartupArgumentsEventArgs e)
        {
        }

        /// <summary>Called once the message loop has ended.</summary>
        protected virtual void OnShutdown(EventArgs e)
        {
        }
    }
}
