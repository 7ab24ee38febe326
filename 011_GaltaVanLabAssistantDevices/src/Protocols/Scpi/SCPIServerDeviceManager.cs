/*
 * Detects SCPI instruments on serial ports and creates the matching server device. Each session
 * wraps a line-based serial socket in a multiplexer. On one child channel an IDNListener sends
 * *RST and then polls *IDN? every 4 s. When the manufacturer,model prefix of a reply is
 * registered, the listener closes its channel and builds the device by reflection on the same
 * multiplexer. After that, the session's timer watches for the device's child sockets to disappear
 * and then starts a new listener. CloseIfEmpty closes sessions that found nothing within
 * ConnectTimeout.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Threading;

using GaltaVan.Diagnostics;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Server.Server;
using GaltaVan.Com.Socket;
using GaltaVan.Com.Rpc;
using GaltaVan.Rpc;

namespace GaltaVan.LabAssistant.Devices.Protocols.Scpi {
	public class SCPIServerDeviceManager {
		private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(6);
		
        /// <summary>
        /// Keys are stored upper-cased, so registration and lookup ignore case; registering an id
        /// twice keeps the later type.
        /// </summary>
        private static System.Collections.Hashtable deviceProductHashtable = new System.Collections.Hashtable();

		private static Type lookupServerDevice(string id) {
			// Returns null for an unregistered id, because a Hashtable indexer returns null for a
			// missing key.
			return (Type) deviceProductHashtable[id.ToUpper()];
		}
		public static void registerDevice(String id, Type deviceClass) {
			deviceProductHashtable[id.ToUpper()] = deviceClass;
		}

		/// <summary>
		/// Needs a public constructor that takes a single SocketProvider. Returns null when there
		/// is none, when the constructor throws, or when the result is not an SCPIServerDevice; the
		/// exception is reported in the last two cases.
		/// </summary>
		private static SCPIServerDevice CreateDevice(Type serverDeviceClass, SocketProvider socketProvider ) {
			try {
				Type [] types = new Type[] { typeof( SocketProvider ) };
				System.Reflection.ConstructorInfo ci = serverDeviceClass.GetConstructor( types );
				if(ci == null)
					return null;
                object[] ctorParams = new object[1];
				ctorParams[0] = socketProvider;
				Object deviceObject = ci.Invoke(ctorParams);
				SCPIServerDevice serverDevice = (SCPIServerDevice) deviceObject;
				Console.WriteLine( serverDeviceClass.Name + " created" );
				return serverDevice;
			}
			catch ( Exception e ) {
				Unexpected.exception( e );
				return null;
			}
		}

		public static IMonitoredRS232PortSession CreateRS232SCPISession(int comPort, int baudrate, ASCIILineTerminator lineTerminator) {
            return new RS232SCPIPortSession(comPort, baudrate, lineTerminator);
        }

        
        /// <summary>
        /// Base session that handles the state shared by all transports. Subclasses must call
        /// SetSocket before base.Open, because Open uses the provider.
        /// </summary>
        private class SCPIPortSession : IMonitoredRS232PortSession {
            private MulticasterProvider provider;
            private IDNListener idnListener;

            private SCPIServerDevice serverDevice;

            private bool isOpen;
            private VanillaTimer timer;
            private TickCount tickLastLifeSign;

            protected SCPIPortSession() {
                // The timer is enabled only by FoundDevice and disabled by Close or by a tick that
                // restarts the listener.
                timer = new VanillaTimer(timer_Tick, 1000);
                timer.SyncRootObject = this;
            }

            /// <summary>
            /// Allowed only once per open cycle; Close sets provider back to null so a later Open
            /// can call it again.
            /// </summary>
            protected void SetSocket(ReceiverSocket socket) {
                if (provider != null) {
                    throw new InvalidOperationException("Already have a receiver socket");
                }
                provider = new MulticasterProvider(socket);
            }

            internal MulticasterProvider SocketProvider {
                get { return provider; }
            }

            /// <summary>
            /// A repeated Open does nothing. Setting tickLastLifeSign here starts the
            /// ConnectTimeout window that CloseIfEmpty checks.
            /// </summary>
            public virtual void Open() {
                lock (this) {
                    if (isOpen) {
                        return;
                    }

                    isOpen = true;
                    tickLastLifeSign = TickCount.Now;

                    provider.Open();
                    idnListener = new IDNListener(this);
                    idnListener.senderOpen(true);
                }
            }

            /// <summary>
            /// The listener is shut down only after the lock is released, because senderOpen(false)
            /// waits for the listener's thread to exit. A second Close returns at the isOpen check.
            /// </summary>
            public virtual void Close() {
                timer.Enabled = false;

                IDNListener oldIdnListener = null;
                lock (this) {
                    if (!isOpen) {
                        return;
                    }
                    isOpen = false;
                    if (idnListener != null) {
                        oldIdnListener = idnListener;
                        idnListener = null;
                    }

                    if (serverDevice != null) {
                        serverDevice = null;
                    }
                }
                if (oldIdnListener != null) {
                    oldIdnListener.senderOpen(false);
                }

                provider.Close();
                provider = null;
            }
            #region IMonitoredRS232PortSession Members

            public bool Failed {
                get { return false; }
            }

            /// <summary>
            /// Returns true only when it actually closed the session. That happens when no device
            /// is known, no creation is under way, and more than 6 s have passed since the last
            /// life sign.
            /// </summary>
            public bool CloseIfEmpty() {
                bool timedOut = false;
                IDNListener listener;
                lock (this) {
                    if (serverDevice != null) {
                        // Device already been found, keep connetion open.
                        return false;
                    }

                    listener = idnListener;
                    if (listener != null && listener.IsDeviceBeingCreated) {
                        // Device is currently being created, don't close connection.
                        return false;
                    }
                    if (TickCount.Now - tickLastLifeSign > ConnectTimeout) {
                        timedOut = true;
                    }
                }

                if (timedOut) {
                    Close();
                    return true;
                }

                return false;
            }

            #endregion

            /// <summary>
            /// Called by the listener with the new device, or with null on failure. The listener
            /// reference is dropped either way. If the session was closed meanwhile, the device is
            /// not kept and the timer stays off.
            /// </summary>
            internal void FoundDevice(SCPIServerDevice serverDevice) {
                lock (this) {
                    idnListener = null;

                    tickLastLifeSign = TickCount.Now;

                    if (isOpen) {
                        this.serverDevice = serverDevice;
                        timer.Enabled = true;
                    }
                }
            }

            /// <summary>
            /// With a device present and child sockets still open, each tick refreshes the life
            /// sign. When the listener is gone and the multiplexer has no child sockets, a new
            /// listener starts and the timer stops. This is also the retry path after
            /// FoundDevice(null).
            /// </summary>
            private void timer_Tick(object sender, EventArgs e) {
                lock (this) {
                    if (!isOpen) {
                        return;
                    }

                    // If the device terminates, re-open the idnListener.
                    // If the device terminates because it's closed, this timer
                    // is what makes sure that idnListener is re-created.
                    if (idnListener == null && provider.NumChildSockets == 0) {
                        // Device must have exited.
                        serverDevice = null;
                        idnListener = new IDNListener(this);
                        idnListener.senderOpen(true);
						timer.Enabled = false;
                    }
                    else {
                        tickLastLifeSign = TickCount.Now;
                    }
                }
            }
        
        }

        private class RS232SCPIPortSession : SCPIPortSession {
            private int comPort;
            private int baudrate;
            private ASCIILineTerminator lineTerminator;
            private ReceiverSocket scpiSocket;
            private ASCIILineSocket lineBasedReceiver;

            internal RS232SCPIPortSession(int comPort, int baudrate, ASCIILineTerminator lineTerminator) {
                this.comPort = comPort;
                this.baudrate = baudrate;
                this.lineTerminator = lineTerminator;
            }

            /// <summary>
            /// Builds the serial socket with XON/XOFF flow control and wraps it in a line splitter
            /// using the chosen terminator, before the shared Open logic runs.
            /// </summary>
            public override void Open() {
                RS232PortSettings settings = new RS232PortSettings(baudrate);
                settings.xOnxOff = true;
                scpiSocket = new GaltaVan.LabAssistant.Server.Server.FrameworkRS232Socket(comPort, settings);
                lineBasedReceiver = new ASCIILineSocket(scpiSocket);
                lineBasedReceiver.LineTerminator = lineTerminator;

                SetSocket(lineBasedReceiver);
                base.Open();
            }

            public override void Close() {
                // The line receiver is marked closed before the base closes the listener and
                // multiplexer.
                lineBasedReceiver.ReceiverOpen(false);
                base.Close();
                lineBasedReceiver = null;
                scpiSocket = null;
            }
        }

        /// <summary>
        /// SCPI socket on a multiplexer child channel that identifies the instrument. Its run
        /// thread and response handling share state under lock(this).
        /// </summary>
        private class IDNListener : SCPISocket {
            private SCPIPortSession scpiPortSession;
            private bool shouldTerminate;
            private Thread runnerThread;
            private EventSemaphore exited = new EventSemaphore();
            private bool m_isDeviceBeingCreated;
            private bool m_hasDeviceBeenCreated;
            internal IDNListener(SCPIPortSession scpiPortSession)
                : base(scpiPortSession.SocketProvider.getSocket()) {
                this.scpiPortSession = scpiPortSession;
            }

            /// <summary>
            /// When closing, terminate runs before the base forwards the close, so the polling
            /// thread stops first. When opening, the thread starts only after the base has opened.
            /// </summary>
            protected override void senderOpenForward(bool open) {
                if (!open) {
                    terminate();
                }

                base.senderOpenForward(open);
                
                if (open) {
                    // We must not start the thread in the constructor...
                    runnerThread = new ThreadEx(run).Thread;
                    runnerThread.Name = "SCPI Listener";
                    runnerThread.Start();
                }
            }
            #region Commands
            internal void reset() {
                sendCommand("*RST"); // Reset
            }
            internal void abort() {
                sendCommand("ABORT"); // Aborts a measurement in progress.
                sendCommand("ABORT");
            }
            internal void queryIDN() {
                sendCommand("*IDN?");
            }
            #endregion

            internal bool IsDeviceBeingCreated {
                get { return m_isDeviceBeingCreated; }
            }

            /// <summary>
            /// PulseAll wakes run from its timed waits so it sees the flag at once. The wait on
            /// exited is skipped when no thread was started, or when called on the runner thread
            /// itself, which would otherwise wait on itself.
            /// </summary>
            internal void terminate() {
                shouldTerminate = true;
                lock (this) {
                    System.Threading.Monitor.PulseAll(this);
                }
                Thread t = runnerThread;
                if (t != null && t != Thread.CurrentThread) {
                    try {
                        exited.await();
                    } catch (ThreadInterruptedException) {
                    }
                }
            }


            /// <summary>
            /// *RST, then a pause of up to 2 s, then *IDN? every 4 s until terminated. The finally
            /// block sets exited even if sending throws, so terminate never blocks forever.
            /// </summary>
            private void run() {
                try {
                    reset();
                    lock (this) {
                        // Give the device a moment to start up.
                        if (!shouldTerminate) {
                            Monitor.Wait(this, 2000);
                        }
                    }

                    while (!shouldTerminate) {
                        queryIDN();
                        lock (this) {
                            if (shouldTerminate) break;
                            Monitor.Wait(this, 4000);
                        }
                    }
                } finally {
                    exited.SetLasting();
                }
            }

            /// <summary>
            /// Example: "HEWLETT-PACKARD,34401A,&lt;serial&gt;,&lt;firmware&gt;" gives the key
            /// "HEWLETT-PACKARD,34401A". A reply with fewer than two commas, or ending right after
            /// the first comma, is ignored.
            /// </summary>
            protected override void processResponse(string response) {
                int responseLength = response.Length;
                int commaPosition1 = response.IndexOf(',');
                if ((commaPosition1 < 0) || (commaPosition1 + 1 >= responseLength)) {
                    return;
                }
                int commaPosition2 = response.IndexOf(',', commaPosition1 + 1);
                if (commaPosition2 < 0) {
                    return;
                }
                string id = response.Substring(0, commaPosition2);
                Type serverDeviceClass = lookupServerDevice(id);

                if (serverDeviceClass != null) {
                    // The two flags turn repeated *IDN? replies into a single creation attempt.
                    // After a success, later replies are ignored.
                    lock (this) {
                        // Make sure we don't create more than one device...
                        if (m_isDeviceBeingCreated || m_hasDeviceBeenCreated) {
                            return;
                        }

                        m_isDeviceBeingCreated = true;
                    }

                    try {
                        // Closes this listener's channel before the device opens its own on the
                        // same provider.
                        senderOpen(false);
                        SCPIServerDevice serverDevice = CreateDevice(serverDeviceClass, scpiPortSession.SocketProvider);

                        // CreateDevice can return null without throwing; FoundDevice(null) is then
                        // reported while m_hasDeviceBeenCreated is still set to true.
                        scpiPortSession.FoundDevice(serverDevice);
                        lock (this) {
                            m_hasDeviceBeenCreated = true;
                            m_isDeviceBeingCreated = false;
                        }
                    } catch (Exception ex) {
                        // After an exception, only the in-progress flag is cleared, so this
                        // listener could still accept a later reply.
                        lock (this) {
                            m_isDeviceBeingCreated = false;
                        }
                        Unexpected.exception(ex);
                        scpiPortSession.FoundDevice(null);
                    }
                }
            }

            public override void senderFailed() {
                terminate();
            }
        }

		/// <summary>
		/// Gives out child sockets of a single multiplexer over the serial line receiver. The
		/// listener and the created device each take their own channel from it.
		/// </summary>
		private class MulticasterProvider : SocketProvider {
            private MultiplexerSocket multiplexerSocket;

            internal MulticasterProvider(ReceiverSocket receiver) {
                multiplexerSocket = new MultiplexerSocket(receiver, false);
            }

            internal void Open() {
                multiplexerSocket.open(true);
            }

            internal void Close() {
                multiplexerSocket.open(false);
            }

            /// <summary>
            /// The session timer uses this count to notice when the device has closed all its
            /// channels.
            /// </summary>
            internal int NumChildSockets {
                get { return multiplexerSocket.NumChildSockets; }
            }
            
            #region SocketProvider Members

            public ReceiverSocket getSocket() {
                // Each call opens a new child socket with the same argument 1.
                return multiplexerSocket.openSocket(1);
            }

            #endregion
        }
    }
}
