namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Instruments
{
	/// <summary>
	/// The device categories of measuring instruments.
	/// </summary>
	public static class DeviceCategoryInternal
	{
		/// <summary>
		/// A measuring instrument such as a thermometer, listed with the accessories.
		/// </summary>
		public const DeviceCategory Instrument = DeviceCategory.Accessory;
	}
}
