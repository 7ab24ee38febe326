using System;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Security.Requests;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices
{
	//  --------------------------DeviceInterfaceFactoryBase------------------------
	/// <summary>
	/// Base class for implementing DeviceInterfaceFactory instances.
	/// </summary>
	/// <remarks>	For a strongly typed component factory use 
	/// 			DeviceInterfaceFactoryBase{TDeviceInterface, TDeviceFactory}
	/// 			instead. </remarks>
	//-------------------------------------------------------------------------
	public abstract class DeviceInterfaceFactoryBase : IDeviceInterfaceFactory
	{
		#region IComponentFactory Members

		/// <summary>
		/// Returns the component object for the specified device.
		/// </summary>
		/// <param name="connection">The connection that the object interface will used.</param>
		/// <param name="device">The device</param>
		/// <param name="subIdDeviceInterface">Object that identifies the component.</param>
		/// <param name="interfaceTypeId">The id of the interface.</param>
		/// <returns>The component, or <c>null</c> if the instance couldn't be fetched.</returns>
		public abstract DeviceInterface GetInterface(ServerConnection connection, Device device, ISubIdDeviceInterface subIdDeviceInterface, string interfaceTypeId);

		/// <summary>
		/// Determines if the factory can create an object interface for the specified
		/// device.
		/// </summary>
		/// <param name="device">The device to check for.</param>
		/// <param name="interfaceTypeId">The id of the type of interface that is wanted.</param>
		/// <param name="capabilities">A collection of capabilities that the device object must 
		/// implement for the interface to be returned, if any of the capabilities aren't suported 
		/// no interface will be returned.</param>
		/// <param name="excludeInterfaces">List of object interfaces that shouldn't be included. This can be
		/// used to only return newly created object interfaces. Supported object interfaces that aren't deemed interesting
		/// don't need to be returned; this is done automatically.</param>
		/// <param name="wantedLock"></param>
		/// <returns>List of object interfaces, <c>null</c> if there are possible interfaces that the specific device supports.</returns>
		public abstract SubIdDeviceInterfaceCollection CanCreateInterface(Device device, string interfaceTypeId, DeviceCapabilityId[] capabilities, DeviceInterface[] excludeInterfaces, DeviceInterfaceLockType wantedLock);

		/// <summary>
		/// Returns an object identifier unique to the IDeviceInterfaceFactory instance
		/// and for the selected Device. Such as interface guid, or an identifier that
		/// identifies  the type of interface that can be returned for the device.
		/// </summary>
		/// <param name="device">The device for which the this
		/// is identifier for.</param>
		/// <param name="subIdDeviceInterface">An object that 
		/// identifiers the interface that should be created.</param>
		/// <param name="interfaceTypeId">The id of the interface.</param>
		/// <returns>An identifier that uniquiely identifies the
		/// name of interface that is being represented.</returns>
		/// <remarks>The returned string is used by devices servers when
		/// the wants to export an object interface using a SCom-server
		/// through GaltaVan.Com.SComExporterLib.ObjectExporter.Export.</remarks>
		public abstract string GetInterfaceId(Device device, ISubIdDeviceInterface subIdDeviceInterface, string interfaceTypeId);

		
		
		/// <summary>
		/// Returns a descriptional name of the he specified interface that were returned
		/// from CreateInterface
		/// </summary>
		/// <param name="device">Device from which interfaces were created.</param>
		/// <param name="subIdDeviceInterface">The component which the
		/// caller wants to generate a name for.</param>
		/// <returns>The description name.</returns>
		/// <remarks><para>Inheritors of this class don't need to override this method,
		/// since a default implementation is provided. This default implemented
		/// returns the name of the device object, or if a short name is
		/// provided it returns "shortname[objectname]". However the default
		/// implementation may lead to a too generic name when several interfaces
		/// are returned. Therefore it is generaly advised that the inheriting
		/// class overrides the method and creates a unique and descriptional name 
		/// for interfaces that it generates.</para>
		/// <para>This name is sometimes shown to the GUI and can also
		/// be used for debugging purposes.</para>
		/// </remarks>
		public virtual string GetInterfaceName(Device device, ISubIdDeviceInterface subIdDeviceInterface)
		{
			if (device.ShortName != null && device.ShortName.Length > 0)
			{
				return String.Format("{0}[{1}]", device.ShortName, device.Name);
			}
			else
			{
				return device.Name;
			}
		}

		#endregion
	}
}
