/*
 * Runs a serial port as a receiver socket. ReceiverOpen(true) builds and opens a SerialPort from
 * the stored settings, then starts a reader thread running Body. Body reads the bytes that are
 * available and hands them on through relayBackwardPacket, while receiveForwardPacket writes
 * outgoing packets to the port. When UseMutex is on, this object is the lock and monitor shared by
 * reads, writes and Close, and the DataReceived handler wakes the reader. ReceiverOpen(false) sets
 * shouldExit, closes the port and waits until the reader signals that it has ended. Handshake,
 * UseMutex and ReaderPriority can only be changed while the port is closed.
 */
namespace GaltaVan.LabAssistant.Server.Server
{
using System;
using System.Threading;
using GaltaVan.Util;
using GaltaVan.Com;
using GaltaVan.Com.Socket;

/// <summary>
/// A .NET Framework implementation of RS232Socket. 
/// </summary>
public class FrameworkRS232Socket : ReceiverSocket, IMonitoredPort
{
	private static readonly GaltaVan.Diagnostics.IDetailedLogger dbgLogger = GaltaVan.Diagnostics.LoggerManager.GetLogger(typeof (FrameworkRS232Socket));
	/// <summary>
	/// Zero-based index, shifted by one wherever a port name is built.
	/// </summary>
	private int comPort;
	private int baudrate;
	private System.IO.Ports.Parity parity;
	private int dataBits;
	private System.IO.Ports.StopBits stopBits;
	private System.IO.Ports.Handshake handshake;
	private System.IO.Ports.SerialPort serialPort;
	/// <summary>
	/// The first close clears isStarted under the lock, so a repeated or concurrent close skips the
	/// teardown.
	/// </summary>
	private bool isStarted;
	/// <summary>
	/// Stays false until the first open, so a close before any open does not wait on eventExited,
	/// which only the reader thread sets.
	/// </summary>
	private bool hasBeenStarted;
	private bool shouldExit;
	/// <summary>
	/// When true, reads, writes and Close run under lock(this) and DataReceived wakes the reader.
	/// When false, the reader blocks in BaseStream.Read.
	/// </summary>
	private bool useMutex = true;
	/// <summary>
	/// Set by the data-received path and cleared by the reader just before it reads. The reader
	/// skips its 10 ms idle wait while this is set.
	/// </summary>
	private bool m_moreToRead;

	/// <summary>
	/// Set as a lasting signal when the reader thread ends; a close waits on it.
	/// </summary>
	private readonly GaltaVan.Util.EventSemaphore eventExited = new GaltaVan.Util.EventSemaphore(false);
	/// <summary>
	/// Raised by DataReceived when it cannot take the lock, and consumed by PulsePropagatorBody.
	/// </summary>
	private readonly GaltaVan.Util.EventSemaphore m_eventPulseReader = new GaltaVan.Util.EventSemaphore(true);
	private readonly HangDetector m_hd_receiveForwardPacket = new HangDetector();
	private readonly HangDetector m_hd_baseStreamWrite = new HangDetector();
	/// <summary>
	/// Requested RTS state, kept so it can be applied when the port is opened later. An invalid
	/// value leaves the SerialPort's own setting untouched.
	/// </summary>
	private BooleanEx rtsEnable;
	/// <summary>
	/// Null keeps the reader thread's default priority.
	/// </summary>
	private ThreadPriority? m_readerPriority;

	/// <summary>
	/// Uses 8 data bits, one stop bit, no parity and no handshake.
	/// </summary>
	public FrameworkRS232Socket( int comPort, int baudrate )
	{
		this.comPort = comPort;
		this.baudrate = baudrate;
		this.dataBits = 8;
		this.stopBits = System.IO.Ports.StopBits.One;
		this.parity = System.IO.Ports.Parity.None;
		this.handshake = System.IO.Ports.Handshake.None;
	}

	public FrameworkRS232Socket(
		int comPort,
		RS232PortSettings settings )
	{
		this.comPort = comPort;
		this.baudrate = settings.baudrate;
		this.dataBits = settings.databits;
		this.stopBits = settings.stopbits;
		this.parity = settings.parity;
		// xOnxOff selects XOn/XOff software flow control; otherwise no handshake is used.
		this.handshake = settings.xOnxOff ? System.IO.Ports.Handshake.XOnXOff : System.IO.Ports.Handshake.None;
	}

