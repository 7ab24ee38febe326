/*
 * Builds a rich-text performance report for calorimeter signal channels from a results data set.
 * For each heat-flow channel it derives a gain from a calibration pulse, time constants from
 * exponential fits of the pulse decay, and drift, deviation and error from a straight-line fit to
 * the final baseline, then checks these against the channel's specifications. Construction goes
 * through Init, which may rewrite stored specs, caches sub-data-sets and the file version, and
 * indexes channels by device interface id; every later calculation reads those cached fields.
 * GenerateReport wraps header, input-file and results sections in a layout-driven ReportGenerator,
 * while GenerateSummaryRTF renders only the results section into a capturing destination. The file
 * version decides how time markers are read and which gain and time-constant routine runs.
 */
namespace GaltaVan.LabAssistant.Analysis.Performance
{
	using GaltaVan.LabAssistant.ANASVC;
	using GaltaVan.LabAssistant.Analysis;
	using GaltaVan.LabAssistant.Report;
	using GaltaVan.LabAssistant.Report.Generator;
	using GaltaVan.UI.RichTexts;
	using Tab = GaltaVan.UI.RichTexts.Tab;
	using GaltaVan.LabAssistant.DataSets;
	using GaltaVan.DataSets;
	using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
	using GaltaVan.LabAssistant.Results;
	using GaltaVan.Util;

	using GaltaVan.LabAssistant.Core;
	using System.Collections;
	using System;
	using System.Drawing;
	using GaltaVan.Util.StdMath;
	using System.Collections.Generic;
	using System.Text;
    using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;

	/// <summary>
	/// This class is used to create any report that use the sections to find events.
	/// </summary>
	public class PerformanceReportGenerator : ReportBuilder
	{
		#region Fields
		/// <summary>
		/// Number of table tab stops after the leading stop at 0; the static constructor spaces
		/// them 43 points apart from 65, giving stops at 65, 108, ... up to 65 + 7 * 43 = 366
		/// points.
		/// </summary>
		protected const int NumColumns = 8;
		/// <summary>
		/// Window width, in the same time units as the "time" column, for the moving average in
		/// CalculateStandardDeviation.
		/// </summary>
		protected const int WindowSize = 600;
		protected const float PerformanceReportDefaultTabPosition = 200f;
		/// <summary>
		/// Fractions of the peak decay amplitude used by CalculateTimeConstants_Ver3: with a peak
		/// of 80 the fit runs from the last sample still at or above 20 to the last still at or
		/// above 10.
		/// </summary>
		protected const double AmplitudeFitStart = 0.25;
		protected const double AmplitudeFitEnd = 0.125;

		// Markers for 3201 - XY
		private const int MARKER_GAIN_TEST_START_Ver1 = 0;
		/// <summary>
		/// Marker ids compared with each time marker's "markerId" by GetTimeOfEvent; from file
		/// version 2 onward ids 2 and 5 are returned 30 time units earlier than stored.
		/// </summary>
		private const int MARKER_GAIN_TEST_SAMPLE_Ver1 = 1;
		private const int MARKER_GAIN_TEST_END_Ver1 = 2;
		private const int MARKER_PULSE_B_START_Ver1 = 3;
		private const int MARKER_PULSE_B_END_Ver1 = 4;

		/// <summary>
		/// Inclusive thermostat temperature range, checked in GenerateResults, inside which the
		/// Specs column and the specification listing are printed.
		/// </summary>
		private const double MAX_SHOW_SPECS_TEMP = 41.0;
		private const double MIN_SHOW_SPECS_TEMP = 19.0;
		/// <summary>
		/// Peak-to-peak room temperature limit; the filtered delta must be strictly below it to
		/// count as in spec.
		/// </summary>
		private const double ROOM_TEMPERATURE_SPECS = 2.0;
		/// <summary>
		/// Numerator of the room temperature filter rate, which is divided by each sample step; a
		/// 1-unit step gives a rate of 0.08.
		/// </summary>
		private const double ROOM_TEMPERATURE_FILTER_VALUE = 0.08;

		/// <summary>
		/// Shared by all instances and set once by the static constructor; GenerateResultsTable
		/// copies the header format before changing its spacing so the shared one stays unchanged.
		/// </summary>
		protected static HeaderFormat hfPerformanceTable;
		protected static HeaderFormat hfPerformanceTableHeader;

		/// <summary>
		/// Destination that only keeps the string from its latest Print call, each call replacing
		/// the previous one; GenerateSummaryRTF reads RTFString after the results section has been
		/// generated into it.
		/// </summary>
		private class RTFSnooper : ReportBuilder.RTFDestination
		{
			private string rtfString;

			public void Print(string rtfString)
			{
				this.rtfString = rtfString;
			}

			public string RTFString
			{
				get { return rtfString; }
			}
		}

		/// <summary>
		/// Result of CalculateBaselineFit: slope per time unit of heat flow, residual standard
		/// deviation, and the combined error figure.
		/// </summary>
		private class BaselineFit
		{
			internal double slope;
			internal double stdDev;
			internal double error;

			internal BaselineFit(double slope, double stdDev, double error)
			{
				this.slope = slope;
				this.stdDev = stdDev;
				this.error = error;
			}
		}

		/// <summary>
		/// Target of GetCalorimeterType, which combines the raw "calorimeterType" integer with a
		/// device family match on devInfo text; _unknown covers unmatched families and unlisted
		/// integers.
		/// </summary>
		public enum CalType
		{
			_unknown = -1,
			_3201_Nano = 0,
			_3220_20ml = 1,
			_Macrocalorimeter = 2,
			_3206_Ampoule = 10,
			_3210_FlowThrough = 11,
			_3211_FlowMix = 12,
			_3226_20ml = 13,
			_TAMAir_20ml = 20,
			_TAMAir_100ml = 21
		}

		/// <summary>
		/// Picks the channelInfo field names: A reads "checkGainPower" and "checkGainDuration", B
		/// reads "checkGainBPower" and "checkGainBDuration".
		/// </summary>
		private enum Side
		{
			A = 0,
			B = 1
		}


		/// <summary>
		/// Time constants as -1/k of the exponential fits; tau_B is NaN in the version 2 and 3
		/// paths when no B-pulse fit is made.
		/// </summary>
		private class TimeConstantFits
		{
			internal double tau_A;
			internal double tau_B;

			internal TimeConstantFits(double tau_A, double tau_B)
			{
				this.tau_A = tau_A;
				this.tau_B = tau_B;
			}
		}

		/// <summary>
		/// Slope and residual standard deviation of the Pt temperature over the final baseline
		/// window, from CalculateThermostatFit.
		/// </summary>
		private class ThermostatFit
		{
			internal double slope;
			internal double stdDev;

			internal ThermostatFit(double slope, double stdDev)
			{
				this.slope = slope;
				this.stdDev = stdDev;
			}
		}
		#endregion

		/// <summary>
		/// Set only by the public constructor; the private constructor leaves it null, so paths
		/// that start there must not reach GenerateInputFileData.
		/// </summary>
		ResultsDocument resultsDocument;
		DataSet _resultsData;
		DataSet _experimentInfo;
		DataSet _devicesData;
		DataSet _dataSeries;
		/// <summary>
		/// Time markers read once from dataSeries; every event lookup in this class searches this
		/// vector.
		/// </summary>
		VectorValue _timeMarkers;
		/// <summary>
		/// Defaults to 1 when experimentInfo has no "version"; 2 and above switch gain and
		/// time-constant methods and the 30-unit marker shift, 3 and above allow the B-pulse
		/// columns.
		/// </summary>
		int _fileVersion;
		/// <summary>
		/// Maps each channel's deviceInterfaceId to its index in general.channelInfo; filled once
		/// by IndexDeviceInterfaceIds and read by GetChannelInfo.
		/// </summary>
		Hashtable _deviceInterfaceHash = new Hashtable();

		#region Constructor
		/// <summary>
		/// Constructs a PerformanceReportGenerator
		/// </summary>
		/// <param name="resultsDocument">The document with the Analysis data</param>
		public PerformanceReportGenerator(ResultsDocument resultsDocument)
		{
			this.resultsDocument = resultsDocument;
			DataSet resultsData = resultsDocument.RootData;
			// Init needs the root data set; resultsDocument is assigned first so the report paths
			// can use the file name later.
			Init(resultsData);
		}

		/// <summary>
		/// Used by GenerateSummaryRTF to work from a bare data set with no document or file.
		/// </summary>
		private PerformanceReportGenerator(DataSet resultsData)
		{
			Init(resultsData);
		}
		#endregion

		#region Static

