/*
 * Shared description of a single-channel meter model. It reports a fixed category, no calibration
 * need and one channel, and it offers a static table of functions, ranges and resolutions that
 * ignores the channel index. Ranges depend only on the function, and resolutions depend only on
 * the function, never on the range. Published data comes from the "histories" subset of the device
 * data set. Concrete subclasses supply the remaining abstract members of HPMultimeterDevice, such
 * as GetChannelData and the setters.
 */
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34401a
{
	public abstract class HP34401Device : HPMultimeterDevice {
		protected HP34401Device(IHPMultimeterServerDevice serverDevice, DataSet hpData) : base(serverDevice, hpData) {}
		
		public override string IdDeviceType {
			get {
				// Uses the abstract base type, so every subclass reports the same type id.
				return typeof (HP34401Device).ToString ();
			}
		}
		
		public override DeviceCategory Category {
			get {
				return DeviceCategory.multimeter;
			}
		}
		
		public override CalibrationState CalibrationState {
			get {
				return CalibrationState.noCalibrationNeeded;
			}
		}
		
		public override SubDeviceInfoSummary DeviceInfoSummary {
			get {
				return null;
			}
		}
		
		protected override DataSet PublicData {
			get {
				return HPData.getDataSet ("histories");
			}
		}
		
		public override bool IsMultiChannel {
			get {
				return false;
			}
		}
		
		public override int NumChannels {
			get {
				return 1;
			}
		}
		
		public override ChannelFunction[] GetFunctions (int chIndex) {
			return ALL_FUNCTIONS;
		}

		public override ChannelRange[] GetRanges (int chIndex, ChannelFunction func) {
			// ChannelFunction has no == overload, so this compares references. Only the static CF_
			// instances below match; an equal but separate object, or null, falls through to the
			// Auto-only list.
			if (func == CF_DC_VOLT) {
				return DC_RANGES;
			} else if (func == CF_AC_VOLT 
				|| func == CF_FREQ 
				|| func == CF_PER) {
				return AC_RANGES;
			} else if (func == CF_RES
				|| func == CF_FRES) {
				return RES_RANGES;
			}
			// Reached for DC current, AC current, continuity, diode and null. For example,
			// CF_DC_CURR gets just Auto here but five entries from GetResolutions.
			return new ChannelRange[] {AUTO_RANGE};
		}
		
		public override ChannelResolution[] GetResolutions(int chIndex, ChannelFunction func, ChannelRange range) {
			if (func == CF_DC_VOLT
				|| func == CF_DC_CURR
				|| func == CF_RES
				|| func == CF_FRES
				|| func == CF_FREQ
				|| func == CF_PER) {
				return STD_RESOLUTIONS;
			}
			// AC voltage, AC current, continuity, diode and anything unmatched get only the single
			// default resolution.
			return new ChannelResolution[] {DEFAULT_RESOLUTION};
		}
		
		/// <summary>
		/// Static initializers run in textual order, so these must stay above ALL_FUNCTIONS.
		/// Likewise AUTO_RANGE must stay above the range arrays, or those arrays would hold nulls.
		/// </summary>
		private static readonly ChannelFunction CF_DC_VOLT = new ChannelFunction("VOLT:DC", "DC Voltage", "Voltage", "V");
		private static readonly ChannelFunction CF_AC_VOLT = new ChannelFunction("VOLT:AC", "AC Voltage", "Voltage", "V");
		private static readonly ChannelFunction CF_DC_CURR = new ChannelFunction("CURR:DC", "DC Current", "Current", "A");
		private static readonly ChannelFunction CF_AC_CURR = new ChannelFunction("CURR:AC", "AC Current", "Current", "A");
		private static readonly ChannelFunction CF_RES = new ChannelFunction("RES", "2 wire Resistance", "Resistance", "ohm");
		private static readonly ChannelFunction CF_FRES = new ChannelFunction("FRES", "4 wire Resistance", "Resistance", "ohm");
		private static readonly ChannelFunction CF_FREQ = new ChannelFunction ("FREQ", "Frequency", "Frequency", "Hz");
		private static readonly ChannelFunction CF_PER = new ChannelFunction ("PER", "Period", "Period", "s");
		private static readonly ChannelFunction CF_CONT = new ChannelFunction ("CONT", "Continuity", "Continuity", "");
		private static readonly ChannelFunction CF_DIOD = new ChannelFunction ("DIOD", "Diode", "Diode", "");
		
		private static ChannelFunction[] ALL_FUNCTIONS = {CF_DC_VOLT, CF_AC_VOLT, CF_DC_CURR, CF_AC_CURR, CF_RES, CF_FRES, CF_FREQ, CF_PER, CF_CONT, CF_DIOD};
		
		private static readonly ChannelResolution DEFAULT_RESOLUTION = new ChannelResolution (1, "Default");
		
		/// <summary>
		/// NaN marks automatic ranging. Because NaN never equals itself,
		/// HPMultimeterDevice.GetCurrentRange matches it with an explicit IsNaN check.
		/// </summary>
		private static readonly ChannelRange AUTO_RANGE = new ChannelRange (double.NaN, "Auto");
		
		/// <summary>
		/// Each list starts with Auto, then lists fixed ranges from largest to smallest. The DC
		/// labels carry ± and the AC ones do not.
		/// </summary>
		private static ChannelRange[] DC_RANGES = {AUTO_RANGE, new ChannelRange (300, "± 300 V"), new ChannelRange (100, "± 100 V"), new ChannelRange (10, "± 10 V"), new ChannelRange (1, "± 1 V"), new ChannelRange (0.1, "± 100 mV")};
		private static ChannelRange[] AC_RANGES = {AUTO_RANGE, new ChannelRange (300, "300 V"), new ChannelRange (100, "100 V"), new ChannelRange (10, "10 V"), new ChannelRange (1, "1 V"), new ChannelRange (0.1, "100 mV")};
		private static ChannelRange[] RES_RANGES = {AUTO_RANGE, new ChannelRange (100000000, "100 Mohm"), new ChannelRange (10000000, "10 Mohm"), new ChannelRange (1000000, "1 Mohm"), new ChannelRange (100000, "100 kohm"), new ChannelRange (10000, "10 kohm"), new ChannelRange (1000, "1 kohm"), new ChannelRange (100, "100 ohm")};
				
		private static ChannelResolution[] STD_RESOLUTIONS = {new ChannelResolution (0.02, "4½ digits, 15 bits"), new ChannelResolution (0.2, "5½ digits, 18 bits"), new ChannelResolution (1, "5½ digits, 20 bits"), new ChannelResolution (10, "6½ digits, 24 bits"), new ChannelResolution (100, "6½ digits, 26 bits")};
	}
}
