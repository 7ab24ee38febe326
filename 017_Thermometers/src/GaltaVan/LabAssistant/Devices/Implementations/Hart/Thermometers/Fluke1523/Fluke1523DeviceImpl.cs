/*
 * Client-side device object for a Fluke 1523 that wraps a Fluke1523ServerDevice. It is built from
 * the server device and that device's Data set. It hands temperature reads and window averages
 * straight to the server device and always reports an ideal-instrument calibration state. It also
 * builds a small info data set holding the device id and the acoId as a GUID string.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Hart.Thermometers.Fluke1523
{
	/// <summary>
	/// Object-based interface to a Fluke 1523 serverside device.
	/// </summary>
	public class Fluke1523DeviceImpl : Fluke1523Device
	{
		private Fluke1523ServerDevice serverDevice;

		/// <summary>
		/// Internal, so only code in this assembly, such as the server device's constructor, can
		/// create it. The base class receives both the server device and its data set.
		/// </summary>
		internal Fluke1523DeviceImpl(Fluke1523ServerDevice serverDevice)
			: base(serverDevice, serverDevice.Data)
		{
			this.serverDevice = serverDevice;
		}

		protected Fluke1523ServerDevice ServerDevice
		{
			get
			{
				return this.serverDevice;
			}
		}

		public override Device[] GetContainerDevices()
		{
			return ServerSideDevice.GetContainerDevices(this.ServerDevice);
		}

		public override SerializableValue GetDeviceInformation()
		{
			DataSet info = new DataSet();

			info.Heritage = new Heritage("Fluke1523Info:DeviceInfo");
			info.setString("idDevice", "Device id", this.IdDevice);
			Security.AcoId acoId = this.GetDeviceAcoId(null);

			info.setString("acoId", acoId.ToGuid().ToString());

			return new SerializableValue(info, false);
		}

		#region Implementation of Fluke1523Device

		/// <summary>
		/// Fixed value: no calibration correction is applied by this class.
		/// </summary>
		public override CalibrationState CalibrationState
		{
			get { return CalibrationState.IdealInstrument; }
		}

		#endregion Implementation of Fluke1523Device

		public override double ReadCurrentTemperature()
		{
			return this.ServerDevice.ReadCurrentTemperature();
		}

		public override DoubleEx GetAverageTemperature(double windowWidth)
		{
			return this.ServerDevice.GetAverageTemperature(windowWidth);
		}

	}
}
