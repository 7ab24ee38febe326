/*
 * Collects INoiseGenerator implementations that map a time to a sample: a DoubleFunctionDelegate
 * wrapper, seeded uniform and approximately normal sources, an RC generator whose Evaluate throws,
 * and ClampedNoiseGenerator, which takes another generator's value and clamps or folds it into
 * range. The random sources ignore the time and draw from their own seeded Random, so a seed gives
 * the same sequence for the same number of calls. NUnit fixtures check the fractal generator's
 * continuity and scale-dependent spread, and compare folding with a reflect-until-in-range loop.
 */
using System;
using NUnit.Framework;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util.Filter;

namespace GaltaVan.LabAssistant.Util {

	public class NoiseGeneratorDelegateWrapper : INoiseGenerator {

		private readonly DoubleFunctionDelegate Fn;

		public NoiseGeneratorDelegateWrapper( DoubleFunctionDelegate fn ) {
			Fn = fn;
		}

		public double Evaluate( double absTime ) {
			return Fn( absTime );

		}
	}

	public class UniformNoiseGenerator : INoiseGenerator {

		private readonly double m_amplitude;
		private readonly Random m_rnd;

		public UniformNoiseGenerator( double amplitude, int seed ) {
			m_amplitude = amplitude;
			m_rnd = new Random( seed );
		}

		public UniformNoiseGenerator( double amplitude )
			: this( amplitude, 543543 ) { }

		#region INoiseGenerator Members

		/// <summary>
		/// NextDouble lies in [0,1), so results are in [-amplitude, amplitude).
		/// </summary>
		public double Evaluate( double absTime ) {
			double value = (m_rnd.NextDouble()*2.0 - 1.0)*m_amplitude;
			return value;
		}

		#endregion
	}

	public class ApproxNormalNoiseGenerator : INoiseGenerator {

		private readonly double m_amplitude;
		private readonly Random m_rnd;
		private readonly int m_sampleCount;
		private readonly double m_ooNormalizer;

		public ApproxNormalNoiseGenerator( double amplitude, int sampleCount, int seed ) {
			m_amplitude = amplitude;
			m_rnd = new Random( seed );
			m_sampleCount = sampleCount;
			// A sum of sampleCount uniform draws has mean sampleCount/2 and variance
			// sampleCount/12, so acc*2 - sampleCount is centred with standard deviation
			// sqrt(sampleCount/3); this factor scales that to about 0.87*amplitude for any count,
			// with range ±1.5*amplitude*sqrt(sampleCount), e.g. about ±5.2*amplitude for 12 draws.
			m_ooNormalizer = 1.5*m_amplitude/System.Math.Sqrt( sampleCount );
		}

		public ApproxNormalNoiseGenerator( double amplitude, int sampleCount )
			: this( amplitude, sampleCount, 4432 ) { }

		#region INoiseGenerator Members

		public double Evaluate( double time ) {
			double acc = 0;
			for( int i = 0; i < m_sampleCount; i++ ) {
				acc += m_rnd.NextDouble();
			}
			double value = (acc*2.0 - m_sampleCount)*m_ooNormalizer;
			return value;
		}

		#endregion
	}

	[TestFixture]
	class FractalNoiseGenerator_Test {

		[Test]
		static void TestContinuity() {
			// Minimum period 1 puts a segment boundary at every integer t, Evaluate(0) fixes the
			// time origin at 0, and with the RC filter off the raw interpolated sum must not jump
			// more than 1e-5 across each boundary. Times only increase across calls because the
			// generator refuses to step backwards.
			FractalNoiseGenerator fng = new FractalNoiseGenerator( 1, 1000, 1, 1234 );

			fng.ApplyRCFilter = false;

			fng.Evaluate( 0 );
			int testCount = 4000;
			for( int i = 1; i < testCount; i++ ) {
				double t = i;

				double prevVal = fng.Evaluate( t - 0.00000001 );
				double val = fng.Evaluate( t );
				double nextVal = fng.Evaluate( t + 0.00000001 );

				double diffLast = val - prevVal;
				double diffNext = nextVal - val;

				Assert.IsTrue( Math.Abs( diffLast ) < 1e-5 );
				Assert.IsTrue( Math.Abs( diffNext ) < 1e-5 );
			}
		}

