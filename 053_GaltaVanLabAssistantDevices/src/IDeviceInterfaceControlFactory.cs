/*
 * A factory for one control over a set of device interfaces. CanCreateDeviceInterfaceControl
 * reports whether it accepts them and, through its out parameter, the type identifier it matched.
 */
using System.Windows.Forms;

using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Devices
{
	public interface IDeviceInterfaceControlFactory
	{
		bool CanCreateDeviceInterfaceControl(DeviceInterface[] deviceInterfaces, string commonDeviceTypeIdentifier, out string matchedTypeIdentifier);

		Control CreateDeviceInterfaceControl(DeviceInterface[] deviceInterfaces, IExtractedHistoriesProvider[] extractedHistoriesProvider, string commonDeviceTypeIdentifier);
	}
}