    /// <summary>
    /// Enables or disables rts line.
    /// Warning: Don't try and use this without hardware handshake since this will disable the
    /// free messaging over RS-485!
    /// </summary>
    public BooleanEx RtsEnable
    {
        // While the port is open, this reports the port's current RTS state. Otherwise it returns
        // the stored value, which may be invalid.
        get
        {
            // Not as flexible as it could be, and doesn't support Invalid 
            if (serialPort != null)
                return serialPort.RtsEnable;
            else
                return rtsEnable; 
        }
        set
        {
            rtsEnable = value;
            // An invalid value is stored but is not applied to an open port.
            if (serialPort != null && value.Valid)
                serialPort.RtsEnable = value.Value; 
        } 
    }

    public System.IO.Ports.Handshake Handshake
    {
        get
        {
            return handshake;
        }
        // The handshake is only applied when ReceiverOpen builds the port, so changes are refused
        // while the port is open.
        set
        {
            if (serialPort != null)
                throw new InvalidOperationException("Cannot change handshake when port is open"); 

            handshake = value; 
        }
    }

    public bool UseMutex
    {
        get { return useMutex; }
        set
        {
            if (serialPort != null)
                throw new InvalidOperationException("Cannot change handshake when port is open"); 
            useMutex = value; 
        } 
    }

    /// <summary>
    /// Priority of the reader thread. Can only be changed while the port is closed.
    /// </summary>
    public System.Threading.ThreadPriority? ReaderPriority
    {
        get { return m_readerPriority; }
        set
        {
            if (serialPort != null)
                throw new InvalidOperationException("Cannot change reader priority when port is open");
            m_readerPriority = value; 
        }
    }
	
	/// <summary> Method is called to open and close the receiver. This typically happens when senders and receivers
	/// are connected and disconnected, which may be more often when using the <c>QuickMultiplexerSocket</c>.
	/// </summary>
	/// <param name="open">if true the socket opens, if false it closes.</param>
	public override void ReceiverOpen(bool open)
	{
		// The base class is told first, both on open and on close.
		base.ReceiverOpen(open);
		if (open)
		{
			// comPort is zero-based: a value of 2 opens COM3.
			this.serialPort = new System.IO.Ports.SerialPort("COM" + (this.comPort + 1), this.baudrate,
										this.parity, this.dataBits, this.stopBits);

			// The infinite write timeout is replaced by 100 ms a few lines below. A write that
			// cannot finish in 100 ms therefore throws, and receiveForwardPacket logs that
			// exception.
			this.serialPort.ReadTimeout = System.IO.Ports.SerialPort.InfiniteTimeout;
			this.serialPort.WriteTimeout = System.IO.Ports.SerialPort.InfiniteTimeout;
			this.serialPort.Handshake = handshake;
            this.serialPort.DtrEnable = true;
            if (rtsEnable.Valid)
                this.serialPort.RtsEnable = rtsEnable.Value;
			this.serialPort.ReadBufferSize = 40000;
			this.serialPort.WriteBufferSize = 40000;
			this.serialPort.WriteTimeout = 100;

			// Only in mutex mode does data arrival wake the reader. Without the mutex, the reader
			// blocks in Read instead.
			if ( useMutex )
				serialPort.DataReceived +=new System.IO.Ports.SerialDataReceivedEventHandler(serialPort_DataReceived);

			this.serialPort.ErrorReceived += new System.IO.Ports.SerialErrorReceivedEventHandler(serialPort_ErrorReceived);

			try
			{
				this.serialPort.Open();
				// The newline write is inside the same try as Open, so a failed write is handled
				// the same way as a failed open.
				this.serialPort.BaseStream.Write(new byte[1] { (byte)'\n' }, 0, 1);
			}
			catch (Exception ex)
			{
				dbgLogger.Info("Failed opening COM" + (this.comPort + 1), ex);
				// Only UnauthorizedAccessException, which SerialPort.Open throws when the port is
				// already in use, gets one more try after half a second. Any other failure
				// propagates at once.
				if (!(ex is UnauthorizedAccessException))
					throw;
				dbgLogger.Info("Retrying opening COM" + (this.comPort + 1), ex);
				try
				{
					System.Threading.Thread.Sleep(TimeSpan.FromSeconds(0.5));
					this.serialPort.Open();
					this.serialPort.BaseStream.Write(new byte[1] { (byte)'\n' }, 0, 1);
				}
				catch (Exception ex2)
				{
					dbgLogger.Warn("Failed to open COM" + (this.comPort + 1) + " on second try as well", ex2);
					throw;
				}
			}

			// The flags are reset before the reader starts, so Body does not see a shouldExit left
			// over from an earlier close and quit at once.
			this.shouldExit = false;
			this.isStarted = true;
			this.hasBeenStarted = true;

			GaltaVan.Util.ThreadEx t = new GaltaVan.Util.ThreadEx(new ThreadStart(Body));
			t.Name = "COM" + (this.comPort+1) + " Reader";
			if (m_readerPriority != null)
				t.Priority = m_readerPriority.Value; 
			t.Start();

			// The propagator thread is started only in mutex mode with a reader priority above
			// Normal, and it runs at that same priority.
			if (useMutex && m_readerPriority != null)
			{
				if ( m_readerPriority.Value > System.Threading.ThreadPriority.Normal )
				{
					GaltaVan.Util.ThreadEx t1 = new GaltaVan.Util.ThreadEx(new ThreadStart(PulsePropagatorBody));
					t1.Name = "COM" + (this.comPort+1) + " PulseProp";
					t1.Priority = m_readerPriority.Value;
					t1.Start();
				}
			}
		}
		else if (hasBeenStarted)
		{
			// The first close to find isStarted set does the teardown. A later or concurrent close
			// only waits on eventExited.
			bool wasStarted = false;

			lock (this)
			{
				if (this.isStarted)
				{
					wasStarted = true;
					this.isStarted = false;
				}
			}

            if (wasStarted)
            {
                // Setting shouldExit and calling PulseAll under the lock wakes the reader from
                // either of its Monitor.Wait calls, so it sees the flag promptly.
                lock (this)
                {
                    this.shouldExit = true;
                    Monitor.PulseAll(this);
                }

                try
                {
                    if (serialPort != null)
                    {
                        // Removing a new delegate instance works because delegates compare equal
                        // by target and method.
                        this.serialPort.DataReceived -= new System.IO.Ports.SerialDataReceivedEventHandler(serialPort_DataReceived);

                        // Close runs under the lock so it cannot run while the reader or a writer
                        // is inside a port call that holds it.
                        if (useMutex)
                        {
                            lock (this)
                            {
                                this.serialPort.Close();
                            }
                        }
                        else
                            this.serialPort.Close();

                        serialPort.Dispose();
                        serialPort = null;
                    }
                }
                catch (Exception e)
                {
                    dbgLogger.Error("Failed to close COM" + (this.comPort + 1), e);
                }
            }
            // Blocks until the reader thread has ended. This point is reached even when this call
            // did not do the teardown.
            this.eventExited.@await();
		}
	}

	
	
