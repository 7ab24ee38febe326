/*
 * Settings of one fit parameter: whether it varies, its guess and its step.
 */
namespace GaltaVan.LabAssistant.Util.Dynamics {
	public interface HandleParameter {
		bool Vary { get; set; }
		double Guess { get; set; }
		GaltaVan.Util.DoubleEx Step { get; set; }
	}
}
