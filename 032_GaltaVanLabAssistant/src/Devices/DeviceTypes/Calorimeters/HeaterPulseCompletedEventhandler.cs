/*
 * Declares the handler signature for heater-pulse-completed events carrying
 * HeaterPulseCompletedEventArgs.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
  public delegate void HeaterPulseCompletedEventHandler(object source, HeaterPulseCompletedEventArgs e);
}
