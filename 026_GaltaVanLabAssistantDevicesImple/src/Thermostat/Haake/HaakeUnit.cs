/*
 * Drives a Haake bath thermostat over a line-based socket as an IPreThermostat. The nested Sender
 * sends ASCII command strings. Replies come back through Sender.receiveBackwardPacket and are
 * parsed by ParseResponse into HandledDoubleValue fields or operatingStatus, which wakes any
 * caller blocked in a property getter. A Poller thread asks for bath temperature and status about
 * once per second and derives IsConnected from how recently a bath temperature arrived. Commands
 * are serialized through syncRoot. HaakePreThermostatPortHandler opens the COM port and creates
 * the unit, whose constructor starts the poller and registers it with PreThermostatManager;
 * Dispose undoes both.
 */
using System;
using GaltaVan.Util;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using System.Diagnostics;
using System.Threading;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Server.Server;
using System.IO.Ports;
using GaltaVan.LabAssistant.Commands.Renbenex;
using System.IO;
using IPreThermostat = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.IPreThermostat;
using PreThermostatAlarm = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.PreThermostatAlarm;
using SingleDataEventHandler = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.SingleDataEventHandler;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat.Haake
{
    internal class HaakeUnit : IPreThermostat, IDisposable
    {
		/// <summary>
		/// Used as the number of one-second waits in HandledDoubleValue.ValueEx, and in
		/// ParseResponse as the required terminator index of 10 for two-letter prefixes followed by
		/// eight value characters.
		/// </summary>
		private const int ValueRetrievalTimeout = 10;
		/// <summary>
		/// Number of consecutive polls without a recent bath-temperature readout after which
		/// Poller.UpdateIsConnected marks the unit disconnected.
		/// </summary>
		private const int DisconnectTimeout = 20;

        /// <summary>
        /// Raised on the receiving thread each time a 'T1' reply is parsed, carrying the time of
        /// parsing.
        /// </summary>
        public event SingleDataEventHandler TemperatureRead;

		private readonly static IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(HaakeUnit));
		/// <summary>
		/// A reply must end in one of these characters; ParseResponse drops any reply where the
		/// first of them is not the last character.
		/// </summary>
		private static readonly char[] charTerminators = new char[] { '$', '!' };
        private Sender sender;
        private Poller poller;

        /// <summary>
        /// Serializes command sending among property accessors, Reset and the poller thread;
        /// waiting for replies happens outside it.
        /// </summary>
        private TrackedMonitor syncRoot = new TrackedMonitor();

		private HandledDoubleValue bathTemperature = new HandledDoubleValue();
		private HandledDoubleValue targetTemperature = new HandledDoubleValue();
		private HandledDoubleValue highLimit = new HandledDoubleValue();
		private HandledDoubleValue lowLimit = new HandledDoubleValue();
        private OperatingStatus operatingStatus;
		/// <summary>
		/// Starts true, so the unit counts as connected until the poller has seen more than
		/// DisconnectTimeout stale polls.
		/// </summary>
		private bool isConnected = true;
		/// <summary>
		/// Set from AbsTime.Now on each parsed bath temperature and read by
		/// Poller.UpdateIsConnected without a lock.
		/// </summary>
		private AbsTime timeLastSensorReadout;


		/// <summary>
		/// The order matters: the sender is chained onto the CR-terminated line socket and opened
		/// before the poller starts issuing commands, and registration with PreThermostatManager
		/// comes last.
		/// </summary>
		public HaakeUnit(ReceiverSocket receiver)
        {
			ASCIILineSocket lineSocket = new ASCIILineSocket(receiver);
			lineSocket.LineTerminator = ASCIILineTerminator.CR;
			this.sender = new Sender(this, lineSocket);
            this.sender.senderOpen(true);

            this.poller = new Poller(this);
			poller.Start();

			PreThermostatManager.AddPreThermostat(this);
        }



		/// <summary>
		/// Reverses the constructor: unregister first, then Terminate blocks until the poller
		/// thread has left its loop, and only after that is the sender closed.
		/// </summary>
		public void Dispose()
		{
			PreThermostatManager.RemovePreThermostat(this);
		
            this.poller.Terminate();

			this.sender.senderOpen(false);
		}

		public bool IsConnected
		{
			get { return this.isConnected; }
		}

		public DoubleEx BathTemperature
        {
            get
            {
                using (TrackedMonitorLock myLock = this.syncRoot.Lock())
                {
                    // The request goes out only while nothing is stored; after the first reading
                    // the getter returns the value last stored from the poller's 'R T1' replies.
                    if (!this.bathTemperature.HasValue)
                        this.sender.SendCommand("R T1");
                }
                // Read after releasing syncRoot so the poller can keep sending while this caller
                // waits, up to about eleven one-second waits, for the reply; yields
                // DoubleEx.Undefined if none comes.
                return this.bathTemperature.ValueEx;
            }
        }

		/// <summary>
		/// Pushes the locally stored target to the device with two decimals ('#.00'); sends nothing
		/// while no target is known.
		/// </summary>
		private void SendTargetTemperature()
		{
			using (TrackedMonitorLock myLock = this.syncRoot.Lock())
			{
				DoubleEx val = this.targetTemperature.HasValue ? this.targetTemperature.ValueEx : DoubleEx.Undefined;
				if (val.Valid)
				{
					string str = DoubleUtilities.toString(val.Value, "#.00");
					this.sender.SendCommand("W SW " + str);
				}
			}
		}

        public DoubleEx TargetTemperature
        {
            get
            {
                using (TrackedMonitorLock myLock = this.syncRoot.Lock())
                {
                    // Asks the device only when no target is stored; the 'S' branch of
                    // ParseResponse stores the reply.
                    if (!this.targetTemperature.HasValue)
                        this.sender.SendCommand("R SW");
                }
                return this.targetTemperature.ValueEx;
            }
            set
            {
                using (TrackedMonitorLock myLock = this.syncRoot.Lock())
                {
                    // DoubleEx.Undefined is rejected before anything is stored or sent.
                    if (!value.Valid)
                        throw new ArgumentException("TargetTemperature must be valid");
                    // Stored locally first so the getter answers without a round trip and Reset
                    // can resend it.
                    this.targetTemperature.SetValue(value.Value);
					this.SendTargetTemperature();
				}
            }
        }

		public PreThermostatAlarm AlarmState
		{
			get 
			{
				PreThermostatAlarm alarm = PreThermostatAlarm.None;
				// One snapshot of the status bits, which the receiving thread may overwrite, so
				// every test below sees the same value. Both external alarm bits map to Other;
				// several alarms combine as flags.
				OperatingStatus opStatus = this.operatingStatus;
				if ((opStatus & OperatingStatus.AlarmCooling) != OperatingStatus.None)
					alarm |= PreThermostatAlarm.Cooling;
				if ((opStatus & (OperatingStatus.AlarmExternal1 | OperatingStatus.AlarmExternal2)) != OperatingStatus.None)
					alarm |= PreThermostatAlarm.Other;
				if ((opStatus & OperatingStatus.AlarmLiquidLevel) != OperatingStatus.None)
					alarm |= PreThermostatAlarm.LiquidLevel;
				if ((opStatus & OperatingStatus.AlarmMotorOverload) != OperatingStatus.None)
					alarm |= PreThermostatAlarm.MotorOverload;
				if ((opStatus & OperatingStatus.AlarmOverTemperature) != OperatingStatus.None)
					alarm |= PreThermostatAlarm.OverTemperature;
				return alarm;
			}
		}

        #region Commands
        public void Reset()
        {
			using (TrackedMonitorLock myLock = this.syncRoot.Lock())
			{
				this.sender.SendCommand("W RS");
				// Clears the cached status until the next 'R BS' reply, then sends the stored
				// target again after the reset command.
				this.operatingStatus = OperatingStatus.None;
				this.SendTargetTemperature();
			}
        }
        #endregion

        #region Receiving

		private void ReportInternalSensorReadout(AbsTime time, double temperature)
		{
			// Marks when the reading arrived for the connection check; the event carries the time
			// passed in.
			this.timeLastSensorReadout = AbsTime.Now;
			// Storing the value wakes any thread blocked in bathTemperature.ValueEx.
			this.bathTemperature.SetValue(temperature);

			// Copied to a local so an unsubscribe on another thread between the null check and the
			// call cannot leave a null delegate.
			SingleDataEventHandler dataEvent = this.TemperatureRead;
			if (dataEvent != null)
				dataEvent(this, new SingleDataEventArgs(time, temperature));
		}


		/// <summary>
		/// A value written by the receiving thread and read by callers: SetValue stores and pulses,
		/// and ValueEx blocks until a value exists or the wait gives up.
		/// </summary>
		private class HandledDoubleValue
		{
			private bool hasValue;
			private double val;

			internal DoubleEx ValueEx
			{
				get
				{
					// Counts completed waits. Each round waits up to one second or until SetValue
					// pulses; after the eleventh empty round, timeout exceeds 10 and Undefined is
					// returned.
					int timeout = 0;
					DoubleEx value;
					while (true)
					{
						lock (this)
						{
							if (this.hasValue)
							{
								value = this.val;
								break;
							}
							Monitor.Wait(this, TimeSpan.FromSeconds(1.0));
							if (this.hasValue)
							{
								value = this.val;
								break;
							}
							++timeout;
							if (timeout > ValueRetrievalTimeout)
							{
								value = DoubleEx.Undefined;
								break;
							}
						}
					}
					return value;
				}
			}

			/// <summary>
			/// Same as ValueEx but throws this namespace's TimeoutException instead of returning
			/// Undefined.
			/// </summary>
			internal double Value
			{
				get
				{
					DoubleEx val = this.ValueEx;
					if (!val.Valid)
						throw new TimeoutException();
					return val.Value;
				}
			}


			internal bool HasValue
			{
				get { return this.hasValue; }
			}

			internal void ClearHasValue()
			{
				this.hasValue = false;
			}

			internal void SetValue(double val)
			{
				lock (this)
				{
					this.val = val;
					this.hasValue = true;
					// Wakes every waiting reader, since several getters may block on the same
					// value.
					Monitor.PulseAll(this);
				}
			}
		}



        /// <summary>
        /// Chained socket that turns command strings into packets going out and parses each
        /// incoming packet coming back, writing parsed values into the owner's fields.
        /// </summary>
        class Sender : ChainedSenderSocket
        {
            private HaakeUnit owner;


			internal Sender(HaakeUnit owner, ReceiverSocket receiver) : base(receiver)
            {
                this.owner = owner;
            }

			private static string ToString(Packet packet)
			{
				char[] charData = new char[packet.Length];
				for (int i = 0; i < packet.Length; ++i)
					charData[i] = (char)packet.Data[i + packet.start];
				string str = new string(charData);
				return str;
			}

			private void LogUnparsableResponse(string response)
			{
			}

			private static bool[] BitStringToBoolArray(string bitString)
			{
				bool[] results = new bool[bitString.Length];
				for (int i = 0; i < bitString.Length; ++i)
				{
					char c = bitString[i];
					bool val;
					switch (c)
					{
						case '0':
							val = false;
							break;
						case '1':
							val = true;
							break;
						default:
							return null;
					}
					results[i] = val;
				}
				return results;
			}

			/// <summary>
			/// Reads right to left with the last character as bit 0, e.g. '00000000101' gives 5.
			/// Any character other than '0' or '1' yields -1, which the caller treats as
			/// unparsable.
			/// </summary>
			private static int BitStringToInt(string bitString)
			{
				int result = 0;
				int bitValue = 1;
				for (int i = bitString.Length; --i >= 0; )
				{
					char c = bitString[i];
					bool val;
					switch (c)
					{
						case '0':
							val = false;
							break;
						case '1':
							val = true;
							break;
						default:
							return -1;
					}
					if (val)
						result |= bitValue;
					bitValue += bitValue;
				}
				return result;
			}

			private static double ParseDouble(string strValue)
			{
				return DoubleUtilities.parse(strValue);
			}

			private void ParseResponse(string response)
			{
				if (response.Length == 0)
					return;

				// Accepted only when the first terminator is the last character and something
				// precedes it: 'T1' plus value plus '$' passes, while '$', 'abc' and 'a$b' are
				// dropped without logging.
				int eol = response.IndexOfAny(charTerminators);
				if (eol < 0)
					return;
				if (eol + 1 != response.Length)
					return;
				if (eol == 0)
					return;

				// The first character selects the reply type; the length checks below use eol, the
				// count of characters before the terminator.
				char prompt = response[0];
				bool parsed = false;
				switch (prompt)
				{
					case 'D':
						string strDisplayer = response.Substring(0, eol);
						parsed = true;
						break;
					case 'B': // Status of internal operating variables 
						// <B>	BS010000000000	</B>	Response on "R BS" 
						if (eol == 13 && response[1] == 'S')
						{
							// An eol of 13 means 'B', 'S' and eleven status bits.
							string bitString = response.Substring(2, 11);
							int status = Sender.BitStringToInt(bitString);
							if (status >= 0)
							{
								this.owner.operatingStatus = (OperatingStatus)status;
								parsed = true;
							}
						}
						break;
					case 'S':   // Target (set) temperature 
						// <S>	SW.xxx.xx	</S>	Response on "R SW" 
						if (eol == ValueRetrievalTimeout)
						{
							// Because ValueRetrievalTimeout is 10, the reply must be 'S', a
							// subtype and eight value characters; only subtype 'W' is taken.
							char subtype = response[1];
							if (subtype == 'W')
							{
								// If ParseDouble rejects the text, the exception is caught, the
								// stored target stays untouched and the reply is logged as
								// unparsable.
								string strValue = response.Substring(2,8);
								try
								{
									// The parsed target is stored in targetTemperature.
									double val = ParseDouble(strValue);
									this.owner.targetTemperature.SetValue(val);
									parsed = true;
								}
								catch (Exception)
								{}
							}
						}
						break;
					case 'T':				// Bath temperature 
                        // <T>	T10.xxx.xx	R	Internal PT100 Sensor Temperature 
                        // <T>	T31.xxx.xx	R	Process Temperature; possibly External PT100
						if (eol == ValueRetrievalTimeout)
						{
							char subtype = response[1];
							// Only 'T1', the internal sensor, is used; 'T3' replies fall through
							// as unparsable.
							if (subtype == '1')
							{
								string strValue = response.Substring(2,8);
								try
								{
									double temperature = ParseDouble(strValue);
									AbsTime time = AbsTime.Now;
									this.owner.ReportInternalSensorReadout(time, temperature);
									parsed = true;
								}
								catch (Exception)
								{}
							}
						}
						break;
					case 'H': // High Limit 
					case 'L': // Low Limit 
						// <H>	HL.xxx.xx	</H>	Response on "R HL" 
						// <L>	LL.xxx.xx	</L>	Response on "R LL" 
						if (eol == ValueRetrievalTimeout && response[1] == 'L')
						{
							// Both limits share the second letter 'L' ('HL', 'LL'); the first
							// letter decides which field receives the value.
							string strValue = response.Substring(2, 8);
							try
							{
								double temperature = ParseDouble(strValue);
								bool highLimit = prompt == 'H';
								if (highLimit)
									this.owner.highLimit.SetValue(temperature);
								else 
									this.owner.lowLimit.SetValue(temperature);
								parsed = true;
							}
							catch (Exception)
							{}
						}
						break;
					case 'I': // Process Controller TimeStamp 
						// <I>	IS011.00	R	Processor Controller Runtime 
						if (eol == 8 && response[1] == 'S')
						{
							string strValue = response.Substring(2, 6);
							try
							{
								// The run time only validates the reply; nothing is kept.
								double runTime = ParseDouble(strValue);
								parsed = true;
							}
							catch (Exception)
							{}
						}
						break;
					case 'G': // Active Program Identifier 
						// <G>	GK01	R	have to tell what is the program being run 
						if (eol == 4 && response[1] == 'K')
						{
							string strValue = response.Substring(2,2);
							try
							{
								int.Parse(strValue);
								parsed = true;
							}
							catch (Exception)
							{}
						}
						break;
					case 'Z': // Status of Pump 
						// <Z>	ZA0	R	Pump is Off 
						if (eol == 3 && response[1] == 'A')
						{
							char ch = response[2];
							if (ch == '0' || ch == '1')
							{
								parsed = true;
							}
						}
						break;
					// These types never set parsed, so they are passed to LogUnparsableResponse.
					case 'C': // Z(external signal) output  
						break;
					case 'E': // External/ Internal Setpoint Loop 
						break;
					case 'F': // Output Value of Heater 
						break;
					case 'J': // process variable 
						break;
					case 'K': // Function Setter position 
						break;
				}

				if (!parsed)
					this.LogUnparsableResponse(response);
			}

            #region ChainedSocket incoming
            public override void receiveBackwardPacket(Packet packet, int hSocket)
            {
                dbgLogger.Debug("AccBoxSocket received: \"" + ToString(packet) + "\"");
                byte[] data = packet.Data;

                // Decodes one byte per char from start up to end.
                char[] chars = new char[packet.end - packet.start];
                int iChar = 0;
                for (int i = packet.start; i < packet.end; ++i)
                    chars[iChar++] = (char)data[i];
                string response = new string(chars);
                this.ParseResponse(response);
            }
            #endregion

            #region ChainedSenderSocket implementation
            public override void senderFailed()
            {
            }
		    #endregion

            internal void SendRaw(string str)
            {
                // Each char is narrowed to its low byte before the packet is relayed forward.
                byte[] msgData = new byte[str.Length];
                for (int i = 0; i < str.Length; ++i)
                    msgData[i] = (byte)str[i];
                Packet packet = new UnmanagedPacket(msgData);
                this.relayForwardPacket(packet, 0);
            }
            internal void SendCommand(string str)
            {
                this.SendRaw(str);
            }
        }


		/// <summary>
		/// Background thread that polls bath temperature and status about once per second and keeps
		/// owner.isConnected current.
		/// </summary>
		private class Poller
		{
            private HaakeUnit owner;
            private bool shouldTerminate;
            private EventSemaphore eventExited = new EventSemaphore(false);
			private int countout;

            internal Poller(HaakeUnit owner)
            {
                this.owner = owner;
            }

            internal void Start()
            {
                ThreadEx thread = new ThreadEx(new ThreadStart(this.Run));
                thread.Name = "Haake Poller";
                thread.Start();
            }

            internal void Terminate()
            {
                // The flag is set before the pulse; if the pulse lands while Run is not waiting,
                // its next Wait still times out within a second and sees the flag.
                this.shouldTerminate = true;
                lock (this)
                    Monitor.Pulse(this);
                // Blocks until Run's finally block signals, so the thread has left its loop when
                // this returns.
                this.eventExited.await();
            }

			private void UpdateIsConnected()
			{
				AbsTime lastReadTime = this.owner.timeLastSensorReadout;
				AbsTime now = AbsTime.Now;
				// A readout counts as live when the last bath temperature arrived less than five
				// seconds ago.
				bool canReceive = lastReadTime.Valid && (now - lastReadTime) < TimeSpan.FromSeconds(5.0);

				if (this.owner.isConnected)
				{
					if (canReceive)
						this.countout = 0;
					else
					{
						// At one poll per second, a connected unit is dropped after 21 consecutive
						// stale polls on top of the five-second window; one live readout resets
						// the count.
						++this.countout;
						if (this.countout > DisconnectTimeout)
							this.owner.isConnected = false;
					}
				}
				else
				{
					// Reconnection needs only one live readout.
					if (canReceive)
					{
						this.owner.isConnected = true;
						this.countout = 0;
					}
				}
			}

			private void Run()
			{
				try
				{
					while (!this.shouldTerminate)
					{
						lock (this)
						{
							Monitor.Wait(this, TimeSpan.FromSeconds(1.0));
							if (this.shouldTerminate)
								break;
						}

						// Holding syncRoot keeps these two commands from interleaving with
						// commands sent by getters, setters or Reset.
						using (TrackedMonitorLock myLock = this.owner.syncRoot.Lock())
						{
							try
							{
								this.owner.sender.SendCommand("R T1");
								this.owner.sender.SendCommand("R BS");
							}
							catch (IOException)
							{
							}
						}
						// Runs after every poll, even when sending failed, so missing replies show
						// up as a disconnect.
						this.UpdateIsConnected();
					}
				}
				catch (IOException)
				{
				}
				finally
				{
					// Signalled on every exit from Run, including exceptions, so Terminate's wait
					// ends.
					this.eventExited.SetLasting();
				}
			}
		}
		#endregion
	}


	/// <summary>
	/// Thrown by HandledDoubleValue.Value when no reading arrives in time; inside this namespace
	/// the name resolves to this class rather than System.TimeoutException.
	/// </summary>
	class TimeoutException : Exception
	{}

	class HaakePreThermostatPortHandler : IRS232OptionallyVarSpeedPortHandler
	{
		internal HaakePreThermostatPortHandler()
		{
		}

		#region IRS232OptionallyVarSpeedPortHandler Members

		public IHandledRS232PortSession DoOpenPort(IPortHandle portHandle, IntEx baudrate)
		{
			// Only ComPortHandle is accepted; the session returned opens nothing until Open is
			// called.
			if (!(portHandle is ComPortHandle))
				throw new IOException("Unknown type of PortHandle");

			int comPort = ((ComPortHandle)portHandle).ComPort;

			return new PortSession(comPort, baudrate);
		}

		#endregion

		#region IRS232VarSpeedPortHandler Members

		public IHandledRS232PortSession OpenPort(IPortHandle portHandle, int baudrate)
		{
			return DoOpenPort(portHandle, (IntEx)baudrate);
		}

		#endregion

		#region IPortHandler Members

		public IHandledRS232PortSession OpenPort(IPortHandle portHandle)
		{
			// Without a baud rate the session falls back to its 4800 default.
			return DoOpenPort(portHandle, IntEx.Undefined);
		}

		#endregion

		class PortSession : IHandledRS232PortSession
		{
			const int DefaultBaudrate = 4800;
			
			int comPort;
			IntEx baudrate;
			HaakeUnit prethermostat;

			internal PortSession(int comPort, IntEx baudrate)
			{
				this.comPort = comPort;
				this.baudrate = baudrate;
			}

			#region IHandledRS232PortSession Members


			public void Open()
			{
				// An undefined baud rate falls back to DefaultBaudrate, e.g. OpenPort(handle)
				// opens at 4800.
				int baudrate = this.baudrate.Valid ? this.baudrate.Value : DefaultBaudrate;
				RS232PortSettings settings = new RS232PortSettings(baudrate);
				// Software flow control is off, and RTS handshaking is used instead.
				settings.xOnxOff = false;
				FrameworkRS232Socket socket = new FrameworkRS232Socket(this.comPort, settings);
				socket.RtsEnable = true;
				// Only handshake
				socket.Handshake = Handshake.RequestToSend;
				
				// Creating the unit starts its poller and registers it, so the thermostat is live
				// once Open returns.
				this.prethermostat = new HaakeUnit(socket);
			}

			public void Close()
			{
				this.prethermostat.Dispose();
				this.prethermostat = null;
			}

			public bool Failed
			{
				get { return false; }
			}

			#endregion
		}
	}
}
