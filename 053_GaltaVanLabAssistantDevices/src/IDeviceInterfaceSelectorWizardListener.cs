namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Summary description for IDeviceInterfaceSelectorWizardListener.
	/// </summary>
	public interface IDeviceInterfaceSelectorWizardListener
	{
		/// <summary>
		/// Called by the wizard whenever its selection changes.
		/// </summary>
		void SelectionChanged(DeviceInterfaceSelectorWizard source);
	}
}
