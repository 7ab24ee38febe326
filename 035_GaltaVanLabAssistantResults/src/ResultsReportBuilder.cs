/*
 * Turns a results document's data into a report document. generateReport loads a layout, writes
 * one RTF text section for each enabled setting, and then adds graphs built from the data series.
 * Text passes from the results data set through the nested Exposer, which turns data sets into
 * labeled field strings, and then through ReportBuilder's print methods into the RTF range. Sample
 * information is printed either as label lines that name their samples or as tables with one
 * column per sample, and both forms share the same label-grouping and duplicate-merging helpers.
 * Sample contexts are keyed by localized sample name, and CreateSampleContexts must fill them
 * before any helper that looks them up runs.
 */
using System;
using System.Collections;
using GaltaVan.Util;
using System.Text;
using GaltaVan.UI.RichTexts;
using GaltaVan.Core;
using GaltaVan.Configuration;
using GaltaVan.DataSets;
using GaltaVan.Export;
using GaltaVan.Export.Core;
using GaltaVan.Export.Summary;
using GaltaVan.Parse;
using GaltaVan.Documents;
using GaltaVan.Windows;

using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.SecurityClient;
using GaltaVan.LabAssistant.Report.Generator;
using GaltaVan.LabAssistant.Report.Graph;
using ReportBuilder=GaltaVan.LabAssistant.Report.Generator.ReportBuilder;
using GaltaVan.LabAssistant.Results;

namespace GaltaVan.LabAssistant.Results
{
	/// <summary>
	/// Builds reports for Results data sets.
	/// </summary>
	public class ResultsReportBuilder : ReportBuilder
	{
		public static void registerSummarizer() {
		}

		/// <summary>
		/// Assignment order matters: the Exposer's base constructor reads owner.resultsDocument, so
		/// resultsDocument must be set before the Exposer is created at the end.
		/// </summary>
		public ResultsReportBuilder(ResultsDocument resultsDocument)
		{
			this.resultsDocument = resultsDocument;
			rootReference = DocumentRootReference.GetRootReference(resultsDocument, true);
			resultsData = resultsDocument.RootData;
			expInfoExposer = new Exposer(this);
		}

		static private readonly char[] digits = "0123456789".ToCharArray();

        #region Settings

        /// <summary>
        /// Section switches for one report run. All fields are bools, so the MemberwiseClone in
        /// Clone yields a fully independent copy.
        /// </summary>
        public class ReportSettings : ICloneable
		{
			internal bool includeSummary;
			internal bool includeGeneralExperimentInfo;
			internal bool includeSampleInfo;
			internal bool includeAdministrative;
			internal bool includeWizardSettings;
			internal bool includeDevices;
			internal bool includeGraphs;
			internal bool hideEmptyFields;
			internal bool useTables;

			public object Clone() {
				return this.MemberwiseClone();
			}
		}

        /// <summary>
        /// Names one entry under the data series and the X/Y column pairs to plot from it;
        /// GenerateDataSeriesPlots reads it.
        /// </summary>
        public class CurveSetting
        {
            internal string curveKey;
            internal ExpInfoExposer.Plot[] plots;
        }

        /// <summary>
        /// One graph in the report, drawn from every listed curve.
        /// </summary>
        public class GraphSetting
        {
            internal CurveSetting[] curves;
        }

        /// <summary>
        /// Caller's choice of the samples to report, by key, and of the graphs to draw.
        /// </summary>
        public class SampleAndGraphSettings
        {
            internal string[] sampleKeys;
            internal GraphSetting[] graphs;
        }

        /// <summary>
        /// A single static instance shared by every builder. SetDefaultReportSettings writes into
        /// it directly, so a change affects all later readers of DefaultReportSettings.
        /// </summary>
        private static ReportSettings defaultReportSettings;

        /// <summary>
        /// includeWizardSettings and includeDevices stay false by default; every other section
        /// switch, hideEmptyFields and useTables start true.
        /// </summary>
        static ResultsReportBuilder()
        {
            ReportSettings rs = new ReportSettings();
            rs.includeSummary = true;
            rs.includeGeneralExperimentInfo = true;
            rs.includeSampleInfo = true;
            rs.includeAdministrative = true;
            rs.includeGraphs = true;
            rs.hideEmptyFields = true;
            rs.useTables = true;
            defaultReportSettings = rs;
        }

        /// <summary>
        /// Returns a clone, so callers can edit their copy without changing the shared defaults.
        /// </summary>
        public static ReportSettings DefaultReportSettings
        {
            get
            {
                return (ReportSettings)defaultReportSettings.Clone();
            }
        }

        public class ReportOptions
        {
            private ExpInfoExposer.ExposeOptions exposeOptions;

            internal ReportOptions(ExpInfoExposer.ExposeOptions exposeOptions)
            {
                this.exposeOptions = exposeOptions;
            }

            public ExpInfoExposer.ExposeOptions ExposeOptions
            {
                get
                {
                    return this.exposeOptions;
                }
            }
        }

        /// <summary>
        /// Builds a new wrapper on each call around the exposer's current expose options.
        /// </summary>
        public ReportOptions Options
        {
            get
            {
                ExpInfoExposer.ExposeOptions expOptions = this.expInfoExposer.Options;
                ReportOptions options = new ReportOptions(expOptions);
                return options;
            }
        }

		/// <summary>
		/// Copies a section switch into the shared defaults only when the exposer offers that
		/// section, so switches for sections the exposer hides keep their old default.
		/// hideEmptyFields is always copied. useTables is never copied here.
		/// </summary>
		public void SetDefaultReportSettings(ReportSettings settings)
		{
			ReportOptions options = this.Options;
            ExpInfoExposer.ExposeOptions expOptions = options.ExposeOptions;
            if (expOptions.Summary)
            {
                defaultReportSettings.includeSummary = settings.includeSummary;
            }
            if (expOptions.GeneralExperimentInfo)
            {
                defaultReportSettings.includeGeneralExperimentInfo = settings.includeGeneralExperimentInfo;
            }
            if (expOptions.SampleInfo)
            {
                defaultReportSettings.includeSampleInfo = settings.includeSampleInfo;
            }
            if (expOptions.Administrative)
            {
                defaultReportSettings.includeAdministrative = settings.includeAdministrative;
            }
            if (expOptions.WizardSettings)
            {
                defaultReportSettings.includeWizardSettings = settings.includeWizardSettings;
            }
            if (expOptions.Devices)
            {
                defaultReportSettings.includeDevices = settings.includeDevices;
            }
            if (expOptions.Graphs)
            {
                defaultReportSettings.includeGraphs = settings.includeGraphs;
            }
            defaultReportSettings.hideEmptyFields = settings.hideEmptyFields;
		}
        #endregion Settings

        #region Utilities

        /// <summary>
		/// Gets the report layout data set.
		/// </summary>
		/// <returns>The report layout data set.</returns>
		private DataSet getReportLayout() {
			// Loads the named headed value from Results.lot under the internal application data
			// folder and returns its "layout" sub data set. ReportGenerator is built from this
			// layout.
			string dataDir = LabAssistantSettings.InternalApplicationDataFolder;
			HeadedValue hv = HeadedValue.readHeadedValue(dataDir + @"\Results\Results.lot", "Lab Assistant Report Layout").HeadedValue;
			DataSet showAllLayout = hv.Value;
            DataSet ds = showAllLayout.getDataSet("layout");
            return ds;
		}
        #endregion Utilities

		private void OutputField(string label, Value val)
		{
			// The exposer decides the label and text. A null result means nothing is printed, not
			// even the label.
			ExpInfoExposer.LabeledFieldStrRep fieldRep = expInfoExposer.GetFieldStringRep(label, val);
			if(fieldRep == null) return;
			this.Print(fieldRep.Label + ":\t");
			this.Print(fieldRep.String);
			this.EndLine();
		}

		private void OutputField(DataSet dataset, string path, string label)
		{
			// Skips fields whose path does not exist in the data set, so no empty line is written
			// for them.
			if(!dataset.exists(path)) return;
			Value val = dataset.getValue(path);
			OutputField(label, val);
		}

		private void OutputField(DataSet dataset, string path)
		{
			// The label comes from the data set's localized name for the path; fields without one
			// are skipped.
			string label = dataset.getLocalizedName(path);
			if(label == null) return;
			OutputField(dataset, path, label);
		}

		private void OutputDataSetFields(DataSet dataset)
		{
			// Emits every field the exposer returns for the data set through the base class's
			// two-string OutputField, one label/value line each.
			ExpInfoExposer.LabeledFieldStrRep[] fields = expInfoExposer.GetDataSetFields(dataset);
			foreach(ExpInfoExposer.LabeledFieldStrRep field in fields)
			{
				base.OutputField(field.Label, field.String);
			}
		}

		/// <summary>
		/// Writes a tab-separated table. The header row starts each column with a tab, which leaves
		/// the first column for row labels. Each fields[j] must have at least columnHeaders.Length
		/// entries. A null entry leaves that cell empty but still emits its tab, so later columns
		/// stay aligned.
		/// </summary>
		private void OutputTable(string[] columnHeaders, string[] rowLabels, ExpInfoExposer.FieldStrRep[][] fields, ReportBuilder.HeaderFormat hfTableHeader, ReportBuilder.HeaderFormat hfTable)
		{
			StringBuilder tableHeader = new StringBuilder();
			int i;
			for(i = 0; i < columnHeaders.Length; i++)
			{
				tableHeader.Append('\t');
				tableHeader.Append(columnHeaders[i]);
			}
			PrintHeader(tableHeader.ToString(), hfTableHeader, true);

			// setup table
			rtfRange.ParagraphFormat = hfTable.paragraphFormat;
			rtfRange.CharFormat = hfTable.charFormat;
			
			StringBuilder line = new StringBuilder();
			for(int j = 0; j < rowLabels.Length; j++)
			{
				line.Append(rowLabels[j] + ":");
				ExpInfoExposer.FieldStrRep[] fieldsCR = fields[j];
				for(i = 0; i < columnHeaders.Length; i++)
				{
					line.Append('\t');
					ExpInfoExposer.FieldStrRep field = fieldsCR[i];
					if(field != null)
					{
						line.Append(field.String);
					}
				}
				PrintLine(line.ToString());
				// Reuses the same StringBuilder for every row; clearing it here keeps one row's
				// text out of the next.
				line.Length = 0;
			}
		}

		/// <summary>
		/// Common base type for the per-field context arrays. Every instance built in this class is
		/// a SampleInfoContext, and the casts elsewhere rely on that.
		/// </summary>
		private class Context
		{
		}

		/// <summary>
		/// Holds the format string that all samples in one report batch share when short channel
		/// names are available. GetTextRepOfSampleSet compares these objects by reference to decide
		/// whether it can format one joined list.
		/// </summary>
		private class CommonSampleInfoContext
		{
			private string shortFormat;

			internal CommonSampleInfoContext(string shortFormat)
			{
				this.shortFormat = shortFormat;
			}

			internal string ShortFormat
			{
				get
				{
					return shortFormat;
				}
			}
		}

		private class SampleInfoContext : Context
		{
			private string name;
			private string key;
			private CommonSampleInfoContext commonContext;
			private string channelStr;

			/// <summary>
			/// Used when no short names exist: the display name is the sample's localized name, and
			/// CommonContext stays null.
			/// </summary>
			internal SampleInfoContext(string name, string key)
			{
				this.name = name;
				this.key = key;
			}

			/// <summary>
			/// Used with short names: the display name is the shared format applied to this
			/// sample's channel string.
			/// </summary>
			internal SampleInfoContext(CommonSampleInfoContext commonContext, string channelStr, string key)
			{
				this.commonContext = commonContext;
				this.channelStr = channelStr;
				this.key = key;
				this.name = string.Format(commonContext.ShortFormat, channelStr);
			}

			internal string Name
			{
				get
				{
					return name;
				}
			}

			internal string Key
			{
				get
				{
					return key;
				}
			}

			internal CommonSampleInfoContext CommonContext
			{
				get
				{
					return commonContext;
				}
			}

			internal string ChannelString
			{
				get
				{
					return channelStr;
				}
			}
		}

		/// <summary>
		/// One labeled value plus the samples it applies to. nContexts counts the slots in use and
		/// can be smaller than contexts.Length after growth. Callers set nContexts to 0 to mean the
		/// value holds for all samples, and output then prints no sample list.
		/// </summary>
		private class ContextdLabeledStr
		{
			internal ExpInfoExposer.LabeledFieldStrRep labeledStr; 
			internal Context[] contexts;
			internal int nContexts;

			internal ContextdLabeledStr(ExpInfoExposer.LabeledFieldStrRep labeledStr, Context context)
			{
				this.labeledStr = labeledStr;
				this.contexts = new Context[]{context};
				nContexts = 1;
			}

			/// <summary>
			/// Used by MergeDuplicates so that adding contexts to the merged entry works on a new
			/// object rather than the caller's entry.
			/// </summary>
			internal ContextdLabeledStr(ContextdLabeledStr src)
			{
				this.labeledStr = src.labeledStr;
				this.contexts = MemUtilities.copy(src.contexts);
				this.nContexts = src.nContexts;
			}

			internal int ContextCount
			{
				get
				{
					return nContexts;
				}
			}

			/// <summary>
			/// Grows the array through MemUtilities.realloc when every slot is used, then appends.
			/// </summary>
			internal void AddContext(Context context)
			{
				if(nContexts >= contexts.Length)
				{
					contexts = MemUtilities.realloc(contexts);
				}
				contexts[nContexts++] = context;
			}
		}

