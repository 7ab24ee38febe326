/*
 * Measurement modes numbered 0 to 3; the extension enums elsewhere start at 4096.
 */
namespace GaltaVan.LabAssistant.Devices
{
  public enum MeasurementType
  {
    Feedback = 0,
    HeatFlow = 1,
    DynamicCorrection = 2,
    ControlledFeedback = 3
  }
}
