namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter {
	public interface IMockHeatProducer {

		/// <summary>
		/// dt in seconds.
		/// Returns power in watts.
		/// </summary>
		double GetProducedHeat(double dt);
	}
}
