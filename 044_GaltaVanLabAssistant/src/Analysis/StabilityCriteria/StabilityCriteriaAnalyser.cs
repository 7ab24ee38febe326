/*
 * Runs a stability criteria analysis on a results document and shows the generated report in a
 * document form. When no value is chosen, it first writes a debug file from the results, then
 * picks the first table under "dataSeries" that has a "heatFlow" column. Input is checked only
 * inside RunAnalyser, with a message box on failure, because CanUseInput accepts everything and
 * ExpectedInput asks for nothing.
 */
using System;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.UI;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Report;


namespace GaltaVan.LabAssistant.Analysis.StabilityCriteria
{
    public class StabilityCriteriaAnalyser : IResultsAnalyser
    {
        public StabilityCriteriaAnalyser()
        {
        }


        public void RunAnalyser(ResultsDocument results, Value chosenValue)
        {
            // Four values passed only to GenerateMegaDebugFile below; the last is 24 * 3600 =
            // 86400.
            double[] previous = new double[] { 600, 900, 1800, 24 * 3600 };

            if (chosenValue == null)
            {
                // Failures while writing the debug file are printed to the console and do not stop
                // the analysis.
                try
                {
                    StabilityCriteriaReportGenerator generator = new StabilityCriteriaReportGenerator();
                    generator.GenerateMegaDebugFile(results, previous, @"c:\megacrit.rslt");
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.ToString());
                }
            }

            // Takes the first table, in the order getKeys returns, that has a heatFlow column. For
            // example, with key a holding a number and key b holding a table with heatFlow, b is
            // picked. If nothing matches, chosenValue stays null and the check below stops with a
            // message.
            if (chosenValue == null && results != null)
            {
                DataSet rootData = results.RootData;
                DataSet dataSeries = rootData.getDataSet("dataSeries");
                foreach (String key in dataSeries.getKeys())
                {
                    Value value = dataSeries.getValue(key);
                    if (value is TableValue)
                    {
                        TableValue tableValue = (TableValue)value;
                        if (tableValue.hasColumn("heatFlow"))
                        {
                            chosenValue = tableValue;
                            break;
                        }
                    }
                }
            }

            // Also rejects a selected value that is not a table.
            if (results == null || chosenValue is TableValue == false)
            {
                MessageBox.Show("The Stability Criteria Analysis currently requires a selected results file and a selected table", "Stability Criteria Analysis Failed", MessageBoxButtons.OK);
                return;
            }

            try
            {
                StabilityCriteriaReportGenerator generator = new StabilityCriteriaReportGenerator();
                ReportDocument document = generator.GenerateReport(results, (TableValue)chosenValue);

                // A null report ends the run without any message.
                if (document == null)
                    return;

                BaseUIProvider.DocumentFormShower.ShowDocumentForm(new ReportForm(document));
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                MessageBox.Show("Failed to perform a Stability Criteria calculation. Make sure a results file and a table is selected.", "Stability Criteria Analysis Failed", MessageBoxButtons.OK);
            }
        }
        /// <summary>
        /// Accepts any input; the real checks happen in RunAnalyser.
        /// </summary>
        public bool CanUseInput(ResultsDocument results, Value chosenValue)
        {
            return true;
        }
        public AnalysisData RefineResults(AnalysisData results)
        {
            return null;
        }


        public string Description
        {
            get
            {
                return "Stability Criteria";
            }
        }
        public string Name
        {
            get
            {
                return "Stability Criteria";
            }
        }
        public ResultsAnalyserInput ExpectedInput
        {
            get { return ResultsAnalyserInput.None; }
        }
    }
}
