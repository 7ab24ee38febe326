/*
 * Shows an EndGenericWizard modally over the owner form, returns the end-of-experiment choice it
 * recorded, and disposes the wizard once that choice has been read.
 */
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
    internal class GenericExperimentControllerClientCache : ExperimentControllerClientCache
    {
        public GenericExperimentControllerClientCache(ExperimentController controller)
            : base(controller)
        {

        }

        public override EndExperimentResponse QueryEndExperiment(Form owner)
        {
            using (EndGenericWizard wizard = new EndGenericWizard(this))
            {
                wizard.ShowDialog(owner);

                return wizard.Response;
            }
        }
    }
}
