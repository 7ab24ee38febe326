/*
 * Checks for a calibration heater, starts a pulse of given power and duration with a completion
 * listener, aborts it, and reads current output.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
  using GaltaVan.Util;

  public interface IHeaterPulseInterface
  {
    bool HasHeater(CalibrationHeater heater);

    double StartHeaterPulse(double power, double duration, CalibrationHeater heater, HeaterPulseCompletedListener completionListener);
    void AbortHeaterPulse();
    DoubleEx GetCurrentHeaterOutput();
  }
}
