/*
 * Drives an amplifier reset as a small state machine fed by raw twin samples. start() forces low
 * gain, subscribes a listener and switches the bit multiplexer to the short-circuit setting. The
 * listener's TwinRaw waits until the measured power has stayed below a threshold long enough, then
 * switches to the low-gain setting. After a release period it calls stop(), which removes the gain
 * override, unsubscribes and notifies clients. While the reset is active, the current setting is
 * re-sent at intervals, and start() and stop() return at once when already in the requested state.
 */
using System;
using GaltaVan.Util.StdMath;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Com.Rpc;



namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter {
	public class AmplifierResetter {
		private const int BITMUX_SHORT_CIRCUIT = 37677;
		private const int BITMUX_LOW_GAIN = 27787;

		/// <summary>
		/// Absolute power below this counts as settled while shorted. With DURATION_SHORTED_OK,
		/// power that stays under it from t=100 moves the reset to release at the first sample
		/// after t=130.
		/// </summary>
		private const double TRESHOLD_SHORTED_HEATFLOW_OK = 5.0e-3;
		private const int DURATION_SHORTED_OK = 30;
		private const int DURATION_RELEASE = 30;
		private const int BITMUX_RESET_INTERVAL = 10;

		private const int STATE_NONE = 0;
		private const int STATE_SHORT_CIRCUIT = 1;
		private const int STATE_RELEASE_LOW = 2;

		private CalorimeterSupervisorServer server;
		private Listener listener;
		private bool isResetting;
		private int state;

		private bool hasTimeStartShortedOk;
		private double timeStartShortedOk;

		private bool hasTimeLastTransmit;
		private double timeLastTransmit;

		private double timeRelease;

		internal AmplifierResetter(CalorimeterSupervisorServer server) {
			this.server = server;
			this.listener = new Listener(this);
		}
		public void start() {
			if (isResetting){
				return;
			}
			
			try {
				this.hasTimeStartShortedOk = false;
				this.hasTimeLastTransmit = false;
				this.state = STATE_SHORT_CIRCUIT;
				// Keeps gain forced low for the whole reset; stop() removes this override again.
				server.addGainOverride(this, false);
				server.calorimeterRPC.addListener(listener);
				this.isResetting = true;
                
				// Report state change to clients
				double timeRelative = server.getCurrentRelativeTime();
				server.onAmplifierResetStarted(timeRelative);
                
				// !!!!!!!! Assumes the calorimeter block is off
				server.device.calorimeterRPC.SetDifferentialMeasurement(true);
				server.device.calorimeterRPC.SetBitMux(BITMUX_SHORT_CIRCUIT);

			}
			catch (RPCException) {
			}
		}
		public void stop() {
			if (!isResetting){
				return;
			}
			
			try {
				this.state = STATE_NONE;
				// Caught on its own so that a failed bit-mux write still lets the gain override
				// and the listener be removed.
				try {
					server.calorimeterRPC.SetBitMux(BITMUX_LOW_GAIN);
				}
				catch (RPCException) {
				}
				server.removeGainOverride(this);
				server.calorimeterRPC.removeListener(listener);
				this.isResetting = false;
				server.sendRegulationData();
                
				// Report state change to clients
				double timeRelative = server.getCurrentRelativeTime();
				server.onAmplifierResetEnded(timeRelative);
			}
			catch (RPCException) {
			}
		}

		private void done() {
			stop();
		}

		private class Listener : TAM4CalorimeterAdapter {
			AmplifierResetter owner;
			internal Listener(AmplifierResetter owner) {
				this.owner = owner;
			}

			/// <summary>
			/// The send time is recorded before the call, so the periodic resend in TwinRaw counts
			/// from this attempt even if it throws. In STATE_NONE nothing is sent.
			/// </summary>
			private void sendBitMux(double time) {
				try {
					this.owner.timeLastTransmit = time;
					this.owner.hasTimeLastTransmit = true;
					switch (owner.state) {
						case STATE_SHORT_CIRCUIT:
							owner.server.device.calorimeterRPC.SetBitMux(BITMUX_SHORT_CIRCUIT);
						break;
						case STATE_RELEASE_LOW:
							owner.server.device.calorimeterRPC.SetBitMux(BITMUX_LOW_GAIN);
						break;
					}
				}
				catch (RPCException) {
				}
			}

			public override void TwinRaw(double time, double ad, double power, double heat) {
				// make sure the transmit is regularily made
				if (owner.hasTimeLastTransmit) {
						
					// Re-sends the current bit-mux setting once more than BITMUX_RESET_INTERVAL
					// has passed since the last send; the first sample only starts this clock.
					if (time - owner.timeLastTransmit > BITMUX_RESET_INTERVAL) {
						this.sendBitMux(time);
					}
				}
				else {
						this.owner.timeLastTransmit = time;
						this.owner.hasTimeLastTransmit = true;
				}
				
				switch (this.owner.state) {
					case STATE_SHORT_CIRCUIT: {
						
						double adsp = Math.Abs(power);
						if (adsp < TRESHOLD_SHORTED_HEATFLOW_OK) {
							if (!owner.hasTimeStartShortedOk) {
								this.owner.timeStartShortedOk = time;
								this.owner.hasTimeStartShortedOk = true;
							}
							else if (time - this.owner.timeStartShortedOk > DURATION_SHORTED_OK) {
								this.owner.state = STATE_RELEASE_LOW;
								this.owner.timeRelease = time;
								
								this.sendBitMux(time);
							}
						}
						else {
							// Any sample at or above the threshold restarts the settle timer, so
							// the quiet period must be continuous.
							this.owner.hasTimeStartShortedOk = false;
						}
					
					}  break;
				
					case STATE_RELEASE_LOW: {
						// Continuing the example, a release at t=130.5 ends the reset at the first
						// sample after t=160.5.
						if (time - this.owner.timeRelease > DURATION_RELEASE) {
							this.owner.state = STATE_NONE;
							owner.done();
						}
					} break;
				}
			}
            
			public void SetTwinAdGainCallback(double _time, bool hiGain, double gain) {
				this.sendBitMux(_time);
			}
		}
	}
}
