namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4 {
   /// <summary>
   /// Fitted coefficients linking cell signals and bath temperature to temperature change and its
   /// rate.
   /// </summary>
   public class TemperatureDynamics {
      //Given how we define the temperature ranges, these will be as temperature derivative divided by difference
      //between sample/reference to ampoule temperature. I.e. how much does the difference change based on less current through
      //the ampoule through the peltier element.
      public double uAToDT;
      public double uBToDT;
      //And to the temperature derivative. The temperature derivative at the given uDiff.
      public double uAToDTDt;
      public double uBToDTDt;
      //Temperature derivative in relation to the current bath. Seems quite constant, varies sometimes with bath??
      public double DTBathToDTDt;

      /// <summary>
      /// Not set by the linear trainer's solve.
      /// </summary>
      public double tauA;
      public double tauB;
      public double tauBath;

   }
}
