/*
 * Injects random heater disturbances into a bath regulator so that its dynamics can be identified.
 * Start turns off the heaters of the previous method and then those selected by the new bitmask.
 * iterateState then passes elapsed time to a nested wiggler while calibrating. The wiggler toggles
 * the fine heater and the external heater at random intervals. Regulator RPC failures are ignored
 * throughout.
 */
using System;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Util;
using TAM3BathRegulatorRPC = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.TAM4BathRegulatorRPC;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat {
	/// <summary>
	/// Adds external noise to the system, for identification.
	/// 
	/// Injection points:
	/// * External heater
	/// * Fine heater
	/// 
	/// </summary>
	public class Noiser {

		public const int METHOD_NOT_HEATED = 0; // No noise
		public const int METHOD_EXTERNALLY_HEATED = 1;
		public const int METHOD_SPLITFLOW_HEATED = 2;
		public const int METHOD_FINE_HEATED = 4;

		BathSupervisorServer server;

		TAM3BathRegulatorRPC bathRegulator;

		/// <summary>
		/// Bitmask of the METHOD_ flags.
		/// </summary>
		int method;
		HeaterWiggler heaterWiggler;

		DoubleDelta lastTime = new DoubleDelta();

		bool isCalibrating;
		bool isRegulated = true;

		class HeaterWiggler {
			Noiser owner;

			double timeTillNextSwitch;
			double timeTillNextExternalHeaterSwitch;
			/// <summary>
			/// A fixed seed makes the disturbance sequence repeatable for each Noiser. It continues
			/// across Start calls because the wiggler is created only once.
			/// </summary>
			Random random = new Random(43243);
			double maxFineHeaterDAOutput = 0.01;
			double maxExternalDAOutput = 0.2;

			internal HeaterWiggler( Noiser owner ) {
				this.owner = owner;
			}

			internal void stepHeater( double dt) {
				// Both countdowns start at zero, so the first step switches each enabled heater at
				// once. The countdowns keep decreasing even while their heater is disabled.
				timeTillNextSwitch -= dt;
				if((owner.method & METHOD_FINE_HEATED) != 0 && timeTillNextSwitch <= 0) {
					// Fine heater level is uniform in [0, 0.01). In regulated mode it is sent as a
					// regulation offset scaled by 65536.
					double value = random.NextDouble() * maxFineHeaterDAOutput;
					try {
						if(owner.isRegulated) {
							owner.bathRegulator.setRegulationOffset((float)(value * 65536));
						} else {
							owner.bathRegulator.setFineHeaterDA((float)value);
						}
					} catch(RPCException) {
						// Ignore
					}
					timeTillNextSwitch = random.NextDouble() * 30;
				}
				timeTillNextExternalHeaterSwitch -= dt;
				if((owner.method & METHOD_EXTERNALLY_HEATED) != 0 && timeTillNextExternalHeaterSwitch <= 0) {
					// The external heater is switched on with a probability of 0.2 and re-drawn at
					// most every 2 time units.
					bool value = random.NextDouble() < maxExternalDAOutput;
					try {
						owner.bathRegulator.dbgSetExternalHeater(value);
					} catch(RPCException) {
						// Ignore
					}
					timeTillNextExternalHeaterSwitch = random.NextDouble() * 2;
				}
			}
		}

		internal Noiser( BathSupervisorServer server ) {
			this.server = server;
			bathRegulator = server.bathRegulator;
			heaterWiggler = new HeaterWiggler( this );
		}

		void killHeaters() {
			try {
				// Only heaters selected by the current method are switched off.
				if((method & METHOD_FINE_HEATED) != 0) {
					if(isRegulated) {
						bathRegulator.setRegulationOffset(0);
					} else {
						bathRegulator.setFineHeaterDA(0);
					}
				}
				if((method & METHOD_EXTERNALLY_HEATED) != 0) {
					bathRegulator.dbgSetExternalHeater(false);
				}
			} catch(RPCException) {
				// Ignore.  This could happen if the bath EM doesn't exist.
			}
		}

		internal void Start(int method) {
			// Stops the previous run first, so its heaters are turned off before the method
			// changes.
			stop();
			this.method = method;
			lastTime = new DoubleDelta();
			isCalibrating = true;
			killHeaters();
		}

		internal void stop() {
			if(isCalibrating) {
				isCalibrating = false;
				killHeaters();
			}
		}

		internal void iterateState(double time) {
			double dt = lastTime.delta(time);
			if(heaterWiggler != null && isCalibrating) {
				heaterWiggler.stepHeater(dt);
			}
		}
	}
}
