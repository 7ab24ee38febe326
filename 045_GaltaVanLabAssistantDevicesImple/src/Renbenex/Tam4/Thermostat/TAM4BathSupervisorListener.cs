/*
 * Receives bath supervisor notifications. The first four echo commands for target temperature,
 * linear scans, harmonic oscillation and the overflow pump. The rest report events such as
 * reaching the target, scan progress, CPU temperature, reset results, and estimated, regulation
 * and simulated values for eight channels.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat {
	public interface TAM4BathSupervisorListener {

		void setTargetTemperatureCallback(double _time, double temperature);
		void startLinearScanCallback(double _time, double temperature, double duration);
		void startHarmonicOscillationCallback(double _time, double period, double amplitude);
		void setOverflowPumpCallback(double _time, bool on);
		
		void OnTargetTemperatureReached(double time, double temperature);
		/// <summary>
		/// Scan events: start with start and end temperatures, progress with rate and time left,
		/// then end or abort.
		/// </summary>
		void OnScanStarted(double time, double startTemperature, double duration, double endTemperature);
		void OnScanData(double time, double dTdt, double finalTemperature, double timeLeft);
		void OnScanEnded(double time, double finalTemperature);
		void OnScanAborted(double time);
		void OnCpuTemp(double time, double cpuT, double filtCpuT);
		void OnResetResults(double seebeck, double tau);
		void OnFineHeaterRtAdOffset(double time, double adOffset);
		void OnEstimatedPostDetectorAd(double time, int estAd0, int estAd1, int estAd2, int estAd3, int estAd4, int estAd5, int estAd6, int estAd7);
		void OnRegulationDa(double time, float heat0, float heat1, float heat2, float heat3, float heat4, float heat5, float heat6, float heat7);
		void OnSimulatedPost(double time, int simAd0, int simAd1, int simAd2, int simAd3, int simAd4, int simAd5, int simAd6, int simAd7);
		void onRegulationFailure(double time);
	}
}
