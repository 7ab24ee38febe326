using System;

using GaltaVan.Computational;
using GaltaVan.Computational.Integration;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration.SignalProcessor {
    /// <summary>
    /// Base class for producers of the titration heat flow signal caused by reaction.
    /// </summary>
    public abstract class TitrationSignalProducerBase : ITitrationSignalProducer
    {
        /// <summary>
        /// Gets the average P over a time interval.
        /// </summary>
        /// <remarks>
        /// Total heat flow, or P, is defined as the sum of temperature-equilibration heat flow, 
        /// and overall reaction heat flow, at a particular time.
        /// </remarks>
        /// <param name="fromTime">Start of time interval.</param>
        /// <param name="tillTime">End of time interval.</param>
        /// <returns>Total heat flow, or P</returns>
        abstract public double EvaluateP(double fromTime, double tillTime);

        /// <summary>
        /// Gets P over a time interval, plus its minimum and maximum bound.
        /// </summary>
        /// <param name="fromTime">Start of time interval.</param>
        /// <param name="tillTime">End of time interval.</param>
        public abstract RangedFunctionEvaluation EvaluateRange(double fromTime, double tillTime);

        /// <summary>
        /// Specifies how much heat flow is associated with each injection.
        /// </summary>
        /// <param name="heatflowSet">TitrationHeatflowSet object representing how much heat flow is due to reaction.</param>
        public virtual void SpecifyReactionHeatflowSet(TitrationHeatflowSet heatflowSet)
        {
            // Replaces the array when the count differs, and otherwise overwrites it in place so
            // that existing references stay valid.
            if (this.reactionPs.Length != heatflowSet.InjectionCount)
                this.reactionPs = heatflowSet.ToArray();
            else {
                for (int i = 0; i < this.reactionPs.Length; i++)
                    this.reactionPs[i] = heatflowSet.GetReactionHeatflow(i);
            }
        }

        /// <summary>
        /// Specifies baseline parameters (offset, etc.).
        /// </summary>
        /// <param name="baseline">BaselineParameters object.</param>
        public virtual void SpecifyBaseline(BaselineParameterSet baseline)
        {
            m_baseline = baseline;
        }

        protected virtual void InjectionSetModified(InjectionInterval[] injectionIntervals)
        {
        }

        protected readonly InjectionIntervalManager InjectionIntervalManager = new InjectionIntervalManager();

        /// <summary>
        /// Specifies timing of injection, by injection.
        /// </summary>
        /// <param name="indexInjection">Index of injection.</param>
        /// <param name="timeStart">Start time of reaction (relative to start of run).</param>
        /// <param name="duration">Duration of the injection, if known.</param>
        public void SpecifyInjection(int indexInjection, double timeStart, double? duration) 
        {
            this.InjectionIntervalManager.SpecifyInjection(indexInjection, timeStart, duration);
            // The reaction array only grows, so after injections are reduced the old entries past
            // the new count remain.
            if (this.InjectionIntervalManager.InjectionCount > this.reactionPs.Length)
                this.reactionPs = MemUtilities.realloc(this.reactionPs, this.InjectionIntervalManager.InjectionCount);
            // Subclasses are told after reactionPs has grown, so indexing reactionPs[k] for every
            // interval stays in range.
            InjectionSetModified(this.InjectionIntervalManager.InjectionIntervals);
        }

        public void SpecifyInjections(InjectionInterval[] injectionIntervals) 
        {
            this.InjectionIntervalManager.SpecifyInjections(injectionIntervals);
            if (this.InjectionIntervalManager.InjectionCount > this.reactionPs.Length)
                this.reactionPs = MemUtilities.realloc(this.reactionPs, this.InjectionIntervalManager.InjectionCount);
            // Same order as SpecifyInjection: the array is grown before subclasses see the new
            // intervals.
            InjectionSetModified(this.InjectionIntervalManager.InjectionIntervals);
        }

        protected int NumSpecifiedReactions
        {
            // This counts array slots, which can be more than the number of injections currently
            // specified.
            get { return this.reactionPs.Length; }
        }

        protected double GetReactionP(int index)
        {
            return this.reactionPs[index];
        }

        protected double[] reactionPs = new double[0];
        protected BaselineParameterSet m_baseline = new BaselineParameterSet(0, 0, 0);
    }
}
