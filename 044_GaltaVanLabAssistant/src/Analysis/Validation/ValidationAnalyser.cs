using System;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Analysis.Validation
{
	/// <summary>
	/// Makes the validation report of a results file that the calorimeter validation wizard
	/// recorded: the electrical heat put in against the heat measured.
	/// </summary>
	public class ValidationAnalyser : IResultsAnalyser
	{
		public void RunAnalyser(ResultsDocument results, Value chosenValue)
		{
			ReportDocument reportDoc = null;
			try
			{
				reportDoc = new ValidationReportGenerator().GenerateReport(results);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Failed to perform the validation analysis: " + ex.Message,
					"Validation Analysis Failed", MessageBoxButtons.OK);
			}
			if (reportDoc != null)
				BaseUIProvider.DocumentFormShower.ShowDocumentForm(new ReportForm(reportDoc));
		}

		/// <summary>
		/// Only results whose controller is the calorimeter validation wizard.
		/// </summary>
		public bool CanUseInput(ResultsDocument results, Value chosenValue)
		{
			if (results == null)
				return false;
			StringValue controllerName = results.RootData.getValueWeak("controllerData.controllerName") as StringValue;
			return controllerName != null && controllerName.Get() != null
				&& controllerName.Get().IndexOf("CalorimeterValidationWizard") >= 0;
		}

		public AnalysisData RefineResults(AnalysisData results)
		{
			return null;
		}

		public string Description
		{
			get { return "Compares the electrical heat put into a calorimeter with the heat it measured."; }
		}

		public string Name
		{
			get { return "Calorimeter Validation"; }
		}

		public ResultsAnalyserInput ExpectedInput
		{
			get { return ResultsAnalyserInput.ResultFile; }
		}
	}
}
