/*
 * Learns a probe's first-order time constant, gain and offset by least squares. Each sample fits
 * the ideal reading as r0·diff + r1 + r2·t + r3·value, and solve rearranges the coefficients into
 * the values a corrector uses.
 */
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex {
    public class SingleTimeConstantTrainer : TimeConstantTrainer {

        private int m_nAddedData;
        private LeastSquareFitter m_fitter = new LeastSquareFitter(4);
        private double[] m_tmpLine = new double[4];

        public SingleTimeConstantTrainer(Differentiator differentiator):base(differentiator) {
        }

        protected override void add(double time, double ideal, Differentiator.TaylorExpansion expansion) {
            // Samples whose derivative is not yet a number are skipped and not counted.
            if (double.IsNaN(expansion.diff)) return;

            m_tmpLine[0] = expansion.diff;
            m_tmpLine[1] = 1;
            m_tmpLine[2] = expansion.relativeTime + time;
            m_tmpLine[3] = expansion.value;

            m_fitter.addLine(m_tmpLine, ideal);
            m_nAddedData++;
        }

        protected override TimeConstantTrainer.CalibrationResults solve() {
            if(m_nAddedData < 5) {
                return null;
            }

            double[] results = m_fitter.solve();
            if (results == null) {
                return null;
            }

            if (results[3] == 0 || double.IsNaN(results[3])) {
                return null;
            }

            // Rewriting the fit as r3·(value + (r0/r3)·diff) + r1 + r2·t shows r0/r3 as the
            // first-order constant, r3 as gain and -r1 as offset; e.g. r0 = 10, r3 = 2 gives 5.
            // Non-positive results are rejected.
            double t2 = results[0] / results[3];
            if (t2 <= 0 || double.IsNaN(t2)) {
                return null;
            }

            double sensorGain = results[3];
            double sensorOffset = -results[1];

            CalibrationResults outputResults = new CalibrationResults();
            outputResults.firstOrderConstant = t2;
            outputResults.secondOrderConstant = 0;
            outputResults.gainCorrection = sensorGain;
            outputResults.offsetCorrection = sensorOffset;

            return outputResults;
        }

    }
}
