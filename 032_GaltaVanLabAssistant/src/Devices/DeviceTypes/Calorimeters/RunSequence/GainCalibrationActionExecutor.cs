/*
 * Starts a heat-flow gain calibration on every device interface resolved for the action, then lets
 * the run sequence poll for completion. BeginPerformAction builds an ActiveAction and calls
 * Execute, which records the start time, stores each device's "running" flag and starts that
 * device's calibration. IsCompleted calls CheckDone, which waits one minute after the start before
 * dropping flags that read false. EstimatedTimeLeft reports the longest estimate across the
 * devices. The flag list is shared between Execute and CheckDone and is guarded by m_miniSyncRoot.
 */
using System;
using System.Collections.Generic;
using GaltaVan.Util;
using SD = GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters.RunSequence
{
    /// <summary>
    /// Executor of sequence items for gain calibration actions.
    /// </summary>
    public class GainCalibrationActionExecutor : GaltaVan.LabAssistant.Devices.RunSequences.DeviceActionExecutor
    {
        internal GainCalibrationActionExecutor(GainCalibrationAction action, GaltaVan.LabAssistant.Devices.RunSequences.ISequenceOperandsProvider operandsProvider)
          : base(action, operandsProvider)
        {
        }

        /// <summary>
        /// Start performing the action.
        /// </summary>
        public override GaltaVan.LabAssistant.Devices.RunSequences.IActiveAction BeginPerformAction()
        {
            // Every resolved interface must implement IHeatFlowGainCalibrationInterface, or the
            // cast in Execute throws InvalidCastException.
            var resolvedInterfaces = GetDeviceInterfaces();

            var activeAction = new ActiveAction(Identifier, resolvedInterfaces);
            // Calibration is already started on every device by the time the caller gets the
            // active action, so the caller only polls it.
            activeAction.Execute();
            return activeAction;
        }

        class ActiveAction : GaltaVan.LabAssistant.Devices.RunSequences.IActiveAction
        {
            GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemId m_actionId;
            DeviceInterface[] m_resolvedInterfaces;
            AbsTime m_timeStart;
            readonly object m_miniSyncRoot = new object();
            /// <summary>
            /// Holds one running flag per started device. An entry leaves the list once its flag
            /// reads false, and an empty list means the action is complete.
            /// </summary>
            List<SD.BooleanValue> m_isRunningVals = new List<SD.BooleanValue>();

            internal ActiveAction(GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemId actionId, DeviceInterface[] resolvedInterfaces)
            {
                m_actionId = actionId;
                m_resolvedInterfaces = resolvedInterfaces;
            }

            internal void Execute()
            {
                // Taken before any device starts, so CheckDone measures its one-minute grace
                // period from this moment.
                m_timeStart = AbsTime.Now;
                foreach (DeviceInterface iface in m_resolvedInterfaces)
                {
                    IHeatFlowGainCalibrationInterface temperatureCalibratedCalorimeterInterface = (IHeatFlowGainCalibrationInterface)iface;
                    // The flag is captured before the calibration starts. CheckDone later reads
                    // this same BooleanValue object through GetRaw.
                    SD.BooleanValue isRunningVal = (SD.BooleanValue)((SD.DataSet)iface.getValue("heatFlowGainCalibrationData")).getValue("running");
                    lock (this.m_miniSyncRoot)
                    {
                        this.m_isRunningVals.Add(isRunningVal);
                    }
                    // If a later interface fails its cast or its data lookup, the devices earlier
                    // in the loop have already been started.
                    temperatureCalibratedCalorimeterInterface.StartHeatFlowGainCalibration();
                }
            }

            /// <summary>
            /// Removes the calibrations that are no longer running.
            /// </summary>
            private void CheckDone()
            {
                TimeSpan delta = AbsTime.Now - m_timeStart;
                // Within the first minute nothing is removed, so a device that has not yet raised
                // its running flag is not taken as finished. For example, a poll 40 s after the
                // start reports not completed whenever the list is non-empty.
                if (delta < TimeSpan.FromMinutes(1))
                {
                    // give the system a chance to start calibration
                    return;
                }

                SD.BooleanValue[] isRunningVals;
                lock (this.m_miniSyncRoot)
                {
                    // Taking a snapshot lets the GetRaw reads run outside the lock.
                    isRunningVals = this.m_isRunningVals.ToArray();
                }
                for (int i = 0; i < isRunningVals.Length; i++)
                {
                    var isRunningVal = isRunningVals[i];
                    if (isRunningVal.GetRaw() == false)
                    {
                        lock (this.m_miniSyncRoot)
                        {
                            // Walking backwards lets RemoveAt run without skipping entries. Every
                            // entry that is the same object as the finished flag is removed,
                            // duplicates included.
                            for (int j = this.m_isRunningVals.Count - 1; j >= 0; j--)
                            {
                                if (this.m_isRunningVals[j] == isRunningVal)
                                {
                                    this.m_isRunningVals.RemoveAt(j);
                                }
                            }
                        }
                    }
                }
            }

            public bool IsCompleted
            {
                get
                {
                    this.CheckDone();
                    // With no resolved interfaces the list starts empty, so this is true at once,
                    // even inside the first minute.
                    return m_isRunningVals.Count == 0;
                }
            }

            public TimeSpan? EstimatedTimeLeft
            {
                get
                {
                    TimeSpan? estimatedTimeLeft = default(TimeSpan?);
                    foreach (DeviceInterface iface in m_resolvedInterfaces)
                    {
                        var temperatureCalibratedCalorimeterInterface = (IHeatFlowGainCalibrationInterface)iface;
                        TimeSpan? timeLeft = temperatureCalibratedCalorimeterInterface.GainCalibrationEstimatedTimeLeft;
                        // Keeps the largest non-null estimate. For example, 5 min, 12 min and null
                        // give 12 min, and all null gives null.
                        if (timeLeft.HasValue && ((!estimatedTimeLeft.HasValue || (timeLeft.Value > estimatedTimeLeft.Value))))
                        {
                            estimatedTimeLeft = timeLeft;
                        }
                    }
                    return estimatedTimeLeft;
                }
            }

            public string Status
            {
                get
                {
                    return null;
                }
            }
        }

    }
}
