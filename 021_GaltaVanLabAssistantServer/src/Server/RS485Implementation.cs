/*
 * Runs an RS485 bus port through a native library. The constructor creates a native port instance
 * and keeps its handle. Open starts a reader thread, which takes packets from the native side and
 * passes them to the helper's snoopers, and a background monitor thread, which logs stalls.
 * sendPacket calls the native send under lock(this) and sets flags that the monitor samples every
 * half second. Close stops the reader, waiting for it to leave its loop, then deletes the native
 * instance.
 */
namespace GaltaVan.LabAssistant.Server.Server
{
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Server.Server.RS485;

        /// <summary>
        /// RS485 implementation on top of the native library. 
        /// </summary>
public class RS485Implementation : TokenBus, SimpleBusInterface, IDoorMetaphor
{
		#region Logging
		private static GaltaVan.Diagnostics.IDetailedLogger dbgLogger = GaltaVan.Diagnostics.LoggerManager.GetLogger(typeof (RS485Implementation)); 
		#endregion

		#region Native code

		/// <summary>
		/// Holds the snoopers; every packet received is handed to it.
		/// </summary>
		SimpleBusInterfaceHelper busInterfaceHelper = new SimpleBusInterfaceHelper(); 

		#region Native interface

		/// <summary>
		/// Every native entry point after creation takes the handle returned here.
		/// </summary>
		[DllImport("NativeGaltaVanLAServer")] [System.Security.SuppressUnmanagedCodeSecurity]
		private static extern IntPtr RS485Implementation_createRS485PortInstance(int comPort,
			int address, bool server);

		[DllImport("NativeGaltaVanLAServer")] [System.Security.SuppressUnmanagedCodeSecurity]
		private static extern void RS485Implementation_deleteRS485PortInstance(IntPtr handle);

		[DllImport("NativeGaltaVanLAServer")] [System.Security.SuppressUnmanagedCodeSecurity]
		private static extern void RS485Implementation_terminatePort(IntPtr handle);

		[DllImport("NativeGaltaVanLAServer")] [System.Security.SuppressUnmanagedCodeSecurity]
		private static extern int RS485Implementation_waitForPacket(IntPtr handle);

		[DllImport("NativeGaltaVanLAServer")] [System.Security.SuppressUnmanagedCodeSecurity]
		private static extern int RS485Implementation_readPacket(IntPtr handle, byte[] destinationBuffer,
			int bufferSize, out int portOut);

		[DllImport("NativeGaltaVanLAServer")] [System.Security.SuppressUnmanagedCodeSecurity]
		private static extern void RS485Implementation_sendPacket(IntPtr handle, byte[] packetData, int size,
			int start, int address, int port);
		#endregion

		#region Fields
		// Allocated in constructor
		private IntPtr hRS485PortInstance;

		// Allocated in open()
		private ReaderRunner readerRunner = null;
		private Thread readerThread = null;

		/// <summary>
		/// Written by sendPacket and read by the monitor thread without a lock. The monitor clears
		/// hasLeftSendPacket when it first sees a send in progress.
		/// </summary>
		private bool isInsideSendPacket = false, hasLeftSendPacket = false;
		private bool shouldTerminate = false; 
		#endregion
		#endregion

		#region C# wrapper
		#region Construct
		public RS485Implementation(int comPort, int address, bool server)
		{
			hRS485PortInstance = RS485Implementation_createRS485PortInstance(comPort, address, server);
			// A zero handle is reported as IOException, so a constructed instance always holds a
			// native handle.
			if (hRS485PortInstance == IntPtr.Zero)
				throw new System.IO.IOException("Failed to open port");
		}
		#endregion

		#region Open
		public void Open()
		{
			readerRunner = new ReaderRunner(this);
			readerThread = new ThreadEx(new System.Threading.ThreadStart(readerRunner.run)).Thread;
			readerThread.Name = "RS485Impl Reader";
			readerThread.Start();
			
			Thread monitorThread = new ThreadEx(new ThreadStart(MonitorRun)).Thread;
			monitorThread.Name = "RS485Impl Monitor";
			monitorThread.IsBackground = true;
			monitorThread.Start(); 
		}
		#endregion Open

		#region Close
		public void Close()
		{
			// Only a Close that follows Open stops the reader and deletes the native instance, and
			// terminate blocks until the reader loop has ended. The monitor thread stops through
			// shouldTerminate, which is set last.
			if (readerRunner != null)
			{
				Console.WriteLine("RS485Implementation: readerRunner.terminate");
				readerRunner.terminate();
				readerRunner = null;
				readerThread = null;

				Console.WriteLine("RS485Implementation_deleteRS485PortInstance");
				RS485Implementation_deleteRS485PortInstance(hRS485PortInstance);
				Console.WriteLine("RS485Implementation_deleteRS485PortInstance completed");
			}

			shouldTerminate = true; 
		}
		#endregion

		#region IO
		public void addSnooper(GaltaVan.Com.Socket.SenderSocket snooper)
		{
			busInterfaceHelper.addSnooper(snooper); 
		}
		public void removeSnooper(GaltaVan.Com.Socket.SenderSocket snooper)
		{
			busInterfaceHelper.removeSnooper(snooper); 
		}

		Packet tmpPacket = new UnmanagedPacket();
		byte[] tmpNativeByteArray = new byte[1000];
		public void sendPacket(Packet packet, int address, int port)
		{
			if ( logSendPacket )
				dbgLogger.Debug("RS485Implementation.sendPacket"); 
			
			// The lock serialises senders. isInsideSendPacket is true only while the native call
			// runs, which lets the monitor time it.
			lock (this)
			{
				if ( logSendPacket )
					dbgLogger.Debug("sendPacket entering native"); 

				isInsideSendPacket = true;
				RS485Implementation_sendPacket(hRS485PortInstance, packet.Data, packet.Length, packet.start,
					address, port);
				isInsideSendPacket = false;
				hasLeftSendPacket = true; 
			}
		}

