/*
 * Describes the flow controller device category with a dotted identifier under "accessory",
 * display names and icons. It loads the same syringe bitmap names as the accessory type, but
 * passes this type as the resource anchor.
 */
using System.Drawing;
using GaltaVan;
using GaltaVan.UI;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers
{
	public class FlowDeviceInterfaceType : IBaseDeviceInterfaceType
	{	
		
		public FlowDeviceInterfaceType()
		{	

		}

		#region IBaseDeviceInterfaceType Members

		public string Identifier
		{
			// The dotted form nests this category under the plain "accessory" identifier of the
			// accessory type.
			get { return "accessory.flowControl"; }
		}

		public string Name
		{
			get {return "Flow controller";}
		}

		public string PluralName
		{
			get {return "Flow control units";}
		}

		public System.Drawing.Image SmallImage
		{
			get
			{
				// The image is loaded anew on every read, so callers that keep it hold their own
				// instance.
				return ImageLoader.loadBitmapFromResource(typeof(FlowDeviceInterfaceType), "syringe_sm.bmp", true);
			}
		}

		public System.Drawing.Image LargeImage
		{
			get
			{
				return ImageLoader.loadBitmapFromResource(typeof(FlowDeviceInterfaceType), "syringe_lg.bmp", true);
			}
		}

		#endregion
	}
}
