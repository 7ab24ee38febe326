/*
 * Fits a polynomial to a stream of timed samples, where older samples fade with an exponential
 * weight set by the time constant. InputAbsolute ages the accumulated PolyFitter state by the
 * elapsed time, shifts its x axis so the newest sample sits at x = 0, and adds the sample. Solve
 * turns the current least-squares solution into a Fit whose polynomial is in time relative to the
 * latest input. Solve returns null when there is no solution, too little weight, or no recorded
 * time.
 */
using System;

using GaltaVan.Util;

using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Util.Filter {
	public class RCPolyFitter
	{
        public class Fit : IDisposable {
            /// <summary>
            /// Sums coeffs[i]*(t - t0)^i by carrying the running power p; e.g. coeffs {1, 2}, t0 =
            /// 5 and t = 7 give 1 + 2*2 = 5.
            /// </summary>
            public double Evaluate( double t ) {
                double tt = t - t0;
                double p = 1d;
                double s = 0d;
                for (int i=0; i<coeffs.Length; i++) {
                    s += coeffs[i]*p;
                    p *= tt;
                }
                return s;
            }


            public double GetCoeff( int index ) {
                return coeffs[index];
            }


            public double GetCoeffError( int index ) {
                return coeffErrors[index];
            }


            public double StdDev {
                get { return stdDev; }
            }


            public void Dispose() {
            }

            internal double t0;
            internal double[] coeffs;
            internal double[] coeffErrors;
            internal double stdDev;
        }
				
		public RCPolyFitter( int nDegrees, double timeConstant )
		{
			this.nDegrees = nDegrees;
			this.timeConstant = timeConstant;
			this.fitter = new PolyFitter(nDegrees);
		}
		
        public double TimeConstant {
            get {
                return timeConstant;
            }

            set {
                timeConstant = value;
            }
        }


        public void InputAbsolute( double value, double absTime ) {
            double dt = deltaTimer.delta(absTime);
            // Decay factor for the old data: a dt equal to the time constant gives rc ≈ 0.368.
            double rc = Math.Exp(-dt/timeConstant);
            fitter.Scale(rc);
            fitter.ShiftX(-dt);
            // Weight of the new sample; with time constant 10 and dt 1, rc ≈ 0.905 and w ≈ 0.95.
            double w = (1d - rc)*timeConstant;
            fitter.Add(0d, value, w, false);
        }


        public void Input( double value, AbsTime absTime ) {
            InputAbsolute(value, absTime.ToDouble());
        }


		public Fit Solve()
		{
			LeastSquareFitter.RatedFit ratedFit = fitter.SolveAndRate();
            if (ratedFit == null) return null;        
			double sumWeight = fitter.SumWeight;
			// An ndf below 1, i.e. a total weight under 2, yields no fit.
			double ndf = sumWeight - 1d;
            if (ndf < 1d)
                return null;

            Fit fit;			

			DoubleEx t0 = deltaTimer.LastValue;
            if (!t0.Valid)
                return null;

			fit = new Fit();
			fit.t0 = deltaTimer.LastValue.Value;
			double sigma = Math.Sqrt(ratedFit.squareError/ndf);
			fit.stdDev = sigma;
			fit.coeffs = (double[])ratedFit.vector.Clone();
			fit.coeffErrors = new double[fit.coeffs.Length];
			for (int i=0; i<fit.coeffErrors.Length; i++) {
				fit.coeffErrors[i] = Math.Sqrt(ratedFit.estimatedSquareErrors[i]);
			}
			return fit;
		}


		int nDegrees;
		double timeConstant;
		PolyFitter fitter;
		DoubleDelta deltaTimer = new DoubleDelta();
	}
}
