/*
 * Builds a heat-capacity report from the heat-flow and temperature columns chosen on a
 * HeatCapacityForm, with an optional reference measurement. The form-based generateReport gets
 * signals from an ApparentHeatCapacityCalculator and runs the analysis. It subtracts the reference
 * either from the raw signal by time, or from the finished results after both measurements are
 * analysed. It then passes the AnalysisResults to the private generateReport overload. That
 * overload loads a layout, writes a header, and adds up to three graph groups to a
 * ReportGenerator. Text output relies on the inherited ReportBuilder state: rtfRange, the cfNormal
 * and pfNormal formats, and the BeginText/EndText pairing.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing.Printing;

using GaltaVan;
using GaltaVan.Documents;
using GaltaVan.DataSets;
using GaltaVan.UI.Plots;
using GaltaVan.UI.RichTexts;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.Report.Generator;
using GaltaVan.LabAssistant.Report.Graph;
using GaltaVan.LabAssistant.Results;

namespace GaltaVan.LabAssistant.Analysis.HeatCapacity
{
	/// <summary>
	/// Takes its text-writing helpers and the shared rtfRange and format fields from ReportBuilder,
	/// and is exposed to the application through IResultsAnalyser.
	/// </summary>
	public class HeatCapacityResultsAnalyser : ReportBuilder, IResultsAnalyser
	{
		#region Public Members
		
		public ResultsAnalyserInput ExpectedInput
		{
			get
			{
				return ResultsAnalyserInput.AutoSelect;
			}
		}

		public bool CanUseInput(ResultsDocument results, GaltaVan.DataSets.Value chosenValue)
		{
			// Accepts any results document and value without inspecting them.
			return true;
		}
		
		public string Name
		{
			get
			{
				return LabAssistantResources.GetDefaultString("heatCapacityAnalyseName");
			}
		}
		
		public string Description
		{
			get
			{
				return LabAssistantResources.GetDefaultString("heatCapacityAnalyseDescr");
			}
		}
		
		#endregion
	
		#region Private Members
		
		/// <summary>
		/// Reads the headed value named "Lab Assistant Report Layout" from HeatCapacity.lot under
		/// the internal application data folder and returns its "layout" subset, which
		/// ReportGenerator uses to place the "text", "commonGraph" and "slimGraph" sources.
		/// </summary>
		private GaltaVan.DataSets.DataSet getReportLayout()
		{
			string internalDataFolder = LabAssistantSettings.InternalApplicationDataFolder;

			HeadedValue reportLayout = HeadedValue.readHeadedValue(internalDataFolder + "\\HeatCapacity\\HeatCapacity.lot", "Lab Assistant Report Layout").HeadedValue;
			GaltaVan.DataSets.DataSet dataset = reportLayout.Value;
			GaltaVan.DataSets.DataSet layout = dataset.getDataSet("layout");

			return layout;
		}
		
		private string localize(GaltaVan.DataSets.DataSet dataset, string path, string columnName)
		{
			// Produces "<localized path> [<localized column name>]", so each report field shows
			// both the data series and the column taken from it.
			return dataset.getLocalizedPath(path) + " [" + dataset.getTable(path).getLocalizedName(columnName) + "]";
		}
		
		/// <summary>
		/// Prints the label and a tab in the current format, then switches to a bold italic copy of
		/// cfNormal for the value only; cfNormal is restored before EndLine so later fields are not
		/// italic.
		/// </summary>
		private void OutputItalicField(string label, string data)
		{
			base.Print(label+":\t");
			CharFormat format = new CharFormat(cfNormal);
			format.Italic = true;
			format.Bold = true;
			this.rtfRange.CharFormat = format;
			
			base.Print(data);
			
			this.rtfRange.CharFormat = cfNormal;
			base.EndLine();
		}
		
		private void GenerateHeader(HeatCapacityForm form, ReportBuilder.RTFDestination dest)
		{
			// dest goes straight to BeginText; generateReport passes null here while it is itself
			// inside a BeginText/EndText pair on the "text" source.
			base.BeginText(dest);
			base.PrintHeader(LabAssistantResources.GetDefaultString("labAssistantHeatCapacityReport"), ReportBuilder.hfHeader2);
			
			// Copy some data, so we don't have to look it up all the time.
			string sourceFileName = form.sourceFile.FullName;
			HeatCapacityForm.TableColumn heatflowColumn = form.HeatflowColumn;
			HeatCapacityForm.TableColumn temperatureColumn = form.TemperatureColumn;
			
			// The "source" subheading is printed only when a reference block follows, so the two
			// sets of fields can be told apart.
			if (form.UseReference)
			{
				base.PrintHeader(LabAssistantResources.GetDefaultString("source"), ReportBuilder.hfHeader2);
			}

			this.rtfRange.ParagraphFormat = pfNormal;
			this.rtfRange.CharFormat = cfNormal;
			
			OutputItalicField(LabAssistantResources.GetDefaultString("name"), form.SourceDocument.Name);
			base.OutputField(LabAssistantResources.GetDefaultString("filepath"), sourceFileName);
			base.OutputField(LabAssistantResources.GetDefaultString("hcr_heatflow"), localize(form.currentDataSet, heatflowColumn.path, heatflowColumn.columnName));
			base.OutputField(LabAssistantResources.GetDefaultString("hcr_temperature"), localize(form.currentDataSet, temperatureColumn.path, temperatureColumn.columnName));
			
			// The reference block repeats the source fields, but takes its document, file, columns
			// and dataset from the form's reference properties.
			if (form.UseReference)
			{
				// Copy some data, so we don't have to look it up all the time.
				string referenceFileName     = form.referenceSourceFile.FullName;
				HeatCapacityForm.TableColumn referenceHeatflowColumn = form.ReferenceHeatflowColumn;
				HeatCapacityForm.TableColumn referenceTemperatureColumn = form.ReferenceTemperatureColumn;
				
				base.PrintHeader(LabAssistantResources.GetDefaultString("reference"), ReportBuilder.hfHeader2);

				this.rtfRange.ParagraphFormat = pfNormal;
				this.rtfRange.CharFormat = cfNormal;
				
				OutputItalicField(LabAssistantResources.GetDefaultString("name"), form.ReferenceDocument.Name);
				base.OutputField(LabAssistantResources.GetDefaultString("filepath"), referenceFileName);
				base.OutputField(LabAssistantResources.GetDefaultString("hcr_heatflow"), localize(form.referenceCurrentDataSet, referenceHeatflowColumn.path, referenceHeatflowColumn.columnName));
				base.OutputField(LabAssistantResources.GetDefaultString("hcr_temperature"), localize(form.referenceCurrentDataSet, referenceTemperatureColumn.path, referenceTemperatureColumn.columnName));
			}
			
			base.EndText();
		}
		
		/// <summary>
		/// Pairs one raw temperature function with the filtered pieces derived from it; description
		/// becomes the prefix of the Raw, Filtered and Residual series names in Graph 2.
		/// </summary>
		private class TemperatureFilterData
		{
			internal TemperatureFilterData(TemperatureFunction rawTemperatures, TemperatureFunction[] filteredTemperatures, string description)
			{
				this.rawTemperatures = rawTemperatures;
				this.filteredTemperatures = filteredTemperatures;
				this.description = description;
			}
			
			internal TemperatureFunction rawTemperatures;
			internal TemperatureFunction[] filteredTemperatures;
			internal string description;
		}
		
		/// <summary>
		/// Extracts the filter data from the analysis results.
		/// Depending on whether a reference subtraction has been performed, the filter data is available in different places.
		/// This method retrieves the filter data even if it is "under the hood" because of reference subtractions.
		/// </summary>
		private TemperatureFilterData[] GetFilterData(AnalysisResults results)
		{
			// Top-level raw temperatures take priority and give at most one entry, and only if
			// filtered data also exists. Without them, the source and reference sub-results give
			// up to two entries. With neither, the array is empty and generateReport leaves out
			// Graph 2.
			ArrayList list = new ArrayList();
			if (results.rawTemperatures != null)
			{
				if (results.filtTemperatures != null)
				{
					list.Add(new TemperatureFilterData(results.rawTemperatures, results.filtTemperatures, "Temperature"));
				}
			}
			else if (results.sourceResults != null)
			{
				// This could not only be a reference subtraction, but also a "double" analysis of the source material.
				// Since we don't in the latter case know the intention of the user, treat it as a reference subtraction.
				if (results.sourceResults.filtTemperatures != null)
				{
					list.Add(new TemperatureFilterData(results.sourceResults.rawTemperatures, results.sourceResults.filtTemperatures, "Temperature"));
				}
				if ((results.referenceResults != null) && (results.referenceResults.filtTemperatures != null))
				{
					list.Add(new TemperatureFilterData(results.referenceResults.rawTemperatures, results.referenceResults.filtTemperatures, "Reference temperature"));
				}
			}
			TemperatureFilterData[] retVal = (TemperatureFilterData[]) list.ToArray(typeof(TemperatureFilterData));
			return retVal;
		}

		/// <summary>
		/// Appends fn.count samples starting at index fn.start. The connection flag is true for
		/// every sample but the last: count 3 gives true, true, false. Each function's points are
		/// therefore joined, but successive functions appended to one table stay separate.
		/// </summary>
		private void AppendFnToTable(TemperatureFunction fn, TableValue table)
		{
			IDoubleVector times = table.getTimeColumn("time");
			IDoubleVector temperatures = table.getDoubleColumn("temperature");
			IBoolVector connections = table.getConnectionColumn();
			for (int i = 0; i < fn.count; ++i)
			{
				int j = fn.start + i;
				double time = fn.timeVec[j];
				double temperature = fn.temperatureVec[j];
				times.Add(time);
				temperatures.Add(temperature);
				connections.Add(i + 1 < fn.count);
			}
		}

		/// <summary>
		/// Same as AppendFnToTable, but also records timeOrigin in the table info; use it when the
		/// table holds a single function.
		/// </summary>
		private void TransferFnToTable(TemperatureFunction fn, TableValue table, double timeOrigin)
		{
			AppendFnToTable(fn, table);
  			table.createInfo().setFloat("timeOrigin", timeOrigin);
		}
		
		/// <summary>
		/// Fills the "Graph 1" slot with the processed signal, plotted against the time column of
		/// its own table.
		/// </summary>
		private void GenerateRefCorrectedGraph(AnalysisResults analysisResults, RTFSourceInterface rtfSourceInterface, GraphSourceInterface graphSourceInterface)
		{
			// Add header.
			base.BeginText(rtfSourceInterface);
			base.PrintHeader("Reference-corrected signal", ReportBuilder.hfHeader2);
			base.EndText();

			// Get Graph 1.
			GraphInterface dataGraph = graphSourceInterface.print("Graph 1");

			Signal signal = analysisResults.processedSourceSignal;
			dataGraph.addTable(signal.Table, "time", signal.ColumnKey, "Reference-corrected signal");
		}

		private void GenerateFilteredTemperaturesGraph(AnalysisResults analysisResults, TemperatureFilterData[] tempFiltDatas, RTFSourceInterface rtfSourceInterface, GraphSourceInterface graphSourceInterface)
		{
			// Add header.
			base.BeginText(rtfSourceInterface);
			base.PrintHeader("Filtered temperatures", ReportBuilder.hfHeader2);
			base.EndText();

			// Get Graph 2.
			GraphInterface dataGraph = graphSourceInterface.print("Graph 2");

			// Each filter entry adds three series. Raw and filtered share a time origin taken from
			// the first raw sample, fn.timeVec[fn.start], so the two curves line up on the same
			// time axis.
			for (int i = 0; i < tempFiltDatas.Length; ++i)
			{
				TemperatureFilterData data = tempFiltDatas[i];
				double timeOrigin = data.rawTemperatures.timeVec[data.rawTemperatures.start];

				TableValue rawTable = new TableValue();
				TableValue filteredTable = new TableValue();

				using (rawTable.Lock(LockType.WRITE))
				{
					rawTable.addTimeColumn("time", "Time");
					rawTable.addDoubleColumn("temperature", "Temperature", "Temperature", "°C");
					this.TransferFnToTable(data.rawTemperatures, rawTable, timeOrigin);
				}

				using (filteredTable.Lock(LockType.WRITE))
				{
					filteredTable.addTimeColumn("time", "Time");
					filteredTable.addDoubleColumn("temperature", "Temperature", "Temperature", "°C");
					// All filtered pieces go into one table; the false connection flag at the end
					// of each piece keeps a gap between pieces.
					for (int j = 0; j < data.filteredTemperatures.Length; ++j)
					{
						this.AppendFnToTable(data.filteredTemperatures[j], filteredTable);
					}
					filteredTable.createInfo().setFloat("timeOrigin", timeOrigin);
				}

				dataGraph.addTable(rawTable, "time", "temperature", data.description + ", Raw");
				dataGraph.addTable(filteredTable, "time", "temperature", data.description + ", Filtered");

				// Add residual as well.
				TableValue residualTable = PrimitiveTableOps.Subtract(rawTable, "temperature", filteredTable, "temperature", "temperature", "Delta temperature", @"{\f1 D}T", "K");
				dataGraph.addTable(residualTable, "time", "temperature", data.description + ", Residual");
			}
		}

		/// <summary>
		/// Replaces NaN's with a fall back value.
		/// If op1 is NaN, op2 is returned. Otherwise returns the smallest of the two values.
		/// </summary>
		private static double CarefulMin(double op1, double op2)
		{
			// Only op1 is checked for NaN: (NaN, 3) gives 3, and (2, 3) gives 2. A NaN in op2
			// still comes through Math.Min as NaN.
			if (double.IsNaN(op1))
			{
				return op2;
			}
			else
			{
				return Math.Min(op1, op2);
			}
		}
		
		/// <summary>
		/// Replaces NaN's with a fall back value.
		/// If op1 is NaN, op2 is returned. Otherwise returns the largest of the two values.
		/// </summary>
		private static double CarefulMax(double op1, double op2)
		{
			// Mirror of CarefulMin: (NaN, 3) gives 3 and (2, 3) gives 3; a NaN op2 still
			// propagates through Math.Max.
			if (double.IsNaN(op1))
			{
				return op2;
			}
			else
			{
				return Math.Max(op1, op2);
			}
		}
		
		private static Range MergeRanges(Range op1, Range op2)
		{
			// Gives the smallest span covering both ranges: [1, 5] and [0, 4] give [0, 5]. Ends of
			// op1 that are NaN fall back to op2's ends.
			return new Range(CarefulMin(op1.Min, op2.Min), CarefulMax(op1.Max, op2.Max));
		}

		/// <summary>
		/// Adds one temperature-versus-apparent-heat-capacity table per HeatCapacityData to "Graph
		/// 3". It collects a y range that leaves out outliers and applies it to the first axis
		/// whose type id is 1.
		/// </summary>
		private void GenerateHeatCapacityGraph(AnalysisResults analysisResults, RTFSourceInterface rtfSourceInterface, GraphSourceInterface graphSourceInterface)
		{
			// Add header.
			base.BeginText(rtfSourceInterface);
			base.PrintHeader("Heat capacity", ReportBuilder.hfHeader2);
			base.EndText();

			// Used as the axis range only if heatCapacityDatas is empty.
			Range range = new Range(0.0, 1.0);

			// Get Graph 3.
			GraphInterface dataGraph = graphSourceInterface.print("Graph 3");
			for (int i = 0; i < analysisResults.heatCapacityDatas.Length; ++i)
			{
				HeatCapacityData hcData = analysisResults.heatCapacityDatas[i];

				TableValue table = new TableValue();
				using (table.Lock(LockType.WRITE))
				{
					IDoubleVector temperatureColumn = table.addDoubleColumn("temperature", "T", "Temperature", "°C");
					IDoubleVector heatCapacityColumn = table.addDoubleColumn("apparentHeatCap", @"dQ/dT", @"{\i {\f1 f}}C{\sub p}", "J/K");
					for (int j = 0; j < hcData.temperatures.Length; ++j)
					{
						temperatureColumn.Add(hcData.temperatures[j]);
						heatCapacityColumn.Add(hcData.apparentHeatCapacity[j]);
					}

					// The range is taken from the heat-capacity values only; temperatures do not
					// affect the y axis.
					double[] values = heatCapacityColumn.ToArray();
					
					//We need to cut off the outliers and find the range of the histogram to show up on the graph
					Range roughRange = Ranger.GetHistogramRange(values, 0.05, 0.20); // figures contains the range without the outliers

					//We want the merge the range for all points
					if (i == 0)
					{
						// The first dataset replaces the default range instead of being merged
						// with it, so [0, 1] does not widen the result.
						range = roughRange;
					}
					else
					{
						// The new rough range is passed first, so a NaN end in it falls back to
						// the range collected so far.
						range = MergeRanges(roughRange, range);
					}
				}

				string startTemperature = NumberConvert.DoubleToString(hcData.startTemperature, "#.0");
				string endTemperature = NumberConvert.DoubleToString(hcData.endTemperature, "#.0");
				// The series name shows the start and end temperatures, each formatted with "#.0".
				string tableName = string.Format("Apparent heat capacity, {0}->{1}", startTemperature, endTemperature);

				dataGraph.addTable(table, "temperature", "apparentHeatCap", tableName);
			}

			//finding the right yAxis in each graph and set it's range to "range"
			String[] axis = dataGraph.GraphManipulator.GetAxisIds();
			String yAxisID = null;

			// Stops at the first axis whose ScalarAxisType has id 1; axes whose type lookup
			// returns null are skipped.
			for (int i = 0; i < axis.Length; i++)
			{
				ScalarAxisType axisType = (ScalarAxisType) dataGraph.GraphManipulator.getAxisType(axis[i]);
				//only one axis should have ReportAxisType 1. 
				//This should be the yAxis, but we check it.
				if ((axisType != null) && (axisType.getId() == 1)) 
				{
					yAxisID = axis[i];
					break;
				}
			}
			
			// If no such axis exists, the collected range is dropped and the graph keeps its own
			// axis scaling.
			if (yAxisID != null)
			{
				//setting the range for this axis in all graphs.
				ReportAxisData AxisData = dataGraph.GraphManipulator.getAxisData(yAxisID);
				ScalarAxisType yaxisType = (ScalarAxisType) dataGraph.GraphManipulator.getAxisType(yAxisID);
				yaxisType.SetRange(AxisData.AxisData, range);
			}
		}
		
		/// <summary>
		/// Runs in a fixed order: begin, header text, then the optional reference-corrected group,
		/// the optional filtered-temperature group and the heat-capacity group, then end. The first
		/// two graphs use "slimGraph" and the last uses "commonGraph".
		/// </summary>
		private ReportDocument generateReport(AnalysisResults analysisResults, HeatCapacityForm form)
		{
			GaltaVan.DataSets.DataSet layoutDescription = getReportLayout();
			ReportGenerator builder = new ReportGenerator(layoutDescription);
				
			builder.begin();

			// Generate title page with overview.
			RTFSourceInterface rtfSourceInterface = builder.getRTF("text");
			base.BeginText(rtfSourceInterface);
			GenerateHeader(form, null);
			base.EndText();

			// Get a graph.
			GraphSourceInterface graphSourceInterface = builder.getGraph("commonGraph");
			GraphSourceInterface slimGraphSource = builder.getGraph("slimGraph");
			
			// Only print the reference-corrected signal if we know we want it.
			if (analysisResults.processedSourceSignal != null)
			{
				// The group exists only when processedSourceSignal was set, which
				// generateReport(form) does only for subtraction by time.
				builder.beginGroup();
				{
					this.GenerateRefCorrectedGraph(analysisResults, rtfSourceInterface, slimGraphSource);
				}
				builder.endGroup();
			}
			
			TemperatureFilterData[] filterData = this.GetFilterData(analysisResults);
			// An empty filter list means no raw and filtered temperature pairs were found, so
			// Graph 2 is left out.
			if (filterData.Length > 0)
			{
				builder.beginGroup();
				{
					this.GenerateFilteredTemperaturesGraph(analysisResults, filterData, rtfSourceInterface, slimGraphSource);
				}
				builder.endGroup();
			}

			// Generate the graph (begin and end group to force each graph to get its own page).
			builder.beginGroup();
			{
				this.GenerateHeatCapacityGraph(analysisResults, rtfSourceInterface, graphSourceInterface);
			}
			builder.endGroup();
				
			ReportDocument builderObject = builder.end();
			
			return builderObject;
		}
		
		/// <summary>
		/// Returns "dataSeries." plus the first key, in getKeys order, that starts with
		/// "currentTemperature"; for example a key "currentTemperature2" gives
		/// "dataSeries.currentTemperature2".
		/// </summary>
		internal static string FindBathTemperature(GaltaVan.DataSets.DataSet dataset)
		{
			GaltaVan.DataSets.DataSet dataseries = dataset.getDataSet("dataSeries");
			string[] keys = dataseries.getKeys();
			for (int i = 0; i < keys.Length; ++i)
			{
				if (keys[i].StartsWith("currentTemperature"))
				{
					return "dataSeries."+keys[i];
				}
			}
			
			// It could not be found, return null.
			return null;
		}
		
		/// <summary>
		/// Handles three modes. Without a reference, only the source signal is analysed. With
		/// subtraction by time, the reference signal is subtracted before the single analysis.
		/// Otherwise, both measurements are analysed separately and the results are subtracted
		/// afterwards.
		/// </summary>
		internal ReportDocument generateReport(HeatCapacityForm form)
		{
			// Copy some data from the form to local variables to speed up things.
			HeatCapacityForm.TableColumn heatflowColumn = form.HeatflowColumn;
			HeatCapacityForm.TableColumn temperatureColumn = form.TemperatureColumn;

			ApparentHeatCapacityCalculator cappacCalc = new ApparentHeatCapacityCalculator(0.1);
			// Temperature filtering follows the form setting; when it is on, the results can hold
			// the filtered temperatures shown in Graph 2.
			cappacCalc.TemperatureFilterEnable = form.FilterTemperatureData;
			// tempPath comes from the source dataset and may be null; the same path is also passed
			// to the reference analysis.
			string tempPath = FindBathTemperature(form.currentDataSet);

			// Get source signal.
			Signal sourceSignal = cappacCalc.GetSignal(form.currentDataSet, heatflowColumn.path, heatflowColumn.columnName);
			Signal referenceSignal = null;
			if (form.UseReference)
			{
				HeatCapacityForm.TableColumn referenceHeatflowColumn = form.ReferenceHeatflowColumn;
				referenceSignal = cappacCalc.GetSignal(form.referenceCurrentDataSet, referenceHeatflowColumn.path, referenceHeatflowColumn.columnName);
			}

			Signal signalForAnalysis = sourceSignal;
			
			// Subtraction by time works on the signals before any analysis, so only the corrected
			// signal is analysed.
			if (form.UseReference && form.SubtractByTime)
			{
				signalForAnalysis = cappacCalc.SubtractReference(sourceSignal, referenceSignal);
			}

			// Perform analysis.
			AnalysisResults analysisResults = cappacCalc.performAnalysis(form.currentDataSet, signalForAnalysis, temperatureColumn.path, temperatureColumn.columnName, tempPath);

			if (form.UseReference && !form.SubtractByTime)
			{
				HeatCapacityForm.TableColumn referenceTemperatureColumn = form.ReferenceTemperatureColumn;
				
				// The reference is analysed with its own dataset and temperature column, and the
				// two results are combined by subtractReference; the combined result replaces the
				// source result.
				AnalysisResults subtractAnalysisResults = cappacCalc.performAnalysis(form.referenceCurrentDataSet, referenceSignal, referenceTemperatureColumn.path, referenceTemperatureColumn.columnName, tempPath);
				AnalysisResults refCorrectedAnalysisResults = cappacCalc.subtractReference(analysisResults, subtractAnalysisResults);
				analysisResults = refCorrectedAnalysisResults;
			}
			
			// performAnalysis did not get the raw reference here, so the corrected signal is
			// stored in the results; this makes the private generateReport add the
			// reference-corrected graph.
			if (form.UseReference && form.SubtractByTime)
			{
				// We have to save the reference-corrected signal manually, since we didn't use the automatic subtraction method.
				analysisResults.processedSourceSignal = signalForAnalysis;
			}
				
			// Generate report.
			ReportDocument report = generateReport(analysisResults, form);
	
			return report;
		}
		
		#endregion
		
		#region IResultsAnalyser Members

		/// <summary>
		/// Does not use chosenValue. It shows the form non-modally, owned by the main window, and
		/// returns without generating a report.
		/// </summary>
		public void RunAnalyser(ResultsDocument results, GaltaVan.DataSets.Value chosenValue)
		{
			HeatCapacityForm form = new HeatCapacityForm(this, null);
			form.SourceDocument = results;
			form.Owner = BaseUIProvider.MainForm;
			form.Show();
		}

		/// <summary>
		/// Casts the input to HeatCapacityAnalysisData, so any other AnalysisData type throws. It
		/// opens the form non-modally and returns null at once.
		/// </summary>
		public AnalysisData RefineResults(AnalysisData results)
		{
			HeatCapacityForm form = new HeatCapacityForm(this, (HeatCapacityAnalysisData) results);
			form.Owner = BaseUIProvider.MainForm;
			form.Show();
			return null;
		}
		
		#endregion
	}
}
