/*
 * Finds the machine's serial ports and routes each port to a registered handler that opens
 * sessions on it. Port numbers are zero-based (COM1 is 0). They are found once, when the manager
 * is built, and are kept sorted. Handlers are registered under an optional key and then selected
 * per port handle. Each port with a selection gets its own SinglePortManager, which opens the
 * handler's session while the manager is open. Registration, selection, Open, Close and Retry all
 * run under one lock, which multi-protocol session timers also take; such a session rotates
 * through several handlers on one port.
 */
using System;
using System.IO.Ports;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using GaltaVan.LabAssistant.Server.Device;

namespace GaltaVan.LabAssistant.Server
{
	/// <summary>
	/// The PortManager class can be used to automatically detect com_ports
	/// on the server, and perform client device-handlers transparently on
	/// these ports.
	/// </summary>
	/// <remarks>All public members of this class are thread safe.</remarks>
	internal class PortManager
	{
		/// <summary>
		/// Upper bound for COM port indices: SelectHandler accepts only zero-based values 0 to 255.
		/// </summary>
		internal const int MaxNumComPorts = 256;
        private static readonly GaltaVan.Diagnostics.IDetailedLogger dbgLogger = GaltaVan.Diagnostics.LoggerManager.GetLogger(typeof (PortManager));

    	/// <summary>
    	/// Zero-based, sorted, duplicate-free COM port indices found by the constructor;
    	/// GetAvailableComPorts hands out copies.
    	/// </summary>
    	private int[] hwComPorts;
        /// <summary>
        /// True between Open and Close; new port managers, and the ticks of multi-protocol
        /// sessions, only open sessions while this is set.
        /// </summary>
        private bool isOpen;
		/// <summary>
		/// The single lock for this manager, shared through SyncRoot with every multi-protocol
		/// session's timer, so ticks cannot interleave with selection, Open or Close.
		/// </summary>
		private object syncRoot = new object();
		/// <summary>
		/// Maps each port handle that has a selected handler to its SinglePortManager; the entry is
		/// removed when null is selected for that port.
		/// </summary>
		private Hashtable		portManagers = new Hashtable();	// hold single port managers
		/// <summary>
		/// Registration order is kept, and GetHandler returns the first entry whose key matches.
		/// </summary>
		private ArrayList	handlers = new ArrayList();		// List of RegisteredHandler instances

		/// <summary>
		/// The com caution to use, aplied to SinglePortHandlers.
		/// </summary>
		private ComCaution m_comCaution = ComCaution.WriteToBufferMayHang;

		/// <summary>
		/// Creates a new PortManager object.
		/// </summary>
		/// <remarks>
		/// The PortManager instance detects the com_ports on the server automatically, and
		/// because this is done in the constructor, create only one instance.
		/// </remarks>
		public PortManager()
		{
			DetectHardwareComPorts();
		}

		/// <summary>
		/// Gets the synchronization root.
		/// </summary>
		internal object SyncRoot
		{
			get { return syncRoot; }
		}

		/// <summary>
		/// Gets or sets the <see cref="GaltaVan.LabAssistant.Server.ComCaution"/>.
		/// </summary>
		internal ComCaution ComCaution
		{
			get {return m_comCaution;}
			set {m_comCaution = value;}
		}
		
		/// <summary>
		/// Exchange sort, in place and ascending: for [3, 0, 2], i=0 swaps to [0, 3, 2], then i=1
		/// swaps to [0, 2, 3].
		/// </summary>
		private static void Sort(GaltaVan.Util.IntVector intVec)
		{
			for (int i = 0; i < intVec.Count; i++)
			{
				for (int j = i + 1; j < intVec.Count; j++)
				{
					if(intVec[j] < intVec[i])
					{
						int temp = intVec[j];
						intVec[j] = intVec[i];
						intVec[i] = temp;
					}
				}
			}
		}