		/// <summary>
		/// Collapses entries whose labeledStr compares equal as a table key into one entry carrying
		/// all of their contexts. For example, A(s1), B(s2), A(s3) becomes A(s1, s3) and B(s2). The
		/// result has one entry per distinct key.
		/// </summary>
		private ContextdLabeledStr[] MergeDuplicates(ContextdLabeledStr[] contextdStrs)
		{
			OrderedHashtable set = new OrderedHashtable();
			for(int i = 0; i < contextdStrs.Length; i++)
			{
				ContextdLabeledStr field = contextdStrs[i];
				ContextdLabeledStr field2 = (ContextdLabeledStr)set[field.labeledStr];
				if(field2 == null)
				{
					field2 = new ContextdLabeledStr(field);
					set.Add(field.labeledStr, field2);
				}
				else
				{
					for(int j = 0; j < field.ContextCount; j++)
					{
						field2.AddContext(field.contexts[j]);
					}
				}
			}
			ContextdLabeledStr[] array = new ContextdLabeledStr[set.Count];
			int index = 0;
			foreach(ContextdLabeledStr field in set.Values)
			{
				array[index++] = field;
			}
			return array;
		}

		/// <summary>
		/// Writes the fixed report title and then the results document's name, with a vertical tab
		/// between the two headers.
		/// </summary>
		private void GenerateHeader(ReportBuilder.RTFDestination dest)
		{
			BeginText(dest);
			PrintHeader(LabAssistantResources.GetDefaultString("labAssistantResultsReport"), ReportBuilder.hfHeader2, false);
			VerticalTab();
			PrintHeader(resultsDocument.Name, ReportBuilder.hfName);
			EndText();
		}
		
		/// <summary>
		/// Prints the document name in bold italic, start and end times, operator, project,
		/// sub-project and the results file path. The char format is restored to cfNormal after the
		/// name so the following fields print plainly.
		/// </summary>
		private void GenerateSummary(RTFDestination dest)
		{
			BeginText(dest);

			DataSet experiment = resultsData.getDataSet("experimentInfo");
			
			// Experiment summary
			PrintHeader(LabAssistantResources.GetDefaultString("summary"), ReportBuilder.hfHeader2);

			rtfRange.ParagraphFormat = pfNormal;
			rtfRange.CharFormat = cfNormal;

			Print(LabAssistantResources.GetDefaultString("name") + ":\t");
			CharFormat cfName = new CharFormat(ReportBuilder.cfNormal);
			cfName.Italic = true;
			cfName.Bold = true;
			rtfRange.CharFormat = cfName;
			Print(resultsDocument.Name);
			rtfRange.CharFormat = cfNormal;
			EndLine();

			OutputField(LabAssistantResources.GetDefaultString("startTime"), experiment.getValue("startTime"));
			OutputField(LabAssistantResources.GetDefaultString("endTime"), experiment.getValue("endTime"));
			// Operator gets a fixed label, while project and sub-project take their localized
			// names from the data set.
			OutputField(experiment, "administrative.operator", "Operator");
			OutputField(experiment, "administrative.project");
			OutputField(experiment, "administrative.subProject");

			PrintLine(LabAssistantResources.GetDefaultString("resultsFilePath") + ":\t" + resultsDocument.File.FullName);

			EndText();
		}

		/// <summary>
		/// Prints every field of experimentInfo.general under its own heading.
		/// </summary>
		private void GenerateGeneralInfo(RTFDestination dest)
		{
			BeginText(dest);

			DataSet experiment = resultsData.getDataSet("experimentInfo");
			
			PrintHeader(LabAssistantResources.GetDefaultString("generalExperimentInfo"), ReportBuilder.hfHeader2);

			rtfRange.ParagraphFormat = pfNormal;
			rtfRange.CharFormat = cfNormal;

			OutputDataSetFields(experiment.getDataSet("general"));

			EndText();
		}

		/// <summary>
		/// Builds the sample list shown in parentheses. If every context shares the same
		/// CommonContext, the channel strings are joined and formatted once with the shared format.
		/// For example, channels "1" and "3" with format F give string.Format(F, "1, 3"). Otherwise
		/// the full names are joined with ", ".
		/// </summary>
		private string GetTextRepOfSampleSet(Context[] contexts, int nContexts)
		{
			CommonSampleInfoContext commonContext = null;
			// Tests contexts.Length, not nContexts, so with nContexts 0 the comparison loop does
			// not run and the joined list is empty.
			if(contexts.Length > 0)
			{
				commonContext = ((SampleInfoContext)contexts[0]).CommonContext;
				for(int i = 1; i < nContexts; i++)
				{
					if(((SampleInfoContext)contexts[i]).CommonContext != commonContext)
					{
						commonContext = null;
						break;
					}
				}
			}
			StringBuilder names = new StringBuilder();
			for(int i = 0; i < nContexts; i++)
			{
				if(i > 0) names.Append(", ");
				if(commonContext != null)
				{
					names.Append(((SampleInfoContext)contexts[i]).ChannelString);
				}
				else
				{
					names.Append(((SampleInfoContext)contexts[i]).Name);
				}
			}
			if(commonContext != null)
			{
				return string.Format(commonContext.ShortFormat, names.ToString());
			}
			else
			{
				return names.ToString();
			}
		}

		private string GetTextRepOfSampleSet(Context[] contexts)
		{
			return GetTextRepOfSampleSet(contexts, contexts.Length);
		}

		/// <summary>
		/// Prints one line per distinct label, in order of each label's first entry. All entries
		/// sharing that label are joined with a vertical tab, and each is followed by its sample
		/// list unless ContextCount is 0. For example, Volume=5 (s1) and Volume=7 (s2) print as
		/// "Volume:\t5 (s1)\v7 (s2)".
		/// </summary>
		private void OutputSampleField(ContextdLabeledStr[] contextdLabeledStrs)
		{
			ArrayList list = ArrayUtilities.toArrayList(contextdLabeledStrs);
			while(list.Count > 0)
			{
				ContextdLabeledStr contextdField = list[0] as ContextdLabeledStr;
				Print(contextdField.labeledStr.Label + ":\t");
				StringBuilder sb = new StringBuilder();
				bool first = true;
				for(int i = 0; i < list.Count; i++)
				{
					ContextdLabeledStr contextdSubfield = list[i] as ContextdLabeledStr;
					if(string.Equals(contextdSubfield.labeledStr.Label, contextdField.labeledStr.Label))
					{
						if(!first) sb.Append("\v");
						sb.Append(contextdSubfield.labeledStr.String);
						if(contextdSubfield.ContextCount > 0)
						{
							sb.Append(" (");
							sb.Append(GetTextRepOfSampleSet(contextdSubfield.contexts, contextdSubfield.ContextCount));
							sb.Append(")");
						}
						first = false;
						// Removes consumed entries so the outer loop ends once every label is
						// printed; the i-- keeps the scan from skipping the entry that shifts into
						// position i.
						list.RemoveAt(i);
						i--;
					}
				}
				Print(sb.ToString());
				EndLine();
			}
		}

		/// <summary>
		/// Prints one component as a level-3 header followed by its fields. The finally block keeps
		/// EndText paired with BeginText even if output throws.
		/// </summary>
		private void GenerateComponentInfo(DataSet component, string locName, int indexComponent, RTFDestination dest)
		{
			BeginText(dest);
			try
			{
				string name = expInfoExposer.GetPrintNameOfComponent(component, locName, indexComponent);
				PrintHeader(name, ReportBuilder.hfHeader3);
				// Not sure why this isn't .pfNormal...
				rtfRange.ParagraphFormat = ReportBuilder.pfNormal2;
				rtfRange.CharFormat = cfNormal;

				OutputDataSetFields(component);
			}
			finally
			{
				EndText();
			}
		}

