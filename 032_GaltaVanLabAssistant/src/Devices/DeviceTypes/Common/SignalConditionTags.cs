namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Common
{
	/// <summary>
	/// Keys of the signal conditions settings, as <c>SignalConditionsHelper</c> stores them.
	/// </summary>
	public static class SignalConditionTags
	{
		/// <summary>The <see cref="SignalConditionsLevel"/>, as an integer.</summary>
		public const string Level = "level";
	}
}
