namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat {
    using System;

    using GaltaVan.LabAssistant.Util;
    using GaltaVan.LabAssistant.Util.Filter;

    /// <summary>
    /// Class RtIntegrator.
    /// </summary>
    internal class RtIntegrator {
        /// <summary>
        /// The checkpoint filter timeconstant
        /// </summary>
        const double CHECKPOINT_FILTER_TIMECONSTANT = 60;
        /// <summary>
        /// The rt gain selector
        /// </summary>
        private RtGainSelector rtGainSelector;
        /// <summary>
        /// The seebeck
        /// </summary>
        private double seebeck;
        /// <summary>
        /// The tau
        /// </summary>
        private double tau;
        /// <summary>
        /// The u offset
        /// </summary>
        private double uOffset;
        /// <summary>
        /// The rt integral
        /// </summary>
        private double rtIntegral;
        /// <summary>
        /// The u rt last
        /// </summary>
        private double uRtLast;
        /// <summary>
        /// The time last rt
        /// </summary>
        private double timeLastRt;
        /// <summary>
        /// The has PT t
        /// </summary>
        private bool hasPtT;
        /// <summary>
        /// The is enabled
        /// </summary>
        private bool isEnabled;
        /// <summary>
        /// The has checkpoint
        /// </summary>
        private bool hasCheckpoint;
        /// <summary>
        /// The time checkpoint
        /// </summary>
        private double timeCheckpoint;
        /// <summary>
        /// The PT t checkpoint
        /// </summary>
        private double ptTCheckpoint;
        /// <summary>
        /// The rt t checkpoint
        /// </summary>
        private double rtTCheckpoint;
        /// <summary>
        /// The rt delta timer
        /// </summary>
        private DoubleDelta rtDeltaTimer = new DoubleDelta();
        /// <summary>
        /// The PT t filter
        /// </summary>
        private GaltaVan.LabAssistant.Util.Filter.RCFilter ptTFilter =
            new GaltaVan.LabAssistant.Util.Filter.RCFilter(CHECKPOINT_FILTER_TIMECONSTANT);
        /// <summary>
        /// The rt t filter
        /// </summary>
        private GaltaVan.LabAssistant.Util.Filter.RCFilter rtTFilter =
            new GaltaVan.LabAssistant.Util.Filter.RCFilter(CHECKPOINT_FILTER_TIMECONSTANT);
        /// <summary>
        /// The wanted gain hi
        /// </summary>
        private bool wantedGainHi = true;
        /// <summary>
        /// The pending initialize
        /// </summary>
        private bool pendingInitialize = true;
        /// <summary>
        /// The TMP dyn pars
        /// </summary>
        private DynamicParameters tmpDynPars = new DynamicParameters();

        /// <summary>
        /// 	Constructor.
        /// </summary>
        /// <param name="gainSelector">The gain selector.</param>
        internal RtIntegrator(RtGainSelector gainSelector) {
            rtGainSelector = gainSelector;
            // Defaults until setConstants; the integration step divides by their product, so
            // neither may be zero.
            seebeck = 0.05;
            tau = 40;
        }

        /// <summary>
        /// Sets the wanted gain.
        /// </summary>
        /// <param name="hi">if set to <c>true</c> [hi].</param>
        internal void setWantedGain(bool hi) {
            wantedGainHi = hi;
            if (isEnabled) {
                rtGainSelector.removeOverride(this);
                rtGainSelector.addOverride(this, hi);
            }
        }

        /// <summary>
        /// 	Enables or disables this instance.
        /// </summary>
        /// <param name="enabled">enabled</param>
        internal void setEnabled(bool enabled) {
            if (isEnabled == enabled) {
                return;
            }
            isEnabled = enabled;

            rtGainSelector.removeOverride(this);
            if (isEnabled) {
                rtGainSelector.addOverride(this, wantedGainHi);
            }
        }

        /// <summary>
        /// 	Sets the seebeck and time constant.
        /// </summary>
        /// <param name="seebeck">The Seebeck value.</param>
        /// <param name="tau">The time constant.</param>
        internal void setConstants(double seebeck, double tau) {
            this.seebeck = seebeck;
            this.tau = tau;
        }

        /// <summary>
        /// 	Shifts the RT integral.
        /// </summary>
        /// <param name="shift">The shift.</param>
        private void shiftRtIntegral(double shift) {
            rtIntegral += shift;
            rtTFilter.shift(shift);
            rtTCheckpoint += shift;
        }

        /// <summary>
        /// 	Updates the checkpoint.
        /// </summary>
        private void updateCheckpoint() {
            ptTCheckpoint = ptTFilter.Get();
            rtTCheckpoint = rtTFilter.Get();
            timeCheckpoint = timeLastRt;
            hasCheckpoint = true;
        }

        /// <summary>
        /// Sets the rt T.
        /// </summary>
        /// <param name="rtT">The rt T.</param>
        private void setRtT(double rtT) {
            // Shifts the integral and its filter together so the filtered value equals rtT after
            // the call.
            double shift = rtT - rtTFilter.Get();
            shiftRtIntegral(shift);
        }

        /// <summary>
        /// 	Sets the uOffset.
        /// </summary>
        /// <param name="uOffset">		The u offset.</param>
        /// <param name="checkpoint">	Create a new checkpoint.</param>
        /// <param name="setRT">		Set the RT measurement.</param>
        /// <param name="dejumpRtT">	Create dejump.</param>
        internal void setUOffset(double uOffset, bool checkpoint, bool setRT, bool dejumpRtT) {
            double shift = uOffset - this.uOffset;
            this.uOffset = uOffset;
            if (dejumpRtT) {
                // Offsets the integral by the change over seebeck, so the reported value does not
                // jump when the offset changes.
                rtIntegral -= shift / seebeck;
            }
            if (checkpoint) {
                updateCheckpoint();
            }
            if (setRT) {
                double ptT = ptTFilter.Get();
                setRtT(ptT);
            }
        }

        // This function must not set pt and rt at identical values, since that would
        // produce a nonsens result.
        /// <summary>
        /// Updates the u offset.
        /// </summary>
        /// <param name="dejumpRtT">if set to <c>true</c> [dejump rt T].</param>
        private void updateUOffset(bool dejumpRtT) {
            if (!hasCheckpoint) {
                return;
            }
            double ptTCurr = ptTFilter.Get();
            double rtTCurr = rtTFilter.Get();
            double timeCurr = timeLastRt;
            // Names are swapped: ptTDiff holds the integrated change and rtTDiff the probe change;
            // the difference is still integrated minus probe.
            double ptTDiff = rtTCurr - rtTCheckpoint;
            double rtTDiff = ptTCurr - ptTCheckpoint;
            double difference = ptTDiff - rtTDiff;
            // Divides by time since the checkpoint; a checkpoint at the current time gives an
            // infinite or NaN gradient, hence the rule above.
            double gradient = difference / (timeCurr - timeCheckpoint);
            // Drift rate times seebeck times tau gives offset voltage; 0.001 per second with 0.05
            // and 40 gives 0.002.
            double dUOffset = gradient * (seebeck * tau);
            uOffset += dUOffset;
            if (dejumpRtT) {
                rtIntegral -= dUOffset / seebeck;
            }
        }


        /// <summary>
        /// 	Checks the drift.
        /// </summary>
        /// <param name="checkpoint">		Whether or not to set a new checkpoint.</param>
        /// <param name="calculateUOffset">	Whether or not to calculate the uOffset.</param>
        /// <param name="setRT">			Whether or not to set the RT measurement.</param>
        /// <param name="dejumpRtT">			Whether or not to create dejump.</param>
        internal void checkDrift(bool checkpoint, bool calculateUOffset, bool setRT, bool dejumpRtT) {
            if (calculateUOffset) {
                updateUOffset(dejumpRtT);
                // A new offset always starts a new checkpoint, so the next drift is measured from
                // here.
                checkpoint = true;
            }
            if (checkpoint) {
                updateCheckpoint();
            }
            if (setRT) {
                double ptT = ptTFilter.Get();
                setRtT(ptT);
            }
        }

        /// <summary>
        /// Gets the rt T.
        /// </summary>
        /// <returns>System.Double.</returns>
        internal double getRtT() {
            // Integral plus the instantaneous signal over seebeck.
            double retVal = rtIntegral + uRtLast / seebeck;
            return retVal;
        }

        /// <summary>
        /// Gets the filtered rt T.
        /// </summary>
        /// <returns>System.Double.</returns>
        internal double getFilteredRtT() {
            return rtTFilter.Get();
        }

        /// <summary>
        /// Gets the filtered pt T.
        /// </summary>
        /// <returns>System.Double.</returns>
        internal double getFilteredPtT() {
            return ptTFilter.Get();
        }

        /// <summary>
        /// Gets the u offset.
        /// </summary>
        /// <returns>System.Double.</returns>
        internal double getUOffset() {
            return uOffset;
        }

        /// <summary>
        /// Gets the dynamic parameters.
        /// </summary>
        /// <returns>DynamicParameters.</returns>
        internal DynamicParameters getDynamicParameters() {
            tmpDynPars.seebeck = seebeck;
            tmpDynPars.tau = tau;
            return tmpDynPars;
        }

        /// <summary>
        /// Inputs the u rt.
        /// </summary>
        /// <param name="time">The time.</param>
        /// <param name="uRt">The u rt.</param>
        /// <returns>System.Double.</returns>
        internal double inputURt(double time, double uRt) {
            // The integral starts at the filtered probe temperature, so nothing is returned until
            // a finite probe reading arrives.
            if (pendingInitialize) {
                if (!hasPtT) {
                    return double.NaN;
                }
                double ptT = ptTFilter.Get();
                if (double.IsNaN(ptT) || double.IsInfinity(ptT)) {
                    return double.NaN;
                }
                rtIntegral = ptT;
                pendingInitialize = false;
            }
            double dt = rtDeltaTimer.delta(time);
            double u = uRt - uOffset;
            uRtLast = u;
            // Integrates offset-corrected signal over seebeck times tau.
            rtIntegral += u / (seebeck * tau) * dt;
            timeLastRt = time;
            double rtT = getRtT();
            rtTFilter.filterAbsolute(rtT, time);
            return rtT;
        }

        /// <summary>
        /// Inputs the Pt_T temperature.
        /// </summary>
        /// <param name="time">The time.</param>
        /// <param name="ptT">The Pt temp.</param>
        internal void inputPtT(double time, double ptT) {
            ptTFilter.filterAbsolute(ptT, time);
            hasPtT = true;
        }
    }
}
