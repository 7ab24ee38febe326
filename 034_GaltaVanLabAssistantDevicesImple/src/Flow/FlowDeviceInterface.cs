/*
 * Adapts one FlowDevice to the humidity-scan, target-RH and total-flow interfaces by forwarding
 * calls to the device and re-raising its events with this object as sender. The device is either
 * passed in directly or looked up by the id string that GetRecreationDataImpl stores, so a saved
 * interface can be rebuilt. Each public event keeps its own private delegate field, and every add
 * or remove calls UpdateActive. UpdateActive attaches the five device handlers when the first
 * subscriber arrives and detaches them once all subscribers are gone. Ramp status from the device
 * is turned into ScanData with absolute start and end times.
 */
using System;
using GaltaVan.LabAssistant.Core;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;
using System.Collections.Generic;
using GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow
{
    public abstract class FlowDeviceInterface : DeviceInterface, IScanRHInterface, ISetTargetRHInterface, IReadTargetRHInterface, ISetTotalFlowInterface
    {
        /// <summary>
        /// The wrapped device is set once in a constructor and used by every member, so all calls
        /// and events go to this single device.
        /// </summary>
        private FlowDevice device;

        public FlowDeviceInterface(Security.ServerConnection connection, FlowDevice device)
            : base(connection)
        {
            this.device = device;
            Init();
        }
        /// <summary>
        /// Rebuilds an interface from saved recreation data, which must be the StringValue device
        /// id that GetRecreationDataImpl returns. An unknown id gives null, which the cast passes
        /// through, so the check below raises DeviceNotFoundException. An id of a device that is
        /// not a FlowDevice fails at the cast instead.
        /// </summary>
        public FlowDeviceInterface(Security.ServerConnection connection, DeviceManager deviceManager, Value recreationData)
            : base(connection)
        {
            string idDevice = ((StringValue)recreationData).Get();
            this.device = (FlowDevice)deviceManager.GetDeviceWithId(idDevice);
            if (this.device == null)
                throw new DeviceNotFoundException(idDevice);
            Init();
        }
        private void Init()
        {
        }

        protected FlowDevice Device { get { return device; } }


        #region Event Handler Management

        /// <summary>
        /// True while the device handlers are attached; it is read and written only inside
        /// UpdateActive's lock, so each attach and each detach happens once per transition.
        /// </summary>
        private bool isListening = false;
        private void device_TargetSet(object sender, SingleDataEventArgs e)
        {
            // Copying the delegate field to a local before the null check means a subscriber
            // removed on another thread between the check and the call cannot cause a null
            // invocation.
            RHSetEventHandler tRHS = TargetRHSetImpl;
            if (tRHS != null)
            {
                tRHS(this, new RHSetEventArgs(e.Data, e.Time));
            }
        }
        private void device_TargetReached(object sender, SingleDataEventArgs e)
        {
            RHSetEventHandler tRHS = TargetRHReachedImpl;
            if (tRHS != null)
            {
                tRHS(this, new RHSetEventArgs(e.Data, e.Time));
            }
        }
        private void device_RampStarted(object sender, RampEventArgs e)
        {
            // A null ramp status gives null scan data, which is passed on unchanged in the event
            // arguments.
            ScanData rampData = RampStatusToScanData(e.RampStatus);

            ScanEventHandler ssI = ScanStartedImpl;

            if (ssI != null)
                ssI(this, new ScanEventArgs(rampData));
        }
        private void device_RampEnded(object sender, RampEventArgs e)
        {
            ScanData rampData = RampStatusToScanData(e.RampStatus);
            ScanEventHandler seI = ScanEndedImpl;

            if (seI != null)
                seI(this, new ScanEventArgs(rampData));
        }
        private void device_RampAborted(object sender, EventArgs e)
        {
            EventHandler saI = ScanAbortedImpl;
            if (saI != null)
                saI(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reports whether any of the five public events has at least one subscriber, which decides
        /// whether the device handlers must be attached.
        /// </summary>
        private bool ShouldBeActive()
        {
            if (TargetRHSetImpl != null)
                return true;
            if (TargetRHReachedImpl != null)
                return true;
            if (ScanStartedImpl != null)
                return true;
            if (ScanEndedImpl != null)
                return true;
            if (ScanAbortedImpl != null)
                return true;
            return false;
        }
        /// <summary>
        /// Only a change between no subscribers and some subscribers touches the device. Going
        /// active attaches all five handlers and registers with ServerSponsoredMbrObject, and going
        /// idle undoes both, so adding a second handler or removing one of several does nothing
        /// here. The removal builds new delegates, which compare equal to the added ones because
        /// they name the same method on the same instance.
        /// </summary>
        private void UpdateActive()
        {
            lock (this)
            {
                bool sba = ShouldBeActive();
                if (sba != isListening)
                {
                    if (sba)
                    {
                        device.TargetReached.Add(new EventHandler<SingleDataEventArgs>(device_TargetReached));
                        device.TargetSet.Add(new EventHandler<SingleDataEventArgs>(device_TargetSet));
                        device.RampStarted.Add(new EventHandler<RampEventArgs>(device_RampStarted));
                        device.RampEnded.Add(new EventHandler<RampEventArgs>(device_RampEnded));
                        device.RampAborted.Add(new EventHandler(device_RampAborted));
                        ServerSponsoredMbrObject.AddSponsorTo(this);
                    }
                    else
                    {
                        device.TargetReached.Remove(new EventHandler<SingleDataEventArgs>(device_TargetReached));
                        device.TargetSet.Remove(new EventHandler<SingleDataEventArgs>(device_TargetSet));
                        device.RampStarted.Remove(new EventHandler<RampEventArgs>(device_RampStarted));
                        device.RampEnded.Remove(new EventHandler<RampEventArgs>(device_RampEnded));
                        device.RampAborted.Remove(new EventHandler(device_RampAborted));
                        ServerSponsoredMbrObject.RemoveSponsorFrom(this);
                    }

                    // Recorded after the attach or detach, so the next call compares against the
                    // actual subscription state.
                    isListening = sba;
                }
            }
        }
        #endregion

        public override string Name
        {
            get
            {
                return device.Name;
            }
        }
        protected override Value GetRecreationDataImpl()
        {
            return new StringValue(device.IdDevice);
        }

        public override Device[] getDevices()
        {
            return new Device[] { device };
        }

        /// <summary>
        /// Internal and static so the factory can test requested capabilities before any interface
        /// exists; Capabilities returns this same collection for every instance.
        /// </summary>
        internal static readonly DeviceCapabilityCollection DefaultCapabilities = new DeviceCapabilityCollection(
                    new DeviceCapabilityId[] {
                        FlowControllerCapabilityIds.ReadTargetRH,
                        FlowControllerCapabilityIds.SetTargetRH,
                        FlowControllerCapabilityIds.ScanRH,
                        FlowControllerCapabilityIds.ReadCurrentRh,
                        FlowControllerCapabilityIds.DefineTotalFlow});
        public override DeviceCapabilityCollection Capabilities
        {
            get
            {
                return DefaultCapabilities;
            }
        }
        /// <summary>
        /// Uses an is test, so any FlowDeviceInterface subtype wrapping the same device counts as
        /// the same interface.
        /// </summary>
        public override bool IsSameInterface(DeviceInterface other)
        {
            return (other is FlowDeviceInterface) && ((FlowDeviceInterface)other).device == device;
        }

        /// <summary>
        /// Only two names are served, each mapped to a path in the device's data set. Any other
        /// name returns null, and a DataSetException is reported through Unexpected.exception
        /// before null is returned.
        /// </summary>
        public override Value getValue(string name)
        {
            try
            {
                if (name.Equals("currentRH"))
                    return device.GetValue("volatileData.publicData.currentRH");
                if (name.Equals("totalFlow"))
                    return device.GetValue("persistentData.publicData.totalMassFlow");
            }
            catch (DataSetException dse)
            {
                Unexpected.exception(dse);
            }
            return null;
        }

        /// <summary>
        /// The name is passed to the device as is; a DataSetException is swallowed without being
        /// reported and gives null.
        /// </summary>
        public override Value getHistory(string name)
        {
            try
            {
                return device.GetHistory(name);
            }
            catch (DataSetException)
            {
            }
            return null;
        }

        public override string getLocalizedHistoryName(string key)
        {
            try
            {
                return device.GetHistoryLocalizedName(key);
            }
            catch (DataSetException)
            {
            }
            return null;
        }
        public override string GetHistoryHeritage(string key)
        {
            return null;
        }
        public override string[] getInterestingHistories()
        {
            return new string[] { "rh" };
        }

        /// <summary>
        /// Returns a fresh array with the same entries as getInterestingHistories, which is the
        /// single rh history.
        /// </summary>
        public override string[] getHistories()
        {
            string[] ih = getInterestingHistories();
            List<string> lih = new List<string>();
            lih.AddRange(ih);
            return lih.ToArray();
        }

        #region ISetTargetRHInterface Members

        public double GetTargetRH()
        {
            return this.device.TargetRH;
        }

        public void SetTargetRH(double rh)
        {
            this.device.SetRH(rh);
        }

        /// <summary>
        /// Gives the remaining seconds of the active ramp, or 0 when the device reports no ramp
        /// status.
        /// </summary>
        public double ApproximateDurationUntilTargetRHReached()
        {
            RampStatus ss = device.GetRampStatus();
            if (ss == null)
                return 0;
            return ss.RemainingDuration;
        }

        /// <summary>
        /// The RH range is fixed at 0 to 100 for every device instead of being read from it.
        /// </summary>
        public double MaxRH { get { return 100; } }

        public double MinRH { get { return 0; } }

        #region Event Dispatchers

        private RHSetEventHandler TargetRHSetImpl;
        public event RHSetEventHandler TargetRHSet
        {
            add
            {
                TargetRHSetImpl += value;
                UpdateActive();
            }
            remove
            {
                TargetRHSetImpl -= value;
                UpdateActive();
            }
        }

        private RHSetEventHandler TargetRHReachedImpl;

        public event RHSetEventHandler TargetRHReached
        {
            add
            {
                TargetRHReachedImpl += value;
                UpdateActive();
            }
            remove
            {
                TargetRHReachedImpl -= value;
                UpdateActive();
            }
        }
        #endregion

        #endregion

        #region IScanRHInterface Members
        public void StopRHRamp()
        {
            device.StopRHRamp();
        }

        /// <summary>
        /// The ramp starts from the device's target set point, not from a measured RH value.
        /// </summary>
        public void ScanToRH(double targetRH, double duration)
        {
            double currentMix = GetTargetRH();
            device.StartRHRamp(currentMix, targetRH, duration);
        }

        /// <summary>
        /// Restarts a scan that began at timeStartScan from the point a linear ramp would have
        /// reached by now. For example, a scan started 30 s ago with duration 100 from 20 to 80
        /// gives remainingDuration -30 + 100 = 70 and startMixture2 = 20 + 60 * 30 / 100 = 38, so
        /// the device ramps from 38 to 80 over 70 s.
        /// </summary>
        public void ResumeRHScan(AbsTime timeStartScan, double startMixture, double endMixture, double duration)
        {
            AbsTime now = AbsTime.Now;
            double remainingDuration = (timeStartScan - now).TotalSeconds + duration;
            // A scan whose full duration has already passed is clamped to zero remaining time,
            // which makes startMixture2 equal to endMixture.
            if (remainingDuration < 0)
                remainingDuration = 0;
            double startMixture2 = startMixture + ((endMixture - startMixture) * (duration - remainingDuration) / duration);

            device.StartRHRamp(startMixture2, endMixture, remainingDuration);
        }

        /// <summary>
        /// Returns a fixed 1.0 for any pair of RH values.
        /// </summary>
        public double ApproximateShortestScanDuration(double startRH, double endRH)
        {
            return 1.0;
        }

        private ScanData RampStatusToScanData(RampStatus status)
        {
            if (status == null)
                return null;
            // Adds the remaining time to now to get the end time, then subtracts the whole duration
            // to get the start.
            AbsTime timeEnd = AbsTime.Now + TimeSpan.FromSeconds(status.RemainingDuration);
            // For example, RemainingDuration 40 and Duration 100 give an end 40 s from now and a
            // start 60 s ago.
            AbsTime timeStart = timeEnd - TimeSpan.FromSeconds(status.Duration);
            ScanData scanData = new ScanData(status.Start, status.End, timeStart, timeEnd);
            return scanData;
        }

        public ScanData CurrentScan
        {
            get 
            {
                // Each read asks the device again, so the times are recomputed against the current
                // clock.
                RampStatus status = device.GetRampStatus();
                return RampStatusToScanData(status);
            }
        }

        #region Event Management
        private ScanEventHandler ScanStartedImpl;
        /// <summary>
        /// As with the other public events, the backing delegate is changed first, and UpdateActive
        /// then decides whether the device subscription must change.
        /// </summary>
        public event ScanEventHandler ScanStarted
        {
            add 
            {
                ScanStartedImpl += value;
                UpdateActive(); 
            }
            remove 
            {
                ScanStartedImpl -= value;
                UpdateActive(); 
            }
        }

        private ScanEventHandler ScanEndedImpl;
        public event ScanEventHandler ScanEnded
        {
            add 
            {
                ScanEndedImpl += value;
                UpdateActive();
            }
            remove 
            {
                ScanEndedImpl -= value;
                UpdateActive();
            }
        }
        private EventHandler ScanAbortedImpl;
        public event EventHandler ScanAborted
        {
            add 
            {
                ScanAbortedImpl += value;
                UpdateActive();
            }
            remove 
            {
                ScanAbortedImpl -= value;
                UpdateActive();
            }
        }
        #endregion
        #endregion

        #region ISetTotalFlowInterface Members

        /// <summary>
        /// Reads and writes go straight to the device's total mass flow, with no check against
        /// MinTotalFlow or MaxTotalFlow here.
        /// </summary>
        public double TotalFlow
        {
            get
            {
                return device.TotalMassflow;
            }
            set
            {
                device.TotalMassflow = value;
            }
        }

        public double MaxTotalFlow
        {
            get { return device.MaxTotalFlow; }
        }

        /// <summary>
        /// The lower bound is fixed at 0, while the upper bound comes from the device.
        /// </summary>
        public double MinTotalFlow
        {
            get { return 0; }
        }

        #endregion
    }
}
