/*
 * Receives bath regulator notifications. Methods ending in Callback echo setting commands for
 * post-detector RT gain, Peltier cooler output and relay state, and PT auto-calibration and
 * multiplexing. The rest stream hardware data, mostly time-stamped: AD failures, fuse, auxiliary
 * and analog inputs, fans, heater outputs, PT and reference readings.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat {
	public interface TAM4BathRegulatorListener {

		void setPostDetectorRtGainCallback(double _time, bool hi, double gain, double adOffset);

		void setPeltierCoolerCallback(double _time, float da, bool relayState);
		
		void setPtAutoCalibrationCallback(double _time, int nPTReports, int nPTSamples, int nRefSamples, int switchDelay, double ratio, bool polynom);
		void setPtMultiplexEnableCallback(double _time, bool enable);
		
		// Callbacks for data streaming:
		void adFailure(double time, int board, bool reset, bool timeout);
		/// <summary>
		/// mainLoopRate and ComErrorReport carry no time stamp, unlike the other streaming methods.
		/// </summary>
		void mainLoopRate(double rate);
		void blackBoxData(double time, int fine, int pre, bool bathReady, bool preNotReady);
		void fuseData(double time, int fuse1, int fuse2, int fuse3, int fuse4, int fuse5, int fuse6);
		void auxData(double time, int aux1, int aux2, int aux3, int aux4, int cpuTemp);
		void analogInData(double time, int ad0, int ad2, int ad3, int ad4);
		void fanRateData(double time, int fanRate0, int fanRate1, int fanRate2, int fanRate3, int fanRate4, int fanRate5, int fanRate6, int fanRate7);
		void fanStateData(double time, int fanStateBits);
		void tankTopAD(double time, int rtAD);
		void boxHeaterDA(double time, int ntcAd, float output);
		void postDetectorRt(double time, double ad, double u);
		void ptAd(double time, double ad, double rawAD);
		void secondaryPtAd(double time, double ad1, double ad2, double ad3, double ad4);
		void ptReference(double time, double ref1AD, double ref2AD);
		void fineHeaterDA(double time, double da);

		/// <summary>
		/// Reports a heater pulse by its start time, DA output and actual duration.
		/// </summary>
		void onHeaterPulse(double timeStart, float daOutput, float actualDuration);
		/// <summary>
		/// One report gives a count for each kind of communication error.
		/// </summary>
		void ComErrorReport(int nStrayBytes, int nInterruptedPackets, int nDiscardedPackets, int nBad485Checksums, int nBadTransporterChecksums, int nMissedPackets);
		/// <summary>
		/// Eight pairs of heater and post-detector values from dynamic calibration.
		/// </summary>
		void postDetectorDynCalData(double time, int heater0, int post0, int heater1, int post1, int heater2, int post2, int heater3, int post3, int heater4, int post4, int heater5, int post5, int heater6, int post6, int heater7, int post7);
		void onRegulationDAOffsetSet(double time, float daOffset);
    }
}
