/*
 * Client-side device object for an HP 34401A that owns no state beyond its server-side
 * counterpart. Channel data is read straight from the server device. Each channel or scan setter
 * forwards its arguments unchanged to the RPC object returned by the server device's
 * getChannelControllerRPC(). The base class gets the server device and its HPData, so both sides
 * see the same data object.
 */
using System;

using GaltaVan.DataSets;

using GaltaVan.Diagnostics;
using GaltaVan.Com.Socket;

using GaltaVan.LabAssistant.Devices.Com;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters;
using GaltaVan.LabAssistant.Devices.Protocols.Scpi;

using GaltaVan.LabAssistant.Server.Device;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34401a {
    /// <summary>
    /// Device-side view of a 34401A that reads channel data through its server device; the channel
    /// setters go to the meter through the server device's channel controller.
    /// </summary>
    public class HP34401ADeviceImpl : HP34401Device {
		private HP34401AServerDevice serverDevice;

        /// <summary>
        /// Passes serverDevice.HPData to the base before the field is assigned, so serverDevice
        /// must not be null or the base call throws.
        /// </summary>
        public HP34401ADeviceImpl(HP34401AServerDevice serverDevice)
            : base(serverDevice, serverDevice.HPData) {
            this.serverDevice = serverDevice;
		}

        protected HP34401AServerDevice ServerDevice {
            get { return serverDevice; }
        }

        #region IServerDeviceBase Members

        public override Device[] GetContainerDevices()
        {
            // Container lookup is delegated to ServerSideDevice with this device's server
            // counterpart as the key.
            return ServerSideDevice.GetContainerDevices(ServerDevice);
        }

        #endregion
        #region IDevice Members
        /// <summary>
        /// Lets code in the same assembly raise the base NameChanged notification, which is
        /// protected.
        /// </summary>
        internal void ReportNameChanged(string name, string shortName) {
            OnNameChanged(name, shortName);
        }
		#endregion
        #region ChannelController Members
        /// <summary>
        /// Returns the server device's own DataSet for the channel, so reads see whatever the
        /// channel server last stored there.
        /// </summary>
        protected override DataSet GetChannelData(int chIndex)
        {
            return ServerDevice.InternalGetChannelData(chIndex);
        }

        public override void SetChannelFunction(int channel, String function, double range, double resolution)
        {
            // Each setter fetches the controller again on every call instead of caching it.
            ServerDevice.getChannelControllerRPC().setChannelFunction(channel, function, range, resolution);
        }

        public override void SetChannelDelay(int channel, double delay)
        {
            ServerDevice.getChannelControllerRPC().setChannelDelay(channel, delay);
        }

        public override void SetChannelScaling(int channel, double gain, double offset, String unit)
        {
            ServerDevice.getChannelControllerRPC().setChannelScaling(channel, gain, offset, unit);
        }

        public override void SetChannelScalingEnabled(int channel, bool enabled)
        {
            ServerDevice.getChannelControllerRPC().setChannelScalingEnabled(channel, enabled);
        }

        public override void SetScanInclude(int channel, bool include)
        {
            ServerDevice.getChannelControllerRPC().setScanInclude(channel, include);
        }

        public override void SetScanAlways(Boolean enable)
        {
            ServerDevice.getChannelControllerRPC().setScanAlways(enable);
        }

        public override void SetTrigTimer(Double trigTimer)
        {
            ServerDevice.getChannelControllerRPC().setTrigTimer(trigTimer);
        }

        public override void RestartScan()
        {
            ServerDevice.getChannelControllerRPC().restartScan();
        }
        #endregion
    }
}
