using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Server.Device;

namespace GaltaVan.LabAssistant.Security
{
	/// <summary>
	/// The service ("DeviceAndExperimentServerConfigurator") through which a client sets up the
	/// server it runs on: its com ports and their protocols, the multi-calorimeter, and factory
	/// settings.
	/// </summary>
	public interface IDeviceAndExperimentServerConfigurator
	{
		ComPortProtocol[] GetAvailableComPortProtocols();
		PortName GetPortName(int comPort);
		int[] GetAvailableComPorts();
		IComPortProtocolChoices ComPortSettings { get; }
		void RetryConnect();
		IMultiCalConfigurator MultiCalorimeterConfigurator { get; }
		void PerformFactorySet();
		void PerformFactoryReset();
	}
}
