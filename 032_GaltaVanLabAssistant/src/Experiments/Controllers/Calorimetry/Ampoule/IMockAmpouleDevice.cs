/*
 * Offers equilibrate, measure and remove operations on a mock ampoule set.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule
{
	public interface IMockAmpouleDevice
	{
		void EquilibrateMockAmpouleSet();
    void MeasureMockAmpouleSet();
    void RemoveMockAmpouleSet();
	} // IMockAmpouleDevice
} // namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule
