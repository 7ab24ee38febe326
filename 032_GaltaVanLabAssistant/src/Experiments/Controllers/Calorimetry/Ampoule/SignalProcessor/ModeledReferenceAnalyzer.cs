/*
 * Declares an internal class that has only an empty constructor.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.SignalProcessor
{
	class ModeledReferenceAnalyzer
	{
		public ModeledReferenceAnalyzer()
		{
		}
	}
}
