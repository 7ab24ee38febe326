/*
 * Sharpens a probe reading by adding weighted derivatives of it. The differentiator turns each raw
 * value into a value with first and second derivatives, and correct combines them as value +
 * firstOrderConstant·diff + secondOrderConstant·diffDiff. Callers pass either a time step to
 * correct or an absolute time to correctAbsolute, which derives the step itself. Every public
 * mutator and both correction methods take the same lock on the instance, so constants can be
 * changed while readings are being corrected.
 */
using GaltaVan;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex {

    /// <summary>
    /// Corrects the decay and step of the temperature probe.
    /// </summary>
    public class DynamicCorrector {
        private Differentiator differentiator;

        private double firstOrderConstant;
        private double secondOrderConstant;
        /// <summary>
        /// Returned again whenever a reading arrives with a non-positive time step; it stays 0
        /// until the first correction completes.
        /// </summary>
        private double lastOutput;

        public DynamicCorrector(Differentiator differentiator):this(differentiator, 0.0, 0.0){
        }

        public DynamicCorrector(Differentiator differentiator, double firstOrderConstant): this(differentiator, firstOrderConstant, 0.0) {
        }

        /// <summary>
        /// Turns the absolute times given to correctAbsolute into steps; calls to correct alone
        /// never touch it.
        /// </summary>
        private DoubleDelta deltaTimer = new DoubleDelta();
        public DynamicCorrector(Differentiator differentiator, double firstOrderConstant, double secondOrderConstant) {
            this.differentiator = differentiator;
            this.firstOrderConstant = firstOrderConstant;
            this.secondOrderConstant = secondOrderConstant;
        }

        public Differentiator Differentiator {
            get { return differentiator; }
        }

        public void setConstants(double firstOrderConstant) {
            lock (this) {
                this.firstOrderConstant = firstOrderConstant;
                // The one-constant form clears the second-order term, so an earlier curvature term
                // does not linger.
                this.secondOrderConstant = 0.0;
            }
        }

        public void setConstants(double firstOrderConstant, double secondOrderConstant) {
            lock (this) {
                this.firstOrderConstant = firstOrderConstant;
                this.secondOrderConstant = secondOrderConstant;
            }
        }

        /// <summary>
        /// Converts two time constants into their sum and product, e.g. 2 s and 3 s give a
        /// first-order constant of 5 and a second-order constant of 6; the lock taken again inside
        /// setConstants is re-entered by the same thread.
        /// </summary>
        public void setTimeConstants(double timeConstant1, double timeConstant2) {
            lock(this){
                setConstants(timeConstant1 + timeConstant2, timeConstant1 * timeConstant2);
            }
        }

        public double correct(double value, double deltaTime) {
            lock (this) {
                if (deltaTime <= 0)
                    return lastOutput;

                Differentiator.TaylorExpansion expansion = differentiator.expand(value, deltaTime);
                double outputValue = expansion.value;

                // The second-order term is only added inside this branch, so a second-order
                // constant has no effect while the first-order constant is zero.
                if (firstOrderConstant != 0.0) {
                    outputValue += expansion.diff * firstOrderConstant;

                    if (secondOrderConstant != 0.0) {
                        outputValue += expansion.diffDiff * secondOrderConstant;
                    }
                }

                lastOutput = outputValue;
                return outputValue;
            }
        }

        public double correctAbsolute(double value, double absTime) {
            lock (this) {
                // The step comes from deltaTimer, and correct then answers a non-positive step
                // with the last output.
                double deltaTime = deltaTimer.delta(absTime);

                return correct(value, deltaTime);
            }
        }

        public void shift(double delta) {
            lock (this) {
                // Only the differentiator's state is shifted; lastOutput keeps its old value until
                // the next correction.
                differentiator.shift(delta);
            }
        }
    }
}
