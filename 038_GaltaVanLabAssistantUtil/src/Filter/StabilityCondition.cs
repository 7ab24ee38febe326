/*
 * Judges a signal stable when a measured standard deviation stays at or below a threshold. All
 * three NoiseMeasurers receive every input, but only the active one is read. After every half
 * width of input time, the active one is reset and the next takes over. In steady state a measurer
 * becomes active one width after its last reset and stays active for half a width. Until a full
 * width of time has been input since reset, isStable reports false and getApproxStdDev reports
 * NaN.
 */
namespace GaltaVan.LabAssistant.Util.Filter {
	public class StabilityCondition {
		private DoubleDelta deltaTimer = new DoubleDelta();
		private double width, stdDevThreshold;
		private NoiseMeasurer[] noiseMeasurers;
		private int indexActiveMeasurer;
		private double timedownTillSwitch, timedownTillBufferFull;

		public StabilityCondition(double width, double stdDev) {
			this.width = width;
			this.stdDevThreshold = stdDev;
			int nMeasurers = 3;
			this.noiseMeasurers = new NoiseMeasurer[nMeasurers];
			for(int i=0; i<noiseMeasurers.Length; i++) {
				noiseMeasurers[i] = new NoiseMeasurer(width);
			}
			reset();
		}

		public bool isStable () {
			lock(this) {
				if(timedownTillBufferFull > 0) {
					return false;
				}
				double measure = noiseMeasurers[ indexActiveMeasurer ].getStdDev();
				bool val = measure <= stdDevThreshold;
				return val;
			}
		}

		public double getApproxStdDev() {
			if(timedownTillBufferFull > 0) {
				return double.NaN;
			}
			double measure = noiseMeasurers[ indexActiveMeasurer ].getStdDev();
			return measure;			
		}

		public void reset () {
			lock(this) {
				for(int i=0; i<noiseMeasurers.Length; i++) {
					noiseMeasurers[i].reset();
				}
				indexActiveMeasurer = 0;
				timedownTillSwitch = width / 2;
				timedownTillBufferFull = width;
			}
		}

		public void input(double value, double deltaTime) {
			lock(this) {
				for(int i=0; i<noiseMeasurers.Length; i++) {
					noiseMeasurers[i].input(value, deltaTime);
				}
				if(timedownTillBufferFull >= 0) {
					timedownTillBufferFull -= deltaTime;
				}
				timedownTillSwitch -= deltaTime;
				if(timedownTillSwitch <= 0) {
					// switch to next one
					noiseMeasurers[ indexActiveMeasurer ].reset();
					indexActiveMeasurer = ( indexActiveMeasurer + 1 ) % noiseMeasurers.Length;
					timedownTillSwitch = width / 2;
				}
			}
		}
	
		/// <summary>
		/// DoubleDelta turns successive absolute times into the time step that input expects.
		/// </summary>
		public void inputAbsolute(double value, double time) {
			double deltaTime = deltaTimer.delta(time);
			input(value, deltaTime);
		}
	}
}
