/*
 * Exports heat-flow signals from a results document as Bomic text files. CanExportDocument accepts
 * a document once any series table has a TIME "time" column and a FLOAT column in "W".
 * ExportDocument builds one SignalInfo per such column through GetSignalInfos, which splits the
 * table into connected runs (GetSections) and main-section runs (GetMainSections with
 * UpdateMainSection). It lets the user pick signals and options in a dialog, then
 * ExportSingleSignal resamples each signal to a whole-second step small enough for the wanted file
 * count. Each file gets a SPEC, PARAM and DATA block, and files are suffixed .A, .B and so on.
 */
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Windows.Forms;
using System.Text;
using System.IO;
using GaltaVan;
using GaltaVan.IO;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.UI;
using GaltaVan.ComponentModel;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Administration;
using GaltaVan.LabAssistant.ExperimentsClient;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Analysis.Calibration;
using DataSet = GaltaVan.DataSets.DataSet;

namespace GaltaVan.LabAssistant.Results
{
	/// <summary>
	/// Exports Calorimetry results to Bomic format.
	/// </summary>
	public class BomicExporter : IDocumentExporter
	{		
		/// <summary>
		/// Initializes a new instance of the BomicExporter class.
		/// </summary>
		public BomicExporter() {			
		}

		#region IDocumentExporter Members

		/// <summary>
		/// Returns true at the first matching column. It does not require the two-row minimum or
		/// the "-number" key suffix that GetSignalInfos needs, so a document it accepts can still
		/// yield no signals; ExportDocument then shows the "no data" message.
		/// </summary>
		public bool CanExportDocument(IDocument document) {
			ResultsDocument resDoc = document as ResultsDocument;
			if (resDoc != null) {
				DataSet data = resDoc.RootData.getDataSet("dataSeries");
				string[] lKeys = data.getKeys();
				for (int i = 0; i < lKeys.Length ; i++) {
					Value val = data.getValue(lKeys[i]);
					TableValue tv = val as TableValue;
					if ((tv != null) && (tv.hasColumn("time")) && (tv.getColumnType("time").Type == DataType.TIME)) {
						foreach (string colKey in tv.ColumnKeys) {
							DataType tu = tv.getColumnType(colKey);
							if ((tu.Type == DataType.FLOAT) && (tv.getColumnUnit(colKey) == "W")) {
								return true;
							}
						}
					}
				}
			}
			return false;
		}

		/// <summary>
		/// The chosen fileName only supplies the directory and is handed to the dialog. The real
		/// names are the dialog's base name plus the channel number, with ExportSingleSignal adding
		/// a letter extension. For example, base "run" and channel 3 give "run3.A", "run3.B" and so
		/// on.
		/// </summary>
		public void ExportDocument(IWin32Window topLevelWindow, string fileName, IDocument document, int filterIndex) {
			ResultsDocument resDoc = document as ResultsDocument;
			if (resDoc != null) {
				// These stay null when the dialog is cancelled, and the null test below then skips
				// all writing.
				string[] selFileNames = null;
				int[] selSignals = null;
				bool onlyMainSections = false;
				bool subtractBaseline = false;
				bool newFileOnGap = false;
				int wantedFiles = 1;
				SignalInfo[] sigInfos = GetSignalInfos(resDoc);
				if (sigInfos.Length > 0) {
					using (BomicExportForm exportForm = new BomicExportForm(fileName, resDoc, sigInfos)) {
						if (exportForm.ShowDialog(topLevelWindow) == DialogResult.OK) {
							string dirName = Path.GetDirectoryName(fileName);
							string baseFn = exportForm.BaseName;
							selSignals = exportForm.GetSelectedSignals();
							selFileNames = new string[selSignals.Length];
							for (int i = 0; i < selSignals.Length; i++) {
								int sel = selSignals[i];
								// sel indexes sigInfos, so the dialog's selection must be indexes
								// into the array it was given.
								selFileNames[i] = Path.Combine(dirName, baseFn + sigInfos[sel].Channel);
							}
							onlyMainSections = exportForm.OnlyMainSections;
							subtractBaseline = exportForm.SubtractBaseline;
							newFileOnGap = exportForm.NewFileOnGap;
							wantedFiles = exportForm.WantedFilesCount;
						}
					}
				} else {
					MessageBox.Show(topLevelWindow, "There is no data to export in the selected results document.", LabAssistantCore.ApplicationName,
						MessageBoxButtons.OK, MessageBoxIcon.Information);
					return;
				}
				if (selFileNames != null) {
					// The as cast gives null when the value is not a DataSet. GetInfo then returns
					// empty strings, so the experiment lines of each SPEC block are written as "".
					DataSet expInfo = resDoc.RootData.getValueWeak("experimentInfo") as DataSet;
					for (int i = 0; i < selSignals.Length ; i++) {
						int sel = selSignals[i];
						ExportSingleSignal(selFileNames[i], wantedFiles, expInfo, sigInfos[sel], onlyMainSections, subtractBaseline, newFileOnGap);
					}
				}
			}
		}
		
		public string[] DocumentExtensions {
			get {
				// "A" matches the letter suffix of the first file each signal produces.
				return new string[] { "A" };
			}
		}