		/// <summary>
		/// Turns each name from SerialPort.GetPortNames that starts with COM, in any case, into a
		/// zero-based index, so COM3 gives 2. Names that don't parse, such as COMX, are logged and
		/// skipped. If the whole enumeration fails, the failure is logged and whatever was
		/// collected so far is returned.
		/// </summary>
		private int[] DetectHardwareComPortByFramework()
		{
			dbgLogger.Debug("Enumerating serial ports by Framework");
			GaltaVan.Util.IntVector intVec = new GaltaVan.Util.IntVector();
			try
			{
				string[] ports = SerialPort.GetPortNames();
				// Off Windows the framework lists /dev/tty* devices, while a port opens by its name
				// COM<n>, which there is the file (a device's link) of that name in the working folder.
				if (System.IO.Path.DirectorySeparatorChar == '/')
					ports = Array.ConvertAll(System.IO.Directory.GetFiles(".", "COM*"), System.IO.Path.GetFileName);
				for (int i = 0; i < ports.Length; i++)
				{
					string portName = ports[i].ToUpper();
					if (portName.StartsWith("COM"))
					{	    
						string p = portName.Substring(3);
						try
						{
							int port = int.Parse(p) - 1;
							if (!intVec.Contains(port))
							{
								dbgLogger.Debug("Found serial port COM" + (port + 1));
								intVec.Add(port);
							} 
						}
						catch (Exception ex)
						{
							dbgLogger.Warn(String.Format("Failed to parse com port name \"{0}\"", ports[i]), ex);
						}
					}
				}
			}
			catch (Exception ex)
			{
				dbgLogger.Warn("Failed to detect comports by framework", ex);
			}
			int[] resArray = intVec.ToArray();
			dbgLogger.Debug("Number of found serial ports: " + intVec.Count);
			return resArray;
		}

		private int[] DetectHardwareComPortsByWMI()
		{
            dbgLogger.Debug("Enumerating serial ports by WMI");

            ManagementClass mc = new ManagementClass("Win32_SerialPort");

            GaltaVan.Util.IntVector intVec = new GaltaVan.Util.IntVector();
            foreach (ManagementObject mo in mc.GetInstances())
            {
                dbgLogger.Debug("Found instance");
                foreach (PropertyData pd in mo.Properties)
                {
                    dbgLogger.Debug("Property " + pd.Name + ": " + pd.Value);
                }

                try
                {
                    PropertyData pd = mo.Properties["DeviceID"];
                    string res = (string)pd.Value;
                    if (!res.StartsWith("COM"))
                        continue;

                    string p = res.Substring(3);
                    int port = int.Parse(p) - 1;
                    if (!intVec.Contains(port))
                    {
                        dbgLogger.Debug("Found serial port COM" + (port + 1));
                        intVec.Add(port);
                    }
                }
                catch (Exception ex)
                {
                    dbgLogger.Debug("Caught exception: " + ex.ToString());
                }
            }

            int[] resArray = intVec.ToArray();
            dbgLogger.Debug("Number of found serial ports: " + intVec.Count);
            return resArray;
		}

        private int[] DetectHardwareComPortsByRegistry()
        {
            dbgLogger.Debug("Enumerating serial ports by registry");
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Hardware\\Devicemap\\SerialComm"))
            {
                if (key == null)
                    return new int[0];

                GaltaVan.Util.IntVector intVec = new GaltaVan.Util.IntVector();

                String[] vals = key.GetValueNames();
                for(int i = 0; i < vals.Length; i++)
                {
                    try
                    {
                        string name = vals[i];
                        string value = key.GetValue(name) as string;
                        if (value == null)
                        {
                            dbgLogger.Debug(name + ": (not a string)");
                            continue;
                        }

                        dbgLogger.Debug(name + ": " + value);

                        if (!value.StartsWith("COM"))
                            continue;

                        string p = value.Substring(3);
                        int port = int.Parse(p) - 1;
                        if (!intVec.Contains(port))
                        {
                            dbgLogger.Debug("Found serial port COM" + (port+1));
                            intVec.Add(port);
                        }
                    }
                    catch (Exception ex)
                    {
                        dbgLogger.Debug("Caught exception: " + ex.ToString());
                    }
                }

                return intVec.ToArray();
            }
        }

