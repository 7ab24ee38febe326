// Stand-in for the instrument maker's TAM4 USB device control (a COM driver) and its interop types:
// the members the suite calls. It answers as when no TAM4 device is connected: no device is listed,
// and a pipe to a named device does not open.
namespace TAM4USBDeviceControlLib
{
	public interface ITAM4USBDevice
	{
		/// <summary>The names of the connected devices of the interface class, or null when none is.</summary>
		object GetConnectedDevices(string interfaceGuid);
		void GetDeviceDescriptor(string deviceName, out object descriptor);
		/// <summary>0 when the pipe to the device opened, else the driver's error code.</summary>
		uint OpenPipe(string deviceName);
		uint WritePipe(object buffer);
		uint ReadPipe(uint size, ref object buffer);
		void ClosePipe();
	}

	public class TAM4USBDeviceClass : ITAM4USBDevice
	{
		/// <summary>The driver's answer to a call on a device that is not connected.</summary>
		public const uint DeviceNotConnected = 1;

		public virtual object GetConnectedDevices(string interfaceGuid)
		{
			return null;
		}

		public virtual void GetDeviceDescriptor(string deviceName, out object descriptor)
		{
			throw new System.IO.IOException("The USB device '" + deviceName + "' is not connected.");
		}

		public virtual uint OpenPipe(string deviceName)
		{
			return DeviceNotConnected;
		}

		public virtual uint WritePipe(object buffer)
		{
			return DeviceNotConnected;
		}

		public virtual uint ReadPipe(uint size, ref object buffer)
		{
			buffer = null;
			return DeviceNotConnected;
		}

		public virtual void ClosePipe()
		{
		}
	}
}

namespace Interop.TAM4USBDeviceControlLib
{
	/// <summary>The interop namespace that one file imports without calling anything in it.</summary>
	internal static class NamespaceMarker { }
}
