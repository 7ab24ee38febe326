/*
 * Fits linear temperature dynamics of two channels, A and B, by least squares from sampled
 * voltages, heater powers and bath temperature. beginFit builds fresh filters and a 16-column
 * fitter. Each inputRaw call then updates integrals, filters and derivatives and, once both
 * derivatives are available, adds one row per channel. The target of both rows is the filtered
 * bath temperature change. solve turns the fitted coefficients into heat-capacity-like ratios and
 * voltage coefficients. trainToFile replays a recorded binary file through the same path. beginFit
 * must run before inputRaw or solve, since every filter and fitter is created only there.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter {
   using System;
   using System.IO;

   using GaltaVan.Util;
   using GaltaVan.Util.StdMath;

   using GaltaVan.LabAssistant.Util;
   using GaltaVan.LabAssistant.Util.Filter;

   using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
   using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;


   public class TemperatureDynamicsLinearTrainer {
      static readonly bool DEBUG = false;

      /// <summary>
      /// All filters and differentiators share this time constant: 10 when DEBUG is set, 120
      /// otherwise.
      /// </summary>
      static readonly double FILTER_TIMECONSTANT = DEBUG ? 10 : 2 * 60;

      LeastSquareFitter fitter;

      LeastSquareFitter aFitter, bFitter;

      DoubleDelta deltaTimer;

      double timeOrigin;
      bool hasTimeOrigin;

      double bathTemperatureOrigin;

      Differentiator uADifferentiator, uBDifferentiator;
      RCFilter bathTFilter;

      double uALast, uBLast;

      double uAIntegral, uBIntegral;

      // rs/\rc * dy/dt = y(a)\-y(b)
      RCFilter uAIntegralFilter, uBIntegralFilter;
      RCFilter uAFilter, uBFilter;

      double pACurrent, pBCurrent;

      RCFilter pAFilter, pBFilter;

      DoubleDelta heaterDeltaTimer;
      double pAIntegral, pBIntegral;
      RCFilter pAIntegralFilter, pBIntegralFilter;

      double[] tmpFitAddArray;

      public TemperatureDynamicsLinearTrainer() {
      }

      /// <summary>
      /// Resets every integral, last value and time origin, so a new fit never mixes with samples
      /// from an earlier one.
      /// </summary>
      void initiateFit() {
	 double FILTER_TIMECONSTANT = TemperatureDynamicsLinearTrainer.FILTER_TIMECONSTANT;

	 deltaTimer = new DoubleDelta();
	 hasTimeOrigin = false;

	 uADifferentiator = new RCDifferentiator( FILTER_TIMECONSTANT );
	 uBDifferentiator = new RCDifferentiator( FILTER_TIMECONSTANT );
	 bathTFilter = new RCFilter( FILTER_TIMECONSTANT );
	 uALast = 0;
	 uBLast = 0;

	 uAIntegral = 0;
	 uBIntegral = 0;

	 uAIntegralFilter = new RCFilter( FILTER_TIMECONSTANT );
	 uBIntegralFilter = new RCFilter( FILTER_TIMECONSTANT );

	 uAFilter = new RCFilter( FILTER_TIMECONSTANT );
	 uBFilter = new RCFilter( FILTER_TIMECONSTANT );

	 pACurrent = 0;
	 pBCurrent = 0;

	 pAFilter = new RCFilter( FILTER_TIMECONSTANT );
	 pBFilter = new RCFilter( FILTER_TIMECONSTANT );

	 heaterDeltaTimer = new DoubleDelta();
	 pAIntegral = 0;
	 pBIntegral = 0;

	 pAIntegralFilter = new RCFilter( FILTER_TIMECONSTANT );
	 pBIntegralFilter = new RCFilter( FILTER_TIMECONSTANT );

	 int N = 8;		// three different fits (a/b for heating + combined)
	 int size = 2 * N;
	 // In the combined fitter, even columns hold A terms and odd columns hold B terms, except
	 // columns 8 and 9, which both rows share, and columns 12 to 15, which hold A heater terms
	 // followed by B heater terms.
	 fitter = new LeastSquareFitter( size );
	 aFitter = new LeastSquareFitter( N );
	 bFitter = new LeastSquareFitter( N );

	 tmpFitAddArray = new double[ size ];
      }



      void createBuffers() {
      }

      public void beginFit() {
	 initiateFit();
      }

      /// <summary>
      /// Integrates heater power with a rectangle rule, using the power already set for this sample
      /// over the whole step since the previous call. It then filters both the powers and their
      /// integrals.
      /// </summary>
      void integrateHeaterTo( double time ) {
	 double dt = heaterDeltaTimer.delta( time );
	 if( dt < 0 ) {
	    Console.WriteLine( "dt < 0 ? WTF! How did that happen?" );
	 }

	 pAIntegral += pACurrent * dt;
	 pBIntegral += pBCurrent * dt;

	 pAFilter.filterAbsolute( pACurrent, time );
	 pBFilter.filterAbsolute( pBCurrent, time );
	 pAIntegralFilter.filterAbsolute( pAIntegral, time );
	 pBIntegralFilter.filterAbsolute( pBIntegral, time );
      }

      /// <summary>
      /// The first sample fixes the time origin and bath temperature origin; later times and bath
      /// temperatures enter the fit relative to them.
      /// </summary>
      public void inputRaw( double _time, double uA, double uB,
									    double pOutA, double pOutB, double bathTemperature ) {
	 if( !hasTimeOrigin ) {
	    timeOrigin = _time;
	    bathTemperatureOrigin = bathTemperature;
	    hasTimeOrigin = true;
	 }


	 pACurrent = pOutA;
	 pBCurrent = pOutB;
	 // Powers must be stored before integrating so that this step uses the new values.
	 integrateHeaterTo( _time );


	 // Detta är en ad-hoc lösning..
	 double deltaBathT = bathTemperature - bathTemperatureOrigin;

	 // Step since the previous sample, used by the trapezoid integration of uA and uB below
	 // together with the stored last voltages.
	 double dt = deltaTimer.delta( _time );

	 Differentiator.TaylorExpansion aExpansion = uADifferentiator.expandAbsolute( uA, _time );
	 Differentiator.TaylorExpansion bExpansion = uBDifferentiator.expandAbsolute( uB, _time );

	 bathTFilter.filterAbsolute( deltaBathT, _time );


	 // Naïva metoden .....

	 uAIntegral += ( uA + uALast ) * dt / 2;
	 uBIntegral += ( uB + uBLast ) * dt / 2;

	 uAIntegralFilter.filterAbsolute( uAIntegral, _time );
	 uBIntegralFilter.filterAbsolute( uBIntegral, _time );

	 uAFilter.filterAbsolute( uA, _time );
	 uBFilter.filterAbsolute( uB, _time );

	 // Rows are added only when both differentiators have produced an expansion with a numeric
	 // derivative, so the first samples after beginFit feed filters but not the fit.
	 if( aExpansion != null && bExpansion != null
	     && !double.IsNaN( aExpansion.diff ) && !double.IsNaN( bExpansion.diff ) ) {
	    double bathT = bathTFilter.Get();

	    // Row for channel A: an offset, derivative, filtered integral and filtered level of uA,
	    // the shared voltages, elapsed time, and A heater power with its integral.
	    tmpFitAddArray[ 0 ] = 1;
	    tmpFitAddArray[ 1 ] = 0;

	    tmpFitAddArray[ 2 ] = aExpansion.diff;
	    tmpFitAddArray[ 3 ] = 0;

	    tmpFitAddArray[ 4 ] = uAIntegralFilter.Get();
	    tmpFitAddArray[ 5 ] = 0;

	    tmpFitAddArray[ 6 ] = uAFilter.Get();
	    tmpFitAddArray[ 7 ] = 0;

	    tmpFitAddArray[ 8 ] = uAFilter.Get();
	    tmpFitAddArray[ 9 ] = uBFilter.Get();

	    tmpFitAddArray[ 10 ] = _time - timeOrigin;
	    tmpFitAddArray[ 11 ] = 0;

	    tmpFitAddArray[ 12 ] = pAFilter.Get();
	    tmpFitAddArray[ 13 ] = pAIntegralFilter.Get();

	    tmpFitAddArray[ 14 ] = 0;
	    tmpFitAddArray[ 15 ] = 0;

	    // Both rows are fitted against the same filtered bath temperature change.
	    fitter.addLine( tmpFitAddArray, bathT );

	    // Row for channel B: the same terms mirrored into odd columns, with B heater power in
	    // columns 14 and 15 and A heater columns zeroed.
	    tmpFitAddArray[ 0 ] = 0;
	    tmpFitAddArray[ 1 ] = 1;

	    tmpFitAddArray[ 2 ] = 0;
	    tmpFitAddArray[ 3 ] = bExpansion.diff;

	    tmpFitAddArray[ 4 ] = 0;
	    tmpFitAddArray[ 5 ] = uBIntegralFilter.Get();

	    tmpFitAddArray[ 6 ] = 0;
	    tmpFitAddArray[ 7 ] = uBFilter.Get();

	    tmpFitAddArray[ 8 ] = uAFilter.Get();
	    tmpFitAddArray[ 9 ] = uBFilter.Get();

	    tmpFitAddArray[ 10 ] = 0;
	    tmpFitAddArray[ 11 ] = _time - timeOrigin;

	    tmpFitAddArray[ 12 ] = 0;
	    tmpFitAddArray[ 13 ] = 0;

	    tmpFitAddArray[ 14 ] = pBFilter.Get();
	    tmpFitAddArray[ 15 ] = pBIntegralFilter.Get();

	    fitter.addLine( tmpFitAddArray, bathT );
	 }

	 // Kept for the next trapezoid step.
	 uALast = uA;
	 uBLast = uB;

      } // inputRaw


      /// <summary>
      /// Returns null when the fitter gives no solution. The bath coefficient averages the ratio of
      /// each heater integral coefficient to its heater power coefficient; for example ratios 0.002
      /// and 0.004 give 0.003.
      /// </summary>
      public CalibrationResults solve() {
	 double[] result = fitter.solve();
	 if( result == null ) return null;
	 CalibrationResults td = new CalibrationResults();

	 double var = result[ 13 ];
	 double heatCap = var / result[ 12 ];
	 var = result[ 15 ];
	 double heatCap2 = var / result[ 14 ];

	 td.DTBathToDTDt = ( heatCap + heatCap2 ) / 2;

	 // The shared voltage coefficients and the derivative coefficients are scaled by the negated
	 // bath coefficient.
	 td.uAToDTDt = -result[ 8 ] * td.DTBathToDTDt;
	 td.uBToDTDt = -result[ 9 ] * td.DTBathToDTDt;

	 td.uAToDT = -result[ 2 ] * td.DTBathToDTDt;
	 td.uBToDT = -result[ 3 ] * td.DTBathToDTDt;

	 // Negative root of x² + r6·x − r4/D = 0, where D is DTBathToDTDt. A negative discriminant
	 // makes Math.Sqrt return NaN.
	 td.uAToDT_2 = ( -result[ 6 ] / 2 - Math.Sqrt( result[ 6 ] * result[ 6 ] / 4 + result[ 4 ] / td.DTBathToDTDt ) );
	 td.uBToDT_2 = ( -result[ 7 ] / 2 - Math.Sqrt( result[ 7 ] * result[ 7 ] / 4 + result[ 5 ] / td.DTBathToDTDt ) );

	 return td;
      }


      /// <summary>
      /// Adds the two quadratic-root coefficients from solve to the base dynamics fields.
      /// </summary>
      public class CalibrationResults : TemperatureDynamics {
	 public double uAToDT_2;
	 public double uBToDT_2;
      }


      /// <summary>
      /// Replays a recorded file through inputRaw and solves. An IOException is passed to
      /// Unexpected.exception.
      /// </summary>
      internal void trainToFile( string filename ) {
	 beginFit();

	 try {
	    FileStream fs = new FileStream( filename, FileMode.Open, FileAccess.Read );

	    BinaryReader br = new BinaryReader( fs );
	    // Layout: an Int32 row count, then six doubles per row in the order time, bath
	    // temperature, uA, uB, pA, pB. This differs from the argument order of inputRaw.
	    int numLines = br.ReadInt32();

	    for( int i = 0; i < numLines; i++ ) {
	       double time = br.ReadDouble();
	       double bathTemperature = br.ReadDouble();

	       double uA = br.ReadDouble();
	       double uB = br.ReadDouble();
	       double pA = br.ReadDouble();
	       double pB = br.ReadDouble();

	       pACurrent = pA;
	       pBCurrent = pB;
	       inputRaw( time, uA, uB, pA, pB, bathTemperature );
	    }



	    solve();
	 } catch( IOException e ) {
	    Unexpected.exception( e );
	 }
      }

   } // TemperatureDynamicsLinearTrainer

}
