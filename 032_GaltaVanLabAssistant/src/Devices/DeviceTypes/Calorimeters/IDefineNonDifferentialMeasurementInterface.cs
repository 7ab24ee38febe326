/*
 * Chooses between measuring only the differential signal or separate signals as well.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
  public interface IDefineNonDifferentialMeasurementInterface
  {
    void SelectNonDifferentialMeasurement(NonDifferentialMeasurement nonDifferentialMeasurement);
  }
}
