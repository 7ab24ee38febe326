/*
 * Wraps one Lund pump device as a syringe-definition and dispensing interface. Calls and syringe
 * values go straight to the device or its data set, and the injection history is read from the
 * same data set. Three event dispatchers re-raise the device's dispense started, ended and failed
 * events with this object as sender. Init hooks each dispatcher's handler-change notification, so
 * the device event is subscribed while the dispatcher has handlers and unsubscribed when it
 * empties. The device comes either from a constructor argument or from the device id kept as
 * recreation data.
 */
using System;
using GaltaVan.LabAssistant.Core;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
    public sealed class LundPumpInterface : DeviceInterface, IDefineSyringeInterface, IDispenseInterface
    {
        private LundPumpDevice device;
        /// <summary>
        /// Set in the static constructor to the inject and define-syringe capabilities, and shared
        /// by all instances and by GetCapabilities.
        /// </summary>
        private static readonly DeviceCapabilityCollection DefaultCapabilities;
        static LundPumpInterface()
        {
            DefaultCapabilities = new DeviceCapabilityCollection(
                new DeviceCapabilityId[] {
                    DeviceTypes.Pumps.PumpCapabilityIds.Inject,
                    DeviceTypes.Pumps.PumpCapabilityIds.DefineSyringe});
        }

        public LundPumpInterface(Security.ServerConnection connection, LundPumpDevice device) : base(connection)
        {
            this.device = device;
            Init();
        }
        /// <summary>
        /// Expects the StringValue device id written by GetRecreationDataImpl. An unknown id gives
        /// null and then a DeviceNotFoundException, while an id of another device type fails at the
        /// cast.
        /// </summary>
        public LundPumpInterface(Security.ServerConnection connection, DeviceManager deviceManager, Value recreationData) : base(connection)
        {
            string idDevice = ((StringValue)recreationData).Get();
            this.device = (LundPumpDevice)deviceManager.GetDeviceWithId(idDevice);
            if (this.device == null)
                throw new DeviceNotFoundException(idDevice);
            Init();
        }
        /// <summary>
        /// The dispatcher fields have initializers, which run before any constructor body, so the
        /// dispatchers already exist when these notifications are hooked.
        /// </summary>
        private void Init()
        {
            injectionStarted.HandlersChangedSynchronized += injectionStarted_HandlersChanged;
            injectionEnded.HandlersChangedSynchronized += injectionEnded_HandlersChanged;
            injectionFailed.HandlersChangedSynchronized += injectionFailed_HandlersChanged;
        }
        public override string getTypeIdentifier()
        {
            return "pump.lund";
        }
        public override string Name { get { return this.device.Name; } }
        public override Device[] getDevices()
        {
            Device[] res = new Device[1];
            res[0] = this.device;
            return res;
        }
        /// <summary>
        /// The device argument is ignored, so every pump gets the same capability set.
        /// </summary>
        internal static DeviceCapabilityCollection GetCapabilities(LundPumpDevice device)
        {
            return DefaultCapabilities;
        }

        public override DeviceCapabilityCollection Capabilities { get { return DefaultCapabilities; } }
        /// <summary>
        /// Another object of a different type gives false before the cast is reached, so the cast
        /// cannot fail.
        /// </summary>
        public override bool IsSameInterface(DeviceInterface other)
        {
            return other.GetType() == typeof(LundPumpInterface) && ((LundPumpInterface)other).device == device;
        }
        /// <summary>
        /// Serves the syringe volume and length from the persistent data set. Other names give
        /// null, and a DataSetException is reported and also gives null.
        /// </summary>
        public override Value getValue(string name)
        {
            try
            {
                if (name.Equals("syringeVolume"))
                    return device.GetValue("persistentData.publicData.syringeVolume");

                if (name.Equals("syringeLength"))
                    return device.GetValue("persistentData.publicData.syringeLength");
            }
            catch (DataSetException dse)
            {
                Unexpected.exception(dse);
            }
            return null;
        }

        /// <summary>
        /// Only the injections history is served, read from the device's data set; a
        /// DataSetException is swallowed and gives null.
        /// </summary>
        public override Value getHistory(string name)
        {
            try
            {
                if (name.Equals("injections"))
                    return device.GetValue("persistentData.publicData.injections");
            }
            catch (DataSetException)
            {
            }
            return null;
        }

        public override string getLocalizedHistoryName(string key)
        {
            if (key.Equals("injections"))
                return LabAssistantResources.GetDefaultString("injections");
            return null;
        }
        /// <summary>
        /// The injections history gets a fixed heritage string, and every other key gets null.
        /// </summary>
        public override string GetHistoryHeritage(string key)
        {
            if (key.Equals("injections"))
                return "InjectionVector:EventVector";
            return null;
        }
        public override string[] getInterestingHistories()
        {
            return new string[] { "injections" };
        }

        public override string[] getHistories()
        {
            return getInterestingHistories();
        }

        #region IDispenseInterface Members
        public void Dispense(double volume, double duration)
        {
            device.Dispense(volume, duration);
        }

        /// <summary>
        /// True only while the device's current action is Dispense.
        /// </summary>
        public bool IsDispensing
        {
            get
            {
                return device.GetCurrentAction() == LundPumpAction.Dispense;
            }
        }

        public double CalculateExactDispenseVolume(double volume)
        {
            return device.CalculateExactDispenseVolume(volume);
        }

        /// <summary>
        /// Returns true because both exact calculations are handed to the device.
        /// </summary>
        public bool CanCalculateExactDispenseVolume()
        {
            return true;
        }

        public double CalculateExactDispenseDuration(double volume, double duration)
        {
            return device.CalculateExactDispenseDuration(volume, duration);
        }

        public bool CanCalculateExactDispenseDuration()
        {
            return true;
        }

        #endregion

        #region IDefineSyringeInterface Members

        public void setSyringeVolume(double volume)
        {
            device.SetSyringeVolume(volume);
        }

        /// <summary>
        /// The stored value is cast to FloatValue. On a DataSetException the error is reported and
        /// 0 is returned.
        /// </summary>
        public double getSyringeVolume()
        {
            try
            {
                FloatValue v = (FloatValue)device.GetValue("persistentData.publicData.syringeVolume");
                return v.GetRaw();
            }
            catch (DataSetException de)
            {
                Unexpected.exception(de);
            }
            return 0;
        }

        public void setSyringeLength(double length)
        {
            device.SetSyringeLength(length);
        }

        public double getSyringeLength()
        {
            try
            {
                FloatValue v = (FloatValue)device.GetValue("persistentData.publicData.syringeLength");
                return v.GetRaw();
            }
            catch (DataSetException de)
            {
                Unexpected.exception(de);
            }
            return 0;
        }

        #endregion

        #region RecreationData
        protected override Value GetRecreationDataImpl()
        {
            return new StringValue(device.IdDevice);
        }
        #endregion

        /// <summary>
        /// Each dispatcher holds the subscribers exposed through the matching public collection
        /// property; changes to those collections raise the notifications hooked in Init.
        /// </summary>
        private TimedPumpVolumeEventDispatcher injectionStarted = new TimedPumpVolumeEventDispatcher();
        private TimedPumpVolumeEventDispatcher injectionEnded = new TimedPumpVolumeEventDispatcher();
        private AbsTimeEventDispatcher injectionFailed = new AbsTimeEventDispatcher();

        public TimedPumpVolumeEventHandlerCollection InjectionStarted { get { return injectionStarted.Collection; } }
        public TimedPumpVolumeEventHandlerCollection InjectionEnded { get { return injectionEnded.Collection; } }
        public AbsTimeEventHandlerCollection InjectionFailed { get { return injectionFailed.Collection; } }

        /// <summary>
        /// Runs after any change to the started subscribers. An empty dispatcher detaches the
        /// device handler; otherwise the handler is added, so the add runs on every change while
        /// subscribers remain. The removal uses a new delegate, which equals the added one because
        /// it names the same method on this instance.
        /// </summary>
        private void injectionStarted_HandlersChanged(object sender, EventArgs e)
        {
            if (injectionStarted.IsEmpty)
                device.DispenseStarted.Remove(new TimedPumpVolumeEventHandler(device_DispenseStarted));
            else
                device.DispenseStarted.Add(new TimedPumpVolumeEventHandler(device_DispenseStarted));
        }
        private void injectionEnded_HandlersChanged(object sender, EventArgs e)
        {
            if (injectionEnded.IsEmpty)
                device.DispenseEnded.Remove(new TimedPumpVolumeEventHandler(device_DispenseEnded));
            else
                device.DispenseEnded.Add(new TimedPumpVolumeEventHandler(device_DispenseEnded));
        }
        private void injectionFailed_HandlersChanged(object sender, EventArgs e)
        {
            if (injectionFailed.IsEmpty)
                device.DispenseFailed.Remove(new EventHandler<AbsTimeEventArgs>(device_DispenseFailed));
            else
                device.DispenseFailed.Add(new EventHandler<AbsTimeEventArgs>(device_DispenseFailed));
        }

        /// <summary>
        /// Forwards the device's event arguments unchanged, but with this interface as sender.
        /// </summary>
        private void device_DispenseStarted(object sender, TimedPumpVolumeEventArgs e)
        {
            injectionStarted.Invoke(this, e);
        }
        private void device_DispenseEnded(object sender, TimedPumpVolumeEventArgs e)
        {
            injectionEnded.Invoke(this, e);
        }
        private void device_DispenseFailed(object sender, AbsTimeEventArgs e)
        {
            injectionFailed.Invoke(this, e);
        }
    }
}
