/*
 * Compact status view for a titration wizard. Each time the wizard page changes,
 * OnMiniViewerUpdate sets the title, the info text and whether the plotter is shown. For the
 * baseline pages it also stores a baseline data provider and turns on the timer. OnTimer then
 * reads elapsed time or time left from that provider. UpdateMiniPlotter rebuilds the plot from the
 * calorimeter signals in the client cache, taken either from recorded history or from live signal
 * tables.
 */
using System;
using System.Collections;
using System.ComponentModel;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration;
using GaltaVan.LabAssistant.Experiments.Controllers.Default;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration {
	/// <summary>
	/// Mini form for titration wizard.
	/// </summary>
	public class TitrationWizardMiniForm : ExperimentMiniForm {
		#region Constants

		/// <summary>
		/// Assigned to the plotter's DefaultTimeAxisRangeLength every time the plot is rebuilt.
		/// </summary>
		const int MiniViewerPlotRange = 3600;

		#endregion

		#region Private Variables

		/// <summary>
		/// These two fields remember the data source and show-signals state from the last rebuild,
		/// so a signal-selection change can redraw the plot the same way.
		/// </summary>
		private bool signalsFromHistory;
		private ShowSignalsState currShowSignalsState;
		/// <summary>
		/// Set by OnMiniViewerUpdate on the measure-wait and baseline pages. OnTimer reads it on
		/// those same pages.
		/// </summary>
		private IBaselineDataProvider baselineData;

		#endregion

		#region Constructors

		public TitrationWizardMiniForm( TitrationWizard wizard )
			: base( wizard ) {
			InitializeComponent();
		}

		#endregion

		#region Properties

		protected TitrationWizardClientCache ClientCache {
			get { return (TitrationWizardClientCache) base.ClientCache; }
		}

		#endregion // Properties

		#region Methods
		#region Private Methods

		/// <summary>
		/// Passing null for showSignalsState reuses the last stored state. Any other value replaces
		/// the stored state, so later redraws use it too.
		/// </summary>
		private void UpdateMiniPlotter( bool fromHistory, ShowSignalsState showSignalsState ) {
			if( showSignalsState == null )
				showSignalsState = currShowSignalsState;
			else
				currShowSignalsState = showSignalsState;

			TablePlotter plotter = MiniPlotter;
			// Suspending the plotter during the rebuild delays the redraw until every entry has
			// been replaced. Without this, the plot would redraw once for each signal.
			plotter.suspend();
			plotter.removeAllEntries();
			plotter.DefaultTimeAxisRangeLength = MiniViewerPlotRange;
			ShowSignalsState = showSignalsState;

			// Adds one sectionized plot entry for each calorimeter id the client cache currently
			// selects for display. If none are selected, the plot ends up empty.
			int[] signals = ClientCache.GetShowSignals();
			foreach( int id in signals ) {
				if( fromHistory ) {
					// CASE 1: PLOTTING SIGNAL FROM HISTORY
					TableValue signalHistory =
						(TableValue) ClientCache.GetCalorimeterInterface( id ).getHistory( "signal" );
					TablePlotter.PlotEntry entry = TablePlotter.ExtractSectionizedDefaultTablePlot( signalHistory, null );
					plotter.AddEntry( entry );
				} else {
					// CASE 2: PLOTTING SIGNAL FROM LIVE EVENTS
					TableValue signalEvents = ClientCache.GetCalorimeterSignalTable( id );
					TablePlotter.PlotEntry entry = TablePlotter.ExtractSectionizedDefaultTablePlot( signalEvents, null );
					plotter.AddEntry( entry );
				}
			}

			plotter.resume();
			// Recorded only once the rebuild has finished, so clientCache_ShowSignalsChanged
			// redraws from the same source.
			signalsFromHistory = fromHistory;
		}

		#endregion
		#region Overridden Methods

		/// <summary>
		/// The timer is switched off first. Only the four baseline-related pages turn it back on,
		/// and only when the wizard provides a baseline data provider, which OnTimer then relies
		/// on.
		/// </summary>
		protected override void OnMiniViewerUpdate() {
			// **** User interaction ****

			EnableTimer = false;

			switch( ClientCache.CurrentPage ) {
				case TitrationWizard.STATE_WAITING_FOR_USER_INPUT:
				case TitrationWizard.STATE_WAITING_FOR_CONT_BUFF_BL_READY:
				case TitrationWizard.STATE_WAITING_FOR_BASELINE_READY:
				case TitrationWizard.STATE_WAITING_FOR_TITRATION_READY:
				case TitrationWizard.STATE_WAITING_FOR_UPDATE:
					Title = LabAssistantResources.GetDefaultString( "waitingForUserInput" );
					break;

				// **** Always ****
				case TitrationWizard.STATE_ABOUT_TO_START:
					Title = LabAssistantResources.GetDefaultString( "aboutToStart" );
					break;

				// **** Baseline ****
				case TitrationWizard.STATE_INITIAL_MEASURE_WAIT:
					Title = LabAssistantResources.GetDefaultString( "initialBaselineWait" );
					// The initial measure-wait page plots recorded signal history. The final
					// measure-wait page, below, plots live signal tables instead.
					UpdateMiniPlotter( true, ClientCache.StabilityShowSignalsState );
					ShowPlotter = true;
					baselineData =  ClientCache.Wizard .BaselineDataProvider;
					EnableTimer = ( baselineData != null );
					break;

				case TitrationWizard.STATE_INITIAL_BASELINE:
					Title = LabAssistantResources.GetDefaultString( "initialBaseline" );
					InfoText = LabAssistantResources.GetDefaultString( "timeLeft" );
					UpdateMiniPlotter( false, ClientCache.BaselineShowSignalsState );
					ShowPlotter = true;
					baselineData =  ClientCache.Wizard .BaselineDataProvider;
					EnableTimer = ( baselineData != null );
					break;

				// **** Titration ****
				case TitrationWizard.STATE_TITRATION: {
					// Builds a new show-signals state with autoscale on both axes and integration
					// enabled. UpdateMiniPlotter stores it, so later signal-change redraws keep
					// it.
					Title = "Performing titration";
					ShowPlotter = true;
					const PlotterOptions plot_options = PlotterOptions.Signals;
					PlotterState plot_state = new PlotterState( GaltaVan.UI.Plots.StandardAutoscale.Yes,
						GaltaVan.UI.Plots.StandardAutoscale.Yes );
					plot_state.Flags |= PlotterStateFlags.EnableIntegration;
					ShowSignalsState show_state = new ShowSignalsState( false, plot_options, plot_state );
					UpdateMiniPlotter( false, show_state );
				}
				break;

				case TitrationWizard.STATE_FINAL_MEASURE_WAIT:
					Title = LabAssistantResources.GetDefaultString( "finalBaselineWait" );
					UpdateMiniPlotter( false, ClientCache.StabilityShowSignalsState );
					ShowPlotter = true;
					baselineData =  ClientCache.Wizard .BaselineDataProvider;
					EnableTimer = ( baselineData != null );
					break;

				case TitrationWizard.STATE_FINAL_BASELINE:
					Title = LabAssistantResources.GetDefaultString( "finalBaseline" );
					InfoText = LabAssistantResources.GetDefaultString( "timeLeft" );
					UpdateMiniPlotter( false, ClientCache.BaselineShowSignalsState );
					ShowPlotter = true;
					baselineData =  ClientCache.Wizard .BaselineDataProvider;
					EnableTimer = ( baselineData != null );
					break;

				// The shared Main_Done page value is cast to int so that it matches the page
				// numbers the switch compares against.
				case (int) CalorimetricPage.Main_Done:
					Title = LabAssistantResources.GetDefaultString( "done" );
					InfoText = "Titration experiment";
					ShowPlotter = false;
					break;

				default:
					// Pages not handled here fall back to the base mini form's behaviour.
					base.OnMiniViewerUpdate();
					break;
			}
		}

		/// <summary>
		/// On the measure-wait pages the info text shows elapsed time, and on the baseline pages it
		/// shows time left. An invalid value is shown as "(unknown)". Every other page leaves the
		/// text unchanged.
		/// </summary>
		protected override void OnTimer() {
			switch( ClientCache.CurrentPage ) {

				// Baseline
				case TitrationWizard.STATE_INITIAL_MEASURE_WAIT:
				case TitrationWizard.STATE_FINAL_MEASURE_WAIT: {
					DoubleEx time = baselineData.GetElapsedTime();
					if( time.Valid )
						InfoText = "Elapsed: " + NumberConvert.DoubleToString( time.Value, "##h ##m ##s" );
					else
						InfoText = "Elapsed time: (unknown)";
				}
					break;
				case TitrationWizard.STATE_INITIAL_BASELINE:
				case TitrationWizard.STATE_FINAL_BASELINE: {
					DoubleEx time = baselineData.GetTimeLeft();
					if( time.Valid )
						InfoText = "Time left: " + NumberConvert.DoubleToString( time.Value, "##h ##m ##s" );
					else
						InfoText = "Time left: (unknown)";
				}
					break;

			}
		}

		#endregion
		#region Event Handlers

		/// <summary>
		/// A change of wizard state rebuilds the whole mini viewer, which runs OnMiniViewerUpdate
		/// for the new page.
		/// </summary>
		private void clientCache_WizardStateChanged( object source, EventArgs e ) {
			UpdateMiniViewer();
		}

		private void clientCache_ShowSignalsChanged( object source, EventArgs e ) {
			// The plot is rebuilt only while it is visible. It reuses the last data source and
			// show-signals state.
			if( ShowPlotter ) // Note: Event handlers will be called even when not visible. Ignore calls if not visible.
				UpdateMiniPlotter( signalsFromHistory, currShowSignalsState );
		}

		#endregion
		#region Release Resource

		/// <summary>
		/// Disposes the designer component container, if there is one, before the base form is
		/// disposed.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if( components != null ) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#endregion
		#region Designer Generated Code

		private IContainer components;

		/// <summary>
		/// Required method for Designer support - modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			SuspendLayout();
			// 
			// MiniViewer
			// 
			AutoScaleBaseSize = new System.Drawing.Size( 4, 11 );
			ClientSize = new System.Drawing.Size( 132, 100 );
			Name = "AmpouleWizardMiniForm";
			ResumeLayout( false );
		}

		/// <summary>
		/// A transferred experiment refreshes the mini viewer in the same way as a change of wizard
		/// state.
		/// </summary>
		private void clientCache_ExperimentTransferred( object sender, EventArgs e ) {
			UpdateMiniViewer();
		}

		#endregion

		#endregion
	}
}
