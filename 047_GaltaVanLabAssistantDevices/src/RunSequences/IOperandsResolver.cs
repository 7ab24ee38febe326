namespace GaltaVan.LabAssistant.Devices.RunSequences
{
	/// <summary>
	/// Resolves the operands of run sequence entries; an operands provider hands out one of each
	/// kind (such as an <see cref="IDeviceInterfaceResolver"/>) by its type.
	/// </summary>
	public interface IOperandsResolver
	{
	}
}
