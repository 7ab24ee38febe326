using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using GaltaVan.Com.Socket;
using GaltaVan.Com;
using GaltaVan.Util;
using System.Globalization;
using GaltaVan.LabAssistant.Util;
using System.Threading;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories
{
	/// <summary>
	/// Base class for TAM accessory box units.
	/// </summary>
	public class AccBoxUnit
	{   
		private static GaltaVan.Diagnostics.IDetailedLogger dbgLogger = GaltaVan.Diagnostics.LoggerManager.GetLogger(typeof(AccBoxUnit));

		private static readonly TimeSpan PingPatience = TimeSpan.FromSeconds(5.0);
		private static readonly TimeSpan WatchdogPatience = TimeSpan.FromSeconds(60.0);

		private class Sender : ChainedSenderSocket
		{
			private AccBoxUnit owner;

			private UnmanagedPacket tmpPacket = new UnmanagedPacket();

			public Sender(AccBoxUnit owner, ReceiverSocket receiver) : base(receiver)
			{
				this.owner = owner;
			}

			public override void receiveBackwardPacket(Packet packet, int hSocket)
			{
				tmpPacket.Data = packet.Data;
				tmpPacket.start = packet.start;
				tmpPacket.end = packet.end;
				owner.decode(tmpPacket);
			} 
			public override void	senderFailed()
			{
				dbgLogger.Warn("Shutting down AccBoxUnit because of socket failure");
				owner.NotifyCommunicationFailed();
			}
		}

		private Sender sender;

		private bool disableBase128;

		/// <summary>
		/// Mandatory checksum for base128 enc
		/// </summary>
		private bool checkSumBase128 = true;

		/// <summary>
		/// Contains the identifier to look for in version replies. If there is a
		/// mismatch the unit is considered not to be in use.
		/// </summary>
		private int identifier;		

		private int version;

		private bool hasVersion = false;

		private static BuildBufferPool buildBufferPool = new BuildBufferPool();

		private TrackedMonitor syncRoot = new TrackedMonitor();

		private TickCount tickLastWatchdogTickle;
		private int nPingRequestsSinceTickle;
		private ITimer watchdogTimer;

		private bool hasNotifiedCommunicationFailed = false; 

		private HangDetector m_hd_decode = new HangDetector();

		public event EventHandler CommunicationFailed;

		public event AccBoxUnitHandler UnitReplaced;

		protected AccBoxUnit(ReceiverSocket receiver, int identifier)
		{
			sender = new Sender(this, receiver);

			this.identifier = identifier;

			// Ticks every 1000 ms; the watchdog counts pings per tick, so that period makes the
			// count roughly seconds.
			watchdogTimer = new VanillaTimer(new EventHandler(watchdogTimer_Tick), 1000);
		}
		
		protected AccBoxUnit(ReceiverSocket receiver, int identifier, int version) : this(receiver, identifier)
		{
			this.version = version;
			this.hasVersion = version > 0;

			watchdogTimer = new VanillaTimer(new EventHandler(watchdogTimer_Tick), 1000);
		}

#region Properties

		public int Version
		{
			get { return version; }
		}

		public bool HasVersion
		{
			get { return hasVersion; }
		}

		public int Identifier
		{
			get { return identifier; }
		}

		public GaltaVan.LabAssistant.Util.TrackedMonitor SyncRoot
		{
			get { return syncRoot; }
		}

#endregion

		public virtual void initialize()
		{
		}

		public void open()
		{
			sender.senderOpen(true);
			// The tickle time is reset before the timer starts, so a unit that was closed earlier
			// is not timed out at once.
			tickLastWatchdogTickle = TickCount.Now;
			nPingRequestsSinceTickle = 0;
			watchdogTimer.Enabled = true;
		}

		public void close()
		{
			// Stop watchdog first, so that we don't keep having 
			// timer events before sender is closed.
			watchdogTimer.Enabled = false;
			sender.senderOpen(false);
		}

// === Encoding ======= //

		/// <summary>
		/// Queued most recent command buffers as strings.
		/// </summary>
		private Queue queuedCommands = new Queue();

		/// <summary>
		/// One method to transmit packets.
		/// </summary>
		private void PollQueue()
		{
			// While a batch is open, commands build up in stringBuffer and are not queued.
			// Batch.Dispose calls this again after EndBatch has queued the combined command.
			if (isBatching)
			{
				return;
			}

			while (true) 
			{
				string cmd;
				BuildBuffer bb;
				// SyncRoot is held from dequeue through send, so commands reach the unit in the
				// order they were queued. The queue lock is held only to dequeue.
				using (TrackedMonitorLock monitorLock = this.SyncRoot.Lock())
				{
					lock (queuedCommands) 
					{
						if (queuedCommands.Count == 0) break;

						cmd = (string)queuedCommands.Dequeue(); 
					}

					int len = cmd.Length;

					// The buffer grows to twice the needed length plus 5, which keeps it from
					// being reallocated for each slightly longer command.
					if (len > tmpByteArray.Length)
					{
						tmpByteArray = new byte[len*2 + 5];
					}

					for (int i = 0; i < len; i++)
					{
						tmpByteArray[i] = (byte)cmd[i];
					}

					bb = buildBufferPool.getBuildBufferSynchronized();
					bb.add(tmpByteArray, 0, len);

					// The packet is relayed inside SyncRoot to keep the send order. The build
					// buffer is returned to the pool only after the send.
					sender.relayForwardPacket(bb.toPacket(), 0);
				}

				buildBufferPool.returnObjectSynchronized(bb);
			}
		}
		/// <summary>
		/// One method to append a command by string value.
		/// </summary>
		/// <param name="str"></param>
		private void QueueString(string str)
		{
			// Empty strings are dropped, so an EndBatch that follows no commands sends nothing.
			if (str.Length == 0)
			{
				return;
			}

			lock (queuedCommands)
			{
				queuedCommands.Enqueue(str);
			}
		}
		/// <summary>
		/// The queued commands are stored as strings.
		/// Once the command is ready for queueing, we must convert the
		/// StringBuilder to a string.  This method handles the conversion
		/// and other associated details.
		/// </summary>
		private void QueueBuiltString()
		{
			string str = stringBuffer.ToString();
			QueueString(str);
			stringBuffer.Length = 0;
		}

		/// <summary>
		/// One way to end commands.  This checks for
		/// any batching.  <b>Note, the classes outside AccBoxUnit and which call this
		/// method are responsible for calling pollQueue(), which sends the string
		/// to the unit.</b>
		/// 
		/// See sendString() for an example of how to call pollQueue().
		/// </summary>
		private void endPrimitiveCommand()
		{
			// Inside a batch the command stays in stringBuffer, so successive commands are joined
			// into one string and go out as a single packet.
			if (!isBatching)
			{
				QueueBuiltString();
			}
		}

		/// <summary>
		/// For commands like "Z12345".
		/// 
		/// <p> This method can be overridden in the user interface, but the
		/// overridden method must call this super method, otherwise the
		/// microcalorimeter <b>will not</b> get the command.
		/// </p>
		/// 
		/// <p> Also note that the overriding method should call 
		/// SerialAccBoxUnit.pollQueue() when using this method directly.</p>
		/// 
		/// @param str a command like "P123", where there may be a P, followed by 123.
		/// 	Please see the command reference for how to set up such commands.
		/// </summary>
		public void sendString(string str)
		{
			using (TrackedMonitorLock monitorLock = this.SyncRoot.Lock())
			{
				stringBuffer.Append(str);

				endPrimitiveCommand();
			}

			PollQueue();
		}

		/// <summary>
		/// For commands like "P" or "!".
		/// 
		/// <p> This method can be overridden in the user interface, but the
		/// overridden method must call this super method, otherwise the
		/// microcalorimeter <b>will not</b> get the command.
		/// </p>
		/// 
		/// <p> Also note that the overriding method should call 
		/// pollQueue() when using this method directly.</p>
		/// 
		/// @param ch a character command identifier, such as H,
		/// 	when setting the heat of reaction.
		/// </summary>
		public void sendPrimitiveCommand(char ch)
		{
			using (TrackedMonitorLock monitorLock = this.SyncRoot.Lock())
			{
				stringBuffer.Append(ch);
				endPrimitiveCommand();
			}

			PollQueue();
		}

		/// <summary>
		/// For commands types like "W123" where W is the
		/// command identifier.
		/// 
		/// <p> This method can be overridden in the user interface, but the
		/// overridden method must call this super method, otherwise the
		/// microcalorimeter <b>will not</b> get the command.
		/// </p>
		/// 
		/// <p> Also note that the overriding method should call 
		/// pollQueue() when using this method directly.</p>
		/// </summary>
		/// <param name="ch">a character command identifier, such as 'W',
		///	when setting the heat of reaction.</param>
		/// <param name="value">an integer constant</param>
		public void sendPrimitiveCommand(char ch, int value)
		{
			using (TrackedMonitorLock monitorLock = this.SyncRoot.Lock())
			{
				stringBuffer.Append(ch);
				stringBuffer.Append(value);
				endPrimitiveCommand();
			}

			PollQueue();
		}

		/// <summary>
		/// For commands types like "A12.345" where A is the
		/// command identifier.
		/// 
		/// This method can be overridden in the user interface, but the
		/// overridden method <b>must</b> call this super method, otherwise the
		/// microcalorimeter <b>will not</b> get the command.
		/// 
		/// </summary>
		/// <param name="ch">a character command identifier, such as A,
		///	when setting the A for the three status values.</param>
		/// <param name="value">a floating point constant</param>
		/// <seealso cref="pollQueue()" />
		public void sendPrimitiveCommand(char ch, double value)
		{
			using (TrackedMonitorLock monitorLock = this.SyncRoot.Lock())
			{
				stringBuffer.Append(ch);
				// "f17" with the invariant culture always writes a '.', whatever the machine
				// locale. Trailing zeros are then trimmed: 12.5 gives "12.5", and 3.0 gives "3."
				// with the dot kept.
				string s = value.ToString("f17", CultureInfo.InvariantCulture);
				if (s.IndexOf('.') >= 0)
				{
					// Strip trailing zeroes
					int nEnd = s.Length;
					for(; nEnd > 0 && s[nEnd-1] == '0'; nEnd--) ;
					s = s.Substring(0, nEnd);
				}

				stringBuffer.Append(s);
				endPrimitiveCommand();
			}

			PollQueue();
		}

		/// <summary>
		/// Flips the four most significant bytes around.
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		private int flipInt(int value)
		{
			// Reverses the byte order, e.g. 0x11223344 becomes 0x44332211. It is its own inverse,
			// so convertFloatToInt and convertIntToFloat share it.
			return ((value >> 24) & 0x000000FF) |
				((value >> 8) & 0x0000FF00) |
				((value << 8) & 0x00FF0000) |
				((value << 24) & unchecked((int)0xFF000000));
		}

		/// <summary>
		/// Converts a float to an int (i.e. uses the bit pattern),
		/// straightens out the byte order, and returns it.
		/// </summary>
		/// <param name="value">a floating point value</param>
		/// <returns>an integer representation of the floating value</returns>
		private int convertFloatToInt(float value)
		{
			int intBits = CFloat.floatToIntBits(value);
			return flipInt(intBits);
		}

		private float convertIntToFloat(int value)
		{
			int fixedInt = flipInt(value);
			return CFloat.intBitsToFloat(fixedInt);
		}

		/// <summary>
		/// Appends a four bytes as a base 128... number into
		/// the string.  This allows us to save space by using the
		/// the full byte (i.e. the block character in DOS display),
		/// and will be easier to understand.
		/// </summary>
		/// <param name="value">The value to append base 128 style.</param>
		private void appendBase128(int value)
		{
			if (disableBase128)
			{
				stringBuffer.Append(value);
				return;
			}

			// The header byte always has the top bit set; bit 64 carries the sign and the low bits
			// count the digit bytes that follow, since cmd is incremented once per digit written.
			byte cmd = 128;
			if (value < 0)
			{
				cmd |= 64;
				value = -value;
			}

			bool foundNonZero = false;
			int tmpn = 1;
			// Five 7-bit groups cover 35 bits, enough for any 32-bit value, and the output is at
			// most six bytes, which fits the 10-byte tmpByteArray. Leading zero groups are
			// skipped; the i == 0 test forces at least one digit, so 0 encodes as header 129
			// followed by digit 128. Example: 300 = 2*128 + 44 gives header 130, then digits 130
			// and 172.
			for (int i = 4; i >= 0; i--)
			{
				byte current = (byte)((value >> (i * 7)) & 127);
				foundNonZero |= (current != 0) || i == 0;
				if (foundNonZero)
				{
					// Each digit also gets the top bit, which is how readBase128 tells digit bytes
					// from the next command character.
					tmpByteArray[tmpn] = (byte)(current + 128);
					tmpn++;
					cmd++;
				}
			}

			tmpByteArray[0] = cmd;

			for (int i = 0; i < tmpn; i++)
			{
				// Each byte goes in as a char up to 255; PollQueue casts it back to a byte, so the
				// value is kept exactly.
				stringBuffer.Append((char)tmpByteArray[i]);
			}
		}

		/// <summary>
		/// For commands types like "A12.345" where A is the
		/// command identifier.
		/// 
		/// This method can be overridden in the user interface, but the
		/// overridden method <b>must</b> call this super method, otherwise the
		/// microcalorimeter <b>will not</b> get the command.
		/// 
		/// </summary>
		/// <param name="ch">a character command identifier, such as A,
		///	when setting the A for the three status values.</param>
		/// <param name="value">a floating point constant</param>
		/// <seealso cref="pollQueue()" />
		public void sendPrimitiveBase128Command(char ch, double value)
		{
			using (TrackedMonitorLock monitorLock = this.SyncRoot.Lock())
			{
				stringBuffer.Append(ch);
				appendBase128(convertFloatToInt((float)value));
				endPrimitiveCommand();
			}

			PollQueue();
		}

#region Batches
		/// <summary>
		/// Inner class for controlling batching.
		/// </summary>
		public class Batch : IDisposable
		{
			private AccBoxUnit owner;
			private TrackedMonitorLock monitorLock;

			/// <summary>
			/// The batch holds SyncRoot from creation until Dispose, which keeps other threads from
			/// appending to stringBuffer in the middle of the batch.
			/// </summary>
			internal Batch(AccBoxUnit owner)
			{
				this.owner = owner;
				monitorLock = owner.SyncRoot.Lock();
			}

			public void Dispose()
			{
				System.GC.SuppressFinalize(this);
				// The order matters. The batch is ended and its text queued while the lock is
				// still held, the lock is then released, and only then is the queue polled, since
				// PollQueue takes SyncRoot itself.
				owner.EndBatch();
				monitorLock.Dispose();
				owner.PollQueue();
			}

			~Batch()
			{
				Dispose();
			}
		}

		private bool isBatching = false;

		/// <summary>
		/// Issue a batch command. Calls can't be nested.</summary>
		/// <returns>A Batch object, which must be Disposed to end the batch command.</returns>
		public Batch BeginBatch()
		{
			Batch res;

			using (TrackedMonitorLock monitorLock = this.SyncRoot.Lock())
			{

				// Nesting would let the inner Dispose clear isBatching and send a partial batch,
				// so a second BeginBatch while one is open throws.
				if (isBatching)
				{
					throw new InvalidOperationException("Already is batching - in this thread.");
				}

				res = new Batch(this);
				isBatching = true;
			}

			return res;
		}

		private void EndBatch()
		{
			isBatching = false;
			endPrimitiveCommand();
		}
#endregion Batches

		protected virtual void TransmitPing()
		{
			sendPrimitiveCommand('V');
		}

		protected virtual void OnCommunicationFailed()
		{
			EventHandler handler = CommunicationFailed;
			if(handler != null)
				handler(this, EventArgs.Empty);
		}

		private void NotifyCommunicationFailed()
		{
			bool shouldNotify = false;
			using(TrackedMonitorLock monitorLock = this.SyncRoot.Lock())
			{
				// Just to doublecheck that we don't notify multiple times.
				shouldNotify = !hasNotifiedCommunicationFailed;
				// The flag is set under the lock, so the socket failure path and the watchdog path
				// together raise CommunicationFailed at most once.
				hasNotifiedCommunicationFailed = true;
			}

			if(shouldNotify)
				OnCommunicationFailed();
		}

		private void watchdogTimer_Tick(object sender, EventArgs e)
		{
			bool shouldSendSiSending = false;

			 using(TrackedMonitorLock monitorLock = this.SyncRoot.Lock())
			{
				// The timer fires about once a second. After 5 s without a tickle, each tick sends
				// a ping and counts it. When the count reaches WatchdogPatience in seconds, 60,
				// failure is reported. That is roughly 65 s of silence in total, with warnings
				// from the 15th ping on.
				TimeSpan diff = TickCount.Now - tickLastWatchdogTickle;

				if(diff > PingPatience)
				{
					if(nPingRequestsSinceTickle >= 15)
						dbgLogger.Warn(string.Format("It's been really long since AccBoxUnit watchdog was tickled - {0}s", nPingRequestsSinceTickle));
					if(nPingRequestsSinceTickle >= WatchdogPatience.TotalSeconds)
						shouldSendSiSending = true;
					else
					{
						nPingRequestsSinceTickle++;
						TransmitPing();
					}
				}
			}

			// Notification and close run outside SyncRoot because event handlers and close may
			// need other locks.
			if(shouldSendSiSending)
			{
				dbgLogger.Warn("Shutting down AccBoxUnit because of watchdog tickle timeout");
				NotifyCommunicationFailed();
				close();
			}

		}

//++ Packet decoding ++ //

		/// <summary>
		/// Read an integer from a character packet.
		/// 
		/// @param start is in-block offset of first character. The
		/// input variable start is updated to reflect the end of the integer.
		/// @param end points just past the block.
		/// 
		/// return the int
		/// </summary>
		public int readInteger(Packet packet)
		{
			byte[] data = packet.Data;
			int end = packet.end;
			int start = packet.start;

			bool isNegative = false;
			// With no digits this returns 0, but packet.start has still moved past any '-'.
			if (start < end && (data[start] == '-'))
			{
				isNegative = true;
				start++;
			}

			int ret = 0;
			for (;start < end; start++)
			{
				int datastart = data[start];
				if ( datastart < '0' || datastart > '9' ) 
					break;

				ret = 10*ret + (datastart - '0');
			}

			// packet.start is left on the first non-digit, which is where the next command begins.
			packet.start = start;
			return (!isNegative ? ret : -ret);
		}

		public bool isInteger(Packet packet)
		{
			int bstart = packet.start;
			if (bstart >= packet.end) 
				return false;  

			byte[] data = packet.Data;

			if (data[bstart]== '+' || data[bstart] == '-')
				bstart++;
			
			if (bstart >= packet.end) 
				return false;  
		
			char c = (char) data[bstart];
			return (c >= '0' && c <= '9');
		}


		/// <summary>
		/// Read a integer int packet, encoded with base 128 (where the
		/// top bit is saved).
		/// </summary>
		/// <param name="packet">The packet.</param>
		/// <returns>Value from packet as an int.</returns>
		public int readBase128(Packet packet)
		{
			// Wire form when base128 is on: an optional '-', a header byte, then digits with the
			// top bit set. The header must have bit 128 set; bit 64 flips the sign, bit 32 marks a
			// nondef value, and the low 5 bits must equal the digit count. Example: 130, 130, 172
			// reads as 300.
			byte[] data = packet.Data;
			int start = packet.start;

			if (!disableBase128)
			{
				bool isNeg = false;

				if (start >= packet.end)
				{
					throw new NumberFormatException("End of packet");
				}
				else if (data[start] == '-')
				{
					isNeg = true;
					start++;
				}

				byte checkSum = 0;
				if (checkSumBase128)
				{
					if (start >= packet.end)
					{
						throw new NumberFormatException("End of packet");
					}

					checkSum = data[start++];

					if ((checkSum & 128) == 0)
					{
						// Now there is no top bit...
						throw new NumberFormatException("Illegal base 128 format; top bit missing");
					}

					if ((checkSum & 64) != 0)
					{
						isNeg = !isNeg;
					}

					if ((checkSum & 32) != 0)
					{
						// This marks the number nondef (from Renbenex docs)
						// Since this would look way out of ordinary values, we just throw it out... 
						//(seeing it means problem in calorimeter/ADC, lets peek into it)
						throw new NumberFormatException("Nondef");
					}
				}


				int len = 0;
				int num = 0;

				// Reading stops at the first byte without the top bit, which leaves packet.start
				// on the next command character.
				while (start < packet.end && ((data[start] & 128) != 0))
				{
					int nextChar = data[start++] & 127;
					num = num * 128 + nextChar;
					len++;
				}

				// A digit count that does not match the header rejects the whole value, and
				// packet.start is not advanced in that case.
				if (checkSumBase128 && len != (checkSum & 31))
				{
					throw new NumberFormatException("Checksum error");
				}

				packet.start = start;
				return (!isNeg ? num : -num);
			}
			else
			{
				return readInteger(packet);
			}
		}

		protected static readonly byte FALSE_BASE_128_CHAR = 34;

		public bool isBase128(Packet packet)
		{
			int bstart = packet.start;

			if (bstart >= packet.end)
			{
				return false;
			}

			int nextChar = packet.Data[bstart];
			if (disableBase128)
			{
				// With base128 off, only the marker byte FALSE_BASE_128_CHAR routes a value to the
				// float path.
				return nextChar == FALSE_BASE_128_CHAR;
			}
			else
			{
				return ((nextChar & 128) != 0);
			}
		}

		public float readBase128Float(Packet packet)
		{
			try
			{
				int intBits = readBase128(packet);
				return convertIntToFloat(intBits);
			}
			catch (NumberFormatException e) 
			{
				string msg = e.ToString();
				// A nondef header becomes NaN, so callers get a float they can test instead of an
				// exception; any other format error is rethrown.
				if (msg.IndexOf("Nondef") >= 0)
				{
					return float.NaN;
				}
				else
				{
					throw e;
				}
			}
		}

		public float readFloat(Packet packet)
		{           
			try 
			{
				int intBits = readInteger(packet);
				return convertIntToFloat(intBits);
			}
			catch (NumberFormatException e) 
			{
				string msg = e.ToString();
				if (msg.IndexOf("Nondef") >= 0) 
				{
					return float.NaN;
				}
				else
				{
					throw e;
				}
			}
		}

		public char readCommand(Packet packet) 
		{
			int start = packet.start;
			
			if (start >= packet.end)
			{
				return '\0';
			}

			char ch = (char) packet.Data[start];
		
			// CR or LF ends decoding without consuming the byte, and the '\0' return makes decode
			// stop.
			if (ch == '\r' || ch == '\n')
			{
				return '\0';
			}

			packet.start = start+1;

			return ch;
		}

		public bool isEmpty(Packet packet) 
		{
			if (packet.start >= packet.end)
			{
				return true;
			}
			
			char ch = (char) packet.Data[packet.start];
	
			if (ch == '\r' || ch == '\n') 
			{
				return true;
			}
			return false;
		}


//-- Packet decoding -- //

		/// <summary>
		/// Processes integer commands.  The TAM or 2277/78 can
		/// send integers to display the status.
		/// </summary>
		/// <param name="ch">the command identifier</param>
		/// <param name="value">the integer value</param>
		protected virtual void processIntegerCommand(char ch, int value)
		{
			switch (ch)
			{
				case 'V':
					version = value;
					hasVersion = true;
					break;
			}
		}

		/// <summary>
		/// Overrriden in AmberUnit
		/// </summary>
		/// <returns>INT unless otherwise defined by inherited class</returns>
		protected virtual int getType(char ch) 
		{
			return CT_DEFAULT; 
		}

		/// <summary>
		/// Processes floating point commands.  The TAM or 2277/78 can
		/// send integers to display the status.
		/// </summary>
		/// <param name="ch">the command identifier</param>
		/// <param name="value">the integer value</param>
		protected virtual void processFloatCommand(char ch, float value)
		{
		}

		protected void TickleWatchdog()
		{
			using(TrackedMonitorLock monitorlock = this.SyncRoot.Lock())
			{
				tickLastWatchdogTickle = TickCount.Now;
				nPingRequestsSinceTickle = 0;
			}
		}

		/// <summary>
		/// Process a command.
		/// </summary>
		/// <param name="ch">the character (i.e. type) of the command.</param>
		/// <param name="packet">the entire packet to read the command from.</param>
		protected virtual void processCommand(char ch, Packet packet)
		{
			// Dont't register version as activity
			if(ch != 'V' || packet.Length > 0)
				TickleWatchdog();

			try
			{
				int type = getType(ch);
                                
				// With CT_DEFAULT the value type is guessed from the next byte: a digit or sign
				// means integer, and a byte with the top bit set means base128 float.
				if ((type == CT_INTEGER) || ((type == CT_DEFAULT) && isInteger(packet)))
				{
					int intValue;
					if (isBase128(packet)) 
						//not null --this integer hasnt got command identifier
					{ 
						intValue = readBase128(packet);
					}
					else
					{
						intValue = readInteger(packet);
					}
					processIntegerCommand(ch, intValue); //pass to command handler in UI
				}
				else if (type == CT_FLOAT || ((type == CT_DEFAULT) && isBase128(packet)))
				{
					float floatValue;

					if (isBase128(packet)) 
					{ 
						//not null --this integer hasnt got command identifier
						floatValue = readBase128Float(packet); //still in the old format:(
					}
					else
					{
						floatValue = readFloat(packet);
					}
					processFloatCommand(ch, floatValue); //pass to command handler in UI
				}
			}
			catch (NumberFormatException) { }
		}

		private string packetToString(Packet packet)
		{
			StringBuilder sb = new StringBuilder();

			byte[] data = packet.Data;
			for (int i = packet.start; i < packet.end; i++)
			{
				sb.Append((char) data[i]);
			}

			return sb.ToString();
		}

		/// <summary>
		/// This method handles a normal command from the 2277/2278 Ambers
		/// and TAMs and AccBox's.
		/// </summary>
		/// <param name="packet"></param>
		private void decode(Packet packet) 
		{
			using(m_hd_decode.CommenceDetection("decode"))
			{
				// Every command consumes its character and any value that follows; if nothing is
				// consumed the loop ends through readCommand returning '\0'.
				while ( !isEmpty(packet) )
				{
					char ch = readCommand(packet);
					if (ch == 0) break; 
					processCommand(ch, packet);
				}
			}
			
		}

		/// <summary>
		/// Queues a string (to be appended) to the command string buffer.
		/// </summary>
		private StringBuilder stringBuffer = new StringBuilder();


// Miscellaneous //

		/// <summary>
		/// This tmpByteArray is for reuse when converting queue'd commands back to packets.
		/// It can be resized, if necessary.
		/// @see pollQueue()
		/// </summary>
		private byte[] tmpByteArray = new byte[10];

//++ "type" Constants ++ //

		protected const int CT_DEFAULT = 0;
		protected const int CT_FLOAT = 1;
		protected const int CT_INTEGER = 2;
		// The names the pump units give the integer and default value types.
		protected const int COM_INT = CT_INTEGER;
		protected const int COM_BASE = CT_DEFAULT;

		private static Random rnd = new Random(123);

		
		/// <summary>
		/// This sequence number is used to identify this instance on the serial port
		/// </summary>
		private int idInstance = rnd.Next(44);

		protected void Replace(AccBoxUnit replacementUnit)
		{
			AccBoxUnitHandler replaceHandler = UnitReplaced;
			if(replaceHandler != null)
				replaceHandler(this, new AccBoxUnitEventArgs(replacementUnit));
		}
	}
}
