/*
 * Wraps one native port instance for an FTDI serial device. The constructor maps .NET StopBits and
 * Parity to native codes and creates the instance. Open starts a reader thread that forwards each
 * received packet to the registered SenderSocket snoopers, and SendPacket writes under lock(this).
 * WaitForRTSDescent starts a second thread on first use; that thread polls the native port while
 * the caller blocks until one poll cycle finishes. Close stops the RTS thread, then the reader
 * thread, then deletes the native instance. EnumerateConnectedDevices builds a device list and
 * rebuilds it until the native device count is the same before and after the pass.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.IO;
using System.IO.Ports;
using System.Threading;

using GaltaVan.Util;
using GaltaVan.Com;
using GaltaVan.Com.Socket;

namespace GaltaVan.LabAssistant.Server.Server
{
   public class FTDI232Implementation
   {
      /// <summary>
      /// Where the code checks these int results, it compares them with FT_OK (0); any other value
      /// is treated as failure.
      /// </summary>
      [DllImport("NativeGaltaVanLAServer", EntryPoint = "FTDI232Implementation_GetNumDevices")]
      [SuppressUnmanagedCodeSecurity]
      static extern int FTDI232Implementation_GetNumDevices();

      [DllImport("NativeGaltaVanLAServer", EntryPoint = "FTDI232Implementation_GetDeviceSN")]
      [SuppressUnmanagedCodeSecurity]
      static extern int FTDI232Implementation_GetDeviceSN(int index, byte []destBuffer);

      [DllImport("NativeGaltaVanLAServer", EntryPoint = "FTDI232Implementation_GetDeviceDescription")]
      [SuppressUnmanagedCodeSecurity]
      static extern int FTDI232Implementation_GetDeviceDescription(int index, byte []destBuffer);

      [DllImport("NativeGaltaVanLAServer", EntryPoint = "FTDI232Implementation_CreatePortInstance")]
      [SuppressUnmanagedCodeSecurity]
      static extern IntPtr FTDI232Implementation_CreatePortInstance(byte []sn, int baudrate, int databits, int stopBits, int parity, bool xOnxOff);

      [DllImport("NativeGaltaVanLAServer", EntryPoint = "FTDI232Implementation_DeletePortInstance")]
      [SuppressUnmanagedCodeSecurity]
      static extern void FTDI232Implementation_DeletePortInstance(IntPtr handle);

      [DllImport("NativeGaltaVanLAServer", EntryPoint = "FTDI232Implementation_TerminatePort")]
      [SuppressUnmanagedCodeSecurity]
      static extern void FTDI232Implementation_TerminatePort(IntPtr handle);

      /// <summary>
      /// Blocks the reader thread; a false result is handled either as a read failure or as the
      /// effect of TerminatePort.
      /// </summary>
      [DllImport("NativeGaltaVanLAServer", EntryPoint = "FTDI232Implementation_WaitForPacket")]
      [SuppressUnmanagedCodeSecurity]
      static extern bool FTDI232Implementation_WaitForPacket(IntPtr handle);

      [DllImport("NativeGaltaVanLAServer", EntryPoint = "FTDI232Implementation_ReadPacket")]
      [SuppressUnmanagedCodeSecurity]
      static extern int FTDI232Implementation_ReadPacket(IntPtr handle, byte []destinationBuffer, int bufferSize);

      [DllImport("NativeGaltaVanLAServer", EntryPoint = "FTDI232Implementation_SendPacket")]
      [SuppressUnmanagedCodeSecurity]
      static extern int FTDI232Implementation_SendPacket(IntPtr handle, byte[] packetData, int size, int start);

      [DllImport("NativeGaltaVanLAServer", EntryPoint = "FTDI232Implementation_PollRTSDescent")]
      [SuppressUnmanagedCodeSecurity]
      static extern bool FTDI232Implementation_PollRTSDescent(IntPtr handle);

      /// <summary>
      /// Shared by all instances, so the constructor's native create call and device enumeration
      /// never run at the same time.
      /// </summary>
      static readonly object
         staticSyncRoot = new Object ();
      const int FT_OK = 0;
      /// <summary>
      /// Set to non-zero by the constructor, which throws otherwise. Used from the caller's thread,
      /// the reader thread and the RTS thread, and deleted only inside Close.
      /// </summary>
      IntPtr hPortInstance;
      object
         snooperMutex = new Object ();
      /// <summary>
      /// Reassigned to whatever ArrayUtilities returns, under snooperMutex. Iteration in
      /// SnoopedPacket and NotifyReceiverFailed takes the same mutex, so a snooper is never added
      /// or removed during delivery.
      /// </summary>
      SenderSocket[]
         snoopers = new SenderSocket [0];
      Packet
         tmpPacket = new UnmanagedPacket ();
   
      /// <summary>
      /// Native stop-bit codes differ from the enum order: OnePointFive is 0 and One is 1.
      /// </summary>
      enum FTStopBits
      {
         One = 1,
         OnePointFive = 0,
         Two = 2
      }

      enum FTParity
      {
         None = 0,
         Odd = 1,
         Even = 2
      }

      /// <summary>
      /// Holds the static lock around both the mapping and the native create, and throws
      /// IOException when the native call returns a zero handle.
      /// </summary>
      public FTDI232Implementation (string serialNo, int baudrate,
         int dataBits, StopBits stopBits, Parity parity, bool xOnxOff)
      {
         lock (staticSyncRoot)
         {
            FTStopBits
               ftStops = FTStopBits.One;

            // StopBits.None matches no case and keeps the default One (native code 1).
            switch (stopBits)
            {
               case StopBits.One:
                  ftStops = FTStopBits.One;
                  break;
            
               case StopBits.OnePointFive:
                  ftStops = FTStopBits.OnePointFive;
                  break;

               case StopBits.Two:
                  ftStops = FTStopBits.Two;
                  break;
            }
         
            FTParity ftParity = FTParity.None;

            // Parity.Mark and Parity.Space match no case and fall back to None (native code 0).
            switch (parity)
            {
               case Parity.None:
                  ftParity = FTParity.None;
                  break;

               case Parity.Odd:
                  ftParity = FTParity.Odd;
                  break;
            
               case Parity.Even:
                  ftParity = FTParity.Even;
                  break;
            }

            // SNToByteArray appends a zero byte, so the native side gets a terminated serial
            // string.
            hPortInstance = FTDI232Implementation_CreatePortInstance (
               SNToByteArray (serialNo), baudrate, dataBits, (int)ftStops,
               (int)ftParity, xOnxOff);

            if (hPortInstance == IntPtr.Zero)
               throw new IOException ("Failed to open port");
         }
      }

      ThreadEx
         readerThread;
      ReaderRunner
         readerRunner;

      ThreadEx
         m_rtsThread;
      RTSManagerImpl 
         m_rtsManager;

      /// <summary>
      /// The first access creates the manager and starts its thread at AboveNormal priority; later
      /// accesses return the same manager until Close clears it.
      /// </summary>
      RTSManagerImpl RTSManager
      {
         get
         {
            if (m_rtsManager == null)
            {
               m_rtsManager = new RTSManagerImpl (this);
               m_rtsThread = new ThreadEx(new ThreadStart(
                  m_rtsManager.Run));

               m_rtsThread.Priority = System.Threading.ThreadPriority.AboveNormal;
               m_rtsThread.Name = "RTSManager";
               m_rtsThread.Start ();
            }

            return m_rtsManager;
         }
      }

      /// <summary>
      /// Must follow a successful constructor. It only starts the reader, and the RTS thread still
      /// waits for first use. Close deletes the native instance only after Open has run.
      /// </summary>
      public void Open ()
      {
         
         readerRunner = new ReaderRunner (this);
         readerThread = new ThreadEx (new ThreadStart (
            readerRunner.Run));
         readerThread.Name = "FTDI232Reader";
         readerThread.Start ();
      }

      public void Close ()
      {
         lock (this)
            isExiting = true;
         
         if (readerRunner != null)
         {
            // Goes through the property, so if WaitForRTSDescent was never called this starts the
            // RTS thread only to terminate it.
            RTSManagerImpl m = RTSManager;

            // Shutdown in reverse order, by terming the component used by the subordinate before it.

            // Shutdown RTSManager.
            m.Terminate ();

            // Shutdown ReaderRunner.
            readerRunner.Terminate ();

            // With readerRunner cleared, a second Close skips the whole shutdown and delete block.
            readerRunner = null;
            readerThread = null;
            m_rtsManager = null;
            m_rtsThread = null;
         
            FTDI232Implementation_DeletePortInstance (hPortInstance);
         }
      }

      public static FTDIDeviceInfo[] EnumerateConnectedDevices ()
      {
         lock (staticSyncRoot)
         {
            int count;
            FTDIDeviceInfo []devices;

            do
            {
               count = FTDI232Implementation_GetNumDevices ();
               devices = new FTDIDeviceInfo [count];
               // One 65-byte buffer is reused for the serial number and the description. Each
               // string ends at the first zero byte or at the buffer end.
               byte []byteBuffer = new byte [65];
               int outcount = 0;

               for (int i = 0; i < count; ++i)
               {
                  int retCode = FTDI232Implementation_GetDeviceSN (i, byteBuffer);

                  if (retCode == FT_OK)
                  {
                     string serialNo = ByteArrayToString (byteBuffer);

                     retCode = FTDI232Implementation_GetDeviceDescription (i, byteBuffer);

                     if (retCode == FT_OK)
                     {
                        string desc = ByteArrayToString (byteBuffer);

                        // Only devices whose serial and description calls both return FT_OK are
                        // stored, packed at the front. Example: count 3 with the second serial
                        // call failing fills slots 0 and 1, and outcount is 2.
                        devices [outcount++] = new FTDIDeviceInfo (serialNo, desc);
                     }
                  }
               }

               // Check that the device count hasn't changed
               // while we were building the descriptors.
               int newCount = FTDI232Implementation_GetNumDevices ();

               // If a device appeared or vanished during the pass, the whole pass repeats with the
               // new count. The loop has no retry limit.
               if (newCount == count)
               {
                  // If not, then we are done.
                  devices =  MemUtilities.realloc (devices, outcount);
                  return devices;
               }
            }
            while (true);
         }
      }

      /// <summary>
      /// Stops at the first zero byte or the array end and widens each byte to a char, so each byte
      /// maps to U+0000–U+00FF. Example: {65, 66, 0, 67} gives "AB".
      /// </summary>
      static string ByteArrayToString (byte []byteArray)
      {
         int len = 0;

         for (len = 0; len < byteArray.Length; ++len)
            if (byteArray [len] == 0)
               break;
         
         char []ca = new char [len];

         for (int i = 0; i < ca.Length; ++i)
            ca [i] = (char)byteArray [i];
         
         return new string (ca);
      }

      /// <summary>
      /// Allocates one extra byte that stays zero as a terminator and keeps only the low byte of
      /// each char. Example: "A1" gives {'A', '1', 0}.
      /// </summary>
      static byte []SNToByteArray (string sn)
      {
         byte []ret = new byte [sn.Length + 1];

         for (int i = 0; i < sn.Length; ++i)
            ret [i] = (byte)sn [i];
         
         return ret;
      }

      /// <summary>
      /// Runs on the reader thread. Every snooper receives the same packet object with 0 as the
      /// second argument. That packet and its buffer are overwritten on the next read, so a snooper
      /// must copy any data it keeps.
      /// </summary>
      void SnoopedPacket (Packet packet)
      {
         lock (snooperMutex)
         {
            for (int i = 0; i < this.snoopers.Length; ++i)
               this.snoopers [i].receiveBackwardPacket (packet, 0);
         }
      }

      /// <summary>
      /// Called by the reader on every failed wait, so snoopers can be told more than once while a
      /// failure lasts.
      /// </summary>
      void NotifyReceiverFailed ()
      {
         lock (snooperMutex)
         {
            for (int i = 0; i < this.snoopers.Length; ++i)
               this.snoopers [i].senderFailed ();
         }
      }

      /// <summary>
      /// lock(this) serializes concurrent senders; the reader and RTS threads lock their own
      /// objects, so sending does not wait for them. Data is sent from packet.start for
      /// packet.Length bytes, and any non-FT_OK result throws IOException.
      /// </summary>
      public void SendPacket (Packet packet)
      {
         lock (this)
         {
            int retCode = FTDI232Implementation_SendPacket (hPortInstance, 
               packet.Data, packet.Length, packet.start);

            if (retCode != FT_OK)
               throw new IOException ("Send failed");
         }
      }


      /// <summary>
      /// Blocks until the RTS thread has run one complete poll cycle for this request, which ends
      /// on detection or when the timeout passes.
      /// </summary>
      public void WaitForRTSDescent (TimeSpan timeout)
      {
         RTSManagerImpl manager = RTSManager;
         manager.WaitForRTSDescent (timeout);
      }

      /// <summary>
      /// A snooper added after a read failure gets senderFailed at once, outside the mutex, because
      /// the reader only reports failures to snoopers already registered.
      /// </summary>
      internal void AddSnooper (SenderSocket snooper)
      {
         lock (snooperMutex)
         {
            // Add the snooper to the list.
            snoopers =  ArrayUtilities.Add (snoopers, snooper);
         }

         if (hasReadFailed)
            snooper.senderFailed ();
      }

      internal void RemoveSnooper (SenderSocket snooper)
      {
         lock (snooperMutex)
         {
            // Remove the snooper from the list.
            snoopers =  ArrayUtilities.Remove (snoopers, snooper);
         }
      }

      /// <summary>
      /// Hands work between callers and its thread through the monitor on itself. m_shouldLowerRTS
      /// marks a pending request and m_isLoweringRTS marks a poll in progress; the manager is idle
      /// only when both are false.
      /// </summary>
      class RTSManagerImpl
      {
         internal RTSManagerImpl (FTDI232Implementation owner)
         {
            this.m_owner = owner;
         }

         readonly FTDI232Implementation m_owner;

         /// <summary>
         /// If a poll is running, Terminate waits for it to finish, which can take up to that
         /// request's timeout.
         /// </summary>
         internal void Terminate ()
         {
            // Notify the RTS manager that it should exit.
            lock (this)
            {
               m_shouldTerminate = true;
               Monitor.PulseAll (this);
            }

            // Wait for the RTS manager to exit.
            m_eventExited.await ();
         }
         
         bool m_shouldLowerRTS;
         bool m_isLoweringRTS;
         TimeSpan m_waitTimeout;
         EventSemaphore m_eventExited = new EventSemaphore(false);
         bool m_shouldTerminate;

         /// <summary>
         /// The first wait queues this caller behind any earlier request, so m_waitTimeout is
         /// replaced only while idle. The second wait lasts until Run has taken the request and
         /// cleared both flags.
         /// </summary>
         internal void WaitForRTSDescent (TimeSpan timeout)
         {
            lock (this)
            {
               while (m_shouldLowerRTS || m_isLoweringRTS)
                  Monitor.Wait (this);

               m_waitTimeout = timeout;
               m_shouldLowerRTS = true;
               // Notify the RTS manager that it should start polling the port.
               Monitor.PulseAll (this);

               // Wait for the RTS manager to go through the complete poll cycle
               while (m_shouldLowerRTS || m_isLoweringRTS)
                  Monitor.Wait (this);
            }
         }

         /// <summary>
         /// The do-while always polls at least once, even with a zero timeout. Sleeps run 1, 2, 4,
         /// 8, 16, then 20 ms. Example: with a 50 ms timeout and no detection, the sleeps total
         /// 1+3+7+15+31 ms, then 51 ms after the sixth sleep, so it stops after six polls.
         /// </summary>
         void DoWaitForRTSDescent (TimeSpan timeout)
         {
            TickCount start = TickCount.Now;
            TickCount stop = start + timeout;

            // Start with a fairly short wait...
            int sleepTime = 1;

            // Then double the wait each round, up to at most 20 ms.
            do
            {
               if (FTDI232Implementation_PollRTSDescent (m_owner.hPortInstance))
                  return;

               Thread.Sleep (sleepTime);
               sleepTime = sleepTime * 2;
               if (sleepTime > 20)
                  sleepTime = 20;
            }
            while (TickCount.Now < stop);
         }

         /// <summary>
         /// Waits at most one second at a time, so a termination flag set without a pulse is still
         /// noticed. The flag is checked again under the lock before a request is taken.
         /// </summary>
         internal void Run ()
         {
            // The exit event is signalled when returning,
            // be it normally or by an exception.
            try
            {
            
               while (!m_shouldTerminate)
               {
                  lock (this)
                  {
                     // Wait to be called.
                     if (!m_shouldLowerRTS)
                        Monitor.Wait (this, TimeSpan.FromSeconds (1));

                     if (m_shouldTerminate)
                        break;
      
                     if (!m_shouldLowerRTS)
                        continue;

                     // Both flags change in one locked step, so a waiting caller never sees the
                     // manager idle between taking the request and polling.
                     m_shouldLowerRTS = false;
                     m_isLoweringRTS = true;
                  }

                  // Poll until RTS descent is detected
                  DoWaitForRTSDescent (m_waitTimeout);
               
                  // Clearing the in-progress flag and pulsing wakes both the caller of this cycle
                  // and any callers queued behind it.
                  lock (this)
                  {
                     m_isLoweringRTS = false;
                     Monitor.PulseAll (this);
                  }
               }
            }
            finally
            {
               m_eventExited.SetLasting ();
            }
         }
      }

      class ReaderRunner
      {
         FTDI232Implementation
            owner;

         bool
            shouldTerminate;

         EventSemaphore
            eventExited = new EventSemaphore (false);

         internal ReaderRunner (FTDI232Implementation owner)
         {
            this.owner = owner;
         }

         /// <summary>
         /// TerminatePort is called while the flag is set under the same lock the failure path
         /// checks. The resulting false from WaitForPacket is therefore not reported as a failure.
         /// An interrupt while waiting returns without confirming the thread exited.
         /// </summary>
         internal void Terminate ()
         {
            try
            {
               lock (this)
               {
                  shouldTerminate = true;
                  FTDI232Implementation_TerminatePort (owner.hPortInstance);
               }

               eventExited.await ();
            }
            catch (ThreadInterruptedException)
            {
            }
         }

         internal void Run ()
         {
            try
            {
               // Allocated once and reused for every read, so reads are capped at 1000 bytes per
               // call.
               UnmanagedPacket packet = new UnmanagedPacket ();
               packet.Data = new byte [1000];

               while (true)
               {
                  lock (this)
                  {
                     if (shouldTerminate)
                        break;
                  }

                  bool canRead = FTDI232Implementation_WaitForPacket (owner.hPortInstance);

                  if (canRead)
                  {
                     byte [] data = packet.Data;

                     int len = FTDI232Implementation_ReadPacket  (
                        owner.hPortInstance, data, data.Length);

                     // Reads of zero or negative length are dropped without notifying anyone.
                     if (len > 0)
                     {
                        packet.start = 0;
                        packet.end = len;
                        owner.SnoopedPacket (packet);
                     }
                  }
                  else
                  {
                     // On failure, hasReadFailed is set and snoopers are notified outside the
                     // reader's lock. The loop then sleeps 100 ms and retries, so notices repeat
                     // about every 0.1 s while waits keep failing.
                     bool ntfyFailed = false;

                     lock (this)
                     {
                        if (!shouldTerminate)
                        {
                           owner.hasReadFailed = true;
                           ntfyFailed = true;
                        }
                     }

                     if (ntfyFailed)
                        owner.NotifyReceiverFailed ();

                     Thread.Sleep(TimeSpan.FromSeconds(0.1));
                  }
               }

            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception e)
            {
               // Any other exception is passed to Unexpected.exception and ends the reader loop;
               // the finally still signals exit.
               Unexpected.exception (e);
            }
            finally
            {
               // Signalled in finally so Terminate returns on a normal exit or an exception.
               eventExited.SetLasting ();
            }
         }
      }

      /// <summary>
      /// Written by the reader thread and read by AddSnooper without a lock. Nothing shown resets
      /// it, so once set, every later snooper is told of the failure.
      /// </summary>
      bool hasReadFailed;
      bool isExiting;
   }

   /// <summary>
   /// Holds one enumerated device's serial number and description, fixed at construction.
   /// </summary>
   public class FTDIDeviceInfo
   {
      public FTDIDeviceInfo(string serialNo, string productDescription)
      {
         this.serialNo = serialNo;
         this.productDescription = productDescription;
      }
      string serialNo;
      string productDescription;
      public string SerialNo 
      {
         get { return serialNo; }
      }
      public string ProductDescription 
      {
         get { return productDescription; }
      }
   }
}
