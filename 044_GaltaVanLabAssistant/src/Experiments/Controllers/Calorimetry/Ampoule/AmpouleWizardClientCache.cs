/*
 * Client-side state for the ampoule wizard. InitAll fetches the wizard's time-marker vector, so
 * TimeMarkers stays null until InitAll has run. On each page change, entering page 116 reads time
 * marker 2 and moves the main signal view's default start time 300 units earlier. The base handler
 * then runs. CurrentPageTitle maps known page numbers to fixed or resource-based titles and passes
 * any other page to the base class.
 */
using GaltaVan.Util;
using GaltaVan.Documents;
using GaltaVan.DataSets;
using GaltaVan.RunSequences;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.ResultsDataSet;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
using GaltaVan.LabAssistant.Experiments.Controllers.Common;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Results;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule
{
    public class AmpouleWizardClientCache : CalorimetricExperimentWizardClientCache
    {
        /// <summary>
        /// Assigned only in InitAll and replaced on every call to it.
        /// </summary>
        VectorValue timeMarkers;
        /// <summary>
        /// Set only when page 116 becomes current, from time marker 2. It keeps the last such
        /// value.
        /// </summary>
        GaltaVan.Util.AbsTime mainStartTime;

        public AmpouleWizardClientCache(AmpouleWizard wizard) : base(wizard)
        {
        }

        public AmpouleWizard Wizard
        {
            // Narrows the base Wizard to AmpouleWizard. The cast throws if the base holds any
            // other type.
            get { return (AmpouleWizard)base.Wizard; }
        }

        protected override void InitAll()
        {
            base.InitAll();
            // The base initialization runs first, so whatever it sets up is already in place
            // before the markers are read.
            timeMarkers = Wizard.getTimeMarkers();
        }

        public VectorValue TimeMarkers
        {
            get { return this.timeMarkers; }
        }

        protected override void OnCurrentPageChanged(WizardPageChangeEventArgs e)
        {
            int page = this.CurrentPage;
            // Page 116 is the main experiment page (its title comes from the "experimentMain"
            // resource).
            if (page == 116)
            {
                mainStartTime = Wizard.GetTimeMarkerTime(2);
                MainShowSignalsState.DefaultStartTime = AbsTime.FromDouble(mainStartTime.ToDouble() - 300.0);
            }


            // Called after the default start time is updated, so anything the base does on the
            // page change already sees the new value.
            base.OnCurrentPageChanged(e);
        }

        public override string CurrentPageTitle
        {
            get
            {
                    // Pages with a resource key take their title from LabAssistantResources. The
                    // others use fixed English text, and unlisted pages fall through to the base
                    // title.
                    switch (this.CurrentPage)
                    {
                            case 105:
                                return "Welcome to ampoule experiment wizard";
                            case 111:
                                return "Decide on initial baseline";
                            case 117:
                                return "Decide on final baseline";
                            case 112:
                                return "Lower sample into equilibration position";
                            case 114:
                                return "Lower sample into measuring position";
                            case 16:
                                return "Remove sample";
                            case 113:
                                return LabAssistantResources.GetDefaultString("waitingForEquilibration");
                            case 115:
                                return LabAssistantResources.GetDefaultString("waitingForSignalCorrect");
                            case 116:
                                return LabAssistantResources.GetDefaultString("experimentMain");
                            case 118:
                                return "Adjusting times";

                        default:
                            return base.CurrentPageTitle; 
                    }
            }
        }


    }
}
