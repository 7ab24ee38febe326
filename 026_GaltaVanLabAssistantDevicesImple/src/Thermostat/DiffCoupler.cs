/*
 * Couples a drift integrator's RT temperature to PT temperature readings. Each reading is turned
 * into a time derivative by its own RC differentiator. When a fresh PT derivative is pending and
 * coupling is enabled, the next inputURt call turns the derivative difference into a U offset,
 * smooths it and writes it back to the integrator. inputPtT raises the pending flag and inputURt
 * clears it, so each PT readout yields at most one correction. reset and setUOffset clear the
 * filter state.
 */
using System;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat {

    public class DiffCoupler  {

        private static double DEFAULT_TIME_CONSTANT = 3600.0;
        /// <summary>
        /// Valid PT derivatives discarded after each reset before corrections begin. With 10, the
        /// eleventh valid readout is the first to raise hasNewPt.
        /// </summary>
        private static int NUM_REQUIRED_PT_READOUTS = 10;

        private RtIntegrator driftIntegrator;

        private DoubleDelta uOffsetDeltaTimer = new DoubleDelta();
        private RCFilter uOffsetFilter = new RCFilter(DEFAULT_TIME_CONSTANT);
        private double currentTimeConstant = DEFAULT_TIME_CONSTANT;

        /// <summary>
        /// Confidence weight, set to 0 on reset and driven toward a target of 1.0 at each PT
        /// readout. inputURt uses it to scale the smoothing time constant.
        /// </summary>
        private RCFilter diffConfidence = new RCFilter(DEFAULT_TIME_CONSTANT);

        private RCDifferentiator rtTDifferentiator = new RCDifferentiator(DEFAULT_TIME_CONSTANT);
        private RCDifferentiator ptTDifferentiator = new RCDifferentiator(DEFAULT_TIME_CONSTANT);
        private bool isEnabled;

        private Differentiator.TaylorExpansion ptTExpansion;
        private bool hasNewPt = false;
        private int ptTCountdown = NUM_REQUIRED_PT_READOUTS;
        internal DiffCoupler(RtIntegrator driftIntegrator) {
            this.driftIntegrator = driftIntegrator;

            diffConfidence.Set(0.0);
        }

        /// <summary>
        /// Keeps the product of confidence and time constant, capped at 1. For example, confidence
        /// 0.5 at 3600 s gives 1800; moving to 7200 s yields 0.25, while moving to 1800 s yields
        /// 1.0.
        /// </summary>
        internal void setTimeConstant(double timeConstant) {
            // Simply multiply with the difference
            double curTimeConst = diffConfidence.Get() * currentTimeConstant;
            diffConfidence.setTimeConstant(timeConstant);
            double newDiffConfidence = System.Math.Min(curTimeConst / timeConstant, 1.0);
            diffConfidence.Set(newDiffConfidence);
            
            currentTimeConstant = timeConstant;

            uOffsetFilter.setTimeConstant(timeConstant);
            diffConfidence.setTimeConstant(timeConstant);
            rtTDifferentiator.setTimeConstant(timeConstant);
            ptTDifferentiator.setTimeConstant(timeConstant);
        }
        
        internal void reset() {
            uOffsetFilter.resetFilter();
            diffConfidence.Set(0.0);

            rtTDifferentiator.reset();
            ptTDifferentiator.reset();

            uOffsetFilter.resetFilter();
            ptTCountdown = NUM_REQUIRED_PT_READOUTS;
            hasNewPt = false;
        }

        /// <summary>
        /// Clears all filter state and restarts the PT countdown before seeding the offset filter
        /// with the given value.
        /// </summary>
        internal void setUOffset(double uOffset) {
            reset();
            uOffsetFilter.Set(uOffset);
        }

        internal bool Enabled {
            get {
                return isEnabled;
            }
            set {
                if (isEnabled == value) 
                {
					return;
				}

                isEnabled = value;                                
            }
        }


        private bool isOk(double value ) {
            if(double.IsNaN(value)) return false;
            if(double.IsInfinity(value)) return false;
            return true;
        }

        internal void inputURt(double time, double uRt) {
            // Important that this is updated in a the order given below.
            double rtT = driftIntegrator.getRtT();
            Differentiator.TaylorExpansion rtTExpansion = rtTDifferentiator.expandAbsolute(rtT, time);
            // Returns before the pending flag is touched, so a waiting PT derivative survives an
            // invalid RT expansion.
            if (rtTExpansion == null || !isOk(rtTExpansion.diff)) return;
            
            if(hasNewPt) {
                if(isEnabled) {
                
                    // Calculate primary uoffset
                    double delta = (rtTExpansion.diff - ptTExpansion.diff);
                    DynamicParameters dp = driftIntegrator.getDynamicParameters();
                    // Converts the derivative difference into an offset using the seebeck times
                    // tau product. For example, a product of 2 and a difference of 0.01 gives
                    // 0.02.
                    double primaryUOffset = delta * (dp.seebeck * dp.tau); // Do not use adjusting, as the current U will be used (must remain constant)
                    double currentUOffsetTmp = uOffsetFilter.Get();
                    // A non-finite filter value is treated as a zero starting offset.
                    if (!isOk(currentUOffsetTmp)) currentUOffsetTmp = 0.0;
                    double goalUOffset = currentUOffsetTmp + primaryUOffset;

                    // Filter the uOffset to smooth the transition
                    double deltaT = uOffsetDeltaTimer.delta(time);
                    // The smoothing time constant is the time since the previous call scaled by
                    // confidence, so it is zero right after a reset.
                    double timeConstant = deltaT * diffConfidence.Get();

                    double newUOffset = uOffsetFilter.filter(goalUOffset, timeConstant);
                    if (isOk(newUOffset)) {
                        // The part of the correction actually applied is converted back to
                        // derivative units. The RT differentiator is then shifted by its negative,
                        // so the applied offset is reflected in later differences.
                        double actualDelta = newUOffset - currentUOffsetTmp;
                        double actualDiffKorrection = actualDelta / (dp.seebeck * dp.tau);
                        driftIntegrator.setUOffset(newUOffset, false, false, true);
                        rtTDifferentiator.shiftDiff(-actualDiffKorrection);
                    }
                }
                // The flag is cleared even when disabled, so a stale PT derivative is never used
                // later.
                hasNewPt = false;
            }
        }

        internal void inputPtT(double time, double ptT) {
            ptTExpansion = ptTDifferentiator.expandAbsolute(ptT, time);
            // Cleared first, so an invalid expansion or a countdown step leaves no correction
            // pending.
            hasNewPt = false;
            diffConfidence.filterAbsolute(1.0, time);
            if (ptTExpansion != null && isOk(ptTExpansion.diff)) {
                if (ptTCountdown > 0) {
                    ptTCountdown--;
                    return;
                }
                hasNewPt = true;
            }
        }
    }
}