		/// <summary>
		/// Builds the two shared table formats: body rows use non-bold 10 pt Times New Roman with
		/// no paragraph spacing, and the header variant is a bold clone with 6 points before each
		/// paragraph.
		/// </summary>
		static PerformanceReportGenerator()
		{
			//
			//Definitions formating the ouput for longs
			//
			float tabPosition = 65.0f;
			float distTabs = 43.0f;
			CharFormat cfContent = new CharFormat(new Font("Times New Roman", 10.0f, GraphicsUnit.Point));
			cfContent.Bold = false;
			ParagraphFormat pfTable = RichTextCore.DefaultParagraphFormat;
			Tab[] tabsTable = new Tab[NumColumns + 1];
			tabsTable[0] = new Tab(0.0f, Justification.Left);
			for (int i = 0; i < NumColumns; i++)
			{
				// Tab i+1 sits at 65 + i * 43, so i = 0 gives 65 and i = 1 gives 108; tab 0 keeps
				// the channel name at the margin.
				tabsTable[i + 1] = new Tab(tabPosition + i * distTabs, Justification.Left);
			}
			pfTable.Tabs = new Tabs(tabsTable, tabsTable.Length);
			pfTable.KeepWithNext = false;
			pfTable.SpaceBefore = 0.0f;
			pfTable.SpaceAfter = 0.0f;
			hfPerformanceTable = new HeaderFormat(cfContent, pfTable); //Zero spacing for after
			// The char and paragraph formats are cloned so that setting Bold and SpaceBefore on
			// the header does not alter the body format.
			hfPerformanceTableHeader = new HeaderFormat((CharFormat)cfContent.Clone(), (ParagraphFormat)pfTable.Clone());
			hfPerformanceTableHeader.charFormat.Bold = true;
			hfPerformanceTableHeader.paragraphFormat.SpaceBefore = 6.0f; //Non-zero spacing for before
		}

		/// <summary>
		/// Builds a hanging-indent format: the left indent equals tabPosition and the first line is
		/// pulled back by the same amount, so a label starts at the margin and wrapped text lines
		/// up with the value column.
		/// </summary>
		private static HeaderFormat CreateFormatNormal(float tabPosition, Tab[] tabs)
		{
			ParagraphFormat pfResults = RichTextCore.DefaultParagraphFormat;
			pfResults.Tabs = new Tabs(tabs, tabs.Length);
			pfResults.KeepWithNext = false;
			pfResults.SpaceBefore = 0.0f;
			pfResults.SpaceAfter = 0.0f;
			pfResults.LeftIndent = tabPosition;
			pfResults.FirstLineLeftIndent = -tabPosition;
			HeaderFormat hfResults = new HeaderFormat(cfNormal, pfResults);
			return hfResults;
		}
		#endregion

		private void Init(DataSet resultsData)
		{
			_resultsData = resultsData;
			// Runs first so that any spec values it rewrites in channelInfo are the ones
			// GetChannelSpecs reads later.
			validateChannelSpecs();

			_experimentInfo = _resultsData.getDataSet("experimentInfo");
			// "devices" is optional; _devicesData stays null without it, which GetChannelName
			// checks before looking up serial numbers.
			if (_resultsData.exists("devices"))
			{
				_devicesData = _resultsData.getDataSet("devices");
			}
			_dataSeries = _resultsData.getDataSet("dataSeries");
			_timeMarkers = _dataSeries.getVector("timeMarkers");

			_fileVersion = 1;
			if (_experimentInfo.exists("version"))
			{
				_fileVersion = _experimentInfo.getRawInteger("version");
			}

			// Must run after _experimentInfo is set, since it reads general.channelInfo from it.
			IndexDeviceInterfaceIds();
		}

        /// <summary>
        /// update simultec mini calorimeter imported data set
        /// </summary>
        private void validateChannelSpecs()
        {
            // Replaces stored balanced and unbalanced drift, deviation and error in each channel's
            // specs with values from MultiCalorimeterInterface.GetCalorimeterSpecs, but only when
            // devInfo text matches the device family checked below and both type fields exist.
            if (!_resultsData.exists("experimentInfo.general.channelInfo"))
                return;

            if (!_resultsData.exists("devices"))
                return;

            DataSet devices = _resultsData.getDataSet("devices");

            VectorValue channelInfo = _resultsData.getVector("experimentInfo.general.channelInfo");
            for (int i = 0; i < channelInfo.Count; i++)
            {
                DataSet s = (DataSet)channelInfo[i];

                CalorimeterSpecs balancedSpecs = null;
                CalorimeterSpecs unbalancedSpecs = null;

                // Returning here ends the whole pass, so channels after one without a
                // deviceInterfaceId are not checked; the break and return below likewise stop all
                // remaining channels.
                if (!s.exists("deviceInterfaceId"))
                    return;

                string deviceInterfaceId = s.getString("deviceInterfaceId");
                DataSet dev = devices.getDataSet(deviceInterfaceId);

                if (!dev.exists("devInfo.calorimeterType"))
                    break;

                if (!dev.exists("devInfo.referenceType"))
                    return;

                DataSet devInfo = dev.getDataSet("devInfo");

                // Matches the lower-cased text of the whole devInfo data set, so the family string
                // counts wherever it appears in that text.
                bool isSimultec = devInfo.ToString().ToLower().Contains("tam3minicalorimeter");

                CInteger calType = devInfo.getInteger("calorimeterType");
                CInteger refType = devInfo.getInteger("referenceType");

                DataSet specsBalanced = null;
                DataSet specsUnbalanced = null;

                // Stored specs are used only when all three values exist and read as non-null;
                // otherwise no comparison or rewrite happens for that mode.
                if (s.exists("specs.balanced.drift") && s.exists("specs.balanced.deviation") &&
                    s.exists("specs.balanced.error"))
                {
                    specsBalanced = s.getDataSet("specs.balanced");
                    CDouble drift = specsBalanced.getFloat("drift");
                    CDouble deviation = specsBalanced.getFloat("deviation");
                    CDouble error = specsBalanced.getFloat("error");

                    if (drift != null && deviation != null && error != null)
                    {
                        balancedSpecs = new CalorimeterSpecs(drift.doubleValue(),
                                                             deviation.doubleValue(),
                                                             error.doubleValue());
                    }
                }

                if (s.exists("specs.unbalanced.drift") && s.exists("specs.unbalanced.deviation") &&
                    s.exists("specs.unbalanced.error"))
                {
                    specsUnbalanced = s.getDataSet("specs.unbalanced");
                    CDouble drift = specsUnbalanced.getFloat("drift");
                    CDouble deviation = specsUnbalanced.getFloat("deviation");
                    CDouble error = specsUnbalanced.getFloat("error");

                    if (drift != null && deviation != null && error != null)
                    {
                        unbalancedSpecs = new CalorimeterSpecs(drift.doubleValue(),
                                                               deviation.doubleValue(),
                                                               error.doubleValue());
                    }
                }

                // The raw integers are cast to the MultiCal enums; the last argument is true for
                // the balanced specs here and false for the unbalanced lookup below.
                if (calType != null && refType != null && isSimultec)
                {
                    CalorimeterSpecs currentSpecs = MultiCalorimeterInterface.GetCalorimeterSpecs(
                        (MultiCalCalorimeterType)calType.intValue(), (MultiCalReferenceType)refType.intValue(), true);

                    if (currentSpecs != null && balancedSpecs != null && specsBalanced != null)
                    {
                        // Only values that differ are written, straight into the channel's specs
                        // data set that GetChannelSpecs later parses.
                        if (balancedSpecs.Drift != currentSpecs.Drift)
                        {
                            specsBalanced.setFloat("drift", currentSpecs.Drift);
                        }
                        if (balancedSpecs.Deviation != currentSpecs.Deviation)
                        {
                            specsBalanced.setFloat("deviation", currentSpecs.Deviation);
                        }
                        if (balancedSpecs.Error != currentSpecs.Error)
                        {
                            specsBalanced.setFloat("error", currentSpecs.Error);
                        }
                    }

                    currentSpecs = MultiCalorimeterInterface.GetCalorimeterSpecs(
                        (MultiCalCalorimeterType)calType.intValue(), (MultiCalReferenceType)refType.intValue(), false);

                    if (currentSpecs != null && unbalancedSpecs != null && specsUnbalanced != null)
                    {
                        if (unbalancedSpecs.Drift != currentSpecs.Drift)
                        {
                            specsUnbalanced.setFloat("drift", currentSpecs.Drift);
                        }
                        if (unbalancedSpecs.Deviation != currentSpecs.Deviation)
                        {
                            specsUnbalanced.setFloat("deviation", currentSpecs.Deviation);
                        }
                        if (unbalancedSpecs.Error != currentSpecs.Error)
                        {
                            specsUnbalanced.setFloat("error", currentSpecs.Error);
                        }
                    }
                }
            }
        }

		/// <summary>
		/// Reads the report layout from Performance\Performance.lot under the internal data folder,
		/// expecting the given header string, and returns its "layout" data set; I/O failures reach
		/// GenerateReport's IOException handler.
		/// </summary>
		private DataSet GetReportLayout()
		{
			string internalDataFolder = LabAssistantSettings.InternalApplicationDataFolder;
			HeadedValue hvReport =
				HeadedValue.readHeadedValue(internalDataFolder + "\\Performance\\Performance.lot", "Lab Assistant Report Layout").HeadedValue;
			DataSet rootData = hvReport.Value;
			DataSet ds_layout = rootData.getDataSet("layout");
			return ds_layout;
		}

		/// <summary>
		/// Stores each channel's list index under its deviceInterfaceId; Hashtable.Add throws on a
		/// repeated id, so two channels sharing an interface id stop construction.
		/// </summary>
		private void IndexDeviceInterfaceIds()
		{
			VectorValue vector = _experimentInfo.getVector("general.channelInfo");
			for (int i = 0; i < vector.Count; i++)
			{
				DataSet chData = (DataSet)vector[i];
				string deviceInterfaceId = chData.getString("deviceInterfaceId");
				_deviceInterfaceHash.Add(deviceInterfaceId, i);
			}
		}

		private void GenerateHeader(RTFDestination dest)
		{
			// Heading text comes from resources for the first line and is fixed for the second.
			BeginText(dest);
			PrintHeader(LabAssistantResources.GetDefaultString("labAssistantAnalysisReport"), ReportBuilder.hfHeader2, false);
			VerticalTab();
			PrintHeader("General Performance", ReportBuilder.hfName);
			EndText();
		}

