namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter {
   /// <summary>
   /// Adds heat-sink Peltier offset and cross term to the base dynamics coefficients.
   /// </summary>
   public class ExtendedTemperatureDynamics : TemperatureDynamics {
      public double uHeatsinkPeltierOffset;
      public double uHeatsinkPeltierToDT; //Cross term to heatsink temperature when ufin changes wrt ampoule. (not wrt erm...)
   }
}
