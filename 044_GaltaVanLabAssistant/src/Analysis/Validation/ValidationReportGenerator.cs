/*
 * Builds a validation report that compares electrical power put in against heat flow measured in a
 * results file. GenerateReport loads the layout and writes grouped sections in order: header,
 * input file, input power change, collected heat-flow change, their ratio and gain error, and a
 * graph. Static helpers find the single signal table, time markers and table sections, and they
 * throw CalculationFailedException when data is missing. Within GenerateReport, DataSetException
 * and IOException are reported through Unexpected.exception and yield null.
 */
using System;
using System.IO;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.UI.RichTexts;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.Report.Generator;

namespace GaltaVan.LabAssistant.Analysis.Validation
{
	public class ValidationReportGenerator : ReportBuilder
	{
		public ValidationReportGenerator()
		{}

		/// <summary>
		/// Reads the headed value tagged "Lab Assistant Report Layout" from
		/// Validation\Validation.lot under the internal application data folder, and returns its
		/// "layout" subset.
		/// </summary>
		private DataSet GetReportLayout()
		{
			string labAssistantHome = LabAssistantSettings.InternalApplicationDataFolder;
			HeadedValue headedValue = HeadedValue.readHeadedValue(labAssistantHome + "\\Validation\\Validation.lot", "Lab Assistant Report Layout").HeadedValue;

			DataSet hv = headedValue.Value;
			DataSet layout = hv.getDataSet("layout");
			return layout;
		}

		private void GenerateHeader(ReportBuilder.RTFDestination dest)
		{
			BeginText(dest);
			PrintHeader(LabAssistantResources.GetDefaultString("labAssistantAnalysisReport"), hfHeader2,false);
			VerticalTab();

			PrintHeader(LabAssistantResources.GetDefaultString("vr_validation"), hfName);

			EndText();
		}

		/// <summary>
		/// The path is printed bold italic, and the format is then reset to normal so the operator
		/// field that follows is not styled.
		/// </summary>
		private void GenerateInputFileData(ResultsDocument results, string signalKey, ReportBuilder.RTFDestination dest)
		{
			BeginText(dest);										

			PrintHeader(LabAssistantResources.GetDefaultString("vr_inputFile"), hfHeader2);
			rtfRange.ParagraphFormat = pfNormal;
			rtfRange.CharFormat = cfNormal;
			string path = results.File.FullName;
			Print("Results file path:\t");
			CharFormat cf = new CharFormat( cfNormal);
			cf.Italic = true;
			cf.Bold = true;
			rtfRange.CharFormat = cf;
			Print(path);
			rtfRange.CharFormat = cfNormal;
			EndLine();

			DataSet resultsData = results.RootData;
			string operatr = resultsData.getString("experimentInfo.administrative.operator");
			OutputField("Operator", operatr);			

			EndText();
		}

		/// <summary>
		/// Returns the single dataSeries key that starts with "signal", or null if there is none.
		/// For example, keys "signal0" and "signal1" throw, because only one channel is supported.
		/// </summary>
		private static string FindSignalKey(DataSet resultsData)
		{
			DataSet dataSeries = resultsData.getDataSet("dataSeries");
			string[] keys = dataSeries.getKeys();
			string signalKey = null;
			for (int i = 0; i < keys.Length; i++)
			{
				if (keys[i].StartsWith("signal"))
				{
					if (signalKey != null)
					{
						throw new CalculationFailedException("ValidationReportGenerator cannot currently handle multiple channels");
					}
					signalKey = keys[i];
				} 
			}
			return signalKey;
		}

		internal static TableValue FindSignalTable(DataSet resultsData)
		{
			DataSet dataSeries = resultsData.getDataSet("dataSeries");			
			string signalKey = FindSignalKey(resultsData);			
			return dataSeries.getTable(signalKey);
		}

