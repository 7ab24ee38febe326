using System;
using System.Collections.Generic;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Core;
using TAM4USBDeviceControlLib;

namespace GaltaVan.LabAssistant.Devices.Protocols.RS485
{
	/// <summary>
	/// The USB bus of the TAM4 instruments: the server device types registered for a USB interface
	/// class, and the devices of those classes that are connected. For each connected device it
	/// makes one server device of the registered type, constructed with the driver, the device's
	/// id (its descriptor, else its name) and its name.
	/// </summary>
	public class USBBusManager
	{
		private static readonly Dictionary<string, Type> deviceTypes = new Dictionary<string, Type>();
		private static readonly List<string> components = new List<string>();
		private static readonly Dictionary<string, object> devices = new Dictionary<string, object>();

		public static void RegisterDeviceType(string interfaceGuid, Type serverDeviceType)
		{
			lock (deviceTypes)
				deviceTypes[interfaceGuid] = serverDeviceType;
		}

		/// <summary>
		/// The interface classes whose connected devices the bus looks for.
		/// </summary>
		public static void RegisterComponent(string interfaceGuid)
		{
			lock (deviceTypes)
				if (!components.Contains(interfaceGuid))
					components.Add(interfaceGuid);
		}

		/// <summary>
		/// Makes the server devices of the connected devices that have none yet.
		/// </summary>
		public static void Start()
		{
			lock (deviceTypes)
			{
				ITAM4USBDevice driver = new TAM4USBDeviceClass();
				foreach (string guid in components)
				{
					Type type;
					Array names = driver.GetConnectedDevices(guid) as Array;
					if (names == null || !deviceTypes.TryGetValue(guid, out type))
						continue;
					foreach (object name in names)
					{
						string deviceName = (string)name;
						if (deviceName == null || devices.ContainsKey(deviceName))
							continue;
						try
						{
							object descriptor;
							driver.GetDeviceDescriptor(deviceName, out descriptor);
							string idDevice = descriptor != null ? descriptor.ToString() : deviceName;
							devices[deviceName] = Activator.CreateInstance(type, new TAM4USBDeviceClass(), idDevice, deviceName);
						}
						catch (Exception e)
						{
							LabAssistantCore.StandardLogger.Error("The USB device " + deviceName + " could not be started", e);
						}
					}
				}
			}
		}

		/// <summary>
		/// Opening the USB port looks for the devices connected to it.
		/// </summary>
		public void Open()
		{
			Start();
		}

		public void Close()
		{
		}
	}
}
