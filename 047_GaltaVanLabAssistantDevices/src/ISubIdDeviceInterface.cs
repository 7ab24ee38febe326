namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Identifies one of the interfaces that a device offers, beside its primary interface
	/// (<see cref="IdPrimaryDeviceInterface"/>), for example one stirrer of a pump
	/// (<see cref="StringIdDeviceInterface"/>). Implementations are compared with Equals.
	/// </summary>
	public interface ISubIdDeviceInterface
	{
	}
}
