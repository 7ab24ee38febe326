/*
 * Returns calorimeter specifications, selected by whether the balanced variant is asked for.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
  public interface ICalorimeterSpecsInterface
  {
    CalorimeterSpecs GetSpecs(bool balanced);
  }
}
