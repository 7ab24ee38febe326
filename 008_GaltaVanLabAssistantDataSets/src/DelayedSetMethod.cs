namespace GaltaVan.LabAssistant.DataSets
{
	/// <summary>
	/// Ways to handle sets that are delayed.
	/// </summary>
	public enum DelayedSetMethod {
		All,
		Latest,
		Regularly,
		// Other names the device files give them: every value (Normal), the latest value queued
		// once (Delayed, OnFirstSetOnly: only the first set posts, later ones overwrite it), the
		// latest value held back within the time threshold between sets (SetterThreshold).
		Normal = All,
		Delayed = Latest,
		OnFirstSetOnly = Latest,
		SetterThreshold = Regularly,
	}
}
