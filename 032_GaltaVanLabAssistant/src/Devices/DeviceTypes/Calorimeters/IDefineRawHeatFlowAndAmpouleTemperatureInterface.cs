/*
 * Starts combined raw heat-flow and ampoule-temperature output and reports whether raw heat flow
 * is used.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
  public interface IDefineRawHeatFlowAndAmpouleTemperatureInterface
  {
    void StartRawHeatFlowAndAmpouleTemperatureSignal();
    bool isUsingRawHeatFlowSignal();
  }
}