		public string[] DocumentDescriptions {
			get {
				return new string[] { "Bomic Results Files" };
			}
		}

		#endregion
		#region Internal

		/// <summary>
		/// This caps the values AppendData writes into one file. It is also the unit used to size
		/// the resampling step from the wanted file count.
		/// </summary>
		internal const int DatasPerFile = 512;
		/// <summary>
		/// The code page used to encode every written file.
		/// </summary>
		internal const int CodePage = 850;
		/// <summary>
		/// Info lines are cut to this many characters before quoting.
		/// </summary>
		internal const int MaxInfoLength = 54;
		/// <summary>
		/// Written as the first number of the PARAM block's third line.
		/// </summary>
		internal const int DefaultChannelCode = 9;		
		/// <summary>
		/// Set as the StreamWriter line end and appended after each data value, so the whole file
		/// uses CR LF.
		/// </summary>
		internal const string NewLine = "\r\n";		
		/// <summary>
		/// WriteParam picks the first of these whose value in microwatts exceeds the largest
		/// absolute heat flow. It falls back to the last, 3000, when none does.
		/// </summary>
		private static readonly int[] StandardAmplifications = new int[] { 3, 10, 30, 100, 300, 1000, 3000 };
		/// <summary>
		/// Used to find where the number ends, so a space can be put before the unit.
		/// </summary>
		private static readonly char[] Digits = "0123456789".ToCharArray();
		
		/// <summary>
		/// AppendData resets the heat-flow pair for each file it fills. The energies are set once
		/// per export range by CalculateEnergies and repeated in every file of that range.
		/// </summary>
		private class Extremes {
			internal double maxHeatFlow, minHeatFlow;
			internal double endEnergy, maxEnergy, minEnergy;
		}

		/// <summary>
		/// Updates the main section while reading an ordered table with sections from time.
		/// </summary>
		/// <param name="tsv">Sections.</param>
		/// <param name="time">Time.</param>
		/// <param name="tsvIndex">Set to -1 to use the entire <paramref name="tsv"/>. Otherwise the index to the next section is returned.</param>
		/// <returns><b>true</b> if the time matches, otherwise <b>false</b>.</returns>
		private bool UpdateMainSection(TableSectionsValue tsv, double time, ref int tsvIndex) {
			// The index points at the current main section. A time inside it, or after its start
			// when it has no end, matches at once. A time before its start returns false without
			// moving on, so a later time can still match it. Only a time past its end falls
			// through to the scan.
			if ((tsvIndex >= 0) && (tsvIndex < tsv.getNumSections())) {
				TableSection sec = tsv.Get(tsvIndex);
				if (time >= sec.getStart()) {
					if (!sec.getHasEnd() || (time <= sec.getEnd())) {
						return true;
					}
				}
				else
					return false;
			}
			// Scan for other sections... belonging to the main series
			if (tsvIndex < tsv.getNumSections()) {
				// Example: with sections MAIN 0–100, OTHER 100–200 and open-ended MAIN from 200,
				// scanning from -1 gives true at 50 and index 0. Time 150 is past section 0, skips
				// the OTHER one and stops at index 2, returning false since 200 > 150. Time 250
				// then matches index 2 directly.
				tsvIndex++;
				while (tsvIndex < tsv.getNumSections()) {
					TableSection sec = tsv.Get(tsvIndex);
					if (sec.getType() == SectionType.MAIN) {
						if (!sec.getHasEnd() || (sec.getEnd() > time)) {
							if (sec.getStart() <= time) {
								return true;
							}
							else
								return false;
						}
					}
					tsvIndex++;
				}
			}
			return false;
		}

		/// <summary>
		/// A run of samples from IndexStart to IndexEnd, with their times. IndexEnd is the sample
		/// that closed the run (the first disconnected or non-main one), or the last table row when
		/// the run reaches the end. The baseline is null for runs from GetSections.
		/// </summary>
		internal class SignalSection {
			private int indexStart;
			private int indexEnd;
			private double startTime;
			private double endTime;
			private BaselineFunction baselineFunction;

			internal SignalSection(int indexStart, int indexEnd, double startTime, double endTime, BaselineFunction baselineFunction) {
				this.indexStart = indexStart;
				this.indexEnd = indexEnd;
				this.startTime = startTime;
				this.endTime = endTime;
				this.baselineFunction = baselineFunction;
			}

			internal int IndexStart {
				get {
					return indexStart;
				}
			}

			internal int IndexEnd {
				get {
					return indexEnd;
				}
			}

			internal double Duration {
				get {
					return endTime - startTime;
				}
			}

			internal double StartTime {
				get {
					return startTime;
				}
			}

			internal double EndTime {
				get {
					return endTime;
				}
			}

			internal double AverageDelta {
				get {
					// Average time between samples over the run. For example, indices 0 to 10
					// spanning 0 to 50 s give 5 s.
					return (endTime - startTime) / (indexEnd - indexStart);
				}
			}

			internal BaselineFunction BaselineFunction {
				get {
					return baselineFunction;
				}
			}
		}