		/// <summary>
		/// Token control has no effect here.
		/// </summary>
		public void setToken(bool hasToken)
		{
		}

		/// <summary>
		/// Always reports true.
		/// </summary>
		public bool couldTransmitImmediately(GaltaVan.Com.Packet packet)
		{
			return true;
		}

		/// <summary>
		/// A static switch for debug logging around the native send.
		/// </summary>
		public static bool logSendPacket = false; // For debugging of stalls...
		#region ReaderRunner
		private class ReaderRunner
		{
			private RS485Implementation owner;

			private bool shouldTerminate = false;

			internal ReaderRunner(RS485Implementation owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Sets the flag and asks the native port to terminate, then waits on this object until
			/// run pulses it on the way out. Monitor.Wait releases the lock, so run can take it to
			/// pulse.
			/// </summary>
			internal void terminate()
			{
				try
				{
					lock (this)
					{
						shouldTerminate = true;
						RS485Implementation_terminatePort(owner.hRS485PortInstance);
						Monitor.Wait(this);
					}
				}
				catch (ThreadInterruptedException)
				{
				}
			}

			public void run()
			{
				// The reader raises its own thread to Highest priority.
				System.Threading.Thread.CurrentThread.Priority = ThreadPriority.Highest;
				// A single 1000-byte buffer is used for every packet, so snoopers see it
				// overwritten by the next packet.
				UnmanagedPacket packet = new UnmanagedPacket(new byte[1000]);
				while (!shouldTerminate)
				{
					// A non-negative result is the length of the next packet, as shown by the
					// comparison with readPacket's count below. A negative result makes the loop
					// sleep 20 ms.
					int n = RS485Implementation_waitForPacket(owner.hRS485PortInstance);

					if (n >= 0)
					{
						byte[] br = packet.Data;
						
						int port;
						int readN = RS485Implementation_readPacket(owner.hRS485PortInstance, br, br.Length, out port);
						// If the read count differs from the announced length, the packet is
						// dropped without logging.
						if(readN == n)
						{
							// The receive time is recorded for the monitor's silence warning.
							owner.tickLastReceivedPacket = TickCount.Now;
							owner.hasTickLastReceivedPacket = true;
							packet.start = 0;
							packet.end = n;
							owner.busInterfaceHelper.snoopedPacket(packet, port);
						}
					}
					else
					{
						Thread.Sleep(TimeSpan.FromMilliseconds(20));
					}
				}
				// Releases the thread waiting in terminate.
				lock (this)
				{
					Monitor.PulseAll(this);
				}
			}
		}
		#endregion
		#endregion
		#endregion

		/// <summary>
		/// Written by the reader and read by the monitor. The silence check starts only after the
		/// first packet has arrived.
		/// </summary>
		TickCount tickLastReceivedPacket;
		bool hasTickLastReceivedPacket; 
		#region Monitor
		/// <summary>
		/// Each half-second sample does two checks. A send that is still unfinished 10 s after it
		/// was first seen is logged once. A receive silence over 10 s is logged again at each new
		/// whole 10-second step.
		/// </summary>
		private void MonitorRun()
		{
			DateTime t0 = DateTime.Now;
			bool hasEnteredSendPacket = false, hasWarnedForStallInSendPacket = false; 

			int lastHungTimeW = 0; 
			while (!shouldTerminate)
			{
				System.Threading.Thread.Sleep(TimeSpan.FromSeconds(0.5));
				

				if ( isInsideSendPacket )
				{
					if ( hasEnteredSendPacket )
					{
						if ( hasLeftSendPacket )
						{
							hasEnteredSendPacket = false; 
						}
						else
						{
							TimeSpan dt = DateTime.Now - t0;
							if (dt > TimeSpan.FromSeconds(10) && !hasWarnedForStallInSendPacket)
							{
								dbgLogger.Error("RS485Implementation: Seems we're stuck in RS485Implementation_sendPacket"); 
								hasWarnedForStallInSendPacket = true;
							}

						}
					}
					else
					{
						// When a send is first seen in progress, the left flag is cleared and the
						// clock starts. If a later sample finds the flag set, that call has ended,
						// and the next sample times any send afresh.
						hasLeftSendPacket = false;
						t0 = DateTime.Now;
						hasEnteredSendPacket = true; 
					}
				}
				else
				{
					hasEnteredSendPacket = false; 
				}

				if ( !hasEnteredSendPacket )
				{
					hasWarnedForStallInSendPacket = false; 
				}

				TickCount tNow = TickCount.Now;
				if (hasTickLastReceivedPacket && tNow - tickLastReceivedPacket > TimeSpan.FromSeconds(10))
				{
					int nSecondsHung = (int)Math.Floor((tNow - tickLastReceivedPacket).TotalSeconds);
					// Rounds down to tens: 27 s of silence gives 20 and is logged once, and the
					// next log comes at 30. Any packet within 10 s resets the step, so a later
					// silence is logged from 10 again.
					int hungTimeW = (nSecondsHung / 10) * 10;
					if (hungTimeW > lastHungTimeW)
					{
						dbgLogger.Warn("It's been more than "+hungTimeW+" seconds since we received a RS485 packet");
						lastHungTimeW = hungTimeW;
					}
				}
				else
				{
					lastHungTimeW = 0;
				}
			}
		}
		#endregion


	}
}