        /// <summary>
        /// Called once, from the constructor. It keeps the framework's list, drops any duplicates
        /// and sorts it. If anything throws, it falls back to six ports, 0 to 5 (COM1 to COM6), so
        /// hwComPorts still gets a value.
        /// </summary>
        private void DetectHardwareComPorts()
        {
            try
            {
                dbgLogger.Debug("Enumerating serial ports");

                int[] comPorts0 = DetectHardwareComPortByFramework();

                // Merge the uniq ports in
                GaltaVan.Util.IntVector intVec = new GaltaVan.Util.IntVector();
                for (int i = 0; i < comPorts0.Length; i++)
                {
                    if (intVec.IndexOf(comPorts0[i]) < 0)
                    {
                        intVec.Add(comPorts0[i]);
                    }
                }

                Sort(intVec);

                hwComPorts = intVec.ToArray();

                dbgLogger.Debug("Number of found serial ports: " + intVec.Count);
            }
            catch (Exception ex)
            {
                dbgLogger.Error("Failed to detect COM-ports.", ex);
                int count = 6;
                hwComPorts = new int[count];
                for(int i=0;i<hwComPorts.Length;i++)
                    hwComPorts[i] = i;
            }
            
        }

		/// <summary>
		/// Linear search of the registered handlers under the lock. A null key, or a handler
		/// registered without a key, never matches. The lock is re-entrant, so callers that already
		/// hold it can call this.
		/// </summary>
		private RegisteredHandler GetHandler(object key)
		{
				lock (SyncRoot)
				{
					if (key != null)
					{
						for (int i = 0; i < handlers.Count; i++)
						{
							RegisteredHandler h = handlers[i] as RegisteredHandler;
							if (h != null && h.Key != null && h.Key.Equals(key))
								return h;
						}
					}
				}

			return null;
		}

		/// <summary>
		/// Registers an <see cref="IRS232PortHandler"/> with the PortManager.
		/// </summary>
		/// <param name="key">The key the handler should be registered with. If null, the handler cannot be retrieved using SelectHandlerByKey</param>
		/// <param name="portHandler">The port handler to register.</param>
		/// <param name="description"></param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentException">
		/// The a handler is already registered with the supplied key
		/// </exception>
		/// <exception cref="System.ArgumentException">
		/// Occurs if the portHandler is null
		/// </exception>
		internal RegisteredPortHandler AddHandler(object key, IRS232PortHandler portHandler, string description)
		{
			if (portHandler == null)
				throw new ArgumentException("Handler must not be null: " + description);

			lock (SyncRoot)
			{
				if (key != null)
				{
					// Keys must be unique among the registered handlers. Handlers registered with
					// a null key skip this check, so several of them can exist.
					if (GetHandler(key) != null)
						throw new ArgumentException("A handler with the given key has already been registered");
				}
				// The returned object is what SelectHandler and AddMultiProtocolHandler expect to
				// be given back.
				RegisteredHandler h = new RegisteredHandler(portHandler, key, description);
				handlers.Add(h);
				return h;
			}
		}

		/// <summary>
		/// Registers a <see cref="IUSBPortHandler"/> with the PortManager.
		/// </summary>
		/// <param name="key">The key the handler should be registered with. If null, the handler cannot be retrieved using SelectHandlerByKey</param>
		/// <param name="portHandler">The port handler to register.</param>
		/// <param name="description"></param>
		/// <returns></returns>
		/// <exception cref="System.ArgumentException">
		/// The a handler is already registered with the supplied key
		/// </exception>
		/// <exception cref="System.ArgumentException">
		/// Occurs if the portHandler is null
		/// </exception>
		internal RegisteredPortHandler AddHandler(object key, IUSBPortHandler portHandler, string description)
		{
			if (portHandler == null)
				throw new ArgumentException("Handler must not be null: " + description);

			lock (SyncRoot)
			{
				if (key != null)
				{
					if (GetHandler(key) != null)
						throw new ArgumentException("A handler with the given key has already been registered");
				}
				// Wrapped so that the USB handler's sessions open through the same RS232 path as
				// other handlers; see RegisteredUSBHandler.
				RegisteredUSBHandler h = new RegisteredUSBHandler(portHandler, key, description);
				handlers.Add(h);
				return h;
			}
		}

		/// <summary>
		/// Copies the non-null entries, in order, into a new array; an empty input gives an empty
		/// array.
		/// </summary>
		private static RegisteredPortHandler[] StripNullHandlers(RegisteredPortHandler[] handlers)
		{
			List<RegisteredPortHandler> tmpHandlers = new List<RegisteredPortHandler>();
			for (int i = 0; i < handlers.Length; i++)
			{
				if (handlers[i] != null)
				{
					tmpHandlers.Add(handlers[i]);
				

				}
			}
			return tmpHandlers.ToArray();
		}

