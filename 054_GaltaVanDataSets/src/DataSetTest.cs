/*
 * Stress test in which a server thread and up to three client AppDomains keep adding and clearing
 * entries in one published DataSet. Test builds the DataSet and InitServer publishes it in two
 * ways: through the TestServerGateway on port 28820, and as a .NET remoting singleton on TCP port
 * 8085. The server loop then keeps changing the DataSet and starts a client every ten seconds.
 * Each client runs ClientRun in a fresh AppDomain, connects to both endpoints, gets the DataSet
 * through the remoting proxy and changes it for thirty seconds. The server waits for every
 * ClientInvoker to report done before it stops its services.
 */
using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using System.Runtime.Remoting.Channels.Tcp;
using Microsoft.Win32;

using GaltaVan.Util;
using GaltaVan.Net;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using static GaltaVan.Com.StreamSubChannel;
using GaltaVan.Com.LinkChannel;
using GaltaVan.Com.ProxyChannel;
using GaltaVan.Com.MultiChannel;
using GaltaVan.DataSets.Lock;

namespace GaltaVan.DataSets
{
    public class DataSetTest
    {
        /// <summary>
        /// Port shared by the TestServerGateway and the client's TestServerConnection; the remoting
        /// channel uses the separate port 8085.
        /// </summary>
        const int port = 28820;
        static TestServerGateway serverGateway;

        static void InitServer(Value publicData)
        {
            // Create the server channel
            IDictionary props = new Hashtable();
            props["port"] = "8085";
            props["rejectRemoteRequests"] = true;
            BinaryServerFormatterSinkProvider binaryServerFormatter =
                    new BinaryServerFormatterSinkProvider();

            binaryServerFormatter.TypeFilterLevel = TypeFilterLevel.Full;

            TcpChannel serverChannel = new TcpChannel(props, null, binaryServerFormatter);

            ChannelServices.RegisterChannel(serverChannel, false);

            // InitClient registers its sub-channel under this same host id with
            // ValueClientManager.addHost, so both sides must use "TestServer".
            ValueServerManager.IdHost = "TestServer";

            serverGateway = new TestServerGateway(port);

            DataSetClientConnector clientConnector = new DataSetClientConnector(serverGateway);

            serverGateway.open(true);

            clientConnector.start();

            ValueServer valueServer = new ValueServer(false);
            valueServer.infectTree(publicData);

            // Clients reach testServer only through this singleton, whose getter reads the static
            // field in this AppDomain. The field is assigned on the next statement, and the server
            // loop starts the first client at least ten seconds later.
            RemotingConfiguration.RegisterWellKnownServiceType(
                    typeof(TestServerRetriever), "SayHello", WellKnownObjectMode.Singleton);

            testServer = new TestServer(publicData);

        }

        /// <summary>
        /// Opens the "dataset" stream on the gateway port and registers it as the sub-channel for
        /// the host id "TestServer".
        /// </summary>
        static void InitClient()
        {
            TestServerConnection connection = new TestServerConnection("127.0.0.1", port);
            GaltaVan.Com.DuplexStream stream = connection.openStream("dataset");

            GaltaVan.Com.StreamSubChannel.Client subChannel =
                new GaltaVan.Com.StreamSubChannel.Client(stream);

            ValueClientManager.addHost("TestServer", subChannel);
        }

        /// <summary>
        /// The retriever's getter runs in the server AppDomain, where testServer is set, not in
        /// this client domain, where that static field was never assigned.
        /// </summary>
        static TestServer ConnectToTestServer()
        {
            TestServerRetriever ret =
                (TestServerRetriever)Activator.GetObject(
                typeof(TestServerRetriever),
                "tcp://127.0.0.1:8085/SayHello");

            TestServer test = ret.TestServer;

            return test;
        }
        
        /// <summary>
        /// Static, so each client AppDomain has its own copy starting from zero.
        /// </summary>
        static int bleh;

        public static void ClientRun()
        {
            bleh++;
            // Type registration runs again because this method executes in a new AppDomain, whose
            // static state starts empty.
            PrimitiveTypes.registerTypes();

            InitClient();
            TestServer test = ConnectToTestServer();

            test.Test();

            DataSet txtData = (DataSet)test.Value;

            AppDomain appDomain = AppDomain.CurrentDomain;
            
            // Set by ClientInvoker.Invoke before the callback, e.g. "Haepp0_", so the three
            // clients' keys differ from each other and from the server's "Hej" keys.
            string baseKey = (string)appDomain.GetData("baseKey");

            int i = 0;
            DateTime startTime = DateTime.Now;
            // Runs for thirty seconds of wall-clock time, however many passes complete in that
            // time.
            while(DateTime.Now-startTime < TimeSpan.FromSeconds(30))
            {
                // With baseKey "Haepp0_", the first pass writes a DataSet under "Haepp0_0" and the
                // float 9 under "Haepp0_0f".
                String nextKey = baseKey + i++;

                Console.WriteLine("Client setting \"" + nextKey + "\"");

                DataSet setDataSet = new DataSet();

                setDataSet.setFloat("floatie", 6);

                txtData.addValue(setDataSet, nextKey);

                txtData.setFloat(nextKey + "f", 9);

                Console.WriteLine("Client set \"" + nextKey + "\"");

                // i is post-incremented above, so this fires on the pass that used suffix 100 (i
                // is now 101). It removes every key the DataSet reports and restarts numbering at
                // 0.
                if (i>100)
                {
                    Console.WriteLine("Client remove");
                    // The key snapshot and all the removals happen within one hold of the
                    // non-recursive lock.
                    using(txtData.lockNonRecursive(3))
                    {
                        string[] keys = txtData.getKeys();
                        for(int j = 0; j < keys.Length; j++)
                            txtData.removeValue(keys[j]);
                    }

                    Console.WriteLine("Client removed");
                    i = 0;
                }
            
		    // Pauses for one second once per cycle, when i reaches 50.
		    if(i==50)
			    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));

            }


