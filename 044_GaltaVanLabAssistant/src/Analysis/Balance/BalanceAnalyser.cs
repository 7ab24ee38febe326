/*
 * Plugs the balance calculation into the analyser framework. It accepts any results input and
 * ignores the chosen value. When run, it shows a modal form, turns the form's source data and
 * calculation result into a report, and opens that report as a document window.
 */
using System;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Results;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Analysis.Balance
{
	internal class BalanceAnalyser : IResultsAnalyser
	{
		#region IResultsAnalyser Members

		public ResultsAnalyserInput ExpectedInput
		{
			get
			{
				return ResultsAnalyserInput.Result;
			}
		}

		public bool CanUseInput( ResultsDocument results, Value chosenValue )
		{
			return true;
		}

		public void RunAnalyser( ResultsDocument results, Value chosenValue )
		{
			using( BalanceForm form = new BalanceForm( ) )
			{
				// Cancelling the dialog skips report generation entirely. Either way the using
				// block disposes the form, but only after its SourceData and Result have been
				// read.
				if( form.ShowDialog( ) == DialogResult.OK )
				{
					SourceData source = form.SourceData;
					BalanceCalculationResult result = form.Result;
					// Turn results into report
					BalanceReportGenerator reportGenerator = new BalanceReportGenerator( );
					ReportDocument report = reportGenerator.GenerateReport( source, result );

					if( report != null )
					{
						BaseUIProvider.DocumentFormShower.ShowDocumentForm( new ReportForm( report ) );
					}
				}
			}
		}

		public AnalysisData RefineResults( AnalysisData results )
		{
			throw new Exception( "The method or operation is not implemented." );
		}

		public string Name
		{
			get
			{
				return "Balance";
			}
		}

		public string Description
		{
			get
			{
				return "Calculates the sample amount needed for balancing a calorimeter.";
			}
		}

		#endregion
	}
}