		/// <summary>
		/// Looks up the context that CreateSampleContexts stored under this localized name, so it
		/// only works after that method has run for the current keys.
		/// </summary>
		private SampleInfoContext GetSampleInfoContext(string localizedName)
		{
			return (SampleInfoContext)sampleContexts[localizedName];
		}

		/// <summary>
		/// Gathers, across the given samples, every component in the keyVector vector under
		/// basePath whose print name equals componentPrintName, paired with its sample's context.
		/// The component is then printed once with values grouped by label. A sample can contribute
		/// more than one matching component.
		/// </summary>
		private void GenerateCompressedComponentInfo(string keyVector, string locNameVector, string componentPrintName, string[] sampleInfoKeys, string basePath, RTFDestination dest)
		{
			BeginText(dest);
			try
			{
				DataSet resultSamples = resultsData.getDataSet("experimentInfo.samples");
				ArrayList components = new ArrayList();
				ArrayList contexts = new ArrayList();
				for(int i = 0; i < sampleInfoKeys.Length; i++)
				{
					string key = sampleInfoKeys[i];
					DataSet sample = resultSamples.getDataSet(key);
					DataSet baseSample = sample.getValueWeak(basePath) as DataSet;
					if(baseSample != null)
					{
						string locName = resultSamples.getLocalizedName(key);
						SampleInfoContext context = GetSampleInfoContext(locName);
						VectorValue components_i = baseSample.getValueWeak(keyVector) as VectorValue;
						if(components_i != null)
						{
							for(int j = 0; j < components_i.Count; j++)
							{
								DataSet component = (DataSet)components_i[j];
								string printName = expInfoExposer.GetPrintNameOfComponent(component, locNameVector, j);
								if(string.Equals(printName, componentPrintName))
								{
									components.Add(component);
									contexts.Add(context);
								}
							}
						}
					}
				}

				SampleInfoContext[] componentContexts = (SampleInfoContext[])ArrayUtilities.toArray(contexts, typeof(SampleInfoContext));
				string nameStr = componentPrintName;
				// The sample list is added to the header only when more than one sample is being
				// reported.
				if(sampleInfoKeys.Length > 1)
				{
					nameStr = componentPrintName + " (" + GetTextRepOfSampleSet(componentContexts) + ")";
				}
				PrintHeader(nameStr, ReportBuilder.hfHeader3);
				// Not sure why this isn't .pfNormal...
				rtfRange.ParagraphFormat = ReportBuilder.pfNormal2;
				rtfRange.CharFormat = cfNormal;

				ContextdLabeledStr[][] fieldss = new ContextdLabeledStr[components.Count][];
				for(int i = 0; i < components.Count; i++)
				{
					DataSet component = components[i] as DataSet;
					ExpInfoExposer.LabeledFieldStrRep[] fields = expInfoExposer.GetDataSetFields(component);
					fieldss[i] = new ContextdLabeledStr[fields.Length];
					for(int j = 0; j < fields.Length; j++)
					{
						ContextdLabeledStr contextdField =
							new ContextdLabeledStr(fields[j], componentContexts[i]);
						fieldss[i][j] = contextdField;
					}
				}
				ContextdLabeledStr[][] inverted = IdentifyLabels(fieldss);
				// Sort of losing a dimension here...we get an ArrayList of ContextdLabeledStr
				// each row contains the same label, but maybe different sample sets...
				foreach(ContextdLabeledStr[] row in inverted)
				{
					ContextdLabeledStr[] merged = MergeDuplicates(row);
					// contexts.Count counts matched components, not samples. A single merged value
					// covering every matched component is printed without a sample list.
					if(merged.Length == 1 && merged[0].nContexts == contexts.Count)
					{
						merged[0].nContexts = 0; // Indicates for all samples
					}
					OutputSampleField(merged);
				}
			}
			finally
			{
				EndText();
			}
		}

		/// <summary>
		/// Copies hfHeader2 and removes the space before every header except the first and the
		/// space after every header except the last. This stacks a batch's sample names as a tight
		/// block.
		/// </summary>
		private void PrintSampleHeader(string key, bool first, bool last)
		{
			DataSet resultSamples = resultsData.getDataSet("experimentInfo.samples");
			string name = resultSamples.getLocalizedName(key);
			HeaderFormat hfHeader2p = new HeaderFormat(hfHeader2);
			if(!first) hfHeader2p.paragraphFormat.SpaceBefore = 0;
			if(!last) hfHeader2p.paragraphFormat.SpaceAfter = 0;
			PrintHeader(name, hfHeader2p);
		}

		/// <summary>
		/// Combines level-3 character formatting with level-2 paragraph spacing for headers of
		/// nested sub data sets.
		/// </summary>
		private void PrintSubDataSetHeader(string header)
		{
			HeaderFormat hfHeader4 = new HeaderFormat(hfHeader3);
			hfHeader4.paragraphFormat = hfHeader2.paragraphFormat;
			PrintHeader(header, hfHeader4);
		}

		/// <summary>
		/// Prints one sample's data set at path: first its own fields, then each component of each
		/// sub-data-set vector, then each sub data set under a header by recursing with the
		/// extended path. It returns without output when path does not resolve to a data set.
		/// </summary>
		private void OutputSampleInfo(string key, string path)
		{
			DataSet resultSamples = resultsData.getDataSet("experimentInfo.samples");
			DataSet sample = resultSamples.getDataSet(key);
			DataSet keyed = sample.getValueWeak(path) as DataSet;
			if(keyed == null) return;

			OutputDataSetFields(keyed);

			ExpInfoExposer.KeyAndName[] vectors = expInfoExposer.GetSubDataSetVectors(resultSamples, new string[] {key}, path);
			foreach(ExpInfoExposer.KeyAndName vec in vectors)
			{
				VectorValue components = keyed.getValueWeak(vec.Key) as VectorValue;
				if(components == null) continue;
				for(int i = 0; i < components.Count; i++)
				{
					DataSet component = (DataSet)components[i];
					GenerateComponentInfo(component, vec.LocalizedName, i, null);
				}
			}
			
			ExpInfoExposer.KeyAndName[] sds = expInfoExposer.GetSubDataSets(resultSamples, new string[] {key}, path);
			foreach(ExpInfoExposer.KeyAndName subType in sds)
			{
				PrintSubDataSetHeader(subType.LocalizedName);

				string subPath = ConcatPath(path, subType.Key);
				OutputSampleInfo(key, subPath);
			}
		}

		private void GenerateSampleInfo(string key, RTFDestination dest)
		{
			DataSet resultSamples = resultsData.getDataSet("experimentInfo.samples");
			
			BeginText(dest);

			PrintSampleHeader(key, true, true);
			
			rtfRange.ParagraphFormat = pfNormal;
			rtfRange.CharFormat = cfNormal;

			// The empty path is the sample's root; ConcatPath then yields bare keys for the first
			// level.
			OutputSampleInfo(key, "");

			EndText();
		}