		private void GenerateInputFileData(ResultsDocument results,
			RTFDestination dest)
		{
			BeginText(dest);
			PrintHeader(LabAssistantResources.GetDefaultString("vr_inputFile"), ReportBuilder.hfHeader2);
			rtfRange.ParagraphFormat = ReportBuilder.pfNormal;
			rtfRange.CharFormat = ReportBuilder.cfNormal;
			String file = results.File.FullName;
			// The path is printed bold italic and the plain format is restored before EndLine so
			// the following Operator field is not styled.
			Print("Results file path:\t");
			CharFormat cf = new CharFormat(ReportBuilder.cfNormal);
			cf.Italic = true;
			cf.Bold = true;
			rtfRange.CharFormat = cf;
			Print(file);
			rtfRange.CharFormat = ReportBuilder.cfNormal;
			EndLine();

			DataSet rootData = results.RootData;

			String operatorName = rootData.getString("experimentInfo.administrative.operator");
			OutputField("Operator", operatorName);

			EndText();
		}

		/// <summary>
		/// Linear scan under a read lock; the first marker whose "markerId" equals id is returned,
		/// and null when none matches.
		/// </summary>
		internal static DataSet GetTimeMarker(int id, VectorValue timeMarkers)
		{
			using (timeMarkers.Lock(LockType.READ))
			{
				for ( int i=0; i<timeMarkers.Count; i++ )
				{
					DataSet timeMarkerRoot = (DataSet)timeMarkers[i];
					if (timeMarkerRoot.getRawInteger("markerId") == id)
					{
						return timeMarkerRoot;
					}
				}
			}
			return null;
		}

		private bool HasEvent(int idEvent, VectorValue timeMarkers)
		{
			DataSet timeMarkerRoot = GetTimeMarker(idEvent, timeMarkers);
			return timeMarkerRoot != null;
		}

		/// <summary>
		/// Throws when the marker is missing, so callers with optional events test HasEvent first.
		/// </summary>
		internal double GetTimeOfEvent(int idEvent, VectorValue timeMarkers)
		{
			DataSet timeMarkerRoot = GetTimeMarker(idEvent, timeMarkers);
			if (timeMarkerRoot != null)
			{
				double t = timeMarkerRoot.getRawTime("time");
				// For version 2 files, ids 2 and 5 move 30 earlier: a stored time of 1000 for id 2
				// comes back as 970, which shortens the version 2 gain integral and the B-pulse
				// range.
				if (_fileVersion >= 2)
					// Adjust events post goo() [post 2008-03-11] so that they take place after flowToBal and IR (i.e., after goo).
				{
					if (idEvent == 2) t -= 30;
					if (idEvent == 5) t -= 30;
				}
				return t;
			}
			else
			{
				throw new CalculationFailedException("Could not find event: " + idEvent);
			}
		}

		/// <summary>
		/// count is a zero-based occurrence among sections of the given type: count 1 returns the
		/// second matching section, and null when fewer exist.
		/// </summary>
		internal static TableSection GetSection(SectionType type, int count, TableSectionsValue tsv)
		{
			using (tsv.Lock(LockType.READ))
			{
				int numSections = tsv.getNumSections();
				for (int i = 0; i < numSections; i++)
				{
					TableSection tableSection = tsv.Get(i);
					if (tableSection.getType() == type)
					{
						if (count == 0) return tableSection;
						count--;
					}
				}
			}
			return null;
		}


		internal static TableSection GetSection(SectionType type, int count, TableValue table)
		{
			// Fetches the table's sections value with the false flag and throws when there is
			// none, instead of returning null.
			TableSectionsValue tsv = GaltaVan.LabAssistant.DataSets.TableSectionsValue.getSectionsFromTable(table,false);
			if (tsv == null)
			{
				throw new CalculationFailedException("TableValue had no TableSectionsValue");
			}
			return GetSection(type, count, tsv);
		}

		/// <summary>
		/// Strips SIGNAL_PREFIX from a signal key: a key made of the prefix followed by "abc" gives
		/// "abc", which is then used as the deviceInterfaceId and as the key into "devices".
		/// </summary>
		string GetCalorimeterKey(string signalKey)
		{
			if (!signalKey.StartsWith(GaltaVan.LabAssistant.Core.LabAssistantSettings.SIGNAL_PREFIX))
			{
				throw new CalculationFailedException(String.Format("Key must start with \"{0}\"",
					GaltaVan.LabAssistant.Core.LabAssistantSettings.SIGNAL_PREFIX));
			}
			int offset = GaltaVan.LabAssistant.Core.LabAssistantSettings.SIGNAL_PREFIX.Length;
			string calKey = signalKey.Substring(offset, signalKey.Length - offset);
			return calKey;
		}

		private DataSet GetChannelInfo(string key)
		{
			string calKey = GetCalorimeterKey(key);
			// A missing id gives null from the Hashtable, so every per-channel getter built on
			// this method throws CalculationFailedException for an unknown channel.
			object ref_i = _deviceInterfaceHash[calKey];
			if (ref_i == null)
			{
				throw new CalculationFailedException("Unknown idDeviceInterface");
			}
			int i = (int)ref_i;

			VectorValue vector = _experimentInfo.getVector("general.channelInfo");
			return (DataSet)vector[i];
		}

		private bool GetChannelIsBalanced(string key)
		{
			DataSet channelInfo = GetChannelInfo(key);
			return channelInfo.getRawBoolean("balanced");
		}

		private double GetChannelRefPower(string key, Side side)
		{
			DataSet channelInfo = GetChannelInfo(key);
			// Side B reads the B-pulse power field; the value is the reference heat power used to
			// normalise gain.
			string check = (side == Side.B) ? "checkGainBPower" : "checkGainPower";
			return channelInfo.getRawFloat(check);
		}

		private double GetChannelPulseDuration(string key, Side side)
		{
			DataSet channelInfo = GetChannelInfo(key);
			string check = (side == Side.B) ? "checkGainBDuration" : "checkGainDuration";
			return channelInfo.getRawFloat(check);
		}

		private double GetChannelRefEnergy(string key, Side side)
		{
			// This first lookup only confirms the key resolves before the two field reads; energy
			// is power times duration, so 2 over 50 gives 100.
			GetChannelInfo(key);
			double power = GetChannelRefPower(key, side);
			double duration = GetChannelPulseDuration(key, side);
			return power * duration;
		}

		private static CalorimeterSpecs ParseSpecs(DataSet specs)
		{
			// Fields are passed to CalorimeterSpecs in drift, deviation, error order, the same
			// order as the fallbacks in GetChannelSpecs.
			double drift = specs.getRawFloat("drift");
			double deviation = specs.getRawFloat("deviation");
			double error = specs.getRawFloat("error");
			CalorimeterSpecs calorimeterSpecs =
				new CalorimeterSpecs(drift, deviation, error);
			return calorimeterSpecs;
		}

		/// <summary>
		/// Uses the "balanced" or "unbalanced" subset of the channel's specs according to its
		/// balanced flag; when that subset or "specs" is missing, fixed defaults apply, sharing
		/// drift 2.0e-7 and differing in deviation and error.
		/// </summary>
		private CalorimeterSpecs GetChannelSpecs(string key)
		{
			DataSet channelInfo = GetChannelInfo(key);
			bool balanced = GetChannelIsBalanced(key);

			if (channelInfo.exists("specs"))
			{
				DataSet ds_specs = channelInfo.getDataSet("specs");
				string specsKey = balanced ? "balanced" : "unbalanced";
				if (ds_specs.exists(specsKey))
				{
					DataSet ds = ds_specs.getDataSet(specsKey);
					return ParseSpecs(ds);
				}
			}
			if (balanced)
			{
				return new CalorimeterSpecs(2.0e-7, 2.0e-7, 2.25e-7);
			}
			else
			{
				return new CalorimeterSpecs(2.0e-7, 4.0e-7, 4.5e-7);
			}
		}

		/// <summary>
		/// Appends " #" and a serial number to the channel name, preferring "snCal" over "sn"; name
		/// "Ch 1" with serial 42 gives "Ch 1 #42", and with no devices data or serial the name is
		/// unchanged.
		/// </summary>
		private string GetChannelName(string key)
		{
			DataSet channelInfo = GetChannelInfo(key);

			string name = channelInfo.getString("name");

			IntEx sn = IntEx.Undefined;
			string calKey = GetCalorimeterKey(key);
			if (_devicesData != null && _devicesData.exists(calKey))
			{
				DataSet calibrationDataRoot = _devicesData.getDataSet(calKey);
				DataSet devInfo = calibrationDataRoot.getDataSet("devInfo");
				if (devInfo.exists("snCal")) // If calibration was performed, use it; it is more recent than the production SN.
				{
					sn = devInfo.GetIntEx("snCal");
				}
				else if (devInfo.exists("sn"))
				{
					sn = devInfo.GetIntEx("sn");
				}
			}
			if (sn.Valid)
			{
				name += " #" + sn.Value;
			}
			return name;
		}

