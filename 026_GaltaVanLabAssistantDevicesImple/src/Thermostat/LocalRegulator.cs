/*
 * Drives the bath regulator's regulation override from a PID loop. Each postDetectorRt report
 * passes its u value and a time step into PidRegulator, and the result is sent back through
 * setRegulationOverride. start attaches the listener. stop detaches it and then turns the override
 * off. RPC failures on either call are caught and dropped, so one failed call does not stop later
 * reports from being handled. The TAM3 type names used here are aliases for the TAM4 listener and
 * RPC types.
 */
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;
using GaltaVan.LabAssistant.Util;
using TAM3BathRegulatorListener = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.TAM4BathRegulatorListener;
using TAM3BathRegulatorRPC = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.TAM4BathRegulatorRPC;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	public class LocalRegulator {
		BathSupervisorServer server;
		TAM3BathRegulatorRPC bathRegulator;
		PidRegulator pidRegulator = new PidRegulator();

		internal LocalRegulator(BathSupervisorServer server) {
			this.server = server;
			this.bathRegulator = server.bathRegulator;
			this.listener = new Listener(this);
			// Initial settings are an output span of 0 to 1, a target of 0.0 and gains P=2000,
			// I=500, D=0. setPidParameters can replace the gains later.
			pidRegulator.setOutputSpan(0, 1);
			pidRegulator.setTarget(0.0);
			pidRegulator.setPidPars(2000, 500, 0);
		}

		internal void start() {
			bathRegulator.addListener(listener);
		}

		/// <summary>
		/// The listener is removed before the override is disabled, so no further report can set
		/// the override again afterwards. A failing RPC here is swallowed, so stop still completes.
		/// </summary>
		internal void stop() {
			bathRegulator.removeListener(listener);
			try {
				bathRegulator.disableRegulationOverride();
			}
			catch (RPCException) {
			}
		}

		Listener listener;

		internal void setPidParameters(double p, double i, double d) {
			pidRegulator.setPidPars(p, i, d);
		}

		class Listener : TAM3BathRegulatorAdapter {
			LocalRegulator owner;

			internal Listener(LocalRegulator owner) {
				this.owner = owner;
			}

			public override void postDetectorRt(double time, double ad, double u) {
				// deltaTimer turns the report's timestamp into the step passed to the PID input
				// together with u.
				double delta = deltaTimer.delta(time);
				double f = owner.pidRegulator.input(u, delta);
				try {
					// The output is narrowed to float for the RPC call. If the call fails, the
					// value is dropped and the next report tries again.
					owner.bathRegulator.setRegulationOverride((float) f);
				}
				catch (RPCException) {
				}
			}

			/// <summary>
			/// One instance per Listener, so its state carries over from report to report.
			/// </summary>
			DoubleDelta deltaTimer = new DoubleDelta();
		}
	}

	/// <summary>
	/// Helper class to narrow down interface
	/// </summary>
	public class TAM3BathRegulatorAdapter : TAM3BathRegulatorListener {

		/// <summary>
		/// Each callback has an empty virtual body, so a subclass overrides only the ones it needs.
		/// Listener overrides only postDetectorRt.
		/// </summary>
		public virtual void setPostDetectorRtGainCallback(double _time, bool hi, double gain, double adOffset) { }

		public virtual void setPeltierCoolerCallback(double _time, float da, bool relayState) { }

		public virtual void setPtAutoCalibrationCallback(double _time, int nPTReports, int nPTSamples, int nRefSamples, int switchDelay, double ratio, bool polynom) { }

		public virtual void setPtMultiplexEnableCallback(double _time, bool enable) { }

		public virtual void adFailure(double time, int board, bool reset, bool timeout) { }

		public virtual void mainLoopRate(double rate) { }

		public virtual void blackBoxData(double time, int fine, int pre, bool bathReady, bool preNotReady) { }

		public virtual void fuseData(double time, int fuse1, int fuse2, int fuse3, int fuse4, int fuse5, int fuse6) { }

		public virtual void auxData(double time, int aux1, int aux2, int aux3, int aux4, int cpuTemp) { }

		public virtual void analogInData(double time, int ad0, int ad2, int ad3, int ad4) { }

		public virtual void fanRateData(double time, int fanRate0, int fanRate1, int fanRate2, int fanRate3, int fanRate4, int fanRate5, int fanRate6, int fanRate7) { }

		public virtual void fanStateData(double time, int fanStateBits) { }

		public virtual void tankTopAD(double time, int rtAD) { }

		public virtual void boxHeaterDA(double time, int ntcAd, float output) { }

		public virtual void postDetectorRt(double time, double ad, double u) { }

		public virtual void ptAd(double time, double ad, double rawAD) { }

		public virtual void secondaryPtAd(double time, double ad1, double ad2, double ad3, double ad4) { }

		public virtual void ptReference(double time, double ref1AD, double ref2AD) { }

		public virtual void fineHeaterDA(double time, double da) { }

		public virtual void onHeaterPulse(double timeStart, float daOutput, float actualDuration) { }

		public virtual void ComErrorReport(int nStrayBytes, int nInterruptedPackets, int nDiscardedPackets, int nBad485Checksums, int nBadTransporterChecksums, int nMissedPackets) { }

		public virtual void postDetectorDynCalData(double time, int heater0, int post0, int heater1, int post1, int heater2, int post2, int heater3, int post3, int heater4, int post4, int heater5, int post5, int heater6, int post6, int heater7, int post7) { }

		public virtual void onRegulationDAOffsetSet(double time, float daOffset) { }
	}
}
