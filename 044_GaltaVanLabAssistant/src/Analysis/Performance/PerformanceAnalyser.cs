/*
 * Provides a results analyser that accepts only result files whose stored controller name contains
 * "PerformanceWizard", then builds a performance report for them and shows it in a document form.
 * CanUseInput does the check and RunAnalyser generates and displays the report. Failures are
 * reported to the user in a message box.
 */
using System;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Analysis.Performance
{
	public class PerformanceAnalyser : IResultsAnalyser
	{
		public PerformanceAnalyser()
		{
		}

		public void RunAnalyser(ResultsDocument results, Value chosenValue)
		{


			if (results == null)
				MessageBox.Show("The Performance Analysis currently requires a selected results file created using the Performance Wizard",
                                    "Performance Analysis Failed", MessageBoxButtons.OK);

			try
			{
				// Report generation and display both run inside the try, so an exception from
				// either ends in the message box below. A null report returns quietly without
				// opening a form.
				PerformanceReportGenerator reportGenerator = new PerformanceReportGenerator(results);
				ReportDocument reportDoc = reportGenerator.GenerateReport();
				if (reportDoc == null)
					return;

				BaseUIProvider.DocumentFormShower.ShowDocumentForm(new ReportForm(reportDoc));
			}
			catch (Exception)
			{
				MessageBox.Show("Failed to perform a Performance calculation. Make sure a results file is selected that was created using the Performance Wizard",
                                 "Performance Analysis Failed", MessageBoxButtons.OK);
			}
		}

		public bool CanUseInput(ResultsDocument results, Value chosenValue)
		{
            if (results == null)
                return false;

		    try
            {
                DataSet resultSet = results.RootData;
                // getValueWeak looks up a dotted path. Anything that is not a StringValue,
                // including a missing (null) value, rejects the file.
                Value controllerNameValue = resultSet.getValueWeak("controllerData.controllerName");
                if (!(controllerNameValue is StringValue))
                    return false;

                String controlName = ((StringValue)controllerNameValue).Get();

                if (controlName == null)
                    return false;

                // This is a case-sensitive substring match anywhere in the name, so
                // "XPerformanceWizard2" also passes.
                bool  isPerformance = (controlName.IndexOf("PerformanceWizard") >= 0);
                
                return isPerformance;
            }
            catch (Exception)
            {
                return false;
            }
		}

		public AnalysisData RefineResults(AnalysisData results)
        {
            // Always returns null; this analyser does no refinement of AnalysisData.
            return null;
        }

        public string Description
        {
            get
            {
                return "General Performance";
            }
        }

        public string Name
        {
			get
			{
				return "General Performance";
			}
        }

        public ResultsAnalyserInput ExpectedInput
        {
            get
            { return ResultsAnalyserInput.ResultFile; }
        }
    }
}