		private void GenerateSampleInfos(string[] keys, RTFDestination dest)
		{
			// Writes nothing at all, not even headers, when the exposer reports every sample as
			// empty.
			if(expInfoExposer.AreAllSamplesEmpty(keys)) return;

			BeginText(dest);
			for(int i = 0; i < keys.Length; i++)
			{
				string key = keys[i];
				GenerateSampleInfo(key, dest);
			}
			EndText();
		}

		/// <summary>
		/// Turns a samples-by-fields array into rows keyed by label, each row holding that label's
		/// entries across all samples in sample order. For example, s1{A,B} and s2{B,C} give rows
		/// A[s1], B[s1,s2] and C[s2]. A row is only created when an entry is added, so no row is
		/// empty and row[0] is always valid.
		/// </summary>
		private ContextdLabeledStr[][] IdentifyLabels(ContextdLabeledStr[][] fieldss)
		{
			OrderedHashtable labels = new OrderedHashtable();
			for(int i = 0; i < fieldss.Length; i++)
			{
				foreach(ContextdLabeledStr fieldss2 in fieldss[i])
				{
					if(labels[fieldss2.labeledStr.Label] == null)
					{
						labels[fieldss2.labeledStr.Label] = new ArrayList();
					}
					ArrayList cols = labels[fieldss2.labeledStr.Label] as ArrayList;
					cols.Add(fieldss2);
				}
			}
			ContextdLabeledStr[][] inverted = new ContextdLabeledStr[labels.Count][];
			int n = 0;
			foreach(ArrayList cols in labels.Values)
			{
				ContextdLabeledStr[] inv = new ContextdLabeledStr[cols.Count];
				for(int line = 0; line < inv.Length; line++)
				{
					inv[line] = (ContextdLabeledStr)cols[line];
				}
				inverted[n++] = inv;
			}
			return inverted;
		}

		/// <summary>
		/// Rebuilds sampleContexts for the given keys, replacing any earlier batch. If the exposer
		/// returns short names, all samples share one CommonSampleInfoContext with the
		/// "channelNoShort" format and use shortNames[i] as channel text. shortNames is indexed by
		/// key position, so it must line up with keys.
		/// </summary>
		private void CreateSampleContexts(string[] keys)
		{
			sampleContexts = new OrderedHashtable();
			string[] shortNames = expInfoExposer.HackExtractSampleShortNames(keys);
			DataSet samples = resultsData.getDataSet("experimentInfo.samples");
			CommonSampleInfoContext commonSampleInfoContext = null;
			if(shortNames != null)
			{
				commonSampleInfoContext = new CommonSampleInfoContext(LabAssistantResources.GetDefaultString("channelNoShort"));
			}
			for(int i = 0; i < keys.Length; i++)
			{
				string key = keys[i];
				string locName = samples.getLocalizedName(key);
				SampleInfoContext sampleInfoContext;
				if(shortNames != null)
				{
					sampleInfoContext = new SampleInfoContext(commonSampleInfoContext, shortNames[i], key);
				}
				else
				{
					sampleInfoContext = new SampleInfoContext(locName, key);
				}
				sampleContexts.Add(locName, sampleInfoContext);
			}
		}

		/// <summary>
		/// Joins data set paths with a dot. For example, ("", "x") gives "x" and ("a", "x") gives
		/// "a.x".
		/// </summary>
		static private string ConcatPath(string path, string key)
		{
			if(path.Length == 0) return key;
			return path + "." + key;
		}

		/// <summary>
		/// Non-table sample output at one path level. Samples missing the path get an empty field
		/// array so indexes stay aligned with keys. Label rows are merged and printed, then each
		/// distinct component print name in each vector is printed once across all samples, then
		/// sub data sets are handled by recursion.
		/// </summary>
		private void GenerateCompressedSampleSubInfos(string[] keys, string path)
		{
			DataSet resultSamples = resultsData.getDataSet("experimentInfo.samples");
			ContextdLabeledStr[][] fieldss = new ContextdLabeledStr[keys.Length][];
			for(int i = 0; i < keys.Length; i++)
			{
				string key = keys[i];
				DataSet sample = resultSamples.getDataSet(key);
				DataSet keyed = sample.getValueWeak(path) as DataSet;
				if(keyed == null)
				{
					fieldss[i] = new ContextdLabeledStr[0];
					continue;
				}
				ExpInfoExposer.LabeledFieldStrRep[] fields = expInfoExposer.GetDataSetFields(keyed);

				string locName = resultSamples.getLocalizedName(key);
				SampleInfoContext context = GetSampleInfoContext(locName);

				fieldss[i] = new ContextdLabeledStr[fields.Length];
				for(int j = 0; j < fields.Length; j++)
				{
					ContextdLabeledStr contextdField =
						new ContextdLabeledStr(fields[j], context);
					fieldss[i][j] = contextdField;
				}
			}
			ContextdLabeledStr[][] inverted = IdentifyLabels(fieldss);
			// Sort of losing a dimension here...we get an ArrayList of ContextdLabeledStr
			// each row contains the same label, but maybe different sample sets...
			rtfRange.ParagraphFormat = pfNormal;
			rtfRange.CharFormat = cfNormal;
			for(int i = 0; i < inverted.Length; i++)
			{
				ContextdLabeledStr[] invertedRow = inverted[i];
				ContextdLabeledStr[] merged = MergeDuplicates(invertedRow);
				// A label with one value shared by every key is marked for all samples, so no
				// sample list is printed.
				if(merged.Length == 1 && merged[0].nContexts == keys.Length)
				{
					merged[0].nContexts = 0; // Indicates for all samples
				}
				OutputSampleField(merged);
			}

			ExpInfoExposer.KeyAndName[] vectors = expInfoExposer.GetSubDataSetVectors(resultSamples, keys, path);
			foreach(ExpInfoExposer.KeyAndName vec in vectors)
			{
				// Collects each component print name once across all samples, in order of first
				// appearance, so a component present in several samples is printed only once.
				Hashtable alreadyHaveName = new Hashtable();
				ArrayList printNameCols = new ArrayList();
				for(int j = 0; j < keys.Length; j++)
				{
					string key = keys[j];
					DataSet sample = resultSamples.getDataSet(key);
					string[]  printNames = expInfoExposer.GetComponentNames(sample, vec.Key, vec.LocalizedName, path);
					foreach(string printName in printNames)
					{
						if(alreadyHaveName[printName] == null)
						{
							printNameCols.Add(printName);
							alreadyHaveName.Add(printName, printName);
						}
					}
				}
				for(int index = 0; index < printNameCols.Count; index++)
				{
					string printName = (string)printNameCols[index];
					GenerateCompressedComponentInfo(vec.Key, vec.LocalizedName, printName, keys, path, null);
				}
			}
			
			ExpInfoExposer.KeyAndName[] sds = expInfoExposer.GetSubDataSets(resultSamples, keys, path);
			foreach(ExpInfoExposer.KeyAndName subType in sds)
			{
				string key = subType.Key;
				string subPath = ConcatPath(path, key);
				string locNameSub = subType.LocalizedName;
				PrintSubDataSetHeader(locNameSub);
				GenerateCompressedSampleSubInfos(keys, subPath);
			}
		}
		
