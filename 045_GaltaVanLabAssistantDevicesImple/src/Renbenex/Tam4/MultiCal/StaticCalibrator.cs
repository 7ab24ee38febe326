/*
 * Runs one heater pulse on one side of one calorimeter as a state machine that moves from
 * starting, to calibrating, to ending, to done. Start registers a supervisor listener and a
 * raw-signal handler, then requests the pulse power. The pulse only counts as running once the
 * supervisor reports an output-power change for this calorimeter; that report records the start
 * time and starts the end timer. The end comes either from the timer tick or from a raw sample
 * whose time has reached start plus duration, and either one requests zero power. The next
 * output-power report then calls Stop, sends the duration and energy to the supervisor and
 * notifies the completion listener.
 */
using System;

using GaltaVan;
using GaltaVan.IO;
using GaltaVan.Com;
using GaltaVan.Com.COMInterfaces;
using GaltaVan.Com.VBControls;
using GaltaVan.DataSets;
using GaltaVan.Threading;

using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Methods;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
	public class StaticCalibrator : ICalibrator
	{
		public interface IHeaterPulseCompletedListener
		{
			void HeaterPulseComplete( double truePower, double trueDuration );
		}

		internal StaticCalibrator( MultiCalorimeterSupervisorServer supervisorServer, int indexCalorimeter, bool referenceSide, double calibrationPower, double duration, IHeaterPulseCompletedListener completionListener )
		{
			this.supervisorServer = supervisorServer;
			this.indexCalorimeter = indexCalorimeter;
			this.referenceSide    = referenceSide;
			this.calibrationPower = calibrationPower;
			this.duration         = duration;
			// A duration of NaN or zero means an open-ended pulse: there is no tick handler,
			// ApproxRemainingDuration is infinite and TimeForTermination never fires, so only Stop
			// ends it.
			this.hasDuration      = (!Double.IsNaN(duration) && duration != 0.0);
			this.completionListener = completionListener;
			
			listener = new Listener(this);
			
			if (hasDuration)
			{
				// The timer is started by Listener once the supervisor confirms that the power was
				// set, not here.
				this.pulseEndTimer = new GaltaVan.LabAssistant.Util.SpedUpTimer( new EventHandler( pulseEndTimer_Tick ), TimeSpan.FromSeconds(duration) );
			}
			else
			{
				this.pulseEndTimer = new GaltaVan.LabAssistant.Util.SpedUpTimer();
			}
		}
		
		public void Start()
		{
			state = STATE_STARTING_CALIBRATION;
			
			supervisorServer.device.SupervisorRPC.addListener( listener );
			supervisorServer.OnRawAdd(indexCalorimeter, new RawSignalHandler(OnRaw) );

			
			// The supervisor's returned power is stored, not the requested one, and it is 0.0 if
			// the RPC fails; CurrentOutput and the reported energy both use this stored value.
			this.actualCalibrationPower = setOutputPower( calibrationPower );
			
			
			DataSet data = supervisorServer.device.multicalorimeterData;
			data.setBoolean( "volatileData." + "publicData.stateData.calorimeters[" + indexCalorimeter + "].isPerformingHeaterPulse",  true );
		}
		
		public void Stop()
		{
			state = STATE_DONE;

			setOutputPower( 0.0 ); // make sure it is OFF!

			supervisorServer.device.SupervisorRPC.removeListener( listener );
			supervisorServer.OnRawRemove(indexCalorimeter, new RawSignalHandler(OnRaw) );
			
			pulseEndTimer.Enabled = false;
			
			
			DataSet data = supervisorServer.device.multicalorimeterData;
			data.setBoolean( "volatileData." + "publicData.stateData.calorimeters[" + indexCalorimeter + "].isPerformingHeaterPulse",  false );
		}
		
		public bool IsActive
		{
			get
			{
				return (state == STATE_CALIBRATING);
			}
		}
		
		public double ApproxRemainingDuration
		{
			get
			{
				if (!hasDuration)
					return Double.PositiveInfinity;
			
				// Before the start is confirmed, or before any raw sample has arrived, the full
				// duration is returned; otherwise, with a start of 100, a duration of 60 and a
				// last sample at 130, it returns 30.
				if (state < STATE_CALIBRATING || !hasTimeLastRaw)
					return duration;
				
				return startTime + duration - timeLastRaw;
			}
		}
		
		public double CurrentOutput
		{
			get
			{
				if (state != STATE_CALIBRATING)
				{
					return 0.0;
				}
				else
				{
					// Reference-side power is reported with a negative sign, so a power of 5 on
					// the reference side gives -5.
					double result = (referenceSide) ? -actualCalibrationPower : actualCalibrationPower;
					return result;
				}
			}
		}
		
		/// <summary>
		/// Returns the unsigned power only when the side matches and the pulse is running, and 0
		/// otherwise.
		/// </summary>
		internal double GetActualHeaterOutput( bool referenceSide )
		{
			if (this.referenceSide != referenceSide)
			{
				return 0;
			}
			
			if (state != STATE_CALIBRATING)
			{
				return 0;
			}

			return actualCalibrationPower;
		}
		
		private double setOutputPower( double power )
		{
			try
			{
				double result = supervisorServer.setAdditionalOutputPower( indexCalorimeter, referenceSide, power );
				return result;
			}
			catch (RPCException)
			{
				return 0.0;
			}
		}

		private void pulseEndTimer_Tick( object sender, EventArgs e )
		{
			// The timer is disabled and the state is set to ending, so the zero-power report that
			// follows finishes the pulse in Listener.
			this.pulseEndTimer.Enabled = false;
			
			this.state = STATE_ENDING_CALIBRATION;
			
			setOutputPower( 0.0 );
		}
		
		private class Listener : TAM4MultiCalorimeterSupervisorAdapter
		{
			StaticCalibrator owner;
			internal Listener( StaticCalibrator owner )
			{
				this.owner = owner;
			}
			
			public override void OutputPowerSet( double time, int indexCalorimeter, bool bHeater, int value )
			{
				if (indexCalorimeter != owner.indexCalorimeter)
					return;
				
				// Only the first report after Start moves to calibrating; the new state is not
				// ending, so the same report cannot also finish the pulse.
				if (owner.state == STATE_STARTING_CALIBRATION)
				{
					owner.startTime = time;
					owner.state = STATE_CALIBRATING;
					
					owner.pulseEndTimer.Start();
				}
				
				if (owner.state == STATE_ENDING_CALIBRATION)
				{
					// The state is set to done before Stop, so a repeated report finds no matching
					// state and is ignored.
					owner.state = STATE_DONE;
					
					owner.Stop();
					
					// For example, a start at 100, a report at 160 and a power of 2 give a
					// duration of 60 and an energy of 120.
					double trueDuration = time - owner.startTime;
					double truePower = owner.actualCalibrationPower;
					
					double truePulseEnergy = trueDuration * truePower;
					
					
					try
					{
						// tell the supervisor server that things are done, and what were the results!
						owner.supervisorServer.calibrationIsDone( indexCalorimeter );
						owner.supervisorServer.StaticCalibrationDone( indexCalorimeter, trueDuration, truePulseEnergy );
					}
					catch (RPCException)
					{
					}
					
					
					// The listener is notified even when the supervisor calls failed with an
					// RPCException.
					owner.completionListener.HeaterPulseComplete( truePower, trueDuration );
				}
			}
		}

		private void OnRaw( double time, int indexCalorimeter, double rawAd, double rawHeatflow )
		{
			// The timestamp is stored before the calorimeter filter, so samples from other
			// calorimeters also update it.
			this.timeLastRaw    = time;
			this.hasTimeLastRaw = true;
			
			if (indexCalorimeter != this.indexCalorimeter)
				return;
			

			bool forceShutOff = false;
			
			
			// The condition is checked once without the lock and again while holding the timer's
			// lock, because the state may change between the two checks.
			if (TimeForTermination( time ))
			{
				using (GaltaVan.Util.MonitorLock monitorLock = this.pulseEndTimer.SyncRootMonitor.Lock())
				{
					if (TimeForTermination( time ))
					{
						forceShutOff = true;
						this.pulseEndTimer.Enabled = false;
					}
				}
			}
			
			if ( forceShutOff)
			{
				state = STATE_ENDING_CALIBRATION;

				setOutputPower( 0.0 );
			}
		}
		
		private bool TimeForTermination( double time )
		{
			// With a start of 100 and a duration of 60, a sample at 160 or later ends the pulse.
			return (this.state == STATE_CALIBRATING
			&& this.hasDuration
			&& time >= this.startTime + this.duration);
		}

		private MultiCalorimeterSupervisorServer supervisorServer;

		private int indexCalorimeter;
		private bool referenceSide;
		
		private double calibrationPower;
		private double duration;
		private bool hasDuration;
		
		
		private IHeaterPulseCompletedListener completionListener;
		
		private int state;
		private double startTime;
		
		private double timeLastRaw;
		private bool hasTimeLastRaw;
		
		private double actualCalibrationPower;
		
		
		/// <summary>
		/// The constructor replaces this initial timer in both of its branches.
		/// </summary>
		private GaltaVan.LabAssistant.Util.SpedUpTimer pulseEndTimer = new SpedUpTimer();
		
		
		
		/// <summary>
		/// The states are ordered by value, and ApproxRemainingDuration relies on that order in its
		/// less-than comparison.
		/// </summary>
		private const int STATE_NONE = 0;
		private const int STATE_STARTING_CALIBRATION = 1;
		private const int STATE_CALIBRATING = 2;
		private const int STATE_ENDING_CALIBRATION = 3;
		private const int STATE_DONE = 4;
		
		private Listener listener;
	}
}
