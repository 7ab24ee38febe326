/*
 * Exports analysis results to one destination file, either as delimited text (comma, culture list
 * separator or tab) or as an Excel workbook built from a template. A file can hold up to three
 * sections: experiment info, a merged raw-data table and per-column statistics. The constructor
 * reads the "dataSeries" sub-dataset and the exposure options from the results data, then fixes a
 * time origin that is passed to every raw-data and statistics exporter. Export is the entry point:
 * PrepareForExport may clone the series dataset first, then ExportText or ExportExcel runs
 * according to the export type index. Raw data passes through CreateMergedTable, which combines
 * the selected columns and event vectors into one table and can subtract a baseline or resample
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Results
{
	public class ResultsExporter
	{
		/**
		 * Analysis results export.
		 */
		private string destFileName;
		/// <summary>
		/// Full results dataset, read once in the constructor and passed to the experiment-info
		/// exporters and to the Excel raw-table exporter.
		/// </summary>
		private GaltaVan.DataSets.DataSet resultsData;
		private GaltaVan.Documents.AbstractFile resultsFile;
		/// <summary>
		/// Selects the output format; Separator and WrapStringsInQuotes throw ArgumentException for
		/// any value other than CSV, CSVCompatible or TXT, so they are read only on the text path.
		/// </summary>
		private DataSeriesExportTypeIndex m_exportTypeIndex;

		#region RawDataExport
		/// <summary>
		/// Series dataset taken from the "dataSeries" entry of resultsData; it holds tables with a
		/// "time" column and event vectors, both looked up by key.
		/// </summary>
		private GaltaVan.DataSets.DataSet dataSeries;
		private ExpInfoExposer.ExposeOptions expOptions;
		/// <summary>
		/// Set once by FigureOutTimeOrigin in the constructor and passed unchanged to every
		/// exporter that needs it, including the resampling grid.
		/// </summary>
		private double timeOrigin;

		/// <summary>
		/// Picks the smallest valid "timeOrigin" info entry across all tables; if none exists, the
		/// smallest valid first time sample; otherwise 0. Example: info origins 120 and 100 give
		/// 100 whatever the time columns hold; with no info entries and first times 5 and 3, the
		/// result is 3.
		/// </summary>
		private void FigureOutTimeOrigin()
		{
			DoubleEx minimumMinimumDate = DoubleEx.Undefined;
			DoubleEx minimumFirstTime = DoubleEx.Undefined;

			foreach (string key in dataSeries.getKeys())
			{
				Value value = dataSeries.getValue(key);
				
				// Values that are not tables, such as event vectors, have neither info nor a time
				// column and are skipped.
				TableValue table = value as TableValue;
				if (table == null)
					continue;

				DataSet info = table.getInfo();
				if (info != null && info.exists("timeOrigin"))
				{
					DoubleEx fileStartTime = info.GetFloat("timeOrigin");
					if (fileStartTime.Valid)
					{
						if (!minimumMinimumDate.Valid ||
							fileStartTime.Value < minimumMinimumDate.Value)
						{
							minimumMinimumDate = fileStartTime;
						}
					}
					
				}
				
				// Only element 0 of the "time" column is read, so it stands for the table's start;
				// empty columns and invalid first samples do not count.
				IDoubleVector timeColumn = null;
				if (table.hasColumn("time"))
				{				
					timeColumn = table.getDoubleColumn("time");
				} 
				
				if (timeColumn != null && timeColumn.Count > 0)
				{
					double firstTime = timeColumn[0];
				
					if (DoubleUtilities.IsValid(firstTime))
					{
						if (!minimumFirstTime.Valid ||
							firstTime < minimumFirstTime.Value)
						{
							minimumFirstTime = firstTime;
						}
					}
				}
			}
			
			if (minimumMinimumDate.Valid)
			{
				timeOrigin = minimumMinimumDate.Value;
			} else if (minimumFirstTime != DoubleEx.Undefined)
			{
				timeOrigin = minimumFirstTime.Value;
			} else
			{
				timeOrigin = 0;
			}
		}
		#endregion RawDataExport

		/// <summary>
		/// dataSeries must be assigned before FigureOutTimeOrigin runs, because that method
		/// iterates over it, so TimeOrigin stays fixed for the lifetime of the instance.
		/// </summary>
		public ResultsExporter(string destFileName,
							   GaltaVan.DataSets.DataSet resultsData,
							   GaltaVan.Documents.AbstractFile resultsFile,
							   DataSeriesExportTypeIndex exportTypeIndex)
		{
			this.destFileName = destFileName;
			this.resultsData = resultsData;
			this.resultsFile = resultsFile;
			this.m_exportTypeIndex = exportTypeIndex;
			
			this.dataSeries = resultsData.getDataSet("dataSeries");
			this.expOptions = ExpInfoExposer.GetOptions(resultsData);
			FigureOutTimeOrigin();
		}

		internal double TimeOrigin
		{
			get { return timeOrigin; }
		}

		#region Saving in form CSV, CSVCompatible or Text
		
		/// <summary>
		/// Maps the export type to the cell separator: CSV uses a comma, CSVCompatible uses the
		/// current culture's list separator, TXT uses a tab.
		/// </summary>
		private CSVSeparator Separator
		{
			get
			{
				switch (this.m_exportTypeIndex)
				{
					case DataSeriesExportTypeIndex.CSV:
						return CSVSeparator.Comma;
					case DataSeriesExportTypeIndex.CSVCompatible:
						return CSVSeparator.CurrentCultureInfoListSeparator;             
					case DataSeriesExportTypeIndex.TXT:
						return CSVSeparator.Tab;                
					default:
						throw new System.ArgumentException("Illegal filter index");
				}              
			}
		}
		
		/// <summary>
		/// Both CSV variants quote strings; tab-separated text leaves them bare.
		/// </summary>
		private bool WrapStringsInQuotes
		{
			get
			{
				switch (this.m_exportTypeIndex)
				{
					case DataSeriesExportTypeIndex.CSV:
					case DataSeriesExportTypeIndex.CSVCompatible:
						return true;					
					case DataSeriesExportTypeIndex.TXT:
						return false;					
					default:
						throw new System.ArgumentException("Illegal filter index");
				}              
			}
		}
		
		#endregion Saving in form CSV, CSVCompatible or Text

		#region Saving all experiment information to CSV, CSV Compatible or Text

		/// <summary>
		/// Linear search over the exposed curves; returns the first curve with a matching key, or
		/// null.
		/// </summary>
		private ExpInfoExposer.Curve GetCurve(string key)
		{
			foreach (ExpInfoExposer.Curve curve in this.expOptions.curves)
			{
				if (curve.Key == key)
					return curve;
			}
			return null;
		}

		/// <summary>
		/// Linear search; returns the first sample info with an equal device interface id, or null.
		/// </summary>
		private ExpInfoExposer.SampleInfo GetSampleInfoFromIdDevInterface(
			string idDeviceInterface)
		{
			foreach (ExpInfoExposer.SampleInfo sampleInfo in
				this.expOptions.sampleInfos)
			{
				if (sampleInfo.idDeviceInterface == idDeviceInterface)
					return sampleInfo;
			}
			return null;
		}

		/// <summary>
		/// When samples are matched, each selected series is followed through its curve and device
		/// interface to a sample key; a series is skipped wherever a link is missing, and two
		/// series that reach the same sample add its key twice. Without matching, every sample key
		/// is returned and the selection is ignored.
		/// </summary>
		public string[] GetRelevantSampleIds(string[] keySelectedDataSeries)
		{
			List<string> list = new List<string>();
			if (this.expOptions.AreSamplesMatched)
			{
				foreach (string keySelectedDataSerie in keySelectedDataSeries)
				{
					ExpInfoExposer.Curve curve = GetCurve(keySelectedDataSerie);
					if (curve == null)
						continue;

					string idDeviceInterface = curve.IdDeviceInterface;
					if (idDeviceInterface == null)
						continue;
					
					ExpInfoExposer.SampleInfo sampleInfo = 
						this.GetSampleInfoFromIdDevInterface(idDeviceInterface);
					if (sampleInfo == null)
						continue;

					list.Add(sampleInfo.key);
				}
			} else
			{
				foreach (ExpInfoExposer.SampleInfo sampleInfo in
                    this.expOptions.sampleInfos)
				{
					list.Add(sampleInfo.key);
				}
			}			
			return list.ToArray();
		}

		/// <summary>
		/// Writes the experiment-info section with the separator that belongs to the export type;
		/// only CSVCompatible also sets the culture, so numbers follow the application's default
		/// culture there.
		/// </summary>
		private void ExportExpInfo(TextWriter textWriter,
								   ExpInfoExporter.ExportSettings expInfoSettings,
								   string[] keySelectedDataSeries)
		{
			string[] keyDevInterfaces = this.GetRelevantSampleIds(keySelectedDataSeries);
			ExpInfoCSVExporter exporter = new ExpInfoCSVExporter(this.resultsData,
				this.resultsFile);
			switch (this.m_exportTypeIndex)
			{
				case DataSeriesExportTypeIndex.CSV:
					exporter.Separator = CSVSeparator.Comma;
					break;
				case DataSeriesExportTypeIndex.CSVCompatible:
					exporter.Separator = CSVSeparator.CurrentCultureInfoListSeparator;
					exporter.CultureInfo = LabAssistantCulture.DefaultCulture;
					break;
				case DataSeriesExportTypeIndex.TXT:
					exporter.Separator = CSVSeparator.Tab;
					break;
			}
			exporter.Write(textWriter, expInfoSettings, keyDevInterfaces);
		}
		#endregion Saving all experiment information to CSV, CSV Compatible or Text

		#region Table access (for regular and lengthy processes)

		/// <summary>
		/// Returns the shared table directly, with no copy; callers only read from it.
		/// </summary>
		private TableValue GetTable(string keyTable)
		{
            return this.dataSeries.getTable(keyTable);
		}
		
		/// <summary>
		/// Per-instance cache, so each table is fetched or cloned at most once per exporter even
		/// when several columns come from it.
		/// </summary>
		private Dictionary<string, TableValue> tableCloneHash =
			new Dictionary<string, TableValue>();
		
		
		/// <summary>
		/// Returns a table private to this export: from the cache, else from the dataset clone that
		/// PrepareForExport made, else a fresh clone of the single table, which is then cached.
		/// </summary>
		private TableValue GetTableForLengthyProcessing(string keyTable)
		{
			if (tableCloneHash.ContainsKey(keyTable))
				return tableCloneHash[keyTable];

			TableValue table;

			if (this.clonedDataSeries != null)
			{
				table = this.clonedDataSeries.getTable(keyTable);
			
			} else
			{
				TableValue tmp = GetTable(keyTable);
				table = (TableValue) tmp.Clone();
			}
			tableCloneHash[keyTable] = table;
			return table;
		}
		#endregion Table access (for regular and lengthy processes)

		#region Generally useful higher level functions

		#region Column specifications

		/// <summary>
		/// Names one column KeyColumn inside the table stored under KeyValue in dataSeries;
		/// FullNameArgs fill the placeholders of a display-name format.
		/// </summary>
		public class ColumnSpecifier
		{
			public readonly string KeyValue;
			public readonly string KeyColumn;
			public readonly string[] FullNameArgs;

			public ColumnSpecifier( string keyValue, string keyColumn, 
				string[] fullNameArgs)
			{
				this.KeyValue = keyValue;
				this.KeyColumn = keyColumn;
				this.FullNameArgs = fullNameArgs;
			}

			internal string GetFullName(string format)
			{
				// The string array binds to string.Format's object array parameter, so element i
				// fills placeholder {i}. For example, "{0} [{1}]" with {"A","B"} gives "A [B]";
				// too few elements raise FormatException.
				return string.Format(format, FullNameArgs);
			}
		}
		#endregion Column specifications

		/// <summary>
		/// One exporter writes the shared header row, then a new exporter per column writes that
		/// column's heading and statistics with the separator, quoting and, for CSVCompatible,
		/// culture of the export type.
		/// </summary>
		private void ExportStatistics(TextWriter textWriter, 
									  StatisticsExporter.Settings statisticsSettings,
									  ColumnSpecifier[] columns)
		{
            StatisticsTextExporter exporter = new StatisticsTextExporter(
				textWriter, timeOrigin);

            exporter.OutputHeader(statisticsSettings, "Data series");

            for (int j = 0; j < columns.Length; j++)
            {
                ColumnSpecifier column = columns[j];
                TableValue table = GetTable(column.KeyValue);
                string keyColumn = column.KeyColumn;
                StatisticsTextExporter smallExporter = new StatisticsTextExporter(
                    textWriter, timeOrigin);
                smallExporter.Separator = this.Separator.StringRep;
                smallExporter.WrapStringsInQuotes = WrapStringsInQuotes;

                if (m_exportTypeIndex == DataSeriesExportTypeIndex.CSVCompatible)
                {
                    smallExporter.CultureInfo = LabAssistantCulture.DefaultCulture;
                }
                // The heading always uses DefaultFullNameFormat, whatever
                // RawDataSettings.UseFullNames is set to.
                smallExporter.EmitHeader(smallExporter.QuoteToString(column.GetFullName(DefaultFullNameFormat)));
                
                smallExporter.OutputStatistics(table, keyColumn,
                    statisticsSettings);
            }
		}

        private static readonly string DefaultFullNameFormat = "{0} [{1}]";

		/// <summary>
		/// Keeps the selected keys whose value is a VectorValue whose heritage includes
		/// "EventVector", in their original order; tables and other values are left out.
		/// </summary>
		private string[] GetEventVectors(string[] keyDataSeries)
		{
			List<string> eventVectorKeys = new List<string>();
			for (int i = 0; i < keyDataSeries.Length; i++)
			{
				string key = keyDataSeries[i];
				Value val = dataSeries.getValue(key);
				if (val is VectorValue && val.Heritage != null &&
					val.Heritage.isInstanceOf("EventVector"))
				{
					eventVectorKeys.Add(key);
				}
			}
			return eventVectorKeys.ToArray();
		}
		#endregion Generally useful higher level functions

		#region Export to text file
		#region RawData export to CSV etc.
		/// <summary>
		/// Merges every selected column and event vector into one table through TableMerger, which
		/// is disposed on return. It throws ErrorMessageException when no data columns were given,
		/// even if event vectors exist, or when resampling is requested without a delta time.
		/// </summary>
		private TableValue CreateMergedTable(
			string fullNameFormat,
			RawDataSettings rawDataSettings,
            ColumnSpecifier[] columns,
			string[] keyEventVectors)
		{

			using (GaltaVan.LabAssistant.Analysis.Tablemath.TableMerger merger =
                       new GaltaVan.LabAssistant.Analysis.Tablemath.TableMerger())
			{
				bool subtractBaseline = rawDataSettings.SubtractBaseline;
                
				int addedColumns = 0;
				for (int i = 0; i < columns.Length; i++)
				{
					ColumnSpecifier column = columns[i];
                    
					// The merged key joins table key and column key, e.g. "run1" and "temp" give
					// "run1-temp", so same-named columns from different tables stay distinct.
					string columnKey = column.KeyValue + "-" + column.KeyColumn;

					TableValue dsTable = this.GetTable(column.KeyValue);

                    // The header is either the formatted full name or the table's localized column
                    // name.
                    string fullName = rawDataSettings.UseFullNames
										  ? column.GetFullName(fullNameFormat)
										  : dsTable.getLocalizedName(column.KeyColumn);
					
                    string keyTimeColumn = "time";
					GaltaVan.DataSets.TableValue table;
					// Baseline subtraction on the "time" column yields the table to merge;
					// otherwise a private copy is used, so the merge never works on the shared
					// table.
					if (subtractBaseline)
					{
						table = GaltaVan.LabAssistant.Analysis.BaselineSubtractor.SubtractBaseline(
								dsTable, keyTimeColumn, false);
					} else
					{
						table = this.GetTableForLengthyProcessing(column.KeyValue);
					}
					
                    merger.addColumn(table,
					                 column.KeyColumn, columnKey);
					merger.SetLocalizedName(columnKey, fullName);

					addedColumns++;
				}

				for (int i = 0; i < keyEventVectors.Length; i++)
				{
					string keyEventVector = keyEventVectors[i];				
					
					string columnKey = keyEventVector;
					string fullName = this.dataSeries.getLocalizedName(keyEventVector);

                    VectorValue v = dataSeries.getVector(keyEventVector);
					
					merger.AddColumn(v, columnKey);
					merger.SetLocalizedName(columnKey, fullName);
					
				}


				// Only data columns are counted; event vectors alone do not make a valid table.
				if (addedColumns == 0)
				{
					throw new ErrorMessageException("No added columns");
				}
				
				TableValue resultTable = merger.getTable();

				// Resampling spaces rows DeltaTime apart, starting from timeOrigin, while the
				// result table is locked.
				if (rawDataSettings.ResampleEquidistant)
				{
					if (!rawDataSettings.DeltaTime.HasValue)
					{
						throw new ErrorMessageException("Must define a delta time");
					}

					double deltaTime = rawDataSettings.DeltaTime.Value;

					using (resultTable.lockNonRecursive(3))
					{
						bool includeEmptyLines = rawDataSettings.IncludeEmptyLines;


						merger.resample(deltaTime, this.timeOrigin, includeEmptyLines);
					}	
				}
				return resultTable;
			}
		}

		/// <summary>
		/// Options for the raw-data section, filled in by the caller; every field is read on the
		/// text path, and ExportExcel reads IncludeHeader and IncludeTimeColumn.
		/// </summary>
		public class RawDataSettings
		{
            public bool IncludeHeader;
            /// <summary>
            /// When false, rows with undefined values are skipped; ExportText passes its negation
            /// to the exporter.
            /// </summary>
            public bool IncludeUndefined;
            public PlainExporter.ConnectExport Connect;

			public bool SubtractBaseline;
            public bool UseFullNames;
            public bool ResampleEquidistant;
			/// <summary>
			/// Required when ResampleEquidistant is true; CreateMergedTable throws if it has no
			/// value.
			/// </summary>
			public double? DeltaTime;
			public bool IncludeEmptyLines;
            
			/// <summary>
			/// Applied to column selection entry 0, the first column of the merged table.
			/// </summary>
			public bool IncludeTimeColumn;
		}

		
		
		/// <summary>
		/// One export request: a flag and settings object per section, plus the selected series
		/// keys and the column specifiers shared by the raw-data and statistics sections.
		/// </summary>
		internal class ResultsExportSettings
		{
			
			internal readonly bool ExportExpInfo;
			internal readonly ExpInfoExporter.ExportSettings ExpInfoSettings;

			internal readonly bool ExportRawData;
			internal readonly RawDataSettings RawDataSettings;

			internal readonly bool ExportStatistics;
			internal readonly StatisticsExporter.Settings StatisticsSettings;

			
			internal string[] KeyDataSeries;
			internal ResultsExporter.ColumnSpecifier[] Columns;

			internal ResultsExportSettings(
				bool exportExpInfo,
				ExpInfoExporter.ExportSettings expInfoSettings,
				bool exportRawData, RawDataSettings rawDataSettings,
				bool exportStatistics, StatisticsExporter.Settings statisticsSettings,
				string[] keyDataSeries,
				ResultsExporter.ColumnSpecifier[] columns)
			{
				ExportExpInfo = exportExpInfo;
				ExpInfoSettings = expInfoSettings;
				ExportRawData = exportRawData;
				RawDataSettings = rawDataSettings;
				ExportStatistics = exportStatistics;
				StatisticsSettings = statisticsSettings;
				KeyDataSeries = keyDataSeries;
				Columns = columns;
			}
		}

		/// <summary>
		/// The merged table is built before the file is opened, so its errors are thrown before the
		/// destination is created or truncated. StreamWriter with append false overwrites any
		/// existing file.
		/// </summary>
		private void ExportText(ResultsExportSettings settings)
		{
            TableValue mergedTable = null;
            
			if (settings.ExportRawData)
			{
				string[] keyEventVectors = GetEventVectors(settings.KeyDataSeries);
                mergedTable = CreateMergedTable("{0} [{1}]",
					settings.RawDataSettings,
					settings.Columns, keyEventVectors);
				// A null table ends the export without writing the file.
				if (mergedTable == null)
					return;
			}		
			
			// Tracks whether a section has already been written, so a blank line can separate each
			// later section from the one before.
			bool firstOutputLine = true;
			using (TextWriter textWriter = new StreamWriter(this.destFileName, false))
			{
                string separator = this.Separator.StringRep;
                bool wrapStringsInQuotes = this.WrapStringsInQuotes;

				if (settings.ExportExpInfo)
				{
					this.ExportExpInfo(textWriter,
						settings.ExpInfoSettings,
						settings.KeyDataSeries);
					firstOutputLine = false;
				}
				
				if (settings.ExportRawData)
				{
					if (!firstOutputLine)
						textWriter.WriteLine("");

                    RawDataSettings rawDataSettings = settings.RawDataSettings;
                    bool includeHeader = rawDataSettings.IncludeHeader;
                    bool includeNaN = rawDataSettings.IncludeUndefined;
                    PlainExporter.ConnectExport connect = rawDataSettings.Connect;
					
					PlainExporter slimExporter =
					     new PlainExporter(this.timeOrigin);					

                    PlainExporter.ColumnSelection[] columnSelection =
					        slimExporter.getColumnSelection(mergedTable);

					// Entry 0 is the leading column of the merged table; it is included or dropped
					// as IncludeTimeColumn says.
					columnSelection[0].include = rawDataSettings.IncludeTimeColumn;

                    if (m_exportTypeIndex == DataSeriesExportTypeIndex.CSVCompatible)
                    {
                        slimExporter.CultureInfo =
						    LabAssistantCulture.DefaultCulture;
                        // With culture-formatted output, quotes and separators inside quoted
                        // strings are written out by the exporter's own rules.
                        slimExporter.SpellOutQuotedQuotes = true;
                        slimExporter.SpellOutQuotedSeparators = true;
                    }

                    // The merged table stays locked while rows are streamed to the writer.
                    using (mergedTable.Lock(3))
                    {
                        slimExporter.exportTableRaw(
                            mergedTable, textWriter,
                            includeHeader, connect, !includeNaN,
                            columnSelection, separator, wrapStringsInQuotes);
                    }
                    
					firstOutputLine = false;
				}

				if (settings.ExportStatistics)
				{
					if (!firstOutputLine)
						textWriter.WriteLine("");
					this.ExportStatistics(textWriter, settings.StatisticsSettings, 
						settings.Columns);
					firstOutputLine = false;
				}
     		}
		}		
		#endregion RawData export to CSV etc.
		
		#region Statistics export to Excel

		/// <summary>
		/// Each column gets its own exporter, which is disposed after its block; DestLine carries
		/// the next free row from one exporter to the next, so header and column blocks stack
		/// without overlap.
		/// </summary>
		private void ExportExcelStatistics(GemBox.ExcelLite.ExcelWorksheet destWorksheet,
										   StatisticsExporter.Settings settings,
										   ColumnSpecifier[] columns)
		{
			int destLine = 0;
			using (StatisticsExcelExporter exporter =
				new StatisticsExcelExporter(destWorksheet, this.timeOrigin))
			{				
				exporter.OutputHeader(settings, "Data series");
				destLine = exporter.DestLine;
			}

			for (int j = 0; j < columns.Length; j++)
			{
				ColumnSpecifier column = columns[j];
                TableValue table = GetTable(column.KeyValue);

                string keyColumn = column.KeyColumn;
				using (StatisticsExcelExporter exporter =
					new StatisticsExcelExporter(destWorksheet, this.timeOrigin))
				{
					exporter.DestLine = destLine;
					exporter.EmitHeader(exporter.QuoteToString(column.GetFullName(DefaultFullNameFormat)));
					exporter.OutputStatistics(
						table, keyColumn, settings);
					destLine = exporter.DestLine;
				}
			}
		}		
		#endregion Statistics export to Excel

		#region RawData export to Excel

		/// <summary>
		/// Loads the template through a temporary copy, makes sure enough worksheets exist, fills
		/// them in order (experiment info, raw data, statistics) and saves the result to
		/// destFileName. Sheet indexes follow the enabled sections, so exporting only raw data and
		/// statistics uses sheets 0 and 1.
		/// </summary>
		private void ExportExcel(ResultsExportSettings settings)
		{
            TableValue mergedTable = null;

			if (settings.ExportRawData)
			{
                string[] keyEventVectors = GetEventVectors(settings.KeyDataSeries);

                mergedTable = CreateMergedTable(
					"{0}\n[{1}]", 
					settings.RawDataSettings,
					settings.Columns, 
					keyEventVectors);
				if (mergedTable == null)
					return;
			}
			
					
			GemBox.ExcelLite.ExcelFile excelDoc =
				new GemBox.ExcelLite.ExcelFile();

			string templateFileName = Path.Combine(
				GaltaVan.LabAssistant.Core.LabAssistantSettings.InternalApplicationDataFolder,
				@"Results\ExportTemplate.xls"); 
			
			// GetTempFileName creates an empty file, which is why the copy below must overwrite
			// it.
			string tempFileName = Path.GetTempFileName();
			
			File.Copy(templateFileName, tempFileName, true);
			
			// The read-only attribute is cleared on the copy, because a copy of a read-only
			// template would otherwise stay read-only.
			FileAttributes attributes = File.GetAttributes(tempFileName);
			attributes &= ~FileAttributes.ReadOnly;
			File.SetAttributes(tempFileName, attributes);
					
			try
			{
                excelDoc.LoadXls(tempFileName,
                    GemBox.ExcelLite.XlsOptions.PreserveAll);

				string[] keyDevInterfaces = 
					GetRelevantSampleIds(settings.KeyDataSeries);
					
				int worksheet = 0;
				int minNeededWS = 0;
				if (settings.ExportExpInfo)
					minNeededWS += 1;
				if (settings.ExportRawData)
					minNeededWS += 1;
				if (settings.ExportStatistics)
					minNeededWS += 1;

                // Adds any missing sheets by name, e.g. a one-sheet template needing three gets
                // "Sheet1" and "Sheet2".
                while (excelDoc.Worksheets.Count < minNeededWS)
                    excelDoc.Worksheets.Add("Sheet" + excelDoc.Worksheets.Count);

				if (settings.ExportExpInfo)
				{
					ExpInfoExcelExporter exporter = new ExpInfoExcelExporter(
						this.resultsData, this.resultsFile);
					GemBox.ExcelLite.ExcelWorksheet destWS =
						excelDoc.Worksheets[worksheet++];
					destWS.Name = "Experiment info";
					exporter.Write(destWS, settings.ExpInfoSettings, keyDevInterfaces);
				}

				if (settings.ExportRawData)
				{
					RawDataSettings rawDataSettings = settings.RawDataSettings;

					bool includeHeader = rawDataSettings.IncludeHeader;
            
					PlainExporter slimExporter =
						new PlainExporter(this.timeOrigin);

					PlainExporter.ColumnSelection[] columnSelection =
						slimExporter.getColumnSelection(mergedTable);

					columnSelection[0].include = rawDataSettings.IncludeTimeColumn;
					
					RawTableExcelExporter exporter = new RawTableExcelExporter(
						this.resultsData, this.resultsFile, this.timeOrigin);
					GemBox.ExcelLite.ExcelWorksheet destWS =
						excelDoc.Worksheets[worksheet++];
					destWS.Name = "Raw data";
					exporter.Write(destWS, mergedTable,
						columnSelection, includeHeader);

				}

				if (settings.ExportStatistics)
				{
					GemBox.ExcelLite.ExcelWorksheet destWS = excelDoc.Worksheets[worksheet++];
					destWS.Name = "Statistics";
					ExportExcelStatistics(destWS, 
						settings.StatisticsSettings,
						settings.Columns);
				}
				
				excelDoc.SaveXls(this.destFileName);
			} finally
			{
                // The workbook is released and finalizers run before File.Delete, which throws if
                // the temporary file is still open.
                excelDoc = null;
				System.GC.Collect();
				System.GC.WaitForPendingFinalizers();
                                
				File.Delete(tempFileName);
			}

			
		}		
		#endregion RawData export to Excel
		#endregion Export to text file

        /// <summary>
        /// Copy of the whole series dataset, made by PrepareForExport and read by
        /// GetTableForLengthyProcessing; it stays null when no copy was needed.
        /// </summary>
        private GaltaVan.DataSets.DataSet clonedDataSeries;
        

		/// <summary>
		/// Clones the whole dataset once only when raw data is exported for more than one series
		/// without baseline subtraction; in every other case each table is cloned on demand
		/// instead.
		/// </summary>
		private void PrepareForExport(ResultsExportSettings settings)
		{
			if (settings.ExportRawData && settings.KeyDataSeries.Length > 1 &&
				!settings.RawDataSettings.SubtractBaseline)
			{
				this.clonedDataSeries = (DataSet) this.dataSeries.Clone();
			}
		}

		/// <summary>
		/// PrepareForExport must run first so that table lookups see the clone; export type values
		/// other than the four handled ones write nothing.
		/// </summary>
		internal void Export(ResultsExportSettings settings)
		{
			this.PrepareForExport(settings);

			switch (m_exportTypeIndex)
			{
				case DataSeriesExportTypeIndex.CSV:
				case DataSeriesExportTypeIndex.CSVCompatible:
				case DataSeriesExportTypeIndex.TXT:
					this.ExportText(settings);
					break;                     
				case DataSeriesExportTypeIndex.XLS:
					this.ExportExcel(settings);
					break;                    
			}
		}

	}

	/// <summary>
	/// Thrown by CreateMergedTable with a message that can be shown as it stands.
	/// </summary>
	public class ErrorMessageException : System.Exception
	{
		public ErrorMessageException(string message) : base(message) {}
	}
}