		/// <summary>
		/// The baseline of the last section that starts at or before the time asked for (the first
		/// section's before it), so one export range over several sections takes each one's own.
		/// </summary>
		private sealed class SectionsBaseline : BaselineFunction {
			private SignalSection[] sections;

			internal SectionsBaseline(SignalSection[] sections, string columnName) : base(columnName) {
				this.sections = sections;
			}

			/// <summary>
			/// Walks back from the last section to the first one that starts at or before x. For
			/// starts 0, 100 and 200, x = 150 picks index 1, while x = -5 falls to index 0.
			/// </summary>
			private BaselineFunction At(double x) {
				int i = sections.Length - 1;
				while (i > 0 && sections[i].StartTime > x)
					i--;
				return sections[i].BaselineFunction;
			}

			public override double evaluate(double x) {
				return At(x).evaluate(x);
			}

			/// <summary>
			/// The whole interval uses the baseline found at its start, so an interval that crosses
			/// a section start keeps the earlier section's baseline.
			/// </summary>
			public override double integrate(double from, double to) {
				return At(from).integrate(from, to);
			}
		}

		internal sealed class SignalInfo {
			private TableValue signalTable;
			private string yColumnKey;
			private string signalName;
			private int ch;
			private SignalSection[] sections;
			private SignalSection[] mainSections;
			private double totalDuration;
			private double sectionsDuration;
			private int totalData;
			private double totalMainDuration;
			private double mainSectionsDuration;
			private int totalMainData;
			private DataSet sampleInfo;
			
			/// <summary>
			/// The totals are computed once here from the section arrays. With no sections they
			/// stay 0.
			/// </summary>
			internal SignalInfo(TableValue table, string yColumnKey, string signalName, int ch,
				SignalSection[] sections, SignalSection[] mainSections, DataSet sampleInfo) {
				this.signalTable = table;
				this.yColumnKey = yColumnKey;
				this.signalName = signalName;
				this.ch = ch;
				this.sections = sections;
				this.mainSections = mainSections;
				if (sections.Length > 0) {
					// TotalDuration spans from the first start to the last end, including gaps.
					// SectionsDuration only adds run lengths. For runs 0–100 and 200–300, the
					// first is 300 and the second 200.
					this.totalDuration = sections[sections.Length - 1].EndTime - sections[0].StartTime;
					for (int i = 0; i < sections.Length; i++) {
						// Counts samples inclusively per run. For example, runs 0..10 and 20..30
						// count 22.
						this.totalData += sections[i].IndexEnd - sections[i].IndexStart + 1;
						this.sectionsDuration += sections[i].EndTime - sections[i].StartTime;
					}
				}
				if (mainSections.Length > 0) {
					this.totalMainDuration = mainSections[mainSections.Length - 1].EndTime - mainSections[0].StartTime;
					for (int i = 0; i < mainSections.Length; i++) {
						this.totalMainData += mainSections[i].IndexEnd - mainSections[i].IndexStart + 1;
						this.mainSectionsDuration += mainSections[i].EndTime - mainSections[i].StartTime;
					}
				}
				this.sampleInfo = sampleInfo;
			}

			internal TableValue SignalTable {
				get {
					return this.signalTable;
				}
			}

			internal string YColumnKey {
				get {
					return this.yColumnKey;
				}
			}

			internal string SignalName {
				get {
					return this.signalName;
				}
			}

			internal int Channel {
				get {
					return this.ch;
				}
			}

			internal SignalSection[] GetSignalSections() {
				return this.sections;
			}

			internal SignalSection[] GetMainSections() {
				return this.mainSections;
			}

			internal double TotalDuration {
				get {
					return this.totalDuration;
				}
			}

			internal double SectionsDuration {
				get {
					return this.sectionsDuration;
				}
			}

			internal int NumTotalData {
				get {
					return this.totalData;
				}
			}

			internal double TotalMainDuration {
				get {
					return this.totalMainDuration;
				}
			}

			internal int NumTotalMainData {
				get {
					return this.totalMainData;
				}
			}

			internal double AveDelta {
				get {
					// Subtracting the run count turns samples into intervals. For example, 22
					// samples in 2 runs give 20 intervals, and 200 s / 20 = 10 s.
					return this.sectionsDuration / (this.totalData - this.sections.Length);
				}
			}

			internal double MainSectionsDuration {
				get {
					return this.mainSectionsDuration;
				}
			}

			internal DoubleEx AveMainDelta {
				get {
					// Same interval average for main runs, but Undefined when there are no main
					// samples, rather than dividing by zero.
					if (totalMainData > 0)
						return mainSectionsDuration / (totalMainData - mainSections.Length);
					else
						return DoubleEx.Undefined;
				}
			}

			public override string ToString() {
				return signalName;
			}

			internal DataSet SampleInfo {
				get {
					return sampleInfo;
				}
			}
		}

