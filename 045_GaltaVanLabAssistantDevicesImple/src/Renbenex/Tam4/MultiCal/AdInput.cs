namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
	/// <summary>
	/// The input of a channel's AD converter (selectAdInput): the sample against the reference,
	/// none (zero), or one side alone.
	/// </summary>
	public enum AdInput { Differential = 0, Zero = 1, SideA = 2, SideB = 3 }
}
