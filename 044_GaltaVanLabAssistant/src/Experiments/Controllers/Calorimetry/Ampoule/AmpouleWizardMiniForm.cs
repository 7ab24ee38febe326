/*
 * Chooses what the ampoule wizard's mini view shows for each wizard page. Ampoule-specific pages
 * draw live calorimeter signal tables through the base class's UpdateMiniPlotter, never history.
 * One page only sets an info text. Every other page falls through to the general calorimetric
 * handling in the base class.
 */
using System;
using System.Windows.Forms;
using GaltaVan.Util;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule {
	/// <summary>
	/// Summary description for AmpouleWizardMiniForm.
	/// </summary>
	public partial class AmpouleWizardMiniForm : CalorimetricExperimentWizardMiniForm {
		private const int MiniViewerPlotRange = 3600;

		public AmpouleWizardMiniForm(AmpouleWizard wizard)
            : base(wizard) {

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Casts the base cache to the ampoule type. This throws if the form was built with a cache
		/// of a different type.
		/// </summary>
		protected AmpouleWizardClientCache ClientCache => (AmpouleWizardClientCache)base.ClientCache;

		protected AmpouleWizard Wizard => (AmpouleWizard)base.Controller;

        protected override void OnMiniViewerUpdate() {
			// The cases compare against raw page numbers. The block comments name the stage each
			// number belongs to.
			switch ( ClientCache.CurrentPage ) {
					/* STABILITY */
				case 113:
					UpdateMiniPlotter( false, ClientCache.StabilityShowSignalsState );
					ShowPlotter = true;
					break;
					/* FILL&MIX */
				case 115:
					// The fill and mix page reuses the stability page's signal selection state.
					UpdateMiniPlotter( false, ClientCache.StabilityShowSignalsState );
					ShowPlotter = true;
					break;
					/* MAIN */
				case 116:
					UpdateMiniPlotter( false, ClientCache.MainShowSignalsState );
					ShowPlotter = true;
					break;
					/* MAIN FINISHED */
				case 118:
					// After the main stage, a new state is built that autoscales both axes to the
					// data, with the ErrorAutoscale flag added. ShowPlotter is not set in this
					// case, so it keeps its previous value.
					PlotterOptions newOptions = PlotterOptions.DefaultOptions;
					PlotterState newState = new PlotterState( StandardAutoscale.FitData, StandardAutoscale.FitData );
					newState.Flags |= PlotterStateFlags.ErrorAutoscale;
					UpdateMiniPlotter(false, new ShowSignalsState(false, newOptions, newState));
					break;
				case 11:
					InfoText = LabAssistantResources.GetDefaultString("ampouleExperiment");
					break;
				// Pages not listed here, including 6 to 9, are handled by
				// CalorimetricExperimentWizardMiniForm.OnMiniViewerUpdate.
				default:
					base.OnMiniViewerUpdate();
					break;
			}
		}
}
}
