using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	/// <summary>
	/// The client's view of a TAM4 calorimeter: the calorimeter device of the suite (same device
	/// type, so the client shows it with the calorimeter forms).
	/// </summary>
	public abstract class TAM4CalorimeterDevice : TAM3CalorimeterDevice
	{
		protected TAM4CalorimeterDevice(IServerDeviceBase serverDevice, DataSet calData)
			: base(serverDevice, calData)
		{
		}
	}
}
