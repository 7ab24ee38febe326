namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories
{
	/// <summary>
	/// A product whose units sit on the accessory box; AccBoxManager keeps those registered with it.
	/// </summary>
	public class AccBoxProduct
	{
	}
}
