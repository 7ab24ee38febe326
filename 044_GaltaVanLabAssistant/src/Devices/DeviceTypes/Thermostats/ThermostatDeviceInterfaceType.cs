#region Using directives

using System.Drawing;

using GaltaVan;
using GaltaVan.Core;
using GaltaVan.Reflection;
using GaltaVan.UI;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Connect;

#endregion

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats
{
	/// <summary>
	/// Represents a set of thermostats.
	/// </summary>
	public class ThermostatDeviceInterfaceType : IBaseDeviceInterfaceType
	{
		#region IBaseDeviceInterfaceType Members

		/// <summary>
		/// Gets the device interface identifier.
		/// </summary>
		/// <value>The device interface identifier.</value>
		public string Identifier
		{
			get
			{
				return "thermostat";
			}
		}

		/// <summary>
		/// Gets the device interface name.
		/// </summary>
		/// <value>The device interface name.</value>
		public string Name
		{
			get
			{
				return LabAssistantResources.GetDefaultString("thermostat");
			}
		}

		/// <summary>
		/// Gets the plural form of the device interface name.
		/// </summary>
		/// <value>The plural form of the device interface name.</value>
		public string PluralName
		{
			get
			{
				return LabAssistantResources.GetDefaultString("thermostats");
			}
		}

		/// <summary>
		/// Gets a small image representing the device interface.
		/// </summary>
		/// <value>A small image representing the device interface.</value>
		/// <seealso cref="LargeImage"/>
		public Image SmallImage
		{
			// Both image properties load the same bitmap, and each read loads it again instead of
			// caching it.
			get
			{
				return ImageLoader.loadBitmapFromResource(typeof(ThermostatDeviceInterfaceType), "tam2_sm.bmp", true);
			}
		}

		/// <summary>
		/// Gets a large image representing the device interface.
		/// </summary>
		/// <value>A large image representing the device interface.</value>
		/// <seealso cref="SmallImage"/>
		public Image LargeImage
		{
			get
			{
				return ImageLoader.loadBitmapFromResource(typeof(ThermostatDeviceInterfaceType), "tam2_sm.bmp", true);
			}
		}

		#endregion
	}
}
