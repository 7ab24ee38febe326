using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Results
{
	/// <summary>
	/// Exposes the experiment information of a results data set ("experimentInfo": general,
	/// samples, administrative; "dataSeries") as labelled texts for the exporters and the report
	/// builder. A field is a plain value (number, time, text, yes/no) with a localized name; values
	/// without one are not shown. The derived class says how a text is wrapped for its output and
	/// which hard space goes between a number and its unit.
	/// </summary>
	public abstract class ExpInfoExposer
	{
		private static readonly char[] Digits = "0123456789".ToCharArray();

		private DataSet resultsData;
		private bool hideEmptyFields;
		private string timeFormat;
		// Numbers are written with '.' unless an exporter asks for the user's culture: a comma
		// separated file must not get commas inside its numbers.
		private CultureInfo cultureInfo = CultureInfo.InvariantCulture;

		protected ExpInfoExposer(DataSet resultsData)
		{
			this.resultsData = resultsData;
		}

		protected ExpInfoExposer(ResultsDocument resultsDocument)
			: this(resultsDocument.RootData)
		{
		}

		protected abstract string WrapString(string str);

		protected abstract string HardSpace
		{
			get;
		}

		public CultureInfo CultureInfo
		{
			get { return cultureInfo; }
			set { cultureInfo = value; }
		}

		/// <summary>
		/// When set, fields whose text is empty are left out.
		/// </summary>
		public bool HideEmptyFields
		{
			get { return hideEmptyFields; }
			set { hideEmptyFields = value; }
		}

		/// <summary>
		/// A .NET date and time format for time values; without one they are written as date and
		/// time to the precision their info asks for.
		/// </summary>
		public void SetTimeFormat(string format)
		{
			this.timeFormat = format;
		}

		public ExposeOptions Options
		{
			get { return GetOptions(resultsData); }
		}

		#region Nested types

		public class FieldStrRep
		{
			private string str;

			public FieldStrRep(string str)
			{
				this.str = str;
			}

			public string String
			{
				get { return str; }
			}
		}

		public class LabeledFieldStrRep : FieldStrRep
		{
			private string label;

			public LabeledFieldStrRep(string label, string str)
				: base(str)
			{
				this.label = label;
			}

			public string Label
			{
				get { return label; }
			}
		}

		public class KeyAndName
		{
			private string key;
			private string localizedName;

			public KeyAndName(string key, string localizedName)
			{
				this.key = key;
				this.localizedName = localizedName;
			}

			public string Key
			{
				get { return key; }
			}

			public string LocalizedName
			{
				get { return localizedName; }
			}
		}

		/// <summary>
		/// One x-y plot of a data series table, as its info's "plots" define it.
		/// </summary>
		public class Plot
		{
			private string localizedName;
			private string xColumnName;
			private string yColumnName;

			internal Plot(string localizedName, string xColumnName, string yColumnName)
			{
				this.localizedName = localizedName;
				this.xColumnName = xColumnName;
				this.yColumnName = yColumnName;
			}

			public string LocalizedName
			{
				get { return localizedName; }
			}

			public string XColumnName
			{
				get { return xColumnName; }
			}

			public string YColumnName
			{
				get { return yColumnName; }
			}
		}

		/// <summary>
		/// A data series table with its plots, and the device interface of the sample it was
		/// measured on (null when no sample matches it).
		/// </summary>
		public class Curve
		{
			private string key;
			private string localizedName;
			private string idDeviceInterface;
			private Plot[] plots;
			private Plot defaultPlot;

			internal Curve(string key, string localizedName, string idDeviceInterface, Plot[] plots, Plot defaultPlot)
			{
				this.key = key;
				this.localizedName = localizedName;
				this.idDeviceInterface = idDeviceInterface;
				this.plots = plots;
				this.defaultPlot = defaultPlot;
			}

			public string Key
			{
				get { return key; }
			}

			public string LocalizedName
			{
				get { return localizedName; }
			}

			public string IdDeviceInterface
			{
				get { return idDeviceInterface; }
			}

			public int NumPlots
			{
				get { return plots.Length; }
			}

			public Plot GetPlot(int index)
			{
				return plots[index];
			}

			public Plot DefaultPlot
			{
				get { return defaultPlot; }
			}
		}

		public class SampleInfo
		{
			internal string key;
			internal string localizedName;
			internal string idDeviceInterface;

			internal SampleInfo(string key, string localizedName, string idDeviceInterface)
			{
				this.key = key;
				this.localizedName = localizedName;
				this.idDeviceInterface = idDeviceInterface;
			}
		}

		/// <summary>
		/// What a results data set has to offer: its sections, samples and curves.
		/// </summary>
		public class ExposeOptions
		{
			internal bool summary;
			internal bool generalExperimentInfo;
			internal bool sampleInfo;
			internal bool administrative;
			internal bool wizardSettings;
			internal bool devices;
			internal bool areSamplesMatched;
			internal SampleInfo[] sampleInfos = new SampleInfo[0];
			internal Curve[] curves = new Curve[0];

			public bool Summary
			{
				get { return summary; }
			}

			public bool GeneralExperimentInfo
			{
				get { return generalExperimentInfo; }
			}

			public bool SampleInfo
			{
				get { return sampleInfo; }
			}

			public bool Administrative
			{
				get { return administrative; }
			}

			public bool WizardSettings
			{
				get { return wizardSettings; }
			}

			public bool Devices
			{
				get { return devices; }
			}

			public bool Graphs
			{
				get { return curves.Length > 0; }
			}

			/// <summary>
			/// True when every sample is measured on the device interface of some curve, so the
			/// samples can be taken from the curves chosen.
			/// </summary>
			public bool AreSamplesMatched
			{
				get { return areSamplesMatched; }
			}

			public int NumSampleInfos
			{
				get { return sampleInfos.Length; }
			}

			public SampleInfo GetSampleInfo(int index)
			{
				return sampleInfos[index];
			}

			public int NumCurves
			{
				get { return curves.Length; }
			}

			public Curve GetCurve(int index)
			{
				return curves[index];
			}
		}

		#endregion Nested types

		#region Options

		/// <summary>
		/// The sections that the results data holds, its samples (with the device interface named
		/// by their info's "sampleId") and its data series tables with their plots. Wizard settings
		/// and devices are not offered: the exporters and the report write only their headings.
		/// </summary>
		public static ExposeOptions GetOptions(DataSet resultsData)
		{
			ExposeOptions options = new ExposeOptions();
			DataSet experimentInfo = resultsData.getValueWeak("experimentInfo") as DataSet;
			if (experimentInfo != null)
			{
				options.summary = true;
				options.generalExperimentInfo = experimentInfo.getValueWeak("general") is DataSet;
				options.administrative = experimentInfo.getValueWeak("administrative") is DataSet;
				DataSet samples = experimentInfo.getValueWeak("samples") as DataSet;
				if (samples != null)
				{
					List<SampleInfo> sampleInfos = new List<SampleInfo>();
					foreach (string key in samples.getKeys())
					{
						DataSet sample = samples.getValueWeak(key) as DataSet;
						if (sample == null)
							continue;
						DataSet info = sample.getInfo();
						StringValue sampleId = info == null ? null : info.getValueWeak("sampleId") as StringValue;
						sampleInfos.Add(new SampleInfo(key, samples.getLocalizedName(key), sampleId == null ? null : sampleId.Get()));
					}
					options.sampleInfos = sampleInfos.ToArray();
					options.sampleInfo = options.sampleInfos.Length > 0;
				}
			}

			DataSet dataSeries = resultsData.getValueWeak("dataSeries") as DataSet;
			if (dataSeries != null)
			{
				List<Curve> curves = new List<Curve>();
				foreach (string key in dataSeries.getKeys())
				{
					TableValue table = dataSeries.getValueWeak(key) as TableValue;
					if (table == null)
						continue;
					List<Plot> plots = new List<Plot>();
					Plot defaultPlot = null;
					foreach (PredefinedValuePlot.PlotInfo plotInfo in PredefinedValuePlot.getPlotInfos(table, true))
					{
						PredefinedValuePlot.XYPlotInfo xyInfo = plotInfo as PredefinedValuePlot.XYPlotInfo;
						// The report wizard finds a curve's chosen plots by name: a plot named as one
						// before it is left out (the plots derived from a table are all named by one
						// resource key here, and the wizard added the first of them once for each).
						if (xyInfo == null || plots.Exists(p => p.LocalizedName == xyInfo.localizedPlotName))
							continue;
						Plot plot = new Plot(xyInfo.localizedPlotName, xyInfo.xColumn, xyInfo.yColumn);
						plots.Add(plot);
						if (xyInfo.isDefault && defaultPlot == null)
							defaultPlot = plot;
					}
					string sampleKey = ResultsDataSetHelper.GetSampleKeyFromSignal(resultsData, key);
					string idDeviceInterface = null;
					foreach (SampleInfo sampleInfo in options.sampleInfos)
					{
						if (sampleInfo.key == sampleKey)
							idDeviceInterface = sampleInfo.idDeviceInterface;
					}
					curves.Add(new Curve(key, dataSeries.getLocalizedName(key), idDeviceInterface, plots.ToArray(), defaultPlot));
				}
				options.curves = curves.ToArray();
			}

			options.areSamplesMatched = options.sampleInfos.Length > 0;
			foreach (SampleInfo sampleInfo in options.sampleInfos)
			{
				bool matched = false;
				foreach (Curve curve in options.curves)
				{
					if (sampleInfo.idDeviceInterface != null && sampleInfo.idDeviceInterface == curve.IdDeviceInterface)
						matched = true;
				}
				if (!matched)
					options.areSamplesMatched = false;
			}
			return options;
		}

		#endregion Options

		#region Fields

		/// <summary>
		/// The labelled text of a field, or null when the value is no field or is empty while
		/// empty fields are hidden.
		/// </summary>
		public LabeledFieldStrRep GetFieldStringRep(string label, Value val)
		{
			if (label == null || val == null)
				return null;
			string str = GetFieldString(val);
			if (str == null || (hideEmptyFields && str.Length == 0))
				return null;
			return new LabeledFieldStrRep(label, str);
		}

		/// <summary>
		/// The field at a path, labelled with its localized name; null where the path holds no
		/// value or the value has no localized name.
		/// </summary>
		public LabeledFieldStrRep GetFieldStringRep(DataSet dataset, string path)
		{
			if (!dataset.exists(path))
				return null;
			return GetFieldStringRep(dataset.getLocalizedName(path), dataset.getValue(path));
		}

		/// <summary>
		/// The fields directly in a data set, in key order; nested data sets and vectors are not
		/// fields.
		/// </summary>
		public LabeledFieldStrRep[] GetDataSetFields(DataSet dataset)
		{
			List<LabeledFieldStrRep> fields = new List<LabeledFieldStrRep>();
			foreach (string key in dataset.getKeys())
			{
				LabeledFieldStrRep field = GetFieldStringRep(dataset, key);
				if (field != null)
					fields.Add(field);
			}
			return fields.ToArray();
		}

		/// <summary>
		/// The text of a plain value in this exposer's culture, wrapped for the output (so a
		/// decimal comma stays inside its field); "" for an undefined value, null for any other
		/// value.
		/// </summary>
		private string GetFieldString(Value val)
		{
			string str = GetPlainFieldString(val);
			return str == null || str.Length == 0 ? str : WrapString(str);
		}

		private string GetPlainFieldString(Value val)
		{
			CultureInfo previous = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = cultureInfo;
			try
			{
				switch (val.getType().Type)
				{
					case DataType.FLOAT:
						return GetFloatString((FloatValue)val);
					case DataType.TIME:
						return GetTimeString((FloatValue)val);
					case DataType.STRING:
						string str = ((StringValue)val).Get();
						return str == null ? "" : str;
					case DataType.BOOLEAN:
						CBoolean b = ((BooleanValue)val).Get();
						return b == null ? "" : (b.booleanValue() ? "Yes" : "No");
					case DataType.INTEGER:
						CInteger i = ((IntegerValue)val).Get();
						return i == null ? "" : i.intValue().ToString(cultureInfo);
					case DataType.LONG:
						LongEx l = ((LongValue)val).Get();
						return l.Valid ? l.Value.ToString(cultureInfo) : "";
					default:
						return null;
				}
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = previous;
			}
		}

		private static string GetInfoString(Value val, string path)
		{
			DataSet info = val.getInfo();
			if (info == null || !info.exists(path))
				return null;
			return info.getString(path);
		}

		/// <summary>
		/// The number in the format its info gives, else with an SI prefix where it has a unit, and
		/// the unit after a hard space.
		/// </summary>
		private string GetFloatString(FloatValue fv)
		{
			DoubleEx num = fv.Get();
			if (!num.Valid || Double.IsNaN(num.Value))
				return "";
			string format = ValueStringFormats.DefaultFloatFormat;
			string userFormat = GetInfoString(fv, "format");
			string fvUnit = fv.Unit;
			if (userFormat != null && userFormat.Length > 0)
				format = userFormat;
			else if (fvUnit != null && fvUnit.Length > 0)
				format = ValueStringFormats.DefaultUnitFloatFormat;
			if (fvUnit == null || fvUnit.Length == 0)
				return NumberConvert.DoubleToString(num.Value, format);
			string numStr = NumberConvert.DoubleToString(num.Value, format, Unit.Create(fvUnit)) + fvUnit;
			int beginOfUnit = numStr.LastIndexOfAny(Digits) + 1;
			if (beginOfUnit > 0 && beginOfUnit < numStr.Length)
				numStr = numStr.Substring(0, beginOfUnit) + HardSpace + numStr.Substring(beginOfUnit).TrimStart(' ');
			return numStr;
		}

		private string GetTimeString(FloatValue tv)
		{
			DoubleEx d = tv.Get();
			if (!d.Valid || Double.IsNaN(d.Value))
				return "";
			if (timeFormat != null)
				return TimeConvert.DoubleToLocalDateTime(d.Value).ToString(timeFormat, cultureInfo);
			DataSet info = tv.getInfo();
			CInteger maxTimeBase = info == null ? null : info.getValueWeak("maxTimeBase") == null ? null : info.getInteger("maxTimeBase");
			CInteger precision = info == null ? null : info.getValueWeak("precision") == null ? null : info.getInteger("precision");
			return TimeConvert.DoubleAbsTimeToString(d.Value, DateTimeFormat.Date | DateTimeFormat.Time,
				maxTimeBase != null ? (TimeBase)maxTimeBase.intValue() : TimeBase.Seconds,
				precision != null ? (TimeBase)precision.intValue() : TimeBase.Milliseconds);
		}

		#endregion Fields

		#region Samples and components

		/// <summary>
		/// "Name 2" for the second component of a vector named "Name", with the component's own
		/// name after it where it has one.
		/// </summary>
		public string GetPrintNameOfComponent(DataSet component, string locName, int indexComponent)
		{
			string printName = locName + " " + (indexComponent + 1);
			StringValue name = component.getValueWeak("name") as StringValue;
			if (name != null && name.Get() != null && name.Get().Length > 0)
				printName += ": " + name.Get();
			return printName;
		}

		/// <summary>
		/// The print names of the components of the vector at path.keyVector in a sample.
		/// </summary>
		public string[] GetComponentNames(DataSet sample, string keyVector, string locNameVector, string path)
		{
			List<string> names = new List<string>();
			DataSet baseSample = path.Length == 0 ? sample : sample.getValueWeak(path) as DataSet;
			VectorValue components = baseSample == null ? null : baseSample.getValueWeak(keyVector) as VectorValue;
			if (components != null)
			{
				for (int i = 0; i < components.Count; i++)
				{
					DataSet component = components[i] as DataSet;
					if (component != null)
						names.Add(GetPrintNameOfComponent(component, locNameVector, i));
				}
			}
			return names.ToArray();
		}

		/// <summary>
		/// The vectors of data sets (components such as reactants) at a path in any of the samples,
		/// in the order first found.
		/// </summary>
		public KeyAndName[] GetSubDataSetVectors(DataSet samples, string[] sampleKeys, string path)
		{
			return GetSubValues(samples, sampleKeys, path, true);
		}

		/// <summary>
		/// The data sets nested at a path in any of the samples, in the order first found.
		/// </summary>
		public KeyAndName[] GetSubDataSets(DataSet samples, string[] sampleKeys, string path)
		{
			return GetSubValues(samples, sampleKeys, path, false);
		}

		private KeyAndName[] GetSubValues(DataSet samples, string[] sampleKeys, string path, bool vectors)
		{
			List<KeyAndName> found = new List<KeyAndName>();
			List<string> keysFound = new List<string>();
			foreach (string sampleKey in sampleKeys)
			{
				DataSet sample = samples.getValueWeak(sampleKey) as DataSet;
				DataSet pathSample = sample == null || path.Length == 0 ? sample : sample.getValueWeak(path) as DataSet;
				if (pathSample == null)
					continue;
				foreach (string key in pathSample.getKeys())
				{
					Value val = pathSample.getValueWeak(key);
					bool wanted = vectors ? IsDataSetVector(val) : val is DataSet;
					if (wanted && !keysFound.Contains(key) && pathSample.getLocalizedName(key) != null && !IsEmpty(val))
					{
						keysFound.Add(key);
						found.Add(new KeyAndName(key, pathSample.getLocalizedName(key)));
					}
				}
			}
			return found.ToArray();
		}

		private static bool IsDataSetVector(Value val)
		{
			VectorValue vector = val as VectorValue;
			return vector != null && vector.Count > 0 && vector[0] is DataSet;
		}

		/// <summary>
		/// True when a value shows no text: a field with an empty text, or a data set or vector
		/// of data sets holding only such values.
		/// </summary>
		private bool IsEmpty(Value val)
		{
			DataSet dataset = val as DataSet;
			if (dataset != null)
			{
				foreach (string key in dataset.getKeys())
				{
					if (dataset.getLocalizedName(key) != null && !IsEmpty(dataset.getValueWeak(key)))
						return false;
				}
				return true;
			}
			if (IsDataSetVector(val))
			{
				VectorValue vector = (VectorValue)val;
				for (int i = 0; i < vector.Count; i++)
				{
					DataSet component = vector[i] as DataSet;
					if (component != null && !IsEmpty(component))
						return false;
				}
				return true;
			}
			string str = val == null ? null : GetFieldString(val);
			return str == null || str.Length == 0;
		}

		private bool IsSampleEmpty(string key)
		{
			DataSet samples = resultsData.getValueWeak("experimentInfo.samples") as DataSet;
			return samples == null || IsEmpty(samples.getValueWeak(key));
		}

		public bool AreAllSamplesEmpty(string[] keys)
		{
			foreach (string key in keys)
			{
				if (!IsSampleEmpty(key))
					return false;
			}
			return true;
		}

		/// <summary>
		/// The keys of the samples that show some text, in the given order.
		/// </summary>
		public string[] FilterEmptySamples(string[] keys)
		{
			List<string> filtered = new List<string>();
			foreach (string key in keys)
			{
				if (!IsSampleEmpty(key))
					filtered.Add(key);
			}
			return filtered.ToArray();
		}

		/// <summary>
		/// Where the samples' names differ only in a number at their ends ("Channel 1",
		/// "Channel 2"), those numbers, one a key; else null.
		/// </summary>
		public string[] HackExtractSampleShortNames(string[] keys)
		{
			DataSet samples = resultsData.getValueWeak("experimentInfo.samples") as DataSet;
			if (samples == null || keys.Length == 0)
				return null;
			string[] shortNames = new string[keys.Length];
			string commonPrefix = null;
			for (int i = 0; i < keys.Length; i++)
			{
				string name = samples.getLocalizedName(keys[i]);
				if (name == null)
					return null;
				int start = name.Length;
				while (start > 0 && Char.IsDigit(name[start - 1]))
					start--;
				if (start == name.Length)
					return null;
				string prefix = name.Substring(0, start);
				if (commonPrefix != null && commonPrefix != prefix)
					return null;
				commonPrefix = prefix;
				shortNames[i] = name.Substring(start);
			}
			return shortNames;
		}

		#endregion Samples and components
	}
}