		/// <summary>
		/// Registers a MultiProtocolHandler over the given handlers like any RS232 handler, so it
		/// gets a key and can be selected on a port. Null entries are dropped first so the rotation
		/// only visits real handlers. Every remaining entry must be one that AddHandler returned,
		/// or the cast in MultiProtocolHandler fails.
		/// </summary>
		internal RegisteredPortHandler AddMultiProtocolHandler(object key, RegisteredPortHandler[] regdHandlers, string description)
		{
			RegisteredPortHandler[] handlerCopy = StripNullHandlers(regdHandlers);
			IRS232PortHandler portHandler = new MultiProtocolHandler(this, handlerCopy);

			return AddHandler(key, portHandler, description);
		}

		/// <summary>
		/// Attaches a registered handler to a port, or detaches it when regdHandler is null. A COM
		/// port outside 0 to 255 throws ArgumentException. The first selection on a port creates
		/// its SinglePortManager, which opens at once if the manager is open. Selecting null on a
		/// port that has no manager does nothing.
		/// </summary>
		internal void SelectHandler(IPortHandle portHandle, RegisteredPortHandler regdHandler)
		{
			lock (SyncRoot)
			{
				if (portHandle is ComPortHandle)
				{
					int port = ((ComPortHandle)portHandle).ComPort;
					if (port < 0 || port >= MaxNumComPorts)
						throw new ArgumentException("Illegal ComPort");
				}

				RegisteredHandler h = (RegisteredHandler)regdHandler;
				SinglePortManager portManager = (SinglePortManager)portManagers[portHandle];
				if (portManager == null)
				{
					if (h == null)
						return;
					portManager = new SinglePortManager(this, portHandle);
					portManagers.Add(portHandle, portManager);
					if(this.isOpen)
						portManager.Open();
				}
				portManager.SelectHandler(h);
				// Deselecting leaves the single port manager with its session closed, so its entry
				// is dropped.
				if (h == null)
					portManagers.Remove(portHandle);
			}
		}

		/// <summary>
		/// Looks the handler up by key and selects it. A null or unregistered key throws
		/// ArgumentException before the port is touched.
		/// </summary>
		internal void SelectHandlerByKey(IPortHandle portHandle, object key)
		{
			lock (SyncRoot)
			{
				if (key == null)
					throw new ArgumentException("Key must not be null");

				RegisteredHandler h = GetHandler(key);
				if (h == null)
					throw new ArgumentException("Unknown key");

				SelectHandler(portHandle, h);
			}
		}

        /// <summary>
        /// Same as SelectHandler, but any exception is logged instead of thrown.
        /// </summary>
        internal void SelectHandler_Safe(IPortHandle portHandle, RegisteredPortHandler regdHandler)
        {
            try
            {
                SelectHandler(portHandle, regdHandler);
            }
            catch (Exception ex)
            {
                dbgLogger.Error(String.Format("Failed to select handler"), ex);
            }
        }

		/// <summary>
		/// Opens every port manager's session; a second call without Close throws
		/// InvalidOperationException. Port managers created later open themselves because isOpen
		/// stays set.
		/// </summary>
		internal void Open()
		{
			lock (SyncRoot)
			{
                if (this.isOpen)
                    throw new InvalidOperationException("PortManager is already Open");
                this.isOpen = true;

                foreach (SinglePortManager portManager in portManagers.Values)
                {
                    portManager.Open();
                }
			}
		}

		/// <summary>
		/// Clears isOpen and closes every port session; clearing isOpen also makes multi-protocol
		/// timer ticks do nothing. Throws if the manager is not open.
		/// </summary>
		internal void Close()
		{
			lock (SyncRoot)
			{
                if (!this.isOpen)
                    throw new InvalidOperationException("PortManager is not Open");
                this.isOpen = false;
                foreach (SinglePortManager portManager in portManagers.Values)
				{
					portManager.Close();
				}
			}
		}

		/// <summary>
		/// Resets the loop count of each port whose session is a multi-protocol session, so a
		/// rotation that settled after its tries starts again.
		/// </summary>
		internal void Retry()
		{
			lock (SyncRoot)
			{
				foreach (SinglePortManager portManager in portManagers.Values)
				{
					portManager.Retry();
				}
			}
		}

        /// <summary>
        /// Returns a copy, so callers cannot change the stored list.
        /// </summary>
        internal int[] GetAvailableComPorts()
        {
            return (int[])hwComPorts.Clone();
        }

