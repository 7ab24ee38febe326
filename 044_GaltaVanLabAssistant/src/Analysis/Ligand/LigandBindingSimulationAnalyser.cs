/*
 * Registers the ligand binding simulation as an analyser that accepts any input. When run, it
 * opens the binding simulation form modally in its Done style through the UI provider. It produces
 * no report, and RefineResults returns null, so nothing flows back to the results framework.
 */
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Report;

namespace GaltaVan.LabAssistant.Analysis.Ligand
{
	public class LigandBindingSimulationAnalyser : IResultsAnalyser
	{
		#region IResultsAnalyser Members
		public LigandBindingSimulationAnalyser()
		{
		}

		public void RunAnalyser( ResultsDocument results, Value chosenValue )
		{
			using( BindingSimulationForm frm = new BindingSimulationForm() )
			{
				frm.Style = BindingSimulationForm.FormStyle.Done;

				UI.BaseUIProvider.ShowDialog( frm );
			}
		}

		public bool CanUseInput( ResultsDocument results, Value chosenValue )
		{
			return true;
		}

		public AnalysisData RefineResults( AnalysisData results )
		{
			return null;
		}

		public string Description
		{
			get
			{
				return "Helps simulate ligand binding to determine appropriate concentrations and volumes";
			}
		}

		public string Name
		{
			get
			{
				return "Ligand Binding Simulation";
			}
		}

		public ResultsAnalyserInput ExpectedInput
		{
			get
			{
				return ResultsAnalyserInput.Result;
			}
		}
		#endregion IResultsAnalyser Members
	}
}
