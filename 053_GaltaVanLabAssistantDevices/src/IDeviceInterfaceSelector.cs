using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.Viewers;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Summary description for IDeviceInterfaceSelector.
	/// </summary>
	public interface IDeviceInterfaceSelector
	{
		// 1) Helper interface to control which selectors to use

		DeviceInterface[] getSelectedInterfaces();

		// 2) Data set wrapper interface

		void setSelectionData(Value value, string[] allowedDeviceInterfaces);

		/// <summary>
		/// Gives back the current selection in the Value form used by setSelectionData.
		/// </summary>
		Value getSelectionData();

		// Use the selector

		// 1) Events interface

		void addListener(IDeviceInterfaceSelectorListener listener);

		/// <summary>
		/// Removes a listener added by addListener.
		/// </summary>
		void removeListener(IDeviceInterfaceSelectorListener listener);

		// 2) Usage interface

		void show(ContainedViewContext viewContext);

		void hide();


		// Selector supporting interface 

		// Get the devices that are supported by this selector
		Device[] getSelectorDevices();


		// For abstraction purposes
		bool IsUsingSelector(IDeviceInterfaceSelector selector);
		/// <summary>
		/// Tells whether this selector uses the given factory for that device, so callers can
		/// compare selectors without knowing their type.
		/// </summary>
		bool IsUsingFactory(IDeviceInterfaceFactory factory, Device device);

		/// <summary>
		/// An overload comparing selectors; object.Equals is not replaced by it.
		/// </summary>
		bool Equals(IDeviceInterfaceSelector other);
	}
}
