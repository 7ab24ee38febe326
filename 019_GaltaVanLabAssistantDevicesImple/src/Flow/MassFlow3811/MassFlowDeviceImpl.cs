/*
 * Exposes a mass-flow control unit to clients, adding flow-switch and mass-flow modes, a
 * flow-switch interval and heating targets to the flow behaviour it inherits. Each setter first
 * demands change-settings permission outside its try block, so a permission failure propagates
 * directly. It then writes the value into the FlowData data set and pushes it to hardware, through
 * the server device or the unit, and passes the outcome to ActionSuccess or ActionFailure. Getters
 * demand view permission and read back from FlowData rather than querying the unit.
 */
using System;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811
{
	/// <summary>
	/// Implementation of a MassFlowDevice
	/// </summary>
	internal class MassFlowDeviceImpl : FlowDeviceImpl, IMassFlowDevice, IFlowSwitchDevice, IHeatedDevice
	{
		/// <summary>
		/// These hold the same server device and unit as the base class but with the mass-flow
		/// types, so members here can reach mass-flow-only operations.
		/// </summary>
		MassFlowServerDevice serverDevice;
		IMassFlowUnit unit;
	
		/// <summary>
		///  Creates a new instance
		/// </summary>
		internal MassFlowDeviceImpl(MassFlowServerDevice serverDevice) : base(serverDevice)
		{
			this.serverDevice = serverDevice;
			// The cast throws InvalidCastException during construction if the server device's unit
			// does not implement IMassFlowUnit.
			this.unit = (IMassFlowUnit) serverDevice.unit;
		}
	
		MassFlowServerDevice ServerDevice
		{
			get { return serverDevice; }
		}
	
		/// <summary>
		///  Type name of the device
		/// </summary>
		public override string IdDeviceType
		{
			get { return "FlowControl3811"; }
		}
	
		/// <summary>
		///  Gets the device description
		/// </summary>
		public override SerializableValue GetDeviceInformation()
		{
			DataSet info = new DataSet();
			info.Heritage = new Heritage("MassFlowInfo:RenbenexTAM3DeviceInfo:DeviceInfo");
			info.setString("idDevice", "Device id", IdDevice);
			info.setString("acoId", GetDeviceAcoId(null).ToGuid().ToString());
			IFlowUnit u = serverDevice.unit;
			// The version is formatted as lowercase hexadecimal, so a version of 26 is stored as
			// "1a".
			info.setString("promVer", "PROM version", u.Version.ToString("x"));
			info.setInteger("moduleNumber", "Module number", u.ModuleNumber);
			return new SerializableValue(info, false);
		}
	
		/// <summary>
		///  Gets/sets the massflow mode.
		/// </summary>
		public MassFlowMode MassFlowMode
		{
			get
			{
				DemandViewDevice();
				// The getter reads only the useMassflow flag; indexes set by SetModeFlowswitch or
				// SetModeMassflow play no part in the value returned.
				bool useMassflow = FlowData.getRawBoolean("persistentData.publicData.mode.useMassflow");
				return useMassflow ? MassFlowMode.ModeMassflow : MassFlowMode.ModeFlowswitch;
			}
			set
			{
				DemandChangeSettings();
				try
				{
					// Any value other than ModeMassflow, including ModeFlowswitch, stores false
					// and so selects flow-switch mode.
					bool b = (value == MassFlowMode.ModeMassflow);
					FlowData.setBoolean("persistentData.publicData.mode.useMassflow", b);
					serverDevice.InternalTransmitMode();
					ServerDevice.ActionSuccess(String.Format("MassFlowMode was set to {0}", value));
				} catch (Exception e)
				{
					ServerDevice.ActionFailure(String.Format("Failed to set MassFlowMode to {0}", value), e);
				}
			}
		}
	
		/// <summary>
		///  Sets mode "Flowswitch"
		/// </summary>
		public void SetModeFlowswitch(int indexMassflow)
		{
			DemandChangeSettings();
			try
			{
				DataSet d = FlowData.getDataSet("persistentData.publicData.mode");
				// The write lock makes the mode flag and its index change together, so a reader
				// holding the lock never sees the new mode paired with an old index.
				using (d.Lock(LockType.WRITE))
				{
					d.setBoolean("useMassflow", false);
					d.setInteger("indexFlowSwitchMassflow", indexMassflow);
				}
				// The mode is transmitted only after the lock is released, once every field of the
				// mode data set has been written.
				serverDevice.InternalTransmitMode();
				ServerDevice.ActionSuccess(String.Format("Mode set to \"Flowswitch\", indexMassflow: {0}", indexMassflow));
			} catch (Exception e)
			{
				ServerDevice.ActionFailure(String.Format("Failed to set mode \"Flowswitch\", indexMassflow: {0}", indexMassflow), e);
			}
		}
	
		/// <summary>
		///  Sets mode "Massflow"
		/// </summary>
		public void SetModeMassflow(int indexDryMassflow, int indexSaturatedMassflow)
		{
			DemandChangeSettings();
			try
			{
				DataSet d = FlowData.getDataSet("persistentData.publicData.mode");
				// Same locked update as SetModeFlowswitch, but it sets two indexes and leaves
				// indexFlowSwitchMassflow as it was.
				using (d.Lock(LockType.WRITE))
				{
					d.setBoolean("useMassflow", true);
					d.setInteger("indexDryMassflow", indexDryMassflow);
					d.setInteger("indexSaturatedMassflow", indexSaturatedMassflow);
				}
				serverDevice.InternalTransmitMode();
				ServerDevice.ActionSuccess(String.Format("Mode was set to \"Massflow\", indexDryMassflow: {0}, indexSaturatedMassflow: {1}", indexDryMassflow, indexSaturatedMassflow));
			} catch (Exception e)
			{
				ServerDevice.ActionFailure(String.Format("Failed to set mode \"Massflow\", indexDryMassflow: {0}, indexSaturatedMassflow: {1}", indexDryMassflow, indexSaturatedMassflow), e);
			}
		}
	
		/// <summary>
		///  Sets flow switch interval
		/// </summary>
		public void SetFlowswitchInterval(double interval)
		{
			DemandChangeSettings();
			try
			{
				// An interval such as 0.5 throws here inside the try block, so it reaches
				// ActionFailure before anything is stored.
				if (interval < 1.0)
					throw new ArgumentException("Interval must be 1 or greater");
				// The value is stored before the unit is called, so if the unit throws, FlowData
				// already holds the new interval when the failure is reported.
				FlowData.setFloat("persistentData.publicData.flowSwitchInterval", interval);
				unit.SetFlowswitchInterval(interval);
				ServerDevice.ActionSuccess(String.Format("Flow switch interval was set to {0}s", interval));
			} catch (Exception e)
			{
				ServerDevice.ActionFailure(String.Format("Failed to set flow switch interval to {0}s", interval), e);
			}
		}
	
		/// <summary>
		///  Sets target temperature
		/// </summary>
		/// <param name="temperature">
		///  Target temperature in degrees Celcius
		/// </param>
		public void SetTargetTemperature(double temperature)
		{
			DemandChangeSettings();
			try
			{
				// Any range checking and the hardware update happen in the server device; this
				// method only adds the permission check and the report.
				serverDevice.SetTargetTemperature(temperature);
				ServerDevice.ActionSuccess(String.Format("Target temperature was set to {0}°C", temperature));
			} catch(Exception e)
			{
				ServerDevice.ActionFailure(String.Format("Failed to set target temperature to {0}°C", temperature), e);
			}
		}
	
		/// <summary>
		///  Sets relative target temperature
		/// </summary>
		public void SetRelativeTargetTemperature(double relativeTemperature)
		{
			DemandChangeSettings();
			try
			{
				// Handled like SetTargetTemperature, with the offset passed to the server device
				// as given.
				serverDevice.SetRelativeTargetTemperature(relativeTemperature);
				ServerDevice.ActionSuccess(String.Format("Relative target temperature was set to {0}C°", relativeTemperature));
			} catch(Exception e)
			{
				ServerDevice.ActionFailure(String.Format("Failed to set relative target temperature to {0}C°", relativeTemperature), e);
			}
		}
	}
}
