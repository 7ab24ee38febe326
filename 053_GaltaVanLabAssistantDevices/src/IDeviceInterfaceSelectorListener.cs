namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Summary description for IDeviceInterfaceSelectorListener.
	/// </summary>
	public interface IDeviceInterfaceSelectorListener
	{
		/// <summary>
		/// Called by the selector whenever its selection changes.
		/// </summary>
		void selectionChanged(IDeviceInterfaceSelector source);
	}
}
