/*
 * Supervises a thermostat from its sensor readings and shuts down the pump and electronics when
 * regulation or hardware looks wrong. Callers push main and slave Pt temperatures, reference
 * voltages, fuse voltages, fan rates, electronics temperatures and hardware alarms into the Input
 * methods. Each method runs its checks on the caller's thread. The main Pt readout also pats a
 * nested Watchdog that runs on its own thread and shuts down if patting or input stops for too
 * long. Most checks need several bad readings in a row, and the static DisableWatchdog switch
 * bypasses most of them for every instance.
 */
using System;
using System.Threading;
using System.Collections;
using GaltaVan.Diagnostics;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.WatchDog;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	public class ThermostatWatchdog
	{
		/// <summary>
		/// These three limits are compared against counters that the Watchdog thread bumps once per
		/// loop pass, and each pass waits up to one second.
		/// </summary>
		private const int BAD_REGULATION_TIMEOUT = 120;
		private const int NO_CONTACT_TIMEOUT = 300;
		private const int OVERRIDDE_BAD_REGULATION_TIMEOUT = 1800;
        /// <summary>
        /// Width of the RC differentiator window, so the slope used for patting is smoothed over
        /// this span of readout time.
        /// </summary>
        private const double REGULATION_DIFF_WINDOW_WIDTH = 30;
		/// <summary>
		/// Allowed distance from the target temperature before the watchdog stops being patted
		/// outright: this value normally, the coaxed value while the heatsink regulator coaxes, and
		/// the isothermal value in isothermal mode.
		/// </summary>
		private const double MaxTemperatureError = 1.0;
		private const double MaxCoaxedTemperatureError = 5.0;
        private const double MaxTemperatureErrorIsothermal = 0.1;
 		/// <summary>
 		/// Equals 1/18000, the slowest approach rate toward target, per readout time unit, that
 		/// still counts as progress and pats the watchdog.
 		/// </summary>
 		private const double MIN_TEMPERATURE_FIXRATE = 1.0/( 5 * 60 * 60 );
		private const double TEMPERATURE_RANGE_MARGIN = 2;
		/// <summary>
		/// The Pt range counters trigger when they exceed this value, so on the fourth bad reading
		/// in a row. The checkers built with it trigger on the third.
		/// </summary>
		private const int MaxAllowedBadPtReadouts = 3;
		private const double MaxPtCorrection = 1.0;
		private const double MaxSlavePtDiscrepancy = 2.0;
        private const double MaxSlavePtDiscrepancyIsothermal = 0.4;
		private const double MaxRegulationSlack = 0.5;
        private const double MaxRegulationSlackIsothermal = 0.1;
		private const double RtShortCircuitTimeout = 4 * 60;
		private const int NumFuses = 6;
		private const double MinFanRate = 1.0;
		private const int NumFans = 8;
		private const double DurationUnreliableHwAlarmInput = 60;
        private const double IsothermalFitWidth = 300;
		public const double DefaultMaxIsothermalFitStdDev = 0.002;
        /// <summary>
        /// Upper cap that SetRange enforces on temperatureRangeMax.
        /// </summary>
        public const double MaxAcceptableWatchdogMax = 152;
        
		/// <summary>
		/// Default main and slave Pt range limits until SetRange replaces them.
		/// </summary>
		private double temperatureRangeMax = 152;
		private double temperatureRangeMin = 13;

		BathSupervisorServer server;

		Watchdog watchdog;

		Differentiator ptDifferentiator = new RCDifferentiator(REGULATION_DIFF_WINDOW_WIDTH);
		MedianFilter ptTSpikeFilter = new MedianFilter(5);

		WindowFitter m_ptIsothermalWindowFitter;
		/// <summary>
		/// Tokens from addOverride. While any are present, the thread timeout rises to
		/// OVERRIDDE_BAD_REGULATION_TIMEOUT, and the isothermal and moving-toward-target shutdowns
		/// in inputPtReadout are skipped.
		/// </summary>
		ArrayList badRegulationTimeoutOverrides = new ArrayList();

		/// <summary>
		/// Set once the full isothermal window has fitted within the allowed deviation, so a window
		/// that is noisy from the start never causes a shutdown.
		/// </summary>
		bool m_hasBeenIsothermallyStable = false;

		bool ptRangeCheckEnabled = true;
		/// <summary>
		/// Spike-filtered temperature nearest the target seen since the reading last came within
		/// tolerance, or null while within tolerance.
		/// </summary>
		double? ptTClosest = null;

		static bool disableWatchdog = false;
		/// <summary>
		/// Last started Watchdog, kept static so killProcess can wake and end it without an
		/// instance.
		/// </summary>
		static Watchdog staticWatchdog;
        static bool shouldKillProcess = false;

		/// <summary>
		/// Latest main Pt value, handed to inputSlavePtTReadout for comparison. hasPtForDiscrepancy
		/// marks it as not yet compared.
		/// </summary>
		double ptForDiscrepancy;
		bool hasPtForDiscrepancy = false;
		int nHighPtReadouts = 0;
		int nLowPtReadouts = 0;

		bool slavePtRangeCheckEnabled = false;
		int nHighSlavePtReadouts = 0;
		int nLowSlavePtReadouts = 0;

		bool slavePtDiscrepancyCheckEnabled = false;
		int nDiscrepantSlaveReadouts = 0;

		/// <summary>
		/// Time of the first slave readout. The slave discrepancy check waits until
		/// BAD_REGULATION_TIMEOUT time units have passed since it.
		/// </summary>
		double? timeFirstSlavePtReadout = null;


		bool m_ptRefCheckEnabled = true;
		/// <summary>
		/// Reference readings must stay within [0.95, 0.999] and [0.001, 0.05] respectively.
		/// </summary>
		UnreliableSignalRangeChecker ptRef1Checker =
			new UnreliableSignalRangeChecker(0.95, 0.999, MaxAllowedBadPtReadouts);
		UnreliableSignalRangeChecker ptRef2Checker =
			new UnreliableSignalRangeChecker(0.001, 0.05, MaxAllowedBadPtReadouts);

		bool m_fuseCheckEnabled = false;
		UnreliableSignalRangeChecker[] m_fuseCheckers;

		/// <summary>
		/// Indexed with ToleratedFuseErrors. Fuse i passes within nominal ± tolerance; for example,
		/// index 0 accepts -27 to -18.
		/// </summary>
		static readonly double[] ExpectedFuseVoltages = new double[] { -22.5, -5.0, 5.0, 25.0, 5.0, 12.0 };
		static readonly double[] ToleratedFuseErrors = new double[]{ 4.5,  1.0, 1.0, 4.0 , 0.5, 1.0 };
		
		bool m_fanCheckEnabled = false;
		UnreliableSignalRangeChecker[] m_fanCheckers;

		bool m_electronicsTempCheckEnabled = false;
		UnreliableSignalRangeChecker m_pcbTempChecker = new UnreliableSignalRangeChecker(0.0, 60.0, MaxAllowedBadPtReadouts);
		UnreliableSignalRangeChecker m_cpuTempChecker = new UnreliableSignalRangeChecker(0.0, 60.0, MaxAllowedBadPtReadouts);

		bool m_hardwareMonitorEnabled = false;
		UnreliableConditionChecker m_overtempChecker = new UnreliableConditionChecker(MaxAllowedBadPtReadouts);
		UnreliableConditionChecker m_leakageChecker  = new UnreliableConditionChecker(MaxAllowedBadPtReadouts);
		double? m_timeFirstHwAlarmInput = null;

		/// <summary>
		/// Scratch arrays that InputFuseReadouts and InputFanRates refill on each call, so the
		/// checker loops can index readings without allocating.
		/// </summary>
		double[] m_tmpFuseArray = new double[ NumFuses ];
		double[] m_tmpFanArray = new double[ NumFans ];

		/// <summary>
		/// Guards m_timeIsothermalWatchdogSuspensionEnd, which the getter, setter and
		/// AddIsothermalSuspension read and change.
		/// </summary>
		readonly object m_suspensionSyncRoot = new object();
		bool m_isThermostatIsothermal = false;
		bool m_isothermalWatchdogEnabled = true;
		double m_maxIsothermalFitStdDev = DefaultMaxIsothermalFitStdDev;//The thermostat will shut down when the standard deviation of the temperature exceeds this value
		AbsTime? m_timeIsothermalWatchdogSuspensionEnd = null;

		/// <summary>
		/// Background timer that shuts down when neither patting nor fresh input arrives in time,
		/// or when the Rt amplifier stays short-circuited. It is locked on itself so pat,
		/// resetInputTimeout and terminate from other threads see consistent counters.
		/// </summary>
		class Watchdog {

			private ThermostatWatchdog owner;
			private bool shouldTerminate;
			private int timeSinceInput = 0;
			private int timeSincePat = 0;

			private int timeSinceShortCircuitStart = 0;

			public Watchdog(ThermostatWatchdog owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Sets the flag before pulsing, so a thread woken from Monitor.Wait sees it and
			/// returns without waiting out the second.
			/// </summary>
			public void terminate() {
				shouldTerminate = true;
				lock(this) {
					Monitor.PulseAll(this);
				}
			}

			public void resetInputTimeout() {
				lock(this) {
					timeSinceInput = 0;
				}
			}

			public void pat() {
				lock(this) {
					timeSincePat = 0;
				}
			}

			private bool blah = false;

			/// <summary>
			/// Each pass bumps the counters, then waits up to one second, and any pat or reset in
			/// between zeroes them. Regulation fails once timeSincePat exceeds the timeout and
			/// input is either recent (at most 10 ticks) or absent beyond NO_CONTACT_TIMEOUT. For
			/// example, with timeout 120, pat 121 and input 50 ticks old, the pass still counts as
			/// satisfactory. Once a failure holds, the loop keeps calling the shutdown on every
			/// pass.
			/// </summary>
			public void run() {
				try {
					while( !shouldTerminate && !shouldKillProcess ) {
                        
                        // Counts consecutive passes with a short circuit. Any pass without one
                        // restarts the count.
                        if (owner.server.GainSelector.IsTrulyShortCircuiting)
                        {
                            timeSinceShortCircuitStart++;
                        }
                        else
                        {
                            timeSinceShortCircuitStart = 0;
                        }

						bool wasRegSatisfactory;
						bool wasShortDetectorSatisfactory;

						lock(this) {
							// terminate may have run while this thread was outside the lock, so
							// the flag is checked again before counting and after the wait.
							if (shouldTerminate)
							{
								return;
							}

							timeSincePat++;
							timeSinceInput++;

							Monitor.Wait(this, 1000);
							if (shouldTerminate)
							{
								return;
							}

							wasRegSatisfactory = true;
							double badRegulationTimeout = owner.BadRegulationTimeOut;
							if( timeSincePat > badRegulationTimeout ) {
								if( timeSinceInput > 10 ) {
									if( timeSinceInput > NO_CONTACT_TIMEOUT ) {
										wasRegSatisfactory = false;
									}
								} else {
									wasRegSatisfactory = false;
								}
							}

							wasShortDetectorSatisfactory = true;
							// A short lasting more than 240 passes only fails while input is still
							// arriving, so a silent device is left to the no-contact rule.
							if( timeSinceShortCircuitStart > RtShortCircuitTimeout &&
								timeSinceInput <= 10 ) {
								wasShortDetectorSatisfactory = false;
							}
						}

						if (DisableWatchdog)
						{
							wasRegSatisfactory = true;
							wasShortDetectorSatisfactory = true;
						}

						if( !wasRegSatisfactory ||
							!wasShortDetectorSatisfactory ) {

							// blah limits the console line to the first failure, while the log
							// entry and shutdown repeat on each failing pass.
							if( !blah ) {
								Console.WriteLine( "Fatal error: Regulation (or possibly communication) failure! Restart TAM3!" );
							}
							blah = true;

							System.Text.StringBuilder logMessage = new System.Text.StringBuilder();
							logMessage.Append( "Thermostat watchdog has decided to shut down pump and electronics.");
							if( !wasRegSatisfactory ) {
								logMessage.Append("\n Cause: Regulation failure!");
							}
							if( !wasShortDetectorSatisfactory ) {
								logMessage.Append("\n Cause: Rt-detector amplifier failure!");
							}
							owner.logger.Fatal( logMessage.ToString() );
				
							bool retry = false;
							owner.PerformBadRegulationShutdown( retry );
						}
					}
				} catch( ThreadInterruptedException ) {
				}
			}
		}

		ILogger logger;
		/// <summary>
		/// Fuse checkers get nominal ± tolerance bounds. Only fans 0 and 3 get a checker, with a
		/// minimum rate and no maximum, and the other fan slots stay null so InputFanRates skips
		/// them.
		/// </summary>
		internal ThermostatWatchdog(BathSupervisorServer server, ILogger logger) {
			if (server == null)
				throw new ArgumentNullException("server");

			if (logger == null)
				throw new ArgumentNullException("logger");

			this.server = server;
			this.logger = logger;

			m_fuseCheckers = new UnreliableSignalRangeChecker[NumFuses];
			for( int i = 0; i < m_fuseCheckers.Length; i++ ) {
				double nominal = ExpectedFuseVoltages[i];
				double tolerance = ToleratedFuseErrors[i];

				m_fuseCheckers[i] =
					new UnreliableSignalRangeChecker(nominal - tolerance, nominal + tolerance, MaxAllowedBadPtReadouts);				
			}

			m_fanCheckers = new UnreliableSignalRangeChecker[NumFans];
			m_fanCheckers[0] = new UnreliableSignalRangeChecker(MinFanRate, null, MaxAllowedBadPtReadouts);
			m_fanCheckers[3] = new UnreliableSignalRangeChecker(MinFanRate, null, MaxAllowedBadPtReadouts);
		}

		internal ILogger Logger
		{
			get { return logger; }
			set { logger = value; }
		}

		/// <summary>
		/// Stops any earlier Watchdog first so two threads never monitor the same instance, then
		/// publishes the new one for killProcess.
		/// </summary>
		internal void start() {
			stop();
			watchdog = new Watchdog(this);
			ThreadEx thread = new ThreadEx(new ThreadStart( watchdog.run ));
			thread.Name = "Thermostat watchdog";
			thread.Start();
			staticWatchdog = watchdog;
		}

		internal void stop() {
			if( watchdog != null ) {
				watchdog.terminate();
				watchdog = null;
			}
		}

		public static bool DisableWatchdog {
			get { return disableWatchdog; }
			set { disableWatchdog = value; }
		}

		/// <summary>
		/// Sets a static flag that ends every Watchdog loop. Nothing in this class clears it, so
		/// threads started later exit at once.
		/// </summary>
		public static void killProcess() {
            shouldKillProcess = true;
            if (staticWatchdog != null)
            {
                staticWatchdog.terminate();
            }
		}

		private double BadRegulationTimeOut {
			get {
				if( badRegulationTimeoutOverrides.Count > 0 ) {
					return OVERRIDDE_BAD_REGULATION_TIMEOUT;
				} else {
					return BAD_REGULATION_TIMEOUT;
				}
			}
		}

		/// <summary>
		/// ArrayList.Remove drops one matching occurrence, so a token added twice needs two removes
		/// before the normal timeout returns.
		/// </summary>
		internal void addOverride( object val ) {
			badRegulationTimeoutOverrides.Add( val );
		}

		internal void removeOverride( object val ) {
			badRegulationTimeoutOverrides.Remove( val );
		}

		/// <summary>
		/// Non-finite limits, or a maximum above MaxAcceptableWatchdogMax, are ignored silently and
		/// the previous range stays in force.
		/// </summary>
		internal void SetRange( double temperatureRangeMin, double temperatureRangeMax ) {

			if( !DoubleUtilities.IsValid( temperatureRangeMin ) ||
				!DoubleUtilities.IsValid( temperatureRangeMax ) ) {
				return;
			}
            
            if( temperatureRangeMax > MaxAcceptableWatchdogMax)
            {
                return;
            }

			this.temperatureRangeMin = temperatureRangeMin;
			this.temperatureRangeMax = temperatureRangeMax;
		}

		internal bool EnablePtRangeCheck {
			get { return ptRangeCheckEnabled; }
			set { ptRangeCheckEnabled = value; }
		}

		internal bool EnableSlavePtRangeCheck {
			get { return slavePtRangeCheckEnabled; }
			set { slavePtRangeCheckEnabled = value; }
		}

		internal bool EnableSlavePtDiscrepancyCheck {
			get { return slavePtDiscrepancyCheckEnabled; }
			set { slavePtDiscrepancyCheckEnabled = value; }
		}

		internal bool EnableFuseCheck {
			get { return m_fuseCheckEnabled; }
			set { m_fuseCheckEnabled = value; }
		}
		internal bool EnableFanCheck {
			get { return m_fanCheckEnabled; }
			set { m_fanCheckEnabled = value; }
		}
		internal bool EnableElectronicsTemperatureCheck {
			get { return m_electronicsTempCheckEnabled; }
			set { m_electronicsTempCheckEnabled = value; }
		}
		internal bool EnablePtRefVoltageCheck {
			get { return m_ptRefCheckEnabled; }
			set { m_ptRefCheckEnabled = value; }
		}

		internal bool EnabledHardwareMonitor
		{
			get { return m_hardwareMonitorEnabled; }
			set { m_hardwareMonitorEnabled = value; }
		}

		internal double MaxIsothermalStdDev
		{
			get { return m_maxIsothermalFitStdDev; }
			// Accepts values greater than 0 and at most 1.0. Anything else throws and leaves the
			// current limit unchanged.
			set
			{	if( !DoubleUtilities.IsValid( value ) )
					throw new ArgumentException();
				if( value > 1.0 )
				{
					throw new ArgumentException("Max standard deviation must be less than 1");
				}
				if( value <= 0.0 )
				{
					throw new ArgumentException("Max standard deviation must be greater than 0");
				}
				m_maxIsothermalFitStdDev = value;
			}
		}

		internal bool EnableIsothermalStdDevCheck
		{
			get { return m_isothermalWatchdogEnabled; }
			set { m_isothermalWatchdogEnabled = value; }
		}

		internal bool IsThermostatIsothermal
		{
			get { return m_isThermostatIsothermal; }
			set { m_isThermostatIsothermal = value; }
		}

		/// <summary>
		/// Returns the remaining suspension in seconds, or 0 when none is set. An expired end time
		/// is cleared on read, so later reads return 0 directly.
		/// </summary>
		internal double IsothermalSuspension
		{
			get
			{
				lock( m_suspensionSyncRoot )
				{
					if( m_timeIsothermalWatchdogSuspensionEnd == null )
						return 0;
					else
					{
						double suspensionDuration = (m_timeIsothermalWatchdogSuspensionEnd.Value - AbsTime.Now).TotalSeconds;
						if( suspensionDuration <= 0 )
						{
							m_timeIsothermalWatchdogSuspensionEnd = null;
							return 0;
						}
						else
							return suspensionDuration;
					}
				}
			}
			set
			{
				if( value < 0.0 )
				{
					throw new ArgumentException("Suspension must be positive");
				}
				if( value > 3600.0 )
				{
					throw new ArgumentException("Suspension must not be longer than an hour");
				}
				lock( m_suspensionSyncRoot )
				{
					// Stores an absolute end time, so the suspension runs down with the clock
					// rather than with readouts.
					m_timeIsothermalWatchdogSuspensionEnd = AbsTime.Now + TimeSpan.FromSeconds( value );
				}
			}
		}

		/// <summary>
		/// Extends but never shortens the suspension. With 100 s remaining, adding 30 leaves 100,
		/// and adding 300 sets 300. The getter and setter take the same lock again, which Monitor
		/// allows on the owning thread.
		/// </summary>
		internal void AddIsothermalSuspension( double duration )
		{
			lock( m_suspensionSyncRoot )
			{
				double currentSuspension = IsothermalSuspension;
				double new_duration = Math.Max( currentSuspension, duration );
				IsothermalSuspension = new_duration;
			}
		}

		/// <summary>
		/// Pump power goes off first. A failed output inhibit is ignored so electronics power-off
		/// still runs, and a failure in either power call falls back to powering down the PC.
		/// </summary>
		void ShutDownPumpAndElectronics() {
			try {
				SystemControl.Current.setPumpPower( false );
				try {
					server.bathRegulator.setOutputInhibit( true );
				} catch( Exception ) {
				} 
				SystemControl.Current.setElectronicsPower( false );
			} catch( Exception ) {
				// brute power down of PC
				SystemControl.Current.powerDown();
			}
		}

		/// <summary>
		/// Hardware is shut down before anything else. Failures while flagging hasRegulationFailed
		/// in the state dataset or notifying the server are swallowed, because the shutdown has
		/// already happened.
		/// </summary>
		private void PerformBadRegulationShutdown(bool retry) {
			ShutDownPumpAndElectronics();
			SystemControl.Current.ReportFailure( ThermostatServerFailure.TemperatureRegulationFailure, retry );
			try {
                GaltaVan.DataSets.DataSet stateData = server.device.thermostatData.getDataSet( "volatileData.publicData.stateData" );
				stateData.setBoolean( "hasRegulationFailed", true );
				server.onRegulationFailure( server.getCurrentRelativeTime() );
			} catch( Exception ) {}
		}

		/// <summary>
		/// Fills the design row with a single 1.0 and uses the reading as the right-hand value, so
		/// the window fitter fits a constant level and its residual measures scatter around that
		/// level.
		/// </summary>
		private void ptIsothermalWindowFitter_Eval(
			Object context,
			double time,
			double y,
			double[] tmpLine,
			out double tmpRgtVal)
		{
			tmpLine[0] = 1.0;
			tmpRgtVal = y;
		}

        internal void inputPtReadout(double time, double ptT, double uncorrectedPtT)
        {
            // Stored first so the slave discrepancy check has the latest main value even when a
            // check below returns early.
            SystemControl.Current.checkPoint();

            ptForDiscrepancy = ptT;
            hasPtForDiscrepancy = true;

            if (!DisableWatchdog)
            {
                if (ptT > temperatureRangeMax)
                {
                    logger.Warn("Temperature out of range. ptT = " + ptT);

                    // Counters advance even while ptRangeCheckEnabled is false, so enabling the
                    // check after several bad readings can shut down on the next one.
                    nHighPtReadouts++;
                    if (nHighPtReadouts > MaxAllowedBadPtReadouts && ptRangeCheckEnabled)
                    {
                        logger.Fatal("Temperature out of range. ptT = " + ptT + ". Shutting down pump and electronics");

                        ShutDownPumpAndElectronics();
                        SystemControl.Current.ReportFailure(ThermostatServerFailure.HighPtReadout, false);
                        return;
                    }
                }
                else
                {
                    nHighPtReadouts = 0;
                }

                if (ptT < temperatureRangeMin)
                {
                    logger.Warn("Temperature out of range. ptT = " + ptT);

                    nLowPtReadouts++;
                    if (nLowPtReadouts > MaxAllowedBadPtReadouts && ptRangeCheckEnabled)
                    {
                        logger.Fatal("Temperature out of range. ptT = " + ptT + ". Shutting down pump and electronics");

                        ShutDownPumpAndElectronics();
                        SystemControl.Current.ReportFailure(ThermostatServerFailure.LowPtReadout, false);
                        return;
                    }
                }
                else
                {
                    nLowPtReadouts = 0;
                }

                if (slavePtDiscrepancyCheckEnabled)
                {
                    // A single corrected-minus-uncorrected gap above MaxPtCorrection shuts down at
                    // once with no counter. For example, 25.3 against 24.1 differs by 1.2.
                    double d = ptT - uncorrectedPtT;
                    if (Math.Abs(d) > MaxPtCorrection)
                    {
                        logger.Fatal("Temperature correction out of range. ptT = " + ptT
                            + ". Uncorrected ptT = " + uncorrectedPtT + ". Shutting down pump and electronics");

                        ShutDownPumpAndElectronics();
                        SystemControl.Current.ReportFailure(ThermostatServerFailure.PtReadoutCorrectionOverflow, false);
                        return;
                    }
                }
            }

            // Leaving isothermal mode discards the fitter. Re-entering it builds a fresh window
            // and clears the stable flag, so old data never judges the new state.
            if (!m_isThermostatIsothermal)
                m_ptIsothermalWindowFitter = null;
			if (m_ptIsothermalWindowFitter == null && m_isThermostatIsothermal ) {
				m_ptIsothermalWindowFitter = new WindowFitter( IsothermalFitWidth, 1,
					ptIsothermalWindowFitter_Eval, null );
				m_hasBeenIsothermallyStable = false;
			}

			if( m_ptIsothermalWindowFitter != null ) {
				m_ptIsothermalWindowFitter.addAbsolute( ptT, time );
				if( !DisableWatchdog && badRegulationTimeoutOverrides.Count == 0 && m_isothermalWatchdogEnabled)
				{
					WindowFitter.Fit fit = m_ptIsothermalWindowFitter.solveAndRate();
					if( fit != null && fit.isWindowFull )
					{
						// Residual standard deviation of the constant fit, checked only once the
						// window is full.
						double std = System.Math.Sqrt( fit.ratedFit.squareError/fit.ratedFit.ndf );
						if( std > m_maxIsothermalFitStdDev )
						{
							double timeOut = IsothermalSuspension;
							// A shutdown also needs no suspension remaining and an earlier stable
							// window. There is no return afterwards, so the differentiator and pat
							// logic below still run for this reading.
							if( timeOut == 0.0 && m_hasBeenIsothermallyStable )
							{
								logger.Fatal( "Thermostat isothermal watchdog has decided to shut down pump and electronics " +
									"because the standard deviation of the temperature exceeded the maximum allowed value." );
								PerformBadRegulationShutdown( false );
							}
						}
						else
							m_hasBeenIsothermallyStable = true;
					}
				}
			}

			
			// Expanded on every reading, including those within tolerance, so the slope is current
			// when the reading first leaves tolerance.
			Differentiator.TaylorExpansion pt = ptDifferentiator.expandAbsolute( ptT, time );

			AbsoluteBathRegulator reg = server.AbsoluteBathRegulator;
			double targetT = reg.GetTargetTemperature( time );

			// Copied to a local so a concurrent stop, which nulls the field, cannot null it
			// between the check and the calls.
			Watchdog currentWatchdog = watchdog;
			if( currentWatchdog != null ) {
				currentWatchdog.resetInputTimeout();

				double ptTSpikeFiltered = ptTSpikeFilter.filter( ptT, time );
				bool isCoaxing = server.HeatsinkRegulator.IsActivelyCoaxing;
				double maxTemperatureError = isCoaxing ? MaxCoaxedTemperatureError : MaxTemperatureError;

                if (!isCoaxing && m_isThermostatIsothermal)
                    maxTemperatureError = MaxTemperatureErrorIsothermal;
                
                bool isInitialPhase = server.OverflowController.IsPerformingInitialSquirt;

                // Within tolerance, or during the overflow controller's initial squirt, the
                // watchdog is patted and closest-point tracking restarts.
                if (Math.Abs(targetT - ptT) < maxTemperatureError || isInitialPhase)
				{
					currentWatchdog.pat();
					ptTClosest = null;
				}
				else
				{
					// Check if we are going towards the target temp.
					if( ptTClosest == null ) {
						// The first reading out of tolerance only records a starting point, and
						// later readings judge progress against it.
						ptTClosest = ptTSpikeFiltered;
					} else {
						double maxRegulationSlack = MaxRegulationSlack;
                        // The tighter isothermal slack applies only without coaxing and with no
                        // suspension remaining.
                        if (!isCoaxing && m_isThermostatIsothermal && IsothermalSuspension == 0.0)
                            maxRegulationSlack = MaxRegulationSlackIsothermal;

						bool isGoingTowardsTarget;
						// Tracks the closest filtered value on the target side and fails once the
						// reading falls back by more than the slack. For example, target 40,
						// closest 35.0, slack 0.5 and a reading of 34.4 gives 34.4 > 34.5, which
						// is false, so it shuts down.
						if( targetT > ptTSpikeFiltered ) {
							ptTClosest = Math.Max( ptTClosest.Value, ptTSpikeFiltered );
							isGoingTowardsTarget = ptTSpikeFiltered > ( ptTClosest.Value - maxRegulationSlack );
						} else {
							ptTClosest = Math.Min( ptTClosest.Value, ptTSpikeFiltered );
							isGoingTowardsTarget = ptTSpikeFiltered < ( ptTClosest.Value + maxRegulationSlack );
						}

						if( !isGoingTowardsTarget && !DisableWatchdog && badRegulationTimeoutOverrides.Count == 0) {
							logger.Fatal( "Thermostat watchdog has decided to shut down pump and electronics because of bad thermostat regulation." );

							bool retry = false;
							PerformBadRegulationShutdown( retry );
							return;
						}
					}

					// update watchdog
					if( !double.IsNaN( pt.diff) ) {
						double diff;
						// The slope sign is flipped when the target is below, so a positive diff
						// always means moving toward the target. Only progress faster than
						// MIN_TEMPERATURE_FIXRATE pats, and otherwise the thread's timeout
						// eventually fires.
						if( targetT > ptT ) {
							diff = pt.diff;
						} else {
							diff = -pt.diff;
						}

						if( diff > MIN_TEMPERATURE_FIXRATE ) {
							currentWatchdog.pat();
						}
					}
				}
			}
		}

		internal void inputSlavePtTReadout( double time, double ptT ) {

			// Mark start time
			if( !timeFirstSlavePtReadout.HasValue ) {
				timeFirstSlavePtReadout = time;
			}

			// Bad readings are counted whether or not the slave range check is enabled, but
			// warnings and shutdown need it enabled.
			if( !DisableWatchdog ) {
				if( ptT > temperatureRangeMax ) {
					if( slavePtRangeCheckEnabled ) {
						logger.Warn( "Slave Pt-Temperature out of range. ptT = " + ptT );
					}
					nHighSlavePtReadouts++;
					if( nHighSlavePtReadouts > MaxAllowedBadPtReadouts && slavePtRangeCheckEnabled ) {
						logger.Fatal( "Slave Pt-Temperature out of range. ptT = " + ptT + ". Shutting down pump and electronics" );

						ShutDownPumpAndElectronics();
						SystemControl.Current.ReportFailure( ThermostatServerFailure.HighSlavePtReadout, false );
						return;
					}
				} else {
					nHighSlavePtReadouts = 0;
				}

				if( ptT < temperatureRangeMin ) {
					if( slavePtRangeCheckEnabled ) {
						logger.Warn( "Slave Pt-Temperature out of range. ptT = " + ptT );
					}
					nLowSlavePtReadouts++;
					if( nLowSlavePtReadouts > MaxAllowedBadPtReadouts && slavePtRangeCheckEnabled ) {
						logger.Fatal( "Slave Pt-Temperature out of range. ptT = " + ptT + ". Shutting down pump and electronics" );

						ShutDownPumpAndElectronics();
						SystemControl.Current.ReportFailure( ThermostatServerFailure.LowSlavePtReadout, false );
						return;
					}
				} else {
					nLowSlavePtReadouts = 0;
				}

				bool delayHardwareReadouts = ( timeFirstSlavePtReadout.HasValue &&
					time - timeFirstSlavePtReadout.Value > BAD_REGULATION_TIMEOUT );

				// Each main reading is compared at most once, because the flag is cleared on use.
				// The comparison starts only after the start-up delay. For example, isothermal
				// main 37.0 against slave 37.5 differs by 0.5 > 0.4 and counts as discrepant.
				if( hasPtForDiscrepancy ) {
					if( delayHardwareReadouts ) {
						double mainPtT = this.ptForDiscrepancy;
						hasPtForDiscrepancy = false;

                        double maxPtDiscrepancy = m_isThermostatIsothermal ? MaxSlavePtDiscrepancyIsothermal : MaxSlavePtDiscrepancy;
                        
                        double ptDiscrepancy = Math.Abs(ptT - mainPtT);
						if( ptDiscrepancy > maxPtDiscrepancy ) {
							if( slavePtDiscrepancyCheckEnabled ) {
								logger.Warn( "Slave Pt-Temperature differs from main Pt-Temperature. ptT = " + mainPtT + ", slavePtT = " + ptT );
							}
							nDiscrepantSlaveReadouts++;
							if( nDiscrepantSlaveReadouts > MaxAllowedBadPtReadouts && slavePtDiscrepancyCheckEnabled ) {
								logger.Fatal( "Slave Pt-Temperature differs from main Pt-Temperature. ptT = " + mainPtT + ", slavePtT = " + ptT + ". Shutting down pump and electronics" );

								ShutDownPumpAndElectronics();
								SystemControl.Current.ReportFailure( ThermostatServerFailure.SlavePtReadoutOutOfRange, false );
								return;
							}
						} else {
							nDiscrepantSlaveReadouts = 0;
						}
					}
				}
			}
		}

		internal void InputPtRefReadouts( double time, double adPtRef1, double adPtRef2 ) {
			if( !DisableWatchdog ) {

				// A reading outside range logs a warning each time, and the shutdown comes once
				// the checker has seen MaxAllowedBadPtReadouts failures in a row.
				if( ptRef1Checker.CheckFailed( adPtRef1 ) ) {
					logger.Warn( "adPtRef1 outside valid range. adPtRef1: " + adPtRef1 );

					if( ptRef1Checker.IsReliablyFailed ) {
						logger.Fatal( "adPtRef1 outside valid range. adPtRef1: " + adPtRef1 + ". Shutting down" );

						ShutDownPumpAndElectronics();
						SystemControl.Current.ReportFailure( ThermostatServerFailure.PtReferenceOutOfRange, false );
						return;
					}
				}

				if( ptRef2Checker.CheckFailed( adPtRef2 ) ) {

					logger.Warn( "adPtRef2 outside valid range. adPtRef2: " + adPtRef2 );

					if( ptRef2Checker.IsReliablyFailed ) {
						logger.Fatal( "adPtRef2 outside valid range. adPtRef2: " + adPtRef2 + ". Shutting down" );

						ShutDownPumpAndElectronics();
						SystemControl.Current.ReportFailure( ThermostatServerFailure.PtReferenceOutOfRange, false );
					}
				}
			}
		}

		/// <summary>
		/// Skipped entirely unless the fuse check is enabled. Fuses are checked in order, and the
		/// first reliably failed one shuts down and ends the loop.
		/// </summary>
		internal void InputFuseReadouts( double time, double uFuse1, double uFuse2, double uFuse3, double uFuse4, double uFuse5, double uFuse6) {
			if( !DisableWatchdog && m_fuseCheckEnabled) {

				m_tmpFuseArray[0] = uFuse1;
				m_tmpFuseArray[1] = uFuse2;
				m_tmpFuseArray[2] = uFuse3;
				m_tmpFuseArray[3] = uFuse4;
				m_tmpFuseArray[4] = uFuse5;
				m_tmpFuseArray[5] = uFuse6;

				for (int i = 0; i < NumFuses; i++)
				{
					double uFuse = m_tmpFuseArray[i];
					UnreliableSignalRangeChecker uFuseChecker = m_fuseCheckers[i];
					if (uFuseChecker != null)
					{
						if (uFuseChecker.CheckFailed(uFuse))
						{
							logger.Warn("uFuse outside valid range. uFuse" + (i + 1) + ": " + uFuse);

							if (uFuseChecker.IsReliablyFailed)
							{
								logger.Fatal("uFuse outside valid range. uFuse" + (i + 1) + ": " + uFuse + ". Shutting down");

								ShutDownPumpAndElectronics();
								SystemControl.Current.ReportFailure(ThermostatServerFailure.FuseReferenceOutOfRange, false);
								return;
							}
						}
					}
				}
			}
		}

		internal void InputFanRates( double time,
			double fan0RPS, double fan1RPS, double fan2RPS, double fan3RPS,
			double fan4RPS, double fan5RPS, double fan6RPS, double fan7RPS) {

			// Only indexes with a checker are tested. Log names use one-based numbering, so fan
			// index 0 appears as fanRPS1.
			if( !DisableWatchdog && m_fanCheckEnabled) {

				m_tmpFanArray[0] = fan0RPS;
				m_tmpFanArray[1] = fan1RPS;
				m_tmpFanArray[2] = fan2RPS;
				m_tmpFanArray[3] = fan3RPS;
				m_tmpFanArray[4] = fan4RPS;
				m_tmpFanArray[5] = fan5RPS;
				m_tmpFanArray[6] = fan6RPS;
				m_tmpFanArray[7] = fan7RPS;

				for (int i = 0; i < NumFans; i++)
				{
					double fanRPS = m_tmpFanArray[i];
					UnreliableSignalRangeChecker fanRPSChecker = m_fanCheckers[i];
					if (fanRPSChecker != null)
					{
						if (fanRPSChecker.CheckFailed(fanRPS))
						{
							logger.Warn("Fan RPS outside valid range. fanRPS" + (i + 1) + ": " + fanRPS);

							if (fanRPSChecker.IsReliablyFailed)
							{
								logger.Fatal("Fan RPS outside valid range. fanRPS" + (i + 1) + ": " + fanRPS + ". Shutting down");

								ShutDownPumpAndElectronics();
								SystemControl.Current.ReportFailure(ThermostatServerFailure.FanRpsOutOfRange, false);
								return;
							}
						}
					}
				}
			}
		}

		internal void InputT_PCB( double time,
			double T_PCB ) {

			// Both electronics temperatures must stay between 0 and 60, and each has its own
			// consecutive-failure counter.
			if( !DisableWatchdog && m_electronicsTempCheckEnabled && m_pcbTempChecker != null ) {
				if( m_pcbTempChecker.CheckFailed( T_PCB ) ) {
					logger.Warn( "PCB Temperature outside valid range. T_PCB: " + T_PCB );

					if( m_pcbTempChecker.IsReliablyFailed ) {
						logger.Fatal( "PCB Temperature outside valid range. T_PCB" + T_PCB + ". Shutting down" );

						ShutDownPumpAndElectronics();
						SystemControl.Current.ReportFailure( ThermostatServerFailure.ElectronicsTemperatureOutOfRange, false );
						return;
					}
				}
			}
		}

		internal void InputT_CPU( double time,
			double T_CPU ) {

			if( !DisableWatchdog && m_electronicsTempCheckEnabled && m_cpuTempChecker != null ) {
				if( m_cpuTempChecker.CheckFailed( T_CPU ) ) {
					logger.Warn( "CPU Temperature outside valid range. T_CPU: " + T_CPU );

					if( m_cpuTempChecker.IsReliablyFailed ) {
						logger.Fatal( "CPU Temperature outside valid range. T_CPU" + T_CPU + ". Shutting down" );

						ShutDownPumpAndElectronics();
						SystemControl.Current.ReportFailure( ThermostatServerFailure.ElectronicsTemperatureOutOfRange, false );
						return;
					}
				}
			}
		}

		internal void InputHardwareAlarms( double time,
			bool alarmOvertemp, bool alarmLeakage) {

			// The first-input time is recorded even while checks are disabled, so the settling
			// period counts from the first call ever made.
			if( !m_timeFirstHwAlarmInput.HasValue ) {
				m_timeFirstHwAlarmInput = time;
			}

			double timeSinceFirstInput = time - m_timeFirstHwAlarmInput.Value;
			//Ignore hardware alarms for a while after start, whilst alarm outputs of the amplifier board are unreliable
			if( timeSinceFirstInput < DurationUnreliableHwAlarmInput ) {
				return;
			}

			if( !DisableWatchdog && m_hardwareMonitorEnabled) {
				if( m_overtempChecker.CheckFailed( alarmOvertemp ) ) {
					logger.Warn( "Overtemperature alarm" );
					if( m_overtempChecker.IsReliablyFailed ) {
						logger.Fatal( "Overtemperature alarm. Shutting down" );

						ShutDownPumpAndElectronics();
						SystemControl.Current.ReportFailure( ThermostatServerFailure.OvertemperatureAlarm, false );
						return;
					}
				}

				bool performingInitialSquirt = server.OverflowController.IsPerformingInitialSquirt;

				// CheckFailed runs before the squirt test, so the leakage counter keeps advancing
				// during the initial squirt. Warnings and shutdown are held back until the squirt
				// ends, and then the first alarm can trigger a shutdown right away.
				if( m_leakageChecker.CheckFailed( alarmLeakage ) && !performingInitialSquirt ) {
					logger.Warn( "Liquid level alarm" );
					if( m_leakageChecker.IsReliablyFailed ) {
						logger.Fatal( "Liquid level alarm. Shutting down" );

						ShutDownPumpAndElectronics();
						SystemControl.Current.ReportFailure( ThermostatServerFailure.LevelAlarm, false );
					}
				}
			}
		}


		/// <summary>
		/// Turns a numeric reading into a pass or fail against optional bounds, where a null bound
		/// is not checked, and leaves counting consecutive failures to an
		/// UnreliableConditionChecker.
		/// </summary>
		class UnreliableSignalRangeChecker
		{
			UnreliableConditionChecker m_conditionChecker;
			double? m_min;
			double? m_max;
			internal UnreliableSignalRangeChecker(double? min, double? max, int countdown)
			{
				m_conditionChecker = new UnreliableConditionChecker(countdown);
				m_min = min;
				m_max = max;
			}

			internal bool CheckFailed( double signalReadout )
			{
				bool isFailing = false;
				if( m_min != null && signalReadout < m_min.GetValueOrDefault() )
					isFailing = true;
				if( m_max != null && signalReadout > m_max.GetValueOrDefault() )
					isFailing = true;

				return m_conditionChecker.CheckFailed( isFailing );
			}

			internal bool IsReliablyFailed
			{
				get { return m_conditionChecker.IsReliablyFailed; }
			}
		}

		/// <summary>
		/// Counts consecutive failing inputs, stopping at countout, and resets to zero on any
		/// passing input. IsReliablyFailed becomes true at countout failures in a row. CheckFailed
		/// returns only the current input's state, so callers can warn on single failures.
		/// </summary>
		class UnreliableConditionChecker
		{
			private readonly int m_countout;
			private int m_counter;
			internal UnreliableConditionChecker(int countout)
			{
				m_countout = countout;
			}

			internal bool CheckFailed( bool isFailing )
			{
				if( isFailing )
				{
					if( m_counter < m_countout )
						m_counter++;
				}
				else
				{
					m_counter = 0;
				}
				return isFailing;
			}

			internal bool IsReliablyFailed
			{
				get { return m_counter >= m_countout; }
			}
		}
	}
	
}
