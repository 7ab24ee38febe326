namespace GaltaVan.LabAssistant.Server.Device
{
	/// <summary>
	/// The protocol that each com port uses, by the port's (zero-based) number; null where the
	/// port uses none.
	/// </summary>
	public interface IComPortProtocolChoices
	{
		ComPortProtocol this[int index] { get; set; }
	}
}
