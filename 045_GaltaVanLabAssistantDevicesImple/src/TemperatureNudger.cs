namespace GaltaVan.LabAssistant.Devices.Implementations {
	/// <summary>
	/// Delegates nudge sequence supervision to the calorimeter server
	/// </summary>
	public interface TemperatureNudger {

		/// <summary>
		/// Initiate the supervision of a nudge sequence.
		/// </summary>
		void addPendingNudgeSequence(TemperatureNudgeSequence nudgeSequence);

		/// <summary>
		/// Stops supervising a sequence added through addPendingNudgeSequence.
		/// </summary>
		void removeNudgeSequence(TemperatureNudgeSequence nudgeSequence);
	}
}
