/*
 * Switches to the raw heat flow signal and reports whether it is used.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
  public interface IDefineRawHeatFlowInterface
  {
	  void useRawHeatFlowSignal();
	  bool isUsingRawHeatFlowSignal();
  }
}
