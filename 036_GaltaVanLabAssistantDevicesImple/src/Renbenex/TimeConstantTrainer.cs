/*
 * Estimates time constants from a series of samples by expanding each measured value with a
 * Differentiator and fitting the results by least squares. input takes the first sample's time as
 * the origin, updates the differentiator on every sample, and hands only non-rejected samples to
 * add; calculateTimeConstants then calls solve. TwinTimeConstantTrainer fits the ideal output
 * against the first and second derivative, a constant, time and value.
 */
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex
{
    public abstract class TimeConstantTrainer
    {
        public class CalibrationResults
        {
            public double firstOrderConstant;
            public double secondOrderConstant;
            public double gainCorrection;

            public double offsetCorrection;
        }



        protected Differentiator differentiator;

        protected double timeOrigin;

        protected abstract void add(double time, double ideal, Differentiator.TaylorExpansion expansion);

        protected abstract CalibrationResults solve();

        protected bool firstTime = true;
        /// <summary>
        /// Resets the differentiator so no earlier history feeds the first expansion.
        /// </summary>
        protected TimeConstantTrainer(Differentiator differentiator)
        {
            this.differentiator = differentiator;

            differentiator.reset();
        }

        public void input(double time, double output, double measured, bool reject)
        {
            if (firstTime)
            {
                timeOrigin = time;
                firstTime = false;
            }

            // Rejected samples still go through the differentiator, so its history stays
            // continuous; they are only left out of the fit.
            Differentiator.TaylorExpansion expansion = differentiator.expandAbsolute(measured, time - timeOrigin);
            if (!reject)
            {
                add(time - timeOrigin, output, expansion);
            }
        }

        public CalibrationResults calculateTimeConstants()
        {
            return solve();
        }
    }

    public class TwinTimeConstantTrainer : TimeConstantTrainer
    {
        private int nAddedData = 0;

        private LeastSquareFitter fitter = new LeastSquareFitter(5);
        double[] tmpLine = new double[5];

        public TwinTimeConstantTrainer(Differentiator differentiator)
            : base(differentiator)
        {
        }

        protected override void add(double time, double ideal, Differentiator.TaylorExpansion expansion)
        {
            // Rows with a NaN derivative are skipped and do not count toward the five rows that
            // solve needs.
            if (double.IsNaN(expansion.diff) || double.IsNaN(expansion.diffDiff))
                return;

            tmpLine[0] = expansion.diff;
            tmpLine[1] = expansion.diffDiff;
            tmpLine[2] = 1;

            tmpLine[3] = expansion.relativeTime + time;
            tmpLine[4] = expansion.value;

            fitter.addLine(tmpLine, ideal);

            ++nAddedData;
        }

        protected override CalibrationResults solve()
        {
            // Solving needs at least five added rows for five unknowns.
            if (nAddedData < 5)
                return null;

            double[] res = fitter.solve();

            if (res == null)
                return null;

            // Coefficients are divided by the value coefficient, which becomes the gain. For
            // example, res = [0.2, 0.04, 0.1, x, 2] gives a = 0.1, b = 0.02, c = 2 and d = 0.1. A
            // NaN result, such as 0/0 when res[0] and res[4] are both zero, yields null.
            double a = res[0] / res[4];
            double b = res[1] / res[4];
            double c = res[4];
            double d = res[2];

            if (double.IsNaN(a) || double.IsNaN(b) || double.IsNaN(c))
                return null;

            return new CalibrationResults() { firstOrderConstant = a, secondOrderConstant = b, gainCorrection = c, offsetCorrection = d };
        }
    }
}
