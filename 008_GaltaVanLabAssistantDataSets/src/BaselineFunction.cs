/*
 * Abstract curve tied to a column name: subclasses supply evaluate(x), and integrate approximates
 * its area with the trapezoid rule over evenly spaced samples.
 */
using GaltaVan.Collections;

namespace GaltaVan.LabAssistant.DataSets
{
	public abstract class BaselineFunction
	{

        #region --- Internal Data ---

        private string columnName;

        #endregion

        #region --- Abstract Methods ---
        public abstract double evaluate(double x);
        #endregion

        #region --- Constructors and destructors ---
        protected BaselineFunction(string columnName) {
            this.columnName = columnName;
		}
        #endregion

        public string getColumnName() {
            return columnName;
        }

        public virtual double integrate(double from, double to) {
            // The cast truncates before doubling, so 0 to 2.5 gives (int)2.5*2 = 4, then plus one
            // is 5 steps of 0.5. Equal bounds give one zero-width step and 0. When to < from,
            // delta is negative and the sum comes out negated.
            int steps = (int)(to - from) * 2;
            if (steps < 0)
                steps = -steps;
            steps = steps + 1;

            double delta = (to - from) / steps;
            double lastVal = evaluate(from);

            double sum = 0;
            for(int i = 1; i <= steps; ++i) {
                double y = evaluate(from + i*delta);
                sum += y + lastVal;
                lastVal = y;
            }
            double res = sum * delta * 0.5;

            return res;
        }
	}
}