		[Test]
		static void TestStdDev() {
			int nLevels = 8;

			UniformNoiseGenerator mine = new UniformNoiseGenerator( 1 );
			VarianceMonitor mineVM = new VarianceMonitor( nLevels );

			FractalNoiseGenerator fracg = new FractalNoiseGenerator( 1, 1000, 1, 1234 );
			VarianceMonitor fracVM = new VarianceMonitor( nLevels );
			fracg.Evaluate( 0 );
			double sum = 0;
			double sqSum = 0;
			int nSamples = 4000;
			for( int i = 0; i < nSamples; i++ ) {
				double t = i;
				double mdata = mine.Evaluate( t );
				mineVM.Input( mdata );

				double fdata = fracg.Evaluate( t );
				fracVM.Input( fdata );
				sum += fdata;
				sqSum += (fdata*fdata);
			}
			// Population standard deviation of all fractal samples from the running sums:
			// sqrt((Σx² − (Σx)²/n)/n).
			double res = Math.Sqrt( (sqSum - (sum*sum)/nSamples)/nSamples );
			Assert.IsTrue( res > 0.5 && res < 1.5 );

			// Each doubling of the window must raise the fractal generator's average windowed
			// spread by a larger factor than the uniform generator's, meaning the fractal noise
			// carries relatively more variation at longer scales.
			for( int i = 1; i < nLevels; i++ ) {
				double prevMineStDev = mineVM.GetAverageVariance( i - 1 );
				double mineStDev = mineVM.GetAverageVariance( i );
				double mineRel = mineStDev / prevMineStDev;

				double prevFracStDev = fracVM.GetAverageVariance( i - 1 );
				double fracStDev = fracVM.GetAverageVariance( i );
				double fracRel = fracStDev / prevFracStDev;

				Assert.IsTrue( fracRel > mineRel );


			}


		}

		/// <summary>
		/// Ring buffer of the last length inputs with running sum and square sum; after every input
		/// it adds the window's population standard deviation to varSum, and AverageVariance
		/// returns the mean of those standard deviations.
		/// </summary>
		private class StdDevAverager {

			double[] history;
			int head;

			double sqSum;
			double sum;
			double varSum;
			int inputCount;

			internal StdDevAverager( int length ) {
				history = new double[length];
			}

			public void Input( double val ) {

				// Slots start at zero, so until the buffer wraps the window still counts zeros,
				// lowering early values; subtracting the overwritten slot keeps sum and sqSum
				// equal to the window's contents.
				double tail = history[head];
				sum -= tail;
				sqSum -= (tail*tail);

				history[head++] = val;

				sum += val;
				sqSum += (val*val);
				if( head >= history.Length ) {
					head = 0;
				}

				double stDev = Math.Sqrt( (sqSum - (sum*sum)/history.Length)/history.Length );
				varSum += stDev;
				inputCount++;
			}

			public double AverageVariance {
				get { return varSum/inputCount; }
			}
		}

		private class VarianceMonitor {

			private StdDevAverager[] m_varAveragers;

			internal VarianceMonitor( int nLevels ) {
				m_varAveragers = new StdDevAverager[nLevels];
				for( int i = 0; i < m_varAveragers.Length; i++ ) {
					// 2 << i gives window lengths 2, 4, 8, ..., doubling per level.
					m_varAveragers[i] = new StdDevAverager( 2 << i );
				}
			}

			public void Input( double val ) {
				for( int i = 0; i < m_varAveragers.Length; i++ ) {
					m_varAveragers[i].Input( val );
				}
			}

			public double GetAverageVariance( int index ) {
				return m_varAveragers[index].AverageVariance;
			}
		}
	}


	class RCNoiseGenerator : INoiseGenerator {
		#region INoiseGenerator Members

		public double Evaluate( double absTime ) {
			throw new NotSupportedException();
		}

		#endregion

		private class SingleRCNoiseGenerator {
			private readonly double m_timeConstant;
			private readonly double m_ooTimeConstant;
			private readonly double m_UnfilteredAmplitude;

			private double m_val;

			internal SingleRCNoiseGenerator( double timeConstant ) {
				m_timeConstant = timeConstant;
				m_ooTimeConstant = 1 / timeConstant;
			}

