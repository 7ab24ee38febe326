/*
 * Turns a results document into ampoule analysis signals, one for each float column measured in a
 * watt-derived unit. ExtractSignals walks every path under the root data and keeps tables that
 * have a single time column and at least one float column. For each kept table it works out the
 * main-section time range and builds one external reference. It then calls ExtractSample once to
 * get the owning sample and any shared normalization data. All signals share the mixing start time
 * read from the time marker at index 0.
 */
using System;
using System.Collections;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule;
using GaltaVan.LabAssistant.Reports;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.AnalysisCore;


namespace GaltaVan.LabAssistant.Analysis
	{
	/// <summary>
	/// Provides helper methods for calorimetry analysis.
	/// </summary>
	public class CalorimetricAnalyser
		{
		/// <summary>
		/// The class has only static members, and the private constructor stops instances being
		/// created.
		/// </summary>
		private CalorimetricAnalyser()
			{
			}

		/// <summary>
		/// Finds the sample that owns the signal path and its name, defaulting to an empty string.
		/// It also checks that every normalized ampoule column in the referenced table uses one and
		/// the same normalization DataSet, compared by reference. If two columns differ it returns
		/// null, leaving sampleName set and normalizeData null.
		/// </summary>
		private static DataSet ExtractSample(ExternalValue signalReference,
				DataSet resultsData, out string sampleName, out NormalizeData normalizeData)
			{
			string signalPath = signalReference.Path;
			string sampleKey = ResultsDataSetHelper.GetSampleKeyFromSignal(resultsData, signalPath);
		
			DataSet sampleData = null;
			sampleName = "";
			normalizeData = null;

			DataSet commonNormalizeData = null;

			if (sampleKey != null)
				{
				sampleData = ResultsDataSetHelper.GetSampleData(resultsData, sampleKey);
				StringValue nameValue = sampleData.getValueWeak("name") as StringValue;
				if (nameValue != null)
					sampleName = nameValue.Get();
				// Covers a name value that exists but holds null, so callers always get a non-null
				// name.
				if (sampleName == null)
					sampleName = "";
				}

			TableValue table = signalReference.GetReferencedValue(false) as TableValue;
			if (table != null)
				{
				KeyEnumerator enu = table.enumerateKeys();
				try
					{
					try
						{
						while (enu.hasMoreKeys())
							{
							string name = enu.nextKey();
							if (table.isFunctionColumn(name))
								{
								FunctionalColumn col = table.getFunctionColumn(name);
								if (col is AmpouleNormalizedDoubleColumn)
									{
									AmpouleNormalizedDoubleColumn normCol = (AmpouleNormalizedDoubleColumn) col;
									DataSet normData = normCol.getNormalizeData();
									if (commonNormalizeData == null)
										{
										commonNormalizeData = normData;
										}
									else if (normData != commonNormalizeData)
										{
										// The enclosing finally still disposes the enumerator on
										// this early return.
										return null;
										}
									}
								}
							}
						}
					catch (DataSetException e)
						{
						Unexpected.exception(e);
						}
					}
				finally
					{
					enu.Dispose();
					}
				}

			// normalizeData is set only if at least one normalized column was found; otherwise it
			// stays null.
			if (commonNormalizeData != null)
				normalizeData = new NormalizeData(commonNormalizeData).Clone();

			return sampleData;
			}


		internal static AmpouleAnalysisSignal[] ExtractSignals(ResultsDocument resDoc)
			{
			ArrayList result = new ArrayList();
			DataSet rootData = resDoc.RootData;

			ArrayList resultColumns = new ArrayList();

			DocumentRootReference rootRef = DocumentRootReference.GetRootReference(resDoc, true);
			// Stays Undefined unless marker 0 exists and has a defined "time" entry.
			AbsTime mixingStartTime = AbsTime.Undefined;

			VectorValue timeMarkers = rootData.getValueWeak("dataSeries.timeMarkers") as VectorValue;
			if (timeMarkers != null)
				{
				DataSet startMarker = AmpouleWizard.getTimeMarker(timeMarkers, 0);
				if ((startMarker != null) && startMarker.HasDefinedTime("time"))
					mixingStartTime = AbsTime.FromDouble(startMarker.getRawTime("time"));
				}

			foreach (string path in DataSetUtil.GetAllPaths(rootData, true))
				{
				Value t = rootData.getValue(path);
				if (t is TableValue)
					{
					TableValue table = (TableValue) t;
					TableInfoDistiller.TableInfo tableInfo = TableInfoDistiller.GetTableInfo(table);
					if ((tableInfo.IndexSingleTimeColumn >= 0) && tableInfo.HasFloatColumn)
						{
						TableInfoDistiller.ColumnInfo[] columns = tableInfo.ColumnInfos;
						// The list is reused for every table, so it is cleared before collecting
						// this table's watt columns.
						resultColumns.Clear();
						for (int i = 0; i < columns.Length; i++)
							{
							if (columns[i].dataType.Type == DataType.FLOAT)
								{
								Unit unit = Unit.Create(columns[i].unit);
								// Unit.Create can yield null for a unit string it cannot parse,
								// and such columns are skipped.
								if ((unit != null) && unit.DerivedFrom(Unit.WATT))
									resultColumns.Add(columns[i]);
								}
							}

						if (resultColumns.Count > 0)
							{
							// Extract the time-range of the main section
							Range mainSectionRange = new Range();
							bool mainSectionRangeIsSet = false;

							TableSectionsValue sections = TableSectionsValue.getSectionsFromTable(table, false);
							if (sections != null)
								{
								for (int i = 0; i < sections.getNumSections(); i++)
									{
									TableSection section = sections.Get(i);
									if (section.getType() == SectionType.MAIN)
										{
										// From comes from the first MAIN section and To from the
										// last one. With MAIN sections at indexes 1 and 3, the
										// range spans the start of 1 to the end of 3, including
										// section 2. With no MAIN section the range keeps its
										// default.
										if (!mainSectionRangeIsSet)
											{
											mainSectionRange.From = sections.getSectionStart(table, i);
											mainSectionRangeIsSet = true;
											}
										mainSectionRange.To = sections.getSectionEnd(table, i);
										}
									}
								}

							string timeColumnName = columns[tableInfo.IndexSingleTimeColumn].name;
							ExternalValue signalReference = new ExternalValue(
								rootRef,
								path,
								rootData.getLocalizedPath(path),
								table,
								false, false, false);


							if (resultColumns.Count > 0)
								{
								string sampleName;
								NormalizeData normalizeData;
								DataSet sampleData = ExtractSample(signalReference, rootData, out sampleName, out normalizeData);

								for (int i = 0; i < resultColumns.Count; i++)
									{
									TableInfoDistiller.ColumnInfo columnInfo = (TableInfoDistiller.ColumnInfo) resultColumns[i];
									// The localized column name is passed only when the table has
									// more than one watt column; with a single column it is null.
									AmpouleAnalysisSignal signal =
										new AmpouleAnalysisSignal(signalReference, timeColumnName, columnInfo.name,
											(resultColumns.Count > 1) ? table.getLocalizedName(columnInfo.name) : null,
											mixingStartTime, sampleData, sampleName, normalizeData);
									signal.Range = mainSectionRange;

									result.Add(signal);
									}
								}

							}
						}
					}
				}

			// Converts the untyped list into a typed array, which is empty if no table qualified.
			return (AmpouleAnalysisSignal[]) result.ToArray(typeof(AmpouleAnalysisSignal));
			}
		}
	}