		/// <summary>
		/// Returns null when any lookup fails or throws, and _unknown when devInfo text matches
		/// none of the three device families.
		/// </summary>
		private CalType? GetCalorimeterType(string key)
		{
			int calTypeValue = -1;
			bool isCal3201 = false;
			bool isSimultec = false;
			bool isTAMAir = false;            
			try
			{
				DataSet channelInfo = GetChannelInfo(key);
				if (channelInfo == null)
					return null;
				string deviceInterfaceId = channelInfo.getString("deviceInterfaceId");
				if (deviceInterfaceId == "")
					return null;

				DataSet devices = _resultsData.getDataSet("devices");
				if (devices == null)
					return null;

				DataSet dev = devices.getDataSet(deviceInterfaceId);
				if (dev == null)
					return null;

				DataSet devInfo = dev.getDataSet("devInfo");
				if (devInfo == null)
					return null;

				isCal3201 = devInfo.ToString().ToLower().Contains("tam3nanocalorimeter");
				isSimultec = devInfo.ToString().ToLower().Contains("tam3minicalorimeter");
				isTAMAir = devInfo.ToString().ToLower().Contains("tamaircalorimeter");                

				//for TAMAir need this change for backwards compaibility
				if (isTAMAir)
				{
					// For this family a missing or unreadable "calorimeterType" counts as 0
					// instead of making the whole lookup fail.
					try
					{
						calTypeValue = devInfo.getRawInteger("calorimeterType");
					}
					catch (Exception)
					{
						calTypeValue = 0;
					}
				}
				else
				{
					calTypeValue = devInfo.getRawInteger("calorimeterType");
				}
			}
			catch (Exception)
			{
				return null;
			}

			if (!isCal3201 && !isSimultec && !isTAMAir)
				return CalType._unknown;
			
			// Families are tested in the order written within each case: value 0 with the flag set
			// at isSimultec gives _3206_Ampoule; value 2 gives _3211_FlowMix only for that family
			// and _Macrocalorimeter for the others; value 3 gives _3226_20ml for any matched
			// family.
			switch (calTypeValue)
			{
				case 0:
					if (isSimultec)
						return CalType._3206_Ampoule;
					else if (isCal3201)
						return CalType._3201_Nano;
					else if (isTAMAir)
						return CalType._TAMAir_20ml;
					else
						return CalType._unknown;
				case 1:
					if (isSimultec)
						return CalType._3210_FlowThrough;
					else if (isCal3201)
						return CalType._3220_20ml;
					else if (isTAMAir)
						return CalType._TAMAir_100ml;
					else
						return CalType._unknown;
				case 2:
					return isSimultec ? CalType._3211_FlowMix : CalType._Macrocalorimeter;
				case 3:
					return CalType._3226_20ml;
				default:
					return CalType._unknown;
			}
			
		}

		/// <summary>
		/// Gain is the mean heat flow between markers 1 and 2 divided by the reference power: a
		/// mean of 0.99 against a power of 1.0 gives 0.99, printed as -1.00 %.
		/// </summary>
		private double CalculateVerGain_Ver1(TableValue table, string key)
		{
			double Gain;
			double time_Start = GetTimeOfEvent(MARKER_GAIN_TEST_SAMPLE_Ver1, _timeMarkers);
			double time_End = GetTimeOfEvent(MARKER_GAIN_TEST_END_Ver1, _timeMarkers);
			Integrator integrator = new Integrator(table, "heatFlow", "time");
			double meanHeatFlow = integrator.calculateAverage(time_Start, time_End);
			double refHeatFlow = GetChannelRefPower(key, Side.A);
			Gain = (meanHeatFlow / refHeatFlow);
			return Gain;
		}

		/// <summary>
		/// Moves the start back to the sample time findLastLower returns for the marker time, when
		/// it finds one, so a sample stored just below the marker time is not left out of the
		/// range; the end time is used as given.
		/// </summary>
		private Range GetRange(TableValue table, int indexMarkerStart, int indexMarkerEnd)
		{
			double time_Start = GetTimeOfEvent(indexMarkerStart, _timeMarkers);
			double time_End = GetTimeOfEvent(indexMarkerEnd, _timeMarkers);
			using (table.lockNonRecursive(LockType.READ))
			{
				IDoubleVector xv = table.getTimeColumn("time");
				IncrementalVectorScanner scanner = new IncrementalVectorScanner(xv);
				int index = scanner.findLastLower(time_Start);
				if (index >= 0)
				{
					// Find earlier x-values that equal time_Start due to double imprecision.
					time_Start = xv[index];
				}
			}
			return new Range(time_Start, time_End);
		}

		private double CalculateVerGain_Ver2(TableValue table, string key)
		{
			// In version 2, the first time marker is the start of the heat pulse.
			// In version 1, the first time marker is the end of the heat pulse.
			Range range = GetRange(table, MARKER_GAIN_TEST_START_Ver1, MARKER_GAIN_TEST_END_Ver1);
			
			Integrator integrator = new Integrator(table, "heatFlow", "time");
			// Integral of heat flow over the pulse range; dividing by the reference energy gives
			// gain, so 0.101 over 0.1 gives 1.01, printed as 1.00 %.
			double integral = integrator.integrate( range.From, range.To);

			double refEnergy = GetChannelRefEnergy(key, Side.A);
			double gain2 = integral / refEnergy;

			return gain2;
		}

		private double CalculateVerGain(TableValue table, string key)
		{
			if (_fileVersion >= 2)
			{
				return CalculateVerGain_Ver2(table, key);
			}
			else
			{
				return CalculateVerGain_Ver1(table, key);
			}
		}

		private double CalculateVerGainB_Ver3(TableValue table, string key)
		{
            // Runs from marker 3 to marker 5; for version 2 files marker 5 is already 30 earlier
            // through GetTimeOfEvent.
            Range range = GetRange(table, MARKER_PULSE_B_START_Ver1, 5);

            Integrator integrator = new Integrator(table, "heatFlow", "time");
            // Negated so that a B pulse showing as negative heat flow yields a positive gain near
            // 1.
            double integral = -integrator.integrate(range.From, range.To);

			double refEnergy = GetChannelRefEnergy(key, Side.B);
            double ver3 = integral / refEnergy;
            
            return ver3;
		}

		/// <summary>
		/// Returns the last BASELINE section in table order and throws when the table has none;
		/// baseline fits and the thermostat fit both use its window.
		/// </summary>
		private TableSection FindFinalBaseline(TableValue table)
		{
			TableSectionsValue tsv = TableSectionsValue.getSectionsFromTable(table,false);
			{
				int indexOfLast = -1;
				for (int i = 0; i < tsv.getNumSections(); i++)
				{
					TableSection tableSection = tsv.Get(i);
					if (tableSection.getType() == SectionType.BASELINE)
					{
						indexOfLast = i;
					}
				}
				if (indexOfLast < 0)
				{
					throw new CalculationFailedException("No baseline");
				}
				TableSection finalSection = tsv.Get(indexOfLast);
				return finalSection;
			}
		}

		/// <summary>
		/// Least-squares line over samples with xStart &lt;= t &lt;= xEnd, using rows [1, t -
		/// xStart], so vector[0] is the value at xStart and vector[1] the slope; callers treat a
		/// null result as too little data.
		/// </summary>
		private LeastSquareFitter.RatedFit Fit(IDoubleVector xVec, IDoubleVector yVec, double xStart, double xEnd)
		{
			LeastSquareFitter fitter = new LeastSquareFitter(2);
			double[] row = new double[2];

			for (int i = 0; i < xVec.Count; i++)
			{
				double t = xVec[i];
				if ((t < xStart) || (t > xEnd))
				{
					continue;
				}
				double xt = t - xStart;
				double heatFlow = yVec[i];
				row[0] = 1;
				row[1] = xt;
				fitter.addLine(row, heatFlow);
			}
			LeastSquareFitter.RatedFit fit = fitter.solveAndRate();
			return fit;
		}

		private double CalculateStandardDeviation(IDoubleVector xVec, IDoubleVector yVec, double xStart, double xEnd)
		{
			double total = 0;
			double[] movingTotals = new double[xVec.Count];
			int j = 0;
			int count = 0;
			int n = 0;
			// Advance to xStart
			for (n = 0; n < xVec.Count && xVec[n] < xStart; n++) ;
			int nStart = n;
			int k = n;
			double t = xVec[n];
			for (; n < xVec.Count && xVec[n] <= xEnd; n++)
			{
				double tt = xVec[n];
				if (tt > t + WindowSize)
				{
					total -= yVec[k++];
					j++;
				}
				else
				{
					count++;
				}
				total += yVec[n];
				movingTotals[j] = total;
			}
			j++;
			double avgStdDev = 0;
			for (n = 0; n < j; n++)
			{
				double sum = 0;
				double avgHeatFlow = movingTotals[n] / count;
				for (int m = 0; m < count; m++)
				{
					double dev = yVec[nStart + n + m] - avgHeatFlow;
					double devsqr = Math.Pow(dev, 2);
					sum += devsqr;
				}
				avgStdDev += Math.Sqrt(sum / count);
			}
			return avgStdDev / j;
		}

		private BaselineFit CalculateBaselineFit(TableValue table)
		{
			TableSection finalBaseline = FindFinalBaseline(table);
			double xStart = finalBaseline.getStart();
			double xEnd = finalBaseline.GetEffectiveEnd(table);
			IDoubleVector xVec = table.getTimeColumn("time");
			IDoubleVector yVec = table.getDoubleColumn("heatFlow");

			LeastSquareFitter.RatedFit fit = Fit(xVec, yVec, xStart, xEnd);
			if (fit == null)
			{
				return null;
			}
			// Residual standard deviation is the square root of squared error over degrees of
			// freedom; the 3600 * 24 factor turns a per-second slope into a per-24 h drift.
			double stdDev = Math.Sqrt(fit.squareError / fit.ndf);
			double slope = fit.vector[1];
			double error = stdDev * 2;
			double driftErr = slope * 3600 * 24;
			// Error combines twice the deviation with half the daily drift: sigma 1e-7 and slope
			// 2e-12 give drift 1.728e-7 and error sqrt((2e-7)^2 + (8.64e-8)^2), about 2.18e-7.
			double e2 = error * error + Math.Pow(driftErr / 2, 2);
			double errorRT = Math.Sqrt(e2);
			return new BaselineFit(slope, stdDev, errorRT);
		}