		/// <summary>
		/// Order matters: empty samples are filtered out first, and contexts are created for the
		/// remaining keys before any output that looks them up. Every sample header is printed as
		/// one block before the merged body.
		/// </summary>
		private void GenerateCompressedSampleInfos(string[] keys, RTFDestination dest)
		{
			if(expInfoExposer.AreAllSamplesEmpty(keys)) return;
			keys = expInfoExposer.FilterEmptySamples(keys);
			CreateSampleContexts(keys);
			BeginText(dest);

			for(int i = 0; i < keys.Length; i++)
			{
				string key = keys[i];
				PrintSampleHeader(key, i == 0, i + 1 == keys.Length);
			}

			GenerateCompressedSampleSubInfos(keys, "");
			EndText();
		}

		private bool IsOKTableLabel(string str)
		{
			return true;
		}

		/// <summary>
		/// Only values of at most 9 characters fit a table cell. For example, "12.5" passes and a
		/// 10-character text does not.
		/// </summary>
		private bool IsOKTableField(string str)
		{
			if(str.Length > 9) return false;
			return true;
		}

		private bool IsOKColumnHeader(string str)
		{
			return IsOKTableField(str);
		}

		/// <summary>
		/// Splits label rows into a table and leftover lines. A row goes to the table only if every
		/// non-null value is a short field. Columns are created only for samples that have a
		/// non-empty value in some table row. Leftovers are printed first as label lines, and the
		/// table follows. hfLeftovers is used when a table follows and hfOnlyLeftovers when none
		/// does.
		/// </summary>
		private void OutputTableSampleFields(string[] keys, ContextdLabeledStr[][] fieldss, ReportBuilder.HeaderFormat hfTableHeader, ReportBuilder.HeaderFormat hfTable, ReportBuilder.HeaderFormat hfLeftovers, ReportBuilder.HeaderFormat hfOnlyLeftovers)
		{
			ContextdLabeledStr[][] inverted = IdentifyLabels(fieldss);
			ArrayList tableFieldList = new ArrayList();
			ArrayList leftoverFieldList = new ArrayList();
			
			// haveData is indexed by key index, found from each field's sample context.
			bool[] haveData = new bool[keys.Length];
			for(int i = 0; i < inverted.Length; i++)
			{
				bool tableField = false;
				string label = inverted[i][0].labeledStr.Label;
				ContextdLabeledStr[] rowFields = inverted[i];
				if(IsOKTableLabel(label))
				{
					tableField = true;
					for(int j = 0; j < rowFields.Length; j++)
					{
						string field = rowFields[j].labeledStr.String;
						if(field != null)
						{
							if(!IsOKTableField(field))
							{
								tableField = false;
								break;
							}
						}
					}
				}
				if(tableField)
				{
					tableFieldList.Add(rowFields);
					for(int j = 0; j < rowFields.Length; j++)
					{
						string field = rowFields[j].labeledStr.String;
						if(field != null && field.Length > 0)
						{
							// Each entry was built with a single context, so contexts[0]
							// identifies its sample. Samples not in keys are ignored.
							int keyIndex = Array.IndexOf(keys, ((SampleInfoContext)rowFields[j].contexts[0]).Key);
							if(keyIndex >= 0) haveData[keyIndex] = true;
						}
					}
				}
				else
				{
					leftoverFieldList.Add(rowFields);
				}
			}
			
			int nFields = 0;
			for(int i = 0; i < haveData.Length; i++)
			{
				if(haveData[i]) nFields++;
			}
			int nTableFields = tableFieldList.Count;
			string[] columnHeaders = new string[nFields];
			string[] rowLabels = new string[nTableFields];
			ExpInfoExposer.FieldStrRep[][] fields = new ExpInfoExposer.FieldStrRep[nTableFields][];
			try
			{
				if(nFields > 0)
				{
					// A one-column table is abandoned and every row is printed as a label line
					// instead; a column header that is too long does the same below.
					if(nFields == 1) throw new TableWasNoGoodIdeaException();

					string[] activeSampleKeys = new string[nFields];
					SampleInfoContext[] activeSampleContexts = new SampleInfoContext[nFields];
					int activeIndex = 0;
					DataSet samplesData = resultsData.getDataSet("experimentInfo.samples");
					for(int i = 0; i < keys.Length; i++)
					{
						if(haveData[i])
						{
							string key = keys[i];
							activeSampleKeys[activeIndex] = key;
							string locName = samplesData.getLocalizedName(key);
							SampleInfoContext context = GetSampleInfoContext(locName);
							activeSampleContexts[activeIndex] = context;
							string columnHeader = context.Name;
							columnHeaders[activeIndex] = columnHeader;
							activeIndex++;
							if(!IsOKColumnHeader(columnHeader)) throw new TableWasNoGoodIdeaException();
						}
					}

					// Cells are matched to columns by context identity. If a sample has no entry
					// for a label, its cell stays null and prints empty.
					for(int i = 0; i < nTableFields; i++)
					{
						ContextdLabeledStr[] tableField = (ContextdLabeledStr[])tableFieldList[i];
						rowLabels[i] = tableField[0].labeledStr.Label;
						fields[i] = new ExpInfoExposer.FieldStrRep[activeSampleKeys.Length];
						for(int j = 0; j < activeSampleKeys.Length; j++)
						{
							SampleInfoContext activeSampleContext = activeSampleContexts[j];
							for(int k = 0; k < tableField.Length; k++)
							{
								if(tableField[k].contexts[0] == activeSampleContext)
								{
									fields[i][j] = tableField[k].labeledStr;
									break;
								}
							}
						}
					}
				}
			}
			catch(TableWasNoGoodIdeaException)
			{
				// Fallback: all label rows become leftovers and the counters drop to zero, so
				// hfOnlyLeftovers is used and no table is printed.
				leftoverFieldList.Clear();
				for(int i = 0; i < inverted.Length; i++)
				{
					leftoverFieldList.Add(inverted[i]);
				}
				nFields = 0;
				nTableFields = 0;
			}
			if(leftoverFieldList.Count > 0)
			{
				ReportBuilder.HeaderFormat hfFormat = hfLeftovers;
				if(nFields == 0 || nTableFields == 0) hfFormat = hfOnlyLeftovers;
				rtfRange.ParagraphFormat = hfFormat.paragraphFormat;
				rtfRange.CharFormat = hfFormat.charFormat;
				for(int i = 0; i < leftoverFieldList.Count; i++)
				{
					ContextdLabeledStr[] leftoverField = leftoverFieldList[i] as ContextdLabeledStr[];
					ContextdLabeledStr[] merged = MergeDuplicates(leftoverField);
					if(merged.Length == 1 && merged[0].nContexts == keys.Length)
					{
						merged[0].nContexts = 0; // Indicates for all samples
					}
					OutputSampleField(merged);
				}
			}
			// A table row whose values are all empty marks no sample. When no sample is marked,
			// nFields is 0 and no table is printed.
			if(nFields > 0)
			{
				OutputTable(columnHeaders, rowLabels, fields, hfTableHeader, hfTable);
			}
		}

