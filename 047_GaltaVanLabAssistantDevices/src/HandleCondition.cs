namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Names one condition that a signal conditions checker was given; the checker that made it
	/// answers for it (its fit, whether it is satisfied).
	/// </summary>
	public interface HandleCondition
	{
	}
}
