/*
 * Carries the outcome of an interactive fit to event handlers. It holds the fitted results, the x
 * range they were computed over, the two plot points that bounded the selection, and whether error
 * estimates were included. All values are set once in the constructor and exposed through
 * read-only properties.
 */
using System;
using GaltaVan;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.UI.Plots
{
    public class InteractiveFitEventArgs : EventArgs
    {
        private InteractiveFitResults results;
        private double xMin;
        private double xMax;
        private PointD start;
        private PointD end;
        /// <summary>
        /// Lets handlers tell whether Results came from a pass that also estimated parameter
        /// errors.
        /// </summary>
        private bool errorsCalculated;

        public InteractiveFitEventArgs(double xMin, double xMax, InteractiveFitResults results, 
                                       PointD start, PointD end, bool errorsCalculated)
        {
            this.results = results;
            this.xMin = xMin;
            this.xMax = xMax;
            this.start = start;
            this.end = end;
            this.errorsCalculated = errorsCalculated;
        }

        public InteractiveFitResults Results
        {
            get { return results; }
        }

        public double XMin
        {
            get { return xMin; }
        }

        public double XMax
        {
            get { return xMax; }
        }

        public PointD Start
        {
            get { return start; }
        }

        public PointD End
        {
            get { return end; }
        }

        public bool ErrorsCalculated
        {
            get { return errorsCalculated; }
        }
    }
}
