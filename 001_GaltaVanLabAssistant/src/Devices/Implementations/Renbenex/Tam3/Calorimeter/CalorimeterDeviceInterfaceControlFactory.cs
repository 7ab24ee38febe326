using System.Windows.Forms;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Generic;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	/// <summary>
	/// Summary description for CalorimeterDeviceInterfaceControlFactory.
	/// </summary>
	public class CalorimeterDeviceInterfaceControlFactory : IDeviceInterfaceControlFactory
	{
		public CalorimeterDeviceInterfaceControlFactory()
		{
		}
		
		/// <summary>
		/// Returns true if a device control can be created from the given parameters.
		/// </summary>
		///<param name="commonDeviceTypeIdentifier">
		/// The common device type identifer for the device
		///</param>
		///<param name="matchedTypeIdentifier">
		/// Used to return the matched type identifier.
		///</param>
		public bool CanCreateDeviceInterfaceControl(
			DeviceInterface[] deviceInterfaces,
			string commonDeviceTypeIdentifier, 
			out string matchedTypeIdentifier)
		{
			// Only the identifier decides the match; deviceInterfaces is not inspected.
			if(StringUtilities.DotStrMatch("calorimeter.tam3", commonDeviceTypeIdentifier))
			{
				matchedTypeIdentifier = "calorimeter.tam3";
				return true;
			}

			// The out parameter must be assigned on every path, so a failed match reports null.
			matchedTypeIdentifier = null;

			return false;
		}

		/// <summary>
		/// Creates a device interface control.
		/// </summary>
		public Control CreateDeviceInterfaceControl(
			DeviceInterface[] deviceInterfaces,
			IExtractedHistoriesProvider[] extractedHistoriesProvider, 
			string commonDeviceTypeIdentifier)
		{
			// The identifier is not used here; the control is built from the interfaces and
			// history providers alone.
			return new CalorimeterDeviceInterfaceControl(deviceInterfaces, extractedHistoriesProvider);
		}
	}
}
