/*
 * Declares a listener with a single, argument-free baselineChanged callback.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers
{
    public interface IBaselineChangeListener: GaltaVan.Util.IEventListener
    {
        void baselineChanged();
    }
}