            Console.WriteLine("Client done");


            // Waits ten seconds, then stops this domain's client and server managers; Invoke sets
            // done only after this method returns.
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(10));

            ValueClientManager.shutdown();

            ClientWriteTokenManager.killProcess();

            ValueClient.killProcess();
            ValueServerManager.KillProcess();
            Console.WriteLine("Client shut down");
        }

        static TestServer testServer;

        /// <summary>
        /// Derives from MarshalByRefObject, so calls made through a client's proxy run in the
        /// server AppDomain; Test prints on the server's console.
        /// </summary>
        public class TestServer : MarshalByRefObject
        {
            private Value val;

            internal TestServer(Value val)
            {
                this.val= val;
            }

            public void Test()
            {
                System.Console.WriteLine("Häpp");
            }

            public Value
            Value
            {
                get
                {
                    return val;
                }
            }
        }

        /// <summary>
        /// Well-known singleton that returns the static testServer of the AppDomain in which it was
        /// registered.
        /// </summary>
        public class TestServerRetriever : MarshalByRefObject
        {
            public TestServer TestServer
            {
                get
                {
                    return DataSetTest.testServer;
                }
            }
        }

        class
            ClientInvoker
        {
            string baseKey;

            /// <summary>
            /// Set on the client's thread once the callback returns; Test's wait loop polls it.
            /// </summary>
            internal bool done;

            internal ClientInvoker(string baseKey)
            {
                this.baseKey = baseKey;
            }

            /// <summary>
            /// DoCallBack runs ClientRun synchronously on this thread inside the new AppDomain, so
            /// done becomes true only after that client has finished and shut down.
            /// </summary>
            internal void Invoke()
            {
                AppDomain appDomain =
                    AppDomain.CreateDomain("TestClient " + this.baseKey);

                // ClientRun reads this value with GetData("baseKey") inside the new domain.
                appDomain.SetData("baseKey", baseKey);

                appDomain.DoCallBack(
                    new CrossAppDomainDelegate(ClientRun));

                done = true;
            }
        }

        public static void Test()
        {
            System.Threading.Thread.CurrentThread.Name = "main";
            PrimitiveTypes.registerTypes();

            DataSet txtData = new DataSet();
            txtData.setFloat("Hej", 5);


            InitServer(txtData);

            ArrayList clients = new ArrayList();

            DateTime lastClient = DateTime.Now;

            int i = 0;
            int numClient = 0;


            while (true)
            {
                String nextKey = "Hej" + i++;

                Console.WriteLine("Server setting \"" + nextKey + "\"");

                DataSet setDataSet = new DataSet();

                setDataSet.setFloat("floaty", 10);

                txtData.addValue(setDataSet, nextKey);

                txtData.setFloat(nextKey + "f", 7);

                Console.WriteLine("Server set \"" + nextKey + "\"");

                // i has already been incremented, so this fires when i is 31, 63 or 95. For
                // example, nextKey "Hej30" with i at 31 writes "Hej30l" under a recursive Lock(3).
                if ((i & 31) == 31)
                {
                    using(txtData.Lock(3))
                    {
                        txtData.setFloat(nextKey + "l", 19);
                    }
                }
                

                // Fires on the pass for "Hej100" (i is now 101): every key is removed under one
                // non-recursive lock, and numbering restarts at "Hej0".
                if (i > 100)
                {
                    Console.WriteLine("Server remove");
                    
                    using(txtData.lockNonRecursive(3))
                    {
                        string[] keys = txtData.getKeys();
                        for(int j = 0; j < keys.Length; j++)
                            txtData.removeValue(keys[j]);
                    }

                    Console.WriteLine("Server removed");
                    i = 0;
                }

                if (i == 50)
                    System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));

                // Starts a client no sooner than ten seconds after the previous one, or after the
                // loop began. Each client gets its own key prefix: "Haepp0_", "Haepp1_" or
                // "Haepp2_".
                if (DateTime.Now-lastClient > TimeSpan.FromSeconds(10))
                {
                    ClientInvoker clientInv = new ClientInvoker("Haepp"+numClient+"_");
                    clients.Add(clientInv);

                    ThreadEx clientThread = new ThreadEx(new ThreadStart(clientInv.Invoke));
                    
                    clientThread.Name = "TestClient " + numClient;
                    
                    clientThread.Start();
                    
                    numClient++;
                    
                    lastClient = DateTime.Now;

                    // Once the third client has started, the server stops writing and only waits
                    // for the clients.
                    if (numClient == 3)
                        break;
                }
            }

            // Polls once a second until every ClientInvoker has set done.
            for(;;)
            {
                bool done = true;

                foreach (ClientInvoker clientInv in clients)
                    if (!clientInv.done)
                        done = false;

                if (done)
                    break;


                Thread.Sleep(TimeSpan.FromSeconds(1));
            }

            Console.WriteLine("Done");
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(10));

            // Closes the gateway opened in InitServer, then stops the remaining services in this
            // domain.
            serverGateway.open(false);
            ClientWriteTokenManager.killProcess();
            ThreadLinkSocket.killProcess();
            BottomFemaleSocket.KillProcess();

            ValueClient.killProcess();
            ValueServerManager.KillProcess();

            Console.WriteLine("Server shut down");
        }
    }
}
