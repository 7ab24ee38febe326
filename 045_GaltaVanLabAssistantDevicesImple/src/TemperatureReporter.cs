namespace GaltaVan.LabAssistant.Devices.Implementations {
	public interface TemperatureReporter {

		/// <summary>
		/// Rule: This event must always be generated on the same thread, and
		/// <b>including</b> updating of last received temperature information.
		/// </summary>
		event TemperatureEventHandler TemperatureReport;
	}
}
