/*
 * Describes the mass-flow accessory device type through a fixed identifier, fixed display-name
 * strings and two bitmaps loaded from resources stored alongside this type.
 */
using System.Drawing;
using GaltaVan.Util;

using GaltaVan.UI;
using GaltaVan.LabAssistant.Devices;


namespace GaltaVan.LabAssistant.Devices.DeviceTypes.MassFlow
{
    public class MassFlowDeviceInterfaceType : IBaseDeviceInterfaceType
    {
        /// <summary>
        /// Fixed key string for this device type.
        /// </summary>
        public string Identifier
        {
            get
            {
                return "accessory.flowControl.massflow";
            }
        }

        public string Name
        {
            get
            {
                return "Massflow";
            }
        }

        public string PluralName
        {
            get
            {
                return "Massflow units";
            }
        }

        /// <summary>
        /// Each read of an image property calls the resource loader again; the small and large
        /// images come from separate bitmap resources.
        /// </summary>
        public System.Drawing.Image SmallImage
        {
            get
            {
                return ImageLoader.loadBitmapFromResource(typeof(MassFlowDeviceInterfaceType), "syringe_sm.bmp", true);
            }
        }

        public System.Drawing.Image LargeImage
        {
            get
            {
                return ImageLoader.loadBitmapFromResource(typeof(MassFlowDeviceInterfaceType), "syringe_lg.bmp", true);
            }
        }
    }
} // end namespace
