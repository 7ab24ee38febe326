/*
 * Produces a filtered signal that is projected forward to offset the filter's lag. ZeroDelayFilter
 * passes each sample to a Differentiator, stores the Taylor expansion it returns, and extrapolates
 * that expansion across its relativeTime. ZeroDelayRCFilter supplies a differentiator that smooths
 * both the value and the elapsed time with RC filters, and reports how far the smoothed time lies
 * from the real time. Get re-evaluates the last stored expansion without a new sample, and shift
 * moves both the differentiator state and that stored expansion.
 */
using System;

namespace GaltaVan.LabAssistant.Util.Filter {
    public class ZeroDelayFilter : Filter {
        public enum ExtrapolationType {
            FirstOrder = 1,
            SecondOrder = 2
        }

        /// <summary>
        /// Last expansion returned by the differentiator, read by Get and adjusted by shift. With
        /// DelayedRCDifferentiator this is the differentiator's reused tmpExpansion object, so each
        /// later expand call overwrites its contents.
        /// </summary>
        Differentiator.TaylorExpansion m_lastExpansion;
        ExtrapolationType extrapolation = ZeroDelayFilter.ExtrapolationType.FirstOrder;
        protected readonly Differentiator Differentiator;

        protected ZeroDelayFilter(Differentiator differentiator) {
            Differentiator = differentiator;
        }

        public ExtrapolationType Extrapolation {
            get {
                return extrapolation;
            }
            set {
                // IsDefined rejects values cast from arbitrary integers, such as
                // (ExtrapolationType)3, which the enum type alone would accept.
                if(!Enum.IsDefined(typeof(ExtrapolationType), value)) {
                    throw new ArgumentException("Not a valid extrapolation type");
                }
                extrapolation = value;
            }
        }

        /// <summary>
        /// Subtracts the Taylor terms at relativeTime from the expansion value, so a negative
        /// relativeTime projects forward: value 10, diff 2 and relativeTime -0.5 give 10 - 2*(-0.5)
        /// = 11. A null expansion yields NaN, and a NaN diff returns the value unchanged. The
        /// second-order term is applied only when it is selected and diffDiff is not NaN.
        /// </summary>
        double Extrapolate(Differentiator.TaylorExpansion expansion) {
            if (expansion == null) {
                return Double.NaN;
            } else {
                double res = expansion.value;
                if (!Double.IsNaN(expansion.diff)) {
                    res -= expansion.diff * expansion.relativeTime;
                    if (extrapolation == ExtrapolationType.SecondOrder && !Double.IsNaN(expansion.diffDiff)) {
                        res -= expansion.diffDiff * (expansion.relativeTime * expansion.relativeTime / 2);
                    }
                }
                return res;
            }
        }

        public double filter(double value, double deltaTime) {
            Differentiator.TaylorExpansion expansion = Differentiator.expand(value, deltaTime);
            m_lastExpansion = expansion;
            return Extrapolate(expansion);
        }

        public double filterAbsolute(double value, double absoluteTime) {
            Differentiator.TaylorExpansion expansion = Differentiator.expandAbsolute(value, absoluteTime);
            m_lastExpansion = expansion;
            return Extrapolate(expansion);
        }

        /// <summary>
        /// The stored expansion is shifted as well, so Get returns the shifted estimate before the
        /// next sample arrives.
        /// </summary>
        public void shift(double delta) {
            Differentiator.shift(delta);
            if (m_lastExpansion != null) {
                m_lastExpansion.value += delta;
            }
        }

        public double Get() {
            return Extrapolate(m_lastExpansion);
        }

        public void resetFilter() {
            Differentiator.reset();
        }
    }

    public class ZeroDelayRCFilter : ZeroDelayFilter {
        class DelayedRCDifferentiator : Differentiator {
            RCFilter rcFilter;
            RCFilter timeFilter;
            RCDifferentiator rcDifferentiator;
            /// <summary>
            /// Running sum of every deltaTime since construction or reset. This is the real elapsed
            /// time that timeFilter smooths.
            /// </summary>
            double sumDeltaTime = 0;
            TaylorExpansion tmpExpansion = new TaylorExpansion();

            internal double TimeConstant {
                get {
                    return rcDifferentiator.TimeConstant;
                }
                // Setting the constant updates all three stages together, so the filtered value,
                // the filtered time and the derivatives keep the same lag.
                set {
                    rcFilter.TimeConstant = value;
                    timeFilter.TimeConstant = value;
                    rcDifferentiator.TimeConstant = value;
                }
            }

            internal DelayedRCDifferentiator(double timeConstant) {
                rcFilter = new RCFilter(timeConstant);
                timeFilter = new RCFilter(timeConstant);
                rcDifferentiator = new RCDifferentiator(timeConstant);
            }

            public override void reset() {
                sumDeltaTime = 0;
                rcFilter.resetFilter();
                timeFilter.resetFilter();
                rcDifferentiator.reset();
            }

            /// <summary>
            /// Combines the RC-filtered value with the derivatives from rcDifferentiator.
            /// relativeTime is set to the filtered elapsed time minus the real elapsed time, and
            /// Extrapolate projects across that offset. Returns null when rcDifferentiator gave no
            /// expansion.
            /// </summary>
            TaylorExpansion Delay(double filtVal, TaylorExpansion expansion) {
                if (expansion == null) {
                    return null;
                }
                tmpExpansion.value = filtVal;
                tmpExpansion.diff = expansion.diff;
                tmpExpansion.diffDiff = expansion.diffDiff;
                tmpExpansion.relativeTime = timeFilter.Get() - sumDeltaTime;
                return tmpExpansion;
            }

            /// <summary>
            /// sumDeltaTime must be advanced before timeFilter is fed, because the filter's input
            /// is the new total time. Both RC filters and the differentiator receive the same
            /// sample and time step, which keeps their states aligned.
            /// </summary>
            public override TaylorExpansion expand(double value, double deltaTime) {
                sumDeltaTime += deltaTime;
                double filtVal = rcFilter.filter(value, deltaTime);
                timeFilter.filter(sumDeltaTime, deltaTime);
                TaylorExpansion expansion = rcDifferentiator.expand(value, deltaTime);
                return Delay(filtVal, expansion);
            }

            /// <summary>
            /// Only the value-tracking stages are shifted. timeFilter tracks time rather than the
            /// signal, so it is left unchanged.
            /// </summary>
            public override void shift(double delta) {
                rcFilter.shift(delta);
                rcDifferentiator.shift(delta);
            }
        }

        public ZeroDelayRCFilter(double timeConstant) : base(new DelayedRCDifferentiator(timeConstant)) {
        }

        DelayedRCDifferentiator RCDifferentiator {
            get {
                return (DelayedRCDifferentiator)Differentiator;
            }
        }

        public double TimeConstant {
            get {
                return RCDifferentiator.TimeConstant;
            }
            set {
                RCDifferentiator.TimeConstant = value;
            }
        }
    }
}
