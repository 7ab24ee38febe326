/*
 * Describes the pump device type with a fixed identifier, resource-based singular and plural
 * names, and small and large bitmaps. Each image read calls ImageLoader again.
 */
using System.Drawing;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps
{
	/// <summary>
	/// Summary description for PumpDeviceInterfaceType.
	/// </summary>
	public class PumpDeviceInterfaceType:IBaseDeviceInterfaceType
	{
		#region IBaseDeviceInterfaceType Member

		#region IBaseDeviceInterfaceType Members

		/// <summary>
		/// Returns a constant string, so it stays the same whatever language the names are shown
		/// in.
		/// </summary>
		public string Identifier
		{
			get { return "accessory.pump"; }
		}

		public string Name
		{
			get { return LabAssistantResources.GetDefaultString("pump");} 
		}
		public string PluralName 
		{
			get { return LabAssistantResources.GetDefaultString("pumps"); }
		}
	
		public Image SmallImage
		{
			get { return ImageLoader.loadBitmapFromResource(typeof(PumpDeviceInterfaceType),"syringe_sm.bmp",true); }
		}

		public Image LargeImage
		{
			get { return ImageLoader.loadBitmapFromResource(typeof(PumpDeviceInterfaceType),"syringe_lg.bmp",true); }
		}

		#endregion

		#endregion

	}
}