		/// <summary>
		/// Walks component index i upward. Each pass takes the i-th component of the vector from
		/// every sample, prints one header per distinct print name with its sample list, and then
		/// prints those components' fields as a table over only the samples that have them. It
		/// stops at the first index for which no sample yields a named component.
		/// </summary>
		private void GenerateTableComponentInfos(string[] keys, string keyVector, string locNameVector, string path)
		{
			int i = 0;
			while(true)
			{
				DataSet resultSamples = resultsData.getDataSet("experimentInfo.samples");
				ContextdLabeledStr[][] fieldss = new ContextdLabeledStr[keys.Length][];
				OrderedHashtable printNames = new OrderedHashtable();
				bool haveContent = false;
				for(int j = 0; j < keys.Length; j++)
				{
					string key = keys[j];
					DataSet sample = resultSamples.getDataSet(key);
					DataSet baseSample = sample.getValueWeak(path) as DataSet;
					if(baseSample != null)
					{
						VectorValue components = baseSample.getValueWeak(keyVector) as VectorValue;
						if(components != null && i < components.Count)
						{
							DataSet component = (DataSet)components[i];
							string printName = expInfoExposer.GetPrintNameOfComponent(component, locNameVector, i);
							if(printName != null)
							{
								string locName = resultSamples.getLocalizedName(key);
								SampleInfoContext context = GetSampleInfoContext(locName);
								if(printNames[printName] == null)
								{
									printNames.Add(printName, new ContextdLabeledStr(new ExpInfoExposer.LabeledFieldStrRep(printName, null), context));
								}
								else
								{
									((ContextdLabeledStr)printNames[printName]).AddContext(context);
								}
								ExpInfoExposer.LabeledFieldStrRep[] fields = expInfoExposer.GetDataSetFields(component);
								fieldss[j] = new ContextdLabeledStr[fields.Length];
								for(int k = 0; k < fields.Length; k++)
								{
									ContextdLabeledStr contextdField =
										new ContextdLabeledStr(fields[k], context);
									fieldss[j][k] = contextdField;
								}
								haveContent = true;
							}
						}
					}
				}
				if(!haveContent) return;

				int index = 0;
				foreach(ContextdLabeledStr contextdName in printNames.Values)
				{
					string nameStr = contextdName.labeledStr.Label;
					if(contextdName.ContextCount > 0 && keys.Length > 1)
					{
						nameStr = nameStr + " (" + GetTextRepOfSampleSet(contextdName.contexts, contextdName.ContextCount) + ")";
					}

					// Headers for the same index are stacked without space between them, as with
					// sample headers.
					HeaderFormat hfHeader4p = new HeaderFormat(hfHeader3);
					if(index != 0) hfHeader4p.paragraphFormat.SpaceBefore = 0;
					if(index + 1 != printNames.Count) hfHeader4p.paragraphFormat.SpaceAfter = 0;
					PrintHeader(nameStr, hfHeader4p);
					index++;
				}
				ArrayList tableSampleKeys = new ArrayList();
				for(int j = 0; j < keys.Length; j++)
				{
					string key = keys[j];
					bool inTable = false;
					foreach(ContextdLabeledStr contextdName in printNames.Values)
					{
						for(int k = 0; k < contextdName.ContextCount; k++)
						{
							string sampleName = ((SampleInfoContext)contextdName.contexts[k]).Key;
							if(string.Equals(key, sampleName))
							{
								inTable = true;
								break;
							}
						}
						if(inTable) break;
					}
					if(inTable)
					{
						tableSampleKeys.Add(key);
					}
				}

				for(int j = 0; j < fieldss.Length; j++)
				{
					// Samples without an i-th component get empty field arrays, so IdentifyLabels
					// can iterate over every key.
					if(fieldss[j] == null) fieldss[j] = new ContextdLabeledStr[0];
				}
				string[] keysToUse = (string[])ArrayUtilities.toArray(tableSampleKeys, typeof(string));
				// Components use the smaller level-2 table and text formats.
				OutputTableSampleFields(keysToUse, fieldss, ReportBuilder.hfTableHeader2, ReportBuilder.hfTable2, hfNormal2NearTable, hfNormal2);
				i++;
			}
		}

		/// <summary>
		/// Table form of sample output at one path level: the fields at this path, then component
		/// tables for each vector, then each sub data set under its header by recursion.
		/// </summary>
		private void DoGenerateTableSampleInfos(string[] keys, string path)
		{
			DataSet resultSamples = resultsData.getDataSet("experimentInfo.samples");
			ContextdLabeledStr[][] fieldss = new ContextdLabeledStr[keys.Length][];
			for(int i = 0; i < keys.Length; i++)
			{
				string key = keys[i];
				DataSet sample = resultSamples.getDataSet(key);
				DataSet keyed = sample.getValueWeak(path) as DataSet;
				if(keyed == null)
				{
					fieldss[i] = new ContextdLabeledStr[0];
					continue;
				}
				ExpInfoExposer.LabeledFieldStrRep[] fields = expInfoExposer.GetDataSetFields(keyed);

				string locName = resultSamples.getLocalizedName(key);
				SampleInfoContext context = GetSampleInfoContext(locName);

				fieldss[i] = new ContextdLabeledStr[fields.Length];
				for(int j = 0; j < fields.Length; j++)
				{
					ContextdLabeledStr contextdField =
						new ContextdLabeledStr(fields[j], context);
					fieldss[i][j] = contextdField;
				}
			}

			OutputTableSampleFields(keys, fieldss, ReportBuilder.hfTableHeader, ReportBuilder.hfTable, hfNormalNearTable, hfNormal);
			
			ExpInfoExposer.KeyAndName[] vectors = expInfoExposer.GetSubDataSetVectors(resultSamples, keys, path);
			foreach(ExpInfoExposer.KeyAndName vec in vectors)
			{
				GenerateTableComponentInfos(keys, vec.Key, vec.LocalizedName, path);
			}
			
			ExpInfoExposer.KeyAndName[] sds = expInfoExposer.GetSubDataSets(resultSamples, keys, path);
			foreach(ExpInfoExposer.KeyAndName subType in sds)
			{
				string locName = subType.LocalizedName;
				PrintSubDataSetHeader(locName);
				string key = subType.Key;
				string subPath = ConcatPath(path, key);
				DoGenerateTableSampleInfos(keys, subPath);
			}
		}

		/// <summary>
		/// Sets up contexts for one batch and stacks the batch's sample headers before the tables
		/// for that batch.
		/// </summary>
		private void DoGenerateTableSampleInfos(string[] keys)
		{
			CreateSampleContexts(keys);

			for(int i = 0; i < keys.Length; i++)
			{
				string key = keys[i];
				PrintSampleHeader(key, i == 0, i + 1 == keys.Length);
			}

			DoGenerateTableSampleInfos(keys, "");
			
		}

		/// <summary>
		/// Splits the filtered keys into batches of at most 6 so tables never exceed 6 sample
		/// columns. For example, 14 keys give batches of 6, 6 and 2, each with its own headers and
		/// tables.
		/// </summary>
		private void GenerateTableSampleInfos(string[] keys, RTFDestination dest)
		{
			if(expInfoExposer.AreAllSamplesEmpty(keys)) return;
			keys = expInfoExposer.FilterEmptySamples(keys);
			BeginText(dest);
			for(int i = 0; i < keys.Length; )
			{
				int toDo = keys.Length - i;
				if(toDo > 6) toDo = 6; // max of 6 sample columns to be sure
				string[] keysHere = new string[toDo];
				Array.Copy(keys, i, keysHere, 0, toDo);
				DoGenerateTableSampleInfos(keysHere);
				i += toDo;
			}
			EndText();
		}