        /// <summary>
        /// Session that rotates through several registered handlers on one port. A timer that
        /// shares the owner's lock drives it. On a tick it may close the current handler's session
        /// once that session is empty, and it may open the next handler's session. Full passes are
        /// counted in nLoops. After NumTries passes the rotation settles, in a way set by
        /// ComCaution, until Retry is called.
        /// </summary>
        private class MultiProtocolSession : IHandledRS232PortSession
        {
            private const int NumTries = 5;
			private static readonly GaltaVan.Diagnostics.IDetailedLogger dbgLogger = GaltaVan.Diagnostics.LoggerManager.GetLogger(typeof(MultiProtocolSession));

            private PortManager owner;
            private IPortHandle portHandle;
            private RegisteredHandler[] protocolHandlers;

            private GaltaVan.Util.VanillaTimer timer;
		    private int indexCurrentHandler;
		    private IMonitoredRS232PortSession currentSession;
		    private bool hasFailed = false;
		    private int nLoops = 0;
		    private bool firstOpen = true;

		    internal MultiProtocolSession(PortManager owner, IPortHandle portHandle, RegisteredHandler[] protocolHandlers)
		    {
			    this.owner = owner;
			    this.portHandle = portHandle;
			    // Each session keeps its own copy of the handler order.
			    this.protocolHandlers = (RegisteredHandler[]) protocolHandlers.Clone();

			    // Ticks with a period argument of 1000. SyncRootObject is the owner's lock, the
			    // same one that timer_Tick takes.
			    timer = new GaltaVan.Util.VanillaTimer(new EventHandler(timer_Tick), 1000);
			    timer.SnappyStart = true;
			    timer.SyncRootObject = owner.SyncRoot;
		    }

		    public void Open()
		    {
                // An index of -1 makes the next PickNextHandler call start at the first handler.
                indexCurrentHandler = -1;
			    timer.Enabled = true;
		    }

		    public void Close()
		    {
                // The timer is stopped and the index is reset to -1, so a later Open restarts the
                // rotation at the first handler.
                timer.Enabled = false;
			    if (currentSession != null)
			    {
				    currentSession.Close();
				    currentSession = null;
			    }
			    indexCurrentHandler = -1;
		    }

		    public void Retry()
		    {
                nLoops = 0;
		    }

            /// <summary>
            /// Reports a failure recorded by Fail, or latches the current session's failure: the
            /// session is then closed and the flag stays set from then on.
            /// </summary>
            public bool Failed
            {
                get
                {
                    lock (owner.syncRoot)
                    {
                        if (hasFailed)
                            return true;

                        if (currentSession != null && currentSession.Failed)
                        {
                            hasFailed = true;
                            Close();
                            return true;
                        }
                    }

                    return false;
                }
            }

            /// <summary>
            /// Marks the session failed once and then closes it, which stops the timer; later calls
            /// return early.
            /// </summary>
            private void Fail()
            {
                lock (owner.syncRoot)
                {
                    if (hasFailed)
                        return;

                    hasFailed = true;
                }

                this.Close();
            }


            /// <summary>
            /// Advances the index round-robin and adds one to nLoops each time it wraps to 0. With
            /// three handlers and index -1 it returns index 0, then 1, then 2, then 0 again with
            /// nLoops at 1. Null entries are skipped. After as many steps as there are entries
            /// without finding one, it returns null.
            /// </summary>
            private RegisteredHandler PickNextHandler()
            {
                for (int i = 0; i < protocolHandlers.Length; i++)
                {
                    if (indexCurrentHandler < 0)
                        indexCurrentHandler = 0;
                    else
                    {
                        indexCurrentHandler++;
                        if (indexCurrentHandler >= protocolHandlers.Length)
                        {
                            indexCurrentHandler = 0;
                            nLoops++;
                        }
                    }

                    RegisteredHandler nextRegdHandler = protocolHandlers[indexCurrentHandler];
                    if (nextRegdHandler != null)
                        return nextRegdHandler;
                }

                return null;
            }


