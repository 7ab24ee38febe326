/*
 * Keeps the per-channel isVacant flags and the device-wide hasUnfinishedCalibration flag in step
 * with calibration activity. UpdateUIAssembly recomputes the device flag from the current
 * calibrator and the queues, then asks one or all StateMonitors to recompute isVacant.
 */
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
    public partial class TAMAirServerDevice
    {
        /// <summary>
        /// Derives one channel's isVacant flag from its own state flags, the device-wide
        /// unfinished-calibration flag and the owner's isBusy.
        /// </summary>
        private class StateMonitor
        {
            private TAMAirServerDevice owner;
            private int index;
            private DataSet calStateData;
            private BooleanValue isPerformingHeaterPulseVal;
            private BooleanValue isCalibratingGainVal;
            private BooleanValue isCalibratingRawDynVal;
            private BooleanValue isVacantVal;
            private BooleanValue hasUnfinishedCalibrationVal;

            internal StateMonitor(TAMAirServerDevice owner, int index, DataSet calStateData)
            {
                this.owner = owner;
                this.index = index;
                this.calStateData = calStateData;
                this.isPerformingHeaterPulseVal = (BooleanValue)calStateData.getValue("isPerformingHeaterPulse");
                this.isCalibratingGainVal = (BooleanValue)calStateData.getValue("isCalibratingGain");
                this.isCalibratingRawDynVal = (BooleanValue)calStateData.getValue("isCalibratingRawDyn");
                this.isVacantVal = (BooleanValue)calStateData.getValue("isVacant");

                this.hasUnfinishedCalibrationVal = (BooleanValue)owner.TAMAirData
                    .getValue("volatileData.publicData.stateData.hasUnfinishedCalibration");
            }


            /// <summary>
            /// A channel is vacant only when none of the five conditions holds. isVacant is written
            /// only when it differs, because it lives in the same dataset whose changes call
            /// StateChanged, and an unconditional write would start that cycle again.
            /// </summary>
            internal void UpdateState()
            {
                bool isNotVacant = isPerformingHeaterPulseVal.GetRaw() ||
                    isCalibratingGainVal.GetRaw() ||
                    isCalibratingRawDynVal.GetRaw() ||
                    hasUnfinishedCalibrationVal.GetRaw() ||
                    owner.isBusy;
                bool isVacant = !isNotVacant;
                if (isVacant != isVacantVal.GetRaw())
                    isVacantVal.Set(isVacant);
            }

            internal void StateChanged(object source, ValueChangedEventArgs e)
            {
                UpdateState();
            }
        }

        /// <summary>
        /// Skips the write when the value already holds the same defined boolean. An undefined
        /// current value is always overwritten.
        /// </summary>
        private void SetBoolean(BooleanValue boolVal, bool value)
        {
            BooleanEx curr = CBoolean.ToBooleanEx(boolVal.Get());
            if (curr.Valid && curr.Value == value)
                return;

            boolVal.Set(value);
        }

        /// <summary>
        /// hasUnfinished is true while a calibrator is set or any calibration queue holds channels.
        /// A negative index updates every channel; otherwise only the given one is updated.
        /// </summary>
        private void UpdateUIAssembly(int indexCalorimeter)
        {
            bool hasUnfinished = calibrator != null || queuedChannelsGainCalibrationSys.Count > 0 || queuedChannelsGainCalibrationTweak.Count > 0
                || queuedChannelsDynCorrCalibrationFull.Count > 0 || queuedChannelsDynCorrCalibrationQuick.Count > 0;

            BooleanValue hasUnfinishedCalibrationFlag = (BooleanValue)TAMAirData.getValue("volatileData.publicData.stateData.hasUnfinishedCalibration");

            SetBoolean(hasUnfinishedCalibrationFlag, hasUnfinished);

            if (indexCalorimeter < 0)
            {
                for (int i = 0; i < NumCalorimeters; ++i)
                {
                    calDatas[i].stateMonitor.UpdateState();
                }
            }
            else
            {
                calDatas[indexCalorimeter].stateMonitor.UpdateState();
            }
        }

        private void UpdateUIAssemblies()
        {
            UpdateUIAssembly(-1);
        }
    }
}