	private void serialPort_ErrorReceived(object sender, System.IO.Ports.SerialErrorReceivedEventArgs e)
	{
		dbgLogger.Warn(String.Format("COM{0}: ErrorReceived: {1}", comPort + 1, e.EventType.ToString()));
	}

	/// <summary>
	/// Waits for the signal from DataReceived, then pulses the reader under the lock on its behalf
	/// and marks that there is more to read.
	/// </summary>
	private void PulsePropagatorBody()
	{
		while (!shouldExit)
		{
			m_eventPulseReader.@await();
			lock (this)
			{
				Monitor.Pulse(this);
				m_moreToRead = true;
			}
		}
	}

	/// <summary>
	/// Runs on a SerialPort event thread and never waits for the lock. If the lock is free, it
	/// pulses the reader directly. Otherwise it sets m_moreToRead and leaves the pulse to the
	/// propagator thread.
	/// </summary>
	private void serialPort_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
	{
		if (Monitor.TryEnter(this))
		{
			m_moreToRead = true;
			Monitor.PulseAll(this);
			Monitor.Exit(this); 
		}
		else
		{
			m_moreToRead = true;
			m_eventPulseReader.Set();
		}
	}
	

	/// <summary>Method that opens receiver socket.</summary>
	public void open()
	{
		ReceiverOpen(true);
	}

	/// <summary>Method that closes receiver socket.</summary>
	public void close()
	{
		ReceiverOpen(false);
	}

