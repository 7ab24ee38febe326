/*
 * Lets an existing control be pointed at a new set of device interfaces. One method checks fit and
 * reports the matched type identifier, and the other applies the interfaces.
 */
using System.Windows.Forms;

using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Devices
{
	public interface IUpdatableDeviceInterfaceControl
	{
		bool CanUseDeviceInterfaces(DeviceInterface[] deviceInterfaces, string commonDeviceTypeIdentifier, out string matchedTypeIdentifier);

		void SetDeviceInterfaces(DeviceInterface[] deviceInterfaces, IExtractedHistoriesProvider[] extractedHistoriesProvider, string commonDeviceTypeIdentifier);
	}
}