		/// <summary>
		/// Cuts the table into runs of connected samples. For example, connection flags F,T,T,F,T,T
		/// give run (1,3) from t1 to t3, closed by the disconnected sample 3, and run (4,5) from
		/// the tail.
		/// </summary>
		private SignalSection[] GetSections(TableValue tv) {
			ArrayList sections = new ArrayList();
			IDoubleVector timeColumn = tv.getTimeColumn("time");
			IBoolVector connColumn = tv.getConnectionColumn();
			int lastConnStart = -1;
			double lastTimeStart = 0;
			bool currentConn = false;
			double currentTime = 0;
			int i = 0;
			while (i < timeColumn.Count) {
				// Skips disconnected samples and records where the next connected run begins.
				while (!currentConn && (i < timeColumn.Count)) {
					currentConn = connColumn[i];
					if (currentConn) {
						currentTime = timeColumn[i];
						lastConnStart = i;
						lastTimeStart = currentTime;
					}
					i++;
				}
				// Looks one sample ahead. A disconnected sample ends the run and is kept as its
				// end point, so the run's time span reaches that sample's time.
				if (i < timeColumn.Count) {
					double next = timeColumn[i];
					currentConn = connColumn[i];
					if (!currentConn) {
						sections.Add(new SignalSection(lastConnStart, i, lastTimeStart, next, null));
						lastConnStart = -1;
					}
				}
				i++;
			}
			// Closes a run that lasts to the last row. A run of only the last sample is dropped,
			// because it would have no duration.
			if (lastConnStart >= 0) {
				int last = timeColumn.Count - 1;
				if (last > lastConnStart) {
					double lastTime = timeColumn[last];
					sections.Add(new SignalSection(lastConnStart, last, lastTimeStart, lastTime, null));
					lastConnStart = -1;
				}
			}
			SignalSection[] sectionArray = new SignalSection[sections.Count];
			sections.CopyTo(sectionArray);
			return sectionArray;
		}

		/// <summary>
		/// Same walk as GetSections, but a run also needs each connected sample's time to fall in a
		/// MAIN section. Each run carries that section's baseline for the column. No sections table
		/// gives an empty array, and a main-only export then writes nothing.
		/// </summary>
		private SignalSection[] GetMainSections(TableValue tv, string columnKey) {
			ArrayList sections = new ArrayList();
			TableSectionsValue tsv = TableSectionsValue.getSectionsFromTable(tv, false);
			if (tsv == null)
				return new SignalSection[0];
			// Starting at -1 makes the first UpdateMainSection call scan from the first section.
			// Because the index only moves forward, the time column must be in ascending order.
			int tsvIndex = -1;
			IDoubleVector timeColumn = tv.getTimeColumn("time");
			IBoolVector connColumn = tv.getConnectionColumn();
			int lastConnStart = -1;
			double lastTimeStart = 0;
			bool currentConn = false;
			bool currentMain = false;
			double currentTime = 0;
			BaselineFunction currentBaseline = null;
			int i = 0;
			while (i < timeColumn.Count) {
				// Start a main section if it exists
				while ((!currentConn || !currentMain) && (i < timeColumn.Count)) {
					currentConn = connColumn[i];
					currentTime = timeColumn[i];
					// Only connected samples query the sections. For a disconnected sample,
					// currentMain keeps its last value, which the loop condition ignores anyway.
					if (currentConn)
						currentMain = UpdateMainSection(tsv, currentTime, ref tsvIndex);
					if (currentConn) {
						if (currentMain) {
							// currentMain is true here, so tsvIndex points at the main section
							// containing currentTime.
							TableSection sec = tsv.Get(tsvIndex);
							currentBaseline = sec.getBaselineFunction(tv, columnKey);
							lastConnStart = i;
							lastTimeStart = currentTime;
						}
					}
					i++;
				}
				if (i < timeColumn.Count) {
					double next = timeColumn[i];
					currentConn = connColumn[i];
					if (currentConn)
						currentMain = UpdateMainSection(tsv, next, ref tsvIndex);
					// The run ends at the sample that is disconnected or outside any main section,
					// and that sample's time becomes the run's end time.
					if (!currentConn || (!currentMain)) {
						sections.Add(new SignalSection(lastConnStart, i, lastTimeStart, next, currentBaseline));
						lastConnStart = -1;
					}
				}
				i++;
			}
			if (lastConnStart >= 0) {
				int last = timeColumn.Count - 1;
				if (last > lastConnStart) {
					double lastTime = timeColumn[last];
					// The tail run keeps the baseline of the main section it started in.
					sections.Add(new SignalSection(lastConnStart, last, lastTimeStart, lastTime, currentBaseline));
					lastConnStart = -1;
				}
			}
			SignalSection[] sectionArray = new SignalSection[sections.Count];
			sections.CopyTo(sectionArray);
			return sectionArray;
		}

		/// <summary>
		/// Returns null when the value has no info set or the path is missing.
		/// </summary>
		private static string GetInfoString(Value val, string path) {
			DataSet info = val.getInfo();
			if (info == null)
				return null;
			if (!info.exists(path))
				return null;
			string mat = info.getString(path);
			return mat;
		}

		/// <summary>
		/// Returns null only when there is no info set. Otherwise it returns whatever getInteger
		/// gives for the path.
		/// </summary>
		private static CInteger GetInfoInt(Value val, string path) {
			DataSet info = val.getInfo();
			if (info == null)
				return null;
			CInteger i = info.getInteger(path);
			return i;
		}

