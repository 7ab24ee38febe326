/*
 * Calibrates the analog-to-digital inputs of three heaters by comparing the device's own readings
 * against one external multimeter per heater. start() stores the meters, suspends normal resends,
 * overrides heater gain, loads default AD constants and subscribes to both reading sources.
 * Readings then reach two nested listeners, and each feeds a settle-and-average routine that calls
 * iterateState. iterateState steps through four states (heater off or on, crossed with voltage or
 * current), and within each state through the three heaters, storing one averaged pair per slot.
 * After the last slot, calibrationDone derives uRef and rRef per heater from the off/on
 * differences, persists them and restores normal operation.
 */
using System;
using System.Text;
using GaltaVan.DataSets;
using GaltaVan.Diagnostics;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.ServerCore;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
using DataSet=GaltaVan.DataSets.DataSet;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	internal class HeaterADCalibrator: ICalibrator
	{
		/// <summary>
		/// With DEBUG false, a switch waits 20 time units, rejects up to 10 readings per source and
		/// then needs at least 2 accepted readings per source.
		/// </summary>
		private static readonly bool DEBUG = false;
		private static readonly double SWITCH_OUTPUT_DELAY = DEBUG ? 1 : 20;
		private static readonly int SWITCH_OUTPUT_MULTIMETER_REJECTS = DEBUG ? 1 : 10;
		private static readonly int NUM_REQUIRED_MULTIMETER_READOUTS = DEBUG ? 1 : 2;
		private static readonly int SWITCH_OUTPUT_AD_REJECTS = DEBUG ? 1 : 10;
		private static readonly int NUM_REQUIRED_AD_READOUTS = DEBUG ? 1 : 2;
		/// <summary>
		/// Receives heater measurements from the calorimeter RPC and forwards the one value that
		/// matters for the current heater and measurement kind.
		/// </summary>
		private class RPCListener: TAM4CalorimeterAdapter
		{
			private HeaterADCalibrator owner;

			internal RPCListener( HeaterADCalibrator owner )
			{
				this.owner = owner;
			}

			/// <summary>
			/// Does nothing: the calibrator gives no response to override acknowledgements.
			/// </summary>
			public override void SetDAOutputOverrideCallback(
				double time, int heater, double da )
			{
			}

			public override void HeaterMeasurement(
				double time, float uAInternal, float uAExternal,
				float uBInternal, float uBExternal, float uX,
				float iRefA, float iRefB, float iRefX, float uRef )
			{
				// In states 2 and 3 the current bit is set, so the reference current channel is
				// read; in states 0 and 1 the voltage channel is read.
				bool isCurrentState = (owner.state & STATE_BIT_CURRENT) != 0;
				int iHeater = owner.indexCurrentHeater;
				float reading = 0;

				switch (iHeater)
				{
					case 0:
						reading = isCurrentState ? iRefA : uAExternal;
						break;
					case 1:
						reading = isCurrentState ? iRefB : uBExternal;
						break;
					case 2:
						reading = isCurrentState ? iRefX : uX;
						break;
					default:
						// A heater index of -1, which is used between states and after
						// calibration, drops the measurement.
						return;
				}

				// The device timestamp is converted to absolute time so that the AD delta timer
				// works on the same kind of clock value as the multimeter path.
				double absTime = owner.calorimeterRPC.toAbsTime(time).ToDouble();
				owner.inputADReadout(absTime, reading);
			}
		}

		/// <summary>
		/// One instance per multimeter; its index ties the meter to the heater whose readings it
		/// may contribute.
		/// </summary>
		private class MultimeterListener: SingleChannelMultimeterListener
		{
			private HeaterADCalibrator owner;
			private int index;

			internal MultimeterListener( HeaterADCalibrator owner, int index )
			{
				this.owner = owner;
				this.index = index;
			}

			public void readout( double time, double value )
			{
				if (!owner.isCalibrating)
					return;

				// Only the meter paired with the heater now being driven counts. While
				// indexMeasuredHeater is -1 during a state change, every meter is ignored.
				if (index != owner.indexMeasuredHeater)
					return;

				owner.inputMultimeterReadout(time, value);
			}
		}

		private CalorimeterSupervisorServer server;
		private TAM4CalorimeterRPC calorimeterRPC;
		private IDetailedLogger logger;
		private CalibrationLog calibrationLog;
		private SingleChannelMultimeter[] multimeters;
		private double outputScale=0.7;
		private double[] refResistances;
		private HeaterADCalibrator.RPCListener rpcListener;
		private MultimeterListener[] multimeterListeners;
		private bool isCalibrating;
		/// <summary>
		/// State value 0 to 3 while calibrating: bit 0 means heater on and bit 1 means current
		/// measurement. STATE_NONE marks idle.
		/// </summary>
		private int state = STATE_NONE;
		private int indexCurrentHeater = -1;
		/// <summary>
		/// Heater whose DA output is currently overridden. initializeHeater zeroes this heater's
		/// output before switching to another one.
		/// </summary>
		private int indexMeasuredHeater;
		private AbsTime timeStartCalibration;
		/// <summary>
		/// Each source keeps its own delta timer, so the elapsed time is counted separately per
		/// reading stream. Both timers are reset at start.
		/// </summary>
		private DoubleDelta multimeterDeltaTimer = new DoubleDelta();
		private DoubleDelta adDeltaTimer = new DoubleDelta();

		private const double DEFAULT_UREF = 2.5;
		private const double DEFAULT_RREF = 50;
		private const int STATE_NONE = -1;
		private const int STATE_START = 0;
		private const int STATE_BIT_HEATER_ON = 1;
		private const int STATE_BIT_VOLTAGE = 0x0<<0;
		private const int STATE_BIT_CURRENT = 0x1<<1;
		private const int NUM_STATES = 1<<2;
		private const int NUM_HEATERS = 3;
		/// <summary>
		/// Remaining settle time per source. These values count down by the elapsed time between
		/// readings.
		/// </summary>
		private double multimeterTimedown;
		private double adTimedown;
		/// <summary>
		/// Readings still to discard per source after settling.
		/// </summary>
		private int multimeterCountdown;
		private int adCountdown;
		private double sumMultimeterReadouts;
		private int nMultimeterReadouts;
		private double sumADReadouts;
		private int nADReadouts;
		/// <summary>
		/// Averaged readings indexed as [heater][state].
		/// </summary>
		private double[][] adReadouts;
		private double[][] multimeterReadouts;

		internal HeaterADCalibrator( 
			CalorimeterSupervisorServer server,
			IDetailedLogger logger,
			CalibrationLog calibrationLog )
		{
			this.server = server;
			this.calorimeterRPC = server.calorimeterRPC;
			this.calibrationLog = calibrationLog;
			this.logger = logger;
			this.rpcListener = new RPCListener( this );
			this.adReadouts = new double[NUM_HEATERS][];
			this.multimeterReadouts = new double[NUM_HEATERS][];
			this.multimeterListeners = new MultimeterListener[NUM_HEATERS];
			for (int i=0; i<NUM_HEATERS; ++i)
			{
				this.adReadouts[i] = new double[NUM_STATES];
				this.multimeterReadouts[i] = new double[NUM_STATES];
				this.multimeterListeners[i] = new MultimeterListener( this, i );
			}
		}

		/// <summary>
		/// Undoes everything start() set up: it resends regulation and heater data, stops and
		/// unhooks every meter, and drops the RPC listener, gain override and both resend inhibits.
		/// </summary>
		private void restoreState()
		{
			this.server.sendRegulationData();
			this.server.sendHeaterData();

			for( int i=0; i<this.multimeters.Length; ++i )
			{
				this.multimeters[i].stop();
				this.multimeters[i].removeListener( this.multimeterListeners[i] );
			}

			this.calorimeterRPC.removeListener( this.rpcListener );
			this.server.RemoveHeaterGainOverride( this );
			this.server.RemoveADResendInhibit( this );
			this.server.RemoveRegulationResendInhibit( this );
		}

		/// <summary>
		/// Ignored if a calibration is already running. refResistances is cloned so that later
		/// changes by the caller do not affect the current computation.
		/// </summary>
		public void start(
			SingleChannelMultimeter[] multimeters,
			double[] refResistances )
		{
			using(TrackedMonitorLock smlock = server.SyncRoot.Lock())
			{
				if( this.isCalibrating )
					return;

				// Save multimeters and other stuff.
				this.multimeters = multimeters;
				this.refResistances = (double[])refResistances.Clone();

				try
				{
					DataSet calorimeterData = this.server.device.calorimeterData;

					// Inhibits and the gain override are registered before any output is driven,
					// so normal resends cannot overwrite the calibration settings.
					this.server.AddADResendInhibit( this );
					this.server.AddRegulationResendInhibit( this );
					this.server.AddHeaterGainOverride( this, true );

					for( int i=0; i<NUM_HEATERS; ++i )
					{
						this.multimeters[i].start();
						this.multimeters[i].addListener( this.multimeterListeners[i] );
						this.multimeters[i].setMode( 0 );
					}

					// Every heater gets the same known default constants. calibrationDone divides
					// these back out of the AD readings.
					for( int i=0; i<NUM_HEATERS; ++i )
						this.calorimeterRPC.SetSingleHeaterADConstants( i, DEFAULT_UREF, DEFAULT_RREF );

					// The RPC listener is added only after the heaters are configured, and
					// isCalibrating is set last. Until then, multimeter readings are dropped.
					this.calorimeterRPC.addListener( this.rpcListener );

					this.state = STATE_START;
					this.indexCurrentHeater = 0;

					this.initializeState( this.state );
					this.initializeHeater( this.state, this.indexCurrentHeater );

					this.isCalibrating = true;
					calorimeterData.setBoolean( "volatileData.publicData.stateData.isCalibratingHeaterAD", true );

					this.server.getCurrentRelativeTime();
					this.timeStartCalibration = AbsTime.Now;

					this.multimeterDeltaTimer.reset();
					this.adDeltaTimer.reset();
				}
				catch( Exception e )
				{
					Unexpected.exception( e );
					this.isCalibrating = false;
					this.state = STATE_NONE;
					this.indexCurrentHeater = -1;
					try
					{
						this.restoreState();
						this.server.device.calorimeterData.setBoolean( "volatileData.publicData.stateData.isCalibratingHeaterAD", false );
					}
					catch( Exception e2 )
					{
						Unexpected.exception( e2 );
					}
				}
			}
		}

		public void Stop()
		{
			using(TrackedMonitorLock smlock = server.SyncRoot.Lock())
			{
				// The RPC listener is removed even when no calibration is active.
				this.calorimeterRPC.removeListener( this.rpcListener );
				if( this.isCalibrating )
				{
					this.isCalibrating = false;
					this.state = STATE_NONE;
					this.restoreState();

					
					DataSet calorimeterData = this.server.device.calorimeterData;
					calorimeterData.setBoolean( "volatileData.publicData.stateData.isCalibratingHeaterAD", false );
				}
			}
		}

		public bool IsActive
		{
			get
			{
				return isCalibrating;
			}
		}

		public double ApproxRemainingDuration
		{
			get
			{
				// Always reports zero; no estimate is computed.
				return 0;
			}
		}
		
		/// <summary>
		/// Runs from iterateState once all twelve slots are filled.
		/// </summary>
		private void calibrationDone()
		{
			using(TrackedMonitorLock smlock = server.SyncRoot.Lock())
			{
				this.isCalibrating = false;
				this.state = STATE_NONE;
				this.indexCurrentHeater = -1;
				DataSet calorimeterData = this.server.device.calorimeterData;
				this.restoreState();

				try
				{
					DataSet heaterAdData = calorimeterData.getDataSet( "persistentData.publicData.heaterAdData" );
					// The time is cleared before the write so the stored constants are never
					// paired with a previous calibration time while they change.
					heaterAdData.setTime( "timeLastCalibration", null );

					using(AcquiredLock l = heaterAdData.Lock( LockType.WRITE ))
					{
						StringBuilder sb = new StringBuilder();

						for( int iHeater=0; iHeater<NUM_HEATERS; ++iHeater )
						{
							sb.Length = 0;
							string s0 = String.Format( "Heater #{0} calibrated", iHeater );
							int indexHeater = iHeater;
							double[] adReadouts = this.adReadouts[iHeater];
							double[] multimeterReadouts = this.multimeterReadouts[iHeater];
							// Voltage pairs come from states 0 and 1, and current pairs from
							// states 2 and 3. A meter voltage divided by the reference resistance
							// gives the current.
							double u00R = multimeterReadouts[0], u01R = multimeterReadouts[1];
							double i00R = multimeterReadouts[2]/refResistances[indexHeater];
							double i01R = multimeterReadouts[3]/refResistances[indexHeater];
							// The AD readings are scaled back through the default constants:
							// voltage as reading/2.5, current as reading/2.5*50.
							double uad00R = adReadouts[0]/DEFAULT_UREF;
							double uad01R = adReadouts[1]/DEFAULT_UREF;
							double iad00R = (adReadouts[2]/DEFAULT_UREF)*DEFAULT_RREF;
							double iad01R = (adReadouts[3]/DEFAULT_UREF)*DEFAULT_RREF;
							sb.Append( "u0:"+u00R+" u1:"+u01R+" i0:"+i00R+" i1:"+i01R+Environment.NewLine );
							sb.Append( "uad0:"+adReadouts[0]+" uad1:"+adReadouts[1]+" iad0:"+adReadouts[2]+" iad1:"+adReadouts[3]+Environment.NewLine );
							sb.Append( "adu0:"+uad00R+" adu1:"+uad01R+" adi0:"+iad00R+" adi1:"+iad01R+Environment.NewLine );
							// Only off/on differences are used, so constant offsets cancel.
							// Example: meter volts 0 and 1 with AD readings 0 and 1.25 give uad 0
							// and 0.5, so uRef is 2. Meter 0 and 0.5 over a 50 ohm reference gives
							// currents 0 and 0.01; AD 0 and 0.5 gives iad 0 and 10, so rRef is
							// 10*2/0.01 = 2000.
							double uRef = ((u01R-u00R)/(uad01R-uad00R));
							// If a pair of readings did not change, the division yields an
							// infinite or NaN result, which is stored as it is.
							double rRef = (iad01R-iad00R)*uRef/(i01R-i00R);
							sb.Append( "uRef: "+uRef+" rRef: "+rRef+Environment.NewLine );
							// The raw signed values are logged above; only the magnitudes are
							// stored.
							uRef = Math.Abs(uRef);
							rRef = Math.Abs(rRef);
							this.logger.Info( s0, sb.ToString() );

							if (this.calibrationLog != null)
							{
								CalibrationLogEntry le = this.calibrationLog.beginComment();
								le.printLine("Calibrated constants for heater AD "+indexHeater);
								le.printLine("uRef: "+uRef);
								le.printLine("rRef: "+rRef);
							}

							DataSet heaterSet = heaterAdData.getDataSet( this.server.getHeaterName( indexHeater ) );
							heaterSet.setFloat( "uRef", uRef );
							heaterSet.setFloat( "rRef", rRef );
						}

						// The time stored is when the calibration started, not when it finished.
						heaterAdData.setTime( "timeLastCalibration", this.timeStartCalibration.ToDouble() );
					}

					this.server.FlagCalibratedConstantsChanged();
				}
				catch( Exception e )
				{
					if (this.calibrationLog != null)
						this.calibrationLog.addExceptionReport(e);
				}

				calorimeterData.setBoolean( "volatileData.publicData.stateData.isCalibratingHeaterAD", false );
			}
		}
		
		#region state
		/// <summary>
		/// Math.Max keeps any larger remaining wait and replaces a used-up (zero or negative) value
		/// with the full delay and reject count. The sums are restarted.
		/// </summary>
		private void initializeState( int state )
		{
			this.multimeterTimedown = Math.Max( SWITCH_OUTPUT_DELAY, this.multimeterTimedown );
			this.adTimedown = Math.Max( SWITCH_OUTPUT_DELAY, this.adTimedown );
			
			this.multimeterCountdown = Math.Max(
				SWITCH_OUTPUT_MULTIMETER_REJECTS, this.multimeterCountdown );
			this.adCountdown = Math.Max(
				SWITCH_OUTPUT_AD_REJECTS, this.adCountdown );
			
			this.sumMultimeterReadouts = 0;
			this.nMultimeterReadouts = 0;
			this.sumADReadouts = 0;
			this.nADReadouts = 0;
		}

		/// <summary>
		/// Maps the loop index to the heater identifier used for regulation. An index outside 0 to
		/// 2 falls back to the first mapping.
		/// </summary>
		private HeaterId getHeaterId( int indexHeater )
		{
			HeaterId iHeater = HeaterId.Ch4ExternalR;
			switch( indexHeater )
			{
				case(0):
					iHeater = HeaterId.Ch4ExternalR;
					break;
				case(1):
					iHeater = HeaterId.Ch3InternalR;
					break;
				case(2):
					iHeater = HeaterId.Ch4InternalR;
					break;
			}
			return iHeater;
		}
		private void initializeHeater( int state, int indexActiveHeater )
		{
			// The previously driven heater's output is zeroed first. Failures are ignored so that
			// switching can still proceed.
			if (this.indexMeasuredHeater >= 0)
			{
				try{
					this.calorimeterRPC.SetDAOutputOverride( this.indexMeasuredHeater, 0 );
				}catch(RPCException){}
			}

			this.indexMeasuredHeater = indexActiveHeater;

			// A negative index (passed by iterateState between states) leaves every heater off and
			// marks nothing as measured.
			if (state < 0 || indexActiveHeater < 0)
				return;

			// Heaters are driven at outputScale (0.7) in the odd states and at zero in the even
			// states.
			bool isHeaterOn = (state & STATE_BIT_HEATER_ON) != 0;

			double outputLevel = 0;
			if (isHeaterOn)
				outputLevel = this.outputScale;

			try{
				HeaterId iActiveHeater = getHeaterId(indexActiveHeater);
				this.calorimeterRPC.SetRegulationHeater( 1, 3, (int)iActiveHeater, 0 );

				this.calorimeterRPC.SetDAOutputOverride( indexActiveHeater, outputLevel );
			}catch(RPCException){}//Server will flag this already

			// Every switch restarts the settle time and reject counts for both sources, so
			// readings taken during the transition are never averaged.
			this.multimeterTimedown = Math.Max( SWITCH_OUTPUT_DELAY, this.multimeterTimedown );
			this.adTimedown = Math.Max( SWITCH_OUTPUT_DELAY, this.adTimedown );
			
			this.multimeterCountdown = Math.Max(
				SWITCH_OUTPUT_MULTIMETER_REJECTS, this.multimeterCountdown );
			this.adCountdown = Math.Max(
				SWITCH_OUTPUT_MULTIMETER_REJECTS, this.adCountdown );

			this.sumMultimeterReadouts = 0;
			this.nMultimeterReadouts = 0;
			this.sumADReadouts = 0;
			this.nADReadouts = 0;
		}

		/// <summary>
		/// Advances only when both sources have settled, finished rejecting and reached their
		/// minimum count. A source that reaches its minimum first keeps accumulating, so its
		/// average may cover more than 2 readings.
		/// </summary>
		private void iterateState()
		{
			if (this.multimeterTimedown > 0 || this.adTimedown > 0 ||
				this.adCountdown > 0 || this.multimeterCountdown > 0 )
				return;

			if (this.nADReadouts < NUM_REQUIRED_AD_READOUTS ||
				this.nMultimeterReadouts < NUM_REQUIRED_MULTIMETER_READOUTS )
			{
				return;
			}
			double adReadouts = this.sumADReadouts/this.nADReadouts;
			double multimeterReadouts = this.sumMultimeterReadouts/this.nMultimeterReadouts;
			this.adReadouts[this.indexCurrentHeater][this.state] = adReadouts;
			this.multimeterReadouts[this.indexCurrentHeater][this.state] = multimeterReadouts;

			// The heater index is the inner loop: each state visits heaters 0, 1 and 2 before the
			// state increments.
			this.indexCurrentHeater++;

			if (this.indexCurrentHeater >= NUM_HEATERS)
			{
				this.indexCurrentHeater = 0;
				this.state++;

				this.initializeState( this.state );
				// The last heater is switched off before the next state starts. After state 3, the
				// state becomes 4 and calibration ends.
				this.initializeHeater( this.state, -1 );

				if (this.state >= NUM_STATES)
				{
					this.calibrationDone();
					return;
				}
			}

			this.initializeHeater( this.state, this.indexCurrentHeater );
		}
		#endregion
		#region multimeter listeners
		/// <summary>
		/// Gating order: wait out this source's own settle time, then the AD settle time, then burn
		/// this meter's reject count, then wait for the AD rejects. Example: with a count of 10,
		/// nine readings return early and the tenth falls through. It is added only if the AD
		/// rejects are also finished.
		/// </summary>
		private void inputMultimeterReadout( double time, double readout )
		{
			// The delta is taken before the state check, so the timer stays current even while
			// readings are ignored.
			double dtime = this.multimeterDeltaTimer.delta( time );
			if (this.state < 0 || this.state >= NUM_STATES)
            {
                return;
            }
			
			if (this.multimeterTimedown > 0)
			{
				// The reading that brings the settle time to zero or below continues on to the
				// next checks.
				this.multimeterTimedown -= dtime;
				if (this.multimeterTimedown > 0) 
                {
                    return;
                }
			}
			
			// Waits for the other source's settle time as well, so both sources start rejecting
			// from a settled output.
			if (this.adTimedown > 0){
                return;
            }
			
			if (this.multimeterCountdown > 0) 
			{
				this.multimeterCountdown--;
				if (this.multimeterCountdown > 0 )
				{
                    return;
				}
			}
			
			if (this.adCountdown > 0) 
            {
                return;
            }

			this.sumMultimeterReadouts += readout;
			this.nMultimeterReadouts++;
			this.iterateState();
		}
		#endregion
		#region AD listener
		/// <summary>
		/// Mirror of inputMultimeterReadout, with the roles of the two sources swapped.
		/// </summary>
		private void inputADReadout( double time, double readout )
		{
			double dtime = this.adDeltaTimer.delta( time );
			if (this.state < 0 || this.state >= NUM_STATES)
            {
                return;
            }
			
			if (this.adTimedown > 0)
			{
				this.adTimedown -= dtime;
				if (this.adTimedown > 0)
                {
                    return;
                }
			}
			
			if (this.multimeterTimedown > 0)
			{
                return;
            }
			
			if (this.adCountdown > 0) 
			{
				this.adCountdown--;
				if (this.adCountdown > 0)
				{
                    return;
                }
			}

			if (this.multimeterCountdown > 0) 
            {
                return;
            }

			this.sumADReadouts += readout;
			this.nADReadouts++;
			this.iterateState();
		}
		#endregion
	}
}
