namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
	/// <summary>
	/// Movement actions for the pump; the User values are separate members from the plain movement
	/// values.
	/// </summary>
	public enum LundPumpAction
	{
		None,
		FastForward,
		FastBackward,
		Forward,
		Backward,
		Dispense,
		UserForward,
		UserFastForward,
		UserBackward,
		UserFastBackward,
		ContinuousDispense
	}
}
