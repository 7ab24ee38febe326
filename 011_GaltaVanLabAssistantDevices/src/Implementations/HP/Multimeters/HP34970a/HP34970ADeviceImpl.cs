/*
 * Adapts an HP 34970A server-side device to the HP34970Device interface. Most members forward to
 * the HP34970AServerDevice given to the constructor, which also supplies the HPData passed to the
 * base. Scan settings are applied by writing flags into the server's channel or public DataSets; a
 * DataSetException is passed to Unexpected.exception instead of propagating. The internal Report
 * methods let the server device raise the base class events through this object.
 */
using GaltaVan.Com.Socket;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters;
using GaltaVan.LabAssistant.Devices.Impl;
using GaltaVan.LabAssistant.Devices.Protocols.Scpi;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34970a
{
	public class HP34970ADeviceImpl : HP34970Device
	{
		private HP34970AServerDevice serverDevice;
		
		public HP34970ADeviceImpl(HP34970AServerDevice serverDevice)
            : base(serverDevice, serverDevice.HPData)
		{
			this.serverDevice = serverDevice;
		}

		protected HP34970AServerDevice ServerDevice
		{
			get
			{
				return serverDevice;
			}
		}

		/// <summary>
		/// Returns device-product-specific information.
		/// </summary>
		public override SerializableValue GetDeviceInformation()
		{
            DemandViewDevice();
            
            // The DataSet carries no values; only its heritage string identifies what kind of
            // information it is.
            DataSet data = new DataSet();
			data.Heritage = new Heritage("HP34970AInfo:MultimeterInfo:DeviceInfo");
			return(new SerializableValue(data, false));
		}
		
		public override CalibrationState CalibrationState
		{
			get
			{
				// Always reported as Known, whatever the server device's state.
				return CalibrationState.Known;
			}
		}

        public override Device[] GetContainerDevices()
        {
            return GaltaVan.LabAssistant.Server.Device.ServerSideDevice.GetContainerDevices(ServerDevice);
        }

        /// <summary>
        /// This and the other internal Report hooks let server-side code raise the events declared
        /// in the base class.
        /// </summary>
        internal void ReportNameChanged(string name, string shortName)
        {
            OnNameChanged(name, shortName);
        }

        public override DeviceLockState LockState
        {
            get
            {
                return serverDevice.LockState;
            }
        }
        
        internal void ReportLockStateChanged()
        {
            OnLockStateChanged(new DeviceLockStateEventArgs());
        }

        public override int NumChannels
        {
            get
            {
                return ServerDevice.NumChannels;
            }
        }

        protected override DataSet GetChannelData(int chIndex)
        {
            return ServerDevice.InternalGetChannelData(chIndex);
        }

        protected override int GetChannelId(int chIndex)
        {
            return ServerDevice.InternalGetChannelId(chIndex);
        }

        protected override int GetSlotModule(int slot)
        {
            return ServerDevice.GetSlotModule(slot);
        }

        public override ChannelFunction[] GetFunctions(int chIndex)
        {
            return ServerDevice.GetFunctions(chIndex);
        }

        private void ToggleScanToPause()
        {
            ServerDevice.PauseScan();
        }

        private void ResumeScan()
        {
            ServerDevice.ResumeScan();
        }

        /// <summary>
        /// Forwarded unchanged; unlike SetScanInclude and SetTrigTimer, it does not pause the scan
        /// first.
        /// </summary>
        public override void SetChannelFunction(int channel, string function, double range, double resolution)
        {
            ServerDevice.SetChannelFunction(channel, function, range, resolution);
        }

        public override void SetChannelDelay(int channel, double delay)
        {
        }

        public override void SetChannelScaling(int channel, double gain, double offset, string unit)
        {
            ServerDevice.SetChannelScaling(channel, gain, offset, unit);
        }

        public override void SetChannelScalingEnabled(int channel, bool enabled)
        {
            ServerDevice.SetChannelScalingEnabled(channel, enabled);
        }

        /// <summary>
        /// Pauses the scan, then sets the channel's "scan" flag. Nothing in this method resumes it,
        /// so the scan stays paused until RestartScan calls ResumeScan.
        /// </summary>
        public override void SetScanInclude(int channel, bool include)
        {
            ToggleScanToPause();
            try
            {
                DataSet chData = GetChannelData(channel);
                chData.setBoolean("scan", include);
            }
            catch (DataSetException e)
            {
                Unexpected.exception(e);
            }
        }

        /// <summary>
        /// Only updates "scanAlways" in the public data; the scan is not paused.
        /// </summary>
        public override void SetScanAlways(bool enable)
        {
            try
            {
                DataSet pub = ServerDevice.getPublicData();
                pub.setBoolean("scanAlways", enable);
            }
            catch (DataSetException e)
            {
                Unexpected.exception(e);
            }
        }

        /// <summary>
        /// Pausing comes first, then the value is stored under "trigTimer". As with SetScanInclude,
        /// RestartScan is the call in this class that resumes.
        /// </summary>
        public override void SetTrigTimer(double trigTimer)
        {
            try
            {
                ToggleScanToPause();
                DataSet pub = ServerDevice.getPublicData();
                pub.setFloat("trigTimer", trigTimer);
            }
            catch (DataSetException e)
            {
                Unexpected.exception(e);
            }
        }

        /// <summary>
        /// Resumes the scan through the server device, ending a pause left by SetScanInclude or
        /// SetTrigTimer.
        /// </summary>
        public override void RestartScan()
        {
            ResumeScan();
        }

        /// <summary>
        /// Returns the keys of the "histories" sub-DataSet of HPData; a DataSetException here is
        /// not caught.
        /// </summary>
        public override string[] GetHistoryKeys()
        {
            DataSet hDataSet = HPData.getDataSet("histories");
            string[] keys = hDataSet.getKeys();
            return keys;
        }

        internal void ReportHistorySetChanged()
        {
            OnHistorySetChanged();
        }
	}
}
