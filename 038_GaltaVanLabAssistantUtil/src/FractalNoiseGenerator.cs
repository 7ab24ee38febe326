using System;
using NUnit.Framework;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util.Filter;

namespace GaltaVan.LabAssistant.Util {

	/// <summary>
	/// The sum of a number of noise generators with different amplitudes and frequences (periods).
	/// It is signifiant in that natural sounds all seem to be modelled by 1/f^p noise, where p
	/// is between 1 and 2. The fractal noise is thus a better approximation of, say, wind noise,
	/// than is a ground-riding noise with a cutoff.
	/// </summary>
	public class FractalNoiseGenerator : INoiseGenerator {

		private readonly double m_minPeriod;
		private readonly double m_maxPeriod;
		private readonly double[] m_noiseletAmplitudes;
		private readonly double m_additionalNoiseAmplitude;

		private System.Random m_rnd;
		private RCFilter m_lowPassFilter;

		private bool m_applyRCFilter = true;

		private double[] m_lastNoiselets;
		private double[] m_nextNoiselets;

		private double[] m_summedOrigins;
		private double[] m_summedSlopes;

		bool hasTimeOrigin;
		double timeOrigin;


		/// <summary>
		/// Indicates the index(backwards; when age is 0 this is the last evaluated argument
		/// to Evaluate) in the noicelet sum vector
		/// </summary>
		private int m_noiseletIndex;



		/// <summary>
		/// Needed by the test suite.
		/// </summary>
		public FractalNoiseGenerator( double minPeriod, double maxPeriod, double meh, int seed ) {
			m_minPeriod = minPeriod;
			m_maxPeriod = maxPeriod;

			m_rnd = new System.Random( seed );

			m_lowPassFilter = new RCFilter( minPeriod );
			m_lowPassFilter.Set( 0 );

			// There is one level per doubling of the period from minPeriod up to maxPeriod. For
			// example, 1 and 1000 give floor(log2 1000) + 1 = 10 levels.
			int nLevels = (int)(Math.Log( maxPeriod/minPeriod )/Math.Log( 2 )) + 1;
			m_lastNoiselets = new double[nLevels];
			m_nextNoiselets = new double[nLevels];
			// The sums are one longer than the levels, so level i can read level i+1 and the top
			// level reads zeros.
			m_summedOrigins = new double[nLevels + 1];
			m_summedSlopes = new double[nLevels + 1];

			double[] ampVec = new double[nLevels];
			double amplitude = 1;
			for( int i = 0; i < nLevels; i++ ) {
				ampVec[i] = amplitude;
				// Level i has amplitude meh^i before normalising. A meh below 1 damps the longer
				// periods, and a meh of 1 makes all levels equal.
				amplitude *= meh;
			}

			m_noiseletAmplitudes = Normalize( ampVec );

			m_additionalNoiseAmplitude = 0;
		}





		public FractalNoiseGenerator( double minPeriod, double maxPeriod, double meh )
			: this( minPeriod, maxPeriod, meh, 1234 ) { }


		internal bool ApplyRCFilter {
			get { return m_applyRCFilter; }
			set { m_applyRCFilter = value; }
		}
		private static double[] Normalize( double[] amplitudeVec ) {
			double sqSum = 0;
			int i;
			double amplitude;
			for( i = 0; i < amplitudeVec.Length; i++ ) {
				amplitude = amplitudeVec[i];
				sqSum += (amplitude*amplitude);
			}
			// Scales the amplitudes so their root-sum-square is 1.5, regardless of the number of
			// levels or of meh.
			double normalizer = 1.50/Math.Sqrt( sqSum );
			double[] retVal = new double[amplitudeVec.Length];
			for( int j = 0; j < retVal.Length; j++ ) {
				retVal[j] = normalizer*amplitudeVec[j];
			}
			return retVal;
		}

