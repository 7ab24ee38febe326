/*
 * An abstract base for HP34970-family multimeter devices that holds static catalogs of channel
 * functions, ranges and resolutions. GetRanges and GetResolutions choose among these catalogs by
 * the channel's function, ignoring the channel index. History tables are read from the device data
 * set under the "histories" prefix, and a dispatcher announces changes to that set. Subclasses
 * supply channel ids, slot modules and the list of history keys.
 */
using System;


using GaltaVan.LabAssistant.Devices;

using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34970a
{
	public abstract class HP34970Device : HPMultimeterDevice
	{
		/// <summary>
		/// Each function pairs a command-style key with a label, a quantity name and a unit. The
		/// two sense functions further down pass null for both quantity and unit.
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
		/// <summary>
		/// Holds 21 functions: every defined function except the two sense entries.
		/// </summary>
		private static ChannelFunction[] ALL_FUNCTIONS = new ChannelFunction[] { CF_DC_VOLT, CF_AC_VOLT, CF_DC_CURR, CF_AC_CURR, CF_RES, CF_FRES, CF_FREQ, CF_PER, CF_TEMP_TC_B, CF_TEMP_TC_E, CF_TEMP_TC_J, CF_TEMP_TC_K, CF_TEMP_TC_N, CF_TEMP_TC_R, CF_TEMP_TC_S, CF_TEMP_TC_T, CF_TEMP_THER_2252, CF_TEMP_THER_5000, CF_TEMP_THER_10000, CF_TEMP_RTD, CF_TEMP_FRTD };
		/// <summary>
		/// The same as ALL_FUNCTIONS without DC and AC current, leaving 19 entries.
		/// </summary>
		private static ChannelFunction[] ALL_FUNCTIONS_NO_CURRENT = new ChannelFunction[] { CF_DC_VOLT, CF_AC_VOLT, CF_RES, CF_FRES, CF_FREQ, CF_PER, CF_TEMP_TC_B, CF_TEMP_TC_E, CF_TEMP_TC_J, CF_TEMP_TC_K, CF_TEMP_TC_N, CF_TEMP_TC_R, CF_TEMP_TC_S, CF_TEMP_TC_T, CF_TEMP_THER_2252, CF_TEMP_THER_5000, CF_TEMP_THER_10000, CF_TEMP_RTD, CF_TEMP_FRTD };
		/// <summary>
		/// Also drops FRES and TEMP:FRTD, leaving 17 entries. The 4-wire variants are excluded
		/// because they need an extra channel pair for sensing.
		/// </summary>
		private static ChannelFunction[] ALL_FUNCTIONS_NO_CURRENT_OR_4W = new ChannelFunction[] { CF_DC_VOLT, CF_AC_VOLT, CF_RES, CF_FREQ, CF_PER, CF_TEMP_TC_B, CF_TEMP_TC_E, CF_TEMP_TC_J, CF_TEMP_TC_K, CF_TEMP_TC_N, CF_TEMP_TC_R, CF_TEMP_TC_S, CF_TEMP_TC_T, CF_TEMP_THER_2252, CF_TEMP_THER_5000, CF_TEMP_THER_10000, CF_TEMP_RTD };
		private static ChannelFunction[] CURRENT_FUNCTIONS = new ChannelFunction[] { CF_DC_CURR, CF_AC_CURR };
		/// <summary>
		/// The union of TC_TEMP_FUNCTIONS and NO_TC_TEMP_FUNCTIONS, in that order.
		/// </summary>
		private static ChannelFunction[] TEMP_FUNCTIONS = new ChannelFunction[] { CF_TEMP_TC_B, CF_TEMP_TC_E, CF_TEMP_TC_J, CF_TEMP_TC_K, CF_TEMP_TC_N, CF_TEMP_TC_R, CF_TEMP_TC_S, CF_TEMP_TC_T, CF_TEMP_THER_2252, CF_TEMP_THER_5000, CF_TEMP_THER_10000, CF_TEMP_RTD, CF_TEMP_FRTD };
		private static ChannelFunction[] TC_TEMP_FUNCTIONS = new ChannelFunction[] { CF_TEMP_TC_B, CF_TEMP_TC_E, CF_TEMP_TC_J, CF_TEMP_TC_K, CF_TEMP_TC_N, CF_TEMP_TC_R, CF_TEMP_TC_S, CF_TEMP_TC_T };
		private static ChannelFunction[] NO_TC_TEMP_FUNCTIONS = new ChannelFunction[] { CF_TEMP_THER_2252, CF_TEMP_THER_5000, CF_TEMP_THER_10000, CF_TEMP_RTD, CF_TEMP_FRTD };
		/// <summary>
		/// Used as the only choice when a function has no resolution list. Its value of 1 matches
		/// an entry in STD_RESOLUTIONS, but the name differs, so the two never compare equal.
		/// </summary>
		private static readonly ChannelResolution DEFAULT_RESOLUTION = new ChannelResolution(1, "Default");
		/// <summary>
		/// NaN marks "no fixed range". Each range list below starts with this entry, so index 0
		/// always means auto-ranging.
		/// </summary>
		private static readonly ChannelRange AUTO_RANGE = new ChannelRange(double.NaN, "Auto");
		private static ChannelRange[] DC_RANGES = new ChannelRange[] { AUTO_RANGE, new ChannelRange(300, "± 300 V"), new ChannelRange(100, "± 100 V"), new ChannelRange(10, "± 10 V"), new ChannelRange(1, "± 1 V"), new ChannelRange(0.1, "± 100 mV") };
		private static ChannelRange[] AC_RANGES = new ChannelRange[] { AUTO_RANGE, new ChannelRange(300, "300 V"), new ChannelRange(100, "100 V"), new ChannelRange(10, "10 V"), new ChannelRange(1, "1 V"), new ChannelRange(0.1, "100 mV") };
		/// <summary>
		/// Ordered from largest to smallest, from 1e8 down to 1e2 ohm, after the auto entry.
		/// </summary>
		private static ChannelRange[] RES_RANGES = new ChannelRange[] { AUTO_RANGE, new ChannelRange(1e8, "100 Mohm"), new ChannelRange(1e7, "10 Mohm"), new ChannelRange(1e6, "1 Mohm"), new ChannelRange(1e5, "100 kohm"), new ChannelRange(1e4, "10 kohm"), new ChannelRange(1e3, "1 kohm"), new ChannelRange(1e2, "100 ohm") };
		/// <summary>
		/// Sorted by ascending value, and the label's digits and bits grow with it. The 100 and 200
		/// entries share a label, so only their values tell them apart.
		/// </summary>
		private static ChannelResolution[] STD_RESOLUTIONS = new ChannelResolution[] { new ChannelResolution(0.02, "4½ digits, 15 bits"), new ChannelResolution(0.2, "5½ digits, 18 bits"), new ChannelResolution(1, "5½ digits, 20 bits"), new ChannelResolution(2, "6½ digits, 21 bits"), new ChannelResolution(10, "6½ digits, 24 bits"), new ChannelResolution(20, "6½ digits, 25 bits"), new ChannelResolution(100, "6½ digits, 26 bits"), new ChannelResolution(200, "6½ digits, 26 bits") };

		public override string IdDeviceType
		{
			get
			{
				// Uses typeof(HP34970Device) rather than GetType(), so every subclass reports this
				// same base-type id.
				return typeof(HP34970Device).ToString();
			}
		}

		public override DeviceCategory Category
		{
			get
			{
				return DeviceCategory.DC_HPMultimeter;
			}
		}

		private EventDispatcher historySetChanged = new EventDispatcher();

		protected HP34970Device(IHPMultimeterServerDevice serverDevice, DataSet hpData)
			: base(serverDevice, hpData)
		{
		}

		protected override DataSet PublicData
		{
			get
			{
				// Exposes only the "histories" subset of HPData as public data.
				return HPData.getDataSet("histories");
			}
		}

		public override bool IsMultiChannel
		{
			get
			{
				return true;
			}
		}

		public override ChannelRange[] GetRanges(int chIndex, ChannelFunction func)
		{
			// Matching goes by ChannelFunction.Equals, in order. For example, CF_FREQ and CF_PER
			// skip the DC check and receive AC_RANGES.
			if (func.Equals(CF_DC_VOLT))
				return DC_RANGES;
			if (func.Equals(CF_AC_VOLT) || func.Equals(CF_FREQ) || func.Equals(CF_PER))
				return AC_RANGES;
			if (func.Equals(CF_RES) || func.Equals(CF_FRES))
				return RES_RANGES;
			// Currents, temperatures and any unlisted function get a fresh one-element array
			// holding only AUTO_RANGE. A new array is built on every call.
			return new ChannelRange[] { AUTO_RANGE };
		}

		public override ChannelResolution[] GetResolutions(int chIndex, ChannelFunction func, ChannelRange range)
		{
			// The range argument is never consulted. AC voltage, AC current and all temperature
			// functions fall through to the default.
			if (func.Equals(CF_DC_VOLT) || func.Equals(CF_DC_CURR) || func.Equals(CF_RES) || func.Equals(CF_FRES) || func.Equals(CF_FREQ) || func.Equals(CF_PER))
				return STD_RESOLUTIONS;
			// A fresh array holding only DEFAULT_RESOLUTION, allocated on every call.
			return new ChannelResolution[] { DEFAULT_RESOLUTION };
		}

		public EventHandlerCollection HistorySetChanged
		{
         get
			{
				// Callers subscribe through this collection, and OnHistorySetChanged notifies
				// them.
				return historySetChanged.Collection;
			}
		}

		protected virtual void OnHistorySetChanged()
		{
			// Virtual, so subclasses can add behaviour, but they must call base to keep
			// subscribers notified.
			historySetChanged.Invoke(this, EventArgs.Empty);
		}

		public TableValue GetHistory(String historyName)
		{
			// The name is relative to the histories subset. A name X resolves to the table at
			// "histories.X" in HPData.
			TableValue historyTable = HPData.getTable("histories." + historyName);
			return historyTable;
		}

		public String GetHistoryLocalizedName(String historyName)
		{
			// Uses the same "histories." prefix as GetHistory, so pass the same short name.
			return HPData.getLocalizedName("histories." + historyName);
		}

		public bool HasValue(String path)
		{
			// Unlike GetHistory, the path is taken from the root of HPData with no prefix added.
			return HPData.exists(path);
		}

		public GaltaVan.DataSets.Value GetValue(String path)
		{
			// Also reads from the root of HPData, so the path must be the full one.
			return HPData.getValue(path);
		}

		/// <summary>
		/// Subclasses map a channel index to the device's own channel id.
		/// </summary>
		protected abstract int GetChannelId(int chIndex);

		protected abstract int GetSlotModule(int slot);

		/// <summary>
		/// Subclasses list the short names to pass to GetHistory and GetHistoryLocalizedName.
		/// </summary>
		public abstract String[] GetHistoryKeys();
	}
}