		/// <summary>
		/// Returns a string representation of a field value.
		/// </summary>
		private string GetFieldStringRep(Value val) {
			string res = null;
			switch (val.getType().Type) {
				case DataType.FLOAT:
					FloatValue fv = (FloatValue) val;
					DoubleEx num = fv.Get();
					// An invalid or NaN number yields an empty string, which GetInfo still accepts
					// as the result.
					if (num.Valid && (!Double.IsNaN(num.Value))) {
						// A "format" entry in the value's info wins. Otherwise a value with a
						// non-empty unit uses the unit format, and a unitless one keeps this
						// default.
						string format = "#####e";
						string userFormat = GetInfoString(val, "format");
						string fvUnit = fv.Unit;
						if (userFormat != null && (userFormat.Length > 0)) {
							format = userFormat;
						} else if ((fvUnit != null) && (fvUnit.Length > 0)) {
							format = "#####.p";
						}
						string numStr;
						// A non-null unit is formatted through Unit and appended to the number.
						if (fvUnit != null) {
							Unit unit = Unit.Create(fvUnit);
							numStr = NumberConvert.DoubleToString(num.Value, format, unit);
							numStr = numStr + fvUnit;
						} else {
							numStr = NumberConvert.DoubleToString(num.Value, format);
						}
						// Space between number and unit
						int lastDigitPos = numStr.LastIndexOfAny(Digits);
						// Puts a space between the last digit and any unit text that follows
						// without one. For example, "12W" becomes "12 W", and "12" or "12 W" stay
						// as they are.
						int beginOfUnit = lastDigitPos + 1;
						if (lastDigitPos >= 0 && beginOfUnit < numStr.Length && numStr[beginOfUnit] != ' ') {
							numStr = numStr.Substring(0, beginOfUnit) + ' ' + numStr.Substring(beginOfUnit, numStr.Length - beginOfUnit);
						}
						res = numStr;
					} else {
						res = "";
					}
					break;
				case DataType.TIME:
					// TIME values are read through FloatValue. Without info entries, the text uses
					// seconds as the largest unit and milliseconds as the precision.
					DoubleEx d = ((FloatValue) val).Get();
					if (d.Valid && (!Double.IsNaN(d.Value))) {
						CInteger maxTimeBase = GetInfoInt(val, "maxTimeBase");
						CInteger precision = GetInfoInt(val, "precision");
						TimeBase maxTimeBaseInt = maxTimeBase != null ? (TimeBase)maxTimeBase.intValue() : TimeBase.Seconds;
						TimeBase precisionInt = precision != null ? (TimeBase) precision.intValue() : TimeBase.Milliseconds;
						res = TimeConvert.DoubleAbsTimeToString(d.Value, DateTimeFormat.Date | DateTimeFormat.Time,
							maxTimeBaseInt, precisionInt);
					} else {
						res = "";
					}
					break;
				case DataType.STRING:
					// Types other than FLOAT, TIME and STRING leave res null, and GetInfo treats
					// that as "no text".
					res = ((StringValue) val).Get();
					break;
			}
			return res;
		}

		/// <summary>
		/// Takes the first key that exists in the data set and stops there, whether or not it has a
		/// text form. The result is "" when the set is null, no key exists or the type has no text
		/// form.
		/// </summary>
		private string GetInfo(DataSet sourceData, string[] srcKeys) {
			string s = "";
			if (sourceData != null) {
				for (int i = 0; i < srcKeys.Length; i++) {
					string srcKey = srcKeys[i];
					if (sourceData.exists(srcKey)) {
						Value val = sourceData.getValue(srcKey);
						string r = GetFieldStringRep(val);
						if (r == null) {
							break;
						}
						s = r;
						break;
					}
				}
			}
			return s;
		}

		/// <summary>
		/// Truncation happens before quoting, so a written line is at most 56 characters.
		/// </summary>
		private void WriteInfo(StreamWriter sw, DataSet sourceData, string[] srcKeys) {
			string s = GetInfo(sourceData, srcKeys);
			if (s.Length > MaxInfoLength)
				s = s.Substring(0, MaxInfoLength);			
			sw.WriteLine("\"" + s + "\"");
		}

		/// <summary>
		/// Joins the two fields as "first/second" without quotes and cuts the result to 54
		/// characters. Two missing fields give just "/".
		/// </summary>
		private void WriteInfo(StreamWriter sw, DataSet sourceData, string[] srcKeys1, string[] srcKeys2) {
			string s1 = GetInfo(sourceData, srcKeys1);
			string s2 = GetInfo(sourceData, srcKeys2);
			string s = s1 + '/' + s2;
			if (s.Length > MaxInfoLength)
				s = s.Substring(0, MaxInfoLength);
			sw.WriteLine(s);
		}

