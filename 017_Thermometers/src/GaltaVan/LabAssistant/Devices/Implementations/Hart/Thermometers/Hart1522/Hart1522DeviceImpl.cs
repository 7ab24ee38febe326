/*
 * Client-side device object for a Hart 1522 that wraps a Hart1522ServerDevice, built from that
 * device and its Data set. It hands current-temperature reads and window averages to the server
 * device and reports a fixed ideal-instrument calibration state. It also builds an info data set
 * with the device id and the acoId as a GUID string.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Hart.Thermometers.Hart1522
{
	/// <summary>
	/// Object-based interface to a Hart 1522 serverside device.
	/// </summary>
	public class Hart1522DeviceImpl : Hart1522Device
	{
		private Hart1522ServerDevice serverDevice;

		/// <summary>
		/// Internal, so it is created from within this assembly, as the server device's constructor
		/// does once its Data exists.
		/// </summary>
		internal Hart1522DeviceImpl(Hart1522ServerDevice serverDevice)
			: base(serverDevice, serverDevice.Data)
		{
			this.serverDevice = serverDevice;
		}

		protected Hart1522ServerDevice ServerDevice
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

			info.Heritage = new Heritage("Hart1522Info:DeviceInfo");
			info.setString("idDevice", "Device id", this.IdDevice);
			Security.AcoId acoId = this.GetDeviceAcoId(null);

			info.setString("acoId", acoId.ToGuid().ToString());

			return new SerializableValue(info, false);
		}

		#region Implementation of Hart1522Device

		/// <summary>
		/// Constant: this class applies no calibration correction.
		/// </summary>
		public override CalibrationState CalibrationState
		{
			get { return CalibrationState.IdealInstrument; }
		}

		#endregion Implementation of Hart1522Device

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
