/*
 * Estimates how large the gain error of a pulse calibration would be if one were fired now, and
 * how long to wait before that error drops to an acceptable level. Raw differential readouts
 * arrive through InputDiffReadout, are scaled to approximate power with approxUtoP and fed into
 * the integral error estimator. The error is then divided by the expected pulse heat. A timer
 * started by Start refreshes the scaling factor, the time constant and the user pulse power from
 * the device data sets. While the Peltier regulator is on, or shortly after it was on, both
 * estimates are withheld.
 */
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter {
   using System;

   using GaltaVan.Util;
   using GaltaVan.DataSets;
   using GaltaVan.LabAssistant;
   using GaltaVan.LabAssistant.Util;
   using GaltaVan.LabAssistant.Devices;
   using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;

   class GainCalibrationSupervisor {
      /// <summary>
      /// Time after the regulator was last seen enabled during which estimates are still withheld,
      /// in the same units as the time passed to InputDiffReadout.
      /// </summary>
      const double DurationWaitAfterHeatsinkRegulation = 600;

      CalorimeterSupervisorServer server;
      VanillaTimer timer = null;


      double approxUtoP;
      TemperatureConstant DTBathToDTDt;
      IntegralUtoPErrorEstimator integralErrorEstimator = new IntegralUtoPErrorEstimator( 60, true );

      bool useUserSettings = true;
      FloatValue userPulsePowerValue;
      double userPulsePower;

      internal GainCalibrationSupervisor( CalorimeterSupervisorServer server ) {
	 this.server = server;

	 UpdateParameters();
      }

      internal void Start() {
	 // Stopping first keeps at most one timer alive when Start is called repeatedly.
	 Stop();

	 UpdateParameters(); //To make sure the timer is off phase and gives a good measurement period.

	 // Each tick only reloads parameters through UpdateParameters; estimates themselves are
	 // computed on demand by the properties below.
	 timer = new VanillaTimer( new EventHandler( timer_Tick ), 10000 );
	 timer.Start();
      }

      internal void Stop() {
	 if( timer != null ) {
	    timer.Stop();
	    timer = null;
	 }
      }


      /// <summary>
      /// The slope constant is inverted to a time constant and clamped to 500..10000 before it
      /// reaches the estimator; for example 0.0005 gives 2000, while 0.00005 would give 20000 and
      /// is clamped to 10000.
      /// </summary>
      void UpdateTimeConstant() {
	 double currentTempSlopeConstant = DTBathToDTDt.getCorrectedConstant( AbsTime.Now );
	 double currentTempTimeConstant = 1 / currentTempSlopeConstant;
	 double minTimeConstant = 500;
	 double maxTimeConstant = 10000;
	 currentTempTimeConstant = DoubleUtilities.clamp( currentTempTimeConstant, minTimeConstant, maxTimeConstant );
	 integralErrorEstimator.CalorimeterTimeConstant = currentTempTimeConstant;
      }


      void UpdateUserPulsePower() {
	 userPulsePower = userPulsePowerValue.Get().Value;
      }

      /// <summary>
      /// Reads calorimeter type, ampoule Peltier type, temperature dynamics and user pulse power
      /// from the device; the data-set reads here are not wrapped in a try, unlike those in
      /// IntegralDuration and PulseHeat.
      /// </summary>
      void UpdateParameters() {
	 var calorimeterData = server.device.calorimeterData;
	 CalorimeterType type = (CalorimeterType)calorimeterData.getRawInteger( "persistentData.publicData.calorimeterType" );
	 var calData = server.device.CalData;
	 PeltierElementType ampoulePeltierType = (PeltierElementType)calData.getRawInteger( "persistentData.publicData.ampoulePeltierType" );

	 // The two listed Peltier types get half the voltage-to-power factor of every other type, for
	 // both calorimeter sizes.
	 switch( ampoulePeltierType ) {
	    case PeltierElementType.PE_361K152:
	    case PeltierElementType.PE_361K153:
	       approxUtoP = type == CalorimeterType.TYPE_MACROCALORIMETER ? 1.25 : 0.55; //See PeltierHeaterTransferFunction.xls
	       break;
	    default:
	       approxUtoP = type == CalorimeterType.TYPE_MACROCALORIMETER ? 2.5 : 1.1; //See PeltierHeaterTransferFunction.xls
	       break;
	 }


	 TemperatureDynamicsParameters td_par = server.getTemperatureDynamicsParameters();
	 DTBathToDTDt = td_par.DTBathToDTDt;

	 // Only the value object is kept here; its current number is fetched again by
	 // UpdateUserPulsePower on each refresh.
	 userPulsePowerValue = (FloatValue)calData.getValue( "persistentData.publicData.gainCalibrationData.pulsePower" );




	 UpdateTimeConstant();

	 UpdateUserPulsePower();
      }
      void timer_Tick( object sender, EventArgs e ) {
	 UpdateParameters();
      }


      bool hasRecentlyBeenRegulated = false;
      DoubleEx timeLastPeltierRegulatorEnabled;
      /// <summary>
      /// Converts one raw differential voltage to approximate heat flow and feeds it to the
      /// estimator with its absolute time, then updates the regulation flag used to withhold
      /// estimates.
      /// </summary>
      internal void InputDiffReadout( double time, double uRawDiff ) {
	 double lastDifferentialPeltierHeat = uRawDiff * approxUtoP;
	 integralErrorEstimator.InputAbsolute( lastDifferentialPeltierHeat, time );
	 if( server.PeltierRegulatorEnabled ) {
	    timeLastPeltierRegulatorEnabled = time;
	    hasRecentlyBeenRegulated = true;
	 } else {
	    // Example: regulator last seen enabled at time 1000; a readout at 1500 keeps the flag
	    // true, one at 1600 clears it because the comparison is strict.
	    hasRecentlyBeenRegulated =
	       timeLastPeltierRegulatorEnabled.Valid
	       && time < timeLastPeltierRegulatorEnabled.Value + DurationWaitAfterHeatsinkRegulation;
	 }
      }

      /// <summary>
      /// Length of the whole calibration window: two baselines plus pulse plus integration period.
      /// Macrocalorimeters use their own pulse and integral defaults.
      /// </summary>
      double IntegralDuration {
	 get {
	    double integralDuration = IntegralUtoPCalibrator.DefaultIntegralDuration;
	    double pulseDuration = IntegralUtoPCalibrator.DefaultPulseDuration;
	    //may throw exceptions if integration is to be performed when no calorimeter is attached.
	    try {
	       var calorimeterData = server.device.calorimeterData;
	       CalorimeterType type = (CalorimeterType)calorimeterData.getRawInteger( "persistentData.publicData.calorimeterType" );
	       switch( type ) {
		  case CalorimeterType.TYPE_MACROCALORIMETER:
		     integralDuration = IntegralUtoPCalibrator.DefaultIntegralDurationMacroCal;
		     pulseDuration = IntegralUtoPCalibrator.DefaultPulseDurationMacroCal;
		     break;
	       }
	    } catch( DataSetException ex ) {
	       // The defaults assigned before the try stay in place when the data set cannot be read.
	       Unexpected.exception( ex );
	    }

	    double baselineDuration = IntegralUtoPCalibrator.DefaultBaselineDuration;


	    double totalDuration = baselineDuration * 2 + pulseDuration + integralDuration;
	    return totalDuration;
	 }
      }

      /// <summary>
      /// Expected pulse heat as pulse duration times power. The duration depends on calorimeter
      /// type, but when useUserSettings is set the power always comes from the user setting. For
      /// example, 0.1 over 100 gives 10.
      /// </summary>
      double PulseHeat {
	 get {
	    double pulsePower = IntegralUtoPCalibrator.DefaultOutputPower;
	    double pulseDuration = IntegralUtoPCalibrator.DefaultPulseDuration;

	    try {
	       var calorimeterData = server.device.calorimeterData;
	       CalorimeterType type = (CalorimeterType)calorimeterData.getRawInteger( "persistentData.publicData.calorimeterType" );
	       switch( type ) {
		  case CalorimeterType.TYPE_MACROCALORIMETER:
		     pulsePower = IntegralUtoPCalibrator.DefaultOutputPowerMacroCal;
		     pulseDuration = IntegralUtoPCalibrator.DefaultPulseDurationMacroCal;
		     break;
	       }
	    } catch( DataSetException ex ) {
	       Unexpected.exception( ex );
	    }


	    if( useUserSettings ) {
	       pulsePower = userPulsePower;
	    }

	    return pulseDuration * pulsePower;
	 }
      }


      /// <summary>
      /// Relative gain error: the absolute estimated integral error over the calibration window
      /// divided by the pulse heat, e.g. 0.05 / 10 = 0.005. Positive infinity signals that
      /// regulation was too recent.
      /// </summary>
      internal double ApproximateWouldBeGainError {
	 get {
	    if( hasRecentlyBeenRegulated ) return double.PositiveInfinity;

	    // Refreshing the time constant here makes the estimate use the current corrected constant
	    // rather than the one from the last timer tick.
	    UpdateTimeConstant();

	    double integralDuration = IntegralDuration;
	    var approxIntegralError = integralErrorEstimator.EstimateIntegralError( integralDuration );
	    //Approximation: Assumes the TZero to Tend temperature rise instead of TAfterPulse (before firing the
	    //pulse -> after firing it) to TEnd. We also assume zero error in estimation of midway temperature ->
	    //expected rate stuff.
	    double approxPulseHeat = PulseHeat;

	    //NOTE: Tend-Tafterpulse might differ - things might not be steady state.
	    //This effect is probably insignificant though.
	    double approxGainError = Math.Abs( approxIntegralError / approxPulseHeat );
	    return approxGainError;
	 }
      }

      /// <summary>
      /// Returns Undefined while regulation is recent, otherwise the estimator's wait time for the
      /// window given by IntegralDuration.
      /// </summary>
      internal DoubleEx EstimateTimeTillAcceptableError( double acceptableError ) {
	 if( hasRecentlyBeenRegulated ) return DoubleEx.Undefined;

	 UpdateTimeConstant();

	 double integralDuration = IntegralDuration;
	 double approxPulseHeat = PulseHeat;
	 // The relative tolerance is turned into an absolute heat tolerance, e.g. 0.001 of a pulse
	 // heat of 10 allows an integral error of 0.01.
	 double acceptableIntegralError = approxPulseHeat * acceptableError;
	 var waitTime = integralErrorEstimator.EstimateTimeTillAcceptableError( integralDuration, acceptableIntegralError );
	 return waitTime;
      }
   }
}