		/// <summary>
		/// Linear search under the vector's lock for the first marker whose markerId equals id.
		/// Returns null when none matches.
		/// </summary>
		internal static DataSet GetTimeMarker(int id, VectorValue timeMarkers)
		{
			using ( timeMarkers.Lock(1))
			{
				for (int i = 0; i < timeMarkers.Count; i++)
				{
					DataSet timeMarker = (DataSet)timeMarkers[i];
					if (timeMarker.getRawInteger("markerId") == id)
					{
						return timeMarker;
					}
				}				
			}
			return null;
		}
		/// <summary>
		/// Unlike GetTimeMarker, a missing marker is an error here rather than a null.
		/// </summary>
		internal static double GetTimeOfEvent(int idEvent, VectorValue timeMarkers)
		{
			DataSet timeMarker = GetTimeMarker(idEvent, timeMarkers);
			if (timeMarker!=null)
			{
				double timeOfEvent = timeMarker.getRawTime("time");
				return timeOfEvent;
			}
			
			throw new CalculationFailedException("Could not find event: " + idEvent);		
		}

		/// <summary>
		/// count is a zero-based occurrence among sections of the given type. For example, count 1
		/// returns the second BASELINE section. Returns null when there are fewer matches.
		/// </summary>
		internal static TableSection GetSection(SectionType type, int count, TableSectionsValue tsv)
		{
			using ( tsv.Lock(1))
			{
				int numSections = tsv.getNumSections();
				for (int i = 0; i < numSections; i++)
				{
					TableSection section = tsv.Get(i);
					if (section.getType() == type)
					{
						if (count==0)
						{
							return section;
						}
						count--;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Throws when the table carries no sections, and otherwise delegates to the overload
		/// above.
		/// </summary>
		internal static TableSection GetSection(SectionType type, int count, TableValue table)
		{
			TableSectionsValue tsv = TableSectionsValue.getSectionsFromTable(table, false);
			if (tsv == null) 
			{
				throw new CalculationFailedException("TableValue had no TableSectionsValue");
			}
			return GetSection(type,count,tsv);
		}

		private double GenerateInputInput(ResultsDocument resultsDocument, ReportBuilder.RTFDestination dest)
		{		
			BeginText(dest);			

			PrintHeader(LabAssistantResources.GetDefaultString("vr_measuredInput"), hfHeader2);
			rtfRange.ParagraphFormat = pfNormal;
			rtfRange.CharFormat = cfNormal;

            
			DataSet resultsData = resultsDocument.RootData;
            DataSet gc = resultsData.getDataSet("experimentInfo.general");
			double rRef = gc.getRawFloat("rRef");
			double u0Heater = gc.getRawFloat("u0Heater");
			double u0Ref = gc.getRawFloat("u0Ref");
			double u1Heater = gc.getRawFloat("u1Heater");			
			double u1Ref = gc.getRawFloat("u1Ref");

			// Current is derived from the voltage across the reference resistor, and power is
			// |heater voltage × current|. For example, u0Ref 1 V over rRef 100 Ω gives 0.01 A, and
			// with u0Heater 10 V, P_0 is 0.1 W.
			double iRef0Raw = u0Ref/rRef;
			double iRef1Raw = u1Ref/rRef;

			double power0 = Math.Abs(u0Heater*iRef0Raw);
			double power1 = Math.Abs(u1Heater*iRef1Raw);

			OutputFloatField("P_0, input",power0,Unit.WATT,null);
			OutputFloatField("P_1, input",power1,Unit.WATT,null);		

			// The returned value is the change in input power, P_1 − P_0.
			double dPInput = power1-power0;

			OutputFloatField("dP, input",dPInput,Unit.WATT,null);		

			EndText();
			return dPInput;
		}

		private double GenerateCollectedInput(ResultsDocument resultsDocument, ReportBuilder.RTFDestination dest)
		{
			BeginText(dest);			

			PrintHeader(LabAssistantResources.GetDefaultString("vr_collectedInput"), hfHeader2);
			rtfRange.ParagraphFormat = pfNormal;
			rtfRange.CharFormat = cfNormal;

            
			DataSet resultsData = resultsDocument.RootData;
			DataSet dataSeries = resultsData.getDataSet("dataSeries");			
			TableValue signalTable = FindSignalTable(resultsData);

			// Averages heatFlow over time ranges of the signal table.
			Integrator integrator = new Integrator(signalTable, "heatFlow", "time");

			// Only the first BASELINE section and the first MAIN (equilibration) section are used. The
			// average heat flow over each is integrated against time.
			TableSection section0 = GetSection(SectionType.BASELINE, 0, signalTable);
			double baseline0Start = section0.getStart();
			double baseline0End = section0.GetEffectiveEnd(signalTable);
			TableSection section1 = GetSection(SectionType.MAIN, 0, signalTable);
			double equilibrationStart = section1.getStart();
			double equilibrationEnd = section1.GetEffectiveEnd(signalTable);			

			// dP measured is the mean heat flow over the equilibration section minus the mean over
			// the first baseline.
			double heatFlow0 = integrator.calculateAverage(baseline0Start, baseline0End);
			double heatFlow1 = integrator.calculateAverage(equilibrationStart, equilibrationEnd);
			
			double diff = heatFlow1-heatFlow0;
			OutputFloatField("dP, measured",diff,Unit.WATT,null);		
			EndText();
			return diff;
		}

		private void GenerateComparison(ResultsDocument resultsDocument, double dPMeasured, double dPCollected, ReportBuilder.RTFDestination dest)
		{
			BeginText(dest);			

			PrintHeader(LabAssistantResources.GetDefaultString("vr_results"), hfHeader2);
			rtfRange.ParagraphFormat = pfNormal;
			rtfRange.CharFormat = cfNormal;

            
			DataSet resultsData = resultsDocument.RootData;
            			
			// Called with the input power change as dPMeasured, so the ratio is collected over
			// input. For example, 0.098 W / 0.1 W gives 0.98 and a gain error of −2 %. An input
			// change of zero makes the double division give infinity or NaN.
			double deviation = dPCollected /dPMeasured;
			OutputFloatField("dP, measured/dP, input",deviation,null,null);					

			double percent = (deviation-1)*100;
			OutputFloatField("Gain error",percent,Unit.PERCENT,null);

			EndText();
		}

		private void GenerateGraph(ResultsDocument resultsDocument, GraphInterface graphInterface)
		{
			DataSet resultsData = resultsDocument.RootData;			
			TableValue signalTable = FindSignalTable(resultsData);

			// Plots heatFlow against time as a single series labelled "Collected".
			graphInterface.addTable(signalTable, "time", "heatFlow", "Collected");
		}


		#region Report output for RTF
		/// <summary>
		/// Each section is wrapped in beginGroup/endGroup, and the steps must run in this order
		/// because the comparison needs the two power differences computed before it.
		/// generator.end() then assembles the document.
		/// </summary>
		internal ReportDocument GenerateReport(ResultsDocument resultsDocument)
		{
			try
			{
				DataSet layout = GetReportLayout();				
					
				ReportGenerator generator = new ReportGenerator(layout);
				generator.begin();
				
				generator.beginGroup();
				RTFSourceInterface RTF_header = generator.getRTF("header");
				BeginText(RTF_header);
				GenerateHeader(null);
				EndText();
				generator.endGroup();
				
				RTFSourceInterface RTF_graphHeader = generator.getRTF("graphHeader");

				DataSet resultsData = resultsDocument.RootData;
				string signalKey = FindSignalKey(resultsData);
				
				generator.beginGroup();
				BeginText( RTF_header);
				GenerateInputFileData(resultsDocument, signalKey, null);
				EndText();
				generator.endGroup();

				generator.beginGroup();
				
				BeginText( RTF_header);
				double dPInput = GenerateInputInput(resultsDocument,null);
				EndText();
				generator.endGroup();

				generator.beginGroup();
				BeginText( RTF_header);
				double dPCollected = GenerateCollectedInput(resultsDocument,null);
				EndText();
				generator.endGroup();

				generator.beginGroup();
				
				BeginText( RTF_header);
				GenerateComparison(resultsDocument, dPInput, dPCollected,null);
				EndText();
				generator.endGroup();

                generator.beginGroup();
				GraphSourceInterface graph = generator.getGraph("graph");
				GraphInterface graphInterface = graph.print("Validation graph");
				GenerateGraph(resultsDocument, graphInterface);
				generator.endGroup();

				ReportDocument document = generator.end(); // Generates report


				return document;
			}
			catch (DataSetException ex)
			{
				Unexpected.exception(ex);
				return null;
			}
			catch (IOException ex)
			{
				Unexpected.exception(ex);
				return null;
			}
		}
		#endregion
	}
}
