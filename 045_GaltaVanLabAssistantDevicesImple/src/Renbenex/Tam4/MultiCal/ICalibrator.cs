using GaltaVan.LabAssistant.Server.MockBus;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal {
	/// <summary>
	/// Safe to call on calibrators that have not started.
	/// </summary>
	internal interface ICalibrator {

		void Stop();

		/// <summary>
		/// This method handles also nonstarted calibrators.
		/// </summary>
		bool IsActive { get; }

		/// <summary>
		/// This method returns 0 also when not running.
		/// </summary>
		double ApproxRemainingDuration { get; }
	}
}