			internal double GenNoise( double dt, Random rnd ) {
				double unfiltVal = (rnd.NextDouble()*2 - 1)*m_UnfilteredAmplitude;

				double dstFactor = Math.Exp( -dt*m_ooTimeConstant );

				// The old value decays by exp(-dt/timeConstant) and the draw fills the rest; e.g.
				// dt equal to the time constant keeps about 37% of the old value.
				m_val = m_val*dstFactor + unfiltVal*(1 - dstFactor);

				return m_val;
			}

		}
	}

	public class ClampedNoiseGenerator : INoiseGenerator {

		private readonly INoiseGenerator m_source;
		private readonly double m_clampAmplitude;
		private readonly bool m_bounce;

		public ClampedNoiseGenerator( INoiseGenerator source,
			double clampAmplitude, bool bounce ) {
			m_source = source;
			m_clampAmplitude = clampAmplitude;
			m_bounce = bounce;
		}

		#region INoiseGenerator Members

		public double Evaluate( double time ) {
			double val = m_source.Evaluate( time );
			// NaN and infinities are returned unchanged, since folding them through Floor would
			// only give NaN.
			if( double.IsNaN( val ) || double.IsInfinity( val ) ) {
				return val;
			}

			if( !m_bounce ) {
				return DoubleUtilities.clamp( val, -m_clampAmplitude, m_clampAmplitude );
			}

			// Bounce folds val as a triangle wave of period 4*clampAmplitude that reflects at
			// ±clampAmplitude. Example with amplitude 2 and val 3: vv = 0.625, vvfm = 0.75, result
			// (1.5 − 1)*2 = 1, the reflection 2*2 − 3.
			double vv = (val/m_clampAmplitude + 1)*0.25;
			double vvi = Math.Floor( vv );
			double vvf = vv - vvi;
			double vvfm = vvf <= 0.5 ? vvf*2 : 2 - vvf*2;
			double cval = (vvfm*2 - 1)*m_clampAmplitude;
			return cval;
		}

		#endregion


		[Test]
		private static void TestFractal() {
			// The raw noise must cross ±0.5 both ways so folding is actually exercised, while
			// every folded value stays within ±0.5.
			FractalNoiseGenerator fng = new FractalNoiseGenerator( 5, 500, 1, 1234 );
			double amplitude = 0.5;
			ClampedNoiseGenerator clamper
				= new ClampedNoiseGenerator( fng, amplitude, true );

			bool overPassed = false;
			bool underPassed = false;

			const int nSamples = 6000;
			for( int i = 0; i < nSamples; i++ ) {
				double t = i;

				double val = fng.Evaluate( t );
				if( val < -amplitude ) {
					underPassed = true;
				}
				if( val > amplitude ) {
					overPassed = true;
				}

				if( i == 159 ) {
					Console.WriteLine( "kjlhds" );
				}

				double cval = clamper.Evaluate( t );
				Assert.IsTrue( cval >= -amplitude && cval <= amplitude );

			}

			Assert.IsTrue( overPassed );
			Assert.IsTrue( underPassed );


		}
	}

	[TestFixture]
	class ClampedNoiseGenerator_Test {
		[Test]
		private static void Test() {
			INoiseGenerator sourceGen = new NoiseGeneratorDelegateWrapper( new DoubleFunctionDelegate( TestFn ) );

			double amplitude = 2;
			ClampedNoiseGenerator clamped = new ClampedNoiseGenerator( sourceGen, amplitude, true );

			int testCount = 1000;
			for( int i = 0; i < testCount; i++ ) {
				double x = i;

				double sourceVal = sourceGen.Evaluate( x );
				double clampedVal = clamped.Evaluate( x );
				double diff = sourceVal;
				// Reference folding reflects across whichever bound is exceeded until the value is
				// in range; 100*sin(t) with bound 2 can need many reflections, and the closed form
				// must agree within 1e-10.
				while( true ) {
					if( diff > amplitude ) {
						diff = 2*amplitude - diff;
					}
					else if( diff < -amplitude ) {
						diff = -2*amplitude - diff;
					}
					else {
						break;
					}
				}
				Assert.IsTrue( Math.Abs( diff - clampedVal ) < 1e-10 );
			}
		}

		private static double TestFn( double time ) {
			return Math.Sin( time )*100;
		}
	}

}
