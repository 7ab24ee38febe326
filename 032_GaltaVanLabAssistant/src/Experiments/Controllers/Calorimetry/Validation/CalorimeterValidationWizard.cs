/*
 * Runs a calorimeter validation as a wizard. After calorimeter selection and an initial baseline,
 * it measures with no heater output, then starts a heater pulse on the calorimeters at the desired
 * power. It then waits for the signal to settle, collects a MAIN section, and compares the
 * measured heat-flow change with the electrical input power. GetNextPage fixes the page order, and
 * AllowPrevious blocks going back once the baseline is done. OnPageReached, OnLeavingPage and
 * OnTimer share timeOutputStart and timeCollectStart: OnTimer calls Next when the current page's
 * countdown reaches zero. The heater start is also stored as an event in timeMarkers, which
 * DoResume reads to restore timeOutputStart along with the saved page.
 */
using System;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Text;

using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Validation;
using GaltaVan.LabAssistant.Analysis;
using StdMath = GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Validation
{
    public class CalorimeterValidationWizard : CalorimetricExperimentWizard
    {
        // *** Marker indices. ***************
        public const int MARKER_BASELINE_START = 0;
        /// <summary>
        /// These values are stored as "markerId" in the event DataSets of timeMarkers, and
        /// getTimeMarker and hasTimeMarker look events up by them.
        /// </summary>
        public const int MARKER_BASELINE_END = 1;
        public const int MARKER_OUTPUT_START = 2;		           // Beginning of output pulse
        public const int MARKER_NONZERO_COLLECT_START = 3;
        public const int MARKER_NONZERO_COLLECT_END = 4;

        /// <summary>
        /// This wizard's own pages are numbered from PAGE_FIRST, apart from the base wizard pages
        /// defined below.
        /// </summary>
        protected const int PAGE_FIRST = 105;
        public const int PAGE_WELCOME = PAGE_FIRST;
        public const int PAGE_MEASURE_ZERO_OUTPUT = PAGE_FIRST + 2;
        public const int PAGE_MEASURE_NONZERO_OUTPUT = PAGE_FIRST + 3;
        public const int PAGE_WAIT_FOR_STABLE_NONZERO = PAGE_FIRST + 4;
        public const int PAGE_COLLECT_NONZERO_OUTPUT = PAGE_FIRST + 5;
        protected const int PAGE_LAST = 205;
        /// <summary>
        /// Follows PAGE_MEASURE_BASELINE in GetNextPage and leads to PAGE_MEASURE_ZERO_OUTPUT.
        /// </summary>
        private const int PAGE_AFTER_BASELINE = 7;

        /// <summary>
        /// The pages of the base wizards that the validation passes through: the calorimeter
        /// selection, the wait before the baseline (whose settings are set here) and the last page.
        /// </summary>
        public const int PAGE_HARDWARE_SELECTION = PAGE_CALORIMETER_DEVICE;
        public const int PAGE_MEASURE_BASELINE = PAGE_INITIAL_BASELINE_WAIT;
        public const int PAGE_ADJUST_DATA_SIGNALS = PAGE_DONE;

        /// <summary>
        /// Returned by FirstPage. DoResume overwrites it with the saved page, so a resumed wizard
        /// starts where it stopped.
        /// </summary>
        int firstPage = PAGE_FIRST;
        private const int COLLECT_DURATION = 300;   // 5 minutes

        VectorValue timeMarkers;                               // Collection of time markers of events.

        /// <summary>
        /// Both times are in AbsTime.GetDoubleAbsoluteTime units and are set when the
        /// nonzero-output and collect pages are reached; the countdowns measure from them.
        /// </summary>
        double timeOutputStart = 0;
        double timeCollectStart = 0;
        /// <summary>
        /// The base wizard is asked for an initial baseline, a read lock on the thermostat and the
        /// calorimeter signals it counts as interesting.
        /// </summary>
        public CalorimeterValidationWizard()
            : base( CalorimetricWizardFeatures.InitialBaseline
                | CalorimetricWizardFeatures.ReadLockThermostat | CalorimetricWizardFeatures.IncludeInterestingCalorimeterSignals )
        {
        }
        protected override InfoCollection GeneralInfoCollection
        {
            get
            {
                // A new ValidationInfoCollection is created on every read.
                return new ValidationInfoCollection();
            }
        }

        /// <summary>
        /// When customizing, only adds an empty sample and returns. Otherwise
        /// general.bathTemperature is written only if at least one calorimeter reports a target
        /// temperature and all reported values are equal and not NaN. For example, 298.15 and
        /// 298.15 are written, but 298.15 and 303.15 leave the stored value untouched.
        /// </summary>
        private void updateTargetTemperature( ExperimentInfo experimentInfo )
        {
            if( IsCustomizing )
            {
                this.AddSample( experimentInfo, null, SampleInfoCollection );
                return;
            }

            double temp = 0;
            bool tempSpecified = false;
            bool tempConsistent = false;
            int numCalorimeters = getNumCalorimeters();
            for( int i = 0; i < numCalorimeters; i++ )
            {
                DeviceInterface deviceInterface = getCalorimeterAccessor( i ).getInterface();
                if( deviceInterface is IReadTargetTemperatureInterface )
                {
                    double temp2;
                    temp2 = ( (IReadTargetTemperatureInterface)deviceInterface ).getTargetTemperature();
                    if( !tempSpecified )
                    {
                        temp = temp2;
                        tempSpecified = true;
                        tempConsistent = true;
                    }
                    else
                    {
                        if( temp2 != temp ) tempConsistent = false;
                    }
                }
            }

            // If the first value is NaN, this check catches it; it matters when that is the only
            // reported value, because with later ones the != comparison already fails.
            if( double.IsNaN( temp ) ) tempConsistent = false;

            if( tempConsistent )
            {
                experimentInfo.ExperimentInfoDataSet.setFloat( "general.bathTemperature", temp );
            }
        }

        protected override void initWizard()
        {
            base.initWizard();
            DataSet settings = WizardSettings;
            try
            {
                // Defaults for the wizard settings that Finish and the base wizard read.
                DataSetUtil.addBooleanValue( settings, "doNotOpenResults", false );
                DataSetUtil.addBooleanValue( settings, "sampleLowered", false );
                DataSetUtil.addBooleanValue( settings, "nonDifferentialMeasurement", false );

                // Creates the experiment's event series that holds the time markers, such as the
                // heater output start.
                timeMarkers = (VectorValue)Experiment.AddDataSeriesValue
                    ( "timeMarkers", new VectorValue( "EventVector" ), LabAssistantResources.GetDefaultString( "timeMarkers" ) );
            }
            catch( DataSetException e )
            {
                Unexpected.exception( e );
            }
        }

        // ResumeOption
        public override ExperimentResumeOption[] GetResumeOptions()
        {
            return
            new ExperimentResumeOption[]{
                new ExperimentResumeOption("Continue experiment", true),
            };
        }

        /// <summary>
        /// Restores the page stored by CreateResumeData and, if the heater output event exists, its
        /// time, so the stabilization countdown continues from the original start rather than
        /// restarting. A DataSetException, including one from the marker lookup, is reported and
        /// the experiment is still started.
        /// </summary>
        protected override void DoResume( ExperimentResumeOption restartOption )
        {
            try
            {
                DataSet resumeData = (DataSet)SuppliedResumeData;
                firstPage = resumeData.getRawInteger( "currentPage" );

                DataSet timeMarker = getTimeMarker( MARKER_OUTPUT_START );
                if( timeMarker != null )
                {
                    timeOutputStart = timeMarker.getRawTime( "time" );
                }
            }
            catch( DataSetException e )
            {
                Unexpected.exception( e );
            }
            Experiment.StartExperiment();
        }

        /// <summary>
        /// The answer does not depend on the chosen option; there is only one.
        /// </summary>
        public override bool IsResumeOptionAvailable( ExperimentResumeOption restartOption )
        {
            // If they're resumable hardware interfaces
            return IsDeviceInterfacesRecreated;
        }

        protected internal override Value CreateResumeData()
        {
            DataSet resumeData = new DataSet();
            resumeData.setInteger( "currentPage", CurrentPage );
            return resumeData;
        }

        public bool canShow()
        {
            return true;
        }

        protected internal override void OnDeviceInterfaceAdded( Experiment.DeviceInterfaceEntry entry )
        {
            base.OnDeviceInterfaceAdded( entry );
        }

        protected internal override void OnDeviceInterfaceRemoved( Experiment.DeviceInterfaceEntry entry )
        {
            base.OnDeviceInterfaceRemoved( entry );

            // A removed calorimeter takes its sample entry, matched by the device identifier, out
            // of the experiment info.
            if( entry.GroupKey == CalorimeterGroup )
            {
                ExperimentInfo currentExperimentInfo = ExperimentInfo;
                if( currentExperimentInfo != null )
                {
                    currentExperimentInfo.RemoveSample( "sample", entry.DeviceInterface.getIdentifier() );
                }
            }
        }
        // ************************************ Pages ***********************************************

        public double GetStabilizationWaitTimeLeft()
        {
            // The countdown for PAGE_WAIT_FOR_STABLE_NONZERO: 3600 after the heater output start,
            // minus the current time. For example, a start at 1000 checked at 1600 leaves 3000.
            // The value is negative once overdue.
            double maxTime = 3600;
            return timeOutputStart + maxTime - AbsTime.GetDoubleAbsoluteTime();
        }

        public double GetNonZeroCollectTimeLeft()
        {
            // The same pattern for the collect page, counting COLLECT_DURATION from
            // timeCollectStart.
            double maxTime = COLLECT_DURATION;
            return timeCollectStart + maxTime - AbsTime.GetDoubleAbsoluteTime();
        }
        public VectorValue getTimeMarkers() { return timeMarkers; }
        /// <summary>
        /// Scans the events in order under a read lock and returns the first one whose markerId
        /// matches, or null. A DataSetException from getRawInteger is not caught here and reaches
        /// the caller.
        /// </summary>
        public static DataSet getTimeMarker( VectorValue timeMarkers, int id )
        {
            using( AcquiredLock myAcquiredLock = timeMarkers.Lock( LockType.READ ) )
            {
                for( int i = 0; i < timeMarkers.Count; i++ )
                {
                    DataSet timeMarker = (DataSet)timeMarkers[i];
                    if( timeMarker.getRawInteger( "markerId" ) == id ) return timeMarker;
                }
            }
            return null;
        }
        public DataSet getTimeMarker( int id )
        {
            return getTimeMarker( timeMarkers, id );
        }

        /// <summary>
        /// Like getTimeMarker but returns a flag. A DataSetException is reported through
        /// Unexpected.exception, after which the method falls through to return false.
        /// </summary>
        public static bool hasTimeMarker( VectorValue timeMarkers, int id )
        {
            using( AcquiredLock myAcquiredLock = timeMarkers.Lock( LockType.READ ) )
            {
                try
                {
                    for( int i = 0; i < timeMarkers.Count; i++ )
                    {
                        DataSet timeMarker = (DataSet)timeMarkers[i];
                        if( timeMarker.getRawInteger( "markerId" ) == id ) return true;
                    }
                }
                catch( DataSetException e )
                {
                    Unexpected.exception( e );
                }
            }
            return false;
        }
        public bool hasTimeMarker( int id )
        {
            return hasTimeMarker( timeMarkers, id );
        }
        protected override int FirstPage
        {
            get
            {
                return firstPage;
            }
        }

        /// <summary>
        /// Returns -1 where there is no next page, which includes hardware selection with no
        /// calorimeter chosen while not customizing, and any page not listed.
        /// </summary>
        protected override int GetNextPage()
        {
            int nextPage;
            switch( CurrentPage )
            {
                case PAGE_WELCOME:
                    nextPage = PAGE_HARDWARE_SELECTION;
                    break;
                case PAGE_HARDWARE_SELECTION:
                    nextPage = ( isCalorimeterSelected() || IsCustomizing ) ? PAGE_MEASURE_BASELINE : -1;
                    break;
                case PAGE_MEASURE_BASELINE:
                    nextPage = PAGE_AFTER_BASELINE;
                    break;
                case PAGE_AFTER_BASELINE:
                    nextPage = PAGE_MEASURE_ZERO_OUTPUT;
                    break;
                case PAGE_MEASURE_ZERO_OUTPUT:
                    nextPage = PAGE_MEASURE_NONZERO_OUTPUT;
                    break;
                case PAGE_MEASURE_NONZERO_OUTPUT:
                    nextPage = PAGE_WAIT_FOR_STABLE_NONZERO;
                    break;
                case PAGE_WAIT_FOR_STABLE_NONZERO:
                    nextPage = PAGE_COLLECT_NONZERO_OUTPUT;
                    break;
                case PAGE_COLLECT_NONZERO_OUTPUT:
                    nextPage = PAGE_ADJUST_DATA_SIGNALS;
                    break;
                default:
                    nextPage = -1;
                    break;
            }
            return nextPage;
        }

        protected override bool AllowPrevious
        {
            get
            {
                // Going back is blocked from the page after the baseline through the final page.
                // Welcome, hardware selection, baseline and unlisted pages fall to the default and
                // allow it.
                switch( CurrentPage )
                {
                    case PAGE_AFTER_BASELINE:
                    case PAGE_MEASURE_ZERO_OUTPUT:
                    case PAGE_ADJUST_DATA_SIGNALS:
                    case PAGE_MEASURE_NONZERO_OUTPUT:
                    case PAGE_WAIT_FOR_STABLE_NONZERO:
                    case PAGE_COLLECT_NONZERO_OUTPUT:
                        return false;
                    default:
                        return true;
                }
            }
        }

        public override void Finish()
        {
            try
            {
                // Finish normal wizard stuff.
                Experiment.CreateResultsDocument( !WizardSettings.getRawBoolean( "doNotOpenResults" ) );
            }
            catch( DataSetException e )
            {
                Unexpected.exception( e );
            }
        }
        public override bool IsLastPage
        {
            get
            {
                // IsLastPage and CanFinish both use PAGE_ADJUST_DATA_SIGNALS, the base wizard's
                // done page, so finishing is only possible there.
                return CurrentPage == PAGE_ADJUST_DATA_SIGNALS;
            }
        }
        public override bool IsFirstPage
        {
            get
            {
                return CurrentPage == PAGE_WELCOME;
            }
        }
        protected override bool CanFinish
        {
            get
            {
                return CurrentPage == PAGE_ADJUST_DATA_SIGNALS;
            }
        }
        public override bool CanSkipPage
        {
            get
            {
                // Every page currently falls to the default, so this gives the same answer as the
                // base class.
                switch( CurrentPage )
                {
                    default:
                        return base.CanSkipPage;
                }
            }
        }

        void addTimeMarker( DataSet marker )
        {
            timeMarkers.Add( marker );
        }
        /// <summary>
        /// Starts a pulse with the given power on the external heater for each calorimeter whose
        /// interface supports heater pulses; other calorimeters are skipped without notice.
        /// </summary>
        private void StartPulse( double outputPower )
        {
            int numCalorimeters = getNumCalorimeters();
            for( int i = 0; i < numCalorimeters; i++ )
            {
                DeviceInterface deviceInterface = getCalorimeterAccessor( i ).getInterface();
                if( deviceInterface is IHeaterPulseInterface )
                {
                    IHeaterPulseInterface pulseInterface = (IHeaterPulseInterface)deviceInterface;
                    pulseInterface.StartHeaterPulse( outputPower, 1e9, CalibrationHeater.External, null );
                }
            }
        }

        /// <summary>
        /// Called when the baseline page is reached, when the collect page is left and when the
        /// experiment ends. The heater is therefore off during the baseline and after collection,
        /// whichever page the experiment ends on.
        /// </summary>
        private void AbortPulse()
        {
            int numCalorimeters = getNumCalorimeters();
            for( int i = 0; i < numCalorimeters; i++ )
            {
                DeviceInterface deviceInterface = getCalorimeterAccessor( i ).getInterface();
                if( deviceInterface is IHeaterPulseInterface )
                {
                    IHeaterPulseInterface pulseInterface = (IHeaterPulseInterface)deviceInterface;
                    pulseInterface.AbortHeaterPulse();
                }
            }
        }
        protected override void OnPageReached( bool forward, bool firstTime )
        {
            switch( CurrentPage )
            {
                case PAGE_WELCOME:
                    ExperimentInfo experimentInfo = ExperimentInfo;
                    // Sets the default desired power that PAGE_MEASURE_NONZERO_OUTPUT reads later.
                    experimentInfo.ExperimentInfoDataSet.setFloat( "general.pDesired", 0.001 );
                    base.OnPageReached( forward, firstTime );
                    break;
                case PAGE_MEASURE_BASELINE:
                    // The measurement runs on the server: the experiment is handed on here and
                    // resumes there on this page (DoResume), where it is reached again; a controller
                    // being customized stays.
                    if( !IsCustomizing && !IsResuming && TransferExperiment() )
                    {
                        break;
                    }
                    // Fixes the baseline settings the base page uses: duration 300, a baseline
                    // wanted, and signalConditions.level 3.
                    DataSet wizardSettings = WizardSettings;
                    DataSet myInitBaselineSettings = wizardSettings.getDataSet( "initialBaseline" );
                    myInitBaselineSettings.setFloat( "baselineDuration", 300.0 );
                    myInitBaselineSettings.setBoolean( "wantBaseline", true );
                    myInitBaselineSettings.setInteger( "signalConditions.level", 3 );
                    // Stops any heater pulse still running from an earlier pass, so the baseline
                    // is measured with no heater output.
                    AbortPulse();
                    base.OnPageReached( forward, firstTime );
                    break;
                case PAGE_MEASURE_ZERO_OUTPUT:
                    base.OnPageReached( forward, firstTime );
                    break;
                case PAGE_MEASURE_NONZERO_OUTPUT:
                    experimentInfo = ExperimentInfo;
                    CDouble v = experimentInfo.ExperimentInfoDataSet.getFloat( "general.pDesired" );
                    // Falls back to 0.001 when general.pDesired has no value.
                    double power = ( v != null ) ? v.doubleValue() : 0.001;
                    StartPulse( power );
                    // Records the start both in memory, for the stabilization countdown, and as a
                    // MARKER_OUTPUT_START event that DoResume uses to restore it. This page does
                    // not call the base handler.
                    timeOutputStart = AbsTime.GetDoubleAbsoluteTime();
                    DataSet time = DataSetUtil.createEvent( timeOutputStart, "Heater output" );
                    time.setInteger( "markerId", MARKER_OUTPUT_START );
                    addTimeMarker( time );
                    break;
                case PAGE_WAIT_FOR_STABLE_NONZERO:
                    // OnTimer polls the countdown while this page is shown; OnLeavingPage stops
                    // the timer.
                    StartTimer( 1000 );
                    break;
                case PAGE_COLLECT_NONZERO_OUTPUT:
                    TableSectionsValue sections = getSections();
                    using( AcquiredLock myAcquiredLock = sections.Lock( LockType.READ ) )
                    {
                        int count = sections.getNumSections();
                        // Opens a MAIN section starting now unless the last section is already
                        // MAIN, so coming back to this page does not add a second one.
                        if( count <= 0 || sections.Get( count - 1 ).getType() != SectionType.MAIN )
                        {
                            double timeStart = AbsTime.GetDoubleAbsoluteTime();
                            sections.addSection( new TableSection( SectionType.MAIN,
                            LabAssistantResources.GetDefaultString( "main" ), timeStart ) );
                        }
                    }
                    // The collect countdown starts here, not when the MAIN section was opened, if
                    // that section already existed.
                    timeCollectStart = AbsTime.GetDoubleAbsoluteTime();
                    StartTimer( 1000 );
                    break;
                default:
                    base.OnPageReached( forward, firstTime );
                    break;
            }
        }

        protected override void OnLeavingPage( bool forward, bool initiatedByController )
        {
            switch( CurrentPage )
            {
                case PAGE_MEASURE_ZERO_OUTPUT:
                    base.OnLeavingPage( forward, initiatedByController );
                    break;
                case PAGE_WAIT_FOR_STABLE_NONZERO:
                    StopTimer();
                    break;
                case PAGE_COLLECT_NONZERO_OUTPUT:
                    TableSectionsValue sections = getSections();
                    using( AcquiredLock myAcquiredLock = sections.Lock( LockType.WRITE ) )
                    {
                        int count = sections.getNumSections();
                        // Closes the open MAIN section at the current time. GetConcludingStatement
                        // averages over this section.
                        if( count > 0 && sections.Get( count - 1 ).getType() == SectionType.MAIN )
                        {
                            TableSection section = sections.Get( count - 1 );
                            double timeEnd = AbsTime.GetDoubleAbsoluteTime();
                            section.setEnd( timeEnd );
                        }
                    }
                    // Timer and heater are stopped after the section end is set. Leaving this page
                    // is therefore the point where the heater output ends.
                    StopTimer();
                    AbortPulse();
                    break;
                case PAGE_MEASURE_NONZERO_OUTPUT:
                    // Leaving the nonzero-output page leaves the heater running and skips the base
                    // handler, since the pulse must continue through the wait and collect pages.
                    break;
                default:
                    base.OnLeavingPage( forward, initiatedByController );
                    break;
            }
        }
        protected override void OnTimer()
        {
            int i = CurrentPage;
            switch( i )
            {
                // When the countdown reaches zero or less, Next moves on: from the wait page to
                // collection, and from collection to the final page.
                case PAGE_WAIT_FOR_STABLE_NONZERO:
                    double timeLeft = GetStabilizationWaitTimeLeft();
                    if( timeLeft <= 0 )
                    {
                        Next();
                        break;
                    }
                    break;
                case PAGE_COLLECT_NONZERO_OUTPUT:
                    double timeLeft4 = GetNonZeroCollectTimeLeft();
                    if( timeLeft4 <= 0 )
                    {
                        Next();
                        break;
                    }
                    break;
                default:
                    base.OnTimer();
                    break;
            }
        }

        // We are notified that the all open hardware interfaces that are used in the experiment
        // have been resumed.
        protected internal override void
        OnExperimentStarted()
        {
            base.OnExperimentStarted();
        }
        protected internal override void OnExperimentEnded( bool forcedEnd )
        {
            // Stops polling and the heater before the base class handles the end, whatever page is
            // current.
            StopTimer();
            AbortPulse();
            base.OnExperimentEnded( forcedEnd );
        }
        
        /// <summary>
        /// Returns the time of the first event with the given markerId, and throws
        /// CalculationFailedException if there is none.
        /// </summary>
        private double GetTimeOfEvent( int idEvent )
        {
            DataSet timeMarker = getTimeMarker( idEvent );
            if( timeMarker != null )
            {
                double time = timeMarker.getRawTime( "time" );
                return time;
            }
            throw new StdMath.CalculationFailedException( "Could not find event: " + idEvent );
        }
        /// <summary>
        /// Returns the section of the given type at zero-based position count among sections of
        /// that type, in table order, or null if there are fewer. For example, count 1 returns the
        /// second BASELINE section.
        /// </summary>
        private TableSection GetSection( SectionType type, int count )
        {
            TableSectionsValue sections = getSections();
            using( AcquiredLock myAcquiredLock = sections.Lock( LockType.READ ) )
            {
                int numSections = sections.getNumSections();
                for( int i = 0; i < numSections; i++ )
                {
                    TableSection section = sections.Get( i );
                    if( section.getType() == type )
                    {
                        if( count == 0 ) return section;
                        count--;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Builds the report text, with \v separating lines. Any exception, including a missing key
        /// or section, replaces the whole report with "Could not be calculated", even if some lines
        /// were already built.
        /// </summary>
        public string GetConcludingStatement()
        {
            try
            {
                StringBuilder output = new StringBuilder();

                ExperimentInfo experimentInfo = ExperimentInfo;
                DataSet experimentInfoDataSet = experimentInfo.ExperimentInfoDataSet;

                double rRef = experimentInfoDataSet.getRawFloat( "general.rRef" );
                double epsHeaterInput = experimentInfoDataSet.getRawFloat( "general.u0Heater" );
                double epsRef0 = experimentInfoDataSet.getRawFloat( "general.u0Ref" );
                double epsHeaterInput2 = experimentInfoDataSet.getRawFloat( "general.u1Heater" );
                double epsRef1 = experimentInfoDataSet.getRawFloat( "general.u1Ref" );
                // Each reference voltage divided by rRef gives a current, and heater voltage times
                // that current gives an input power, for 0 and 1. For example, rRef 100 and u1Ref
                // 1 give a current of 0.01; with u1Heater 0.1, power1 is 0.001. If power0 is 0,
                // powerDelta is 0.001.
                double iref0 = epsRef0 / rRef;
                double iref1 = epsRef1 / rRef;
                double power0 = Math.Abs( epsHeaterInput * iref0 );
                double power1 = Math.Abs( epsHeaterInput2 * iref1 );
                output.Append( "P{\\sub 0}, input: "
                + NumberConvert.DoubleToString( power0, "#####. p", Unit.WATT ) + "W\v" );
                output.Append( "P{\\sub 1}, input: "
                + NumberConvert.DoubleToString( power1, "#####. p", Unit.WATT ) + "W\v" );
                double powerDelta = power1 - power0;
                output.Append( "{\\f1 D}P{\\sub input}: "
                + NumberConvert.DoubleToString( powerDelta, "#####. p", Unit.WATT ) + "W\v" );

                // One block of lines is added per calorimeter. Each block uses that calorimeter's
                // heatFlow signal but the same first BASELINE and first MAIN sections.
                int numCalorimeters = getNumCalorimeters();
                for( int i = 0; i < numCalorimeters; i++ )
                {
                    TableValue signalTable = getCalorimeterSignalTable( i );
                    using( AcquiredLock myAcquiredLock = signalTable.lockNonRecursive( LockType.READ ) )
                    {
                        Integrator integrator = new Integrator
                            ( signalTable, "heatFlow", "time" );
                        TableSection baseline = GetSection( SectionType.BASELINE, 0 );
                        if( baseline == null )
                        {
                            throw new StdMath.CalculationFailedException( "No baseline" );
                        }
                        double startBaseline = baseline.getStart();
                        double endBaseline = baseline.GetEffectiveEnd( signalTable );
                        TableSection main = GetSection( SectionType.MAIN, 0 );
                        if( main == null )
                        {
                            throw new StdMath.CalculationFailedException( "No main" );
                        }
                        double startFit = main.getStart();
                        double endFit = main.GetEffectiveEnd( signalTable );

                        // The measured power change is the average heat flow over the MAIN section
                        // minus the average over the baseline.
                        double averageBaseline
                            = integrator.calculateAverage( startBaseline, endBaseline );
                        double averageMain = integrator.calculateAverage( startFit, endFit );
                        double powerMeasured = averageMain - averageBaseline;
                        output.Append( "{\\f1 D}P{\\sub measured}: "
                        + NumberConvert.DoubleToString( powerMeasured, "#####. p", Unit.WATT )
                        + "W\v" );
                        // Continuing the example, a measured change of 0.00099 against an input
                        // change of 0.001 gives a ratio of 0.99 and a gain error of -1%. If
                        // powerDelta is 0, the division gives infinity or NaN rather than an
                        // exception.
                        double ratio = powerMeasured / powerDelta;
                        output.Append( "{\\f1 D}P{\\sub measured} / {\\f1 D}P{\\sub input}: "
                        + NumberConvert.DoubleToString( ratio, "#####." ) + "\v" );
                        double percent = ( ratio - 1 ) * 100;
                        output.Append( "Gain error: "
                        + NumberConvert.DoubleToString( percent, "##." ) + "%\v" );
                    }
                }

                return output.ToString();
            }
            catch( Exception )
            {
                return "Could not be calculated";
            }
        }

        protected override string ExperimentInfoType
        {
            get
            {
                return null;
            }
        }
    }
}
