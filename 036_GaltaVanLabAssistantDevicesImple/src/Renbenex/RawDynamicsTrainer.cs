/*
 * Turns a stream of ideal and measured samples into time-constant calibration results. Samples are
 * averaged in batches that span at least 0.9 time units. The averaged ideal value is smoothed by
 * an RC filter, and each batch point is fed to both a single and a twin time-constant trainer.
 * Measured values seen before the first nonzero ideal value are averaged into an initial baseline,
 * which can be applied to the result as an offset correction.
 */
using System;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.LabAssistant.DataSets.Types;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex
{
    public class RawDynamicsTrainer
    {
        private SingleTimeConstantTrainer singleTrainer;
        private TwinTimeConstantTrainer   twinTrainer;
        private bool isBatching = false;
        private double sumIdeal;
        private double sumMeasured;
        private int nBatchedDatas;
        private double batchStartTime;
        private RCFilter idealFilter;

        private double initialBaselineSum;
        private int nInitialBaselinePoints;
        /// <summary>
        /// Once set it is never cleared, so later zero ideal values do not add to the baseline.
        /// </summary>
        private Boolean initialBaselineEnded = false;

        private bool offsetByInitialBaseline = true;

        public bool OffsetByInitialBaseline
        {
            get { return offsetByInitialBaseline; }
            set { offsetByInitialBaseline = value; }
        }

        private const double DefaultDiffTimeConstant = 2.0;

        public RawDynamicsTrainer(double diffTimeConstant)
        {
            this.singleTrainer = new SingleTimeConstantTrainer(new RCDifferentiator(diffTimeConstant));
            this.twinTrainer   = new TwinTimeConstantTrainer(new RCDifferentiator(diffTimeConstant));
            this.idealFilter = new RCFilter(diffTimeConstant);
        }

        public RawDynamicsTrainer()
            : this(DefaultDiffTimeConstant)
        {
        }

        public void Input(double time, double ideal, double measured, bool reject)
        {
            if (!initialBaselineEnded)
            {
                if (ideal != 0.0)
                {
                    initialBaselineEnded = true;
                }
                else
                {
                    initialBaselineSum += measured;
                    ++nInitialBaselinePoints;
                }
            }

            if (!this.isBatching)
            {
                this.batchStartTime = time;
                this.isBatching = true;
            }

            this.sumIdeal += ideal;
            this.sumMeasured += measured;
            ++this.nBatchedDatas;

            // Samples at 0, 0.3, 0.6 and 0.9 close one batch at 0.9 holding four samples, averaged
            // at time 0.45.
            if (time - this.batchStartTime < 0.9)
            {
                return;
            }

            double subIdeal = this.sumIdeal / this.nBatchedDatas;
            double subMeasured = this.sumMeasured / this.nBatchedDatas;
            double subTime = (time + this.batchStartTime) / 2.0;

            this.sumIdeal = 0.0;
            this.sumMeasured = 0.0;
            this.nBatchedDatas = 0;

            // The next batch starts at the closing sample's time, but that sample already counted
            // in the batch just finished, so it is not summed again.
            this.isBatching = true;
            this.batchStartTime = time;

            subIdeal = this.idealFilter.filterAbsolute(subIdeal, subTime);

            // Only the reject flag of the closing sample reaches the trainers; the flags of
            // earlier samples in the batch are dropped.
            singleTrainer.input(subTime, subIdeal, subMeasured, reject);
            twinTrainer.input(subTime, subIdeal, subMeasured, reject);
        }

        /// <summary>
        /// Prefers the twin trainer and falls back to the single trainer when the twin returns
        /// null; the result is null if both return null.
        /// </summary>
        public TimeConstantTrainer.CalibrationResults GetTimeConstants()
        {
            DoubleEx initalBaseline = DoubleEx.Undefined;
            if (nInitialBaselinePoints > 0)
            {
                initalBaseline = initialBaselineSum / nInitialBaselinePoints;
            }

            TimeConstantTrainer.CalibrationResults calRes = twinTrainer.calculateTimeConstants();
            if (calRes == null)
            {
                calRes = singleTrainer.calculateTimeConstants();
            }
            if (calRes != null && initalBaseline.Valid && offsetByInitialBaseline)
            {
                calRes.offsetCorrection = initalBaseline.Value;
            }
            return calRes;
        }
    }
}
