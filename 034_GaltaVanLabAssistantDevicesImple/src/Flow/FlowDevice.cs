/*
 * Defines an abstract base for served accessory devices that control gas flow and RH. The base
 * reads and writes values in a DataSet that is passed in at construction. The constructor caches
 * the setRH value, so TargetRH reads it directly after a view check, while writes go through the
 * abstract SetRH. Subclasses supply ramp control, mass flow and the destination device. They raise
 * ramp and target notifications through protected dispatchers, which the public collection
 * properties expose for subscribing. A static helper scans a device's server for the flow devices
 * aimed at it, and RampStatus and the event argument classes carry the values those notifications
 * report.
 */
using System;
using System.Collections.Generic;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow
{
    public abstract class FlowDevice : ServedDevice
    {
        /// <summary>
        /// Every path lookup in this class, including the histories subtree behind PublicData and
        /// GetHistory, is resolved against this one DataSet.
        /// </summary>
        private DataSet flowData;
        private FloatValue setRHValue;

        private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(FlowDevice));

        protected FlowDevice(IServerDeviceBase serverDevice, DataSet flowData ) : base( serverDevice )
        {
            this.flowData = flowData;
            // The cast requires the value at this path to exist and to be a FloatValue when the
            // object is built, or construction fails. Caching it lets TargetRH skip a path lookup
            // on every read.
            setRHValue = (FloatValue)flowData.getValue("persistentData.publicData.setRH");
        }

        protected DataSet FlowData
        {
            get { return flowData; }
        }

        protected override DataSet PublicData
        {
            // Only the "histories" subtree is exposed as public data, which is the same subtree
            // that GetHistory and GetHistoryLocalizedName prefix their paths with.
            get { return FlowData.getDataSet("histories"); }
        }

        public override DeviceCategory Category
        {
            get { return DeviceCategory.Accessory; }
        }

        public double TargetRH
        {
            get
            {
                // The view demand runs before the raw value is read, so the cached value is
                // returned only once that call has returned.
                this.DemandViewDevice();
                return setRHValue.GetRaw();
            }
            set
            {
                // The setter never writes setRHValue itself, so the getter reflects a new value
                // only if the subclass's SetRH updates that DataSet entry.
                SetRH(value);
            }
        }

        /// <summary>Initate a RH ramp.</summary>
        /// <param name="start">The RH to start from.</param>
        /// <param name="end">The RH to end at.</param>
        /// <param name="duration">The duration of the ramp.</param>
        public void StartRHRamp( double start, double end, double duration )
        {
            // This entry point always starts a linear ramp; a stepwise ramp must be started
            // through StartStepwiseRHRamp with an explicit step count.
            StartLinearRHRamp(start, end, duration);
        }

        public EventHandlerCollection<RampEventArgs> RampStarted
        {
            get { return rampStarted.Collection; }
        }

        public EventHandlerCollection<RampEventArgs> RampEnded
        {
            get { return rampEnded.Collection; }
        }

        public EventHandlerCollection RampAborted
        {
            get { return rampAborted.Collection; }

        }

        public EventHandlerCollection<SingleDataEventArgs> TargetSet
        {
            get { return targetSet.Collection; }
        }

        public EventHandlerCollection<SingleDataEventArgs> TargetReached
        {
            get { return targetReached.Collection; }
        }

        /// <summary>
        /// The dispatchers are protected so that only subclasses can raise events, while outside
        /// callers reach just the handler collections through the public properties.
        /// </summary>
        protected EventDispatcher<RampEventArgs> rampStarted = new EventDispatcher<RampEventArgs>();
        protected EventDispatcher<RampEventArgs> rampEnded = new EventDispatcher<RampEventArgs>();
        protected EventDispatcher rampAborted = new EventDispatcher();

        protected EventDispatcher<SingleDataEventArgs> targetSet = new EventDispatcher<SingleDataEventArgs>();
        protected EventDispatcher<SingleDataEventArgs> targetReached = new EventDispatcher<SingleDataEventArgs>();

        public abstract Device DestinationDevice
        {
            get;
            set;
        }

        public double MaxTotalFlow
        {
            get
            {
                return FlowData.getRawFloat("persistentData.publicData.normMassFlow");
            }
            set
            {
                // Zero and negative values are rejected before anything is written; for example, 0
                // throws ArgumentException and the stored flow is left unchanged.
                if (value <= 0) throw new ArgumentException("Total flow must be positive");
                // The getter reads the same path, so a later read returns this value as the
                // DataSet stores it.
                FlowData.setFloat("persistentData.publicData.normMassFlow", (DoubleEx)value);
            }
        }

        public abstract bool IsVaporPressureAware
        {
            get;
        }

        public abstract bool UseRHCorrection
        {
            get;
            set;
        }

        public abstract double TotalMassflow
        {
            get;
            set;
        }

        public abstract void SetRH(double rh);

        public abstract void StartLinearRHRamp(double start, double end, double duration);

        public abstract void StartStepwiseRHRamp(double start, double end, double duration, int nSteps);

        public abstract void StopRHRamp();

        public abstract RampStatus GetRampStatus();

        public bool HasValue(string path)
        {
            return FlowData.exists(path);
        }

        public Value GetValue(string path)
        {
            return FlowData.getValue(path);
        }

        public Value GetHistory(string path)
        {
            // Paths are relative to the histories subtree; for example, "temp" is looked up as
            // "histories.temp".
            return FlowData.getValue("histories." + path);
        }

        public string GetHistoryLocalizedName(string path)
        {
            return FlowData.getLocalizedName("histories." + path);
        }

        /// <summary>
        /// Lists every device known to the destination's server and keeps the FlowDevice instances
        /// whose DestinationDevice compares equal (==) to the given device.
        /// </summary>
        public static FlowDevice[] GetFlowControllers(Device destinationDevice)
        {
            try
            {
                ServerConnectionInfo server = destinationDevice.Server;
                DeviceManager devManager = DeviceManager.GetDeviceManager(server);
                Device[] devices = devManager.GetDevices();
                List<FlowDevice> devList = new List<FlowDevice>();
                foreach (Device dev in devices)
                {
                    FlowDevice flowDev = dev as FlowDevice;
                    if (flowDev != null && flowDev.DestinationDevice == destinationDevice)
                    {
                        devList.Add(flowDev);
                    }
                }

                return devList.ToArray();
            }
            catch (Exception ex)
            {
                // Any failure is logged at debug level and swallowed, including a null
                // destinationDevice failing at .Server, so callers get an empty array instead of
                // an exception.
                dbgLogger.Debug("Failed to get associated flow controllers", ex);
            }

            return new FlowDevice[0];
        }
    }

    /// <summary>
    /// A snapshot of one ramp's parameters and progress; every field is set only in the constructor
    /// and exposed read-only.
    /// </summary>
    [Serializable()]
    public class RampStatus
    {
        private double start;
        private double end;
        private double duration;
        private bool stepwise;
        private int nSteps;
        private int nPerformedSteps;
        private double remainingDuration;

        public RampStatus( double start, double end, double duration, bool stepwise, int nSteps, int nPerformedSteps, double remainingDuration )
        {
            this.start = start;
            this.end = end;
            this.duration = duration;
            this.stepwise = stepwise;
            this.nSteps = nSteps;
            this.nPerformedSteps = nPerformedSteps;
            this.remainingDuration = remainingDuration;
        }

        public double Start
        {
            get { return start; }
        }

        public double End
        {
            get { return end; }
        }

        public double Duration
        {
            get { return duration; }
        }

        public bool Stepwise
        {
            get { return stepwise; }
        }

        public int NumSteps
        {
            get { return nSteps; }
        }

        public int NumPerformedSteps
        {
            get { return nPerformedSteps; }
        }

        public double RemainingDuration
        {
            get { return remainingDuration; }
        }

    }

    [Serializable()]
    public class RampEventArgs : EventArgs
    {
        private RampStatus rampStatus;

        public RampEventArgs( RampStatus rampStatus )
        {
            this.rampStatus = rampStatus;
        }

        public RampStatus RampStatus
        {
            get { return rampStatus; }
        }

    }

    [Serializable()]
    public class DoubleEventArgs : EventArgs
    {
        private double val;

        public DoubleEventArgs( double val )
        {
            this.val = val;
        }

        public double Value
        {
            get { return val; }
        }
    }
}
