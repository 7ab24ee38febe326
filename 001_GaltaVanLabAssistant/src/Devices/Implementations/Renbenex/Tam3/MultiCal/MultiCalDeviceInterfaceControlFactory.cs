using System.Windows.Forms;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	/// <summary>
	/// Makes the experiment view's control of multi-calorimeter channels, as the calorimeter's
	/// factory does for TAM3 calorimeters: for the interfaces whose common device type matches
	/// "calorimeter.multi.tam3".
	/// </summary>
	public class MultiCalDeviceInterfaceControlFactory : IDeviceInterfaceControlFactory
	{
		public bool CanCreateDeviceInterfaceControl(
			DeviceInterface[] deviceInterfaces,
			string commonDeviceTypeIdentifier,
			out string matchedTypeIdentifier)
		{
			if (StringUtilities.DotStrMatch("calorimeter.multi.tam3", commonDeviceTypeIdentifier))
			{
				matchedTypeIdentifier = "calorimeter.multi.tam3";
				return true;
			}
			matchedTypeIdentifier = null;
			return false;
		}

		public Control CreateDeviceInterfaceControl(
			DeviceInterface[] deviceInterfaces,
			IExtractedHistoriesProvider[] extractedHistoriesProvider,
			string commonDeviceTypeIdentifier)
		{
			return new MultiCalDeviceInterfaceControl(deviceInterfaces, extractedHistoriesProvider);
		}
	}
}