		private void WriteSpecification(StreamWriter sw, DataSet expInfo, DataSet sampleInfo) {
			// The 13 lines after the header are identified by position only, so their order must
			// not change.
			sw.WriteLine("\"<SPEC>\"");
			// Sample ID
			WriteInfo(sw, sampleInfo, new string[] { "id" });
			// Sample form
			WriteInfo(sw, sampleInfo, new string[] { "form" });
			// Preparation
			WriteInfo(sw, sampleInfo, new string[] { "preparation" });
			// Atmosphere
			WriteInfo(sw, sampleInfo, new string[] { "atmosphere" });
			// Mass
			WriteInfo(sw, sampleInfo, new string[] { "mass" });
			// Ampoule
			WriteInfo(sw, sampleInfo, new string[] { "ampouleInfo" });
			// Ref sample (type/mass)
			WriteInfo(sw, sampleInfo, new string[] { "referenceSample" }, new string[] { "referenceMass" });
			// Ref ampoule
			WriteInfo(sw, sampleInfo, new string[] { "referenceAmpouleInfo" });
			// Temperature
			WriteInfo(sw, expInfo, new string[] { "general.bathTemperature" });
			// Operator
			WriteInfo(sw, expInfo, new string[] { "administrative.operator" });
			// Department
			WriteInfo(sw, expInfo, new string[] { "administrative.department" });
			// Project
			WriteInfo(sw, expInfo, new string[] { "administrative.project" });
			// Comment
			WriteInfo(sw, expInfo, new string[] { "general.additionalInfo" });
		}
		#region Gathering Information

		/// <summary>
		/// The read lock on the root is held for the whole scan, and the early return releases it
		/// through using.
		/// </summary>
		private SignalInfo[] GetSignalInfos(ResultsDocument resDoc) {
			ArrayList res = new ArrayList();
			DataSet root = resDoc.RootData;
			using (root.Lock(LockType.READ)) {
				DataSet experimentInfo = root.getValueWeak("experimentInfo") as DataSet;
				DataSet samples = experimentInfo == null ? null : experimentInfo.getValueWeak("samples") as DataSet;
				DataSet series = root.getValueWeak("dataSeries") as DataSet;
				if (series == null) {
					return new SignalInfo[0];
				}
				// sampleIds lines up with sampleKeys by index. An entry stays null when the sample
				// has no "sampleId".
				string[] sampleIds = null;
				string[] sampleKeys = null;				
				if (samples != null) {
					sampleKeys = samples.getKeys();
					sampleIds = new string[sampleKeys.Length];
					for (int i = 0; i < sampleKeys.Length; i++) {
						DataSet sample = samples.getDataSet(sampleKeys[i]);
						DataSet sampleInfo = sample.getInfo();
						if (sampleInfo != null && sampleInfo.exists("sampleId")) {
							sampleIds[i] = sampleInfo.getString("sampleId");
						}
					}
				}
				string[] keys = series.getKeys();
				foreach (string key in keys) {
					Value val = series.getValue(key);
					TableValue sigTable = val as TableValue;
					if (sigTable != null) {
						// At least two rows are required, so every signal has at least one time
						// interval.
						if (sigTable.getHeight() >= 2 && sigTable.hasColumn("time") && sigTable.getColumnType("time").Type == DataType.TIME) {
							foreach (string yCol in sigTable.ColumnKeys) {
								if (sigTable.getColumnType(yCol).Type == DataType.FLOAT &&
									sigTable.getColumnUnit(yCol) == "W") {
									// The channel is the number after the last '-' in the series
									// key, plus one. For example, "abc-0" gives 1. A key with no
									// '-', a trailing '-', or non-numeric text leaves -1, and that
									// column is skipped.
									int ch = -1;
									int pos = key.LastIndexOf('-');
									if ((pos >= 0) && (pos < key.Length - 1)) {
										string chStr = key.Substring(pos + 1);
										try {
											ch = int.Parse(chStr);
											ch = ch + 1;
										} catch (FormatException) {
										} catch (OverflowException) {
										}
									}
									if (ch != -1) {
										SignalSection[] sections = GetSections(sigTable);
										SignalSection[] mainSections = GetMainSections(sigTable, yCol);
										DataSet sampleInfo = null;
										if (samples != null) { // Try to locate sample info
											for (int i = 0; i < sampleIds.Length; i++) {
												string sampleId = sampleIds[i];
												// Every sample whose id ends the key is tried, so
												// the last match in key order wins.
												if ((sampleId != null) && key.EndsWith(sampleId)) {
													sampleInfo = samples.getDataSet(sampleKeys[i]);
												}
											}
										}
										// One entry is made per watt column, so a table with
										// several such columns yields several signals with the
										// same channel.
										SignalInfo si = new SignalInfo(sigTable, yCol, series.getLocalizedName(key), ch, sections, mainSections, sampleInfo);
										res.Add(si);
									}
								}
							}
						}
					}
				}
			}
			SignalInfo[] resArray = new SignalInfo[res.Count];
			res.CopyTo(resArray);
			return resArray;
		}
		#endregion