		/// <summary>
		/// Thrown and caught only inside OutputTableSampleFields to switch from table output to
		/// label lines.
		/// </summary>
		class TableWasNoGoodIdeaException : ApplicationException
		{
			public TableWasNoGoodIdeaException()
			{
			}
		}

		/// <summary>
		/// Prints every field of experimentInfo.administrative under its heading.
		/// </summary>
		private void GenerateAdministrative(ReportBuilder.RTFDestination dest)
		{
			BeginText(dest);

			DataSet admin = resultsData.getDataSet("experimentInfo.administrative");
			
			PrintHeader(LabAssistantResources.GetDefaultString("administrative"), ReportBuilder.hfHeader2);

			rtfRange.ParagraphFormat = pfNormal;
			rtfRange.CharFormat = cfNormal;

			OutputDataSetFields(admin);
			EndText();
		}

		private void GenerateWizardSettings(ReportBuilder.RTFDestination dest)
		{
			BeginText(dest);

			// Wizard settings
			PrintHeader(LabAssistantResources.GetDefaultString("wizardSettings"), ReportBuilder.hfHeader2);
			EndText();
		}

		private void GenerateDevices(ReportBuilder.RTFDestination dest)
		{
			BeginText(dest);

			// Devices
			PrintHeader(LabAssistantResources.GetDefaultString("devices"), ReportBuilder.hfHeader2);
			EndText();
		}

		/// <summary>
		/// Each GraphSetting becomes one graph titled "Graph n" (1-based), placed inside a
		/// generator group. Only curves whose data series value is a TableValue are plotted; other
		/// values are skipped. Each plot adds the table with its X and Y column names. The group
		/// label joins the data reference name in plot names only when a curve has several plots,
		/// so those plots can be told apart.
		/// </summary>
		private void GenerateDataSeriesPlots(GraphSetting[] graphSettings, GraphSourceInterface graphSourceInterface)
		{
			
			DataSet dataSeries = resultsData.getDataSet("dataSeries");
			for(int i = 0; i < graphSettings.Length; i++)
			{
				generator.beginGroup();
				GraphInterface graphInterface = graphSourceInterface.print("Graph " + (i + 1));
				GraphSetting graphSetting = graphSettings[i];
				for(int j = 0; j < graphSetting.curves.Length; j++)
				{
					CurveSetting curve = graphSetting.curves[j];
					string curveKey = curve.curveKey;
					Value value = dataSeries.getValue(curveKey);
					if(value is TableValue)
					{
						TableValue table = (TableValue)value;
						for(int k = 0; k < curve.plots.Length; k++)
						{
							ExpInfoExposer.Plot plot = curve.plots[k];
							string graphRef = resultsData.getLocalizedName("dataSeries." + curveKey);
							// Wraps the table as an external value tied to the document root
							// reference and its "dataSeries.<key>" path, labeled with the
							// localized name.
							ExternalValue graphData = new ExternalValue(rootReference, "dataSeries." + curveKey, graphRef, table, false, true, false);
							string dataGraphID = graphInterface.AddTable(graphData, plot.XColumnName, plot.YColumnName, null);

							NameAssemblyFlags nameFlags = NameAssemblyFlags.IncludeDataRefName;
							if(curve.plots.Length > 1)
							{
								nameFlags |= NameAssemblyFlags.IncludeGroupLabel;
							}
							graphInterface.GraphManipulator.SetNameAssemblyFlags(dataGraphID, nameFlags, true);
						}
					}
				}
				generator.endGroup();
			}
		}

		ResultsDocument resultsDocument;
		DocumentRootReference rootReference;
		DataSet resultsData;
		Exposer expInfoExposer;
		/// <summary>
		/// Set by generateReport; GenerateDataSeriesPlots depends on it, so it only works during a
		/// generateReport call.
		/// </summary>
		ReportGenerator generator;

		/// <summary>
		/// ExpInfoExposer specialized for this builder: strings it produces go through the
		/// builder's rtfWrapString before printing.
		/// </summary>
		private class Exposer : ExpInfoExposer
		{
			private ResultsReportBuilder owner;

			internal Exposer(ResultsReportBuilder owner) : base(owner.resultsDocument)
			{
				this.owner = owner;
			}

			protected override string WrapString(string str)
			{
				return owner.rtfWrapString(str);
			}

			protected override string HardSpace
			{
				get
				{
					return "\u001D";
				}
			}
		}

		internal enum GraphType
		{
			singleGraph,
			oneGraphPerSignal
		}

		private ReportSettings currentReportSettings;

		/// <summary>
		/// Maps localized sample name to SampleInfoContext. CreateSampleContexts refills it for
		/// each batch.
		/// </summary>
		OrderedHashtable sampleContexts;

		/// <summary>
		/// Runs one report. It pushes hideEmptyFields into the exposer before any output, loads the
		/// layout, opens the "text" RTF source, and writes each enabled section with a null
		/// destination inside that outer text. It then closes the text, draws graphs if enabled,
		/// and returns the generator's finished document. Sample output is skipped when no sample
		/// keys are given, and useTables selects table output over the merged label form.
		/// </summary>
		public ReportDocument generateReport(ReportSettings settings, SampleAndGraphSettings sagSettings)
		{
			this.currentReportSettings = settings;
			expInfoExposer.HideEmptyFields = settings.hideEmptyFields;

			// Visual RTF
			DataSet rootLayout = getReportLayout();
			
			generator = new ReportGenerator(rootLayout);
			generator.begin();

			RTFSourceInterface rtfSourceInterface = generator.getRTF("text");
			BeginText(rtfSourceInterface);

			GenerateHeader(null);
			if(settings.includeSummary)
			{
				GenerateSummary(null);
			}
			if(settings.includeGeneralExperimentInfo)
			{
				GenerateGeneralInfo(null);
			}
			if(settings.includeSampleInfo && sagSettings.sampleKeys.Length > 0)
			{
				if(settings.useTables)
				{
					GenerateTableSampleInfos(sagSettings.sampleKeys, null);
				}
				else
				{
					GenerateCompressedSampleInfos(sagSettings.sampleKeys, null);
				}
			}
			if(settings.includeAdministrative)
			{
				GenerateAdministrative(null);
			}
			if(settings.includeWizardSettings)
			{
				GenerateWizardSettings(null);
			}
			if(settings.includeDevices)
			{
				GenerateDevices(null);
			}
			EndText();
			// The graph source is fetched whether or not graphs are enabled.
			GraphSourceInterface graphSourceInterface = generator.getGraph("commonGraph");
			if(settings.includeGraphs)
			{
				GenerateDataSeriesPlots(sagSettings.graphs, graphSourceInterface);
			}
			ReportDocument document = generator.end();
			this.currentReportSettings = null;
			return document;
		}
	}
}