		    private void timer_Tick(object sender, EventArgs e)
		    {
			    lock (owner.SyncRoot)
			    {
			        // Ticks do nothing while the owner is closed.
			        if (owner.isOpen)
			        {
					    bool shouldReset = false;
					    if (currentSession != null)
					    {
						    // With a session: under WriteToBufferMayHang it is always offered
						    // CloseIfEmpty. Under OpenMayHang this happens only until nLoops
						    // reaches NumTries, after which the current session stays.
						    if ((owner.ComCaution == ComCaution.OpenMayHang && nLoops<NumTries) ||
							    (owner.ComCaution == ComCaution.WriteToBufferMayHang))
						    {
							    if (currentSession.CloseIfEmpty())
							    {
								    // Under WriteToBufferMayHang the next handler is not opened on
								    // this tick; the session is set to null, and the next tick
								    // decides.
								    if (owner.ComCaution != ComCaution.WriteToBufferMayHang)
									    shouldReset = true;

								    currentSession = null;
							    }
						    }
					    }
					    else
					    {
						    // Without a session the next handler is opened, except under
						    // WriteToBufferMayHang once nLoops has reached NumTries (5); Retry
						    // resets nLoops.
						    if (owner.ComCaution != ComCaution.WriteToBufferMayHang ||
							    nLoops<NumTries)
							    shouldReset = true;
					    }

					    if (shouldReset)
					    {
						    RegisteredHandler regdHandler = PickNextHandler();
						    if (regdHandler != null)
						    {
							    if (currentSession != null)
							    {
								    currentSession.Close();
								    currentSession = null;
							    }

							    try
							    {
								    // The info messages are written only on the first attempt, so
								    // the rotation does not log on every tick.
								    if (firstOpen)
									    dbgLogger.Info("MultiProtocol: Creating " + regdHandler.Description + " on " + portHandle);
                                    currentSession = (IMonitoredRS232PortSession)regdHandler.PortHandler.OpenPort(portHandle);
								    if (firstOpen)
									    dbgLogger.Info("MultiProtocol: Opening " + regdHandler.Description + " on " + portHandle);
								    currentSession.Open();
								    if (firstOpen)
									    dbgLogger.Info("MultiProtocol: Opened " + regdHandler.Description + " on " + portHandle);
								    firstOpen = false;
							    }
							    catch (Exception ex)
							    {
								    // A failure to open any handler ends the whole multi-protocol
								    // session instead of moving on to the next handler.
								    LabAssistant.Core.LabAssistantCore.StandardLogger.Error("MultiProtocol: Failed to open port: " + portHandle.ToString(), ex);
								    Fail();
							    }
							    firstOpen = false;
						    }
					    }
			        }
			    }
		    }
	    }

		/// <summary>
		/// Allows protocol handlers to register themselves and then
		/// multiplex between the handlers being simulated by the devices.
		/// </summary>
		private class MultiProtocolHandler : IRS232PortHandler
		{
			private PortManager owner;
			private RegisteredHandler[] protocolHandlers;

			/// <summary>
			/// Casts each entry to RegisteredHandler; an entry of any other RegisteredPortHandler
			/// type throws InvalidCastException.
			/// </summary>
			internal MultiProtocolHandler(PortManager owner, RegisteredPortHandler[] regdHandlers)
			{
				this.owner = owner;

				protocolHandlers = new RegisteredHandler[regdHandlers.Length];
				for (int i = 0; i < protocolHandlers.Length; i++)
				{
					protocolHandlers[i] = (RegisteredHandler)regdHandlers[i];
				}
			}

            /// <summary>
            /// Each port gets a new session, with its own rotation state, over the same handler
            /// list.
            /// </summary>
            public IHandledRS232PortSession OpenPort(IPortHandle portHandle)
			{
				return (new MultiProtocolSession(this.owner, portHandle, protocolHandlers));
			}
		}

		/// <summary>
		/// Record of one registered handler with its optional key and description; PortManager's
		/// own code reads these members through this type.
		/// </summary>
		private class RegisteredHandler : RegisteredPortHandler
		{
			private IRS232PortHandler portHandler;
			private object key;
			private string description;

			internal RegisteredHandler(IRS232PortHandler portHandler, object key, string description)
			{
				this.portHandler = portHandler;
				this.key = key;
				this.description = description;
			}

			internal object Key
			{
				get { return key; }
			}
			
			internal string Description
			{
				get { return description; }
			}

			internal IRS232PortHandler PortHandler
			{
				get { return portHandler; }
			}
		}

		/// <summary>
		/// Registered as a RegisteredHandler whose sessions are the USB handler's, so that a port
		/// selects it and its key finds it as for the RS232 handlers.
		/// </summary>
		private class RegisteredUSBHandler : RegisteredHandler
		{
			private IUSBPortHandler portHandler;
			private object key;
			private string description;

