/*
 * Describes the thermometer device type with a fixed identifier, names and small and large
 * bitmaps. Each image read calls ImageLoader again.
 */
using System.Drawing;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermometers
{
	/// <summary>
	/// Summary description for ThermometerDeviceInterfaceType.
	/// </summary>
	public class ThermometerDeviceInterfaceType:IBaseDeviceInterfaceType
	{
		#region IBaseDeviceInterfaceType Member

		#region IBaseDeviceInterfaceType Members

		public string Identifier
		{
			get { return "accessory.thermometer";}
		}

		public string Name
		{
			// Unlike the pump type, both names are fixed English strings rather than resource
			// lookups.
			get { return "Thermometer"; }
		}

		public string PluralName
		{
			get { return "Thermometers"; }
		}

		public Image SmallImage
		{
			get { return ImageLoader.loadBitmapFromResource(typeof(ThermometerDeviceInterfaceType),"thermometer_sm.bmp",true); }
		}

		public Image LargeImage
		{
			get { return ImageLoader.loadBitmapFromResource(typeof(ThermometerDeviceInterfaceType), "thermometer_lg.bmp", true); }
		}

		#endregion

		#endregion
	}
}
