/*
 * Drives a calorimeter performance test as a page wizard: it selects calorimeters, waits for the
 * signal to become stable, runs a heat-flow gain calibration, fires a heater pulse on side A and
 * optionally side B, waits for a stable baseline, records it, and then hands over to data
 * reduction. OnPageReached prepares each page and starts the timer, OnTimer polls until that
 * page's condition holds, sets a completion flag and calls Next, and GetNextPage reads those flags
 * to pick the following page. Time markers and the per-channel info vector collect the results,
 * and device callbacks reach the wizard through thread-pool work items.
 */
#region Using directives

using System;
using System.Collections;
using System.Threading;

using GaltaVan.Util;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Results;

using GaltaVan.LabAssistant.Data;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Instruments;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using StdMath = GaltaVan.Util.StdMath;
	
#endregion

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Performance
{
	/// <summary>
	/// Each measurement page follows the same protocol: a flag field starts false, OnTimer sets it
	/// to true just before calling Next, and GetNextPage refuses to advance (returns -1) while it
	/// is still false.
	/// </summary>
	public class PerformanceWizard : CalorimetricExperimentWizard
	{
		#region Data
		/// <summary>
		/// Fixed wait between the end of gain calibration and the start of the side A pulse,
		/// measured from the moment PAGE_PAUSING_BEFORE_GAIN_CHECK is reached.
		/// </summary>
		private static readonly TimeSpan durationPauseBeforeGainCheck = TimeSpan.FromMinutes (30);
		public const double BaselineDuration = 86400; // 24h
		public const double MaxWaitDuration = 7200; // 7200s = 2h.
		private static readonly TimeSpan s_minBaselineStabilityWait = TimeSpan.FromMinutes (30);
		/// <summary>
		/// Seconds added after the pulse end and the largest trail duration to give
		/// integralEndTime, the point at which a time-constant check page may finish.
		/// </summary>
		public const double IntegrationAdditionalWait = 1800;
		/// <summary>
		/// Read both when the calibration page is reached and on each tick; with false the
		/// calibration page would advance on its first tick without starting any calibration.
		/// </summary>
		private static readonly bool PerformGainCalibration = true;

		/// <summary>
		/// Values stored under "markerId" in time-marker events, used by getTimeMarker and
		/// hasTimeMarker to find a specific event.
		/// </summary>
		public const int MARKER_PULSE_A_START = 0;
		public const int MARKER_PULSE_A_END = 1;
		public const int MARKER_BUMP_A_END = 2;
		public const int MARKER_PULSE_B_START = 3;
		public const int MARKER_PULSE_B_END = 4;
		public const int MARKER_BUMP_B_END = 5;

		protected const int PAGE_FIRST = 105;
		public const int PAGE_WELCOME = 105;
		public const int PAGE_INDICATE_BALANCED = 106;
		public const int PAGE_DECIDE_START_CONDITION = 107;			
		public const int PAGE_INITIAL_PAUSE = 108;
		public const int PAGE_WAITING_FOR_INITIAL_STABILITY = 109;
		public const int PAGE_PERFORMING_GAIN_CALIBRATION = 110;
		public const int PAGE_PAUSING_BEFORE_GAIN_CHECK = 111;
		public const int PAGE_CHECKING_GAIN = 112;
		public const int PAGE_CHECKING_TIMECONSTANT_A = 113;
		public const int PAGE_PULSE_B = 114;
		public const int PAGE_CHECKING_TIMECONSTANT_B = 115;
		public const int PAGE_WAITING_FOR_BASELINE_STABILITY = 116;
		public const int PAGE_COLLECTING_BASELINE = 117;
		public const int PAGE_FAILED = 204;
		protected const int PAGE_LAST = 205;

		/// <summary>
		/// The pages of the base wizards that this wizard passes through: the calorimeter selection
		/// (whose leaving builds the channel info), the reduction of the collected data, and the end.
		/// </summary>
		protected enum Pages
		{
			InitialBaseline = PAGE_CALORIMETER_DEVICE,
			Sample = PAGE_PERFORM_HUGEHISTORY_REDUCTION,
			Final = PAGE_DONE
		}

		/// <summary>
		/// Assigned to Experiment.AutosaveInterval when baseline collection starts.
		/// </summary>
		private const int COLLECT_DURATION = 60 * 5; // 5 min.

		/// <summary>
		/// Seconds; recomputed after calorimeters are added as the larger of ten minutes and half
		/// of the largest TimeBeforeSample.
		/// </summary>
		double timeConstantCheckDuration = 10 * 60;
		
		/// <summary>
		/// Returned by FirstPage; DoResume moves it to the initial pause page.
		/// </summary>
		int	firstPage = PAGE_FIRST;
		/// <summary>
		/// Set only when the side A pulse cannot be started; from then on GetNextPage routes to
		/// PAGE_FAILED.
		/// </summary>
		bool failed = false;
		
		/// <summary>
		/// Event vector registered as an experiment data series in initWizard; each entry is an
		/// event DataSet carrying a time and a markerId.
		/// </summary>
		private VectorValue timeMarkers;

		private SignalConditionsHelper stabilityHelper;
		private BaselineHelper baselineHelper;

		/// <summary>
		/// Completion flags, each set in OnTimer once its page's condition holds and read by
		/// GetNextPage.
		/// </summary>
		private bool initialStabilityReached = false;
		private bool gainCalibrated = false;
		private bool gainChecked = false;
		private bool timeConstantAChecked = false;
		private bool timeConstantBChecked = false;
		private bool baselineStabilityReached = false;

		/// <summary>
		/// Timestamps shared between OnPageReached, which sets them, and OnTimer, which compares
		/// the current time against them.
		/// </summary>
		private AbsTime timeInitialPauseStart;
		private AbsTime timePauseEnd;
		private AbsTime pulseStartTime;
		private AbsTime pulseEndTime;
		private AbsTime integralEndTime;
		private AbsTime timeConstantACheckEnd;
		private AbsTime timeConstantBCheckEnd;
		/// <summary>
		/// Copy of pulseEndTime taken right after the side B pulse starts, because StartPulse
		/// overwrites pulseEndTime on each call.
		/// </summary>
		private AbsTime pulseBEnd;
		/// <summary>
		/// Set on entering the baseline-stability page so that the minimum stability wait is
		/// measured from then.
		/// </summary>
		private AbsTime m_timeBaselineStabWaitStart;
		#endregion
		
	
		/// <summary>
		/// Constructor
		/// </summary>
		public PerformanceWizard( ) : base (CalorimetricWizardFeatures.InitialBaseline 
			| CalorimetricWizardFeatures.MultiChannel
			| CalorimetricWizardFeatures.ReadLockThermostat 
			| CalorimetricWizardFeatures.IncludeInterestingCalorimeterSignals)
		{	
			// The subscriber watches the "running" flags of gain calibrations and lets the wizard
			// know when they change.
			subscriber = new Subscriber (this);		
		}		
		
		protected override InfoCollection GeneralInfoCollection
		{ 
			get { return new PerformanceInfoCollection( ); }
		}
		
		/// <summary>
		/// Adds this wizard's defaults to the settings: tight initial-stability conditions with a
		/// two-hour maximum wait, a 24-hour baseline, no initial pause duration, and parameters for
		/// the data reduction step.
		/// </summary>
		protected override void initWizard( )
		{
			base.initWizard( );
			
			DataSet wizardSettings = WizardSettings;
			
			try
			{
				SignalConditionsHelper.AddConditionsSettings( wizardSettings, "initialStability",
					"W",
					SignalConditionsLevel.Tight,
					DoubleEx.Undefined,
					DoubleEx.Undefined,
					DoubleEx.Undefined,
					DoubleEx.Undefined,
					MaxWaitDuration);				
				
				// A maxWaitDuration that is absent or null is filled in with MaxWaitDuration,
				// while one that is already present is left as it is.
				DataSet baselineSettings = Controllers.BaselineHelper.AddBaselineSettings( wizardSettings, 
					"baseline",
					"W",
					BaselineDuration );
				
				if (!(baselineSettings.exists("signalConditions.maxWaitDuration")) 
					|| (baselineSettings.getFloat("signalConditions.maxWaitDuration") == null))
				{
					baselineSettings.setFloat("signalConditions.maxWaitDuration", MaxWaitDuration);
				}
				
				// A null pause duration means OnTimer never ends the initial pause on its own, and
				// GetRemainingInitialPause returns Undefined.
				LabAssistant.DataSets.DataSetUtil.addFloatValue( wizardSettings, "durationInitialPause", (double?) null );

				LabAssistant.DataSets.DataSetUtil.addBooleanValue( wizardSettings, "nonDifferentialMeasurement", false );
				
				LabAssistant.DataSets.DataSetUtil.addBooleanValue( wizardSettings, "doNotOpenResults", false);
				
				// The cast relies on AddDataSeriesValue returning the VectorValue passed in or one
				// of the same type.
				timeMarkers = (VectorValue) Experiment.AddDataSeriesValue( "timeMarkers",
					new VectorValue( "EventVector" ),
					LabAssistantResources.GetDefaultString( "timeMarkers" ) );

				wizardSettings.setInteger("hugeReduction.reductionMethod", (int) HugeReducer.Method.None);
				wizardSettings.setInteger("hugeReduction.numDatapoints", 7000);
				
				wizardSettings.setInteger("hugeReduction.numDatapointsPerSection", 3000);
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
		}
		
		#region ExperimentResumeOption Members

		public override ExperimentResumeOption[] GetResumeOptions ()
		{
			/// These are static for now. This does not allow to resume a experiment here.
			return new ExperimentResumeOption[0];
		}

		/// <summary>
		/// Restarts at the initial pause page with the pause clock reset to now, so a resumed run
		/// repeats the whole sequence from that page.
		/// </summary>
		protected override void DoResume(ExperimentResumeOption resumeOption)
		{
			firstPage = PAGE_INITIAL_PAUSE;
			timeInitialPauseStart = AbsTime.Now;
		}
		#endregion
		
		public VectorValue getTimeMarkers()
		{
			return timeMarkers;
		}
		
		/// <summary>
		/// Scans the markers under a read lock and returns the first event whose markerId equals
		/// id, or null when none matches; the lock is released in every case.
		/// </summary>
		public static DataSet getTimeMarker( VectorValue timeMarkers, int id )
		{
			AcquiredLock al = timeMarkers.Lock( LockType.READ );
			try
			{
				for (int i = 0; i < timeMarkers.Count; i++)
				{
					DataSet event_ = (DataSet) timeMarkers[i];
					if (event_.getRawInteger("markerId") == id)
					{
						return event_;
					}
				}
				
				return null;
			}
			finally
			{
				if (al != null)
					al.Dispose();
			}
		}
		
		public DataSet getTimeMarker( int id )
		{
			return getTimeMarker( timeMarkers, id );
		}
		
		/// <summary>
		/// Same scan as getTimeMarker but only reports presence; a DataSetException while reading a
		/// marker is reported and treated as not found.
		/// </summary>
		public static bool hasTimeMarker( VectorValue timeMarkers, int id )
		{
			AcquiredLock a = timeMarkers.Lock( LockType.READ );
			
			try
			{			
				for (int i = 0; i < timeMarkers.Count; i++)
				{
					DataSet event_ = (DataSet) timeMarkers[i];
					if (event_.getRawInteger("markerId") == id)
					{
						return true;
					}
				}
			}
			catch ( DataSetException ex )
			{
				Unexpected.exception( ex );
			}
			finally
			{
				a.Unlock( );
			}
			
			return false;
		}

		
		public bool hasTimeMarker( int id )
		{
			return hasTimeMarker( timeMarkers, id );
		}
		
		protected override int FirstPage { get { return firstPage; } }

		/// <summary>
		/// A calorimeter counts as unbalanced by default when its interface lists the
		/// DefaultUnbalanced capability.
		/// </summary>
		private bool GetIsDefaultUnbalanced( DeviceInterface devInterface )
		{
			return devInterface.Capabilities.HasCapability( CalorimeterCapabilityIds.DefaultUnbalanced );
		}
		
		public bool GetIsDefaultUnbalanced( int indexChannel )
		{
			IDeviceInterfaceDataAccessor calAccessor = getCalorimeterAccessor( indexChannel );
			DeviceInterface devInterface = calAccessor.getInterface();

			return this.GetIsDefaultUnbalanced( devInterface );
		}

		/// <summary>
		/// True when at least one of the calorimeters already selected for the experiment is
		/// unbalanced by default; false when there are none.
		/// </summary>
		private bool HasDefaultUnbalancedCalorimeters
		{
			get
			{
				int nCal = getNumCalorimeters( );

				for (int i = 0; i < nCal; i++)
				{								
					if ( GetIsDefaultUnbalanced( i ) )
					{
						return true;
					}
				}
				
				return false;
			}
		}

		/// <summary>
		/// Same test over the pending interfaces of the calorimeter group, which GetNextPage uses
		/// while it is still leaving the device selection page.
		/// </summary>
		private bool HasDefaultUnbalancedPendingCalorimeters
		{
			get
			{
				DeviceInterface[] calorimeters = GetPendingDeviceInterfaces( CalorimeterGroup );

				foreach (DeviceInterface calorimeter in calorimeters)
				{
					if ( GetIsDefaultUnbalanced( calorimeter ) )
					{
						return true;
					}
				}
				return false;
			}
		}
		
		/// <summary>
		/// Yields the following page number, or -1 when there is none yet; measurement pages return
		/// -1 until OnTimer has set their completion flag.
		/// </summary>
		protected override int GetNextPage()
		{
			// Once failed is set, any page moves to PAGE_FAILED, and PAGE_FAILED itself has no
			// successor.
			if (failed)
			{
				if (CurrentPage == PAGE_FAILED)
					return -1;

				return PAGE_FAILED;
			}

			switch (CurrentPage)
			{
				case PAGE_WELCOME :
				{
					return (int) Pages.InitialBaseline;
				}

				case (int) Pages.InitialBaseline:
				{
					// With calorimeters selected, the balanced-indication page is shown only if a
					// pending calorimeter is unbalanced by default; with none selected, only
					// customizing mode can jump straight to the final page.
					return isCalorimeterSelected() ? 
						( HasDefaultUnbalancedPendingCalorimeters
							? PAGE_INDICATE_BALANCED : PAGE_DECIDE_START_CONDITION )	
						: ( IsCustomizing ? (int) Pages.Final : -1 );
				}

				case PAGE_INDICATE_BALANCED :
				{
					return PAGE_DECIDE_START_CONDITION;
				}

				case PAGE_DECIDE_START_CONDITION:					
				{
					return
						PAGE_INITIAL_PAUSE;
				}
					
				case PAGE_INITIAL_PAUSE :
				{
					return PAGE_WAITING_FOR_INITIAL_STABILITY;
				}
					
				case PAGE_WAITING_FOR_INITIAL_STABILITY :
				{
					return initialStabilityReached ? PAGE_PERFORMING_GAIN_CALIBRATION : -1;
				}
					
				case PAGE_PERFORMING_GAIN_CALIBRATION :
				{
					return gainCalibrated ? PAGE_PAUSING_BEFORE_GAIN_CHECK : -1;
				}
					
				case PAGE_PAUSING_BEFORE_GAIN_CHECK :
				{
					return PAGE_CHECKING_GAIN;
				}
					
				case PAGE_CHECKING_GAIN :
				{
					return gainChecked ? PAGE_CHECKING_TIMECONSTANT_A : -1;					
				}
					
				case PAGE_CHECKING_TIMECONSTANT_A :
				{
					// The side B pulse and its check are done only when some calorimeter has a B
					// heater; otherwise the flow goes straight to waiting for baseline stability.
					return timeConstantAChecked ? (HasAnyBSideHeater ( ) ? PAGE_PULSE_B :
						PAGE_WAITING_FOR_BASELINE_STABILITY) : -1;
				}
					
				case PAGE_PULSE_B :
				{
					return pulseBFinished ? PAGE_CHECKING_TIMECONSTANT_B : -1;
				}
					
				case PAGE_CHECKING_TIMECONSTANT_B :
				{
					return timeConstantBChecked ? PAGE_WAITING_FOR_BASELINE_STABILITY : -1;
				}
					
				case PAGE_WAITING_FOR_BASELINE_STABILITY :
				{
					return baselineStabilityReached ? PAGE_COLLECTING_BASELINE : -1;
				}
					
				case PAGE_COLLECTING_BASELINE :
				{
					return (int) Pages.Sample;
				}
					
				case (int) Pages.Sample:
				{
					return ReductionFinished ? (int) Pages.Final : -1;
				}

				case PAGE_LAST:
				default:
					return -1;
			}		
		}
		
		/// <summary>
		/// Going back is allowed only on the selection and setup pages, before any measurement has
		/// started.
		/// </summary>
		protected override bool AllowPrevious
		{
			get { return CurrentPage == (int) Pages.InitialBaseline
				|| CurrentPage == PAGE_INDICATE_BALANCED
				|| CurrentPage == PAGE_DECIDE_START_CONDITION; }
		}
		
		/// <summary>
		/// Opens the results document unless the "doNotOpenResults" setting is true; a settings
		/// read failure is only reported.
		/// </summary>
		public override void Finish()
		{	
			try
			{
				Experiment.CreateResultsDocument( ! WizardSettings.getRawBoolean("doNotOpenResults") );
			}
			catch ( DataSetException e )
			{
				Unexpected.exception( e );
			}
		}
		
		public override bool IsLastPage {
			get { return CurrentPage == (int) Pages.Final;	}
		}

		public override bool IsFirstPage
		{
			get { return CurrentPage == PAGE_WELCOME; }
		}

		protected override bool CanFinish { get { return CurrentPage == (int) Pages.Final; } }
		
		/// <summary>
		/// Only the initial-stability wait may be skipped, which leaves initialStabilityReached
		/// false.
		/// </summary>
		public override bool CanSkipPage
		{
			get
			{	
				switch (CurrentPage)
				{ 
					case PAGE_WAITING_FOR_INITIAL_STABILITY:
						return true;

					default :
						return false;
				}
			}
		}
		
		void addTimeMarker( DataSet marker )
		{
			timeMarkers.Add( marker );
		}
		
		/// <summary>
		/// Decides whether the side B branch runs: true as soon as one calorimeter's pulse
		/// interface reports a B heater.
		/// </summary>
		bool HasAnyBSideHeater( )
		{
			int nCal = getNumCalorimeters();
			
			for (int i = 0; i < nCal; i++)
			{
				DeviceInterface intf = getCalorimeterAccessor( i ).getInterface();
				
				IHeaterPulseInterface pulseIntf = intf as IHeaterPulseInterface;
				
				if ( pulseIntf != null && pulseIntf.HasHeater( CalibrationHeater.B ) )
				{
					return true;
				}
			}
			
			return false;
		}
		
		/// <summary>
		/// Fires one heater pulse per calorimeter, all lasting the same time, and records the
		/// planned and actual power and duration in the channel info. Returns false as soon as a
		/// calorimeter lacks the gain or pulse interface; pulses already started on earlier
		/// channels keep running. Sets pulseStartTime, pulseEndTime and integralEndTime for the
		/// timer pages.
		/// </summary>
		bool StartPulse( CalibrationHeater heater )
		{
			double pulseDuration = 0.0;
			double trailDuration = 0.0;
			
			int nCal = getNumCalorimeters();
			
			// The first pass finds the longest pulse and trail durations across channels, so that
			// every channel can share one pulse window.
			for (int i = 0; i < nCal; i++)
			{
				DeviceInterface intf = getCalorimeterAccessor( i ).getInterface();
				
				IHeatFlowGainCalibrationInterface gainIntf = intf as IHeatFlowGainCalibrationInterface;
				
				if ( gainIntf != null )
				{
					double intDuration = gainIntf.IntegralPulseDuration;
					pulseDuration = Math.Max( pulseDuration, intDuration );
					double intTrail = gainIntf.IntegralTrailDuration;
					trailDuration = Math.Max( trailDuration, intTrail );
				}
			}
				
			pulseStartTime = AbsTime.Now;
				
			// Entries are indexed by calorimeter number; the vector is built in that order when
			// the device selection page is left.
			VectorValue channelInfos = Experiment.ExperimentInfo.ExperimentInfoDataSet.getVector( "general.channelInfo" );
									
			for (int i = 0; i < nCal; i++)
			{
				DeviceInterface intf = getCalorimeterAccessor( i ).getInterface();
				
				IHeatFlowGainCalibrationInterface gainIntf = intf as IHeatFlowGainCalibrationInterface;
				IHeaterPulseInterface pulseIntf = intf  as IHeaterPulseInterface;
				
				if ( gainIntf != null && pulseIntf != null )
				{
					double pulsePower = gainIntf.IntegralPulsePower;
					double intPulse = gainIntf.IntegralPulseDuration;
						
					// Scales each channel's power so that it delivers its own integral energy over
					// the common duration, e.g. 2 W for 300 s is 600 J, which spread over a common
					// 600 s gives 1 W.
					double work = intPulse * pulsePower;
					double newPulsePower = work / pulseDuration;
					
					DataSet channelInfo = (DataSet) channelInfos[i];
					// Side B values go to separate keys so that the side A results are kept.
					string durId = heater == CalibrationHeater.B ? "checkGainBDuration" : "checkGainDuration";
					channelInfo.setFloat( durId, ( double ) pulseDuration );
					
					// The listener overwrites these power and duration entries with the values the
					// device reports once the pulse completes.
					PulseCompletionListener lnl = new PulseCompletionListener( this, i, heater );
					
					// The power returned by the device is stored, which may differ from the
					// requested newPulsePower.
					pulsePower = pulseIntf.StartHeaterPulse( newPulsePower, pulseDuration, heater,
						new HeaterPulseCompletedDelegator( lnl.PulseCompleted ) );
					String powerId = heater == CalibrationHeater.B ? "checkGainBPower" : "checkGainPower";
					channelInfo.setFloat( powerId, ( double ) pulsePower );					
				}
				else
				{
					return false;
				}
			}
			
			// Example: start at t, a 600 s pulse and a 120 s trail give pulse end t+600 and
			// integral end t+600+120+1800 = t+2520.
			this.pulseEndTime = AbsTime.FromDouble( pulseStartTime.ToDouble() + pulseDuration );
			this.integralEndTime = AbsTime.FromDouble( pulseEndTime.ToDouble() + trailDuration + IntegrationAdditionalWait );
			return true;
		}
		
		/// <summary>
		/// Aborts a heater pulse on each calorimeter that has a pulse interface.
		/// </summary>
		private void AbortPulse()
		{
			int nCal = getNumCalorimeters();
			
			for (int i = 0; i < nCal; i++)
			{
				DeviceInterface intf = getCalorimeterAccessor( i ).getInterface();
				
				IHeaterPulseInterface pulseIntf = intf as IHeaterPulseInterface;
				
				if ( pulseIntf != null)
				{
					pulseIntf.AbortHeaterPulse();
				}
			}
		}
		
		
		
		/// <summary>
		/// Starts a gain calibration on each calorimeter that supports it and subscribes to its
		/// "running" flag, so that the Subscriber is told when it stops.
		/// </summary>
		bool StartGainCalibration( )
		{
			int nCal = getNumCalorimeters();

			for (int i = 0; i < nCal; i++)
			{
				DeviceInterface intf = getCalorimeterAccessor( i ).getInterface();
				
				IHeatFlowGainCalibrationInterface gainIntf = intf as IHeatFlowGainCalibrationInterface;
				
				if ( gainIntf != null )
				{
					// The flag is taken before the calibration is started; subscribing after the
					// start relies on the value object staying the same.
					BooleanValue isRunning = (BooleanValue) (((DataSet) intf.getValue( "heatFlowGainCalibrationData" )).getValue("running"));
					gainIntf.StartHeatFlowGainCalibration();
					subscriber.AddIsRunningValue( isRunning );
				}
			}
			
			return true;
		}
		
		/// <summary>
		/// True only when no calorimeter's calibration "running" flag is still set; it reads the
		/// flag for every calorimeter, including ones that do not support the gain interface.
		/// </summary>
		bool CheckCalibrationFinished( )
		{
			bool finished = true;
			
			int nCal = getNumCalorimeters();
			
			for (int i = 0; i < nCal; i++)
			{
				DeviceInterface intf = getCalorimeterAccessor( i ).getInterface();
				
				BooleanValue isRunning = (BooleanValue) (((DataSet) intf.getValue( "heatFlowGainCalibrationData" )).getValue("running"));
				
				if ( isRunning.Get( ).booleanValue( ) )
				{
					finished = false;
				}
			}
			
			return finished;
		}
		
		/// <summary>
		/// Set from a thread-pool thread by GainCalibrationChanged and cleared by OnTimer, which
		/// then checks every calorimeter.
		/// </summary>
		bool gainCalibrationChanged = false;
		private PerformanceWizard.Subscriber subscriber;
		
		/// <summary>
		/// Thread-pool callback queued by the Subscriber; it only raises a flag, and OnTimer does
		/// the actual check on its next tick.
		/// </summary>
		private void GainCalibrationChanged( object state )
		{
			lock (SyncRoot)
			{
				gainCalibrationChanged = true;
			}
		}

		/// <summary>
		/// Receives the completion callback of one channel's heater pulse and writes the reported
		/// power and duration into that channel's info.
		/// </summary>
		class PulseCompletionListener
		{
			PerformanceWizard owner;
			int indexCalorimeter;
			CalibrationHeater heater;
			bool isCompleted = false;
			double power;
			double duration;

			internal PulseCompletionListener( PerformanceWizard owner, int indexCalorimeter, CalibrationHeater heater )
			{
				this.owner = owner;
				this.indexCalorimeter = indexCalorimeter;
				this.heater = heater;
			}
			
			internal int IndexCalorimeter
			{
				get
				{
					return indexCalorimeter;
				}
			}
			
			internal bool IsCompleted
			{
				get
				{
					return isCompleted;
				}
			}
			
			internal double Power
			{
				get
				{
					return power;
				}
			}
			
			internal double Duration
			{
				get
				{
					return duration;
				}
			}

			/// <summary>
			/// Runs on a thread-pool thread inside a BeginChangeInternal scope; heaters other than
			/// A or B are ignored, and any exception is reported rather than thrown.
			/// </summary>
			void SetDataSet( object state )
			{
				try
				{
					IDisposable idisp = owner.BeginChangeInternal( );
					
					try
					{
						VectorValue channelInfos = owner.Experiment.ExperimentInfo.ExperimentInfoDataSet.getVector( "general.channelInfo" );
						DataSet channelInfo = (DataSet) channelInfos[ indexCalorimeter ];
						if ( heater == CalibrationHeater.A || heater == CalibrationHeater.B )
						{
							String powerId = heater == CalibrationHeater.B ? "checkGainBPower" : "checkGainPower";
							String durationId = heater == CalibrationHeater.B ? "checkGainBDuration" : "checkGainDuration";
							channelInfo.setFloat( powerId, power );
							channelInfo.setFloat( durationId, duration );
						}
					}
					finally
					{
						if ( idisp != null )
							idisp.Dispose( );
					}
				}
				catch ( Exception ex )
				{
					Unexpected.exception( ex );
				}
			}
			
			/// <summary>
			/// Stores the reported values first, then defers the data-set write to the thread pool
			/// instead of doing it in the device callback.
			/// </summary>
			internal void PulseCompleted( object source, HeaterPulseCompletedEventArgs e )
			{
				power = e.Power;
				duration = e.Duration;
				isCompleted = true;
				
				ThreadPoolEx.QueueUserWorkItem( new WaitCallback( SetDataSet ) );
			}
		}
		
		/// <summary>
		/// Tracks the "running" flags of active gain calibrations and notifies the wizard whenever
		/// one turns false.
		/// </summary>
		private class Subscriber : ValueSubscriber
		{
			private PerformanceWizard owner;
			
			/// <summary>
			/// Guarded by locking the subscriber itself, because additions come from the wizard
			/// while changes arrive through device callbacks.
			/// </summary>
			private ArrayList runningValues = new ArrayList( );
			
			internal Subscriber( PerformanceWizard owner )
			{
				this.owner = owner;
			}
			
			internal void AddIsRunningValue( BooleanValue isRunningValue )
			{
				lock (this)
				{
					runningValues.Add( isRunningValue );
					isRunningValue.subscribe( this );
				}
			}
			
			public void initialValue(Value value)
			{
			}

			public void valueChangedWriteLocked(Value value, ValueChange change, AbsTime time)
			{
			}

			/// <summary>
			/// Only a boolean changing to false triggers a reaction; the matching entry is removed
			/// and unsubscribed, so each calibration is reported once.
			/// </summary>
			public void valueChanged(Value value, ValueChange change, AbsTime time)
			{
				if (value is BooleanValue && ! ((BooleanValue) value).Get().booleanValue())
				{
					lock (this)
					{
						// Walks backwards so that removal by index cannot skip an element.
						int i = runningValues.Count;
						
						while (--i >= 0)
						{
							if (runningValues[ i ] == value)
							{													
								runningValues.RemoveAt( i );
								value.unSubscribe( this );
								break;
							}
						}
					}					
					
					// The wizard is notified even when the value was not in the list;
					// CheckCalibrationFinished then decides whether every calibration has stopped.
					ThreadPoolEx.QueueUserWorkItem( new WaitCallback( owner.GainCalibrationChanged ) );
				}
			}
		}

		/// <summary>
		/// For the thermostat group, extracts each of the four temperature histories only when the
		/// thermostat reports it.
		/// </summary>
		protected internal override void OnDeviceInterfaceAdded(Experiment.DeviceInterfaceEntry entry)
		{
			base.OnDeviceInterfaceAdded (entry);
			
			if (entry.GroupKey == CalorimetricExperimentWizard.ThermostatGroup )
			{
				IDeviceInterfaceDataAccessor thermostatAccessor = ThermostatAccessor;
				
				string[] histories = ThermostatInterface.getHistories();
				if (ArrayUtilities.Contains(histories, "currentTemperature"))
				{
					thermostatAccessor.AddExtractedHistory( "currentTemperature", 
						ThermostatInterface.getLocalizedHistoryName("currentTemperature"),  
						new ColumnExtractionSpecifier("currentTemperature"),
						null, AbsTime.Undefined, false, false, false );
				}

				if (ArrayUtilities.Contains(histories, "ptT"))
				{
					thermostatAccessor.AddExtractedHistory( "ptT", 
						ThermostatInterface.getLocalizedHistoryName("ptT"), 
						new ColumnExtractionSpecifier("ptT"),
						null, AbsTime.Undefined, false, false, false );
				}

				if (ArrayUtilities.Contains(histories, "filtPtT"))
				{
					thermostatAccessor.AddExtractedHistory( "filtPtT", 
						ThermostatInterface.getLocalizedHistoryName("filtPtT"),  
						new ColumnExtractionSpecifier("filtPtT"),
						null, AbsTime.Undefined, false, false, false );
				}

				if (ArrayUtilities.Contains(histories, "roomTemperature"))
				{
					thermostatAccessor.AddExtractedHistory( "roomTemperature", 
						ThermostatInterface.getLocalizedHistoryName("roomTemperature"), 
						new ColumnExtractionSpecifier("roomTemperature"),
						null, AbsTime.Undefined, false, false, false );
				}
			}
		}
		
		/// <summary>
		/// After calorimeters are added, timeConstantCheckDuration becomes the larger of 600 s and
		/// half of each calorimeter's TimeBeforeSample, e.g. 2000 s gives 1000 s.
		/// </summary>
		protected override void OnDeviceInterfaceSetAddDone(DeviceInterface[] devInterfaces, string groupKey )
		{	
			base.OnDeviceInterfaceSetAddDone (devInterfaces, groupKey);
			
			if ( groupKey == CalorimeterGroup )
			{
				timeConstantCheckDuration = 10 * 60;

				int nCal = getNumCalorimeters();
				
				for (int i = 0; i < nCal; i++)
				{
					DeviceInterface intf = getCalorimeterAccessor( i ).getInterface();
					
					IHeatFlowGainCalibrationInterface gainIntf = intf as IHeatFlowGainCalibrationInterface;
					
					if ( gainIntf != null )
					{
						timeConstantCheckDuration = Math.Max( timeConstantCheckDuration, gainIntf.TimeBeforeSample / 2);
					}
				}
			}
		}

		/// <summary>
		/// Prepares each page as it is entered; measurement pages start the timer that drives
		/// OnTimer.
		/// </summary>
		protected override void OnPageReached(bool forward, bool firstTime)
		{
			switch (CurrentPage)
			{
				case (int) Pages.InitialBaseline:
				{
					// Coming back to selection discards the channel info, which is rebuilt when
					// the page is left forward.
					if (! forward)
					{
						ExperimentInfo experimentInfo = ExperimentInfo;						
						VectorValue channelInfos = experimentInfo.ExperimentInfoDataSet.getVector( "general.channelInfo" );
						channelInfos.Clear( );
					}
					
					base.OnPageReached (forward, firstTime);
					break;
				}

				case PAGE_DECIDE_START_CONDITION :
				{
					base.OnPageReached (forward, firstTime);
					break;
				}

				// Switches to heat-flow measurement and starts the pause clock that OnTimer and
				// GetRemainingInitialPause read.
				case PAGE_INITIAL_PAUSE:
				{
					SetMeasurementType( MeasurementType.HeatFlow );

					timeInitialPauseStart = AbsTime.Now;
					
					StartTimer(1000, false);
					break;
				}
					
				case PAGE_WAITING_FOR_INITIAL_STABILITY :
				{
					// Builds a stability helper over all calorimeters and begins polling it.
					Experiment.GoStateInitialised( );
					
					Experiment.DeviceInterfaceEntry[] calInterfaces = GetCalorimeterEntries( );
							
					DeviceInterface[] devInterfaces = new DeviceInterface[calInterfaces.Length];
					TableValue[] signalTables = new TableValue[calInterfaces.Length];
					FloatValue[] signalValues = new FloatValue[calInterfaces.Length];

					TableValue[] liveTables = this.getCalorimeterSignalTables();
					
					for (int i = 0; i < calInterfaces.Length; i++)
					{
						// When the experiment is not running, the device's own "signal" history is
						// used; otherwise the wizard's live signal table at the same index is
						// used.
						if ( ExperimentState != ExperimentState.Running )
						{
							signalTables[i] = (TableValue) calInterfaces[ i ].DeviceInterface.getHistory( "signal" );
						}
						else
						{
							signalTables[i] = liveTables[ i ];
						}
						
						signalValues[i] = (FloatValue) calInterfaces[ i ].DeviceInterface.getValue( "currentSignal" );
						devInterfaces[ i ] = calInterfaces[ i ].DeviceInterface;
					}
					
					DataSet conditionSettings = WizardSettings.getDataSet( "initialStability" );
					
					stabilityHelper = new SignalConditionsHelper( ViewContextSwitcher, devInterfaces, signalTables, signalValues, conditionSettings );
					
					stabilityHelper.Start( );
					
					StartTimer(1000, false );
					break;
				}
					
				// Calibrations report completion through the Subscriber, and OnTimer waits for
				// that.
				case PAGE_PERFORMING_GAIN_CALIBRATION :
				{
					if ( PerformGainCalibration )
					{
						StartGainCalibration( );
					}
					
					StartTimer(1000, false );
					break;
				}
					
				case PAGE_PAUSING_BEFORE_GAIN_CHECK :
				{					
					// The pause is absolute: it ends at a fixed instant thirty minutes after this
					// page is reached.
					timePauseEnd = AbsTime.Now + durationPauseBeforeGainCheck;
					StartTimer(1000, false );
					break;
				}
					
				case PAGE_CHECKING_GAIN :
				{
					// The experiment is started here, so the gain pulse falls inside the recorded
					// run.
					Experiment.StartExperiment( );

					// A start failure marks the wizard as failed, and Next then leads to
					// PAGE_FAILED.
					if ( ! StartPulse( CalibrationHeater.A ) )
					{
						failed = true;
						Next( );
						break;
					}
						
					// The marker uses pulseStartTime as set by StartPulse, not the moment the page
					// was entered.
					DataSet pulseStartEvent = LabAssistant.DataSets.DataSetUtil.createEvent( pulseStartTime.ToDouble( ), "Pulse side A start" );
					
					pulseStartEvent.setInteger( "markerId", MARKER_PULSE_A_START );
					
					addTimeMarker( pulseStartEvent );
					
					TableSectionsValue sections = getSections();

					// Opens a "Gain test" section, which is closed by setLastSectionEnd when the
					// side B check ends.
					sections.addSection( new TableSection( SectionType.OTHER, "Gain test", pulseStartTime.ToDouble( ) ) );
					StartTimer(1000, true );
					break;
				}
					
				case PAGE_CHECKING_TIMECONSTANT_A :
				{
					// The side A check lasts until the integral end computed by StartPulse for
					// side A.
					timeConstantACheckEnd = integralEndTime;
					StartTimer(1000, true);
					break;
				}
					
				case PAGE_PULSE_B :
				{	
					// The start marker uses the time taken just before StartPulse, while
					// pulseStartTime is reset inside it.
					AbsTime pulseBStart = AbsTime.Now;					

					StartPulse( CalibrationHeater.B );
					
					DataSet pulseStartEvent = LabAssistant.DataSets.DataSetUtil.createEvent( pulseBStart.ToDouble( ), "Pulse side B start" );
					
					pulseStartEvent.setInteger( "markerId", MARKER_PULSE_B_START );
					
					addTimeMarker( pulseStartEvent );

					
					// StartPulse has just set pulseEndTime for side B; integralEndTime also now
					// refers to side B.
					pulseBEnd = pulseEndTime;

					StartTimer(1000, true );
					
					break;
				}
					
				case PAGE_CHECKING_TIMECONSTANT_B :
				{
					// Uses the side B integral end set by StartPulse on the PAGE_PULSE_B page.
					timeConstantBCheckEnd = integralEndTime;
					StartTimer(1000, true);
					break;
				}
					
				// Same signal-table selection as for initial stability, this time feeding a
				// BaselineHelper configured from the "baseline" settings.
				case PAGE_WAITING_FOR_BASELINE_STABILITY :
				{
					Experiment.DeviceInterfaceEntry[] calInterfaces = GetCalorimeterEntries( );
							
					DeviceInterface[] devInterfaces = new DeviceInterface[calInterfaces.Length];
					TableValue[] signalTables = new TableValue[calInterfaces.Length];
					FloatValue[] signalValues = new FloatValue[calInterfaces.Length];

					TableValue[] liveTables = this.getCalorimeterSignalTables();
					
					for (int i = 0; i < calInterfaces.Length; i++)
					{
						if ( ExperimentState != ExperimentState.Running )
						{
							signalTables[i] = (TableValue) calInterfaces[ i ].DeviceInterface.getHistory( "signal" );
						}
						else
						{
							signalTables[i] = liveTables[ i ];
						}
						
						signalValues[i] = (FloatValue) calInterfaces[ i ].DeviceInterface.getValue( "currentSignal" );
						devInterfaces[ i ] = calInterfaces[ i ].DeviceInterface;
					}
					
					baselineHelper = new BaselineHelper( ViewContextSwitcher, devInterfaces, signalTables, signalValues, WizardSettings.getDataSet( "baseline" ) );

					baselineHelper.WaitStarted( );

					// Start of the minimum wait that OnTimer enforces on this page.
					m_timeBaselineStabWaitStart = AbsTime.Now;

					StartTimer(1000, true );
					break;
				}
					
				// Starts baseline collection, opens a Baseline section and lets the timer poll for
				// the end of the baseline.
				case PAGE_COLLECTING_BASELINE :
				{
					baselineHelper.BaselineStarted( );

					TableSectionsValue sections = getSections();
					sections.addSection( new TableSection( SectionType.BASELINE, "Baseline", AbsTime.Now.ToDouble() ));
					StartTimer(1000, true);
					// Set autosave to 5 minutes.
					Experiment.AutosaveInterval = COLLECT_DURATION;
					break;
				}

				default:
					base.OnPageReached (forward, firstTime);
					break;
			}
		}

		/// <summary>
		/// Copies drift, deviation and error from a specs object into a new DataSet.
		/// </summary>
		private static DataSet SpecsToDataSet( CalorimeterSpecs specs )
		{
			DataSet rslt = new DataSet();
			
			rslt.setFloat( "drift", ( double ) specs.Drift );
			rslt.setFloat( "deviation", ( double ) specs.Deviation );
			rslt.setFloat( "error", ( double ) specs.Error );
			                                                           
			return rslt;
		}

		/// <summary>
		/// Runs cleanup or transfer steps as a page is left; leaving device selection forward
		/// builds one channel-info entry per calorimeter.
		/// </summary>
		protected override void OnLeavingPage(bool forward, bool initiatedByController)
		{
			switch (CurrentPage)
			{
				case (int) Pages.InitialBaseline:
				{
					base.OnLeavingPage (forward, initiatedByController);

					// Channel info is rebuilt only when moving forward.
					if (! forward)
						break;

					ExperimentInfo experimentInfo = ExperimentInfo;
					
					VectorValue channelInfos = experimentInfo.ExperimentInfoDataSet.getVector( "general.channelInfo" );
					// The vector is cleared and refilled in accessor order, so that entry i
					// matches calorimeter i for StartPulse and the pulse listeners.
					channelInfos.Clear( );

					IDeviceInterfaceDataAccessor[] accessors = getCalorimeterAccessors( );

					experimentInfo.ExperimentInfoDataSet.setInteger( "version", 3 );	
					
					for (int i = 0; i < accessors.Length; i++)
					{
						DataSet ci = new DataSet( );						
						DeviceInterface dInf = accessors[ i ].getInterface( );
						
						ci.setFloat( "checkGainDuration", LabAssistantResources.GetDefaultString( "checkGainDuration" ),
							null, "s" );

						ci.setFloat( "checkGainPower", LabAssistantResources.GetDefaultString( "checkGainPower" ), 
							null, "W" );
						
						ci.setFloat( "checkGainBDuration", LabAssistantResources.GetDefaultString( "checkGainBDuration" ),
							null, "s" );
						
						ci.setFloat( "checkGainBPower", LabAssistantResources.GetDefaultString( "checkGainBPower" ), 
							null, "W" );

						// A channel is marked balanced unless its calorimeter is unbalanced by
						// default.
						bool balanced = true;
						
						if (GetIsDefaultUnbalanced( i ))
						{
							balanced = false;
						}
						
						ci.setBoolean( "balanced", LabAssistantResources.GetDefaultString( "balanced" ),
							balanced );

						// Specs are stored only for calorimeters with a specs interface, and each
						// balanced or unbalanced subset only when the device returns one.
						ICalorimeterSpecsInterface specsIntf = dInf as ICalorimeterSpecsInterface;
						if (specsIntf != null)
						{
							DataSet specs = ci.addDataSet( null, "specs" );
							
							CalorimeterSpecs balancedSpecs = specsIntf.GetSpecs( true );
							if (balancedSpecs != null)
							{
								specs.addValue( SpecsToDataSet( balancedSpecs ), "balanced" );
							}
							
							CalorimeterSpecs unbalancedSpecs = specsIntf.GetSpecs( false );
							if (unbalancedSpecs != null)
							{
								specs.addValue( SpecsToDataSet( unbalancedSpecs ), "unbalanced" );
							}
						}
						
						ci.setString( "name", dInf.ShortName );
						ci.setString( "deviceInterfaceId", dInf.getIdentifier() );
						
						channelInfos.Add( ci );
					}
					break;
				}

				case PAGE_INDICATE_BALANCED:
				{
					break;
				}
				
				case PAGE_DECIDE_START_CONDITION:
				{
					// TransferExperiment runs only when leaving forward.
					if (! forward)
						break;

					TransferExperiment();
					break;
				}
					
				// Stops the stability helper whether the page is left by success or by skipping.
				case PAGE_WAITING_FOR_INITIAL_STABILITY:
				{
					stabilityHelper.Stop( );
					stabilityHelper = null;
					break;
				}
					
				
				// Closes the Baseline section at the current time and ends baseline collection.
				case PAGE_COLLECTING_BASELINE:
				{
					TableSectionsValue sections = getSections();
					sections.setLastSectionEnd( AbsTime.Now.ToDouble( ) );
					baselineHelper.BaselineEnded( );
					baselineHelper = null;
					break;
				}

				default:
					base.OnLeavingPage (forward, initiatedByController);
					break;
			}
		}
		
		/// <summary>
		/// Polled while a measurement page is shown; each branch checks its page's end condition,
		/// sets the completion flag and calls Next.
		/// </summary>
		protected override void OnTimer ()
		{
			switch (CurrentPage)
			{
				case PAGE_INITIAL_PAUSE:
				{
					// With no valid duration this branch never advances; e.g. a 600 s setting
					// advances on the first tick more than 600 s after the pause started.
					DoubleEx duration = WizardSettings.GetFloat("durationInitialPause");
					if (duration.Valid)
					{
						TimeSpan pauseSeconds = AbsTime.Now - timeInitialPauseStart;
						
						if (pauseSeconds > TimeSpan.FromSeconds(duration.Value))
						{
							Next( );
							break;
						}
					}
					
					break;
				}
					
				case PAGE_WAITING_FOR_INITIAL_STABILITY :
				{
					// On the first tick where all signal conditions hold, the flow moves on.
					if (stabilityHelper.SignalConditionsMet( ))
					{
						initialStabilityReached = true;
						Next( );
					}

					break;
				}
					
				case PAGE_PERFORMING_GAIN_CALIBRATION :
				{
					if ( PerformGainCalibration )
					{
						// The flag is cleared before checking, so a later notification triggers a
						// fresh check.
						if ( gainCalibrationChanged )
						{
							gainCalibrationChanged = false;
							
							if ( CheckCalibrationFinished( ) )
							{
								gainCalibrated = true;
								Next( );
							}
						}
					}
					else
					{
						gainCalibrated = true;
						Next( );
					}
					
					break;
				}
					
				case PAGE_PAUSING_BEFORE_GAIN_CHECK :
				{
					if (AbsTime.Now > this.timePauseEnd)
					{
						Next( );
					}
					
					break;
				}
					
				case PAGE_CHECKING_GAIN :
				{
					AbsTime now = AbsTime.Now;										
					
					// The side A end marker is stamped with the tick time, which can be up to one
					// timer interval after the planned pulse end.
					if (now.ToDouble() > pulseEndTime.ToDouble())
					{
						DataSet pulseEndEvent = LabAssistant.DataSets.DataSetUtil.createEvent( now.ToDouble( ), "Pulse side A end" );
						pulseEndEvent.setInteger( "markerId", MARKER_PULSE_A_END );
						addTimeMarker( pulseEndEvent );
						
						gainChecked = true;
						Next( );
					}
					
					break;
				}
					
				case PAGE_CHECKING_TIMECONSTANT_A :
				{
					
					AbsTime now = AbsTime.Now;										
					
					// Waits past the side A integral end, which covers the trail and the
					// additional integration wait.
					if (now.ToDouble() > timeConstantACheckEnd.ToDouble())
					{
						DataSet pulseEvent = LabAssistant.DataSets.DataSetUtil.createEvent( now.ToDouble( ), "Side A test end" );
						pulseEvent.setInteger( "markerId", MARKER_BUMP_A_END );
						addTimeMarker( pulseEvent );
						timeConstantAChecked = true;
						Next( );
					}

					break;
				}
					
				case PAGE_PULSE_B :
				{
					AbsTime now = AbsTime.Now;										
					
					// pulseBFinished is read by GetNextPage to allow moving on to the side B
					// check.
					if (now.ToDouble() > pulseBEnd.ToDouble())
					{
						pulseBFinished = true;
						DataSet pulseEvent = LabAssistant.DataSets.DataSetUtil.createEvent( now.ToDouble( ), "Pulse side B end" );
						pulseEvent.setInteger( "markerId", MARKER_PULSE_B_END );
						addTimeMarker( pulseEvent );
						
						Next( );
					}
						
					break;
				}
					
				case PAGE_CHECKING_TIMECONSTANT_B :
				{
					AbsTime now = AbsTime.Now;										
					
					if (now.ToDouble() > timeConstantBCheckEnd.ToDouble())
					{
						DataSet pulseEvent = LabAssistant.DataSets.DataSetUtil.createEvent( now.ToDouble( ), "Side B test end" );
						pulseEvent.setInteger( "markerId", MARKER_BUMP_B_END );
						addTimeMarker( pulseEvent );
						
						TableSectionsValue sections = getSections();
						// setLastSectionEnd closes the most recent section, which on this path is
						// the gain test section.
						sections.setLastSectionEnd( now.ToDouble() );
						
						timeConstantBChecked = true;
						Next( );
					}
					
					break;
				}
					
				case PAGE_WAITING_FOR_BASELINE_STABILITY :
				{
					// Both conditions must hold: conditions met ten minutes after entry still
					// means waiting twenty more minutes.
					AbsTime now = AbsTime.Now;
					// We set a minimum wait time after WAITING_FOR_BASELINE_STABILITY is entered.
					if ( baselineHelper.SignalConditionsMet( ) 
						&& now > m_timeBaselineStabWaitStart + s_minBaselineStabilityWait)
					{
						baselineStabilityReached = true;
						Next( );
					}
										
					break;
				}
					
				case PAGE_COLLECTING_BASELINE :
				{
					// The baseline helper decides when collection is complete.
					if ( baselineHelper.IsBaselineEndReached)
					{
						Next( );
					}
					
					break;
				}
					
				default:
					base.OnTimer ();
					break;
			}
		}
		
		/// <summary>
		/// Set once the side B pulse end has passed; GetNextPage reads it on PAGE_PULSE_B.
		/// </summary>
		private bool pulseBFinished = false;
		
		protected internal override void OnExperimentStarted ()
		{
			base.OnExperimentStarted ();
		}

		protected internal override void OnExperimentEnded ( bool forcedEnd )
		{
			// The timer is stopped before the base handling so that no more page polling happens
			// after the experiment ends.
			this.StopTimer( );
			base.OnExperimentEnded ( forcedEnd );
		}

		/// <summary>
		/// Gives the stored time of the first marker with this id and throws
		/// CalculationFailedException when no such marker exists.
		/// </summary>
		private double GetTimeOfEvent( int idEvent )
		{
			DataSet marker = this.getTimeMarker( idEvent );
			
			if (marker != null)
			{
				double markerTime = marker.getRawTime( "time" );
				return markerTime;
			}

			throw new StdMath.CalculationFailedException( "Could not find event: " + idEvent );
		}

		/// <summary>
		/// Returns the count-th section of the given type, counting from zero, under a read lock;
		/// e.g. count 1 gives the second matching section, and null is returned when there are
		/// fewer.
		/// </summary>
		private TableSection GetSection( SectionType type, int count )
		{
			TableSectionsValue tableSections = getSections();
				
			AcquiredLock a = tableSections.Lock( LockType.READ );		
			
			try
			{
				int numSec = tableSections.getNumSections();
				
				for (int i = 0; i < numSec; i++)
				{
					TableSection sec = tableSections.Get( i );
					if ( sec.getType() == type)
					{
						if (count == 0)
						{
							return sec;
						}
						count--;
					}
				}				
				
				return null;
			}
			finally
			{
				if (a != null)
					a.Dispose();
			}
		}
		
		/// <summary>
		/// Seconds left in the initial pause, e.g. a 600 s setting started 100 s ago gives 500,
		/// which turns negative once the pause has passed. Undefined when no duration is set or the
		/// pause has not started.
		/// </summary>
		public DoubleEx GetRemainingInitialPause( )
		{
			DoubleEx duration = WizardSettings.GetFloat("durationInitialPause");
			if (! duration.Valid )
				return DoubleEx.Undefined;
			
			AbsTime timeStart = this.timeInitialPauseStart;
						
			if (! timeStart.Valid)
				return DoubleEx.Undefined;
			
			return (DoubleEx) (timeStart + TimeSpan.FromSeconds( duration.Value ) - AbsTime.Now).TotalSeconds;
		}

		protected override string ExperimentInfoType
		{
			get { return null; }
		}
	}
	}
