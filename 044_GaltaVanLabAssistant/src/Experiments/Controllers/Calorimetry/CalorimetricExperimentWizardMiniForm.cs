/*
 * Drives the mini view of a calorimetric experiment wizard. OnMiniViewerUpdate picks, by page,
 * whether to plot recorded history or live signal tables, and which ShowSignalsState to use. It
 * also stores the baseline data provider and starts the timer only when that provider exists.
 * OnTimer then writes the baseline time left or the elapsed stability time into InfoText. When the
 * cache reports that the shown signals have changed, the plot is rebuilt with the remembered
 * source and state. So signalsFromHistory, currShowSignalsState and baselineData carry state from
 * one call to the next.
 */
using System;
using System.Windows.Forms;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry {
	/// <summary>
	/// Summary description for ExperimentWizard MiniForm.
	/// </summary>
	public partial class CalorimetricExperimentWizardMiniForm : ExperimentMiniForm {
		private const int MiniViewerPlotRange = 3600;

		private bool signalsFromHistory;
		private ShowSignalsState currShowSignalsState;
		private IBaselineDataProvider baselineData;

		/// <summary>
		/// This parameterless constructor does not subscribe to ShowSignalsChanged. Only the wizard
		/// constructor does.
		/// </summary>
		public CalorimetricExperimentWizardMiniForm() {
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		public CalorimetricExperimentWizardMiniForm(CalorimetricExperimentWizard wizard)
            : base(wizard) {

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			ClientCache.ShowSignalsChanged += new EventHandler( clientCache_ShowSignalsChanged );
		}

		protected CalorimetricExperimentWizardClientCache ClientCache => (CalorimetricExperimentWizardClientCache)base.ClientCache;

		protected CalorimetricExperimentWizard Wizard => (CalorimetricExperimentWizard)base.Controller;

		/// <summary>
		/// Passing null for showSignalsState reuses the last state that was given, which is how
		/// clientCache_ShowSignalsChanged redraws. The plotter is suspended while all entries are
		/// removed and re-added, then resumed.
		/// </summary>
		protected void UpdateMiniPlotter( bool fromHistory, ShowSignalsState showSignalsState ) {
			if ( showSignalsState == null )
				showSignalsState = currShowSignalsState;
			else
				currShowSignalsState = showSignalsState;

			TablePlotter plotter = MiniPlotter;
			plotter.suspend();
			plotter.removeAllEntries();

			ShowSignalsState = showSignalsState;

			var showSignals = ClientCache.GetShowSignals();

			// For each calorimeter index in the cache's show list, one sectionized plot entry is
			// added. With fromHistory, it comes from the interface's "signal" history cast to
			// TableValue. Otherwise it comes from the cache's live signal table.
			foreach ( int calorIdx in showSignals ) {
				if ( fromHistory ) {
					TablePlotter.PlotEntry calorSigPlotEntry = 
						TablePlotter.ExtractSectionizedDefaultTablePlot( (TableValue)ClientCache.GetCalorimeterInterface( calorIdx ).getHistory( "signal" ), null );
					plotter.AddEntry( calorSigPlotEntry );
				}
				else {
					TablePlotter.PlotEntry calorSigPlotEntry = 
						TablePlotter.ExtractSectionizedDefaultTablePlot( ClientCache.GetCalorimeterSignalTable( calorIdx ), null );
					plotter.AddEntry( calorSigPlotEntry );
				}
			}

			plotter.resume();
			signalsFromHistory = fromHistory;	// Remember, so we can update from history when signals change
		}

        protected override void OnMiniViewerUpdate() {
			switch ( ClientCache.CurrentPage ) {
					/* STABILITY */
				case 6:
					UpdateMiniPlotter( true, ClientCache.StabilityShowSignalsState );
					ShowPlotter = true;
					// baselineData is refreshed on every page update. The timer runs only when a
					// provider exists, so OnTimer does not read a null provider.
					baselineData = ClientCache.Wizard.BaselineDataProvider;
					EnableTimer = (baselineData != null);
					break;
					/* BASELINE */
				case 7:
					UpdateMiniPlotter( false, ClientCache.BaselineShowSignalsState );
					InfoText = LabAssistantResources.GetDefaultString("timeLeft");
					ShowPlotter = true;
					baselineData = ClientCache.Wizard.BaselineDataProvider;
					EnableTimer = (baselineData != null);
					break;
				case 8:
					UpdateMiniPlotter( true, ClientCache.StabilityShowSignalsState );
					ShowPlotter = true;
					baselineData = ClientCache.Wizard.BaselineDataProvider;
					EnableTimer = (baselineData != null);
					break;
				case 9:
					InfoText = LabAssistantResources.GetDefaultString("timeLeft");
					UpdateMiniPlotter( false, ClientCache.BaselineShowSignalsState );
					ShowPlotter = true;
					baselineData = ClientCache.Wizard.BaselineDataProvider;
					EnableTimer = (baselineData != null);
					break;
				default:
					base.OnMiniViewerUpdate();
					break;
			}
		}

		/// <summary>
		/// Pages 7 and 9 show the time remaining and pages 6 and 8 show the time elapsed, both
		/// formatted as "##h ##m ##s". If the DoubleEx is not Valid, "(unknown)" is shown. Other
		/// pages leave InfoText unchanged.
		/// </summary>
		protected override void OnTimer() {
			switch ( ClientCache.CurrentPage ) {
				case 7:
				case 9:
						// Baseline
					DoubleEx timeLeft = baselineData.GetTimeLeft();
					if ( timeLeft.Valid ) {
						InfoText = "Time left: " + NumberConvert.DoubleToString(timeLeft.Value, "##h ##m ##s");
					}
					else {
						InfoText = "Time left: (unknown)";
					}
					break;
				case 6:
				case 8:
						// Stability
					DoubleEx elapsedTime = (DoubleEx)baselineData.GetElapsedTime();
					if ( elapsedTime.Valid ) {
						InfoText = "Elapsed: " + NumberConvert.DoubleToString(elapsedTime.Value, "##h ##m ##s");
					}
					else {
						InfoText = "Elapsed time: (unknown)";
					}
					break;
			}
		}

		/// <summary>
		/// The redraw happens only while the plotter is visible, and it keeps the last data source,
		/// history or live.
		/// </summary>
		private void clientCache_ShowSignalsChanged( object source, EventArgs e ) {
			if ( ShowPlotter ) UpdateMiniPlotter( signalsFromHistory, null );
		}
	}
}