		private int AppendData(StringBuilder dest, IDoubleVector timeColumn, IDoubleVector yColumn, BaselineFunction baselineFunction, double startTime, double endTime, int delta, Extremes extremes) {
			// The pair is reset per call, so the extremes describe only the values going into this
			// file.
			extremes.minHeatFlow = double.MaxValue;
			extremes.maxHeatFlow = double.MinValue;
			int n = 0;
			// Each step averages the signal over a bin of delta seconds, and the last bin is
			// clipped to endTime. For example, start 0, end 25 and delta 10 give bins 0–10, 10–20
			// and 20–25, so n is 3. At most 512 values are written, and the count tells the caller
			// where the next file starts.
			for (double t = startTime; (t < endTime) && (n < DatasPerFile); t += delta, n++) {
				double t2 = Math.Min(endTime, t + delta);
				double integral = DoubleVectorIntegrator.integrate(t, t2, timeColumn, yColumn, true, true);
				if (baselineFunction != null) {
					integral -= baselineFunction.integrate(t, t2);
				}
				// Dividing the baseline-corrected integral by the bin width gives the mean flow.
				// For example, 0.002 J over 10 s gives 0.0002 W, which is written as "200" after
				// scaling to microwatts.
				double avgUs = integral / (t2 - t);
				if (avgUs < extremes.minHeatFlow)
					extremes.minHeatFlow = avgUs;
				if (avgUs > extremes.maxHeatFlow)
					extremes.maxHeatFlow = avgUs;
				string valStr = ((float)(avgUs * 1000000)).ToString("g", CultureInfo.InvariantCulture);
				dest.Append(valStr);
				dest.Append(NewLine);
			}
			return n;
		}

		/// <summary>
		/// Integrates the signal by trapezoids from startTime to endTime, subtracting the baseline
		/// per step. It tracks the running maximum and minimum of the sum. Both start at 0, so the
		/// maximum is never negative and the minimum never positive.
		/// </summary>
		private double CalculateEnergies(IDoubleVector timeColumn, IDoubleVector yColumn, BaselineFunction baselineFunction, double startTime, double endTime, out double maxEnergy, out double minEnergy) {
			double energy = 0;
			minEnergy = 0;
			maxEnergy = 0;
			IncrementalVectorScanner scanner = new IncrementalVectorScanner(timeColumn);
			int i = scanner.findFirstHigher(startTime);
			double prevTime = startTime;
			// Starts at the value interpolated at startTime. If that is NaN, it starts at the
			// sample the scanner returned.
			double prevValue = scanner.interpolate(yColumn, startTime);
			if (double.IsNaN(prevValue)) {
				prevTime = timeColumn[i];
				prevValue = yColumn[i];
			}
			while ((prevTime < endTime) && (i < timeColumn.Count)) {
				double currTime = timeColumn[i];
				double currValue = yColumn[i];
				i++;
				// The final step is clipped to endTime with an interpolated value, so no energy
				// past the range is counted.
				if (currTime > endTime) {
					currTime = endTime;
					currValue = scanner.interpolate(yColumn, currTime);
				}
				if (!double.IsNaN(currValue) && !double.IsNaN(prevValue)) {
					// For example, 1 W and 3 W two seconds apart add (1 + 3) × 2 / 2 = 4 J.
					energy += (prevValue + currValue) * (currTime - prevTime) / 2;
					if (baselineFunction != null) {
						energy -= baselineFunction.integrate(prevTime, currTime);
					}
					if (energy > maxEnergy) {
						maxEnergy = energy;
					}
					if (energy < minEnergy) {
						minEnergy = energy;
					}
				}
				prevTime = currTime;
				prevValue = currValue;
			}			
			return energy;
		}