	/// <summary>The sender calls this method when it has a packet to send to the receiver.</summary>
	/// <param name="packet">Wraps the array of bytes that makes up the packet and the index of the first byte.</param>
	/// <param name="hTarget">The handle of the target. Is only used when a multiplexed is used. -1 otherwise.</param>
	public override void receiveForwardPacket(Packet packet, int hTarget)
	{
        // Packets over 1000 bytes are logged but still sent.
        if (packet.Length > 1000)
            dbgLogger.Warn(String.Format("receiveForwardPacket got a very large packet: {0} bytes", packet.Length)); 

		using (m_hd_receiveForwardPacket.CommenceDetection("receiveForwardPacket"))
		{
			// If the socket is closing or closed, the method returns silently and the packet is
			// dropped.
			System.IO.Ports.SerialPort lsp = serialPort;
			lock (this)
			{
				if (shouldExit || lsp == null)
				{
					return;
				}
			}

			try
			{
				// In mutex mode the write runs under lock(this), so it never overlaps the reader's
				// Read or Close. The buffer counts are sampled first, so a write slower than 2 s
				// can be logged with them.
				if (useMutex)
				{
					lock (this)
					{
						using (m_hd_baseStreamWrite.CommenceDetection("BaseStream.Write"))
						{
							var t0 = TickCount.Now;
                            var nBytesInOutBuffer = serialPort.BytesToWrite;
                            var nBytesInInBuffer =serialPort.BytesToRead;
							if ( nBytesInOutBuffer > 10000 )
								dbgLogger.Warn(String.Format("COM{0}: Bytes in output buffer exceed 10k: {1}", comPort+1, nBytesInOutBuffer));

							if ( packet.Length > 1000 )
								dbgLogger.Warn(String.Format("COM{0}: Unexpectedly large packet: {1}", comPort+1, packet.Length));

							serialPort.BaseStream.Write(packet.Data, packet.start, packet.Length);
							TimeSpan dt = TickCount.Now - t0;
							if ( dt > TimeSpan.FromSeconds(2) )
								dbgLogger.Warn(String.Format("COM{0}: Stream.Write took {1}s. BytesInOutBuffer: {2}. BytesInInBuffer: {3} Packet.Length: {4}", comPort+1, dt.TotalSeconds, nBytesInOutBuffer, nBytesInInBuffer, packet.Length));
						}
					}
				}
				else
				{
					using (m_hd_baseStreamWrite.CommenceDetection("BaseStream.Write"))
						serialPort.BaseStream.Write(packet.Data, packet.start, packet.Length);
				}
			}
			catch (Exception ex)
			{
				dbgLogger.Warn("Caught exception on Stream.Write", ex);
			}
		}
	}

	/// <summary>
	/// Returns false before the first open and after a close.
	/// </summary>
	public override bool isSuccessfullyConnected()
	{
		System.IO.Ports.SerialPort psp = serialPort;

		if (null == psp) return false;
		return serialPort.IsOpen;
	}


    /// <summary>
    /// Bytes still waiting in the output buffer. The port must be open when this is read.
    /// </summary>
    public int NumBufferedBytes
    {
        get
        {
            int result;

            if (useMutex)
            {
                lock (this)
                {
                    result = this.serialPort.BytesToWrite;
                }
                return result;
            }
            else
                return serialPort.BytesToWrite;
        }
    }

    /// <summary>
    /// Body of the read thread
    /// </summary>
	private void Body()
	{
		try
		{
			System.IO.Ports.SerialPort lsp = serialPort;
			byte[] packetData = new byte[1024];
			// The same packet object and buffer are used for every read, so each read overwrites
			// the bytes from the one before.
			UnmanagedPacket packet = new UnmanagedPacket(); 
			packet.Data = packetData;
			while (!shouldExit)
			{
				lock (this)
				{
					if (!m_moreToRead)
					{
						Monitor.Wait(this, TimeSpan.FromMilliseconds(10));
					}

					if ( shouldExit )
						break; 
				}

				try
				{
					int nRead = 0; 
					if (useMutex)
					{
						lock (this)
						{
							if (shouldExit)
								break;

							if ( lsp.BytesToRead == 0 )
							{
								Monitor.Wait(this, TimeSpan.FromMilliseconds(40)); 
							}

							if ( shouldExit )
								break; 

							// Cleared before the read, so a signal that arrives during the read
							// still triggers another round.
							m_moreToRead = false;

							// Only the data available at this point is read.
							var maxBytesToRead = Math.Min(lsp.BytesToRead, packetData.Length);
							// For example, with 3000 bytes buffered, this round reads 1024 and
							// later rounds read the rest; with nothing buffered, Read is skipped.
							if ( maxBytesToRead > 0 )
								nRead = lsp.BaseStream.Read(packetData, 0, maxBytesToRead); 
						}
					}
					else
						nRead = lsp.BaseStream.Read(packetData, 0, packetData.Length);

					if (nRead > 0)
					{
						packet.start = 0;
						packet.end = nRead;

						// A relay failure is logged and reading continues.
						try
						{
							relayBackwardPacket(packet, 0);
						}
						catch (Exception ex)
						{
							dbgLogger.Error("Caught exception when relaying backward packet", ex);
						}
					}
				}
				catch (Exception ex)
				{
					// A read failure ends the loop through the outer handler, which reports the
					// receiver as failed.
					dbgLogger.Warn("Caught exception when reading from COM" + (this.comPort + 1), ex);
					throw;
				}
			}
		}
		catch (Exception ex)
		{
			// Errors during shutdown are not logged, but receiverFailed is still called.
			if ( !shouldExit )
				dbgLogger.Error("Failed to read from COM" + (this.comPort + 1), ex);
			eventExited.SetLasting();
			receiverFailed();
		}
		finally
		{
			// Guarantees that a waiting close is released however the loop ends.
			eventExited.SetLasting();
		}
	}
}
}
