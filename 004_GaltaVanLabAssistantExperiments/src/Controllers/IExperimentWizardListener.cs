/*
 * Listener callbacks for wizard page changes, given the new page and direction, and for wizard
 * state changes.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers
{
    public interface IExperimentWizardListener: GaltaVan.Util.IEventListener
    {
        void CurrentPageChanged( int newPage, bool forward );
        void WizardStateChanged();
  }
}
