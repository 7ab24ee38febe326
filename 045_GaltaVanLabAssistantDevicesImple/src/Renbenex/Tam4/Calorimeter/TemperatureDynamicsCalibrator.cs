using System;
using System.IO;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	/// <summary>
	/// TemperatureDynamicsCalibrator fits thermal time constants for TAM4-type
	/// differential calorimeters.  It pulses the two heaters one after the other,
	/// shifts the temperature by a small step, pulses the heaters again, returns to
	/// the original temperature and pulses them once more.  The recorded heater
	/// powers, bath temperature and sensor signals are then fed to a trainer that
	/// solves for the temperature dynamics in a background thread.
	/// </summary>
	public class TemperatureDynamicsCalibrator:ICalibrator
	{
		private static readonly bool DEBUG=false;
		// the following constants are replaced by values in calibration.ini in the
		// constructor
		private static double START_WAIT=60;
        private const int NUM_INITIAL_CALIBRATIONLOOPS = 1; // the initial calibration is always done once
        private static readonly int NUM_CALIBRATIONLOOPS = DEBUG ? 1 : 2; // this is set to 1 only in debug mode
        private const double HEATER_OUTPUT=0.3;
        private static double HEATER_DURATION = DEBUG ? 10 : 600;// do heating for 10 minutes in each mode
        private static double DURATION_SHIFTED_TEMPERATURE=DEBUG?60:3600;// shift the temperature for 60 minutes
		private static double END_WAIT=DEBUG?60:3600;// end calibration, but collect data for 60 minutes
		public const double HEATSINK_TIMECONSTANT_GUESS=6500;
		public const double AMPOULE_TIMECONSTANT_GUESS=75;
		/// <summary>
		/// Temperature offset used for nudge phase 1; see getRelativeTemperature.
		/// </summary>
		private double calibrationTemperatureStep=DEBUG?0.001:0.5;
        public const double AMPOULE_HEATCAPACITY_GUESS = 14;


		private CalorimeterSupervisorServer server;
		private Listener listener;
		private bool isCalibrating;
		private NudgeSequence nudgeSequence;
		private TemperatureNudger nudger;
		private CalibrationLog calibrationLog;
		private Sequencer sequencer=new Sequencer();
		private MultiSampler multiSampler=new MultiSampler(0);
		private double uToP;

		// time at calibrations
		private AbsTime timeCalibrationStarted;

		// booleans that we wait upon
		private bool isNudgeSequenceStarted;
		private int indexCurrentAction;
		private bool pendingShouldStartNextAction;
		private bool collecting;

		private TemperatureDynamicsPeltierTrainer trainer;
		// runs the solver in a separate thread
		private SolverRunner currentSolverRunner;

		// stores the results that appear after we're done
		private ExtendedTemperatureDynamics solveResults;
		private bool solveDone;

		private double pACurrent, pBCurrent;

		private double timeOrigin;
		private bool hasTimeOrigin;
		// time data
        private IDoubleVector timeData;
        private IDoubleVector bathData;
        private IDoubleVector uHeatsinkPeltier;// monitors instantaneous heatsink peltier driver output voltage (useful for debugging)
		// raw data
        private IDoubleVector uAData;		// in V
        private IDoubleVector uBData;		// in V
        private IDoubleVector pAData;		// in W
        private IDoubleVector pBData;		// in W

		private double[] oldDAGains=new double[2];
		private double[] oldDAOffsets=new double[2];

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="server"></param>
		internal TemperatureDynamicsCalibrator( CalorimeterSupervisorServer server )
		{
			this.server=server;

			if( calibrationLog!=null )
			{
				calibrationLog.addComment( "TAM4.Calorimeter.TemperatureDynamicsCalibrator called");
			}

			// The ini values replace static fields, so they apply to every instance of this class.
			// Values are read with HMS time units, and a missing key keeps the default.
			try
			{
				IniFile calibrationIniFile=new IniFile( FF.GetCalibrationIniPath(), IniFile.Permissions.ReadOnly );
				if( calibrationIniFile!=null )
				{
					// try reading the ini file settings and overriding those default time settings/constants
					if( calibrationLog!=null )
					{
						calibrationLog.addComment( "TAM4.Calorimeter.TemperatureDynamicsCalibrator overriding defaults using calibration.ini file");
					}

					double?	temp=calibrationIniFile.ReadDoubleAndConvert( "tam4_calorimeter_temperature_dynamics", "start_wait", IniFile.TimeUnits.HMS );
					if( temp!=null )
					{
						START_WAIT=temp.Value;
					}

					temp=calibrationIniFile.ReadDoubleAndConvert( "tam4_calorimeter_temperature_dynamics", "end_wait", IniFile.TimeUnits.HMS );
					if( temp!=null )
					{
						END_WAIT=temp.Value;
					}

					temp=calibrationIniFile.ReadDoubleAndConvert( "tam4_calorimeter_temperature_dynamics", "heater_duration", IniFile.TimeUnits.HMS );
					if( temp!=null )
					{
						HEATER_DURATION=temp.Value;
					}

					temp=calibrationIniFile.ReadDoubleAndConvert( "tam4_calorimeter_temperature_dynamics", "duration_shifted_temperature", IniFile.TimeUnits.HMS );
					if( temp!=null )
					{
						DURATION_SHIFTED_TEMPERATURE=temp.Value;
					}
				}
			}
			catch( Exception e )
			{
				if( calibrationLog!=null )
				{
					calibrationLog.addComment( e.Message );
				}
			}

			listener=new Listener( this );
			nudgeSequence=new NudgeSequence( this );

			// Column names must match those used in Input and in MultiSampler_SampleAssembled.
			multiSampler.AddColumn( "uA", true );
			multiSampler.AddColumn( "uB", false );
			multiSampler.AddColumn( "pOutA", false );
			multiSampler.AddColumn( "pOutB", false );
			multiSampler.AddColumn( "bathTemperature", false );
			multiSampler.AddColumn( "uHeatsinkPeltier", false );
			multiSampler.SampleAssembled+=new MultiSampleEventHandler( MultiSampler_SampleAssembled );
			
		}

		/// <summary>
		/// restore the heaters to their original state
		/// </summary>
		private void restoreState()
		{
			server.removeGainOverride( this );
			server.RemoveRegulationResendInhibit( this );
			server.RemoveADResendInhibit( this );
			DataSet volatileData=server.device.calorimeterData;
			try
			{
				if( nudger!=null )
				{
					nudger.removeNudgeSequence( nudgeSequence );
				}
				server.sendHeaterData();
				server.sendRegulationData();
			}
			catch( DataSetException e )
			{
				GaltaVan.Util.Unexpected.exception( e );
			}		
			server.RemoveHeaterGainOverride( this );
		}

		private void createBuffers()
		{
			this.timeData=new ArrayDoubleVector();
			this.bathData=new ArrayDoubleVector();
			this.uHeatsinkPeltier=new ArrayDoubleVector();
			this.uAData=new ArrayDoubleVector();
			this.uBData=new ArrayDoubleVector();
			this.pAData=new ArrayDoubleVector();
			this.pBData=new ArrayDoubleVector();
		}

		/// <summary>
		/// start this calibrator, using the given nudger/nudge sequence combo to
		/// push the ampoule around
		/// </summary>
		/// <param name="nudger"></param>
		/// <param name="calibrationLog"></param>
		public void start( TemperatureNudger nudger, CalibrationLog calibrationLog )
		{
			using( TrackedMonitorLock serverlock=server.SyncRoot.Lock() )
			{
				int cycle;
				int heater;
				int calcycle;
				int calheater;
				// A second request while a calibration is running is rejected without touching the
				// running one.
				if( isCalibrating )
				{
					if( calibrationLog!=null )
					{
						calibrationLog.addErrorReport( "Request for temperature dynamics calibration was ignored, since calibration was already in progress" );
					}
					return;
				}

				this.nudger=nudger;
				this.calibrationLog=calibrationLog;

				try
				{
					timeCalibrationStarted=AbsTime.Now;

					// temporarily turn off autocalibration
					this.server.AddHeaterGainOverride( this, true );

					DataSet volatileData=server.device.calorimeterData;

					// prevent ad and regulation data from being re-transmitted over the RPC layer
					// to prevent the possibility of damage to the calorimeter.
					server.AddRegulationResendInhibit( this );
					server.AddADResendInhibit( this );

					// Regulation is moved off heater A and its PID is zeroed so that only the DA
					// override from HeaterOutputSetter drives the heater during pulses.
					server.CacheSetRegulationHeater(HeaterId.X, HeaterId.X, HeaterId.A, 0.0);

					// force the regulation method to zero so that the setting for calibration output can be
					// applied to heater A.
					server.calorimeterRPC.SetRegulationMethod(0,0.0,0.0,0.0);
					// set PID factors to all zero, to make sure the setting is only for calibratiuon output.
					server.calorimeterRPC.SetRegulationPID(0,0.0,0.0,0.0);
					server.addGainOverride( this, false );

					server.calorimeterRPC.SetReportEnable("TwinHeaterOutput",true);
					server.calorimeterRPC.SetDifferentialMeasurement( false );

					// yuck, how to use OO here?
					uToP=volatileData.getRawFloat("persistentData.publicData.adCoefficients.uToP");

					// Buffers and the trainer are replaced for every run, so no samples carry over
					// from an earlier run.
					createBuffers();
					trainer=new TemperatureDynamicsPeltierTrainer();
					trainer.beginFit();
					solveResults=null;
					solveDone=false;

					if( calibrationLog!=null )
					{
						calibrationLog.addComment( "TAM4.Calorimeter.TemperatureDynamicsCalibrator.Start called");
					}

					sequencer=new Sequencer();
					isNudgeSequenceStarted=false;
					pendingShouldStartNextAction=false;
					// -1 means no nudge phase is active yet; actionStarted sets the real index.
					indexCurrentAction=-1;

					// add sequence stuff here
					// wait until the nudge sequence starts
					sequencer.addCondition( new NudgeStartCondition( this ) );

					// start off with both at zero voltage
					sequencer.addAction( new HeaterOutputSetter( this, 0, 0.0 ) );
					// Initial pulses run heater on, then off. The loops at the shifted and the
					// restored temperature wait first and then switch on, so each pulse follows a
					// settled off period.
					sequencer.addWait( START_WAIT );
					// produce one pulse in heater A and one in heater B, 10 minutes per half period
					for( cycle=0; cycle<NUM_INITIAL_CALIBRATIONLOOPS; cycle++ )
					{
						for( heater=0; heater<2; heater++ )
						{
							sequencer.addAction(new HeaterOutputSetter(this, heater, TemperatureDynamicsCalibrator.HEATER_OUTPUT));
							sequencer.addWait(HEATER_DURATION);
							sequencer.addAction(new HeaterOutputSetter(this, heater, 0.0));
							sequencer.addWait(HEATER_DURATION);
						}
					}
					// let the nudger switch us to the new temperature
					sequencer.addAction( new TemperatureToggler( this ) );
					// wait for the nudge temperature to be set
					sequencer.addCondition( new TemperatureSetCondition( this ) );
					// pulse heaters A and B in turn, with 10 minutes off
					// and 10 minutes on
					for( calcycle=0; calcycle<NUM_CALIBRATIONLOOPS; calcycle++ )
					{
						for( calheater=0; calheater<2; calheater++ )
						{
							sequencer.addWait( HEATER_DURATION );
							sequencer.addAction( new HeaterOutputSetter( this, calheater, TemperatureDynamicsCalibrator.HEATER_OUTPUT ) );
							sequencer.addWait( HEATER_DURATION );
							sequencer.addAction( new HeaterOutputSetter( this, calheater, 0.0 ) );
						}
					}
					// wait to ensure we're out of nudging land
					sequencer.addWait( DURATION_SHIFTED_TEMPERATURE );
					// reset the temperature back to its original value
					sequencer.addAction( new TemperatureToggler( this ) );

					// wait for the nudger to switch us back to the original temperature
					sequencer.addCondition( new TemperatureSetCondition( this ) );

					// redo the HEATER_DURATION/heater/HEATERDURATION/heater waiting
					// trick now that we're back to normal temperature
					for( cycle=0; cycle<NUM_CALIBRATIONLOOPS; cycle++ )
					{
						for( heater=0; heater<2; heater++ )
						{
							sequencer.addWait(HEATER_DURATION);
							sequencer.addAction(new HeaterOutputSetter(this, heater, TemperatureDynamicsCalibrator.HEATER_OUTPUT));
							sequencer.addWait(HEATER_DURATION);
							sequencer.addAction(new HeaterOutputSetter(this, heater, 0.0));
						}
					}

                    // wait to let the system come back to its steady state
					sequencer.addWait(END_WAIT);

					// go into a special state where we're just waiting for
					// a result to appear
					sequencer.addAction( new StartSolve( this ) );

					// ask if the background thread is done
					sequencer.addCondition( new SolveDoneCondition( this ) );

					// restore the state and store the results
					sequencer.addAction( new Done( this ) );

					// bind ourselves to the sequence
					server.calorimeterRPC.addListener( listener );

					isCalibrating=true;

					volatileData.setBoolean( "volatileData.publicData.stateData.isCalibratingTemperatureDynamics", true );

					server.getCurrentRelativeTime();
					sequencer.initialize();

					// The nudge sequence is handed over last, after the sequencer is initialized,
					// because NudgeStartCondition waits on its start callback.
					this.nudger.addPendingNudgeSequence( nudgeSequence );
				}
				catch( GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException e )
				{
					logException( e );
					restoreState();
				}
				catch( DataSetException c )
				{
					logException( c );
					restoreState();
				}
			}
		}

		/// <summary>
		/// stop an in-progress sequence
		/// </summary>
		public void Stop()
		{
			using( TrackedMonitorLock serverlock=server.SyncRoot.Lock() )
			{
				double timeDone;
				logEvent( "Calibration aborted" );
				collecting=false;

				if( isCalibrating )
				{
					server.calorimeterRPC.removeListener( listener );

					isCalibrating=false;
					restoreState();
					try
					{
						server.calorimeterRPC.SetReportEnable("TwinHeaterOutput",false);

						DataSet volatileData=server.device.calorimeterData;
						volatileData.setBoolean( "volatileData.publicData.stateData.isCalibratingTemperatureDynamics", false );
						timeDone=server.getCurrentRelativeTime();
						server.onGainRatioCalibrationAborted(timeDone);
					}
					catch( GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException e )
					{
						logException( e );
					}
				}
			}
		}

		#region ICalibrator Members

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
				return sequencer.CalculateApproximateTimeLeft();
			}
		}

		#endregion

		/// <summary>
		/// dump all raw data to disk before solving
		/// </summary>
		private void saveRawData()
		{
			try
			{
				string filename=server.device.getCalibrationDataFilename("tempDynRaw");
				using( Stream outStream=DataSetFile.createOutputStream( filename ) )
				{
					BinaryWriter w=new BinaryWriter( outStream );
                    // All seven buffers grow together in inputRaw, so the count of timeData holds
                    // for every one of them.
                    int n = this.timeData.Count;
					double[] temp=new double[n*7];
					int cursor=0;
					for( int i=0; i<n; i++ )
					{
						temp[cursor++]=this.timeData[i];
						temp[cursor++]=this.bathData[i];
                        temp[cursor++] = this.uHeatsinkPeltier[i];
						temp[cursor++]=this.uAData[i];
						temp[cursor++]=this.uBData[i];
						temp[cursor++]=this.pAData[i];
						temp[cursor++]=this.pBData[i];
					}
					w.Write( n );
					for( int i=0; i<temp.Length; i++ )
					{
						w.Write( temp[i] );
					}

					w.Close();
				}
			}
			catch( IOException e )
			{
				logException( e );
			}
		}

		/// <summary>
		/// helper routine:  store the results once they arrive in the DataSet
		/// </summary>
		/// <param name="results"></param>
		private void storeResults( ExtendedTemperatureDynamics results )
		{
			DataSet volatileData=server.device.calorimeterData;
			try
			{
				// A null result (for example after a failed solve) leaves the previous calibration
				// values untouched.
				if( results!=null )
				{
					// The fitted coefficients pass through StripInsignificantDigits with 5 before
					// they are stored; uHeatsinkToDT and tauBath are stored as computed.
					const int ROUNDOUT=5;
					DataSet tdData=volatileData.getDataSet( "persistentData.publicData.temperatureDynamics" );
					// Holding the write lock makes all the temperature dynamics fields change
					// together for readers.
					using(tdData.Lock(LockType.WRITE))
					{
						tdData.setFloat( "uAToDT", DoubleUtilities.StripInsignificantDigits( results.uAToDT, ROUNDOUT ) );
						tdData.setFloat( "uBToDT", DoubleUtilities.StripInsignificantDigits( results.uBToDT, ROUNDOUT ) );
						tdData.setFloat( "uAToDTDt", DoubleUtilities.StripInsignificantDigits( results.uAToDTDt, ROUNDOUT ) );
						tdData.setFloat( "uBToDTDt", DoubleUtilities.StripInsignificantDigits( results.uBToDTDt, ROUNDOUT ) );
						tdData.setFloat( "DTBathToDTDt", DoubleUtilities.StripInsignificantDigits( results.DTBathToDTDt, ROUNDOUT ) );
						tdData.setFloat( "uHeatsinkToDT", results.uHeatsinkPeltierToDT );
						tdData.setFloat( "uHeatsinkOffset", DoubleUtilities.StripInsignificantDigits( results.uHeatsinkPeltierOffset, ROUNDOUT ) );
						tdData.setFloat( "tauBath", results.tauBath);
                        if (timeCalibrationStarted.Valid)
                            tdData.setTime("timeLastCalibration", timeCalibrationStarted.ToDouble());
                        else
                            tdData.setTime("timeLastCalibration", null);

                        // Read at the end of the run, not at its start; NaN is stored as null.
                        double temperature = server.getTemperature(AbsTime.Undefined);
                        if (!double.IsNaN(temperature))
                            tdData.setFloat("temperatureLastCalibration", temperature);
                        else
                            tdData.setFloat("temperatureLastCalibration", null);
					}
				}
			}
			catch( DataSetException e )
			{
				logException( e );
			}
		}

		/// <summary>
		/// helper routine:  restore pre-sequence conditions and store results
		/// </summary>
		/// <param name="results"></param>
		private void calibrationDone( ExtendedTemperatureDynamics results )
		{
			using( TrackedMonitorLock serverlock=server.SyncRoot.Lock() )
			{
				logEvent( "Calibration done" );

				DataSet volatileData=server.device.calorimeterData;
				restoreState();

				storeResults( results );

				try
				{
					server.calorimeterRPC.SetReportEnable("TwinHeaterOutput",false);

					AbsTime timeDone=AbsTime.Now;
				}
				catch( GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException e )
				{
					logException( e );
				}

				volatileData.setBoolean( "volatileData.publicData.stateData.isCalibratingTemperatureDynamics", false );

				server.calorimeterRPC.removeListener( listener );

				isCalibrating=false;

				server.FlagCalibratedConstantsChanged();
			}
		}

		/// <summary>
		/// little helpers for logging events, since the calibrationLog
		/// references can be null
		/// </summary>
		/// <param name="description"></param>
		private void logEvent( string description )
		{
			if( calibrationLog!=null )
			{
				calibrationLog.addComment( description );
			}
		}

		private void logError( string description )
		{
			if( calibrationLog!=null )
			{
				calibrationLog.addErrorReport( description );
			}
		}

		private void logException( Exception e )
		{
			if( calibrationLog!=null )
			{
				calibrationLog.addExceptionReport( e );
			}
		}

		#region listener related stuff

		/// <summary>
		/// listener for events from the device.  processes the events fed from an RPC
		/// server, and feeds them to the multi sampler
		/// </summary>
		private class Listener:TAM4CalorimeterAdapter
		{
			private TemperatureDynamicsCalibrator owner;

			/// <summary>
			/// constructor
			/// </summary>
			/// <param name="owner"></param>
			internal Listener( TemperatureDynamicsCalibrator owner )
			{
				this.owner=owner;
			}

			/// <summary>
			/// Turns a heater DA setting into a power estimate in watts: V = output * 0.00225, P =
			/// V * V * R. For the calibration setting 0.3 with R = 50 this gives V = 0.000675 and P
			/// ≈ 2.28e-5 W; with R = 53 it is ≈ 2.41e-5 W.
			/// </summary>
			private void setCurrentHeaterOutput( int heater, double output )
			{
				double R=50.0;
				double PERVOLT=0.00225;
				double V;
				double P;
                CalorimeterType? calType = owner.GetCalorimeterType();
                CalorimeterType typeOrDefault = calType.GetValueOrDefault();
                // Without a known calorimeter type the 50 ohm default stays in place.
                if (calType.HasValue)
                {
                    switch (typeOrDefault)
                    {
                        case CalorimeterType.Microcal:
                            R = 53.0;
                            break;
                        default:
                            break;
                    }
                }
				V=output*PERVOLT;
				P=V*V*R;
				// Only heaters 0 (A) and 1 (B) are tracked; any other index is ignored.
				switch( heater )
				{
					case 0:
						owner.pACurrent=P;
						break;
					case 1:
						owner.pBCurrent=P;
						break;
				}
			}

			/// <summary>
			/// Every raw twin report records the two sensor voltages together with the heater
			/// powers last seen, then drives the sequencer clock, so waits and conditions only
			/// advance while reports keep arriving.
			/// </summary>
			public override void TwinSeparateRaw(double _time, double powerA, double powerB)
			{
				AbsTime timeAbs=owner.server.calorimeterRPC.toAbsTime( _time );

				using( TrackedMonitorLock serverLock=owner.server.SyncRoot.Lock() )
				{
					// Converts the reported powers back to sensor voltages by dividing by the uToP
					// factor read in start(); the trainer is fed voltages, not powers.
					double uA=powerA/owner.uToP;
					double uB=powerB/owner.uToP;
					owner.multiSampler.Input( "uA", timeAbs, uA );
					owner.multiSampler.Input( "uB", timeAbs, uB );
					owner.multiSampler.Input( "pOutA", timeAbs, owner.pACurrent );
					owner.multiSampler.Input( "pOutB", timeAbs, owner.pBCurrent );
				}

				// Polled outside the server lock; actions and conditions run from here take the
				// lock themselves where they need it.
				Sequencer sequencer=owner.sequencer;
				if( sequencer!=null )
				{
					sequencer.poll( _time );
				}
			}

			public override void TwinHeaterOutput( double time, float aOut, float bOut, float xOut )
			{
				setCurrentHeaterOutput( 0, aOut );
				setCurrentHeaterOutput( 1, bOut );
			}


			public override void SetDAOutputOverrideCallback(double _time, int heater, double da)
			{
				setCurrentHeaterOutput( heater, da );
			}

			/// <summary>
			/// NaN and infinite Peltier readings are dropped here so that they never reach a
			/// sample.
			/// </summary>
			public override void PeltierAD(double time, float uPeltier)
			{
				AbsTime timeAbs=owner.server.calorimeterRPC.toAbsTime( time );
				// block out invalid reports
				if(!double.IsNaN(uPeltier) && !double.IsInfinity(uPeltier))
				{
					using( TrackedMonitorLock serverLock=owner.server.SyncRoot.Lock() )
					{
						owner.multiSampler.Input( "uHeatsinkPeltier", timeAbs, uPeltier );
					}
				}
			}
		}
		#endregion

		#region sequencer commands

		/// <summary>
		/// little condition that just waits until the nudger starts the nudge sequence.
		/// </summary>
		private class NudgeStartCondition:Sequencer.Condition,Sequencer.ActionOrCondition
		{
			TemperatureDynamicsCalibrator owner;

			internal NudgeStartCondition( TemperatureDynamicsCalibrator owner )
			{
				this.owner=owner;
			}

            public void initialize()
			{
				owner.logEvent( "Waiting for nudge sequence to start" );
			}

            public bool isSatisfied()
			{
				bool answer=owner.isNudgeSequenceStarted;
				if( answer )
				{
					owner.logEvent( "Nudge sequence is started" );
				}
				return answer;
			}

            public double ApproximateRemainingDuration(bool isInited)
			{
				return 0;
			}

		}

		/// <summary>
		/// little action that just sets a boolean to true
		/// </summary>
		private class TemperatureToggler:Sequencer.Action,Sequencer.ActionOrCondition
		{
			TemperatureDynamicsCalibrator owner;

			internal TemperatureToggler( TemperatureDynamicsCalibrator owner )
			{
				this.owner=owner;
			}

			/// <summary>
			/// Starts the temperature handshake: shouldStartNextAction in NudgeSequence returns
			/// this flag, and actionStarted clears it once the nudger has entered the next phase,
			/// which is what TemperatureSetCondition waits for.
			/// </summary>
			public void execute()
			{
				owner.pendingShouldStartNextAction=true;
			}
		}

		/// <summary>
		/// little condition that just waits until a boolean gets false
		/// </summary>
		private class TemperatureSetCondition:Sequencer.Condition,Sequencer.ActionOrCondition
		{
			TemperatureDynamicsCalibrator owner;

			internal TemperatureSetCondition( TemperatureDynamicsCalibrator owner )
			{
				this.owner=owner;
			}

            public void initialize()
			{
			}


            /// <summary>
            /// True once the nudger has entered the requested temperature phase and actionStarted
            /// has cleared the pending flag.
            /// </summary>
            public bool isSatisfied()
			{
				return !owner.pendingShouldStartNextAction;
			}
            public double ApproximateRemainingDuration(bool isInited)
			{
				return 0;
			}

		}
		/// <summary>
		/// sets a heater output
		/// </summary>
		private class HeaterOutputSetter:Sequencer.Action,Sequencer.ActionOrCondition
		{
			TemperatureDynamicsCalibrator owner;
			int indexHeater;
			double output;

			internal HeaterOutputSetter( TemperatureDynamicsCalibrator owner,
				int indexHeater,
				double output )
			{
				this.owner=owner;
				this.indexHeater=indexHeater;
				this.output=output;
			}

			public void execute()
			{
				try
				{
					// An RPC failure here is swallowed, and the sequence continues with the heater
					// left in its previous state.
					owner.server.calorimeterRPC.SetDAOutputOverride( indexHeater, output );
				}
				catch( GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException )
				{
					// no way to recover, so just ignore it and let the timeout fail this
				}
			}
		}

		/// <summary>
		/// stops collecting data and kicks off the background thread
		/// that runs the solver
		/// </summary>
		private class StartSolve:Sequencer.Action,Sequencer.ActionOrCondition
		{
			TemperatureDynamicsCalibrator owner;

			internal StartSolve( TemperatureDynamicsCalibrator owner )
			{
				this.owner=owner;
			}

			/// <summary>
			/// Collection is turned off before the solver thread starts, so the buffers and the
			/// trainer stop receiving samples while the solver and saveRawData read them.
			/// </summary>
			public void execute()
			{
				owner.collecting=false;
				owner.solveResults=null;
				owner.solveDone=false;
				owner.currentSolverRunner=new SolverRunner( owner );
				ThreadEx worker=new ThreadEx(new System.Threading.ThreadStart( owner.currentSolverRunner.run ));
				worker.Priority=System.Threading.ThreadPriority.Lowest;
				worker.Start();
			}
		}

		/// <summary>
		/// waits until the background thread is done
		/// </summary>
		private class SolveDoneCondition:Sequencer.Condition,Sequencer.ActionOrCondition
		{
			TemperatureDynamicsCalibrator owner;

			internal SolveDoneCondition( TemperatureDynamicsCalibrator owner )
			{
				this.owner=owner;
			}

            public void initialize()
			{
			}

            public bool isSatisfied()
			{
				return owner.solveDone;
			}
            public double ApproximateRemainingDuration(bool isInited)
			{
				return 0;
			}
		}

		private class Done:Sequencer.Action,Sequencer.ActionOrCondition
		{
			TemperatureDynamicsCalibrator owner;
			
			internal Done( TemperatureDynamicsCalibrator owner )
			{
				this.owner=owner;
			}

			public void execute()
			{
				owner.calibrationDone( owner.solveResults );
			}
		}

		#endregion

		#region nudge sequence
		/// <summary>
		/// nudge sequence for the nudger.  The nudger stays at the upper
		/// temperature between the heater pulse sequences, instead of going
		/// to the lower temperature for extended wait periods.
		/// </summary>
		private class NudgeSequence:TemperatureNudgeSequence
		{
			TemperatureDynamicsCalibrator owner;

			internal NudgeSequence( TemperatureDynamicsCalibrator owner )
			{
				this.owner=owner;
			}

            public int getNumActions()
			{
				return 3;
			}

            /// <summary>
            /// Approximate phase lengths for the nudger, in seconds. With the default settings
            /// phase 0 is 60 + 2*600 = 1260, phase 1 is 2*2*600 + 3600 = 6000, and phase 2 is
            /// 2*2*600 + 3600 = 6000.
            /// </summary>
            public double getApproximateWait(int index)
			{
				switch( index )
				{
					case 0:
                        return TemperatureDynamicsCalibrator.START_WAIT + 2d*TemperatureDynamicsCalibrator.HEATER_DURATION;
					case 1:
						return TemperatureDynamicsCalibrator.NUM_CALIBRATIONLOOPS*2*TemperatureDynamicsCalibrator.HEATER_DURATION
                             + TemperatureDynamicsCalibrator.DURATION_SHIFTED_TEMPERATURE;
					case 2:
						return TemperatureDynamicsCalibrator.NUM_CALIBRATIONLOOPS*2*TemperatureDynamicsCalibrator.HEATER_DURATION
                            + TemperatureDynamicsCalibrator.END_WAIT;
				}
				return 0;
			}

            /// <summary>
            /// Only phase 1 runs at the shifted temperature, offset by calibrationTemperatureStep
            /// (0.5 by default); phases 0 and 2 run at the original temperature.
            /// </summary>
            public double getRelativeTemperature(int index)
			{
				if( index==1 )
				{
					return owner.calibrationTemperatureStep;
				}
				return 0;
			}

            /// <summary>
            /// Data collection starts with the nudge sequence, so nothing recorded before the
            /// nudger takes over reaches the buffers or the trainer.
            /// </summary>
            public void start()
			{
				owner.isNudgeSequenceStarted=true;
				// turn on collecting--hey, this seems to be the right time
				owner.collecting=true;
			}


			/// <summary>
			/// should we start this temperature phase?  If the phase is a temperature
			/// phase, look at the pending boolean
			/// </summary>
			/// <returns></returns>
            public bool shouldStartNextAction()
			{
				switch( owner.indexCurrentAction )
				{
					case 0:
					case 1:
						return owner.pendingShouldStartNextAction;
				}
				return true;
			}

            /// <summary>
            /// Clearing the pending flag here releases the TemperatureSetCondition that follows
            /// each TemperatureToggler in the sequence.
            /// </summary>
            public void actionStarted(int index)
			{
				owner.logEvent( "Entered temperature phase #"+index );
				owner.pendingShouldStartNextAction=false;
				owner.indexCurrentAction=index;
			}
            public void stop()
			{
				owner.indexCurrentAction=-1;
			}

			
		}

		#endregion

		#region top level runner
		/// <summary>
		/// little class used to run the optmizer in a background thread.
		/// </summary>
		private class SolverRunner
		{
			TemperatureDynamicsCalibrator owner;

			internal SolverRunner( TemperatureDynamicsCalibrator owner )
			{
				this.owner=owner;
			}

			/// <summary>
			/// Runs on the low-priority worker thread that StartSolve creates. The raw data is
			/// written to disk before solving, so TrainToFile can repeat the fit later.
			/// </summary>
			public void run()
			{
				System.Threading.Thread.CurrentThread.Priority=System.Threading.ThreadPriority.Lowest;

				try
				{
					owner.saveRawData();

					double temperature=owner.server.getTemperature(AbsTime.Undefined);

					CalorimeterType? calType = owner.GetCalorimeterType();
					PeltierElementType peltierElementType=owner.GetAmpoulePeltierElementType();

					// Both initial guesses depend on the calorimeter type, and the uToDT guess
					// also depends on the ampoule Peltier type. The same uToDT guess is passed for
					// the A and B channels.
					double heatsinkTimeConstantGuess=CalculateEstimateHeatsinkTimeConstant( temperature, calType );
					DoubleEx uToDTGuess=CalculateEstimatedUToDT(temperature, calType, peltierElementType );

					owner.solveResults=owner.trainer.solve(heatsinkTimeConstantGuess, TemperatureDynamicsCalibrator.AMPOULE_TIMECONSTANT_GUESS, AMPOULE_HEATCAPACITY_GUESS, uToDTGuess, uToDTGuess);
				}
				finally
				{
					// Set in finally so that SolveDoneCondition is met even when the solve throws;
					// the sequence then reaches Done with solveResults still null, and
					// storeResults writes nothing.
					owner.solveDone=true;
				}
			}
		}
		#endregion

		/// <summary>
		/// Reads the file written by saveRawData and repeats the fit in line with the fixed default
		/// guesses. An IOException, including a missing file, ends it quietly.
		/// </summary>
		internal void TrainToFile()
		{
			this.trainer=new TemperatureDynamicsPeltierTrainer();
			this.trainer.beginFit();
			try
			{
				string filename=server.device.getCalibrationDataFilename("tempDynRaw");
				using( Stream inStream=DataSetFile.openInputStream( filename ) )
				{
					BinaryReader r=new BinaryReader( inStream );
					// The record order must match saveRawData; note that the trainer takes its
					// arguments in a different order from the file.
					int n=r.ReadInt32();

					for( int i=0; i<n; i++ )
					{
						double timeData=r.ReadDouble();
						double bathData=r.ReadDouble();
						double uPeltierData=r.ReadDouble();
						double uAData=r.ReadDouble();
						double uBData=r.ReadDouble();
						double pAData=r.ReadDouble();
						double pBData=r.ReadDouble();
						this.trainer.inputRaw(timeData,uAData,uBData,pAData,pBData,bathData,uPeltierData);
					}
					// now solve this thing in line

					DoubleEx uToDT=DoubleEx.Undefined;
					DoubleEx uHeatsink=DoubleEx.Undefined;
					ExtendedTemperatureDynamics result=this.trainer.solve(TemperatureDynamicsCalibrator.HEATSINK_TIMECONSTANT_GUESS,
						TemperatureDynamicsCalibrator.AMPOULE_TIMECONSTANT_GUESS,TemperatureDynamicsCalibrator.AMPOULE_HEATCAPACITY_GUESS,uToDT,uHeatsink);
				}

			}
			catch( IOException )
			{
			}
		}

		internal void InputBathTemperature(AbsTime time,double bathTemperature)
		{
			using( TrackedMonitorLock serverlock=server.SyncRoot.Lock() )
			{
				multiSampler.Input("bathTemperature",time,bathTemperature);
			}
		}
		/// <summary>
		/// Fires when the multi sampler has assembled a complete row of all six columns; rows are
		/// dropped while collecting is off.
		/// </summary>
		void MultiSampler_SampleAssembled(object source, MultiSampleEventArgs e)
		{
			if (!this.collecting)
				return;
			double uA=e.GetValueOf("uA");
			double uB=e.GetValueOf("uB");
			double pOutA=e.GetValueOf("pOutA");
			double pOutB=e.GetValueOf("pOutB");
			double bathTemperature=e.GetValueOf("bathTemperature");
			double uHeatsinkPeltier = e.GetValueOf("uHeatsinkPeltier");
            this.inputRaw(e.Time.ToDouble(), uA, uB, pOutA, pOutB, bathTemperature, uHeatsinkPeltier);
		}

		/// <summary>
		/// Times are stored relative to the first sample collected; timeOrigin is set only once, on
		/// the first call with collecting set.
		/// </summary>
		private void inputRaw(double _time, double uA, double uB,
			double pOutA,double pOutB,
			double bathTemperature,double uHeatsinkPeltier)
		{
			if (!this.collecting)
				return;
			if (!this.hasTimeOrigin)
			{
				this.timeOrigin=_time;
				this.hasTimeOrigin=true;
			}
			this.timeData.Add(_time-this.timeOrigin);
			this.bathData.Add(bathTemperature);
            this.uHeatsinkPeltier.Add(uHeatsinkPeltier);
			this.uAData.Add(uA);
			this.uBData.Add(uB);
			this.pAData.Add(pOutA);
			this.pBData.Add(pOutB);
            // The trainer gets the same relative time and values as the buffers, so the saved raw
            // file reproduces the trainer's input.
            this.trainer.inputRaw(_time - this.timeOrigin, uA, uB, pOutA, pOutB, bathTemperature, uHeatsinkPeltier);
		}

		/// <summary>
		/// Gets the ampoule Peltier element type from the calibration data
		/// </summary>
		private PeltierElementType GetAmpoulePeltierElementType()
		{
			IntEx ampoulePeltierTypeEx = server.device.CalData.GetIntEx("persistentData.publicData.ampoulePeltierType");
			// Stored values that are missing or outside the enum map to Unknown rather than being
			// cast to an undefined enum value.
			if (ampoulePeltierTypeEx.Valid && System.Enum.IsDefined(typeof(PeltierElementType), ampoulePeltierTypeEx.Value))
				return (PeltierElementType)ampoulePeltierTypeEx.Value;
			else {
				// to avoid old flasks have null in calorimeter_type_id etc than to fail here.
				return PeltierElementType.Unknown;
			}
		}

		/// <summary>
		/// Gets the calorimeter type from the calibration data
		/// </summary>
		private CalorimeterType? GetCalorimeterType()
		{
			IntEx calorimeterTypeEx = server.device.CalData.GetIntEx("persistentData.publicData.calorimeterType");
			// The value is cast without checking that it is a defined CalorimeterType; callers
			// fall through to their default cases for unknown values.
			if (calorimeterTypeEx.Valid)
				return (CalorimeterType?)calorimeterTypeEx.Value;
			else {
				// to avoid old flasks have null in calorimeter_type_id etc than to fail here.
				return null;
			}
		}

		/// <summary>
		/// Generic Estimation based on the empirical value from all calorimeters, which may not be accurate but will work.
		/// </summary>
		public static double CalculateEstimateHeatsinkTimeConstant(double temperature, CalorimeterType? calType )
		{
			// create initial guesses for the optimization procedure
			double heatsinkTimeConstantGuess=HEATSINK_TIMECONSTANT_GUESS;

            if (calType.HasValue)
            {
                switch (calType.Value)
                {
                    case CalorimeterType.Ampoule:
                        heatsinkTimeConstantGuess = 6000.0;
                        break;
                    case CalorimeterType.VP:
                        heatsinkTimeConstantGuess = 3000.0;
                        break;
                    case CalorimeterType.Microcal:
                        heatsinkTimeConstantGuess = 2500.0;
                        break;
                    default:
                        break;
                }
            }
			return heatsinkTimeConstantGuess;
		}

		/// <summary>
		/// Generic Estimation based on the empirical value from all calorimeters, which may not be accurate but will work.
		/// </summary>
		public static DoubleEx CalculateEstimatedUToDT(double temperature, CalorimeterType? calType, PeltierElementType peltierElementType )
		{
			IntEx channelCount = IntEx.Undefined;
            if (calType.HasValue)
            {
                switch (calType.Value)
                {
                    case CalorimeterType.Ampoule:
                        channelCount = 2;
                        break;
                    case CalorimeterType.VP:
                        channelCount = 2;
                        break;
                    case CalorimeterType.Microcal:
                        channelCount = 2;
                        break;
                    default:
                        break;
                }
            }
			// create initial guesses for the optimization procedure
			DoubleEx uToDTGuess = DoubleEx.Undefined;
			// Converts Celsius to kelvin for the Seebeck evaluation, e.g. 25 °C becomes 298.15 K.
			// A NaN temperature stays NaN, and the guess then stays undefined.
			double temperatureKelvin=temperature+273.15;
			if( DoubleUtilities.IsValid(temperatureKelvin)
                && calType.HasValue)
			{
				PeltierFactoryData.PeltierPadType? peltierPadType=null;
				// VP and Microcal calorimeters get no pad type, so their guess stays undefined;
				// Peltier types not listed here do the same.
				switch (peltierElementType)
				{
					case PeltierElementType.MELCOR65:
						if (calType.HasValue && (calType.Value == CalorimeterType.VP || calType.Value == CalorimeterType.Microcal))
							peltierPadType = null;
						else
							peltierPadType = PeltierFactoryData.PeltierPadType.Melcor65Rod;
						break;
					case PeltierElementType.FERROTEC128:
						if (calType.HasValue && (calType.Value == CalorimeterType.VP || calType.Value == CalorimeterType.Microcal))
							peltierPadType = null;
						else
							peltierPadType = PeltierFactoryData.PeltierPadType.Russ128Rod;
						break;
					case PeltierElementType.FERROTEC127:
						if (calType.HasValue && (calType.Value == CalorimeterType.VP || calType.Value == CalorimeterType.Microcal))
							peltierPadType = null;
						else
							peltierPadType = PeltierFactoryData.PeltierPadType.Russ127Rod;
						break;
				}
				if( peltierPadType.HasValue && channelCount.Valid)//because we do no heatflow and heatsink peltier calibration...
				{
					double seebeckCoeff=PeltierFactoryData.EvaluateSeebeck( temperatureKelvin, peltierPadType.Value);

					// Example: with two channels and a Seebeck coefficient s, the guess is 1 / (2
					// * s).
					uToDTGuess=1.0/(channelCount.Value*seebeckCoeff);
				}
			}

			return uToDTGuess;
		}
	}
}