		/// <summary>
		/// Version 1 windows: with markers 2, 3 and 4 at 1000, 1600 and 2200, t3 = min(1100, 1300)
		/// = 1100, so side A is fitted on [1100, 1600] and side B on [2300, 2800].
		/// </summary>
		private TimeConstantFits CalculateTimeConstants_Ver1(TableValue table)
		{
			double tLowest = GetTimeOfEvent(MARKER_GAIN_TEST_END_Ver1, _timeMarkers);
			double tMax = GetTimeOfEvent(MARKER_PULSE_B_START_Ver1, _timeMarkers);
			double tEnd = GetTimeOfEvent(MARKER_PULSE_B_END_Ver1, _timeMarkers);

			double t2 = (tLowest + tMax) / 2;
			double t3max = tMax;
			double t3 = Math.Min(tLowest + 100, t2);
			double dt3 = t3max - t3;
			double dt2 = t3 - tLowest;

			double t4 = tEnd + dt2;
			double t5 = t4 + dt3;

			IDoubleVector xVec = table.getTimeColumn("time");
			IDoubleVector yVec = table.getDoubleColumn("heatFlow");
			double[] x = xVec.ToArray();
			double[] y = yVec.ToArray();

			ExponentialFitter ef = new ExponentialFitter(x, y, x.Length, true);
			// Any exception from either fit turns into null, which the table prints as "N/A" for
			// both time constants.
			try
			{
				ExponentialFitter.Solution sol12 = ef.Fit(t3, t3max);
				double tau_A = -1 / sol12.k.Value;

				ExponentialFitter.Solution sol34 = ef.Fit(t4, t5);
				double tau_B = -1 / sol34.k.Value;

				TimeConstantFits timeConstants = new TimeConstantFits(tau_A, tau_B);
				return timeConstants;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Version 2 windows: start 0, duration 400 and end 2000 give tMaxA 400, t1 = min(500,
		/// 1200) = 500, so A is fitted on [500, 2000]; a B start at 3000 gives a B fit on [3500,
		/// 5000] using the same offsets.
		/// </summary>
		private TimeConstantFits CalculateTimeConstants_Ver2(string key, TableValue table)
		{
			// In version 2, the first time marker is the start of the heat pulse.
			// In version 1, the first time marker is the end of the heat pulse.

			double durationA = GetChannelPulseDuration(key, Side.A);
			double t0 = GetTimeOfEvent(MARKER_GAIN_TEST_START_Ver1, _timeMarkers);
			double tMaxA = t0 + durationA;
			double tFinal = GetTimeOfEvent(MARKER_GAIN_TEST_END_Ver1, _timeMarkers);

			DoubleEx t0B = DoubleEx.Undefined;
			DoubleEx tFinalB = DoubleEx.Undefined;
			if (HasEvent(MARKER_PULSE_B_START_Ver1, _timeMarkers))
			{
				t0B = GetTimeOfEvent(MARKER_PULSE_B_START_Ver1, _timeMarkers);
				// The B-pulse end is taken as its start plus the side-A duration; the B duration
				// fields are not read here.
				tFinalB = t0B.Value + durationA; // Currently, pulse B is defined to have the same duration as pulse A
			}

			double t2 = (tMaxA + tFinal) / 2;
			double t1 = Math.Min(tMaxA + 100, t2);
			double dt1 = tFinal - t1;
			double dt2 = t1 - tMaxA;
			DoubleEx tMaxB = DoubleEx.Undefined;
			DoubleEx t3B = DoubleEx.Undefined;
			if (tFinalB.Valid)
			{
				tMaxB = tFinalB.Value + dt2;
				t3B = tMaxB.Value + dt1;
			}

			IDoubleVector xVec = table.getTimeColumn("time");
			IDoubleVector yVec = table.getDoubleColumn("heatFlow");
			double[] x = xVec.ToArray();
			double[] y = yVec.ToArray();

			ExponentialFitter ef = new ExponentialFitter(x, y, x.Length, true);
			try
			{
				ExponentialFitter.Solution sol12 = ef.Fit(t1, tFinal);
				double tau_A = -1 / sol12.k.Value;

				double tau_B;
				if (tMaxB.Valid && t3B.Valid)
				{
					ExponentialFitter.Solution sol34 = ef.Fit(tMaxB.Value, t3B.Value);
					tau_B = -1 / sol34.k.Value;
				}
				else
				{
					tau_B = double.NaN;
				}

				TimeConstantFits timeConstants = new TimeConstantFits(tau_A, tau_B);
				return timeConstants;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Largest of sign * heatFlow inside the inclusive window, so sign -1 finds the deepest
		/// negative value; negative infinity when no sample lies in the window.
		/// </summary>
		private double FindMaxAmplitude(int sign, double timeStart, double timeEnd, TableValue table)
		{
			IDoubleVector xVec = table.getTimeColumn("time");
			IDoubleVector yVec = table.getDoubleColumn("heatFlow");
			double max = double.NegativeInfinity;
			for (int n = 0; n < xVec.Count; n++)
			{
				double x = xVec[n];
				if (x < timeStart) continue;
				if (x > timeEnd) continue;
				double y = yVec[n] * sign;
				if (y > max)
				{
					max = y;
				}
			}
			return max;
		}

		/// <summary>
		/// Scans backwards from the last sample and returns the time of the latest in-window sample
		/// whose signed value is at least amplitude, so on a decay it finds the final crossing;
		/// null when the scan passes timeStart first or runs out of samples.
		/// </summary>
		private double? FindAmplitude(int sign, double amplitude,
			double timeStart, double timeEnd, TableValue table)
		{
			IDoubleVector xVec = table.getTimeColumn("time");
			IDoubleVector yVec = table.getDoubleColumn("heatFlow");
			int i = xVec.Count;
			while (--i >= 0)
			{
				double x = xVec[i];
				if (x > timeEnd)
				{
					continue;
				}
				if (x < timeStart)
				{
					return null;
				}
				double y = yVec[i] * sign;
				if (y >= amplitude)
				{
					return x;
				}
			}
			return null;
		}

		private TimeConstantFits CalculateTimeConstants_Ver3(string key, TableValue table)
		{
			double durationA = GetChannelPulseDuration(key, Side.A);
			double t0 = GetTimeOfEvent(MARKER_GAIN_TEST_START_Ver1, _timeMarkers);
			double tMaxA = t0 + durationA;
			double tFinal = GetTimeOfEvent(MARKER_GAIN_TEST_END_Ver1, _timeMarkers);

			double max = FindMaxAmplitude(+1, tMaxA, tFinal, table);
			double? amp1 = FindAmplitude(+1, max * AmplitudeFitStart, tMaxA, tFinal, table);
			double? amp2 = FindAmplitude(+1, max * AmplitudeFitEnd, tMaxA, tFinal, table);
			// The 25 % point must come strictly before the 12.5 % point; otherwise no usable decay
			// window exists and the method returns null.
			if (amp1 == null || amp2 == null || amp1.Value >= amp2.Value)
			{
				return null;
			}

			double? amp3 = null, amp4 = null;
			if (HasEvent(MARKER_PULSE_B_START_Ver1, _timeMarkers))
			{
				// The B window starts one side-A duration after the B start and lasts as long as
				// the A window did from its start, and searches with sign -1 for a negative decay.
				double t02 = GetTimeOfEvent(MARKER_PULSE_B_START_Ver1, _timeMarkers);
				double tMaxB2 = t02 + durationA; // hack here
				double tFinal2 = t02 + (tFinal - t0);

				double max2 = FindMaxAmplitude(-1, tMaxB2, tFinal2, table);
				amp3 = FindAmplitude(-1, max2 * AmplitudeFitStart, tMaxB2, tFinal2, table);
				amp4 = FindAmplitude(-1, max2 * AmplitudeFitEnd, tMaxB2, tFinal2, table);
				if (amp3 == null || amp4 == null || amp3.Value >= amp4.Value)
				{
					// An unusable B window clears both times, which leaves tau_B as NaN instead of
					// failing the side-A result.
					amp3 = amp4 = null;
				}
			}

			IDoubleVector xVec = table.getTimeColumn("time");
			IDoubleVector yVec = table.getDoubleColumn("heatFlow");
			double[] x = xVec.ToArray();
			double[] y = yVec.ToArray();

			ExponentialFitter ef = new ExponentialFitter(x, y, x.Length, true);
			try
			{
				ExponentialFitter.Solution sol12 = ef.Fit(amp1.Value, amp2.Value, 0);
				double tau_A = -1 / sol12.k.Value;

				double tau_B;
				if (amp3 != null && amp4 != null)
				{
					ExponentialFitter.Solution sol34 = ef.Fit(amp3.Value, amp4.Value, 0);
					tau_B = -1 / sol34.k.Value;
				}
				else
				{
					tau_B = double.NaN;
				}

				TimeConstantFits timeConstants = new TimeConstantFits(tau_A, tau_B);
				return timeConstants;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Reads a value from the current user's registry under the application's Performance key
		/// each time it is accessed; only a non-zero integer returns true, and a missing key,
		/// missing value or other type gives false.
		/// </summary>
		private static bool ForceVer2TauCalculation
		{
			get
			{
				using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser
					.OpenSubKey(@"Software\GaltaVan\LabAssistant\Application data\Performance"))
				{
					if (key != null)
					{
						object value = key.GetValue("ForceVer2TimeConstantCalculation");
						if (!(value is int)) return false;
						return ((int) value) != 0;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Files of version 2 or later use the amplitude-based Ver3 fit unless the registry switch
		/// forces the fixed-window Ver2 fit; version 1 files use the marker-only Ver1 fit.
		/// </summary>
		private TimeConstantFits CalculateTimeConstants(string key, TableValue table)
		{
			if (_fileVersion >= 2)
			{
				if (ForceVer2TauCalculation)
				{
					return CalculateTimeConstants_Ver2(key, table);
				}
				else
				{
					return CalculateTimeConstants_Ver3(key, table);
				}
			}
			else
			{
				return CalculateTimeConstants_Ver1(table);
			}
		}

		/// <summary>
		/// Takes the smallest drift, deviation or error across all channels and picks the largest
		/// prefix that keeps it at 5 or above in that unit; 2e-7 falls below 5e-6 and gives NANO,
		/// 1e-5 gives MICRO, and no keys gives NANO.
		/// </summary>
		private Prefix PickSpecsPrefix(String[] keys)
		{
			double specs = double.PositiveInfinity;
			for (int i = 0; i < keys.Length; i++)
			{
				string key = keys[i];
				CalorimeterSpecs cs = GetChannelSpecs(key);
				specs = Math.Min(specs, cs.Deviation);
				specs = Math.Min(specs, cs.Drift);
				specs = Math.Min(specs, cs.Error);
			}
			if (double.IsInfinity(specs))
			{
				return Prefix.NANO;
			}
			else if (specs >= 5.0)
			{
				return Prefix.NONE;
			}
			else if (specs >= 0.005)
			{
				return Prefix.MILLI;
			}
			else if (specs >= 5.0e-6)
			{
				return Prefix.MICRO;
			}
			else
			{
				return Prefix.NANO;
			}
		}

		private void GenerateSpecsEnumeration(RTFDestination rtfDest, String[] keys, Prefix specsPrefix)
		{
			BeginText(rtfDest);
			// Groups channels whose (drift, deviation, error) triples compare equal as
			// CmpDoubleArray keys, so identical specs are printed once with all their channel
			// names.
			Dictionary<CmpDoubleArray, List<String>> specsUniqueness = new Dictionary<CmpDoubleArray, List<string>>();
			// Some TAM3 mini calorimeters are reported with two uncombinable sets of specifications:
			// One for the balanced calorimeter and one for the unbalanced.
			// We wish to present only one set of specifications if all calorimeters have the same specs.
			for (int i = 0; i < keys.Length; i++)
			{
				string key = keys[i];
                bool balanced = GetChannelIsBalanced(key);
                CalType? calType = GetCalorimeterType(key);
                bool is3226 = calType == CalType._3226_20ml && calType != null;
                // Unbalanced _3226_20ml channels are left out, so such a calorimeter is listed
                // only with its balanced specs.
                if ( is3226 && !balanced ) continue; // For 3226 use only balanced specs.
				CalorimeterSpecs specs = GetChannelSpecs(key);
				CmpDoubleArray specsArray = new CmpDoubleArray(specs.Drift, specs.Deviation, specs.Error);
				if (!specsUniqueness.ContainsKey(specsArray))
				{
					specsUniqueness.Add(specsArray, new List<string>());
				}
				specsUniqueness[specsArray].Add(key);
			}

			float tabPosition = PerformanceReportDefaultTabPosition;
			HeaderFormat hfInput = CreateFormatNormal(tabPosition, new Tab[] { new Tab(0f, Justification.Left), new Tab(tabPosition, Justification.Center) });
			rtfRange.ParagraphFormat = hfInput.paragraphFormat;
			rtfRange.CharFormat = hfInput.charFormat;
			PrintLine("");
			bool moreThanOneGroup = specsUniqueness.Count == 1 && false;
			if (moreThanOneGroup)
			{
				CharFormat cfHeader = new CharFormat(hfInput.charFormat);
				cfHeader.Bold = true;
				rtfRange.CharFormat = cfHeader;
				PrintLine("Specifications");
				rtfRange.CharFormat = hfInput.charFormat;

				CalorimeterSpecs handSpecs = GetChannelSpecs(keys[0]);
				OutputFloatField("Drift", handSpecs.Drift, Unit.WATT, "/ 24h", specsPrefix);
				OutputFloatField("Deviation", handSpecs.Deviation, Unit.WATT, null, specsPrefix);
				OutputFloatField("Error", handSpecs.Error, Unit.WATT, null, specsPrefix);
			}
			else
			{
				// Each group prints a bold heading naming its channels, then the three values
				// taken from its first channel; specsPrefix is not passed on in this branch.
				foreach (List<String> groupedChannels in specsUniqueness.Values)
				{
					string firstChannel = groupedChannels[0];
					CalorimeterSpecs specs = GetChannelSpecs(firstChannel);

					StringBuilder words = new StringBuilder();
					for (int j = 0; j < groupedChannels.Count; j++)
					{
						string key = groupedChannels[j];
						string name = GetChannelName(key);
						if (j != 0) words.Append(", ");
						words.Append(name);
					}

					CharFormat cfHeader = new CharFormat(hfInput.charFormat);
					cfHeader.Bold = true;
					rtfRange.CharFormat = cfHeader;
					PrintLine("Specifications (" + words.ToString() + ")");
					rtfRange.CharFormat = hfInput.charFormat;
					OutputFloatField("Drift", specs.Drift, Unit.WATT, "/ 24h");
					OutputFloatField("Deviation", specs.Deviation, Unit.WATT, null);
					OutputFloatField("Error", specs.Error, Unit.WATT, null);
				}
			}
			EndParagraph();
			EndText();
		}

		/// <summary>
		/// True only when B power times B duration is positive; a missing field or unknown key
		/// makes the lookup throw, which is read as no B pulse.
		/// </summary>
		private bool HasBSidePulse(string key)
		{
			try
			{
				double energy = GetChannelRefEnergy(key, Side.B);
				return energy > 0;
			}
			catch (Exception)
			{
				return false;
			}
		}

		private bool HasAnyBSidePulse(string[] keys)
		{
			// Files older than version 3 never get the B-pulse columns, whatever their channel
			// data holds.
			if (_fileVersion < 3)
				return false;
			for (int i = 0; i < keys.Length; i++)
			{
				string key = keys[i];
				if (HasBSidePulse(key))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Fills the out values in order: peak-to-peak of filtered room temperature after marker 5
		/// or the nearest earlier marker, then a line fit over the whole series; all four start at
		/// 0 so a false return still leaves defined values.
		/// </summary>
		private bool GetRoomTemperatureSpecs(out double deltaRT,out double stdDevRT, out double driftRT, out double errorRT) 
		{
			string[] keys = _dataSeries.getKeys();
			string key = "";
			int i = 0;
			deltaRT = 0.0;
			stdDevRT = 0.0;
			driftRT = 0.0;
			errorRT = 0.0;

			ArrayList filteredSensors = new ArrayList();

			for (i = 0; i < keys.Length; i++)
			{
				key = keys[i];
				if (key.StartsWith("roomTemperature"))
				{
					break;
				}
			}

			TableValue table = _dataSeries.getTable(key);
			_dataSeries.getLocalizedName(key);
			IDoubleVector xVec = table.getDoubleColumn("time");
			IDoubleVector yVec = table.getDoubleColumn("temperature");

			deltaRT = GetFilteredRoomTemperatureDelta(xVec, yVec, 5 /*MARKER_BALANCING*/, ROOM_TEMPERATURE_FILTER_VALUE);


			LeastSquareFitter.RatedFit fit = Fit(xVec, yVec, xVec[0], xVec[xVec.Count - 1]);
			if (fit == null)
			{
				return false;
			}
			double stdDev = Math.Sqrt(fit.squareError / fit.ndf);
			double slope = fit.vector[1];
			// Deviation is reported as twice the residual sigma and drift per 24 h as slope *
			// 86400; slope 1e-5 gives 0.864 per day, combined like the baseline error.
			stdDevRT = stdDev * 2;
			driftRT = slope * 3600 * 24;
			double e2 = stdDevRT * stdDevRT + Math.Pow(driftRT / 2, 2);
			errorRT = Math.Sqrt(e2);			
						
			return true;
		}

		/// <summary>
		/// Starts at the highest existing marker id not above idEvent, or at the first sample when
		/// none exists, then applies a first-order filter whose rate is filterValue divided by each
		/// sample step, and returns the max minus the min of the filtered values.
		/// </summary>
		private double GetFilteredRoomTemperatureDelta(IDoubleVector vTime, IDoubleVector vTemperature, int idEvent, double filterValue) 
		{
			double tEvent = 0.0;
			double min = 1000.0;
			double max = -1000.0;

			while ((!HasEvent(idEvent, _timeMarkers))  && (idEvent >= 0))
			{
				idEvent--;
			}
			if (idEvent < 0)
			{
				tEvent = vTime[0];
			}
			else
			{
				tEvent = GetTimeOfEvent(idEvent, _timeMarkers);
			}


			double prevTemperature = 0.0;
			for	(int i = 0; i < vTime.Count; i++) 
			{
				if (vTime[i] >= tEvent && i>0) 
				{
					if (prevTemperature == 0.0)
					{
						if ( i==0 ) {
							prevTemperature = vTemperature[i];
						}
						else 
						{
							prevTemperature = vTemperature [ i - 1 ];
						}
					} 
					// With a step of 1 the rate is 0.08: previous 22.0 and reading 22.5 give 0.08
					// * 22.5 + 0.92 * 22.0 = 22.04.
					double filterRate = filterValue / ( vTime[i] - vTime[i-1] );
					double filt = filterRate * vTemperature[i] + ( 1.0 - filterRate ) * prevTemperature;            
					prevTemperature = filt;
					min = Math.Min(filt,min);
					max = Math.Max(filt,max);
				}
			}
			return max - min;
		}

		/// <summary>
		/// Returns the temperature of the first "currentTemperature" sample at or after the start
		/// of the marker 0 to 2 range, or 0.0 when the index runs past the end; a missing marker
		/// makes GetRange throw, which GenerateResults catches.
		/// </summary>
		private double getCurrentTemperature() 
		{
			double temperature = 0.0;
			string[] keys      = _dataSeries.getKeys();
			string   key       = "";
			int i = 0;
			ArrayList filteredSensors = new ArrayList();

			for (i = 0; i < keys.Length; i++)
			{
				key = keys[i];
				if (key.StartsWith("currentTemperature"))
				{
					break;
				}
			}

			TableValue table = _dataSeries.getTable(key);
			_dataSeries.getLocalizedName(key);
			Range roomTemperatureRange = GetRange(table, 0 /*MARKER_GAIN_TEST_START_Ver1*/, 2 /*MARKER_GAIN_TEST_END_Ver1*/);
			IDoubleVector xTermostatVec = table.getDoubleColumn("temperature");
			IDoubleVector xTimeVec = table.getDoubleColumn("time");

			for (i = 0; xTimeVec[i] < roomTemperatureRange.From; i++);

			if (i < xTimeVec.Count)
				temperature = xTermostatVec[i];

			return temperature;
		}

		/// <summary>
		/// Prints two header lines as raw RTF, one with column titles and subscripts and one with
		/// units, then one tab-separated row per channel; returns the chosen prefix so the specs
		/// listing can reuse it.
		/// </summary>
		private Prefix GenerateResultsTable(RTFDestination rtfDest, String[] keys, bool show_specs)
		{
			BeginText(rtfDest);

			HeaderFormat hf_ct = new HeaderFormat(hfPerformanceTableHeader);
			hf_ct.paragraphFormat.SpaceAfter = 0.0f;
			HeaderFormat hf_hs = new HeaderFormat(hfPerformanceTableHeader);
			hf_hs.paragraphFormat.SpaceBefore = 0.0f;
			hf_hs.paragraphFormat.SpaceAfter = 0.0f;
			HeaderFormat hf_unit = new HeaderFormat(hfPerformanceTableHeader);
			hf_unit.paragraphFormat.SpaceBefore = 0.0f;

			bool showBPulse = HasAnyBSidePulse(keys);
			bool gainBOnSameLine = true;

			Prefix specsPrefix = PickSpecsPrefix(keys);
			StringBuilder header = new StringBuilder("");
			if (showBPulse && !gainBOnSameLine)
			{
				header.Append("\t{\\f1 D}Gain{\\sub A}\t{\\f1 D}Gain{\\sub B}");
			}
			else
			{
				header.Append("\t{\\f1 D}Gain");
			}
			header.Append("\t{\\f1 t}{\\sub A}");
			if (showBPulse)
			{
				header.Append("\t{\\f1 t}{\\sub B}");
			}
			header.Append("\tDrift\tDeviation\tError");
			if (show_specs)
			{
				header.Append("\tSpecs");
			}
			PrintRTFHeader(header.ToString(), hf_ct, true);

			header = new StringBuilder("");
			if (showBPulse && !gainBOnSameLine)
			{
				header.Append("\t\t");
			}
			else
			{
				header.Append("\t");
			}
			header.Append("\t(s)");
			if (showBPulse)
			{
				header.Append("\t(s)");
			}
			// Drift, deviation and error units all carry the prefix character from
			// PickSpecsPrefix, matching the Multiplier scaling applied in each row.
			header.Append(String.Format("\t({0}W/24h)\t({0}W)\t({0}W)\t", specsPrefix.Char));
			PrintHeader(header.ToString(), hf_unit, true);

			rtfRange.ParagraphFormat = hfPerformanceTable.paragraphFormat;
			rtfRange.CharFormat = hfPerformanceTable.charFormat;
			for (int i = 0; i < keys.Length; i++)
			{                
				string key = keys[i];
				TableValue table = _dataSeries.getTable(keys[i]);
				string localizedName = _dataSeries.getLocalizedName(key);
				string name = GetChannelName(key);
				bool balanced = GetChannelIsBalanced(key);
                CalType? calType = GetCalorimeterType(key);

				StringBuilder words = new StringBuilder();
				words.Append(name + '\t');

				double gainA = CalculateVerGain(table, key);
				// Gain is printed as its deviation from 1 in percent: 1.0123 becomes 1.23.
				string sGainA = GetFloatStringRep((gainA - 1) * 100, Unit.PERCENT, "0.00");
				words.Append(sGainA + '\t');

				if (showBPulse && !gainBOnSameLine)
				{
					if (HasBSidePulse(key))
					{
						double gainB = CalculateVerGainB_Ver3(table, key);
						string sGainB = GetFloatStringRep((gainB - 1) * 100, Unit.PERCENT, "0.00");
						words.Append(sGainB);
					}
					else
					{
						words.Append("N/A");
					}
					words.Append('\t');
				}

				TimeConstantFits timeConstants = CalculateTimeConstants(key, table);
				if (timeConstants != null)
				{
					string stau_A = GetFloatStringRep(timeConstants.tau_A, null, "#");
					words.Append(stau_A + '\t');

					if (showBPulse)
					{
						if (HasBSidePulse(key))
						{
							string stau_B = GetFloatStringRep(timeConstants.tau_B, null, "#");
							words.Append(stau_B);
						}
						else
						{
							words.Append("N/A");
						}
						words.Append('\t');
					}
				}
				else
				{
					words.Append("N/A" + '\t');
					if (showBPulse)
					{
						words.Append("N/A" + '\t');
					}
				}

				BaselineFit baselineFit = CalculateBaselineFit(table);
				if (baselineFit != null)
				{
					// Row values are scaled by the prefix Multiplier only for display; the specs
					// check below compares the unscaled values.
					double sloperate_pos = baselineFit.slope * 3600 * 24;
					string ssloperate_pos = GetFloatStringRep(sloperate_pos*specsPrefix.Multiplier, null, "#");
					words.Append(ssloperate_pos + '\t');

					double stddev2 = baselineFit.stdDev * 2;
					string sstddev = GetFloatStringRep(stddev2*specsPrefix.Multiplier, null, "#");
					words.Append(sstddev + '\t');

					string serror = GetFloatStringRep(baselineFit.error*specsPrefix.Multiplier, null, "#");
					words.Append(serror + '\t');

					if (show_specs)
					{
						CalorimeterSpecs specs = GetChannelSpecs(key);

						// Drift must be strictly below its spec while deviation and error may
						// equal theirs; all three are compared as absolute values.
						if ((Math.Abs(sloperate_pos) < specs.Drift) && (Math.Abs(stddev2) <= specs.Deviation) && ((Math.Abs(baselineFit.error)) <= specs.Error))
						{
							if (balanced)
							{
								words.Append("OK - balanced");
							}
							else 
							{
                                // An unbalanced _3226_20ml channel within the limits is still
                                // marked "N/A - unbalanced", matching its omission from the specs
                                // listing.
                                if (calType != null && calType == CalType._3226_20ml)
                                {
                                    words.Append("N/A - unbalanced");
                                }
                                else
                                {
								    words.Append("OK - unbalanced");
                                }
							}
						}
						else
						{
							words.Append("Not OK");
						}
					}
				}
				else
				{
					words.Append("Not enough data for a regression");
				}
				PrintLine(words.ToString());
			}
			EndParagraph();

			EndText();
			return specsPrefix;
		}

		/// <summary>
		/// Returns the first key, in getKeys order, that starts with the given text, or null.
		/// </summary>
		private string FindDataSeriesKeyStart(string start)
		{
			foreach(string key in _dataSeries.getKeys())
			{
				if (key.StartsWith(start))
				{
					return key;
				}
			}
			return null;
		}

		/// <summary>
		/// Prefers the filtered Pt temperature series over the raw one and throws when neither
		/// exists.
		/// </summary>
		private string FindPtTKey()
		{
			string key = FindDataSeriesKeyStart(LabAssistantSettings.FILTERED_PT_T_PREFIX);
			if (key != null)
			{
				return key;
			}
			key = FindDataSeriesKeyStart(LabAssistantSettings.PT_T_PREFIX);
			if (key != null)
			{
				return key;
			}
			throw new CalculationFailedException("Could not find pt-temperature data");
		}

		/// <summary>
		/// Takes the final baseline window from the first signal channel and fits the Pt
		/// temperature over that same time window; throws when there are no signal channels.
		/// </summary>
		private ThermostatFit CalculateThermostatFit()
		{
			string[] sigkeys = ExtractSignalKeys();
			if (sigkeys.Length == 0)
			{
				throw new CalculationFailedException("Insufficient input");
			}
			TableValue table = _dataSeries.getTable(sigkeys[0]);

			TableSection finalBaseline = FindFinalBaseline(table);
			double xStart = finalBaseline.getStart();
			double xEnd = finalBaseline.GetEffectiveEnd(table);

			string ptKey = FindPtTKey();
			TableValue ptTtable = _dataSeries.getTable(ptKey);
			IDoubleVector yVec = ptTtable.getDoubleColumn("temperature");
			IDoubleVector xVec = ptTtable.getTimeColumn("time");
			LeastSquareFitter.RatedFit fit = Fit(xVec, yVec, xStart, xEnd);
			if (fit == null)
			{
				return null;
			}
			double stdDev = Math.Sqrt(fit.squareError / fit.ndf);
			double slope = fit.vector[1];
			return new ThermostatFit(slope, stdDev);
		}

		/// <summary>
		/// Skips the section without output when no Pt temperature series exists; otherwise prints
		/// twice the sigma and slope * 86400, so slope 1e-8 gives a 24 h drift of 8.64e-4.
		/// </summary>
		private void GenerateThermostatResults(RTFDestination rtfDest)
		{
			try
			{
				FindPtTKey();
			}
			catch (CalculationFailedException)
			{
				return;
			}
			BeginText(rtfDest);
			ThermostatFit tf = CalculateThermostatFit();

			float tabPosition = PerformanceReportDefaultTabPosition;
			HeaderFormat hfInput = CreateFormatNormal(tabPosition, new Tab[] { new Tab(0f, Justification.Left), new Tab(tabPosition, Justification.Center) });
			rtfRange.ParagraphFormat = hfInput.paragraphFormat;
			rtfRange.CharFormat = hfInput.charFormat;

			if (tf != null)
			{
				double stdDev2 = tf.stdDev * 2;
				double driftFor24hr = tf.slope * 3600 * 24;
				OutputFloatField("Pt T deviation", stdDev2, Unit.KELVIN, null);
				OutputFloatField("Pt T drift over 24h", driftFor24hr, Unit.KELVIN, null);
			}
			else
			{
				PrintLine("Thermostat data could not be calculated");
			}

			EndParagraph();

			EndText();
		}

		/// <summary>
		/// Order of output: thermostat temperature line, room temperature check, results table,
		/// thermostat results, room temperature lines, and the specs listing only when both
		/// temperature checks pass.
		/// </summary>
		private void GenerateResults(RTFDestination rtfDest, String[] keys)
		{
			string temperatureFeedbackMessage = "";
			bool roomTemperaturesValuesAreOK = false;
			bool roomTemperatureIsOk = true;
			bool temperatureIsOk = true;
			double deltaRT = 0.0;
			double stdDevRT = 0.0;
			double driftRT = 0.0;
			double errorRT = 0.0;

			BeginText(rtfDest);
			PrintHeader("Results:", hfHeader2);

			try
			{
				// Any failure here prints no temperature line and leaves temperatureIsOk true, so
				// specs are still shown.
				double currentTemperature = getCurrentTemperature();
				// Inclusive range: 25.0 passes, 41.2 is printed with "(out of spec)" and hides the
				// Specs column and listing.
				if ((currentTemperature >= MIN_SHOW_SPECS_TEMP) && (currentTemperature <= MAX_SHOW_SPECS_TEMP))
				{
					temperatureFeedbackMessage = String.Format("Thermostat temperature: {0}{1}C"
						,currentTemperature.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)
						,Encoding.Default.GetString(new byte[] { 0xB0 }));
				}
				else 
				{
					temperatureIsOk = false;
					temperatureFeedbackMessage = String.Format("Thermostat temperature: {0}{1}C (out of spec)"
						,currentTemperature.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)
						,Encoding.Default.GetString(new byte[] { 0xB0 }));
				}
				PrintHeader(temperatureFeedbackMessage, hfHeader3);
			}
			catch (Exception )
			{}

			try
			{
				// A thrown exception leaves roomTemperatureIsOk true and only suppresses the
				// printed room temperature lines; a false return still lets deltaRT decide the OK
				// flag.
				roomTemperaturesValuesAreOK = GetRoomTemperatureSpecs(
					out deltaRT,
					out stdDevRT, 
					out driftRT, 
					out errorRT);
				
				if (deltaRT < ROOM_TEMPERATURE_SPECS )
				{
					temperatureFeedbackMessage = String.Format("Room temperature stability(P/P):\t{0:F2}{1}C"
						,deltaRT.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)	
						,Encoding.Default.GetString(new byte[] { 0xB0 }));
				}
				else 
				{
					roomTemperatureIsOk = false;
					temperatureFeedbackMessage = String.Format("Room temperature stability(P/P):\t{0:F2}{1}C (out of spec)"
						,deltaRT.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)	
						,Encoding.Default.GetString(new byte[] { 0xB0 }));
				}
			}
			catch (Exception)
			{
				roomTemperaturesValuesAreOK = false;
			}

            PrintHeader("", hfHeader3);
			// The Specs column appears only when both the thermostat and room temperature checks
			// passed.
			Prefix specsPrefix = GenerateResultsTable(null, keys, temperatureIsOk && roomTemperatureIsOk);
			GenerateThermostatResults(null);

			// The room stability message built above is printed only now, after the table,
			// followed by the limit, deviation and drift lines.
			if (roomTemperaturesValuesAreOK)
			{ 
				PrintLine(temperatureFeedbackMessage);
				temperatureFeedbackMessage = String.Format("Allowable range(P/P):\t{0:F2}{1}C"
					,ROOM_TEMPERATURE_SPECS.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)	
					,Encoding.Default.GetString(new byte[] { 0xB0 }));
				PrintLine(temperatureFeedbackMessage);
				temperatureFeedbackMessage = String.Format("Deviation:\t{0:F2}{1}C"
					,stdDevRT.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)	
					,Encoding.Default.GetString(new byte[] { 0xB0 }));
				PrintLine(temperatureFeedbackMessage);
				temperatureFeedbackMessage = String.Format("Drift over 24h:\t{0:F2}{1}C"
					,driftRT.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)	
					,Encoding.Default.GetString(new byte[] { 0xB0 }));
				PrintLine(temperatureFeedbackMessage);
			}

			if (temperatureIsOk && roomTemperatureIsOk)
			{
				GenerateSpecsEnumeration(null, keys, specsPrefix);
			}
			EndText();
		}

		/// <summary>
		/// Collects, in getKeys order, the keys of table values that have a "heatFlow" column and
		/// start with SIGNAL_PREFIX; these keys drive every per-channel lookup.
		/// </summary>
		private string[] ExtractSignalKeys()
		{
			string[] keys = _dataSeries.getKeys();
			ArrayList result = new ArrayList();
			for (int i = 0; i < keys.Length; i++)
			{
				string keyi = keys[i];
				Value value = _dataSeries.getValue(keyi);
				if (value is TableValue)
				{
					TableValue tv = (TableValue)value;
					if (tv.hasColumn("heatFlow"))
					{
						if (keyi.StartsWith(LabAssistantSettings.SIGNAL_PREFIX))
						{
							result.Add(keyi);
						}
					}
				}
			}
			return (string[])result.ToArray(typeof(string));
		}

		/// <summary>
		/// Generates the report from a layout and an Analysis definition
		/// </summary>
		/// <returns>the report</returns>
		internal ReportDocument GenerateReport()
		{

			// Each section is generated inside its own beginGroup/endGroup pair into the layout's
			// "header" RTF source; only DataSetException and IOException are caught and reported
			// through Unexpected.exception with a null result, while other exception types leave
			// this method.
			try
			{
				DataSet ds_layout = GetReportLayout();
				ReportGenerator theReport = new ReportGenerator(ds_layout);
				theReport.begin();

				theReport.beginGroup();
				RTFSourceInterface srcRTF = theReport.getRTF("header");
				BeginText(srcRTF);
				GenerateHeader(null);
				EndText();
				theReport.endGroup();

				RTFSourceInterface graphHeaderRTF = theReport.getRTF("graphHeader");

				theReport.beginGroup();
				BeginText(srcRTF);
				GenerateInputFileData(resultsDocument, null);
				EndText();
				theReport.endGroup();

				String[] keys = ExtractSignalKeys();

				theReport.beginGroup();
				BeginText(srcRTF);
				GenerateResults(null, keys);
				EndText();
				theReport.endGroup();

				ReportDocument doc = theReport.end();
				return doc;
			}
			catch (DataSetException exp)
			{
				Unexpected.exception(exp);
				return null;
			}
			catch (System.IO.IOException exp)
			{
				Unexpected.exception(exp);
				return null;
			}
		}

		/// <summary>
		/// Any exception during construction or generation returns a fixed plain-text message in
		/// place of RTF, so callers get a string in every case.
		/// </summary>
		public static String GenerateSummaryRTF(DataSet resultsData)
		{
			try
			{
				PerformanceReportGenerator igs = new PerformanceReportGenerator(resultsData);
				RTFSnooper snooper = new RTFSnooper();
				String[] keys = igs.ExtractSignalKeys();
				igs.GenerateResults(snooper, keys);
				String rtf = snooper.RTFString;
				return rtf;
			}
			catch (Exception)
			{
				return "Could not perform the calculation";
			}
		}
	}
}
