using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter {
    public class HeaterGainSelector {
        #region Subclasses

        private class Listener : TAM3CalorimeterAdapter {
            private HeaterGainSelector owner;

            internal Listener(HeaterGainSelector owner) {
                this.owner = owner;
            }

            public override void TwinRaw(double time, double ad, double power, double heat) {
                // This limits how often the mode is re-applied to one pass every 20 seconds of
                // instrument time, paced by the twin raw samples.
                if (time - owner.timeLastUpdateState > IntervalUpdateState) {
                    owner.UpdateState();
                    owner.timeLastUpdateState = time;
                }
            }

            public override void TwinHeaterOutput(double time, float aOut, float bOut, float xOut) {
                owner.ProcessDA(HeaterId.HeaterA, time, aOut);
                owner.ProcessDA(HeaterId.HeaterB, time, bOut);
                owner.ProcessDA(HeaterId.HeaterX, time, xOut);
            }

            public override void SetHeaterGainAndOffsetCallback(
                double _time,
                int heater,
                double gain,
                double offset) {
                // Gains are confirmed by the instrument per heater, and ProcessDA ignores output
                // for a heater until this value matches the gain that was requested.
                owner.confirmedGains[heater] = gain;
            }
        }

        private enum GainSelMode {
            Auto,
            SelectedIndex,
            Specified
        }

        private class Gain {
            internal double gain;

            internal Gain(double gain) {
                this.gain = gain;
            }
        }

        private struct GainSel {
            internal GainSelMode mode;
            internal Gain gain; // Only set if mode == SelectedIndex || mode == Specified

            internal GainSel(
                GainSelMode mode,
                Gain gain) {
                this.mode = mode;
                this.gain = gain;
            }
        }

        private class GainState {
            internal int numStableReadouts = 0;

            // How long the output curve has been below threshold
            internal double timeStartStable = 0;

            // Index of gain used to determine threshold value
            internal int indexLowerGain = IndexNotSet;

            // Index of gain which was normally set but was overridden due to output curve
            // being below threshold over time
            internal int indexRecommendedGain = IndexNotExists;
        }

        #endregion

        // This is the same calculations as in the instrument, to match
        // readouts in status bar
        private static readonly double lowRange = System.Math.Floor(409.5)*hiRange/4095.0;

        private const double FloatEpsilon = 1.401298464324817e-44;
        private const double FloatEpsilonScale = 1;
        private const int NumHeaters = 3;

        // Use full range of DA
        private const double hiRange = 1;

        // Auto greatest range coefficient calculation
        private const double AutoHintMargin = 0.1; // Used when calculating gain from a hint (see PickSmallestGain for margin value explanation)

        // When heater are engaged during warmup a split second output peak is observed. To keep from increasing range
        // unnecessarily always keep the hi range 10% higher than the feedback power engaged. The actual worst value
        // is 2.6, but 2 is chosen.
        // Important: Make sure this value is not too high, as it would increase the margin requirement which may cause
        // the safety limit to be exceeded (actually it probably won't as the heat flow is also limited by the DA).
        private const double AutoFeedbackMargin = 1;

        // Calculate output in an ideal world to detect range decrease opportunity
        private const double OutputRangeIncreaseMargin = 0.05; // the extra range above measured maximum
        private const double OutputRangeIncreaseThreshold = 1 - OutputRangeIncreaseMargin;
        private const double OutputRangeDecreaseMargin = 0.2; // the extra range above measured maximum
        private const double OutputRangeDecreaseThreshold = 1 - OutputRangeDecreaseMargin;

        // Number of seconds output has to be below threshold to be registered as a range decrease opportunity
        private const double RangeDecreaseStabilityDurationThreshold = 60.0;

        private const double IntervalUpdateState = 20.0; // seconds
        /// <summary>
        /// The gains are searched by value rather than by position, so entries may appear in any
        /// order.
        /// </summary>
        private Gain[] gains = new Gain[] {
                                              new Gain(1),
                                              new Gain(lowRange)
                                          };

        private CalorimeterSupervisorServer server;
        private CalorimeterServerDevice device;
        private TAM3CalorimeterRPC calorimeterRPC;
        private GaltaVan.DataSets.DataSet calorimeterData;

        // Internal state
        private const int IndexNotExists = -1;
        private const int IndexNotSet = -2;
        private GainSelMode mode = GainSelMode.Auto;
        private int indexSelectedGain = IndexNotExists;
        private double feedbackPower = 0;
        private double externallySpecifiedGain = 1;
        private int[] indicesCurrentGains = new int[NumHeaters];
        private double[] currentSetGains = new double[NumHeaters];
        private double[] confirmedGains = new double[NumHeaters];
        private double[] outputHints = new double[NumHeaters];
        private double timeLastUpdateState = 0;

        // Make sure we change gain after a stable readout period has passed
        private GainState[] gainStates;

        private System.Collections.ArrayList hiRangeOverrides = new System.Collections.ArrayList();
        private System.Collections.ArrayList loRangeOverrides = new System.Collections.ArrayList();

        private Listener listener;

        internal HeaterGainSelector(CalorimeterSupervisorServer server) {
            this.server = server;
            this.device = server.device;
            this.calorimeterRPC = device.calorimeterRPC;
            this.calorimeterData = device.calorimeterData;

            for (int i = 0; i < NumHeaters; i++) {
                // This marks that no gain index has been applied yet; currentSetGains starts at 0,
                // so the first UpdateState always sends a gain.
                indicesCurrentGains[i] = -1;
            }

            gainStates = new GainState[NumHeaters];
            for (int i = 0; i < gainStates.Length; i++) {
                gainStates[i] = new GainState();
            }
            listener = new Listener(this);
        }

        public void Start() {
            this.calorimeterRPC.addListener(listener);
        }

        public void Stop() {
            this.calorimeterRPC.removeListener(listener);
        }

        /// <summary>
        /// Returns heater index (0, 1 or 2) for heater ID.
        /// </summary>
        /// <exception cref="InternalErrorException">Thrown if not heater id is specified.</exception>
        private int IdToIndex(HeaterId idHeater) {
            return server.HeaterIdToIndex(idHeater);
        }

        public void SetModeAuto() {
            mode = GainSelMode.Auto;
            UpdateState();
        }

        public void SelectGain(int index) {
            if (index < 0 || index >= gains.Length) {
                throw new System.ArgumentException("Illegal index");
            }
            this.indexSelectedGain = index;
            this.mode = GainSelMode.SelectedIndex;
            UpdateState();
        }

        /// <summary>
        /// Sets fixed gain period.
        /// </summary>
        /// <param name="gain">Gain in the range 0-1.</param>
        public void SpecifyFixGain(double gain) {
            if (gain <= 0 || gain > 1) {
                throw new System.ArgumentException("Gain must be greater than 0 and less or equal to 1");
            }
            this.externallySpecifiedGain = gain;
            this.mode = GainSelMode.Specified;
            UpdateState();
        }

        /// <summary>
        /// Specify the feedback power at the end of the setup period
        /// </summary>
        /// <param name="feedbackPower">The feedback power</param>
        public void SetFeedback(double feedbackPower) {
            // An unchanged value returns early so that output hints are not cleared without
            // reason.
            if (this.feedbackPower == feedbackPower) {
                // No need to do anything
                return;
            }

            this.feedbackPower = feedbackPower;

            // Reset this info as the range may have changed
            for (int i = 0; i < outputHints.Length; i++) {
                outputHints[i] = 0;
            }

            UpdateState();
        }

        /// <summary>
        /// Turns off the feedback effect on the heater gain selector.
        /// </summary>
        public void DisableFeedback() {
            if (this.feedbackPower == 0) {
                return;
            }
            this.feedbackPower = 0;
            UpdateState();
        }

        /// <summary>
        /// Returns current gain for the specified heater. Caution should be taken, as the gain is incrementally
        /// updated. Therefore the UI will not show the correct value intermittently. To get the goal gain call
        /// <see cref="PredictGain"/>.
        /// </summary>
        public double GetCurrentGain(int indexHeater) {
            return currentSetGains[indexHeater];
        }

        /// <summary>
        /// Returns the gain that is going to be selected for the specified output in auto mode for the specified
        /// heater.
        /// </summary>
        public double PredictGain(int indexHeater, double output) {
            GainSel gainSelMode = InternalMode;

            if (gainSelMode.mode != GainSelMode.Auto) {
                // A non-auto mode ignores output and returns the forced or selected gain.
                return gainSelMode.gain.gain;
            }
            int indexGain = PickSmallestAcceptableGain(indexHeater, output);
            double gain = gains[indexGain].gain;
            return gain;
        }

        /// <summary>
        /// Adds temporary override against the current state.
        /// </summary>
        public void AddOverride(object _object, bool largeRange) {
            // Removing first keeps an object in at most one list, so a second call switches its
            // range instead of adding a duplicate.
            RemoveOverride(_object);

            if (largeRange) {
                hiRangeOverrides.Add(_object);
            }
            else {
                loRangeOverrides.Add(_object);
            }

            UpdateState();
        }

        /// <summary>
        /// Removes a previously added override.
        /// </summary>
        public void RemoveOverride(object _object) {
            hiRangeOverrides.Remove(_object);
            loRangeOverrides.Remove(_object);
            UpdateState();
        }

        /// <summary>
        /// The snapshotted mode. Any override is converted to specified and the rest is copied over from the
        /// current mode.
        /// </summary>
        private GainSel InternalMode {
            get {
                // Any high range override takes priority over low range overrides and over the
                // user's mode.
                if (hiRangeOverrides.Count > 0) {
                    return new GainSel(GainSelMode.Specified, new Gain(hiRange));
                }
                else if (loRangeOverrides.Count > 0) {
                    return new GainSel(GainSelMode.Specified, new Gain(lowRange));
                }
                else {
                    switch (mode) {
                        case GainSelMode.Auto:
                            return new GainSel(mode, null);
                        case GainSelMode.SelectedIndex:
                            return new GainSel(mode, gains[indexSelectedGain]);
                        case GainSelMode.Specified:
                            return new GainSel(mode, new Gain(externallySpecifiedGain));
                        default:
                            throw new InternalErrorException("Unknown mode");
                    }
                }
            }
        }

        private void SetGain(int indexHeater, double gain) {
            // The RPC is sent only when the value changes; the cached lower gain and stable count
            // are reset because they depend on the current gain.
            if (gain != currentSetGains[indexHeater]) {
                calorimeterRPC.SetHeaterGainAndOffset(indexHeater, gain, 0.0);
                this.currentSetGains[indexHeater] = gain;
                gainStates[indexHeater].indexLowerGain = IndexNotSet;
                gainStates[indexHeater].numStableReadouts = 0;
            }
        }

        private void SetGainIndex(int indexHeater, int indexGain) {
            double newGain = gains[indexGain].gain;
            this.indicesCurrentGains[indexHeater] = indexGain;
            SetGain(indexHeater, newGain);
        }

        private int IndexGreatestGain {
            get {
                double greatestGain = 0;
                int indexGreatest = -1;
                for (int i = 0; i < gains.Length; i++) {
                    double gain = gains[i].gain;
                    if (gain > greatestGain) {
                        greatestGain = gain;
                        indexGreatest = i;
                    }
                }
                return indexGreatest;
            }
        }

        /// <summary>
        /// Calculates max output from gain by calculating the ideal current for the gain and using it
        /// to calculate the power using assumed (possibly old) heater resistance.
        /// </summary>
        private double CalculateMaxOutput(int indexHeater, double gain) {
            CalorimeterSupervisorServer.HeaterParameters hp = server.GetHeaterParameters(indexHeater);
            AbsTime now = AbsTime.Now;
            double currentRef = hp.currentReference.getCorrectedConstant(now);
            double resistance = hp.resistance.getCorrectedConstant(now);
            double ideal = currentRef*gain;
            // Power is I²R with I = currentRef * gain; for example, a 0.1 gain gives 1% of the
            // full-range power.
            double maxOutput = ideal*ideal*resistance;
            return maxOutput;
        }

        /// <summary>
        /// Finds the smallest (acceptable) gain for the specified output.
        /// </summary>
        /// <returns>Index into the gain list.</returns>
        private int PickSmallestAcceptableGain(int indexHeater, double output) {
            // Account for 10% extra (pessimistic) output, so that if the gain determines limitations on output
            // during wet stage, the gain will still be increased once the output is permitted to increase.

            // Also account for the feedback power, see note on AutoFeedbackMargin.
            double recommendedOutput = output*(1 + AutoHintMargin);
            // With AutoFeedbackMargin = 1 the feedback power is doubled; for example, a 5 feedback
            // needs 10 of range even when the hint is smaller.
            double feedbackAdjustedOutput = feedbackPower *(1 + AutoFeedbackMargin);
            if (feedbackAdjustedOutput > recommendedOutput) {
                recommendedOutput = feedbackAdjustedOutput;
            }

            double smallestGain = double.PositiveInfinity;
            int indexGain = -1;
            for (int i = 0; i < gains.Length; i++) {
                double gain = gains[i].gain;
                if (gain < smallestGain) {
                    // Calculate max output and compare

                    // Also take into account current and resistance drift to prevent exceeding the DA value
                    // by the power on instrument heater (and effectively "legalizing" more than the specified max DA
                    // value.
                    double maxOutput = CalculateMaxOutput(indexHeater, gain);

                    if (recommendedOutput <= maxOutput) {
                        // This gain will work fine
                        indexGain = i;
                        smallestGain = gain;
                    }
                }
            }

            // If no gain covers the requested output, the largest gain is used.
            if (indexGain < 0) {
                // No gains were found. Fall back on the greatest gain, if we have set up a lower gain range we
                // at least change the affect slowly.
                indexGain = IndexGreatestGain;
                smallestGain = gains[indexGain].gain;
            }

            return indexGain;
        }

        private void UpdateAutoGain(int indexHeater) {
            GainSel gainSelMode = InternalMode;
            if (gainSelMode.mode == GainSelMode.Auto) {
                int indexGain = gainStates[indexHeater].indexRecommendedGain;
                if (indexGain == IndexNotExists) {
                    indexGain = PickSmallestAcceptableGain(indexHeater, outputHints[indexHeater]);
                }
                SetGainIndex(indexHeater, indexGain);
            }
        }

        /// <summary>
        /// Hints of the output with sufficient (generous) margins and in the long term this will ensure the
        /// output isn't limited by the gain (instead the measuring range is used).
        /// </summary>
        internal void HintOutput(HeaterId idHeater, double outputPower) {
            // A zero hint is dropped, so a stored hint stays until SetFeedback clears it.
            if (outputPower == 0) {
                // There is no point in processing this hint
                return;
            }
            int indexHeater = IdToIndex(idHeater);
            outputHints[indexHeater] = outputPower;
            UpdateAutoGain(indexHeater);
        }

        /// <summary>
        /// Tries to set the range of all heaters to the same range.
        /// </summary>
        private void SetHomogenousGain(double gain) {
            for (int indexHeater = 0; indexHeater < NumHeaters; indexHeater++) {
                SetGain(indexHeater, gain);
            }
        }

        /// <summary>
        /// Applies the internal mode
        /// </summary>
        private void UpdateState() {
            GainSel gainSelMode = InternalMode;

            switch (gainSelMode.mode) {
                case GainSelMode.Auto:
                    for (int indexHeater = 0; indexHeater < NumHeaters; indexHeater++) {
                        UpdateAutoGain(indexHeater);
                    }
                    break;
                case GainSelMode.Specified:
                case GainSelMode.SelectedIndex:
                    Gain specifiedGain = gainSelMode.gain;
                    SetHomogenousGain(specifiedGain.gain);
                    break;
            }
        }

        private void SetRecommendedRange(HeaterId idHeater, int indexRecommendedGain) {
            int indexHeater = IdToIndex(idHeater);
            if (gainStates[indexHeater].indexRecommendedGain == indexRecommendedGain) {
                // No need for change
                return;
            }

            // Reset update state is made by UpdateAutoGain
            gainStates[indexHeater].indexRecommendedGain = indexRecommendedGain;
            UpdateAutoGain(indexHeater);
        }

        /// <summary>
        /// Tries to go to one of the higher gains if possible.
        /// </summary>
        /// <param name="idHeater">The heater to increase range for</param>
        /// <returns>true if a higher range was available, false if no high ranges existed</returns>
        private bool IncreaseRange(HeaterId idHeater) {
            int indexHeater = IdToIndex(idHeater);
            double currentGain = currentSetGains[indexHeater];
            double bestGainAboveCurrent = double.PositiveInfinity;
            int indexBestGain = -1;

            for (int indexGain = 0; indexGain < gains.Length; indexGain++) {
                double gain = gains[indexGain].gain;
                // Only strictly greater gains qualify; a greater gain means a larger range in
                // this module.
                if (gain > currentGain) {
                    if (gain < bestGainAboveCurrent) {
                        indexBestGain = indexGain;
                        bestGainAboveCurrent = gain;
                    }
                }
            }

            // A false result means the heater is already at the greatest gain and cannot widen its
            // range.
            if (indexBestGain < 0) {
                return false;
            }

            SetRecommendedRange(idHeater, indexBestGain);
            return true;
        }

        /// <summary>
        /// Process the D/A output of one of the heaters.
        /// </summary>
        /// <param name="da">Output, percent of total range (negative in cooling mode)</param>
        private void ProcessDA(HeaterId idHeater, double time, double da) {
            int indexHeater = IdToIndex(idHeater);
            // While the instrument has not confirmed the newly set gain, the D/A output still
            // reflects the old gain and would mislead the decision.
            if (confirmedGains[indexHeater] != currentSetGains[indexHeater]) {
                // Wait for confirmation
                return;
            }

            GainSel gainSelMode = InternalMode;
            if (gainSelMode.mode != GainSelMode.Auto) {
                // There isn't really anything we can do to change range.
                return;
            }

            GainState gainState = gainStates[indexHeater];

            CalorimeterSupervisorServer.HeaterParameters hp = server.GetHeaterParameters(idHeater);
            AbsTime t = server.calorimeterRPC.toAbsTime(time);

            double currentRef = hp.currentReference.getCorrectedConstant(t);
            double resistance = hp.resistance.getCorrectedConstant(t);
            double gainRefCurrent = (currentRef*currentSetGains[indexHeater]);
            double maxOutputAllowed = gainRefCurrent*gainRefCurrent*resistance;
            double powerForAD = gainRefCurrent*da;
            // The D/A fraction scales current, so power goes with its square; for example, a 0.5
            // output uses 25% of the maximum power.
            double outputForAD = powerForAD*powerForAD*resistance;

            // Output above 95% of the allowed power triggers an attempt to widen the range right
            // away, with no stability wait.
            if (outputForAD > OutputRangeIncreaseThreshold*maxOutputAllowed) {
                // We need to leave the margin above, do not decrease range..
                // Try to go to a higher range...
                IncreaseRange(idHeater);
                return;
            }

            // Optimization in case range decrease is desired: after having just applied a new gain, wait
            // at least <RangeDecreaseThresholdDuration> seconds before deciding range should be further decreased...

            // Calculate max output for next (lower gain level)
            int indexLowerGain = gainState.indexLowerGain;
            // The lower gain index is cached per current gain and cleared by SetGain whenever the
            // gain changes.
            if (indexLowerGain == IndexNotSet) {
                // Find the closest (above equivalent gain) lower gain for threshold calculation
                indexLowerGain = IndexNotExists;
                double bestGainBelowButNotEqualToCurrent = 0;
                for (int indexGain = 0; indexGain < gains.Length; indexGain++) {
                    double gain = gains[indexGain].gain;
                    if (gain < currentSetGains[indexHeater]) {
                        if (gain > bestGainBelowButNotEqualToCurrent) {
                            indexLowerGain = indexGain;
                            bestGainBelowButNotEqualToCurrent = gain;
                        }
                    }
                }

                // Store this index for future reference (checking indexOfNextGreater to return)
                gainState.indexLowerGain = indexLowerGain;
            }

            if (indexLowerGain != IndexNotExists) {
                // Find maxOutput for next gain state...
                double nextGain = gains[indexLowerGain].gain;
                double nextGainRefCurrent = (currentRef*nextGain);
                double maxOutputNextGain = nextGainRefCurrent*nextGainRefCurrent*resistance;

                // The output must stay below 80% of the lower gain's maximum for more than 60
                // seconds before that gain is recommended.
                if (outputForAD < maxOutputNextGain*OutputRangeDecreaseThreshold) {
                    // Possibly, increase counter state
                    if (gainState.numStableReadouts == 0) {
                        gainState.timeStartStable = time;
                    }
                    gainState.numStableReadouts++;

                    // See if we have been idle for long enough to change gain
                    double deltaT = time - gainState.timeStartStable;
                    if (deltaT > RangeDecreaseStabilityDurationThreshold) {
                        // Set recommended range
                        SetRecommendedRange(idHeater, indexLowerGain);
                    }
                }
                else {
                    // Any reading over the threshold restarts the stability timer.
                    gainState.numStableReadouts = 0;
                    gainState.indexRecommendedGain = IndexNotExists;
                }
            }
        }
    }
}
