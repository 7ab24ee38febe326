/*
 * Serves an HP34970A data acquisition unit over a SCPI socket, keeping each channel's function,
 * range, resolution, scaling and scan flag in a persistent DataSet and turning them into CONF,
 * SENSE and CALC:SCALE commands. When the RPC server opens, startup starts the DataPoller thread,
 * sends the full setup, measures the device clock against the application clock and starts a
 * timer-triggered scan. The poller then reads buffered readings with R? and passes them to the
 * channel server and to per-channel history appenders. UpdateHistoryTables rebuilds those
 * appenders whenever channel data changes. Any reconfiguration first aborts the scan through
 * PauseScan, which works with the poller through pause/unpause acknowledgements and the scan-start
 * time report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

using GaltaVan.Com.Socket;

using GaltaVan.DataSets;

using GaltaVan.Util;

using GaltaVan.LabAssistant.DataSets;

using GaltaVan.LabAssistant.Server.Device;

using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters;
using GaltaVan.LabAssistant.Devices.Protocols.Scpi;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34970a
{
	public class HP34970AServerDevice : HPMultimeterServerDevice
	{
		/// <summary>
		/// Empty R? answers lead to disconnection only when both conditions hold: this much time
		/// has passed since the last valid data block, and ResponseCountout consecutive empty
		/// answers have been counted.
		/// </summary>
		private static readonly TimeSpan ResponseTimeout = TimeSpan.FromSeconds(10);
		/// <summary>
		/// Non-empty answers that still yield no usable data block lead to disconnection once this
		/// long has passed without valid data.
		/// </summary>
		private static readonly TimeSpan ReadoutTimeout = TimeSpan.FromSeconds(60);
		/// <summary>
		/// Minimum count of consecutive empty R? answers, checked together with ResponseTimeout.
		/// </summary>
		private const int ResponseCountout = 5;

		#region Channel functions, ranges and resolutions

		/// <summary>
		/// The first argument is the SCPI function path stored in a channel's "function" value,
		/// which SendChannelFunction splits at colons. The getQuantity and getUnit values of each
		/// function serve as history defaults when scaling supplies no unit.
		/// </summary>
		private static readonly ChannelFunction CF_DC_VOLT = new ChannelFunction("VOLT:DC", "DC Voltage", "Voltage", "V");
		private static readonly ChannelFunction CF_AC_VOLT = new ChannelFunction("VOLT:AC", "AC Voltage", "Voltage", "V");
		private static readonly ChannelFunction CF_DC_CURR = new ChannelFunction("CURR:DC", "DC Current", "Current", "A");
		private static readonly ChannelFunction CF_AC_CURR = new ChannelFunction("CURR:AC", "AC Current", "Current", "A");
		private static readonly ChannelFunction CF_RES = new ChannelFunction("RES", "2 wire Resistance", "Resistance", "ohm");
		private static readonly ChannelFunction CF_FRES = new ChannelFunction("FRES", "4 wire Resistance", "Resistance", "ohm");
		private static readonly ChannelFunction CF_FREQ = new ChannelFunction("FREQ", "Frequency", "Frequency", "Hz");
		private static readonly ChannelFunction CF_PER = new ChannelFunction("PER", "Period", "Period", "s");
		private static readonly ChannelFunction CF_TEMP_TC_B = new ChannelFunction("TEMP:TC:B", "Temperature (type B)", "Temperature", "°C");
		private static readonly ChannelFunction CF_TEMP_TC_E = new ChannelFunction("TEMP:TC:E", "Temperature (type E)", "Temperature", "°C");
		private static readonly ChannelFunction CF_TEMP_TC_J = new ChannelFunction("TEMP:TC:J", "Temperature (type J)", "Temperature", "°C");
		private static readonly ChannelFunction CF_TEMP_TC_K = new ChannelFunction("TEMP:TC:K", "Temperature (type K)", "Temperature", "°C");
		private static readonly ChannelFunction CF_TEMP_TC_N = new ChannelFunction("TEMP:TC:N", "Temperature (type N)", "Temperature", "°C");
		private static readonly ChannelFunction CF_TEMP_TC_R = new ChannelFunction("TEMP:TC:R", "Temperature (type R)", "Temperature", "°C");
		private static readonly ChannelFunction CF_TEMP_TC_S = new ChannelFunction("TEMP:TC:S", "Temperature (type S)", "Temperature", "°C");
		private static readonly ChannelFunction CF_TEMP_TC_T = new ChannelFunction("TEMP:TC:T", "Temperature (type T)", "Temperature", "°C");
		private static readonly ChannelFunction CF_TEMP_THER_2252 = new ChannelFunction("TEMP:THER:2252", "Temperature (2.2K thermistor)", "Temperature", "°C");
		private static readonly ChannelFunction CF_TEMP_THER_5000 = new ChannelFunction("TEMP:THER:5000", "Temperature (5K thermistor)", "Temperature", "°C");
		private static readonly ChannelFunction CF_TEMP_THER_10000 = new ChannelFunction("TEMP:THER:10000", "Temperature (10K thermistor)", "Temperature", "°C");
		private static readonly ChannelFunction CF_TEMP_RTD = new ChannelFunction("TEMP:RTD", "Temperature (2 wire RTD)", "Temperature", "°C");
		private static readonly ChannelFunction CF_TEMP_FRTD = new ChannelFunction("TEMP:FRTD", "Temperature (4 wire RTD)", "Temperature", "°C");
		private static readonly ChannelFunction CF_RES_F_SENSE = new ChannelFunction("RES:FSENSE", "Sense resistance (4 wire)", null, null);
		private static readonly ChannelFunction CF_TEMP_F_SENSE = new ChannelFunction("TEMP:FSENSE", "Sense temperature (4 wire)", null, null);

		private static ChannelFunction[] ALL_FUNCTIONS = new ChannelFunction[]
		{
			CF_DC_VOLT, CF_AC_VOLT, CF_DC_CURR, CF_AC_CURR, CF_RES, CF_FRES, CF_FREQ, CF_PER,
			CF_TEMP_TC_B, CF_TEMP_TC_E, CF_TEMP_TC_J, CF_TEMP_TC_K, CF_TEMP_TC_N, CF_TEMP_TC_R, CF_TEMP_TC_S, CF_TEMP_TC_T,
			CF_TEMP_THER_2252, CF_TEMP_THER_5000, CF_TEMP_THER_10000, CF_TEMP_RTD, CF_TEMP_FRTD
		};

		/// <summary>
		/// GetFunctions returns this set for the lower channel banks of each known module type.
		/// </summary>
		private static ChannelFunction[] ALL_FUNCTIONS_NO_CURRENT = new ChannelFunction[]
		{
			CF_DC_VOLT, CF_AC_VOLT, CF_RES, CF_FRES, CF_FREQ, CF_PER,
			CF_TEMP_TC_B, CF_TEMP_TC_E, CF_TEMP_TC_J, CF_TEMP_TC_K, CF_TEMP_TC_N, CF_TEMP_TC_R, CF_TEMP_TC_S, CF_TEMP_TC_T,
			CF_TEMP_THER_2252, CF_TEMP_THER_5000, CF_TEMP_THER_10000, CF_TEMP_RTD, CF_TEMP_FRTD
		};

		/// <summary>
		/// The same set without FRES and FRTD; GetFunctions returns it for the upper banks.
		/// </summary>
		private static ChannelFunction[] ALL_FUNCTIONS_NO_CURRENT_OR_4W = new ChannelFunction[]
		{
			CF_DC_VOLT, CF_AC_VOLT, CF_RES, CF_FREQ, CF_PER,
			CF_TEMP_TC_B, CF_TEMP_TC_E, CF_TEMP_TC_J, CF_TEMP_TC_K, CF_TEMP_TC_N, CF_TEMP_TC_R, CF_TEMP_TC_S, CF_TEMP_TC_T,
			CF_TEMP_THER_2252, CF_TEMP_THER_5000, CF_TEMP_THER_10000, CF_TEMP_RTD
		};

		/// <summary>
		/// Only banks above 20 in a TI44789A slot get these.
		/// </summary>
		private static ChannelFunction[] CURRENT_FUNCTIONS = new ChannelFunction[] { CF_DC_CURR, CF_AC_CURR };

		private static ChannelFunction[] TEMP_FUNCTIONS = new ChannelFunction[]
		{
			CF_TEMP_TC_B, CF_TEMP_TC_E, CF_TEMP_TC_J, CF_TEMP_TC_K, CF_TEMP_TC_N, CF_TEMP_TC_R, CF_TEMP_TC_S, CF_TEMP_TC_T,
			CF_TEMP_THER_2252, CF_TEMP_THER_5000, CF_TEMP_THER_10000, CF_TEMP_RTD, CF_TEMP_FRTD
		};

		private static ChannelFunction[] TC_TEMP_FUNCTIONS = new ChannelFunction[]
		{
			CF_TEMP_TC_B, CF_TEMP_TC_E, CF_TEMP_TC_J, CF_TEMP_TC_K, CF_TEMP_TC_N, CF_TEMP_TC_R, CF_TEMP_TC_S, CF_TEMP_TC_T
		};

		private static ChannelFunction[] NO_TC_TEMP_FUNCTIONS = new ChannelFunction[]
		{
			CF_TEMP_THER_2252, CF_TEMP_THER_5000, CF_TEMP_THER_10000, CF_TEMP_RTD, CF_TEMP_FRTD
		};

		private static readonly ChannelResolution DEFAULT_RESOLUTION = new ChannelResolution(1, "Default");
		/// <summary>
		/// NaN marks auto range: SendChannelFunction tests the range with IsNaN and writes AUTO
		/// instead of a number.
		/// </summary>
		private static readonly ChannelRange AUTO_RANGE = new ChannelRange(Double.NaN, "Auto");

		private static ChannelRange[] DC_RANGES = new ChannelRange[]
		{
			AUTO_RANGE,
			new ChannelRange(300, "± 300 V"),
			new ChannelRange(100, "± 100 V"),
			new ChannelRange(10, "± 10 V"),
			new ChannelRange(1, "± 1 V"),
			new ChannelRange(0.1, "± 100 mV")
		};

		private static ChannelRange[] AC_RANGES = new ChannelRange[]
		{
			AUTO_RANGE,
			new ChannelRange(300, "300 V"),
			new ChannelRange(100, "100 V"),
			new ChannelRange(10, "10 V"),
			new ChannelRange(1, "1 V"),
			new ChannelRange(0.1, "100 mV")
		};

		private static ChannelRange[] RES_RANGES = new ChannelRange[]
		{
			AUTO_RANGE,
			new ChannelRange(1e8, "100 Mohm"),
			new ChannelRange(1e7, "10 Mohm"),
			new ChannelRange(1e6, "1 Mohm"),
			new ChannelRange(100000, "100 kohm"),
			new ChannelRange(10000, "10 kohm"),
			new ChannelRange(1000, "1 kohm"),
			new ChannelRange(100, "100 ohm")
		};

		/// <summary>
		/// A channel's stored resolution is also sent as the count in SENSE:&lt;fn&gt;:NPLC, so
		/// these values act as integration times in power line cycles.
		/// </summary>
		private static ChannelResolution[] STD_RESOLUTIONS = new ChannelResolution[]
		{
			new ChannelResolution(0.02, "4½ digits, 15 bits"),
			new ChannelResolution(0.2, "5½ digits, 18 bits"),
			new ChannelResolution(1, "5½ digits, 20 bits"),
			new ChannelResolution(2, "6½ digits, 21 bits"),
			new ChannelResolution(10, "6½ digits, 24 bits"),
			new ChannelResolution(20, "6½ digits, 25 bits"),
			new ChannelResolution(100, "6½ digits, 26 bits"),
			new ChannelResolution(200, "6½ digits, 26 bits")
		};

		#endregion

		private SocketProvider socketProvider;

		private ChannelServer channelServer;

		private ChannelControllerRPC channelRPC;

		private HP34970ADeviceImpl deviceImpl;

		/// <summary>
		/// Combines the persistent and history data sets under one private root.
		/// </summary>
		internal DataSet hpData;
		private DataSet channelsData;
		/// <summary>
		/// Holds the channel data sets in the same order as channelIds, so one channel index
		/// addresses both.
		/// </summary>
		private DataSet[] channels;


		private bool isConnected;
		/// <summary>
		/// Set by startScan; ResumeScan restarts scanning only while this is true.
		/// </summary>
		private bool isScanning;
		/// <summary>
		/// PauseScan raises this and ResumeScan lowers it; the poller reads the device only while
		/// it is zero.
		/// </summary>
		private int scanInhibitCounter = 0;

		/// <summary>
		/// True from just before SYSTEM:TIME:SCAN? is sent until processResponse has parsed the
		/// answer; the poller skips reads in the meantime.
		/// </summary>
		private bool pendingScanTimeReport;
		/// <summary>
		/// Absolute scan start time, corrected by timeSystemCorrection; each reading's relative
		/// time stamp is added to it.
		/// </summary>
		private double timeScanStart;
		/// <summary>
		/// Keeps PauseScan and ResumeScan from being applied twice in a row.
		/// </summary>
		private bool isScanPaused = false;

		private DataPoller poller;

		/// <summary>
		/// Channel IDs (101, 102, ...) parsed from the channel data set keys; a channel's position
		/// in this vector is the channel index used throughout.
		/// </summary>
		private IntVector channelIds = new IntVector();

		/// <summary>
		/// Started in the constructor before InitDataSet, because the history appenders created
		/// there are bound to it.
		/// </summary>
		private SequentialWorker workPostponer = new SequentialWorker();

		/// <summary>
		/// Indexed by channel index, with null for channels that are not logged; processDatablock
		/// looks up the appender by the index of each reading's channel.
		/// </summary>
		private DelayedAppender[] historyAppenders = new DelayedAppender[0];

		private bool hasTimeSystemCorrection;
		/// <summary>
		/// Application clock minus device clock, measured by querySystemTime and added to the scan
		/// start time.
		/// </summary>
		private double timeSystemCorrection;

		/**
		* Locks used while calculating and updating table rows.
		*/
		private ArrayList channelLocks = new ArrayList();

		/// <summary>
		/// Monitor for pendingScanTimeReport: PauseScan waits on it, and processResponse pulses it
		/// once the scan start time is known.
		/// </summary>
		private Object eventScanTimeReport = new Object();

		#region Construction

		/// <summary>
		/// Work that talks to the device waits until the RPC server has opened, when onServerOpened
		/// calls startup. The ValueChanged handler is attached after InitDataSet, so creating the
		/// default channels does not trigger it.
		/// </summary>
		public HP34970AServerDevice(SocketProvider socketProvider) :
			base("HP34970A", socketProvider)
		{
			this.socketProvider = socketProvider;
			this.poller = new DataPoller(this);

			this.workPostponer.Start(System.Threading.ThreadPriority.Normal, true, "HP34970A");

			this.InitDataSet();
			this.InitLoggers();

			channelsData.ValueChanged +=
				new ValueChangedEventHandler(this.ChannelsData_ValueChanged);

			this.deviceImpl = new HP34970ADeviceImpl(this);



			RPCServerOpener.ServerContext context = RPCServerOpener.createServerContext();
			this.channelServer = new ChannelServer(this, context.ServerSocket);

			RPCServerOpener rpcOpener = new RPCServerOpener(context, this.channelServer, this.channelServer.getRPCInfo());
			rpcOpener.RPCServerOpened += new RPCServerOpenedEventHandler(this.onServerOpened);

			rpcOpener.Start();
		}

		#endregion

		internal DataSet HPData
		{
			get { return this.hpData; }
		}

		/// <summary>
		/// Returns null until onServerOpened has run.
		/// </summary>
		public ChannelControllerRPC getChannelControllerRPC()
		{
			return this.channelRPC;
		}

		#region DeviceServer methods

		protected override string getProductNameShort()
		{
			return "hp34970a";
		}

		protected override string GetGenericName(string hostName)
		{
			return "HP34970A and some id";
		}

		#endregion

		#region Channel Data and getters

		internal int NumChannels
		{
			get { return this.channelIds.Count; }
		}

		/// <summary>
		/// Derives the ID from the index alone: index 0 gives "101" and index 15 gives "116".
		/// </summary>
		private string GetIdChannel(int chIndex)
		{
			return "" + (101 + chIndex);
		}

		/// <summary>
		/// Takes the slot from the hundreds digit of the channel ID and the bank position from the
		/// remainder, then picks the allowed functions by module type and bank. For ID 215 with a
		/// TI34901A in the second slot, bankIndex is 15, which is above 8, so the set without 4
		/// wire functions is returned. Any other module code, including NONE, returns null.
		/// </summary>
		internal ChannelFunction[] GetFunctions(int chIndex)
		{
			int chId = GetChannelId(chIndex);
			int module;

			int bankIndex = chId;
			if (chId < 200)
			{
				module = GetSlotModule(0);
				bankIndex = chId - 100;
			}
			else if (chId < 300)
			{
				module = GetSlotModule(1);
				bankIndex = chId - 200;
			}
			else
			{
				module = GetSlotModule(2);
				bankIndex = chId - 300;
			}

			int modType = module;
			switch (modType)
			{
				case (int)HP34970AModule.TI44789A:
					if (bankIndex <= 10)
					{
						return HP34970AServerDevice.ALL_FUNCTIONS_NO_CURRENT;
					}
					if (bankIndex <= 20)
					{
						return HP34970AServerDevice.ALL_FUNCTIONS_NO_CURRENT_OR_4W;
					}
					else
					{
						return HP34970AServerDevice.CURRENT_FUNCTIONS;
					}
				case (int)HP34970AModule.TI34901A:
					if (bankIndex <= 8)
					{
						return HP34970AServerDevice.ALL_FUNCTIONS_NO_CURRENT;
					}
					else
					{
						return HP34970AServerDevice.ALL_FUNCTIONS_NO_CURRENT_OR_4W;
					}
				case (int)HP34970AModule.TI34902A:
					if (bankIndex <= 20)
					{
						return HP34970AServerDevice.ALL_FUNCTIONS_NO_CURRENT;
					}
					else
					{
						return HP34970AServerDevice.ALL_FUNCTIONS_NO_CURRENT_OR_4W;
					}
			}

			return null;
		}


		/// <summary>
		/// Matches the stored "function" string against the functions allowed for the channel's
		/// bank. A stored function that is not allowed there, or an unknown module, yields null,
		/// and UpdateHistoryTables then skips the channel.
		/// </summary>
		internal ChannelFunction GetCurrentFunction(int chIndex)
		{
			DataSet data = this.GetChannelData(chIndex);
			if (data != null)
			{
				try
				{
					String fn = data.getString("function");

					ChannelFunction[] functions = this.GetFunctions(chIndex);
					if (functions == null)
					{
						return null;
					}

					for (int i = 0; i < functions.Length; ++i)
					{
						if (functions[i].getIDStr().Equals(fn))
						{
							return functions[i];
						}
					}
				}
				catch (DataSetException e)
				{
					Unexpected.exception(e);
				}
			}

			return null;
		}

		/// <summary>
		/// These getters report a DataSetException through Unexpected and then fall back to false,
		/// 0 or an empty string.
		/// </summary>
		internal bool GetScanInclude(int chIndex)
		{
			try
			{
				DataSet data = this.GetChannelData(chIndex);
				return data.getRawBoolean("scan");
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}

			return false;
		}

		internal bool GetScalingEnabled(int chIndex)
		{
			try
			{
				DataSet data = this.GetChannelData(chIndex);
				return data.getRawBoolean("scalingEnabled");
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
			return false;
		}

		internal double GetScalingOffset(int chIndex)
		{
			try
			{
				return this.GetChannelData(chIndex).getRawFloat("offset");
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
			return 0;
		}

		internal String GetScalingUnit(int chIndex)
		{
			try
			{
				return this.GetChannelData(chIndex).getString("unit");
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
			return "";
		}

		#endregion

		#region Serial commands

		/// <summary>
		/// Returns a new array one element longer with str at the end; the input array is not
		/// modified.
		/// </summary>
		private static String[] Add(String[] array, String str)
		{
			String[] ret = new String[array.Length + 1];
			int i = array.Length;
			while (--i >= 0)
			{
				ret[i] = array[i];
			}
			ret[array.Length] = str;
			return ret;
		}


		/// <summary>
		/// Splits at every colon: "TEMP:TC:K" gives {"TEMP", "TC", "K"} and "RES" gives {"RES"}. An
		/// empty string gives an empty array.
		/// </summary>
		private static String[] DeColonFunction(String function)
		{
			String[] names = new String[0];
			int index = 0;

			while (index < function.Length)
			{
				int index2 = function.IndexOf(':', index);
				if (index2 < 0)
				{
					index2 = function.Length;
				}
				String name = function.Substring(index, index2 - index);
				names = HP34970AServerDevice.Add(names, name);
				index = index2 + 1;
			}
			return names;
		}

		/// <summary>
		/// Prefixes the first parameter with a space and later ones with a comma. It always returns
		/// false, so callers can write first = AppendParameter(...) and only the first call gets
		/// the space.
		/// </summary>
		private bool AppendParameter(StringBuilder buff, String parameter, bool firstParameter)
		{
			if (firstParameter)
			{
				buff.Append(' ');
			}
			else
			{
				buff.Append(',');
			}
			buff.Append(parameter);
			return false;
		}

		/// <summary>
		/// Builds a unit label of at most five characters. Letters are uppercased and digits and
		/// underscores are kept. Two specific non-ASCII characters become '#' only when they come
		/// first. Any other character is written as '_' and ends the label. For example, "mV/s"
		/// gives "MV_" and "kelvin" gives "KELVI".
		/// </summary>
		private String FixUnit(String unit)
		{
			StringBuilder buff = new StringBuilder();
			for (int i = 0; i < unit.Length; ++i)
			{
				char c = unit[i];
				if ((c >= 'A' && c <= 'Z') || c == '_' || (c >= '0' && c <= '9'))
				{
					buff.Append(c);
				}
				else if (c >= 'a' && c <= 'z')
				{
					buff.Append((char)(c - 32));
				}
				else if (buff.Length == 0 && (c == 176 || c == 186))
				{
					buff.Append('#');
				}
				else
				{
					buff.Append('_');
					break;
				}
				if (buff.Length >= 5)
				{
					break;
				}
			}
			return buff.ToString();
		}

		/// <summary>
		/// Aborts any running scan through PauseScan before writing and leaves it stopped;
		/// restarting it is up to ResumeScan.
		/// </summary>
		private void SendChannelFunction(int channel)
		{
			this.PauseScan();
			try
			{
				DataSet data = this.GetChannelData(channel);
				String function = data.getString("function");
				double range = data.getRawFloat("range");
				double resolution = data.getRawFloat("resolution");

				String[] names = HP34970AServerDevice.DeColonFunction(function);
				String fn = names[0];
				bool autoRange = System.Double.IsNaN(range);

				StringBuilder buff = new StringBuilder();
				buff.Append("CONF:");

				// Only temperature functions drop the range. hasResolution is never set here, so
				// the resolution reaches the device only through the NPLC command below.
				bool hasRange = true;
				bool hasResolution = false;
				bool needSetIntegrationRate = true;
				bool first = true;


				// For "VOLT:DC" with range 10 and resolution 20 on index 0, the commands are
				// "CONF:VOLT:DC 10,(@101)" and "SENSE:VOLT:NPLC 20,(@101)", with the numbers
				// formatted by NumberConvert. AC variants skip the NPLC command.
				if (fn.Equals("VOLT") || fn.Equals("CURR"))
				{
					buff.Append(function);
					if (names[1].Equals("AC"))
					{
						needSetIntegrationRate = false;
					}
				}
				else if (fn.Equals("RES"))
				{
					buff.Append(function);
				}
				else if (fn.Equals("FRES"))
				{
					buff.Append(function);
				}
				else if (fn.Equals("FREQ"))
				{
					buff.Append(function);
					needSetIntegrationRate = false;
				}
				else if (fn.Equals("PER"))
				{
					buff.Append(function);
					needSetIntegrationRate = false;
				}
				else if (fn.Equals("TEMP"))
				{
					// The sensor type and subtype are sent as parameters: "TEMP:TC:K" becomes
					// "CONF:TEMP TC,K,(@101)", while RTD and FRTD use DEF as the subtype.
					hasRange = false;
					hasResolution = false;
					needSetIntegrationRate = false;
					buff.Append("TEMP");
					String type = names[1];
					first = this.AppendParameter(buff, type, first);

					if (type.Equals("TC"))
					{
						first = this.AppendParameter(buff, names[2], first);
					}
					else if (type.Equals("THER"))
					{
						first = this.AppendParameter(buff, names[2], first);
					}
					else if (type.Equals("RTD"))
					{
						first = this.AppendParameter(buff, "DEF", first);
					}
					else if (type.Equals("FRTD"))
					{
						first = this.AppendParameter(buff, "DEF", first);
					}
					else
					{
						// An unrecognised type or prefix sends no command, even though PauseScan
						// has already aborted the scan.
						Console.WriteLine("Unknown \"type\" at");
						return;
					}
				}
				else
				{
					Console.WriteLine("Unknown \"fn\" at");
					return;
				}


				if (hasRange)
				{
					// Appending an empty parameter writes only the separator, so the range or AUTO
					// follows directly after it.
					first = this.AppendParameter(buff, "", first);
					if (autoRange)
					{
						buff.Append("AUTO");
					}
					else
					{
						NumberConvert.AppendDouble(buff, range);
					}
					if (hasResolution)
					{
						first = this.AppendParameter(buff, "", first);
						NumberConvert.AppendDouble(buff, resolution);
					}
				}

				// The channel list closes the command, for example ",(@101)".
				first = this.AppendParameter(buff, "(@", first);
				buff.Append(GetIdChannel(channel));
				buff.Append(')');

				SCPIServerDevice.SCPIServerDeviceSocket deviceSocket = this.DeviceSocket;
				deviceSocket.sendCommand(buff.ToString());

				// Skipped for AC, frequency, period and temperature functions.
				if (needSetIntegrationRate)
				{
					buff = new StringBuilder();
					buff.Append("SENSE:");
					buff.Append(fn);
					buff.Append(":NPLC ");
					NumberConvert.AppendDouble(buff, resolution);
					buff.Append(",(@");
					buff.Append(GetIdChannel(channel));
					buff.Append(')');
					deviceSocket.sendCommand(buff.ToString());
				}
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
		}

		/// <summary>
		/// Stores the settings first, because SendChannelFunction reads them back from the channel
		/// data set.
		/// </summary>
		internal void SetChannelFunction(int channel, String function, double range, double resolution)
		{
			DataSet data = this.GetChannelData(channel);
			data.setString("function", function);
			data.setFloat("range", range);
			data.setFloat("resolution", resolution);
			this.SendChannelFunction(channel);
		}

		private void SendChannelScaling(int channel)
		{
			this.PauseScan();
			try
			{
				DataSet data = this.GetChannelData(channel);

				double gain = data.getRawFloat("gain");
				double offset = data.getRawFloat("offset");
				String unit = data.getString("unit");
				if (unit != null && unit.Length == 0)
				{
					unit = null;
				}

				SCPIServerDevice.SCPIServerDeviceSocket deviceSocket = this.DeviceSocket;
				deviceSocket.sendCommand("CALC:SCALE:GAIN " + gain.ToString(CultureInfo.InvariantCulture) + ",(@" + GetIdChannel(channel) + ")");
				deviceSocket.sendCommand("CALC:SCALE:OFFSET " + offset.ToString(CultureInfo.InvariantCulture) + ",(@" + GetIdChannel(channel) + ")");
				if (unit != null)
				{
					String unit2 = this.FixUnit(unit);
					deviceSocket.sendCommand("CALC:SCALE:UNIT '" + unit2 + "',(@" + GetIdChannel(channel) + ")");
				}
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
		}

		/// <summary>
		/// An empty unit is stored as null, the same form SendChannelScaling treats as having no
		/// unit.
		/// </summary>
		internal void SetChannelScaling(int channel, double gain, double offset, String unit)
		{
			if (unit != null && unit.Length == 0)
			{
				unit = null;
			}

			DataSet data = this.GetChannelData(channel);
			data.setFloat("gain", gain);
			data.setFloat("offset", offset);
			data.setString("unit", unit);
			this.SendChannelScaling(channel);
		}

		/// <summary>
		/// Sends CALC:SCALE:STATE ON or OFF for the channel, based on the stored flag.
		/// </summary>
		private void SendChannelScalingEnabled(int channel)
		{
			this.PauseScan();
			try
			{
				DataSet data = this.GetChannelData(channel);

				bool isEnabled = data.getRawBoolean("scalingEnabled");
				data.setBoolean("scalingEnabled", isEnabled);

				SCPIServerDevice.SCPIServerDeviceSocket deviceSocket = this.DeviceSocket;
				deviceSocket.sendCommand("CALC:SCALE:STATE " + (isEnabled ? "ON" : "OFF") + ",(@" + GetIdChannel(channel) + ")");
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
		}

		internal void SetChannelScalingEnabled(int channel, bool enabled)
		{
			DataSet data = this.GetChannelData(channel);
			data.setBoolean("scalingEnabled", enabled);
			this.SendChannelScalingEnabled(channel);
		}

		/// <summary>
		/// Rebuilds one timed history for each channel that has a valid function and is included in
		/// the scan. The histories lock is taken before the channel lock, and all old appenders are
		/// stopped before new ones replace them. A channel with scaling enabled and a non-empty
		/// scaling unit logs under that unit; otherwise it uses the function's unit and quantity.
		/// </summary>
		protected void UpdateHistoryTables()
		{
			DataSet histories = this.HistoriesData;
			using (AcquiredLock hisLock = histories.Lock(3))
			{
				this.LockAllChannels();
				try
				{
					//timed   history source

					String[] keysNotUsed;
					try
					{
						// Each key that gets reused is set to null below, so any key still left
						// afterwards is stale and is removed.
						keysNotUsed = histories.getKeys();
						for (int i = 0; i < this.historyAppenders.Length; ++i)
						{
							DelayedAppender appender = this.historyAppenders[i];
							if (appender != null)
							{
								appender.Stop();
							}
						}

						int nActiveChannels = this.channelIds.Count;
						// Sized by the number of channels rather than the number of logged
						// channels, so the array stays indexable by channel index.
						DelayedAppender[] appenders = new DelayedAppender[nActiveChannels];
						int nApps = 0;
						for (int chIndex = 0; chIndex < nActiveChannels; ++chIndex)
						{
							ChannelFunction fnc = this.GetCurrentFunction(chIndex);
							if (fnc != null && this.GetScanInclude(chIndex))
							{
								String id = GetChannelIDString(chIndex);
								String name = GetChannelName(chIndex);
								if (name == null || name.Length == 0)
								{
									name = GetChannelIDString(chIndex);
								}

								String unitStr = null;
								String quantityStr = null;
								if (GetScalingEnabled(chIndex))
								{
									unitStr = GetScalingUnit(chIndex);
									Unit unit = Unit.Create(unitStr);
									if (unit != null)
									{
										quantityStr = "<unknown>";
									}
									else
									{
										quantityStr = "<unknown>";
									}
								}
								if (unitStr == null || unitStr.Length == 0)
								{
									unitStr = fnc.getUnit();
									quantityStr = fnc.getQuantity();
								}

								// The key is the channel ID string, which lets the loop below
								// match it against the existing history keys.
								String historySetKey = "" + id;
								//"y" is index of values to log    Y axis
								appenders[chIndex] = new DelayedAppender(
								this.workPostponer,
								  DataSetUtil.addTimedHistory(
									  histories,
									  historySetKey,
									  name,
									  "y",
									  quantityStr,
									  quantityStr,
									  unitStr,
									  4),
								 "y");
								// nApps counts only logged channels, so if channels 0 and 2 are
								// logged, their histories end up at positions 0 and 1.
								histories.moveValueTo(historySetKey, nApps);
								for (int k = 0; k < keysNotUsed.Length; ++k)
								{
									if (StringUtilities.Equals(keysNotUsed[k], historySetKey))
									{
										keysNotUsed[k] = null;
									}
								}
								++nApps;
							}
						}
						for (int j = 0; j < keysNotUsed.Length; ++j)
						{
							if (keysNotUsed[j] != null)
							{
								histories.removeValue(keysNotUsed[j]);
							}
						}
						// The new array is assigned only after the whole rebuild has succeeded;
						// after a DataSetException the previous appenders, already stopped, stay
						// in place.
						this.historyAppenders = appenders;
					}
					catch (DataSetException e)
					{
						Unexpected.exception(e);
					}
				}
				finally
				{
					this.UnlockAllChannels();
				}
			}
		}
		#endregion

		/// <summary>
		/// On first use, creates 16 channels with IDs 101 to 116. Each starts as DC voltage with
		/// range 10, resolution 20, gain 1 and offset 0, and only 101 is in the scan. Later runs
		/// reuse the stored channels.
		/// </summary>
		protected void InitDataSet()
		{
			try
			{
				// Shared data
				base.InitDataSet(false);

				// HPData contains the private data
				this.hpData = new DataSet("HP34970aData:HPMultimeterData:HPData");
				hpData.addValue(this.PersistentData, "persistentData");
				hpData.addValue(this.HistoriesData, "histories");

				DataSet pers = this.PersistentData;
				DataSet vol = this.VolatileData;

				if (!pers.exists("publicData.channels"))
				{
					DataSet tempChannelsData = pers.addDataSet(null, "publicData.channels");
					this.channelsData = tempChannelsData;

					for (int i = 0; i < 16; ++i)
					{
						int ch = i + 101;
						String key = "" + ch;
						DataSet temp = tempChannelsData.addDataSet(null, key);

						temp.setString("name", null);
						temp.setString("function", HP34970AServerDevice.CF_DC_VOLT.getIDStr());
						temp.setFloat("range", 10);
						temp.setFloat("resolution", 20);
						temp.setFloat("gain", 1);
						temp.setFloat("offset", 0);
						temp.setString("unit", null);
						temp.setBoolean("scalingEnabled", false);

						// Scan control bits
						temp.setBoolean("scan", i == 0);
					}
				}
				else
				{
					this.channelsData = pers.getDataSet("publicData.channels");
				}

				{
					// Channel indices follow the key order returned by getKeys; every key must
					// parse as an integer, or Int32.Parse throws.
					String[] names = this.channelsData.getKeys();
					channels = new DataSet[names.Length];
					for (int i = 0; i < names.Length; ++i)
					{
						String name = names[i];
						int id = System.Int32.Parse(name);
						this.channelIds.Add(id);

						DataSet channelData = this.channelsData.getDataSet(name);
						channels[i] = channelData;
					}
				}

				// Default module codes for the three slots, which GetSlotModule reads back.
				DataSetUtil.addIntegerValue(pers, "publicData.slot1", (int)HP34970AModule.TI44789A);
				DataSetUtil.addIntegerValue(pers, "publicData.slot2", (int)HP34970AModule.NONE);
				DataSetUtil.addIntegerValue(pers, "publicData.slot3", (int)HP34970AModule.NONE);

				DataSetUtil.addBooleanValue(pers, "publicData.scanAlways", true);

				// Trigger timer interval, which sendDeviceSetup and startScan send as TRIG:TIM.
				DataSetUtil.addFloatValue(pers, "publicData.trigTimer", 1);


				// Called here so the appenders exist before the first readings arrive.
				this.UpdateHistoryTables();
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
		}

		/// <summary>
		/// Queries the date, then the time, then the date again, and repeats until both dates
		/// match, so a midnight rollover between queries cannot pair a time with the wrong day. The
		/// correction is application time minus device time, taken right after the last answer.
		/// Returns false as soon as any query gets no answer.
		/// </summary>
		private bool querySystemTime()
		{
			try
			{
				String dateStr = this.deviceSocket.sendCommandAndAwaitAnswer("SYSTEM:DATE?", 1000);
				if (dateStr == null)
				{
					return false;
				}
				String timeStr = null;
				for (; ; )
				{
					timeStr = this.deviceSocket.sendCommandAndAwaitAnswer("SYSTEM:TIME?", 1000);
					if (timeStr == null)
					{
						return false;
					}
					String dateStr2 = this.deviceSocket.sendCommandAndAwaitAnswer("SYSTEM:DATE?", 1000);
					if (dateStr2 == null)
					{
						return false;
					}
					if (dateStr2.Equals(dateStr))
					{
						break;
					}
					dateStr = dateStr2;
				}

				String str = dateStr + "," + timeStr;
				//records time local to workstation
				double tWorkStation = this.parseAbsoluteTime(str);
				double tApp = GaltaVan.Util.AbsTime.GetDoubleAbsoluteTime();
				this.timeSystemCorrection = tApp - tWorkStation;
				this.hasTimeSystemCorrection = true;
			}
			catch (IOException e)
			{
				Unexpected.exception(e);
			}
			return true;
		}

		/// <summary>
		/// Stops any running scan, sets the reading format to value, relative time and channel, and
		/// turns on automatic channel delay for every channel. It then pushes each channel's
		/// function and scaling. Every Send call pauses first, but only the first one actually
		/// aborts, because isScanPaused is then set; startScan at the end clears the flag again.
		/// </summary>
		private void sendDeviceSetup()
		{
			try
			{
				deviceSocket.sendCommand("ABORT");
				deviceSocket.sendCommand("FORM:READ:ALARM OFF");
				deviceSocket.sendCommand("FORM:READ:CHANNEL ON");
				deviceSocket.sendCommand("FORM:READ:TIME ON");
				deviceSocket.sendCommand("FORM:READ:UNIT OFF");
				deviceSocket.sendCommand("FORM:READ:TIME:TYPE RELATIVE");

				deviceSocket.sendCommand("TRIG:COUNT INF");
				deviceSocket.sendCommand("TRIG:SOURCE TIMER");

				StringBuilder buff = new StringBuilder();
				// With 16 channels this sends "ROUT:CHAN:DELAY:AUTO ON,(@101,102,...,116)".
				buff.Append("ROUT:CHAN:DELAY:AUTO ON,(@");
				int c;
				for (c = 0; c < this.NumChannels; ++c)
				{
					if (c > 0)
					{
						buff.Append(',');
					}
					buff.Append(GetIdChannel(c));
				}
				buff.Append(")");
				deviceSocket.sendCommand(buff.ToString());

				// Change trigger delay to match poller loop
				double trigDelay = this.PersistentData.getRawFloat("publicData.trigTimer");
				deviceSocket.sendCommand("TRIG:TIM " + NumberConvert.DoubleToString(trigDelay));

				for (c = 0; c < NumChannels; ++c)
				{
					this.SendChannelFunction(c);
					this.SendChannelScaling(c);
					this.SendChannelScalingEnabled(c);
				}
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}

			this.querySystemTime();

			this.startScan();
		}


		/// <summary>
		/// The poller thread must be running before sendDeviceSetup, because pause and unpause
		/// block until that thread acknowledges them. The device is registered and marked connected
		/// only after setup has finished.
		/// </summary>
		private void startup()
		{
			this.deviceSocket.senderOpen(true);

			ThreadEx thread2 = new ThreadEx(this.poller.run);
			thread2.Start();

			this.sendDeviceSetup();

			ServerDeviceManager.newDevice(this);
			DeviceManager.Local.AddDevice(this.deviceImpl);

			isConnected = true;
		}

		/// <summary>
		/// Runs once per connection because of the isConnected check; the poller thread calls it on
		/// timeout or IOException.
		/// </summary>
		private void Disconnect()
		{
			if (this.isConnected)
			{
				this.isConnected = false;
				DeviceManager.Local.RemoveDevice(this.deviceImpl);
				ServerDeviceManager.lostDevice(this);
				this.channelServer.close();
				this.Close();
			}
		}


		internal SCPIServerDevice.SCPIServerDeviceSocket DeviceSocket
		{
			get
			{
				return this.getDeviceSocket();
			}
		}

		internal DataSet getPublicData()
		{
			return this.PersistentData.getDataSet("publicData");
		}

		/// <summary>
		/// chIndex must lie in 0 to NumChannels - 1, since the array access is not checked here.
		/// </summary>
		protected override DataSet GetChannelData(int chIndex)
		{
			DataSet channel = this.channels[chIndex];
			return channel;
		}

		/// <summary>
		/// Linear search from channel ID to index, returning -1 when the ID is not configured;
		/// processDatablock then skips the history step for that reading.
		/// </summary>
		protected int GetChIndex(int idChannel)
		{
			for (int i = 0; i < this.channelIds.Count; ++i)
			{
				if (idChannel == this.channelIds[i])
				{
					return i;
				}
			}
			return -1;
		}


		/// <summary>
		/// Locks are kept on a stack so nested calls work. Each LockAllChannels must be paired with
		/// one UnlockAllChannels, which releases the most recent lock.
		/// </summary>
		protected void LockAllChannels()
		{
			this.channelLocks.Add(this.channelsData.Lock(1));
		}

		protected void UnlockAllChannels()
		{
			int n = this.channelLocks.Count;
			AcquiredLock lock2 = (AcquiredLock)this.channelLocks[n - 1];
			this.channelLocks.RemoveAt(n - 1);
			lock2.Unlock();
		}

		private void startScan()
		{
			this.poller.pause();
		  
			this.isScanning = true;
			this.scanInhibitCounter = 0;
			this.isScanPaused = false;

			Thread.Sleep(TimeSpan.FromMilliseconds(200));

			try
			{
				DataSet channels = this.PersistentData.getDataSet("publicData.channels");
				List<String> channelsToBeScanned = new List<String>();
				using (AcquiredLock channelsLock = channels.lockNonRecursive(1))
				{
					String[] keys = channels.getKeys();
					for (int i = 0; i < keys.Length; ++i)
					{
						DataSet channel = channels.getDataSet(keys[i]);
						bool scanSwitch = channel.getRawBoolean("scan");
						if (scanSwitch)
						{
							channelsToBeScanned.Add(keys[i]);
						}
					}
				}

				if (channelsToBeScanned.Count > 0)
				{
					StringBuilder sb = new StringBuilder();
					sb.Append("ROUT:SCAN (@");
					for (int i = 0; i < channelsToBeScanned.Count; ++i)
					{
						if (i > 0)
						{
							sb.Append(',');
						}
						sb.Append(channelsToBeScanned[i]);
					}
					sb.Append(')');
					this.deviceSocket.sendCommand(sb.ToString());

					this.deviceSocket.sendCommand("TRIG:COUNT INF");
					this.deviceSocket.sendCommand("TRIG:SOURCE TIMER");

					double trigTimer = this.PersistentData.getRawFloat("publicData.trigTimer");
					sb = new StringBuilder();
					sb.Append("TRIG:TIM ");
					NumberConvert.AppendDouble(sb, trigTimer);
					this.deviceSocket.sendCommand(sb.ToString());

					this.deviceSocket.sendCommand("FORM:READ:ALARM OFF");
					this.deviceSocket.sendCommand("FORM:READ:CHANNEL ON");
					this.deviceSocket.sendCommand("FORM:READ:TIME ON");
					this.deviceSocket.sendCommand("FORM:READ:UNIT OFF");
					this.deviceSocket.sendCommand("FORM:READ:TIME:TYPE RELATIVE");

					this.deviceSocket.sendCommand("INIT");

					lock (eventScanTimeReport)
					{
						this.pendingScanTimeReport = true;
					}
					this.deviceSocket.sendCommand("SYSTEM:TIME:SCAN?");

				}
				else
				{
					//when nothing to scan
					this.deviceSocket.sendCommand("ROUT:SCAN (@)");
				}
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
			this.poller.unpause();
		}


		/// <summary>
		/// Returns -1 for an index outside the channel list.
		/// </summary>
		protected override int GetChannelId(int chIndex)
		{
			if (chIndex < 0 || chIndex >= this.channelIds.Count)
			{
				return -1;
			}
			int ch = this.channelIds[chIndex];
			return ch;
		}

		internal int InternalGetChannelId(int chIndex)
		{
			return this.GetChannelId(chIndex);
		}


		/// <summary>
		/// Slots 0 to 2 map to publicData.slot1 to slot3; any other slot returns -1.
		/// </summary>
		internal int GetSlotModule(int slot)
		{
			if (slot < 0 || slot >= 3)
			{
				return -1;
			}
			String name = "publicData.slot" + (slot + 1);
			int module = this.PersistentData.getRawInteger(name);
			return module;
		}


		/**
		 * Must not be called by different threads. (Clients and poller loop)
		 */
		internal void PauseScan()
		{
			// Returns at once if already paused, so a series of Send calls aborts the scan only
			// once.
			if (this.isScanPaused)
			{
				return;
			}

			this.isScanPaused = true;
			this.poller.pause();

			// Wait for some time for scan report, ensuring that the device not will be aborted
			// immediately after it has started scanning (if the operation is sufficiently fast)
			try
			{
				// Waits up to 5000 ms for a pending scan start report; processResponse pulsing the
				// monitor ends the wait early.
				lock (this.eventScanTimeReport)
				{
					if (this.pendingScanTimeReport)
					{
						Monitor.Wait(this.eventScanTimeReport, 5000);
					}
				}
			}
			catch (ThreadInterruptedException e)
			{
				Unexpected.exception(e);
			}

			// ABORT is sent while the poller is paused, so no R? query is in flight at the same
			// time.
			this.deviceSocket.sendCommand("ABORT");

			// While this is nonzero the poller does not read the device, even after the unpause
			// below.
			scanInhibitCounter++;

			this.poller.unpause();			
		}

		/**
		 * Must not be called by different threads. (Clients and poller loop)
		 */
		internal void ResumeScan()
		{
			// Undoes only a pause made by PauseScan. The scan restarts once the inhibit counter
			// reaches zero, and only if scanning had been started before; a counter that would go
			// negative is reset to zero.
			if (!this.isScanPaused)
			{
				return;
			}
			else
			{
				this.isScanPaused = false;

				--this.scanInhibitCounter;

				if (this.scanInhibitCounter <= 0)
				{
					this.scanInhibitCounter = 0;
					if (this.isScanning)
					{
						this.startScan();
					}
				}
			}
		}


		/// <summary>
		/// Background loop that reads buffered readings about every 250 ms. Callers change its
		/// state only through pause and unpause, which set a flag, wake the loop and block until
		/// the loop acknowledges through ackEvent.
		/// </summary>
		private class DataPoller
		{
			private HP34970AServerDevice owner;

			/// <summary>
			/// Starts inhibited, so no reads happen until startScan unpauses it.
			/// </summary>
			private bool inhibit = true;
			private bool shouldTerminate;
			private bool waitingForAcknowledge;
			private EventSemaphore ackEvent = new EventSemaphore();

			private TickCount tickLastValidData;
			private int nAbsentResponses;


			internal DataPoller(HP34970AServerDevice owner)
			{
				this.owner = owner;
			}

			internal void pause()
			{
				lock (this)
				{
					this.inhibit = true;
					this.waitingForAcknowledge = true;

					Monitor.PulseAll(this);
				}

				// Wait for thread to acknowledge pause
				try
				{
					// Blocks until run sets ackEvent; an interruption ends the wait without an
					// acknowledgement.
					this.ackEvent.await();
				}
				catch (ThreadInterruptedException)
				{
				}
			}

			internal void unpause()
			{
				lock (this)
				{
					this.inhibit = false;
					this.waitingForAcknowledge = true;

					Monitor.PulseAll(this);
				}

				// Wait for thread to acknowledge unpause
				try
				{
					this.ackEvent.await();
				}
				catch (ThreadInterruptedException)
				{
				}
			}

			internal void run()
			{
				tickLastValidData = TickCount.Now;

				try
				{
					for (; ; )
					{
						//Wait for resume or for terminate
						lock (this)
						{
							// When a pause or unpause request is already waiting, the 250 ms wait
							// is skipped so the request is acknowledged at once.
							if (!this.waitingForAcknowledge)
							{
								Monitor.Wait(this, 250); // Poll for available data every 250 ms (4 Hz), should probably not be smaller than trigger delay
							}
							if (this.waitingForAcknowledge)
							{
								this.waitingForAcknowledge = false;
								this.ackEvent.Set();
								// After acknowledging, the loop starts over so the new inhibit
								// state is checked on the next pass.
								continue;
							}
							if (this.shouldTerminate)
							{
								break;
							}
							if (this.inhibit)
							{
								continue;
							}
						}

						//Continue with next loop if scan is aborted, wait for new buffer report
						if (this.owner.pendingScanTimeReport)
						{
							continue;
						}

						// Reads only while scanning and not inhibited by PauseScan; otherwise the
						// count of absent responses is reset.
						if (this.owner.isScanning && this.owner.scanInhibitCounter == 0)
						{
							SCPIServerDevice.SCPIServerDeviceSocket deviceSocket = this.owner.DeviceSocket;

							// R? returns a length-encoded block of stored readings;
							// verifyLengthEncodedResponse extracts the payload, which is then
							// checked for null or empty.
							String datablockString = deviceSocket.sendCommandAndAwaitAnswer("R?", 1000);
							String responseStr = SCPISocket.verifyLengthEncodedResponse(datablockString);
							if (responseStr != null && responseStr.Length > 0)
							{
								this.tickLastValidData = TickCount.Now;
								this.nAbsentResponses = 0;

								this.owner.processDatablock(responseStr);
							}
							else
							{
								bool terminate = false;
								if (datablockString == null || datablockString.Length == 0)
								{
									// In our testing, HP 34970A seems sometimes to abort it's scan. We must avoid
									// entering scanning again immediately (by processing the clients request), so that
									// the device don't abort a new scan immediately. It has alredy shown that the
									// device sometimes aborts scan instantly after it has started a new scan, especially
									// at very low polling frequencies. This problem also can occure when a single client
									// is connected.

									this.nAbsentResponses++;
									TimeSpan absTime = GaltaVan.Util.TickCount.Now - this.tickLastValidData;

									// Both limits must be reached: five empty answers 3 s after
									// the last data do not disconnect, and neither does a single
									// empty answer after 12 s.
									if (absTime >= HP34970AServerDevice.ResponseTimeout && this.nAbsentResponses >= ResponseCountout)
									{
										terminate = true;
									}
								}
								else
								{
									TimeSpan absTime = GaltaVan.Util.TickCount.Now - this.tickLastValidData;
									if (absTime >= HP34970AServerDevice.ReadoutTimeout)
									{
										// We have not got a single report telling us that the device has finished a new reading for
										// more than READOUT_TIMEOUT seconds.
										// It is propably wise to assume that the device is disconnected.
										// This should not happen as long as the sampling frequency is above 1/READOUT_TIMEOUT Hz
										terminate = true;
									}
								}

								if (!terminate)
								{
									continue;
								}
								else
								{
									// Setting ackEvent lastingly releases any caller blocked in
									// pause or unpause after the loop has ended.
									this.shouldTerminate = true;
									// Note, we use SetLasting, because exceptions might have given the acknowledge event back too soon
									this.ackEvent.SetLasting();
									this.owner.Disconnect();
									return;
								}
							}
						}
						else
						{
							this.nAbsentResponses = 0;
						}
					}
				}
				catch (ThreadInterruptedException)
				{
				}
				catch (IOException)
				{
					// An IOException from the socket ends the loop the same way a timeout does.
					this.shouldTerminate = true;
					this.ackEvent.SetLasting();
					this.owner.Disconnect();
				}
				catch (ThreadAbortException)
				{
				}
				catch (System.Exception e)
				{
					Unexpected.exception(e);
				}
			}
		}



		/// <summary>
		/// Any change under the channel data rebuilds the history tables and tells the device
		/// implementation that the history set has changed.
		/// </summary>
		private void ChannelsData_ValueChanged(Object source, ValueChangedEventArgs e)
		{

			this.UpdateHistoryTables();
			this.deviceImpl.ReportHistorySetChanged();
		}


		private static GregorianCalendar gregorianCalendar = new GregorianCalendar();

		/// <summary>
		/// Expects six delimited components: year, month, day, hour, minute and seconds; any other
		/// count returns NaN. The whole seconds go into the DateTime and the fraction is added
		/// afterwards, so 50.37 s becomes 50 s plus 0.37.
		/// </summary>
		protected double parseAbsoluteTime(String str)
		{
			String[] components = decomposeDelimetedString(str);
			if (components.Length != 6)
			{
				return System.Double.NaN;
			}
			int year = System.Int32.Parse(components[0]);
			int month = System.Int32.Parse(components[1]);
			int day = System.Int32.Parse(components[2]);
			int hour = System.Int32.Parse(components[3]);
			int minute = System.Int32.Parse(components[4]);
			double seconds = DoubleUtilities.parse(components[5]);
			int secondsInt = (int)Math.Floor(seconds);
			DateTime b = new DateTime(year, month, day, hour, minute, secondsInt, gregorianCalendar);
			double a = GaltaVan.Util.TimeConvert.LocalDateTimeToDouble(b);
			a += seconds - secondsInt;
			//returns local time 

			return a;
		}


		/// <summary>
		/// Acts only while a scan start report is pending. The parsed time, shifted by
		/// timeSystemCorrection when available, becomes timeScanStart; the flag is cleared and
		/// waiters in PauseScan are woken. An unparsable answer leaves the report pending, and all
		/// exceptions are swallowed.
		/// </summary>
		protected override void processResponse(String response)
		{
			//sample line:+2,"10-09-2003,15:31:50.37",(@101)
			try
			{
				lock (this.eventScanTimeReport)
				{
					if (this.pendingScanTimeReport)
					{
						double time = this.parseAbsoluteTime(response);
						if (System.Double.IsNaN(time))
						{
							return;
						}
						this.timeScanStart = time;

						//modify for transfered broken loops from WS to app
						if (this.hasTimeSystemCorrection)
						{
							this.timeScanStart += this.timeSystemCorrection;
						}
						this.pendingScanTimeReport = false;
						Monitor.PulseAll(this.eventScanTimeReport);
					}
				}
			}
			catch (System.Exception)
			{
			}
		}

		/// <summary>
		/// Fields come in triples of value, relative time stamp and channel ID, and a count not
		/// divisible by three drops the whole block. With timeScanStart 1000.0, a reading stamped
		/// 2.5 gets uniqueTime 1002.5, and timeRel is that value minus the base start time. Each
		/// reading goes to the channel server, and also to its channel's history appender when one
		/// exists. Any exception silently drops the rest of the block.
		/// </summary>
		private void processDatablock(String dataBlock)
		{
			try
			{
				String[] fields = decomposeDelimetedString(dataBlock);
				if (fields.Length % 3 != 0)
				{
					return;
				}

				int index = 0;

				int nBlocks = fields.Length / 3;
				for (int i = 0; i < nBlocks; ++i)
				{
					String dataS = fields[index++];
					String timeS = fields[index++];
					String chS = fields[index++];

					int ch = System.Int32.Parse(chS);

					double data = DoubleUtilities.parse(dataS);

					//time since trigger
					double time = DoubleUtilities.parse(timeS);

					//unique absolute time
					double uniqueTime = time + this.timeScanStart;

					//or time local since scan start
					double timeRel = uniqueTime - this.startTime.ToDouble();

					Console.WriteLine("Data ch: " + ch + " data: " + data + " time: " + time);
					this.channelServer.OnSampleRead(timeRel, ch, data);

					int idChannel = this.GetChIndex(ch);

					DelayedAppender[] appenders = this.historyAppenders;

					// Reads the array reference once, so the bounds check and the lookup use the
					// same array even if UpdateHistoryTables replaces it.
					if (idChannel >= 0 && idChannel < appenders.Length)
					{
						DelayedAppender appender = appenders[idChannel];
						if (appender != null)
						{
							appender.Append(AbsTime.FromDouble(uniqueTime), data, true);
						}
					}
				}
			}
			catch (System.Exception)
			{
			}
		}

		/// <summary>
		/// Called when the RPC server opens; keeps the client as the channel controller and then
		/// runs startup.
		/// </summary>
		private void onServerOpened(RPCServer server, RPCClient rpcClient)
		{
			this.channelRPC = (ChannelControllerRPC)(object)rpcClient;
			this.startup();
		}
	}
}
