using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4
{
	/// <summary>
	/// C167P5Utilities defines constants that are shared inside Tam4.
	/// </summary>
	public class C167P5Utilities
	{
		#region Private constants

		// bit fields for AD 
		private const int P5AD_NUM_BITS = 10;
		/// <summary>
		/// Keeps the 10 low bits, giving 1023 (0x3FF), so higher bits in the raw word never reach
		/// the conversion.
		/// </summary>
		private const int P5AD_MASK =  (1 << P5AD_NUM_BITS) -1;
		/// <summary>
		/// Dividing by 1023 maps the full 10-bit count to 0.0..1.0, so 1023 gives exactly 1.0.
		/// </summary>
		private const double P5AD_MULTIPLIER = 1.0/1023.0; //used for converting integer ad to readable ad.
		#endregion

		#region Public methods

        /// <summary>
        /// Converts an integer AD value to a readable AD value using its 10 low bits.
        /// </summary>
        public static double IntADToAD( int fuseIntAD ) {
            return( ( fuseIntAD & P5AD_MASK )*P5AD_MULTIPLIER );
        }
        public static double FuseADToU( double fuseAD, double fuse5AD ) {
            // Weighted difference of two readable AD values; equal inputs of 1.0 give 55 - 50 = 5.
            return 55 * fuseAD - 50 * fuse5AD;
        }

        /// <summary>
        /// Converts the 40 Ohm Ad value to a CPU temperature
        /// </summary>
        /// <param name="adCPUTemperature">
        /// 40 Ohm Ad value.
        /// </param>
        /// <returns>
        /// The temperature of the CPU in Celsius.
        /// </returns>
        public static double ToCPUTemperature( int adCPUTemperature ) {			
            // Scales the masked count to 0..5 volts, so 512 gives about 2.502 V.
            double convert = 5*( adCPUTemperature & P5AD_MASK)*P5AD_MULTIPLIER;
            double ccconv = 100000.0;

            // Divider resistance against a 100000 ohm reference; 2.5 V gives 100000. A full-scale
            // 1023 count makes the denominator zero, and a count of 0 makes the log below negative
            // infinity.
            double conv = convert * ccconv / ( 5 - convert );

            double logConv = Math.Log( conv / ccconv );

            // Beta-style thermistor formula with beta 3950; at 100000 ohms the log is 0, giving
            // 3950 / 13.16, about 300.2 K, or about 27 C.
            double newConv = 3950 / ( logConv + 13.16 );

            double t = newConv - 273.15;

            return t;
        }
        #endregion
	}
}
