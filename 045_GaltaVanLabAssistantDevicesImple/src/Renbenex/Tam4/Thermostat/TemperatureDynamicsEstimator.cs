/*
 * Pairs a temperature with its rate of change. TempAndSlopeEx wraps such a pair with a validity
 * flag, so a missing value can be passed around without using null.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat {
   using GaltaVan.Util;
   /// <summary>
   /// A tag struct containing temperature and corresponding slope.
   /// </summary>
   internal struct TempAndSlope {

      private double temperature;
      private double dTdt;

      public TempAndSlope( double temperature, double dTdt ) {
	 this.temperature = temperature;
	 this.dTdt = dTdt;
      }

      internal double T { get { return temperature; } }
      internal double DTDt { get { return dTdt; } }

   } // TempAndSlope

   /// <summary>
   /// A TempAndSlope that might be invalid.
   /// </summary>
   internal struct TempAndSlopeEx {
      /// <summary>
      /// A default struct, so it is invalid and its Value is a zero temperature and slope;
      /// default(TempAndSlopeEx) behaves the same way.
      /// </summary>
      public static readonly TempAndSlopeEx Undefined = new TempAndSlopeEx();
      TempAndSlope val;
      bool valid;

      internal TempAndSlopeEx( TempAndSlope tempAndSlope ) {
	 val = tempAndSlope;
	 valid = true;
      }

      internal TempAndSlopeEx( double temperature, double dTdt ) {
	 val = new TempAndSlope( temperature, dTdt );
	 valid = true;
      }

      /// <summary>
      /// Readable even when Valid is false, so callers must check Valid first.
      /// </summary>
      internal TempAndSlope Value { get { return val; } }
      internal bool Valid { get { return valid; } }
   } // TempAndSlopeEx
}
