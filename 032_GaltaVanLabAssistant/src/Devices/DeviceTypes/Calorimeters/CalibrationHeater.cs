namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
  /// <summary>
  /// External is a separate choice from the built-in heaters A and B.
  /// </summary>
  public enum CalibrationHeater
  {
    A = 0,
    B = 1, 
    External = 2,
    // The heater in the ampoule, as the TAM Air server device names the external one.
    Ampoule = External
  }
}
