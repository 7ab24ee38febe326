/*
 * Describes the calorimeter device type through IBaseDeviceInterfaceType: a fixed identifier,
 * singular and plural display names looked up from default resources, and small and large bitmaps
 * loaded from resources next to this type.
 */
using System.Drawing;

using GaltaVan.UI;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;

using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
	public class CalorimeterDeviceInterfaceType : IBaseDeviceInterfaceType
	{
		#region IBaseDeviceInterfaceType Members

		public string Identifier
		{
			// Constant key; the singular Name lookup uses the same string.
			get { return "calorimeter"; }
		}

		public string Name
		{
			get { return LabAssistantResources.GetDefaultString("calorimeter"); }
		}

		public string PluralName
		{
			get { return LabAssistantResources.GetDefaultString("calorimeters"); }
		}

		public Image SmallImage
		{
			get { return ImageLoader.loadBitmapFromResource(typeof(CalorimeterDeviceInterfaceType), "calorimeter_sm.bmp", true); }
		}

		public Image LargeImage
		{
			get { return ImageLoader.loadBitmapFromResource(typeof(CalorimeterDeviceInterfaceType), "calorimeter_lg.bmp", true); }
		}

		#endregion
	}
}