			/// <summary>
			/// The base gets an adapter around the USB handler. Code that holds this object as a
			/// RegisteredHandler, as GetHandler and SinglePortManager do, therefore opens USB
			/// sessions through IRS232PortHandler. The new members below are seen only through a
			/// RegisteredUSBHandler reference, and PortHandler there returns the USB handler
			/// itself.
			/// </summary>
			internal RegisteredUSBHandler(IUSBPortHandler portHandler, object key, string description)
				: base(new USBPortHandlerAdapter(portHandler), key, description)
			{
				this.portHandler = portHandler;
				this.key = key;
				this.description = description;
			}

			internal new object Key
			{
				get { return key; }
			}
			
			internal new string Description
			{
				get { return description; }
			}

			internal new IUSBPortHandler PortHandler
			{
				get { return portHandler; }
			}
		}        

		/// <summary>
		/// Opens a USB handler's session where a port manager opens an RS232 session.
		/// </summary>
		private class USBPortHandlerAdapter : IRS232PortHandler, IHandledRS232PortSession
		{
			private IUSBPortHandler portHandler;
			private IHandledUSBPortSession session;

			internal USBPortHandlerAdapter(IUSBPortHandler portHandler)
			{
				this.portHandler = portHandler;
			}

			/// <summary>
			/// The adapter given to the base only acts as a factory and holds no session. Each
			/// OpenPort call returns a fresh adapter that holds the USB session, and only such
			/// adapters may have Open, Close or Failed called on them.
			/// </summary>
			public IHandledRS232PortSession OpenPort(IPortHandle portHandle)
			{
				USBPortHandlerAdapter adapter = new USBPortHandlerAdapter(portHandler);
				adapter.session = portHandler.OpenPort(portHandle);
				return adapter;
			}

			public void Open() { session.Open(); }
			public void Close() { session.Close(); }
			public bool Failed { get { return session.Failed; } }
		}

		/// <summary>
		/// Holds the handler selected for one port and the session it opened; PortManager calls it
		/// under its lock.
		/// </summary>
		private class SinglePortManager
		{
			private PortManager owner;
			private IPortHandle portHandle;
			private RegisteredHandler handler;
			private IHandledRS232PortSession portSession;

			internal SinglePortManager(PortManager owner, IPortHandle portHandle)
			{
				this.owner = owner;
				this.portHandle = portHandle;
			}

            private static readonly GaltaVan.Diagnostics.IDetailedLogger dbgLogger = GaltaVan.Diagnostics.LoggerManager.GetLogger(typeof(SinglePortManager));

			internal void	SelectHandler(RegisteredHandler handler)
			{
				// Reselecting the current handler does nothing only when there is no live session.
				// Otherwise the session is closed and, if the manager is open, reopened with the
				// given handler.
				if (portSession == null || portSession.Failed)
				{
					if( handler == this.handler )
						return;
				}

				Close();

				this.handler = handler;
				if (owner.isOpen)
					Open();
			}

			/// <summary>
			/// Does nothing without a handler. Open errors are logged, not thrown, so one bad port
			/// does not stop PortManager.Open from reaching the rest.
			/// </summary>
			internal void Open()
			{
				if (handler != null)
				{
					try
					{
						dbgLogger.Info("Creating " + handler.Description + " on " + portHandle);
						portSession = handler.PortHandler.OpenPort(portHandle);
						dbgLogger.Info("Opening " + handler.Description + " on " + portHandle);
						portSession.Open();
						dbgLogger.Info("Opened " + handler.Description + " on " + portHandle);
					}
					catch (Exception ex)
					{
						LabAssistant.Core.LabAssistantCore.StandardLogger.Error("Failed to open port: " + portHandle.ToString(), ex);
					}
				}
			}

			/// <summary>
			/// Once the session has been cleared, further calls do nothing.
			/// </summary>
			internal void Close()
			{
				if (portSession != null)
				{
					portSession.Close();
					portSession = null;
				}
			}

			/// <summary>
			/// Only multi-protocol sessions have retry state; other sessions are left alone.
			/// </summary>
			internal void Retry()
			{
				if (portSession is MultiProtocolSession)
				{
					((MultiProtocolSession)portSession).Retry();
				}
			}
		}
	}
}