		private void StepNoiselet( int newIndex ) {
			if( newIndex < m_noiseletIndex ) {
				throw new ArgumentException( "Cannot step backwards", "newIndex" );
			}
			else if( newIndex == m_noiseletIndex ) {
				return;
			}

			// Determine which noiselet chanegs...
			int index = newIndex ^ m_noiseletIndex;

			int bestGranularity = IntUtilities.Log2( index + 1 );

			if( bestGranularity >= m_noiseletAmplitudes.Length - 1 ) {
				// The noiselet containing the highest grain size has drained.
				// Just clamp to highest grain size noiselet.
				bestGranularity = m_noiseletAmplitudes.Length - 2;
			}

			// Iterate through the noiselets needing change
			for( int i = bestGranularity + 1; i >= 0; i-- ) {

				int oldTime = m_noiseletIndex >> i;
				int newTime = newIndex >> i;

				int gain = newTime - oldTime;

				// A gain of 1 continues the same random walk of knots, which keeps the output
				// continuous. A larger jump draws two fresh knots.
				switch( gain ) {
					case 1:
						m_lastNoiselets[i] = m_nextNoiselets[i];
						m_nextNoiselets[i] = (m_rnd.NextDouble()*2.0 - 1.0)*m_noiseletAmplitudes[i];
						break;
					case 0:
						// Do nothing
						break;
					default:
						m_lastNoiselets[i] = (m_rnd.NextDouble()*2.0 - 1.0)*m_noiseletAmplitudes[i];
						m_nextNoiselets[i] = (m_rnd.NextDouble()*2.0 - 1.0)*m_noiseletAmplitudes[i];
						break;
				}

				// Create interpolation between new noiselets.
				double slope = m_nextNoiselets[i] - m_lastNoiselets[i] + m_summedSlopes[i + 1]*0.5;

				// newTime - (newTime & -2) is newTime's lowest bit, 0 or 1. It selects which half
				// of the coarser level's segment this finer segment lies in, so the coarser line
				// is continued across it.
				double origin = m_summedOrigins[i + 1] + ((newTime - (newTime&-2)))*m_summedSlopes[i + 1]*0.5;

				double sum = origin + m_lastNoiselets[i];

				m_summedOrigins[i] = sum;
				m_summedSlopes[i] = slope;
			}

			m_noiseletIndex = newIndex;
		}

		private void SingleStepNoiselet( int newIndex ) {
			// Stepping one index at a time keeps every gain at 0 or 1, so Evaluate never takes the
			// discontinuous default branch. Time therefore must not go backwards.
			while( m_noiseletIndex < newIndex ) {
				StepNoiselet( m_noiseletIndex + 1 );
			}
		}

		#region INoiseGenerator Members

		public double Evaluate( double absTime ) {

			// The first call fixes time zero, and later times are measured from it.
			if( !hasTimeOrigin ) {
				timeOrigin = absTime;
				hasTimeOrigin = true;
			}

			double timeRelOrigin = absTime - timeOrigin;
			
			// One noiselet index equals minPeriod of time, and the fraction within it is the
			// interpolation position.
			double floatingNoiseletNr = timeRelOrigin/m_minPeriod;
			int lowerSegmentNr = (int)Math.Floor( floatingNoiseletNr );
			int upperSegmentNr = lowerSegmentNr + 1;

			SingleStepNoiselet( upperSegmentNr );

			double summedNoiselet
				= m_summedOrigins[0] + m_summedSlopes[0]*(floatingNoiseletNr - lowerSegmentNr);

			double additionalUnfilteredNoise
				= ((m_rnd.NextDouble()*2.0 - 1.0)*m_additionalNoiseAmplitude);

			double unfiltered = summedNoiselet + additionalUnfilteredNoise;
			if( m_applyRCFilter ) {
				double filtered = m_lowPassFilter.filterAbsolute( unfiltered, timeRelOrigin );
				return filtered;
			}
			else {
				return unfiltered;
			}
		}

		#endregion
	}
}
