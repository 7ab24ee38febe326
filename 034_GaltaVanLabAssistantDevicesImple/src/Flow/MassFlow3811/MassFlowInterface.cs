/*
 * Wraps a flow device as a mass-flow accessory interface for a server connection. Both
 * constructors pass their arguments to the base class and then run Init, which casts the base
 * Device to the two device interfaces and caches them. The type identifier and history names
 * describe the interface to callers, and the three setters forward their values unchanged to the
 * cached flow-switch view.
 */
using System.Collections.Generic;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811
{
	/// <summary>
	/// Interface for access to the mass flow device.
	/// </summary>
	public class MassFlowInterface : FlowDeviceInterface
	{
		private IMassFlowDevice massFlowDevice;
		private IFlowSwitchDevice flowSwitchDevice;

		public MassFlowInterface(ServerConnection connection, FlowDevice device) : base(connection, device)
		{
			Init();
		}

		public MassFlowInterface(ServerConnection connection, DeviceManager deviceManager, Value recreationData) : base(connection, deviceManager, recreationData)
		{
			Init();
		}

		private void Init()
		{
			// Runs after the base constructor has finished; a device lacking either interface
			// makes these casts throw InvalidCastException.
			massFlowDevice = (IMassFlowDevice)Device;
			flowSwitchDevice = (IFlowSwitchDevice)Device;
		}

		public override string getTypeIdentifier()
		{
			return "accessory.flowControl.massflow";
		}

		public override string[] getInterestingHistories()
		{
			return new string[] { "rh" };
		}

		public override string[] getHistories()
		{						
			// The interesting histories go first, so with this class's own list the result starts
			// with "rh" and holds nine names.
			string[] interestingHistories = getInterestingHistories();
			List<string> fullhistoriesName = new List<string>(); 			
			fullhistoriesName.AddRange(interestingHistories);			 
			fullhistoriesName.Add("totalFlow");
			fullhistoriesName.Add("heaterTemperature");
			fullhistoriesName.Add("adFlow1");
			fullhistoriesName.Add("adFlow2");
			fullhistoriesName.Add("corrMeasFlow1");
			fullhistoriesName.Add("corrMeasFlow2");
			fullhistoriesName.Add("corrMeasTotalFlow");
			fullhistoriesName.Add("measuredRH");	
			return fullhistoriesName.ToArray();

		}

		public void SetFlowswitchInterval(double interval)
		{
			flowSwitchDevice.SetFlowswitchInterval(interval);
		}

		public void SetTargetTemperature(double temperature)
		{			
			flowSwitchDevice.SetTargetTemperature(temperature);
		}

		public void SetRelativeTargetTemperature(double relativeTemperature)
		{
			flowSwitchDevice.SetRelativeTargetTemperature(relativeTemperature);
		}
	}
}
