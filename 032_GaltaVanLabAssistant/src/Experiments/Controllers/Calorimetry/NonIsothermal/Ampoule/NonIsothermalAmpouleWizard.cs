/*
 * Runs a non-isothermal ampoule calorimetry experiment as a page-based wizard. It takes a
 * temperature profile, either entered by the user or copied from a reference experiment, and
 * brings the thermostat to the initial temperature. It then steps through the profile one entry at
 * a time, alternating scanning and isothermal phases, with optional stability waits and
 * intermediate baselines between them. GetNextPage chooses the route between pages, OnPageReached
 * issues the thermostat commands and creates the helpers for the page just entered, OnTimer polls
 * and calls Next once a page's condition holds, and OnLeavingPage tears those helpers down. The
 * profile iterator, the executed-profile record and the scan timestamps are shared by these
 * methods and written to resume data, so an interrupted run can continue on the page where it
 * stopped. When the experiment ends, the baseline sections are turned into a polynomial baseline
 * definition stored on each calorimeter signal table.
 */
using System;
using System.Collections;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceCapabilities;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Results;

using GaltaVan.UI;
using GaltaVan.UI.DocumentControl;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Devices.DeviceTypes.Balances;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal.Ampoule {

    
    /// <summary>
    /// Wizard whose own pages are numbered 105 to 117; the remaining steps reuse page constants of
    /// the base calorimetric wizard under names that fit this experiment, so base handling applies
    /// to them through the default branches.
    /// </summary>
    public class NonIsothermalAmpouleWizard : CalorimetricExperimentWizard {

        //
        // here the pages should be defined which can be displayed by the wizard
        // first and last page
        //------------------------------------------------------------------
        protected const int PAGE_FIRST             = 105;
        //----------------------------------------------
        // first of wizard
        public const int PAGE_WELCOME              = 105;

        /// <summary>
        /// SetReferenceExperimentData is accepted only while this page is current; once a reference
        /// is chosen, GetNextPage skips both the profile page and the signal-conditions page.
        /// </summary>
        public const int PAGE_DEFINE_REFERENCE_EXPERIMENT   = 106;
        /// <summary>
        /// Leaving this page forward needs at least one complete profile entry unless customizing,
        /// otherwise GetNextPage returns -1.
        /// </summary>
        public const int PAGE_DEFINE_TEMP_PROFILE           = 107;
        /// <summary>
        /// In the setup sequence this page follows calorimeter selection; with a reference
        /// experiment it leads straight to the start page.
        /// </summary>
        public const int PAGE_DECIDE_ON_BASELINES           = 108;
        /// <summary>
        /// Last setup page before the start page; while customizing, GetNextPage jumps from here
        /// directly to the experiment-name page.
        /// </summary>
        public const int PAGE_DEFINE_SIGNAL_CONDITIONS      = 109;
        /// <summary>
        /// First page of the running part: the thermostat is sent to the profile's initial
        /// temperature here. DoResume also restarts here when no resume option is given.
        /// </summary>
        public const int PAGE_SETTING_INITIAL               = 111;

        // ON_RESUME (because initial temperature initially cannot be reached)
        public const int PAGE_INITIALTEMP_STABILITY_WAIT    = 112;
        // same as before
        public const int PAGE_RUNNING_PROFILE               = 113;

        /// <summary>
        /// While this page waits for the user, the one-second timer only calls InhibitWatchdog;
        /// GetNextPage then picks the initial baseline, the stability wait or the profile run.
        /// </summary>
        public const int PAGE_INSERT_SAMPLE                 = 114;

        // ON_RESUME leading to beginning of each PAGE_RUNNING_PROFILE
        public const int PAGE_INTERMEDIATETEMP_STABILITY_WAIT= 116;
        // same as before
        public const int PAGE_INTERMEDIATE_BASELINE          = 117;

        // pages of the base wizards that this wizard passes through: the calorimeters, the sample
        // information, the results files, the about-to-start page (leaving it transfers the
        // experiment), the initial baseline (wait, then collect), the removal of the sample and
        // the final baseline (wait, then collect), the end of the data collection, the reduction
        // and the last page
        public const int PAGE_CHOOSE_CONDITIONS_TYPE        = PAGE_CALORIMETER_DEVICE;
        public const int PAGE_ENTER_SAMPLE_INFO             = PAGE_EXPERIMENT_INFO;
        public const int PAGE_SELECT_CALORIMETER            = PAGE_DECIDE_ON_RESULTS;
        public const int PAGE_START_EXPERIMENT              = PAGE_ABOUT_TO_START;
        /// <summary>
        /// The two base initial-baseline pages are always passed in this order; whether the sample
        /// goes in before or after them depends on the "initialBaseline.collectWithSample" setting.
        /// </summary>
        public const int PAGE_COLLECT_BASELINE_WITH_SAMPLE  = PAGE_INITIAL_BASELINE_WAIT;
        public const int PAGE_PREPARE_SAMPLE                = PAGE_INITIAL_BASELINE;
        public const int PAGE_DEFINE_FINAL_BASELINE         = PAGE_REMOVE_SAMPLE;
        public const int PAGE_PREPARE_FINAL_BASELINE        = PAGE_FINAL_BASELINE_WAIT;
        public const int PAGE_COLLECT_FINAL_BASELINE        = PAGE_FINAL_BASELINE;
        /// <summary>
        /// On reaching this page, OnPageReached closes the last table section at the current time
        /// before handing over to base handling.
        /// </summary>
        public const int PAGE_DEFINE_FINISH                 = PAGE_HUGEHISTORY_REDUCTION;
        public const int PAGE_FINISH                        = PAGE_PERFORM_HUGEHISTORY_REDUCTION;
        /// <summary>
        /// Last page: IsLastPage and CanFinish test only this constant.
        /// </summary>
        public const int PAGE_ENTER_EXPERIMENT_NAME         = PAGE_DONE;

        // last page
        protected const int PAGE_LAST                        = 205;

        /// <summary>
        /// Planned profile. Every change to it raises ProfileChanged and is written back into
        /// profileData, the "temperatureProfile" value held in WizardSettings.
        /// </summary>
        TemperatureProfile profile;
        Value profileData;

        /// <summary>
        /// Tracks the current entry index, the phase (scanning or isothermal) and the phase times;
        /// it is serialised into resume data and restored with Init.
        /// </summary>
        TemperatureProfileIterator profileIterator;

        /// <summary>
        /// Record of what actually ran. initWizard replaces this initial instance with one bound to
        /// the "executedProfile" data series, so updates reach the experiment.
        /// </summary>
        TemperatureProfile executedProfile = new TemperatureProfile();
        Value executedProfileData;
        /// <summary>
        /// Executed entry still being filled in: it is created when an isothermal phase begins and
        /// completed with its isothermal duration when the next scan starts or the profile ends.
        /// </summary>
        TemperatureProfileEntry executedEntry;

        /// <summary>
        /// Absolute times (as doubles) from which UpdateExecutedEntry derives the executed scan,
        /// wait and isothermal durations; all three are saved in resume data.
        /// </summary>
        double lastScanStart;
        double lastScanEnd;
        double lastIsothermalStart;
        /// <summary>
        /// Set while the profile is merged or cleared in bulk, so the element-level profile
        /// handlers stay silent and one ProfileChanged event is raised afterwards.
        /// </summary>
        bool updatingProfile;

        /// <summary>
        /// Temperature history of the reference experiment; it is published when set and kept
        /// across a resume through the "refTemperatureTable" resume key.
        /// </summary>
        TableValue refTemperatureTable;
        /// <summary>
        /// True while WizardSettings holds "referenceExperiment"; it changes the page route and
        /// makes isothermal phases end by cumulative time from the profile start.
        /// </summary>
        bool usingReferenceExperiment;

        TableValue temperatureTable;
        /// <summary>
        /// Cleared before every target or scan command and set by the thermostat's
        /// TargetTemperatureReached event. OnTimer and GetNextPage read it; false at the initial
        /// page or after a scan makes GetNextPage return -1.
        /// </summary>
        bool temperatureReached;

        /// <summary>
        /// Start temperature and start time of a rate-controlled scan, kept so a resume can call
        /// ResumeTemperatureScan on the same ramp. The time is Undefined whenever no such scan is
        /// in progress.
        /// </summary>
        double currentScanStartTemp;
        AbsTime currentScanStartTime;

        /// <summary>
        /// Set by DoResume after it has already reissued the thermostat command for the current
        /// entry, so the next arrival at PAGE_RUNNING_PROFILE neither advances the iterator nor
        /// sends the command again; that arrival clears it.
        /// </summary>
        bool currentEntryResumed;

        /// <summary>
        /// Guards the thermostat event subscriptions so that each handler is added once and removed
        /// once.
        /// </summary>
        bool thermostatListenerActive;

        /// <summary>
        /// Exists only while a stability-wait page is shown: OnPageReached creates and starts it,
        /// OnLeavingPage stops it and sets it to null.
        /// </summary>
        SignalConditionsHelper tempSignalConditions;

        /// <summary>
        /// PAGE_FIRST (equal to PAGE_WELCOME) for a new run; DoResume replaces it with the page to
        /// continue on.
        /// </summary>
        int firstPage = PAGE_FIRST;

        EventDispatcher<TemperatureProfileEventArgs> profileChanged = 
                                    new EventDispatcher<TemperatureProfileEventArgs>();
        EventDispatcher referenceExperimentChanged = new EventDispatcher();

        /// <summary>
        /// Raised from OnProfileChanged with the live profile in the event args, after edits,
        /// merges, clears and the initial-temperature fill-in.
        /// </summary>
        public EventHandlerCollection<TemperatureProfileEventArgs> ProfileChanged {
            get { return profileChanged.Collection;}
        }

        /// <summary>
        /// Raised after a reference experiment is set or cleared, with no further data.
        /// </summary>
        public EventHandlerCollection ReferenceExperimentChanged {
            get { return referenceExperimentChanged.Collection; }
        }

        //-- inner usage only --------------------------------------


        public NonIsothermalAmpouleWizard() :
                                base(CalorimetricWizardFeatures.InitialBaseline
                                   | CalorimetricWizardFeatures.FinalBaseline
                                   | CalorimetricWizardFeatures.MultiChannel
                                   | CalorimetricWizardFeatures.IncludeInterestingCalorimeterSignals
                                   | CalorimetricWizardFeatures.IncludeNormalizedSignal
                                   | CalorimetricWizardFeatures.TemperatureRangeWatchdog) {
        }

        protected override InfoCollection GeneralInfoCollection {
            get {return InfoCollectionManager.GetInfoCollection("nonIsoCalorimeterGeneral");}
        }

        protected override InfoCollection SampleInfoCollection {
            get {return InfoCollectionManager.GetInfoCollection("solidSample");}
        }
        
        protected virtual void OnProfileChanged(TemperatureProfileEventArgs e) {
            profileChanged.Invoke(this, e);
        }

        /// <summary>
        /// The getter returns a clone, so callers can read the profile but cannot change the live
        /// one without going through the setter, which keeps the iterator and the data set in step.
        /// </summary>
        public TemperatureProfile Profile {
            get {
                return (TemperatureProfile)profile.Clone();
            }
            set {
                // A null profile is rejected before any lock is taken.
                if (value == null) 
                    throw new ArgumentNullException("Cannot supply null to Profile");
                TemperatureProfileEventArgs e = null;
                // Both locks are taken, the wizard's first and then the profile's, so neither side
                // can change during the merge.
                lock (SyncRoot) lock(value.SyncRoot) {
                    // Once the iterator has ended, the run is over and the profile can no longer
                    // be changed.
                    if (profileIterator.IsEnded) 
                        throw new InvalidOperationException("Cannot set the profile on an experiment with an ended iterator");
                    // Merge receives the iterator so it can take the running position into
                    // account; ProfileChanged is raised only when Merge reports a change.
                    updatingProfile = true;
                    if (TemperatureProfile.Merge(profile, value, profileIterator)) {
                        e = new TemperatureProfileEventArgs(profile);
                        OnProfileChanged(e);
                    }
                    updatingProfile = false;
                    // The data set is refreshed even when Merge returned false.
                    profile.UpdateDataSet(profileData);
                }
            }
        }

        public TemperatureProfileIterator ProfileIterator {
            get {
                return this.profileIterator;
            }
        }

        public TableValue TemperatureTable {
            get { return temperatureTable; }
        }

        /// <summary>
        /// Replaces the planned profile with the reference experiment's executed profile and
        /// records the reference in the settings. Requires non-null document root, profile and
        /// settings, and PAGE_DEFINE_REFERENCE_EXPERIMENT as the current page.
        /// </summary>
        public void SetReferenceExperimentData(DocumentRootValue documentRoot, TemperatureProfile refExecutedProfile, DataSet refWizardSettings, 
                                               TableValue refTemperatureTable) {

            lock (SyncRoot) {
                if (documentRoot == null || refExecutedProfile == null || refWizardSettings == null)
                    throw new ArgumentNullException("Cannot supply a null argument to SetReferenceExperimentData");
                
                if (CurrentPage != PAGE_DEFINE_REFERENCE_EXPERIMENT)
                    throw new InvalidOperationException("Can only set reference experiment at Define Reference Experiment page");

                updatingProfile = true;
                // Clearing first and merging with a null iterator rebuilds the profile from the
                // reference alone, with no running position to respect; handlers stay silent until
                // the single event below.
                profile.Entries.Clear();
                TemperatureProfile.Merge(profile, refExecutedProfile, null);
                updatingProfile = false;
                profile.UpdateDataSet(profileData);
                OnProfileChanged(new TemperatureProfileEventArgs(profile));

                // The document root is stored under "referenceExperiment", the key that initWizard
                // and ClearReferenceExperimentData test.
                using(WizardSettings.Lock(3))
                    WizardSettings.replaceValue(documentRoot, "referenceExperiment");
                usingReferenceExperiment = true;

                this.refTemperatureTable = refTemperatureTable;
                PublishValue(refTemperatureTable);

                referenceExperimentChanged.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Undoes SetReferenceExperimentData: empties the profile, removes the settings key and the
        /// reference table, and notifies both event collections. It has no page restriction.
        /// </summary>
        public void ClearReferenceExperimentData() {
            lock (SyncRoot) {
                updatingProfile = true;
                profile.Entries.Clear();
                updatingProfile = false;
                OnProfileChanged(new TemperatureProfileEventArgs(profile));

                WizardSettings.removeValue("referenceExperiment");
                usingReferenceExperiment = false;

                refTemperatureTable = null;

                referenceExperimentChanged.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Prepares settings and shared objects after base initialisation. Any profile already
        /// present in the settings is reused; otherwise an empty one is created and stored.
        /// </summary>
        protected override void initWizard() {
            base.initWizard();

            DataSet dataSet = WizardSettings;
            DataSetUtil.addBooleanValue(dataSet, "doNotOpenResults", false);
            DataSetUtil.addBooleanValue(dataSet, "sampleLowered", false);

            if (dataSet.exists("temperatureProfile")) {
                profileData = dataSet.getValue("temperatureProfile");
                profile = new TemperatureProfile(profileData);
            } else {
                profile = new TemperatureProfile();
                profileData = profile.ToDataSet();
                dataSet.addValue(profileData, "temperatureProfile");
            }
            // The iterator is bound to this profile instance, so it must be created after the
            // profile is chosen above.
            this.profileIterator = new TemperatureProfileIterator(profile);

            // A reference recorded in loaded settings switches the wizard into reference mode
            // without calling SetReferenceExperimentData.
            if (dataSet.exists("referenceExperiment"))
                usingReferenceExperiment = true;

            // The four profile events all go to profile_ProfileChanged overloads, which notify
            // listeners and write the profile back to profileData.
            profile.Cleared += new EventHandler(profile_ProfileChanged);
            profile.ElementAdded += new ElementEventHandler(profile_ProfileChanged);
            profile.ElementRemoved += new ElementEventHandler(profile_ProfileChanged);
            profile.ElementSet += new ElementSetEventHandler(profile_ProfileChanged);

            // The executed profile lives as its own data series in the experiment, tagged with a
            // TemperatureProfile heritage, and executedProfile is bound to that series.
            executedProfileData = Experiment.AddDataSeriesValue(
                        "executedProfile",
                        (new TemperatureProfile()).ToDataSet(),
                        LabAssistantResources.GetDefaultString("executedProfile"));
            executedProfileData.Heritage = new Heritage("TemperatureProfile");
            this.executedProfile = new TemperatureProfile(executedProfileData);

            DataSetUtil.addBooleanValue(dataSet, "nonDifferentialMeasurement", true);

            DataSetUtil.addBooleanValue(dataSet, "wantInitialStability", true);
            SignalConditionsHelper.AddConditionsSettings(dataSet, "initialStability", "W");

            DataSetUtil.addBooleanValue(dataSet, "wantIntermediateStability", true);
            SignalConditionsHelper.AddConditionsSettings(dataSet, "intermediateStability", "W");

            // The previous intermediate-baseline choice is read before AddBaselineSettings and
            // written back after it, so an existing choice survives and a new experiment starts
            // with intermediate baselines off.
            bool intermChecked = false;
            if (dataSet.exists("intermediateBaseline.wantBaseline"))
                intermChecked = dataSet.getRawBoolean("intermediateBaseline.wantBaseline");
            BaselineHelper.AddBaselineSettings(dataSet, "intermediateBaseline", "W");
            dataSet.setBoolean("intermediateBaseline.wantBaseline", intermChecked);

            DataSetUtil.addBooleanValue(dataSet, "coaxCalorimeters", false);
        }

        protected internal override void OnExperimentDiscarded() {
            base.OnExperimentDiscarded();
        }

        /// <summary>
        /// After the device interfaces are recreated, the thermostat's current-temperature history
        /// is extracted again and its key is stored under "temperatureTableKey", the same steps
        /// OnDeviceInterfaceAdded performs.
        /// </summary>
        protected internal override void OnDeviceInterfacesRecreated() {
            base.OnDeviceInterfacesRecreated();
            temperatureTable = (TableValue)ThermostatAccessor.AddExtractedHistory("currentTemperature",
                                         LabAssistantResources.GetDefaultString("temperature"),
                                         new ColumnExtractionSpecifier("currentTemperature"), null,
                                         AbsTime.Undefined, false, false, true);
            WizardSettings.setString("temperatureTableKey", Experiment.getUniqueKeyOfValue("currentTemperature", ThermostatInterface));
        }

        protected internal override void UpdateControllerSettings() {
            base.UpdateControllerSettings();
        }

        // Accessors for use by wizard pages
        public TableValue ReferenceTemperatureTable {
            get { return refTemperatureTable; }
        }

        /// <summary>
        /// Requires the setting and more than two complete profile entries; for example, three
        /// complete entries with the box checked give true, while two give false.
        /// </summary>
        public bool WantIntermediateBaseline {
            get {
                return WizardSettings.getRawBoolean("intermediateBaseline.wantBaseline") && profile.Entries.CompleteCount > 2;
            }
        }

        /// <summary>
        /// True while no thermostat is attached yet, so the option can be offered before devices
        /// are chosen. CoaxCalorimeters, by contrast, is false in that case.
        /// </summary>
        public bool CanCoaxCalorimeters {
            get {
                if (ThermostatInterface == null) return true;
                if (ThermostatInterface is ISetTargetTemperatureInterface &&
                    ((ISetTargetTemperatureInterface)ThermostatInterface).CanCoaxCalorimeters)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Effective coax choice passed to the thermostat commands: the thermostat must support it
        /// and the "coaxCalorimeters" setting must be true.
        /// </summary>
        public bool CoaxCalorimeters {
            get {
                if (ThermostatInterface == null) return false;
                return (ThermostatInterface is ISetTargetTemperatureInterface &&
                    ((ISetTargetTemperatureInterface)ThermostatInterface).CanCoaxCalorimeters &&
                    WizardSettings.getRawBoolean("coaxCalorimeters"));
            }
        }

        /// <summary>
        /// Collects the heatsink id of every calorimeter that exposes ICalorimeterSignalInterface
        /// and has a non-null id; the result can be empty.
        /// </summary>
        public HeatsinkId[] GetHeatsinkIds() {
            ArrayList ids = new ArrayList();
            foreach (IDeviceInterfaceDataAccessor accessor in getCalorimeterAccessors()) {
                DeviceInterface iface = accessor.getInterface();
                if (iface is ICalorimeterSignalInterface) {
                    ICalorimeterSignalInterface calIface = (ICalorimeterSignalInterface)iface;
                    HeatsinkId id = calIface.IdHeatsink;
                    if (id != null) ids.Add(id);
                }
            }
            return (HeatsinkId[])ids.ToArray(typeof(HeatsinkId));
        }

        /// <summary>
        /// The single option offered continues the experiment.
        /// </summary>
        public override ExperimentResumeOption[] GetResumeOptions() {
            return new ExperimentResumeOption[] {
                new ExperimentResumeOption("Continue experiment", true),
            };
        }

        /// <summary>
        /// The default signal table merges each calorimeter's "signal" and "ampouleATemperature"
        /// columns into one history, which the temperature plots of InitSignalTable draw on.
        /// </summary>
        protected override TableValue CreateDefaultSignalTable(IDeviceInterfaceDataAccessor accessor) {
            TableValue table = (TableValue)accessor.AddExtractedMergedHistory("signal",
                     LabAssistantResources.GetDefaultString("signal"),
                     new ColumnExtractionSpecifier[] {
                            new ColumnExtractionSpecifier("signal"),
                            new ColumnExtractionSpecifier("ampouleATemperature")
                     }, null, false, false);
            return table;
        }

        /// <summary>
        /// Casts the thermostat to both interfaces; the flag makes repeated calls harmless, and
        /// StartThermostatListener is called on several pages.
        /// </summary>
        void StartThermostatListener() {
            if (!thermostatListenerActive) {
                ((ISetTargetTemperatureInterface)ThermostatInterface).TargetTemperatureReached. Add(thermostat_TargetTemperatureReached); 
                ((IScanTemperatureInterface)ThermostatInterface).ScanAborted.Add(thermostat_ScanAborted);
                thermostatListenerActive = true;
            }
        }
        
        void StopThermostatListener() {
            if (thermostatListenerActive) {
                ((ISetTargetTemperatureInterface)ThermostatInterface).TargetTemperatureReached.Remove(thermostat_TargetTemperatureReached); 
                ((IScanTemperatureInterface)ThermostatInterface).ScanAborted.Remove(thermostat_ScanAborted);
                thermostatListenerActive = false;
            }
        }

        /// <summary>
        /// Restores shared state from resume data and decides the page to continue on. A null
        /// option restarts at the initial temperature; otherwise the saved page, iterator and times
        /// are restored and the thermostat command is reissued when needed.
        /// </summary>
        protected override void DoResume(ExperimentResumeOption restartOption) {
            DataSet resumeData = (DataSet)SuppliedResumeData;

            // The reference table is published again only if it was saved in the resume data.
            if (usingReferenceExperiment) {
                refTemperatureTable = resumeData.getValueWeak("refTemperatureTable") as TableValue;
                if (refTemperatureTable != null) 
                    PublishValue(refTemperatureTable);
            }

            if (restartOption == null) {
                firstPage = PAGE_SETTING_INITIAL;
                Experiment.GoStateInitialised();
            } else {
                // The keys read here are the ones CreateResumeData writes.
                firstPage = resumeData.getRawInteger("currentPage");

                this.profileIterator.Init(resumeData.getValue("profileIterator"));

                lastScanStart = resumeData.getRawTime("lastScanStart");
                lastScanEnd = resumeData.getRawTime("lastScanEnd");
                lastIsothermalStart = resumeData.getRawTime("lastIsothermalStart");
                    
                switch (firstPage) {

                case PAGE_RUNNING_PROFILE:
                    // An unfinished profile needs its thermostat command sent again; the last
                    // executed entry is copied so UpdateExecutedEntry can complete it later.
                    if (!profileIterator.IsEnded) {
                        StartThermostatListener();
                        executedEntry = new TemperatureProfileEntry(executedProfile.Entries[executedProfile.Entries.Count - 1]);

                        TemperatureProfileEntry currentEntry = profileIterator.CurrentEntry;
                            
                        // Note: Here is presupposed that the only problem was a broken thermostat connection
                        // therefore we have to start a new scan
                        if (profileIterator.CurrentPhase == TemperatureProfilePhase.Scanning) {
                            // A shortest-duration scan is simply retargeted; a timed scan resumes
                            // the ramp from its saved start time and temperature, with the
                            // duration recomputed from that start temperature.
                            if (currentEntry.UseShortestScanDuration) {
                                temperatureReached = false;
                                ((IScanTemperatureInterface)ThermostatInterface).
                                                 SetTargetTemperature(currentEntry.Temperature, false, null);
                            } else {
                                temperatureReached = false;
                                currentScanStartTemp = resumeData.getRawFloat("temperatureStartScan");
                                currentScanStartTime = AbsTime.FromDouble(resumeData.getRawTime("timeStartScan"));
                                ((IScanTemperatureInterface)ThermostatInterface).
                                                 ResumeTemperatureScan(currentScanStartTime, currentScanStartTemp, 
                                                                       currentEntry.Temperature, 
                                                                       currentEntry.GetScanDuration(currentScanStartTemp));
                            }
                        } else  { // isothermal
                            ((IScanTemperatureInterface)ThermostatInterface).
                                             SetTargetTemperature(currentEntry.Temperature, false, null);
                        }
                        // Stops the next PAGE_RUNNING_PROFILE arrival from advancing the iterator
                        // and issuing a second command.
                        currentEntryResumed = true;
                    } else if (WizardSettings.getRawBoolean("finalBaseline.wantBaseline")) {
                        if (!WizardSettings.getRawBoolean("finalBaseline.collectWithSample"))
                            firstPage = PAGE_DEFINE_FINAL_BASELINE;
                        else
                            firstPage = PAGE_PREPARE_FINAL_BASELINE;
                    } else
                        firstPage = PAGE_DEFINE_FINISH;
                    break;

                case PAGE_INTERMEDIATETEMP_STABILITY_WAIT:
                    // The last executed entry itself, not a copy, becomes current again here.
                    executedEntry = executedProfile.Entries[executedProfile.Entries.Count - 1];
                    break;
                }
            
                Experiment.RestorePendingResumeExperimentState();
            }
        }

        public override bool IsResumeOptionAvailable(ExperimentResumeOption restartOption) {
            // Resuming is offered only after the device interfaces have been recreated, since
            // DoResume sends thermostat commands.
            return IsDeviceInterfacesRecreated;
        }

        /// <summary>
        /// Builds the data DoResume reads: the current page, the optional reference table, the
        /// iterator state and the three phase timestamps.
        /// </summary>
        protected internal override Value CreateResumeData() {
            DataSet resumeData = new DataSet();
            resumeData.setInteger("currentPage", CurrentPage);
            if (refTemperatureTable != null) resumeData.addValue(refTemperatureTable, "refTemperatureTable");

            // only needed on PAGE_RUNNING_PROFILE
            if (CurrentPage == PAGE_RUNNING_PROFILE && currentScanStartTime.Valid) {
                resumeData.setTime("timeStartScan", currentScanStartTime.ToDouble());
                resumeData.setFloat("temperatureStartScan", currentScanStartTemp);
            }
            resumeData.addValue(profileIterator.ToDataSet(), "profileIterator");
            resumeData.setTime("lastScanStart", lastScanStart);
            resumeData.setTime("lastScanEnd", lastScanEnd);
            resumeData.setTime("lastIsothermalStart", lastIsothermalStart);
            return resumeData;
        }

        // Public accessors
        public DoubleEx GetIsothermalTimeLeft() {
            lock (SyncRoot) {
                if (profileIterator.IsStarted && profileIterator.CurrentPhase == TemperatureProfilePhase.Isothermal) {
                    if (usingReferenceExperiment) {
                        double elapsedTime = AbsTime.GetDoubleAbsoluteTime() - profileIterator.StartTime;
                        return Math.Max(GetIsothermalPhaseEnd() - elapsedTime, 0);
                    } else {
                        TemperatureProfileEntry entry = profileIterator.CurrentEntry;
                        if (entry.HasIsoThermalDuration) {
                            return Math.Max(entry.IsoThermalDuration - profileIterator.Elapsed, 0);
                        }
                    }
                }
            }
            // Also reached when the entry has no isothermal duration.
            return DoubleEx.Undefined;
        }

        // Functions

        void UpdateExecutedEntry() {
            if (profileIterator.IsEnded) {
                // On the end, the open entry's isothermal duration runs from lastIsothermalStart
                // to the iterator's end time and is written over the copy added earlier.
                executedEntry.IsoThermalDuration = profileIterator.EndTime - lastIsothermalStart;
                executedProfile.Entries[executedProfile.Entries.Count - 1] = executedEntry;
                executedEntry = null;
            } else if (profileIterator.CurrentPhase == TemperatureProfilePhase.Scanning) {
                // A scan starting closes the previous isothermal phase; for example, with
                // lastIsothermalStart 1000 and the scan starting at 1600, the duration is 600.
                executedEntry.IsoThermalDuration = profileIterator.CurrentPhaseStartTime - lastIsothermalStart;
                this.lastScanStart = profileIterator.CurrentPhaseStartTime;
                executedProfile.Entries[executedProfile.Entries.Count - 1] = executedEntry;
                executedEntry = null;
            } else {
                // An isothermal phase starting opens a new executed entry describing the scan and
                // wait that led to it.
                TemperatureProfileEntry entry = profileIterator.CurrentEntry;

                executedEntry = new TemperatureProfileEntry();
                if (profileIterator.CurrentIndex > 0) {
                    TemperatureProfileEntry prevEntry = profile.Entries[profileIterator.CurrentIndex - 1];
                    double scanDuration;
                    if (entry.UseFastestScanRate) {
                        // For example, a scan from 1600 to 2200 gives 600 as the executed
                        // duration; a fastest-rate entry has no planned duration, so the measured
                        // one is all that is recorded.
                        scanDuration = (this.lastScanEnd - this.lastScanStart);
                        executedEntry.UseFastestScanRate = true;
                        executedEntry.ExecutedScanDuration = scanDuration;
                    } else {
                        scanDuration = entry.GetScanDuration(prevEntry);
                        executedEntry.ScanDuration = scanDuration;
                        executedEntry.ExecutedScanDuration = this.lastScanEnd - this.lastScanStart;
                    }
                    // Time between reaching the target and the isothermal phase starting; with a
                    // scan ending at 2200 and the phase starting at 2500 this is 300.
                    executedEntry.WaitDuration = profileIterator.CurrentPhaseStartTime - lastScanEnd;
                } else {
                    // The first entry has no scan before it.
                    executedEntry.HasScanData = false;
                }
                executedEntry.Temperature = entry.Temperature;

                // A copy is added so that executedEntry can keep changing until the next call
                // replaces the last element with it.
                executedProfile.Entries.Add(new TemperatureProfileEntry(executedEntry));
                lastIsothermalStart = profileIterator.CurrentPhaseStartTime;
            }
            // Every branch writes the executed profile back into its data series.
            executedProfile.UpdateDataSet(executedProfileData);
        }
        
        /// <summary>
        /// Starts the work of the page just entered. The thermostat commands here pair with the
        /// TargetTemperatureReached event and with OnTimer, which decides when to call Next.
        /// </summary>
        protected override void OnPageReached(bool forward, bool firstTime) {

            switch (CurrentPage) {

            // ##########################################################
            // ##########################################################
            //
            // initial signal collection
            //
            // ##########################################################
            // ##########################################################

            case PAGE_SETTING_INITIAL:

                // The timer drives OnTimer, which calls Next once temperatureReached is set.
                StartTimer(1000, false);
                StartThermostatListener();

                SetNonDifferentialMeasurement();

                // An invalid initial temperature means there is nothing to reach, so the flag is
                // set and the wizard moves on at once.
                DoubleEx initTemp = profile.InitialTemperature;
                if (initTemp.Valid) {
                    temperatureReached = false;

                    HeatsinkId[] heatsinks = GetHeatsinkIds();
                    ((IScanTemperatureInterface)ThermostatInterface).SetTargetTemperature(initTemp.Value,
                                                    CoaxCalorimeters, heatsinks);
                } else {
                    temperatureReached = true;
                    Next();
                }
                break;
            
            // ---------------------------------------------
            case PAGE_INSERT_SAMPLE:
                StartTimer(1000, false);
                break;

            // ---------------------------------------------
            case PAGE_INITIALTEMP_STABILITY_WAIT:
            case PAGE_INTERMEDIATETEMP_STABILITY_WAIT:
                
                // --- create conditions helper
 
                Experiment.DeviceInterfaceEntry[] calEntries = GetCalorimeterEntries();

                DeviceInterface[] calIfaces = new DeviceInterface[calEntries.Length];
                TableValue[] tables = new TableValue[calEntries.Length];
                FloatValue[] initSignals = new FloatValue[calEntries.Length];

                TableValue[] curSignalTables = getCalorimeterSignalTables();
                for (int i = 0; i < calEntries.Length; i++) {
                    // Before the experiment runs there are no experiment signal tables yet, so the
                    // device's own signal history is used instead.
                    if (ExperimentState != ExperimentState.Running) {
                        tables[i] = (TableValue)calEntries[i].
                                 DeviceInterface.getHistory("signal");
                    } else {
                        tables[i] = curSignalTables[i];
                    }
                    initSignals[i] = (FloatValue)calEntries[i].
                                 DeviceInterface.getValue("currentSignal");
                    calIfaces[i] = calEntries[i].DeviceInterface;
                }

                // The condition settings come from the page: "initialStability" or
                // "intermediateStability".
                DataSet conditions;
                if (CurrentPage == PAGE_INITIALTEMP_STABILITY_WAIT) {
                    conditions = WizardSettings.getDataSet("initialStability");
                } else {
                    conditions = WizardSettings.getDataSet("intermediateStability");
                }
                
                tempSignalConditions = new SignalConditionsHelper(ViewContextSwitcher, 
                                calIfaces, tables, initSignals, conditions);
                tempSignalConditions.Start();

                StartTimer(1000, false);
                Experiment.Autosave(false);
                // The intermediate wait happens mid-run, so autosaving is set to the same interval
                // as the running page.
                if (CurrentPage==PAGE_INTERMEDIATETEMP_STABILITY_WAIT)
                    Experiment.AutosaveInterval = 600;
                break;

            // ---------------------------------------------
            case PAGE_RUNNING_PROFILE:
                // Skipped on the arrival right after a resume, because DoResume already restored
                // the iterator and sent the command.
                if (!currentEntryResumed) {
                    this.currentScanStartTime = AbsTime.Undefined;

                    // The experiment is started on the first arrival, whichever page led here.
                    if (ExperimentState != ExperimentState.Running) 
                        Experiment.StartExperiment();

                    // this takes the profile's status into account
                    if (!profileIterator.IsStarted) {
                        profileIterator.Start();
                        // start time will be established by now
                        
                        if (profile.Entries.Count > 0) {
                            // An entry marked to use the initial temperature takes the
                            // thermostat's current target; listeners are notified because the
                            // profile changed.
                            if (profile.Entries[0].UseInitialTemperature) {
                                profile.Entries[0].SetInitialTemperature(((IReadTargetTemperatureInterface)ThermostatInterface).getTargetTemperature());
                                TemperatureProfileEventArgs profileArgs = new TemperatureProfileEventArgs(profile);
                                OnProfileChanged(profileArgs);
                            }
                        }

                        Experiment.ExtractedSignalsTimeOrigin = profileIterator.StartTime;

                        TableSectionsValue sections = getSections();
                        sections.add(new TableSection(SectionType.MAIN, 
                                                      LabAssistantResources.GetDefaultString("main"),
                                                      profileIterator.StartTime));
                    } else {
                        // On later arrivals the iterator advances one phase. After an intermediate
                        // baseline, when the last section is BASELINE, a new MAIN section opens at
                        // the new phase start.
                        profileIterator.Next();
                        if (WantIntermediateBaseline) {
                            TableSectionsValue sections = getSections();
                            int n = sections.getNumSections();
                            if (n > 0 && sections.Get(n-1).getType() == SectionType.BASELINE)
                                sections.add(new TableSection(SectionType.MAIN, 
                                                      LabAssistantResources.GetDefaultString("main"),
                                                      profileIterator.CurrentPhaseStartTime));
                        }
                    }

                    StartThermostatListener();
                    
                    TemperatureProfileEntry entry = profileIterator.CurrentEntry;
                    // Only a scanning phase needs a command; an isothermal phase follows a scan
                    // whose target was already reached.
                    if (profileIterator.CurrentPhase == TemperatureProfilePhase.Scanning) {
                        HeatsinkId[] heatsinks = GetHeatsinkIds();
                        // A shortest-duration scan sets the target directly; otherwise the ramp
                        // starts from the current target over the entry's scan duration, and its
                        // start is kept for resume.
                        if (entry.UseShortestScanDuration) {
                            temperatureReached = false;
                            ((IScanTemperatureInterface)ThermostatInterface).
                                                 SetTargetTemperature(entry.Temperature, 
                                                                      CoaxCalorimeters, heatsinks);
                        } else {
                            temperatureReached = false;
                            currentScanStartTemp = ((IScanTemperatureInterface)ThermostatInterface).
                                                 getTargetTemperature();
                            currentScanStartTime = AbsTime.Now;
                            ((IScanTemperatureInterface)ThermostatInterface).
                                                 ScanToTemperature(entry.Temperature, 
                                                                   entry.GetScanDuration(currentScanStartTemp),
                                                                   CoaxCalorimeters, heatsinks);
                        }
                    } 
                    // Bookkeeping runs after the command is sent, and the state change is
                    // announced to the pages.
                    UpdateExecutedEntry();
                    OnWizardStateChanged();
                    Experiment.Autosave(false);
                }
                // Cleared on every arrival, so the skip applies only once after a resume.
                currentEntryResumed = false;
                Experiment.AutosaveInterval = 600;
                StartTimer(1000, false);
                break;

            // ---------------------------------------------
            case PAGE_INTERMEDIATE_BASELINE: {
                // start a new baseline 
                TableSectionsValue sectionsValue = getSections();
                // An open BASELINE section is reused if it is the last one, for example on
                // returning to the page; otherwise a new one starts now.
                int n = sectionsValue.getNumSections();
                double startTime = AbsTime.GetDoubleAbsoluteTime();
                if (n <= 0 || sectionsValue.Get(n-1).getType() != SectionType.BASELINE)
                    sectionsValue.addSection(new TableSection(SectionType.BASELINE,
                                                 LabAssistantResources.GetDefaultString("baseline"),
                                                 startTime));
                else
                    startTime = sectionsValue.Get(n-1).getStart();

                // The helper uses the "intermediateBaseline" settings; OnTimer moves on when it
                // reports the baseline end, and OnLeavingPage ends it.
                CreateBaselineHelper(WizardSettings.getDataSet("intermediateBaseline"));
                BaselineHelper.BaselineStarted();

                StartTimer(1000, false);
                break;
            }

            case PAGE_DEFINE_FINISH:
                // While customizing, no sections are recorded, so none is closed.
                if (!IsCustomizing)
                    getSections().setLastSectionEnd(AbsTime.GetDoubleAbsoluteTime());
                
                base.OnPageReached(forward, firstTime);
                break;

            default:
                base.OnPageReached(forward, firstTime);
                break;
            }
        }

        /// <summary>
        /// Finishes the work of the page being left before base handling runs.
        /// </summary>
        protected override void OnLeavingPage(bool forward, bool initiatedByController) {
           
            if (CurrentPage == PAGE_RUNNING_PROFILE) {
                currentScanStartTime = AbsTime.Undefined;

                // Leaving the running page with no entries left ends the profile: the iterator
                // ends, the last section closes at its end time, the executed record is completed
                // and a final autosave is made.
                if (!profileIterator.HasMoreEntries) {               
                    Experiment.AutosaveInterval = 0;
                    profileIterator.End();
                    getSections().setLastSectionEnd(ProfileIterator.EndTime);
                    UpdateExecutedEntry();
                    Experiment.Autosave(true);
                }
            }

            if (CurrentPage == PAGE_INTERMEDIATE_BASELINE) {
                // end current baseline directly
                BaselineHelper.BaselineEnded();
                ClearBaselineHelper();
            }

            // Clears the helper of either stability page; other pages leave it null.
            if (this.tempSignalConditions != null) {
                this.tempSignalConditions.Stop();
                this.tempSignalConditions = null;
            }

            // Moving forward from the start page transfers the experiment before the run begins.
            if (forward && CurrentPage == PAGE_START_EXPERIMENT) 
                TransferExperiment();

            base.OnLeavingPage(forward, initiatedByController);
        }

        /// <summary>
        /// Stops polling and thermostat events, then derives a baseline definition from the
        /// recorded sections before base handling ends the experiment.
        /// </summary>
        protected internal override void OnExperimentEnded(bool forcedEnd) {
            StopTimer();

            if (ThermostatInterface != null) StopThermostatListener();
  
            TableSectionsValue sectionsValue = getSections();
            if (sectionsValue != null) {
                int n = sectionsValue.getNumSections();
                PolynomialBaselineDefinition polyDef = new PolynomialBaselineDefinition();
                bool initBase = WizardSettings.getRawBoolean("initialBaseline.wantBaseline");
                bool finalBase = WizardSettings.getRawBoolean("finalBaseline.wantBaseline");
                IntVector allSections = new IntVector();
                int initBaseline = -1; int finalBaseline = -1;
                // The first BASELINE section counts as the initial baseline when one is wanted,
                // and each later one overwrites finalBaseline, so the last one counts as the final
                // baseline. For example, with sections B0 M1 B2 M3 B4 and both wanted, 0 and 4 are
                // used and intermediate baseline 2 is ignored.
                for (int i = 0; i < n; i++) {
                    TableSection sec = sectionsValue.Get(i);
                    allSections.Add(i);
                    SectionType type = sec.getType();
                    if (type == SectionType.BASELINE) {
                        if (initBase && initBaseline < 0) initBaseline = i;
                        else if (finalBase) finalBaseline = i;
                    }
                }

                IntVector baselines = new IntVector();
                if (initBaseline >= 0) baselines.Add(initBaseline);
                if (finalBaseline >= 0) baselines.Add(finalBaseline);

                if (baselines.Count > 0) {
                    // Passes segment 0, the chosen baseline section indices and every section
                    // index; with no baseline chosen, no definition is written.
                    polyDef.addPolynomSegment(0, baselines.ToArray(), allSections.ToArray());

                    for (int i = 0; i < getNumCalorimeters(); i++) {
                        TableValue calSignalTable = getCalorimeterSignalTable(i);
                        // Each calorimeter signal table gets the definition in its info under
                        // "baselineDefinition", while the table is locked.
                        using (calSignalTable.lockNonRecursive(3)) {
                            DataSet info = calSignalTable.createInfo();
                            info.addValue(polyDef, "baselineDefinition");
                        }
                    }
                }
            }
            
            base.OnExperimentEnded(forcedEnd);
        }


        protected internal override void OnExperimentAdded() {
            base.OnExperimentAdded();
            // Paired with the removal in OnExperimentRemoved for the same iterator.
            ServerSponsoredMbrObject.AddSponsorTo(profileIterator);
        }

        protected internal override void OnExperimentRemoved() {
            base.OnExperimentRemoved();
            ServerSponsoredMbrObject.RemoveSponsorFrom(profileIterator);
        }

        /// <summary>
        /// Cumulative time from the profile start to the end of the current entry's isothermal
        /// phase, summed over the entries up to the current index. For example, entry 0 with
        /// isothermal 300 and entry 1 with executed scan 600, wait 60 and isothermal 300 give 1260
        /// at index 1.
        /// </summary>
        double GetIsothermalPhaseEnd() {
            double end = 0;
            for (int i = 0; i <= profileIterator.CurrentIndex; i++) {
                TemperatureProfileEntry entry = profile.Entries[i];
                if (entry.HasScanData)
                    end += entry.ExecutedScanDuration;
                if (entry.HasWaitDuration)
                    end += entry.WaitDuration;
                end += entry.IsoThermalDuration;
            }
            return end;
        }

        /// <summary>
        /// Polled by the timer started in OnPageReached; each case calls Next once its page's
        /// condition is met and otherwise leaves the page as it is.
        /// </summary>
        protected override void OnTimer() {
            switch (CurrentPage) {
            case PAGE_SETTING_INITIAL:
                if (temperatureReached) Next();
                break;
            
            case PAGE_INSERT_SAMPLE:
                InhibitWatchdog();
                break;

            case PAGE_RUNNING_PROFILE:
                TemperatureProfileEntry entry = profileIterator.CurrentEntry;
                // An isothermal phase ends by elapsed time, a scan by temperatureReached. Without
                // a reference and without an isothermal duration, no timed end exists and the
                // timer never advances the page.
                if (profileIterator.CurrentPhase == TemperatureProfilePhase.Isothermal) {
                    if (usingReferenceExperiment) {
                        double elapsedTime = AbsTime.GetDoubleAbsoluteTime() - profileIterator.StartTime;
                        if (elapsedTime >= GetIsothermalPhaseEnd()) {
                            Next();
                            OnWizardStateChanged();
                        }
                    } else if (entry.HasIsoThermalDuration) {
                        double elapsed = profileIterator.Elapsed;
                        if (elapsed >= entry.IsoThermalDuration) {
                            Next();
                            OnWizardStateChanged();
                        }
                    }
                } else {
                    if (temperatureReached) {
                        Next();
                        OnWizardStateChanged();
                    }
                }
                break;

            case PAGE_INTERMEDIATE_BASELINE:
                if (BaselineHelper.IsBaselineEndReached) Next();
                break;

            // ---------------------------------------------
            case PAGE_INITIALTEMP_STABILITY_WAIT:
            case PAGE_INTERMEDIATETEMP_STABILITY_WAIT:
                // Moves on as soon as the stability conditions on all calorimeter signals are met.
                if (tempSignalConditions.SignalConditionsMet())
                    Next();
                break;

            default:
                base.OnTimer();
                break;
            }
        }

        /// <summary>
        /// Adds a time–temperature plot and two heat-flow–temperature plots to each signal table,
        /// holding the table lock and releasing it in finally; data set errors are reported rather
        /// than thrown.
        /// </summary>
        protected override void InitSignalTable(
                                    ExperimentInfo expInfo,
                                    DeviceInterface calInterface,
                                    TableValue signalTable) {
            base.InitSignalTable(expInfo, calInterface, signalTable);

            AcquiredLock tableLock = signalTable.lockNonRecursive(3);
            try {
                try {
                    PredefinedValuePlot.addLineScatter(signalTable, "temperature",
                        LabAssistantResources.GetDefaultString("temperature"),
                        "time", "temperature", false, CalorimetricExperimentWizard.CalSignalsName);
                    PredefinedValuePlot.addLineScatter(signalTable, "heatFlowVsTemperature",
                        LabAssistantResources.GetDefaultString("heatFlowVsTemperature"),
                        "temperature", "heatFlow", false, CalorimetricExperimentWizard.CalSignalsName);
                    PredefinedValuePlot.addLineScatter(signalTable, "normalizedHeatFlowVsTemperature",
                        LabAssistantResources.GetDefaultString("normalizedHeatFlowVsTemperature"),
                        "temperature", "normalizedHeatFlow", false, CalorimetricExperimentWizard.CalSignalsName);
                } catch (DataSetException e) {
                    Unexpected.exception(e);
                }
            } finally {
                tableLock.Unlock();
            }
        }

        /// <summary>
        /// Removes the apparent heat capacity column and the temperature-related plots under the
        /// same locking and error handling as InitSignalTable.
        /// </summary>
        protected override void CleanUpSignalTable(TableValue signalTable) {
            AcquiredLock tableLock = signalTable.lockNonRecursive(3);
            try {
                try {
                    signalTable.removeColumn("apparentHeatCapacity");
                    PredefinedValuePlot.RemovePlot(signalTable, "temperature");
                    PredefinedValuePlot.RemovePlot(signalTable, "heatFlowVsTemperature");
                    PredefinedValuePlot.RemovePlot(signalTable, "normalizedHeatFlowVsTemperature");
                    PredefinedValuePlot.RemovePlot(signalTable, "apparentHeatCapacityVsTemperature");
                } catch (DataSetException e) {
                    Unexpected.exception(e);
                }
            } finally {
                tableLock.Unlock();
            }
        }

        /// <summary>
        /// Before calorimeters are added, finds the thermostat containing each one with scan
        /// capability. A missing thermostat or two different thermostats abort with a
        /// WizardException; otherwise the common thermostat is added to the thermostat group.
        /// </summary>
        protected override void OnDeviceInterfaceSetAddStarted(
                                        DeviceInterface[] devInterfaces, 
                                        string groupKey) {
            if (groupKey == CalorimeterGroup) {
                DeviceInterface thermostatIface = null;
                for (int i = 0; i < devInterfaces.Length; i++) {
                    DeviceInterface iface = devInterfaces[i].GetContainer(ThermostatGroup,
                                                                          new DeviceCapabilityId[] { ThermostatCapabilityIds.ScanTemperature },
                                                                          DeviceInterfaceLockType.Read);
                    if (iface == null) 
                        throw new WizardException(LabAssistantResources.GetDefaultString("nia_NoThermostat"));
                    if (thermostatIface != null) {
                        if (!thermostatIface.IsSameInterface(iface))
                            throw new WizardException(LabAssistantResources.GetDefaultString("nia_ThermostatsDontMatch"));
                    } else
                        thermostatIface = iface;
                }
                Experiment.AddDeviceInterface(thermostatIface, false, false, DeviceInterfaceLockType.Read,
                                              ThermostatGroup);
                if (ThermostatInterface == null)
                    throw new WizardException(LabAssistantResources.GetDefaultString("nia_FailedToAddThermostat"));
            }
        }
                
        /// <summary>
        /// Undoes the thermostat addition when adding the calorimeters fails.
        /// </summary>
        protected override void OnDeviceInterfaceSetAddFailed(
                                        DeviceInterface[] devInterfaces, 
                                        string groupKey) {
            if (groupKey == CalorimeterGroup && ThermostatInterface != null) {
                Experiment.RemoveDeviceInterface(ThermostatAccessor);
            }
        }

        protected override void OnDeviceInterfaceSetAddDone(
                                DeviceInterface[] devInterfaces, 
                                string groupKey)  {
        }

        protected override void OnDeviceInterfaceSetRemoveStarted(
                                        DeviceInterface[] devInterfaces, 
                                        string groupKey) {
        }

        /// <summary>
        /// Removing the calorimeters also removes their thermostat.
        /// </summary>
        protected override void OnDeviceInterfaceSetRemoveDone(
                                        DeviceInterface[] devInterfaces, 
                                        string groupKey) {

            if (groupKey == CalorimeterGroup && ThermostatInterface != null) {
                Experiment.RemoveDeviceInterface(ThermostatAccessor);
            }
        }

        protected internal override void OnDeviceInterfaceAdded(
                                        Experiment.DeviceInterfaceEntry entry) {
            base.OnDeviceInterfaceAdded(entry);

            String groupKey = entry.GroupKey;
            // Calorimeter entries need nothing here; the thermostat entry gets its temperature
            // history, but not while customizing.
            if (groupKey == CalorimeterGroup) return;

            if (groupKey == ThermostatGroup && !IsCustomizing) {
                temperatureTable = (TableValue)ThermostatAccessor.AddExtractedHistory("currentTemperature",
                                         LabAssistantResources.GetDefaultString("temperature"),
                                         new ColumnExtractionSpecifier("currentTemperature"), null,
                                         AbsTime.Undefined, false, false, true);
                WizardSettings.setString("temperatureTableKey", 
                                 Experiment.getUniqueKeyOfValue("currentTemperature", ThermostatInterface));
            }
        }

        /// <summary>
        /// The time of this event becomes lastScanEnd, from which UpdateExecutedEntry derives
        /// executed scan and wait durations.
        /// </summary>
        void thermostat_TargetTemperatureReached(object source, 
                                                 TemperatureSetEventArgs e) {
            temperatureReached = true;
            lastScanEnd = AbsTime.GetDoubleAbsoluteTime();
        }
  
        void thermostat_ScanAborted(object source, EventArgs e) {
        }
  
        /// <summary>
        /// Three overloads exist because the profile raises events with three delegate types; each
        /// notifies listeners and stores the profile unless a bulk update is running.
        /// </summary>
        void profile_ProfileChanged(object sender, EventArgs e) {
            if (!updatingProfile) {
                TemperatureProfileEventArgs profileArgs = new TemperatureProfileEventArgs(profile);
                OnProfileChanged(profileArgs);
                profile.UpdateDataSet(profileData);
            }
        }
  
        void profile_ProfileChanged(object sender, ElementEventArgs e) {
            if (!updatingProfile) {
                TemperatureProfileEventArgs profileArgs = new TemperatureProfileEventArgs(profile);
                OnProfileChanged(profileArgs);
                profile.UpdateDataSet(profileData);
            }
        }

        void profile_ProfileChanged(object sender, ElementSetEventArgs e) {
            if (!updatingProfile) {
                TemperatureProfileEventArgs profileArgs = new TemperatureProfileEventArgs(profile);
                OnProfileChanged(profileArgs);
                profile.UpdateDataSet(profileData);
            }
        }

        // accessors
        public override ISignalConditionsDataProvider SignalConditionsData {
            get {
                if (this.tempSignalConditions != null)
                    return tempSignalConditions.DataProviderProxy;
                return base.SignalConditionsData;
            }
        }

        //------------------------------------------------------------------
        // for description see abstract Wizard

        protected override int FirstPage { get {return firstPage;} }

        /// <summary>
        /// Route between pages; -1 ends or cancels the wizard. In reference mode the profile and
        /// signal-conditions pages are skipped, and while customizing the route stops before the
        /// run.
        /// </summary>
        protected override int GetNextPage() {
            switch (CurrentPage) {
            case PAGE_WELCOME:
                return PAGE_CHOOSE_CONDITIONS_TYPE;

            case PAGE_CHOOSE_CONDITIONS_TYPE:
                // Without a calorimeter the wizard ends, unless it is only being customized.
                if (isCalorimeterSelected() || IsCustomizing)
                    return PAGE_DEFINE_REFERENCE_EXPERIMENT;
                else 
                    return -1; // no calorimeter selected > end wizard
        
            case PAGE_DEFINE_REFERENCE_EXPERIMENT:
                if (usingReferenceExperiment)
                    return PAGE_ENTER_SAMPLE_INFO;
                else
                    return PAGE_DEFINE_TEMP_PROFILE;

            case PAGE_DEFINE_TEMP_PROFILE:
                if (!IsCustomizing) {
                    // One complete entry is enough to go on; a profile without any ends the
                    // wizard.
                    for (int i = 0; i < profile.Entries.Count; i++) {
                        if (profile.Entries[i].IsComplete) 
                            return PAGE_ENTER_SAMPLE_INFO;
                    }
                    // empty profile -> no scene
                    return -1;
                } else 
                    return PAGE_ENTER_SAMPLE_INFO;
            case PAGE_ENTER_SAMPLE_INFO:
                return PAGE_SELECT_CALORIMETER;
        
            case PAGE_SELECT_CALORIMETER:
                return PAGE_DECIDE_ON_BASELINES;

            case PAGE_DECIDE_ON_BASELINES: 
                if (usingReferenceExperiment) {
                    return PAGE_START_EXPERIMENT;
                } else
                    return PAGE_DEFINE_SIGNAL_CONDITIONS;

            case PAGE_DEFINE_SIGNAL_CONDITIONS:
                if (IsCustomizing) return PAGE_ENTER_EXPERIMENT_NAME;
                return PAGE_START_EXPERIMENT;

            case PAGE_START_EXPERIMENT:
                return PAGE_SETTING_INITIAL;
            
            // With an initial baseline collected with the sample and the sample not yet lowered,
            // the route is insert sample, collect baseline, prepare sample, run. Without
            // collectWithSample it is collect baseline, prepare sample, insert sample, then
            // stability wait or run.
            case PAGE_SETTING_INITIAL:
                if (temperatureReached) {
                    if (WizardSettings.getRawBoolean("initialBaseline.wantBaseline")) {
                        if (WizardSettings.getRawBoolean("initialBaseline.collectWithSample")) {
                            if (WizardSettings.getRawBoolean("sampleLowered")) 
                                return PAGE_COLLECT_BASELINE_WITH_SAMPLE;
                            else 
                                return PAGE_INSERT_SAMPLE;
                        } else 
                            return PAGE_COLLECT_BASELINE_WITH_SAMPLE;
                    } else {
                        if (!WizardSettings.getRawBoolean("sampleLowered"))
                            return PAGE_INSERT_SAMPLE;
                        if (WizardSettings.getRawBoolean("wantInitialStability")) 
                            return PAGE_INITIALTEMP_STABILITY_WAIT;
                        return PAGE_RUNNING_PROFILE;
                    }
                } else
                    return -1;  // cancel

            case PAGE_INITIALTEMP_STABILITY_WAIT:
                return PAGE_RUNNING_PROFILE;

            case PAGE_COLLECT_BASELINE_WITH_SAMPLE:
                return PAGE_PREPARE_SAMPLE;

            case PAGE_PREPARE_SAMPLE:
                if (WizardSettings.getRawBoolean("initialBaseline.collectWithSample"))
                    return PAGE_RUNNING_PROFILE;
                return PAGE_INSERT_SAMPLE;

            case PAGE_PREPARE_FINAL_BASELINE: // custom baseline position
                return PAGE_COLLECT_FINAL_BASELINE;

            case PAGE_COLLECT_FINAL_BASELINE:
                return PAGE_DEFINE_FINISH;

            case PAGE_INSERT_SAMPLE: 
                if (WizardSettings.getRawBoolean("initialBaseline.wantBaseline")) {
                    if (WizardSettings.getRawBoolean("initialBaseline.collectWithSample"))
                        return PAGE_COLLECT_BASELINE_WITH_SAMPLE;
                }
                if (WizardSettings.getRawBoolean("wantInitialStability")) 
                    return PAGE_INITIALTEMP_STABILITY_WAIT;
                return PAGE_RUNNING_PROFILE;

            case PAGE_DEFINE_FINAL_BASELINE:
                return PAGE_PREPARE_FINAL_BASELINE;

            case PAGE_RUNNING_PROFILE:
                TemperatureProfileEntry entry = profileIterator.CurrentEntry;
                // After an isothermal phase, the next entry is preceded by an intermediate
                // baseline only from index 0 on upward and when WantIntermediateBaseline holds;
                // after the last one comes the final baseline or the finish.
                if (profileIterator.CurrentPhase == TemperatureProfilePhase.Isothermal) {
                    if (profileIterator.HasMoreEntries) {
                        if (profileIterator.CurrentIndex > 0 && WantIntermediateBaseline)
                            return PAGE_INTERMEDIATE_BASELINE;
                        else 
                            return PAGE_RUNNING_PROFILE;
                    } else {
                        if (WizardSettings.getRawBoolean("finalBaseline.wantBaseline")) {
                            if (!WizardSettings.getRawBoolean("finalBaseline.collectWithSample"))
                                return PAGE_DEFINE_FINAL_BASELINE;
                            else
                                return PAGE_PREPARE_FINAL_BASELINE;
                        } else 
                            return PAGE_DEFINE_FINISH;
                    }
                } else {
                    // After a scan, a stability wait follows unless a reference is used or the
                    // wait is not wanted.
                    if (temperatureReached) {
                        if (!usingReferenceExperiment && WizardSettings.getRawBoolean("wantIntermediateStability"))
                            return PAGE_INTERMEDIATETEMP_STABILITY_WAIT;
                        else
                            return PAGE_RUNNING_PROFILE;
                    } else
                        return -1; // cancel
                }
         
            case PAGE_INTERMEDIATE_BASELINE:
                return PAGE_RUNNING_PROFILE;

            case PAGE_INTERMEDIATETEMP_STABILITY_WAIT:
                return PAGE_RUNNING_PROFILE;

            case PAGE_DEFINE_FINISH: 
                return PAGE_FINISH;

            case PAGE_FINISH:
                // The name page is reached only after the reduction has finished.
                if (!ReductionFinished)
                    return -1;
                else 
                    return PAGE_ENTER_EXPERIMENT_NAME;
            }
            return -1;
        }

        /// <summary>
        /// Going back is allowed only on setup pages before the run, and on the name page while
        /// customizing.
        /// </summary>
        protected override bool AllowPrevious {
            get {
                switch (CurrentPage) {
                case PAGE_START_EXPERIMENT:
                case PAGE_CHOOSE_CONDITIONS_TYPE:
                case PAGE_SELECT_CALORIMETER:
                case PAGE_ENTER_SAMPLE_INFO:
                case PAGE_DEFINE_SIGNAL_CONDITIONS:
                case PAGE_DECIDE_ON_BASELINES:
                case PAGE_DEFINE_REFERENCE_EXPERIMENT:
                case PAGE_DEFINE_TEMP_PROFILE:
                    return true;
                case PAGE_PREPARE_FINAL_BASELINE:
                case PAGE_COLLECT_FINAL_BASELINE:
                case PAGE_WELCOME:
                    return false;
                case PAGE_ENTER_EXPERIMENT_NAME:
                    return IsCustomizing;
                default:
                    return false;
                }
            }
        }

        // ----------------------------------------------------------------------------
        // last page handling
        //
        // wizard stops with last page further 'Next()' calls are ignored, but 
        // the form still calls MoveNext() events for the active control 

        public override void Finish() {
            try {
                // The results document is opened unless "doNotOpenResults" is set; data set errors
                // are reported rather than thrown.
                this.Experiment.CreateResultsDocument(!WizardSettings.getRawBoolean("doNotOpenResults"));
            } catch (DataSetException e) {
                Unexpected.exception(e);
            }
        }

        public override bool IsLastPage {
            get { return (CurrentPage == PAGE_ENTER_EXPERIMENT_NAME); }
        }

        public override bool IsFirstPage {
            get { return (CurrentPage == PAGE_WELCOME); }
        }

        protected override bool CanFinish {
            get { return (CurrentPage == PAGE_ENTER_EXPERIMENT_NAME); }
        }

        public override bool CanSkipPage {
            get {
                switch (CurrentPage) {
                case PAGE_ENTER_SAMPLE_INFO:
                case PAGE_SELECT_CALORIMETER:
                case PAGE_DEFINE_SIGNAL_CONDITIONS:
                case PAGE_DECIDE_ON_BASELINES: 
                case PAGE_WELCOME: 
                case PAGE_DEFINE_REFERENCE_EXPERIMENT:
                    return true;
                case PAGE_DEFINE_TEMP_PROFILE:
                    // The profile page can be skipped only when the profile already has entries.
                    return profile.Entries.Count > 0;
                // Pages driven by the thermostat cannot be skipped.
                case PAGE_RUNNING_PROFILE:
                    return false;
                case PAGE_SETTING_INITIAL:
                    return false;
                }
                return base.CanSkipPage;
            }
        }

        protected override string ExperimentInfoType {
            get { return "NonIsothermalAmpouleExperimentInfo:AmpouleExperimentInfo"; }
        }
    }
}
