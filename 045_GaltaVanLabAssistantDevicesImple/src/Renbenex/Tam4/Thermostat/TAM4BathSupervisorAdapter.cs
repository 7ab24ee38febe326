/*
 * Implements TAM4BathSupervisorListener with empty virtual methods, so a subclass overrides only
 * the notifications it cares about and ignores the rest. No method keeps state or returns a value.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat
{
	public class TAM4BathSupervisorAdapter : TAM4BathSupervisorListener
	{
		/// <summary>
		/// The four lowercase callback methods each take a leading _time followed by the requested
		/// setting.
		/// </summary>
		public virtual void setTargetTemperatureCallback(double _time, double temperature)
		{
		}

		public virtual void startLinearScanCallback(double _time, double temperature, double duration)
		{
		}

		public virtual void startHarmonicOscillationCallback(double _time, double period, double amplitude)
		{
		}

		public virtual void setOverflowPumpCallback(double _time, bool on)
		{
		}

		public virtual void OnTargetTemperatureReached(double time, double temperature)
		{
		}

		public virtual void OnScanStarted(double time, double startTemperature,
			double duration, double endTemperature)
		{
		}

		public virtual void OnScanData(double time, double dTdt,
			double finalTemperature, double timeLeft)
		{
		}

		public virtual void OnScanEnded(double time, double finalTemperature)
		{
		}

		public virtual void OnScanAborted(double time)
		{
		}

		public virtual void OnCpuTemp(double time, double cpuT, double filtCpuT)
		{
		}

		public virtual void OnResetResults(double seebeck, double tau)
		{
		}

		public virtual void OnFineHeaterRtAdOffset(double time, double adOffset)
		{
		}

		/// <summary>
		/// Delivers eight integer estimates as separate arguments, numbered 0 through 7, rather
		/// than as an array.
		/// </summary>
		public virtual void OnEstimatedPostDetectorAd(double time,
			int estAd0, int estAd1, int estAd2, int estAd3,
			int estAd4, int estAd5, int estAd6, int estAd7)
		{
		}

		/// <summary>
		/// Same layout as the estimate callback, but with float values.
		/// </summary>
		public virtual void OnRegulationDa(double time,
			float heat0, float heat1, float heat2, float heat3,
			float heat4, float heat5, float heat6, float heat7)
		{
		}

		public virtual void OnSimulatedPost(double time,
			int simAd0, int simAd1, int simAd2, int simAd3,
			int simAd4, int simAd5, int simAd6, int simAd7)
		{
		}

		/// <summary>
		/// Like the other methods, this does nothing unless a subclass overrides it.
		/// </summary>
		public virtual void onRegulationFailure(double time)
		{
		}
	}
}
