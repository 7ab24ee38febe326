/*
 * Builds the calorimeter balance report as a rich-text document. The report has a title header, an
 * Input section for the two sources and a Results section with the estimated balanced quantity and
 * its error. GenerateReport loads a layout data set from a file in the application data folder and
 * drives a ReportGenerator through begin, group and end. Between those calls it prints through the
 * inherited ReportBuilder text methods. Field lines use a shared paragraph format whose tab stop
 * puts values in a column 170 units from the margin.
 */
using System.IO;
using System.Data;
using System.Drawing.Text;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.UI.RichTexts;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.Report.Generator;
using GaltaVan.LabAssistant.Session;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Core;

using DataSet = GaltaVan.DataSets.DataSet;
using Tab = GaltaVan.UI.RichTexts.Tab;

namespace GaltaVan.LabAssistant.Analysis.Balance {
	class BalanceReportGenerator : ReportBuilder {
		/// <summary>
		/// Prepares the shared paragraph format once for all instances, before any report is
		/// generated.
		/// </summary>
		static BalanceReportGenerator() {
			const float tabOffset = 170.0f;

			s_pfNormalCustomizedTabs = pfNormal;
			Tab[] tabArray = new Tab[] { new Tab(0.0f, Justification.Left),
										   new Tab(tabOffset, Justification.Left) };
			s_pfNormalCustomizedTabs.Tabs = new Tabs(tabArray,tabArray.Length);
			// A left indent of 170 with a first-line indent of -170 makes a hanging indent. The
			// label starts at 0, the tab moves the value to 170, and wrapped lines of the value
			// stay aligned at 170.
			s_pfNormalCustomizedTabs.LeftIndent = tabOffset;
			s_pfNormalCustomizedTabs.FirstLineLeftIndent = -tabOffset;
		}

		private static ParagraphFormat s_pfNormalCustomizedTabs;

		/// <summary>
		/// Reads Balance.lot, expecting the given header text, and returns only its "layout"
		/// subset. Errors reaching the data set or the file surface as DataSetException or
		/// IOException, which GenerateReport catches.
		/// </summary>
		private DataSet GetReportLayout() {
			string path = LabAssistantSettings.InternalApplicationDataFolder;
			HeadedValue headed = HeadedValue.readHeadedValue(path + @"\Balance\Balance.lot",
																"Lab Assistant Report Layout").HeadedValue;
			DataSet data = headed.Value;

			DataSet layout = data.getDataSet("layout");
			return layout;
		}

		/// <summary>
		/// Picks the field label from the unit string: "l" gives Volume and "g" gives Mass. "mol"
		/// and every other unit, including units not listed, give Amount.
		/// </summary>
		private static string GetQuantityFromUnit(string unit) {
			if (unit == "l") {
				return "Volume";
			}
			if (unit == "g") {
				return "Mass";
			}
			if (unit == "mol") {
				return "Amount";
			}

			return "Amount";
		}

		/// <summary>
		/// Produces text of the form "&lt;localized table path&gt; [&lt;localized column
		/// name&gt;]".
		/// </summary>
		private string Localize(DataSet dataset,string path,string columnName) {

			string localizedName = dataset.getLocalizedPath(path) +
									" [" + dataset.getTable(path).getLocalizedName(columnName) + "]";
			return localizedName;
		}

		private string Localize(ExternalValue externalValue,string columnName) {

			TableValue tableValue = (TableValue)externalValue.GetReferencedValue(false);
			string localizedName = externalValue.LocalizedPath +
									" [" + tableValue.getLocalizedName(columnName) + "]";

			return localizedName;
		}

		private void GenerateHeader(RTFDestination dest) {
			BeginText(dest);

			PrintHeader(LabAssistantResources.GetDefaultString("labAssistantAnalysisReport"),hfHeader2,false);
			VerticalTab();
			PrintHeader("Calorimeter Balance Report",hfName);

			VerticalTab();

			EndText();
		}

		/// <summary>
		/// Prints one source: the results document name in bold italic, the differential and
		/// reference-side signal columns, and the source amount shown in the unit of the source
		/// data.
		/// </summary>
		private void OutputSource(SourceData sourceData,int indexSource) {
			SingleSourceData singleSourceData = sourceData.GetSingleSource(indexSource);

			DataSet dataSet = singleSourceData.ResultsDocument.RootData;

			string localizedNameDifferential = Localize(dataSet,
				singleSourceData.DifferentialTable.Path,
				singleSourceData.DifferentialTable.KeyColumn);
			string localizedNameReferenceSide = Localize(dataSet,
				singleSourceData.ReferenceSideTable.Path,
				singleSourceData.ReferenceSideTable.KeyColumn);

			// The tabbed format must be set before printing so that the "\t" in the signal lines
			// lands on the 170 tab stop.
			rtfRange.ParagraphFormat = s_pfNormalCustomizedTabs;
			CharFormat cf = new CharFormat(cfNormal);
			cf.Italic = true;
			cf.Bold = true;
			rtfRange.CharFormat = cf;
			Print(singleSourceData.ResultsDocument.Name);
			
			// Restores normal characters so that only the document name appears bold and italic.
			rtfRange.CharFormat = cfNormal;
			EndLine();
			
			PrintLine("Differential signal:\t" + localizedNameDifferential);
			PrintLine("Reference side signal:\t" + localizedNameReferenceSide);

			string quantity = GetQuantityFromUnit(sourceData.Unit);
			Unit displayUnit = Unit.Create(sourceData.Unit);
			OutputFloatField(quantity,singleSourceData.Amount,displayUnit,null);
		}

		private void OutputResult(SourceData sourceData,BalanceCalculationResult results) {
			string quantity = "Estimated balanced amount";
			if (sourceData.Unit == "l") {
				quantity = "Estimated balanced volume";
			}
			if (sourceData.Unit == "g") {
				quantity = "Estimated balanced mass";
			}
			rtfRange.ParagraphFormat = s_pfNormalCustomizedTabs;
			rtfRange.CharFormat = cfNormal;
			Unit displayUnit = Unit.Create(sourceData.Unit);
			OutputFloatFieldWithError(quantity,results.Amount.Value,results.Amount.Error,displayUnit);
		}

		/// <summary>
		/// The calls must stay in order: begin, fetch the header area, beginGroup, print, EndText,
		/// endGroup, end. On a DataSetException or IOException the error goes to
		/// Unexpected.exception and the method returns null, so callers must expect null.
		/// </summary>
		internal ReportDocument GenerateReport(SourceData sourceData,BalanceCalculationResult result) {
			try {
				DataSet layout = GetReportLayout();

				ReportGenerator gen = new ReportGenerator(layout);
				gen.begin();

				RTFSourceInterface header = gen.getRTF("header");
				gen.beginGroup();
				BeginText(header);

				GenerateHeader(null);

				PrintHeader("Input",hfHeader2);
				// The report assumes the source data holds two sources, at indices 0 and 1.
				OutputSource(sourceData,0);
				OutputSource(sourceData,1);

				PrintHeader("Results",hfHeader2);
				OutputResult(sourceData,result);

				EndText();
				gen.endGroup();
		
				ReportDocument document = gen.end();
				return document;
			}
			catch (DataSetException ex) {
				Unexpected.exception(ex);
				return null;
			}
			catch (IOException ex) {
				Unexpected.exception(ex);
				return null;
			}
		}
	}
}