		private void WriteParam(TextWriter tw, double startTime, int delta, int nDataWritten, Extremes extremes) {
			tw.WriteLine("\"<PARAM>\"");
			// delta / 2 is integer division, so for delta 5 the stamp is startTime + 2 s, in local
			// time.
			DateTime dateTime = TimeConvert.DoubleToLocalDateTime(startTime + delta / 2);
			string dateString = dateTime.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
			string timeString = dateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
			tw.WriteLine("\"{0}\",\"{1}\"", dateString, timeString);
			// For example, a largest absolute flow of 50 µW fails 3, 10 and 30 µW and stops at
			// 100.
			double maxAbsFlow = Math.Max(Math.Abs(extremes.maxHeatFlow), Math.Abs(extremes.minHeatFlow));
			int amplification = 3;
			for (int i = 0; i < StandardAmplifications.Length; i++) {
				amplification = StandardAmplifications[i];
				if (amplification * 0.000001 > maxAbsFlow)
					break;
			}
			tw.WriteLine(String.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", DefaultChannelCode, amplification, delta));
			tw.WriteLine(String.Format(CultureInfo.InvariantCulture, "{0},0", nDataWritten));
			// Flows are written in microwatts, while the energy line below is written in the
			// signal's own units unscaled.
			tw.WriteLine(String.Format(CultureInfo.InvariantCulture, "{0:g},{1:g},{2:g}", (float)(maxAbsFlow * 1000000), (float)(extremes.maxHeatFlow * 1000000), (float)(extremes.minHeatFlow * 1000000)));
			tw.WriteLine(String.Format(CultureInfo.InvariantCulture, "{0:g},{1:g},{2:g}", (float)extremes.endEnergy, (float)extremes.maxEnergy, (float)extremes.minEnergy));
		}

		/// <summary>
		/// Creates or overwrites one file. Data is built in a buffer first, because the PARAM block
		/// needs the flow extremes that AppendData finds and must come before the data. With no
		/// values, the file holds only the SPEC block.
		/// </summary>
		private int ExportSection(string fileName, DataSet expInfo, SignalInfo signalInfo, 
			IDoubleVector timeColumn, IDoubleVector yColumn, BaselineFunction baselineFunction, double startTime, double endTime, int delta, 
			Extremes extremes) {
			int nDataInSection = 0;
			using (StreamWriter sw = new StreamWriter(fileName, false, Encoding.GetEncoding(BomicExporter.CodePage))) {
				sw.NewLine = NewLine;
				WriteSpecification(sw, expInfo, signalInfo.SampleInfo);
				StringBuilder sb = new StringBuilder();
				TableValue tv = signalInfo.SignalTable;
				nDataInSection = AppendData(sb, timeColumn, yColumn, baselineFunction, startTime, endTime, delta, extremes);
				if (nDataInSection > 0) {
					WriteParam(sw, startTime, delta, nDataInSection, extremes);
					sw.WriteLine("\"<DATA>\"");
					sw.Write(sb.ToString());
				}
			}
			return nDataInSection;
		}

		private void ExportSingleSignal(string baseFileName, int nFiles, DataSet expInfo, SignalInfo signalInfo, 
			bool onlyMainSections, bool subtractBaseline, bool newFileOnGap) {
			// Main sections carry baselines. The plain connected sections do not, which is why the
			// baseline option depends on main sections.
			SignalSection[] sections;
			if (onlyMainSections) {
				sections = signalInfo.GetMainSections();
			} else {
				sections = signalInfo.GetSignalSections();
			}
			if (sections.Length == 0)
				return;
			TableValue signalTable = signalInfo.SignalTable;
			using (signalTable.Lock(LockType.READ)) {
				IDoubleVector timeColumn = signalTable.getTimeColumn("time");
				IDoubleVector yColumn = signalTable.getDoubleColumn(signalInfo.YColumnKey);
				// The dialog offers baseline subtraction only for main sections that all have a
				// baseline function.
				BaselineFunction baseline = subtractBaseline ? new SectionsBaseline(sections, signalInfo.YColumnKey) : null;

				// Without gap splitting, one range runs from the first run's start to the last
				// run's end, gaps included. The whole-second step keeps the bin count within
				// nFiles × 512. For example, 10000 s with one file gives round(10000 / 511) = 20,
				// and ceil(10000 / 20) + 1 = 501 ≤ 512, so the loop below is not needed.
				if (!newFileOnGap) {
					double startTime = sections[0].StartTime;
					double endTime = sections[sections.Length - 1].EndTime;
					double totalDuration = endTime - startTime;
					int n = nFiles * DatasPerFile;
					int delta = (int)Math.Round(totalDuration / (n - 1));
					if (delta == 0)
						delta = 1;
					int nData = (int) Math.Ceiling(totalDuration / delta) + 1;
					while (nData > n) {
						delta += 1;
						nData = (int) Math.Ceiling(totalDuration / delta) + 1;
					}
					Extremes exEx = new Extremes();
					// Energies are computed once for the whole range, and every file of that range
					// repeats them.
					exEx.endEnergy = CalculateEnergies(timeColumn, yColumn, baseline, startTime, endTime, out exEx.maxEnergy, out exEx.minEnergy);
					int iSection = 0;
					// 65 is 'A', so files become .A, .B and so on. Each file takes up to 512 bins,
					// and t advances by the bins actually written.
					for (double t = startTime; t < endTime; iSection++) {
						int nDataInSection = ExportSection(baseFileName + '.' + (char)(iSection + 65), expInfo, signalInfo, timeColumn, yColumn, baseline, t, endTime, delta, exEx);
						t += nDataInSection * delta;
					}
				} else {
					// With gap splitting, the step is sized from the summed run lengths rather
					// than the span. Each run then starts its own file or files, and the letter
					// counter continues across runs.
					double totalDuration = signalInfo.SectionsDuration;
					int n = nFiles * DatasPerFile;
					int delta = (int)Math.Round(totalDuration / (n - 1));
					if (delta == 0)
						delta = 1;
					int nData = (int) Math.Ceiling(totalDuration / delta) + 1;
					while (nData > n) {
						delta += 1;
						nData = (int) Math.Ceiling(totalDuration / delta) + 1;
					}
					int iSection = 0;
					for (int s = 0; s < sections.Length; s++) {
						double startTime = sections[s].StartTime;
						double endTime = sections[s].EndTime;
						Extremes exEx = new Extremes();
						// Energies here cover only the current run, so each run's files carry that
						// run's totals.
						exEx.endEnergy = CalculateEnergies(timeColumn, yColumn, baseline, startTime, endTime, out exEx.maxEnergy, out exEx.minEnergy);
						for (double t = startTime; t < endTime; iSection++) {
							int nDataInSection = ExportSection(baseFileName + '.' + (char)(iSection + 65), expInfo, signalInfo, timeColumn, yColumn, baseline, t, endTime, delta, exEx);
							t += nDataInSection * delta;
						}
					}
				}
			}
		}
		#endregion
	}
}
