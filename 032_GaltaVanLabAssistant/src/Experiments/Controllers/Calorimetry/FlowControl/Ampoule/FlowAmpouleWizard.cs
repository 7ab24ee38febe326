/*
 * Runs a calorimetric ampoule experiment in which a flow controller steps through a
 * relative-humidity profile. The setup pages collect the devices, a profile (which may be copied
 * from a reference experiment), baseline choices and stability conditions. A FlowProfileIterator
 * tracks the current entry and whether it is scanning or isothermal. OnPageReached sends RH
 * commands to the flow controller, OnTimer polls to decide when to call Next, and GetNextPage
 * picks the following page from the iterator state and the wizard settings. The flow controller's
 * TargetRHReached event sets the shared rhReached flag and lastScanEnd, and the timer reads them
 * only after a minimum settling delay. UpdateExecutedEntry records the timings actually achieved
 * in a second profile stored with the experiment, and CreateResumeData and DoResume save and
 * restore this state so an interrupted run can continue.
 */
using System;

using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Util;
using GaltaVan.ComponentModel;
using GaltaVan.Rpc;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DevicePlugins;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;


namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl.Ampoule
{
    /// <summary>
    /// Wizard for an ampoule experiment following a relative humidity profile
    /// </summary>
    public class FlowAmpouleWizard : CalorimetricExperimentWizard
    {
        /// <summary>
        /// Key of the device interface group that holds the flow controller. The constructor
        /// registers the group under it, OnDeviceInterfacesRecreated looks entries up by it, and
        /// the add and remove notifications compare against it to recognise flow-controller
        /// interfaces.
        /// </summary>
        protected const string FlowControlGroup = "flowControl";

        /// <summary>
        /// Default value of firstPage, which FirstPage reports. DoResume may replace it with a
        /// saved page or with PAGE_SETTING_INITIAL.
        /// </summary>
        protected const int PAGE_FIRST = 105;

        // Wizard page numbers
        public const int PAGE_WELCOME = 105;
        /// <summary>
        /// The numbers do not follow the visiting order: PAGE_PLACE_SAMPLE is 111 and
        /// PAGE_SETTING_INITIAL is 112, while GetNextPage reaches the setting page first. Only
        /// GetNextPage defines the order in which pages are visited.
        /// </summary>
        public const int PAGE_FLOW_CONTROL_DEVICE = 106;
        public const int PAGE_DEFINE_REFERENCE_EXPERIMENT = 107;
        public const int PAGE_DEFINE_TEMP_PROFILE = 108;
        public const int PAGE_DECIDE_ON_BASELINES = 109;
        public const int PAGE_DEFINE_SIGNAL_CONDITIONS = 110;
        public const int PAGE_SETTING_INITIAL = 112;
        public const int PAGE_INITIALTEMP_STABILITY_WAIT = 113;
        public const int PAGE_RUNNING_PROFILE = 114;
        public const int PAGE_INSERT_SAMPLE = 115;
        public const int PAGE_INTERMEDIATETEMP_STABILITY_WAIT = 116;
        public const int PAGE_INTERMEDIATE_BASELINE = 117;
        public const int PAGE_PLACE_SAMPLE = 111;

        /// <summary>
        /// The pages of the base wizards that this wizard passes through: the results files, the
        /// sample information, the about-to-start page (leaving it transfers the experiment), the
        /// end of the data collection, the reduction and the last page.
        /// </summary>
        public const int PAGE_RECALIBRATION_CHOICE = PAGE_DECIDE_ON_RESULTS;
        public const int PAGE_SAMPLE_INFO = PAGE_EXPERIMENT_INFO;
        public const int PAGE_INITIAL_CHOICE = PAGE_ABOUT_TO_START;
        /// <summary>
        /// Through these aliases, the end of data collection and the evaluation step run on the
        /// base wizard's reduction pages, and PAGE_DEFINE_OUTPUT is the base wizard's last page.
        /// </summary>
        public const int PAGE_FINAL_CHOICE = PAGE_HUGEHISTORY_REDUCTION;
        public const int PAGE_EVALUATION = PAGE_PERFORM_HUGEHISTORY_REDUCTION;
        public const int PAGE_DEFINE_OUTPUT = PAGE_DONE;

        protected const int PAGE_LAST = 205;


        ///////////////////////////////////////////////////////////////
        // Events
        ///////////////////////////////////////////////////////////////


        /// <summary>
        /// Notifies that the profile has been changed. The user may have added,
        /// removed, or edited individual entries, or exchanged the profile with a
        /// new one.
        /// </summary>
        public GaltaVan.Util.EventHandlerCollection<FlowProfileEventArgs> ProfileChanged
        {
            // Hands out the subscriber collection of profileChanged. Its handlers run whenever
            // OnProfileChanged is called: from the Profile setter, from reference import or
            // clearing, when the first entry's initial RH is resolved, and from profile element
            // events while updatingProfile is false.
            get
            {
                return this.profileChanged.Collection;
            }
        }

        /// <summary>
        /// Dispatcher behind ProfileChanged. The OnProfileChanged override hook is the only place
        /// that invokes it.
        /// </summary>
        private GaltaVan.Util.EventDispatcher<FlowProfileEventArgs> profileChanged = new EventDispatcher<FlowProfileEventArgs>();


        /// <summary>
        /// Raised with EventArgs.Empty at the end of SetReferenceExperimentData and
        /// ClearReferenceExperimentData, after usingReferenceExperiment and refRHTable have been
        /// updated.
        /// </summary>
        public GaltaVan.Util.EventHandlerCollection ReferenceExperimentChanged
        {
            get
            {
                return this.referenceExperimentChanged.Collection;
            }
        }

        private GaltaVan.Util.EventDispatcher referenceExperimentChanged = new EventDispatcher();

        //////////////////////////////////////////////////////////////
        // Variables
        //////////////////////////////////////////////////////////////


        int firstPage = PAGE_FIRST;



        // The requested profile of the current experiment
        FlowProfile profile;

        /// <summary>
        /// Data-set form of profile, stored under "rhProfile" in WizardSettings. Every profile
        /// change is copied into it with UpdateDataSet, so the saved settings follow the live
        /// profile.
        /// </summary>
        GaltaVan.DataSets.Value profileData;

        // The execution of the profile 
        FlowProfileIterator profileIterator;

        // The profile that was executed is the same structure as the requested profile,
        // which is perfectly correct, but some entries may differ since the
        // execution did not reach the exact set points and timings. Therefor this
        // executed profile is maintained in parallel with the requested profile.
        // Well, almost in parallel, since both these profiles are only updated at
        // special points. While the experiment is going on the requested profile
        // follows any changes the user makes in the GUI, while the executed profile
        // is only updated at times when it's result points have been completely
        // determined.
        FlowProfile executedProfile = new FlowProfile();
        /// <summary>
        /// Data-series value "executedProfile" in the experiment. executedProfile is built on it in
        /// initWizard, and UpdateExecutedEntry writes back to it after every change.
        /// </summary>
        GaltaVan.DataSets.Value executedProfileData;

        /// <summary>
        /// Entry being filled for the current profile step. UpdateExecutedEntry creates it when an
        /// isothermal phase starts. It is completed and written over the last executedProfile entry
        /// when the next scan starts or the iterator ends, and is then set to null.
        /// </summary>
        FlowProfileEntry executedEntry;
        /// <summary>
        /// Absolute time at which the current scan phase began, set by UpdateExecutedEntry.
        /// </summary>
        double lastScanStart;
        /// <summary>
        /// Absolute time at which the flow controller last reported the target RH as reached. It
        /// closes the scan and opens the wait in the executed entry.
        /// </summary>
        double lastScanEnd;
        /// <summary>
        /// Absolute time at which the current isothermal phase began. All three times are saved in
        /// the resume data. Example: a scan starts at 1000, the RH is reached at 1600, and the
        /// isothermal phase starts at 1650; this gives ExecutedScanDuration 600 and WaitDuration
        /// 50.
        /// </summary>
        double lastIsothermalStart;

        // Set to true while the wizard is updating the profile, in order to prevent
        // events to get fired.
        bool updatingProfile = false;

        // Only valid during the execution of the profile. Stores the data read by the flow controller.
        GaltaVan.DataSets.TableValue refRHTable;
        /// <summary>
        /// Set when a reference experiment has been imported, or when initWizard finds
        /// "referenceExperiment" in the settings. When set, isothermal timing uses cumulative times
        /// from GetIsothermalPhaseEnd, and the profile and signal-condition pages are skipped.
        /// </summary>
        bool usingReferenceExperiment = false;

        // Only valid during the execution of the profile. Stores the data read by the flow controller.
        GaltaVan.DataSets.TableValue rhTable;

        /// <summary>
        /// Set by the TargetRHReached handler and cleared each time a new target or scan is sent.
        /// OnTimer and GetNextPage read it to decide whether the wizard may move on.
        /// </summary>
        bool rhReached;

        // Used to keep track of a resumed entry.
        double currentScanStartRH;
        /// <summary>
        /// Undefined unless a timed scan is running. CreateResumeData saves it, together with
        /// currentScanStartRH, only while the running page is current and this value is valid.
        /// </summary>
        AbsTime currentScanStartTime;

        // Time stamp of when the last RH was set on the flow controller. Used to make sure that
        // the RH change has really occured, as the RH reached flags are safe read without synchronisation
        // they cannot be trusted on their own as an indication of new parameters.
        AbsTime timeRHSet;

        /// <summary>
        /// After an RH change, rhReached is ignored for this long. Example: an RH set at time t
        /// with the flag becoming true at t+10 s is not acted on before t+180 s.
        /// </summary>
        static readonly TimeSpan MinDurationRHChange = TimeSpan.FromSeconds(180);

        /// <summary>
        /// Set by DoResume after it has resent the command for the interrupted entry. The next
        /// arrival on the running page then neither advances the iterator nor sends a second
        /// command. OnPageReached clears it after that one use.
        /// </summary>
        bool currentEntryResumed;

        /// <summary>
        /// Guards the subscription so the flow controller handlers are added at most once and
        /// removed only when they were added.
        /// </summary>
        bool thermostatListenerActive;

        /// <summary>
        /// Non-null only while a stability wait page is current. It is created in OnPageReached,
        /// and OnLeavingPage stops it and sets it to null. SignalConditionsData prefers its proxy
        /// whenever it exists.
        /// </summary>
        SignalConditionsHelper tempSignalConditions;

        /// <summary>
        /// Accessor and interface of the flow controller. They are set in
        /// OnDeviceInterfacesRecreated or OnDeviceInterfaceAdded and cleared together in
        /// OnDeviceInterfaceRemoved.
        /// </summary>
        IDeviceInterfaceDataAccessor flowControlAccessor;
        DeviceInterface flowControlInterface;




        ///////////////////////////////////////////////////////////////
        // Methods
        ///////////////////////////////////////////////////////////////


        public FlowAmpouleWizard()
            : base(CalorimetricWizardFeatures.InitialBaseline |
                    CalorimetricWizardFeatures.FinalBaseline |
                    CalorimetricWizardFeatures.ReadLockThermostat |
                    CalorimetricWizardFeatures.IncludeInterestingCalorimeterSignals |
                    CalorimetricWizardFeatures.IncludeNormalizedSignal)
        {
            // Registers the flow-controller group, chosen on PAGE_FLOW_CONTROL_DEVICE under
            // FlowControlGroup with a read lock, so the base wizard can offer a device for it.
            this.InternalAddDeviceInterfaceGroup(new DeviceInterfaceGroup(PAGE_FLOW_CONTROL_DEVICE,
                                                                          FlowControlGroup,
                                                                          "accessory.flowControl",
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          null,
                                                                          false,
                                                                          DeviceInterfaceLockType.Read,
                                                                          false,
                                                                          1));

        }

        /// <summary>
        /// General information uses the "flowCalorimeterGeneral" info collection, and sample
        /// information uses "solidSample".
        /// </summary>
        protected override InfoCollection GeneralInfoCollection
        {
            get { return InfoCollectionManager.GetInfoCollection("flowCalorimeterGeneral"); }
        }
        protected override InfoCollection SampleInfoCollection
        {
            get { return InfoCollectionManager.GetInfoCollection("solidSample"); }
        }


        protected internal override void InitExperimentInfo(GaltaVan.LabAssistant.Experiments.ExperimentInfo experimentInfo)
        {
            base.InitExperimentInfo(experimentInfo);
        }


        /// <summary>
        /// Null until a flow-controller interface has been added or recreated, and null again after
        /// it is removed.
        /// </summary>
        public DeviceInterface FlowControlInterface
        {
            get
            {
                return this.flowControlInterface;
            }
        }

        protected IDeviceInterfaceDataAccessor FlowControlAccessor
        {
            get
            {
                return this.flowControlAccessor;
            }
        }

        /// <summary>
        /// Raises ProfileChanged with the wizard as sender. Overrides can hook in here, since every
        /// profile notification in this class goes through this method.
        /// </summary>
        protected virtual void OnProfileChanged(FlowProfileEventArgs e)
        {
            this.profileChanged.Invoke(this, e);
        }

        /// <summary>
        /// Gets or sets the profile of this experiment.
        /// </summary>
        public FlowProfile Profile
        {
            get
            {
                // A clone is returned, so callers cannot alter the managed profile, which the
                // iterator uses, except through the setter.
                return (FlowProfile)profile.Clone();
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("Cannot supply null to Profile");
                }

                FlowProfileEventArgs e = null;

                // The wizard is locked first and then the incoming profile, so neither changes
                // while Merge reads the new profile and updates the managed one.
                lock (SyncRoot)
                {
                    lock (value.SyncRoot)
                    {
                        // Once the iterator has ended, the profile has been fully run and no
                        // further edits are accepted.
                        if (this.profileIterator.IsEnded)
                        {
                            throw new InvalidOperationException("Cannot set the profile on an experiment with an ended iterator");
                        }

                        // Merge the new profile with the managed profile. It is important to keep the same instance,
                        // as the profile assigned to the Profile property is fully cloned.
                        this.updatingProfile = true;
                        // Merge writes into the existing instance and returns whether anything
                        // changed, and ProfileChanged is raised only in that case. updatingProfile
                        // stops the profile's own element events from raising it a second time
                        // during the merge.
                        if (FlowProfile.Merge(this.profile, value, this.profileIterator))
                        {
                            e = new FlowProfileEventArgs(this.profile);
                            this.OnProfileChanged(e);
                        }

                        updatingProfile = false;

                        // Update the data set, so that the change is not cloned.
                        this.profile.UpdateDataSet(this.profileData);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live iterator rather than a copy, so callers see phase and index changes as
        /// they happen.
        /// </summary>
        public FlowProfileIterator ProfileIterator
        {
            get
            {
                return this.profileIterator;
            }
        }

        /// <summary>
        /// Table extracted from the flow controller's "rh" column. It is set when the flow-control
        /// interface is added or recreated.
        /// </summary>
        public GaltaVan.DataSets.TableValue RHTable
        {
            get
            {
                return this.rhTable;
            }
        }


        /// <summary>
        /// Accepts a null refRHTable but rejects the other arguments when null. It may only be
        /// called while the reference page is current, so the imported profile can still be edited
        /// before the run starts.
        /// </summary>
        public void SetReferenceExperimentData(DocumentRootValue documentRoot, FlowProfile refExecutedProfile, GaltaVan.DataSets.DataSet refWizardSettings, GaltaVan.DataSets.TableValue refRHTable)
        {
            lock (SyncRoot)
            {
                if (documentRoot == null || refExecutedProfile == null || refWizardSettings == null)
                {
                    throw new System.ArgumentNullException("Cannot supply a null argument to SetReferenceExperimentData");
                }

                if (CurrentPage != PAGE_DEFINE_REFERENCE_EXPERIMENT)
                {
                    throw new InvalidOperationException("Can only set reference experiment at Define Reference Experiment page");
                }

                // Import the executed profile of the reference experiment into the current profile
                // this will (hopefully) mean that only minor modifications will be required for the
                // current experiment.
                updatingProfile = true;
                // The current entries are cleared first and Merge is passed no iterator, so the
                // profile becomes a copy of the reference's executed profile. A single
                // ProfileChanged is raised afterwards instead of one per element.
                profile.Entries.Clear();
                FlowProfile.Merge(this.profile, refExecutedProfile, null);
                updatingProfile = false;
                this.profile.UpdateDataSet(profileData);
                OnProfileChanged(new FlowProfileEventArgs(this.profile));

                // Make sure we have a clone of the reference experiment
                using (WizardSettings.Lock(3))
                {
                    // The document root is stored under "referenceExperiment" while the settings
                    // are locked. Its presence later lets initWizard restore
                    // usingReferenceExperiment.
                    WizardSettings.replaceValue(documentRoot, "referenceExperiment");
                }


                usingReferenceExperiment = true;
                // The reference RH table is kept for views through ReferenceRHTable and is
                // published. CreateResumeData also saves it, so DoResume can publish it again.
                this.refRHTable = refRHTable;
                PublishValue(refRHTable);

                // Notify that the reference experiment has been set
                referenceExperimentChanged.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Reverses SetReferenceExperimentData: it empties the profile, removes the stored
        /// reference, resets the flag and table, and raises both change events.
        /// </summary>
        public void ClearReferenceExperimentData()
        {
            lock (SyncRoot)
            {
                // Clear the profile and update it
                updatingProfile = true;
                profile.Entries.Clear();
                updatingProfile = false;
                OnProfileChanged(new FlowProfileEventArgs(this.profile));

                WizardSettings.removeValue("referenceExperiment");
                usingReferenceExperiment = false;
                refRHTable = null;
                // Notify that the reference experiment has been set
                referenceExperimentChanged.Invoke(this, EventArgs.Empty);
            }
        }


        /// <summary>
        /// Fills WizardSettings with this wizard's keys and creates the profile, its iterator and
        /// the executed-profile data series. The base initialisation runs first.
        /// </summary>
        protected override void initWizard()
        {
            base.initWizard();

            GaltaVan.DataSets.DataSet dataSet = WizardSettings;
            DataSetUtil.addBooleanValue(dataSet, "doNotOpenResults", false);

            DataSetUtil.addBooleanValue(dataSet, "sampleLowered", false);

            // An existing "rhProfile" is reused, so a reopened or customised experiment keeps its
            // profile. Otherwise an empty profile is created and stored.
            if (dataSet.exists("rhProfile"))
            {
                this.profileData = dataSet.getValue("rhProfile");
                this.profile = new FlowProfile(this.profileData);
            }
            else
            {
                this.profile = new FlowProfile();
                this.profileData = profile.ToDataSet();
                dataSet.addValue(this.profileData, "rhProfile");
            }


            // The iterator is built on this exact profile instance. This is why the Profile setter
            // merges into the instance instead of replacing it.
            this.profileIterator = new FlowProfileIterator(this.profile);

            if (dataSet.exists("referenceExperiment"))
            {
                this.usingReferenceExperiment = true;
            }

            // Each collection event of the profile is routed to the overload of
            // profile_ProfileChanged whose signature matches its delegate type.
            profile.Cleared += new EventHandler(profile_ProfileChanged);
            profile.ElementAdded += new ElementEventHandler(profile_ProfileChanged);
            profile.ElementRemoved += new ElementEventHandler(profile_ProfileChanged);
            profile.ElementSet += new ElementSetEventHandler(profile_ProfileChanged);

            // The executed profile starts as an empty series in the experiment, and
            // executedProfile wraps that stored value so that later UpdateDataSet calls land in
            // the experiment data.
            this.executedProfileData = Experiment.AddDataSeriesValue(
                                          "executedProfile",
                                          new FlowProfile().ToDataSet(),
                                          GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString("executedProfile"));
            this.executedProfileData.Heritage = new Heritage("FlowProfile");
            this.executedProfile = new FlowProfile(this.executedProfileData);

            DataSetUtil.addBooleanValue(dataSet, "nonDifferentialMeasurement", true);

            // These defaults control whether the stability wait pages are visited.
            // "initialStability" and "intermediateStability" hold the conditions those pages pass
            // to SignalConditionsHelper.
            DataSetUtil.addBooleanValue(dataSet, "wantInitialStability", true);
            SignalConditionsHelper.AddConditionsSettings(dataSet, "initialStability", "W");

            DataSetUtil.addBooleanValue(dataSet, "wantIntermediateStability", true);
            SignalConditionsHelper.AddConditionsSettings(dataSet, "intermediateStability", "W");

            // Load the last interediate baseline setting, and restore it - the AddBaselineSettings resets the settings
            bool wantIntermediateBaseline = false;
            // When the key does not exist yet, the saved value defaults to false, so a new
            // experiment starts without intermediate baselines.
            if (dataSet.exists("intermediateBaseline.wantBaseline"))
            {
                wantIntermediateBaseline = dataSet.getRawBoolean("intermediateBaseline.wantBaseline");
            }
            GaltaVan.LabAssistant.Experiments.Controllers.BaselineHelper.AddBaselineSettings(dataSet, "intermediateBaseline", "W");
            dataSet.setBoolean("intermediateBaseline.wantBaseline", wantIntermediateBaseline);


            // Default for OmitTransitions. When it is true, a scan phase without a scan duration
            // gets no data section of its own in OnPageReached.
            DataSetUtil.addBooleanValue(dataSet, "omitTransitions", true);

            DataSetUtil.addBooleanValue(dataSet, "coaxCalorimeters", false);
        }

        protected internal override void OnExperimentDiscarded()
        {
            base.OnExperimentDiscarded();
        }

        /// <summary>
        /// After device interfaces are rebuilt, the flow controller is picked up only if exactly
        /// one entry exists in its group. The "rh" history is then extracted again and its key
        /// stored under "rhTableKey", as OnDeviceInterfaceAdded does.
        /// </summary>
        protected internal override void OnDeviceInterfacesRecreated()
        {
            base.OnDeviceInterfacesRecreated();


            Experiment.DeviceInterfaceEntry[] flowControlInterfaceEntries =
                Experiment.GetDeviceInterfaceEntries(FlowControlGroup);
            if (flowControlInterfaceEntries.Length == 1)
            {
                flowControlAccessor = flowControlInterfaceEntries[0].Accessor;
                flowControlInterface = flowControlInterfaceEntries[0].DeviceInterface;
            }

            this.rhTable = (GaltaVan.DataSets.TableValue)FlowControlAccessor.AddExtractedHistory(
                    "rh",
                    "Mixture",
                    new ColumnExtractionSpecifier("rh"),
                    null,
                    AbsTime.Undefined,
                    false,
                    false,
                    true);

            String key = Experiment.getUniqueKeyOfValue(
                    "rh",
                    FlowControlInterface);
            WizardSettings.setString("rhTableKey", key);
        }


        protected internal override void UpdateControllerSettings()
        {
            base.UpdateControllerSettings();
        }

        public GaltaVan.DataSets.TableValue ReferenceRHTable
        {
            get
            {
                return this.refRHTable;
            }
        }



        /// <summary>
        /// Requires both the setting and more than two complete profile entries. Example: with the
        /// setting on, three complete entries give true and two give false.
        /// </summary>
        public bool WantIntermediateBaseline
        {
            get
            {
                return (WizardSettings.getRawBoolean("intermediateBaseline.wantBaseline") && profile.Entries.CompleteCount > 2);
            }
        }


        /// <summary>
        /// Reads the "omitTransitions" setting, which initWizard defaults to true.
        /// </summary>
        public bool OmitTransitions
        {
            get
            {
                if (WizardSettings.getRawBoolean("omitTransitions"))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        ///////////////////////////////////////////////////////////////
        // Overridden methods
        ///////////////////////////////////////////////////////////////
        public override ExperimentResumeOption[] GetResumeOptions()
        {
            // Offers a single option. DoResume treats a null option as a restart from
            // PAGE_SETTING_INITIAL and any option as continuing from the saved page.
            return new ExperimentResumeOption[] {
                new ExperimentResumeOption("Continue experiment", true)
            };
        }

        protected override GaltaVan.DataSets.TableValue CreateDefaultSignalTable(GaltaVan.LabAssistant.Experiments.IDeviceInterfaceDataAccessor accessor)
        {
            return base.CreateDefaultSignalTable(accessor);
        }


        /// <summary>
        /// Subscribes to the flow controller through IScanRHInterface, so the interface must
        /// implement it. It is called on the initial setting page, on every running-page arrival
        /// and on resume, and the flag makes repeated calls harmless.
        /// </summary>
        private void StartThermostatListener()
        {
            if (!thermostatListenerActive)
            {
                ((IScanRHInterface)FlowControlInterface).TargetRHReached += new RHSetEventHandler(flowController_TargetRHReached);
                ((IScanRHInterface)FlowControlInterface).ScanAborted += new EventHandler(flowController_ScanAborted);
                thermostatListenerActive = true;
            }
        }
        /// <summary>
        /// Removal with new delegates works because delegate equality compares target and method,
        /// so these match the instances added in StartThermostatListener.
        /// </summary>
        private void StopThermostatListener()
        {
            if (thermostatListenerActive)
            {
                ((IScanRHInterface)FlowControlInterface).TargetRHReached -= new RHSetEventHandler(flowController_TargetRHReached);
                ((IScanRHInterface)FlowControlInterface).ScanAborted -= new EventHandler(flowController_ScanAborted);
                thermostatListenerActive = false;
            }
        }


        protected override void DoResume(ExperimentResumeOption restartOption)
        {
            // Resume data has the layout written by CreateResumeData.
            GaltaVan.DataSets.DataSet resumeData = (GaltaVan.DataSets.DataSet)SuppliedResumeData;

            if (usingReferenceExperiment)
            {
                // The value is cast with as, so a missing or differently typed value leaves
                // refRHTable null and nothing is published.
                refRHTable = resumeData.getValueWeak("refRHTable") as TableValue;
                if (refRHTable != null)
                {
                    PublishValue(refRHTable);
                }
            }

            if (restartOption == null)
            {
                // Restart from beginning
                this.firstPage = PAGE_SETTING_INITIAL;
                this.Experiment.GoStateInitialised();
            }
            else
            {
                // Continuing restores the saved page, the iterator position and the three phase
                // times that UpdateExecutedEntry relies on.
                this.firstPage = resumeData.getRawInteger("currentPage");
                this.profileIterator.Init(resumeData.getValue("profileIterator"));


                this.lastScanStart = resumeData.getRawTime("lastScanStart");
                this.lastScanEnd = resumeData.getRawTime("lastScanEnd");
                this.lastIsothermalStart = resumeData.getRawTime("lastIsothermalStart");

                switch (this.firstPage)
                {
                    case PAGE_RUNNING_PROFILE:
                        {
                            // If the profile was still running, the current entry's command is
                            // sent to the flow controller again and currentEntryResumed is set, so
                            // the coming OnPageReached does not advance the iterator a second
                            // time.
                            if (!profileIterator.IsEnded)
                            {
                                // Resume from execution of profile
                                StartThermostatListener();

                                // executedEntry is rebuilt from the last executed entry, so the
                                // timings already recorded for the interrupted step are kept.
                                this.executedEntry = new FlowProfileEntry(
                                              this.executedProfile.Entries[this.executedProfile.Entries.Count - 1]);

                                FlowProfileEntry resumeEntry = this.profileIterator.CurrentEntry;

                                if (this.profileIterator.CurrentPhase == FlowProfilePhase.Scanning)
                                {
                                    // timeRHSet is reset to now, so the settling delay before
                                    // trusting rhReached starts over after the resume.
                                    this.timeRHSet = AbsTime.Now;
                                    this.rhReached = false;

                                    // A scan without a timed duration only needs the target again.
                                    // A timed scan is resumed from its saved start time and start
                                    // RH, so its duration is still measured from the original
                                    // start rather than from the resume.
                                    if (resumeEntry.UseShortestScanDuration)
                                    {
                                        ((IScanRHInterface)this.FlowControlInterface).SetTargetRH(resumeEntry.RH);
                                    }
                                    else
                                    {
                                        // Note: Very important to use flow control the special flow control method, as only
                                        // that method is valid to use if the thermostat has been suspended.
                                        this.currentScanStartRH = resumeData.getRawFloat("rhStartScan");
                                        this.currentScanStartTime = AbsTime.FromDouble(resumeData.getRawTime("timeStartScan"));

                                        ((IScanRHInterface)this.FlowControlInterface).ResumeRHScan(this.currentScanStartTime,
                                                                        this.currentScanStartRH,
                                                                        resumeEntry.RH,
                                                                        resumeEntry.GetScanDuration(this.currentScanStartRH));
                                    }
                                }
                                else
                                {
                                    // Isothermal
                                    ((IScanRHInterface)this.FlowControlInterface).SetTargetRH(resumeEntry.RH);
                                }
                                this.currentEntryResumed = true;
                            }
                            else
                            {
                                // Scan already ended, restart wizard from part where we move on.
                                if (WizardSettings.getRawBoolean("finalBaseline.wantBaseline"))
                                {
                                    if (!WizardSettings.getRawBoolean("finalBaseline.collectWithSample"))
                                    {
                                        this.firstPage = 16;
                                    }
                                    else
                                    {
                                        this.firstPage = 8;
                                    }
                                }
                                else
                                {
                                    this.firstPage = PAGE_FINAL_CHOICE;
                                }
                            }
                        }
                        break;
                    case PAGE_INTERMEDIATETEMP_STABILITY_WAIT:
                        {
                            // A stability wait comes after a scan, so the last executed entry is
                            // taken back as the entry still being filled.
                            this.executedEntry = this.executedProfile.Entries[this.executedProfile.Entries.Count - 1];
                        }
                        break;
                }

                // Called after all wizard fields are restored, so the experiment continues with
                // consistent wizard state.
                this.Experiment.RestorePendingResumeExperimentState();
            }
        }

        public override bool IsResumeOptionAvailable(
                       ExperimentResumeOption restartOption)
        {
            // Resuming sends commands to the flow controller, so it is offered only once device
            // interfaces exist again.
            return IsDeviceInterfacesRecreated;
        }

        protected internal override Value CreateResumeData()
        {
            GaltaVan.DataSets.DataSet resumeData = new GaltaVan.DataSets.DataSet();

            // The keys written here are the ones DoResume reads: "currentPage", "refRHTable", the
            // scan start pair, "profileIterator" and the three phase times.
            resumeData.setInteger("currentPage", this.CurrentPage);
            if (this.refRHTable != null)
            {
                resumeData.addValue(this.refRHTable, "refRHTable");
            }

            // The scan start is saved only during a timed scan on the running page. DoResume reads
            // it back only for that case.
            if (CurrentPage == PAGE_RUNNING_PROFILE && currentScanStartTime.Valid)
            {
                resumeData.setTime("timeStartScan", currentScanStartTime.ToDouble());
                resumeData.setFloat("rhStartScan", currentScanStartRH);
            }

            // Add the iterator
            resumeData.addValue(profileIterator.ToDataSet(), "profileIterator");


            resumeData.setTime("lastScanStart", this.lastScanStart);
            resumeData.setTime("lastScanEnd", this.lastScanEnd);
            resumeData.setTime("lastIsothermalStart", this.lastIsothermalStart);

            return resumeData;
        }

        /// <summary>
        /// Gets the maximal possible time left in the isothermal phase in seconds, according to
        /// the set profile. If the current phase is not isothermal return DoubleEx.Undefined.
        /// </summary>
        /// <returns></returns>
        public DoubleEx GetIsothermalTimeLeft()
        {
            // Under the wizard lock, it returns a value only while the iterator is started and in
            // an isothermal phase. Otherwise it returns Undefined.
            lock (SyncRoot)
            {
                if (profileIterator.IsStarted && profileIterator.CurrentPhase == FlowProfilePhase.Isothermal)
                {
                    if (this.usingReferenceExperiment)
                    {
                        // The time until the end of the isothermal phase could be computed using the profile and
                        // the way the reference experiment went. However, there is no point in
                        // computing an exact time, as it is a rough estimate anyway, only meant for
                        // making a progress bar. Therefor, return total time left according to reference experiment.

                        double abs = AbsTime.GetDoubleAbsoluteTime();
                        // Example: with a cumulative phase end of 7200 s and 6000 s elapsed since
                        // the profile started, 1200 s remain; at 7500 s elapsed, Math.Max clamps
                        // the result to 0.
                        double elapsed = abs - this.profileIterator.StartTime;
                        return (DoubleEx)Math.Max(this.GetIsothermalPhaseEnd() - elapsed, 0);
                    }
                    else
                    {

                        FlowProfileEntry entry = this.profileIterator.CurrentEntry;
                        // An entry without an isothermal duration falls through to Undefined.
                        if (entry.HasIsoThermalDuration)
                        {

                            return (DoubleEx)Math.Max(entry.IsoThermalDuration - this.profileIterator.Elapsed, 0);
                        }
                    }
                }
            }

            return DoubleEx.Undefined;
        }

        /// <summary>
        /// Keeps executedProfile in step with the iterator. It is called after the iterator moves
        /// on a running-page arrival, and when leaving the running page once the iterator has
        /// ended. Which of its three branches runs depends on the iterator state at that moment.
        /// </summary>
        private void UpdateExecutedEntry()
        {
            if (this.profileIterator.IsEnded)
            {
                // When the profile has ended, the last entry's isothermal duration runs from
                // lastIsothermalStart to the iterator's end time, and the finished entry replaces
                // the last list element.
                this.executedEntry.IsoThermalDuration = profileIterator.EndTime - this.lastIsothermalStart;

                this.executedProfile.Entries[this.executedProfile.Entries.Count - 1] = this.executedEntry;
                this.executedEntry = null;
            }
            else if (this.profileIterator.CurrentPhase == FlowProfilePhase.Scanning)
            {
                // A new scan closes the previous isothermal phase at the scan's start time and
                // records that time as lastScanStart for the next executed entry.
                this.executedEntry.IsoThermalDuration = this.profileIterator.CurrentPhaseStartTime - this.lastIsothermalStart;
                this.lastScanStart = this.profileIterator.CurrentPhaseStartTime;

                this.executedProfile.Entries[this.executedProfile.Entries.Count - 1] = this.executedEntry;
                this.executedEntry = null;
            }
            else
            {
                FlowProfileEntry requestedEntry = this.profileIterator.CurrentEntry;

                // Entering an isothermal phase starts a new executed entry. For entries after the
                // first, it records the scan and wait timings that led to the phase.
                this.executedEntry = new FlowProfileEntry();
                if (profileIterator.CurrentIndex > 0)
                {

                    FlowProfileEntry previousEntry = this.profile.Entries[profileIterator.CurrentIndex - 1];

                    double duration;
                    // With the fastest scan rate there is no requested duration, so the measured
                    // one is used. Otherwise the requested duration is computed from the previous
                    // entry and the measured one is kept beside it. Example: lastScanStart 1000
                    // and lastScanEnd 1600 give ExecutedScanDuration 600.
                    if (requestedEntry.UseFastestScanRate)
                    {
                        duration = this.lastScanEnd - this.lastScanStart;
                        this.executedEntry.UseFastestScanRate = true;
                        this.executedEntry.ExecutedScanDuration = duration;
                    }
                    else
                    {
                        duration = requestedEntry.GetScanDuration(previousEntry);
                        this.executedEntry.ScanDuration = duration;
                        this.executedEntry.ExecutedScanDuration = this.lastScanEnd - this.lastScanStart;
                    }
                    // The wait runs from the moment the RH was reached until the isothermal phase
                    // began, for example 1650 - 1600 = 50.
                    this.executedEntry.WaitDuration = this.profileIterator.CurrentPhaseStartTime - this.lastScanEnd;
                }
                else
                {
                    // The first entry has no preceding scan, so it carries no scan data.
                    executedEntry.HasScanData = false;
                }
                this.executedEntry.RH = requestedEntry.RH;

                // A copy is added, and the working entry is written over it only when the entry
                // completes in one of the branches above.
                this.executedProfile.Entries.Add(new FlowProfileEntry(this.executedEntry));

                this.lastIsothermalStart = this.profileIterator.CurrentPhaseStartTime;
            }

            // The stored series is refreshed on every call, so saved data and views follow each
            // phase change.
            this.executedProfile.UpdateDataSet(executedProfileData);
        }

        protected override void OnPageReached(bool forward, bool firstTime)
        {
            switch (this.CurrentPage)
            {
                // Starts the polling timer and the RH listener, switches to non-differential
                // measurement, and sends the profile's initial RH.
                case PAGE_SETTING_INITIAL:
                    {
                        StartTimer(1000, false);

                        this.StartThermostatListener();

                        this.SetNonDifferentialMeasurement();

                        // Set the initial RH and wait for it to be reached
                        DoubleEx initialRH = profile.InitialRH;
                        if (initialRH.Valid)
                        {
                            this.rhReached = false;
                            this.timeRHSet = AbsTime.Now;
                            ((IScanRHInterface)this.FlowControlInterface).SetTargetRH(initialRH.Value);
                        }
                        else
                        {
                            // Initial RH not set - skip out of this page
                            this.rhReached = true;
                            timeRHSet = AbsTime.Undefined;
                            Next();
                        }

                        break;
                    }
                // The timer runs here only so that OnTimer can keep inhibiting the watchdog while
                // the sample is inserted.
                case PAGE_INSERT_SAMPLE:
                    {
                        StartTimer(1000, false);
                        break;
                    }
                case PAGE_INITIALTEMP_STABILITY_WAIT:
                case PAGE_INTERMEDIATETEMP_STABILITY_WAIT:
                    {
                        // For each calorimeter, the stability check uses the live signal history
                        // during a run, or the stored sample signal tables once the experiment has
                        // ended, together with the current-signal value.
                        DeviceInterface[] calorimeterInterfaces;

                        Experiment.DeviceInterfaceEntry[] calorimeterEntries = GetCalorimeterEntries();
                        calorimeterInterfaces = new DeviceInterface[calorimeterEntries.Length];
                        GaltaVan.DataSets.TableValue[] signalTables = new GaltaVan.DataSets.TableValue[calorimeterEntries.Length];
                        GaltaVan.DataSets.FloatValue[] signalValues = new GaltaVan.DataSets.FloatValue[calorimeterEntries.Length];

                        GaltaVan.DataSets.TableValue[] sampleSignalTables = getCalorimeterSignalTables();

                        for (int i = 0; i < calorimeterEntries.Length; i++)
                        {
                            if (ExperimentState != ExperimentState.Ended)
                            {
                                signalTables[i] = (GaltaVan.DataSets.TableValue)
                                                             calorimeterEntries[i].DeviceInterface.getHistory("signal");

                            }
                            else
                            {
                                signalTables[i] = sampleSignalTables[i];
                            }
                            signalValues[i] = (FloatValue)calorimeterEntries[i].DeviceInterface.getValue("currentSignal");

                            calorimeterInterfaces[i] = calorimeterEntries[i].DeviceInterface;
                        }


                        GaltaVan.DataSets.DataSet stabilityConditionsSettings;
                        // The initial and intermediate pages differ only in which settings group
                        // they read. Only the intermediate page also sets an autosave interval of
                        // 600.
                        if (CurrentPage == PAGE_INITIALTEMP_STABILITY_WAIT)
                        {
                            stabilityConditionsSettings = WizardSettings.getDataSet("initialStability");
                        }
                        else
                        {
                            stabilityConditionsSettings = WizardSettings.getDataSet("intermediateStability");
                        }

                        tempSignalConditions = new SignalConditionsHelper(
                            ViewContextSwitcher,
                            calorimeterInterfaces,
                            signalTables,
                            signalValues,
                            stabilityConditionsSettings);

                        this.tempSignalConditions.Start();

                        StartTimer(1000, false);

                        Experiment.Autosave(false);
                        if (CurrentPage == PAGE_INTERMEDIATETEMP_STABILITY_WAIT)
                        {
                            this.Experiment.AutosaveInterval = 600;
                        }
                        break;
                    }

                case PAGE_RUNNING_PROFILE:
                    {
                        // On a normal arrival, the iterator is started or advanced, data sections
                        // are maintained and a command is sent. After a resume, all of this is
                        // skipped because DoResume has already sent the command.
                        if (!this.currentEntryResumed)
                        {
                            this.currentScanStartTime = AbsTime.Undefined;

                            if (ExperimentState != ExperimentState.Ended)
                            {
                                this.Experiment.StartExperiment();
                            }

                            // On the first arrival, the iterator starts, the extracted signals'
                            // time origin is set to its start time, and the first MAIN section is
                            // opened there.
                            if (!profileIterator.IsStarted)
                            {
                                this.profileIterator.Start();
                                // The first entry may take its starting RH from the current target
                                // of the flow controller instead of the profile. The change
                                // is announced so that views show the resolved value.
                                if (this.profile.Entries.Count > 0 &&
                                    this.profile.Entries[0].UseInitialRH)
                                {
                                    // An entry marked UseInitialRH takes its starting RH from the
                                    // flow controller's current target. ProfileChanged is then
                                    // raised so views show the resolved value.
                                    this.profile.Entries[0].SetInitialRH(((IReadTargetRHInterface)this.FlowControlInterface).GetTargetRH());
                                    FlowProfileEventArgs pce = new FlowProfileEventArgs(profile);
                                    OnProfileChanged(pce);
                                }

                                Experiment.ExtractedSignalsTimeOrigin = this.ProfileIterator.StartTime;

                                TableSectionsValue sections = getSections();

                                sections.add(new TableSection(
                                              SectionType.MAIN,
                                              GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString("main"),
                                              this.profileIterator.StartTime));
                            }
                            else
                            {
                                // Later arrivals advance the iterator. Entering a scan phase
                                // closes the last section at the scan's start time.
                                this.profileIterator.Next();
                                TableSectionsValue sections = getSections();
                                int numSections = sections.getNumSections();

                                FlowProfileEntry currentEntry = this.profileIterator.CurrentEntry;

                                if (this.profileIterator.CurrentPhase == FlowProfilePhase.Scanning && numSections > 0)
                                {
                                    TableSection prevSection = sections.Get(numSections - 1);
                                    using (sections.Lock(3))
                                    {
                                        prevSection.setEnd(this.profileIterator.CurrentPhaseStartTime);
                                    }
                                }

                                numSections = sections.getNumSections();
                                // A new section is added only when the last section is not an open
                                // MAIN section. Example: with omitTransitions on and no scan
                                // duration, the scan gets no section and the following isothermal
                                // phase opens a new one. With omitTransitions off, the scan opens
                                // a section that the isothermal phase then shares.
                                bool bAddNew = false;
                                if (numSections > 0)
                                {
                                    TableSection prevSection = sections.Get(numSections - 1);

                                    SectionType prevSectionType = prevSection.getType();
                                    if (prevSectionType == SectionType.MAIN && !prevSection.getHasEnd())
                                    {
                                        bAddNew = true;
                                    }
                                }

                                if (!bAddNew)
                                {
                                    bool addSection = false;
                                    if (this.profileIterator.CurrentPhase == FlowProfilePhase.Scanning)
                                    {
                                        if (this.OmitTransitions)
                                        {
                                            addSection = currentEntry.HasScanDuration;
                                        }
                                        else
                                        {
                                            addSection = true;
                                        }
                                    }
                                    else
                                    {
                                        addSection = true;
                                    }
                                    if (addSection)
                                    {
                                        sections.add(new TableSection(
                                            SectionType.MAIN,
                                            GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString("main"),
                                          this.profileIterator.CurrentPhaseStartTime));
                                    }
                                }
                            }

                            // Start the profile
                            this.StartThermostatListener();

                            FlowProfileEntry entry = this.profileIterator.CurrentEntry;

                            // Only a scan phase needs a command. An isothermal phase holds the
                            // target that the preceding scan reached.
                            if (this.profileIterator.CurrentPhase == FlowProfilePhase.Scanning)
                            {
                                this.timeRHSet = AbsTime.Now;

                                this.rhReached = false;

                                // A shortest-duration entry just sets the target. A timed scan
                                // starts from the controller's current target, and its duration is
                                // computed from that start RH, which is also kept for resume.
                                if (entry.UseShortestScanDuration)
                                {
                                    ((IScanRHInterface)this.FlowControlInterface).SetTargetRH(entry.RH);
                                }
                                else
                                {
                                    this.currentScanStartRH = ((IScanRHInterface)this.FlowControlInterface).GetTargetRH();
                                    this.currentScanStartTime = AbsTime.Now;

                                    ((IScanRHInterface)this.FlowControlInterface).ScanToRH(entry.RH, entry.GetScanDuration(this.currentScanStartRH));
                                }
                            }

                            // Called after the iterator has moved, so UpdateExecutedEntry sees the
                            // new phase.
                            this.UpdateExecutedEntry();

                            OnWizardStateChanged();
                            Experiment.Autosave(false);
                        }
                        this.currentEntryResumed = false;

                        // The autosave interval and the timer are set on every arrival, resumed or
                        // not.
                        this.Experiment.AutosaveInterval = 600;

                        StartTimer(1000, false);

                        break;
                    }
                case PAGE_INTERMEDIATE_BASELINE:
                    {
                        // Fire up baseline listener
                        TableSectionsValue sections = getSections();
                        int numSections = sections.getNumSections();
                        double currentTime = AbsTime.GetDoubleAbsoluteTime();

                        // A BASELINE section is opened now unless the last section already is one,
                        // for example when the page is entered again after a resume. In that case
                        // its start time is reused.
                        if (numSections <= 0 || sections.Get(numSections - 1).getType() != SectionType.BASELINE)
                        {
                            sections.addSection(
                              new TableSection(SectionType.BASELINE,
                                          GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString("baseline"),
                                          currentTime));
                        }
                        else
                        {
                            currentTime = sections.Get(numSections - 1).getStart();
                        }
                        // The helper is built from the intermediate baseline settings, and OnTimer
                        // polls it for the baseline end.
                        this.CreateBaselineHelper(WizardSettings.getDataSet("intermediateBaseline"));
                        BaselineHelper.BaselineStarted();

                        StartTimer(1000, false);
                        break;
                    }
                case PAGE_FINAL_CHOICE:
                    {
                        // The last data section is closed at the current time before the base
                        // wizard handles the reduction page, except while customizing.
                        if (!this.IsCustomizing)
                        {
                            getSections().setLastSectionEnd(AbsTime.GetDoubleAbsoluteTime());
                        }

                        base.OnPageReached(forward, firstTime);
                        break;
                    }
                default:
                    base.OnPageReached(forward, firstTime);
                    break;
            }
        }





        protected override void OnLeavingPage(bool forward, bool initiatedByController)
        {

            switch (this.CurrentPage)
            {
                case PAGE_RUNNING_PROFILE:
                    {
                        // Leaving the running page ends any timed scan, so the saved resume data
                        // no longer includes a scan start.
                        this.currentScanStartTime = AbsTime.Undefined;
                        // Once the iterator reports no more entries, autosave is switched off, the
                        // iterator is ended, the last section is closed at the end time, the final
                        // executed entry is completed and a final save is forced.
                        if (!this.profileIterator.HasMoreEntries)
                        {
                            // The profile is now completed, end profle iterator and update results
                            this.Experiment.AutosaveInterval = 0;
                            profileIterator.End();
                            this.getSections().setLastSectionEnd(ProfileIterator.EndTime);
                            this.UpdateExecutedEntry();
                            this.Experiment.Autosave(true);
                        }

                        break;
                    }

                case PAGE_INTERMEDIATE_BASELINE:
                    {
                        // The baseline helper is told the baseline has ended before it is
                        // discarded.
                        BaselineHelper.BaselineEnded();
                        this.ClearBaselineHelper();
                        break;
                    }
            }

            // Any stability check is stopped on leaving any page, which keeps tempSignalConditions
            // null outside the wait pages.
            if (this.tempSignalConditions != null)
            {
                this.tempSignalConditions.Stop();
                this.tempSignalConditions = null;
            }

            // The transfer happens before the base wizard leaves the page.
            if (forward && this.CurrentPage == PAGE_INITIAL_CHOICE)
            {
                TransferExperiment();
            }

            base.OnLeavingPage(forward, initiatedByController);
        }

        protected internal override void OnExperimentEnded(bool forcedEnd)
        {
            // The timer and the flow controller subscription stop when the experiment ends.
            // Afterwards a baseline definition is attached to the signal tables.
            this.StopTimer();

            if (this.ThermostatInterface != null)
            {
                this.StopThermostatListener();

            }

            TableSectionsValue sections = this.getSections();

            if (sections != null)
            {
                int numSections = sections.getNumSections();

                // Add a baseline definition
                PolynomialBaselineDefinition def = new PolynomialBaselineDefinition();

                bool setInitialBaseline = WizardSettings.getRawBoolean("initialBaseline.wantBaseline");
                bool setFinalBaseline = WizardSettings.getRawBoolean("finalBaseline.wantBaseline");

                IntVector indices = new IntVector();
                int initialBaselineSection = -1;
                int finalBaselineSection = -1;
                // Every section index is collected. The first BASELINE section becomes the initial
                // baseline when one is wanted, and each later BASELINE section overwrites
                // finalBaselineSection, so the last one wins. Example: sections BASELINE, MAIN,
                // BASELINE, MAIN, BASELINE with both wanted give initial 0 and final 4.
                for (int i = 0; i < numSections; i++)
                {
                    TableSection section = sections.Get(i);

                    indices.Add(i);

                    SectionType sectionType = section.getType();
                    if (sectionType == SectionType.BASELINE)
                    {
                        if (setInitialBaseline && initialBaselineSection < 0)
                        {
                            initialBaselineSection = i;
                        }
                        else if (setFinalBaseline)
                        {
                            finalBaselineSection = i;
                        }
                    }
                }


                // Add a baseline definition if desired
                IntVector indices2 = new IntVector();
                if (initialBaselineSection >= 0)
                {
                    indices2.Add(initialBaselineSection);
                }
                if (finalBaselineSection >= 0)
                {
                    indices2.Add(finalBaselineSection);
                }

                // A definition is attached only if at least one baseline section was found. The
                // definition covers all section indices and uses the chosen baseline sections.
                if (indices2.Count > 0)
                {
                    def.addPolynomSegment(0, indices2.ToArray(), indices.ToArray());


                    // Add the baseline definition to the calorimeter signal tables
                    for (int i = 0; i < this.getNumCalorimeters(); i++)
                    {
                        TableValue signalTable = this.getCalorimeterSignalTable(i);

                        // Each calorimeter signal table gets the same definition under
                        // "baselineDefinition" in its info data set, written while the table is
                        // locked.
                        using (signalTable.lockNonRecursive(3))
                        {
                            DataSet dataSet = signalTable.createInfo();
                            dataSet.addValue(def, "baselineDefinition");
                        }
                    } // for i
                }
            }

            base.OnExperimentEnded(forcedEnd);
        }

        protected internal override void OnExperimentAdded()
        {
            base.OnExperimentAdded();

            // The iterator is registered with ServerSponsoredMbrObject while the experiment is
            // added. OnExperimentRemoved undoes this, so the two calls pair up.
            ServerSponsoredMbrObject.AddSponsorTo(this.profileIterator);
        }
        protected internal override void OnExperimentRemoved()
        {
            base.OnExperimentRemoved();

            ServerSponsoredMbrObject.RemoveSponsorFrom(this.profileIterator);
        }

        /// <summary>
        /// Returns the time, measured from the iterator's start, at which the current entry's
        /// isothermal phase should end. It adds up the executed scan, wait and isothermal durations
        /// of every entry up to the current index. In reference mode these come from the imported
        /// reference profile. Example: an entry with iso 3600, then an entry with scan 1200, wait
        /// 300 and iso 3600, give 8700 at index 1.
        /// </summary>
        private double GetIsothermalPhaseEnd()
        {
            double totTime = 0;
            for (int i = 0; i <= profileIterator.CurrentIndex; i++)
            {
                FlowProfileEntry cEntry = profile.Entries[i];

                if (cEntry.HasScanData)
                {
                    totTime += cEntry.ExecutedScanDuration;
                }
                if (cEntry.HasWaitDuration)
                {
                    totTime += cEntry.WaitDuration;
                }

                totTime += cEntry.IsoThermalDuration;
            }
            return totTime;
        }

        protected override void OnTimer()
        {

            switch (this.CurrentPage)
            {
                // Within 180 s of sending the initial RH, the reached flag is ignored. After that,
                // a true flag moves the wizard on. When timeRHSet is Undefined the delay check is
                // skipped.
                case PAGE_SETTING_INITIAL:
                    {
                        // See if the temperature was set
                        if (timeRHSet.Valid &&
                            AbsTime.Now - timeRHSet < MinDurationRHChange)
                        {
                            // A new value has been recently set, wait until the thermostat reports
                            // a correct value, so not just return here.
                        }
                        else
                        {
                            if (rhReached)
                            {
                                // The RH was set
                                Next();

                            }
                        }
                        break;
                    }
                case PAGE_INSERT_SAMPLE:
                    {
                        // The watchdog is inhibited on each tick while the user inserts the
                        // sample.
                        this.InhibitWatchdog();

                        break;
                    }
                case PAGE_RUNNING_PROFILE:
                    {
                        FlowProfileEntry entry = profileIterator.CurrentEntry;

                        // If we are in the isothermal phase see if it has lasted long enough
                        if (this.profileIterator.CurrentPhase == FlowProfilePhase.Isothermal)
                        {
                            // In reference mode, the phase ends when the total elapsed time passes
                            // the cumulative end. Otherwise it ends when the iterator's phase time
                            // reaches the entry's isothermal duration. An entry without a duration
                            // is never advanced by the timer.
                            if (usingReferenceExperiment)
                            {
                                // The time until the end of the entry has been computed with the reference experiment
                                // as the base. We assume the timing to be OK.
                                double abs = AbsTime.GetDoubleAbsoluteTime();
                                double elapsed = abs - this.profileIterator.StartTime;
                                if (elapsed >= GetIsothermalPhaseEnd())
                                {
                                    this.Next();
                                    this.OnWizardStateChanged();

                                }
                            }
                            else if (entry.HasIsoThermalDuration)
                            {

                                double time = profileIterator.Elapsed;
                                if (time >= entry.IsoThermalDuration)
                                {
                                    this.Next();
                                    this.OnWizardStateChanged();

                                }
                            }
                        }
                        else
                        {
                            // See if the temperature was set
                            if (timeRHSet.Valid &&
                                AbsTime.Now - timeRHSet < MinDurationRHChange)
                            {
                                // A new value has been recently set, wait until the thermostat reports
                                // a correct value, so not just return here.
                            }
                            else
                            {
                                if (this.rhReached)
                                {
                                    // RH performing a non-controlled scan has been reached
                                    this.Next();
                                    OnWizardStateChanged();

                                }
                            }
                        }

                        break;
                    }
                case PAGE_INTERMEDIATE_BASELINE:
                    {
                        // The intermediate baseline ends when the helper reports that its end has
                        // been reached.
                        if (this.BaselineHelper.IsBaselineEndReached)
                        {
                            this.Next();
                        }
                        break;
                    }
                case PAGE_INITIALTEMP_STABILITY_WAIT:
                case PAGE_INTERMEDIATETEMP_STABILITY_WAIT:
                    {
                        // tempSignalConditions was created when one of these pages was reached, so
                        // it is set while they are current.
                        if (tempSignalConditions.SignalConditionsMet())
                        {
                            this.Next();
                        }
                        break;
                    }
                default:
                    base.OnTimer();
                    break;
            }
        }

        protected override void InitSignalTable(GaltaVan.LabAssistant.Experiments.ExperimentInfo expInfo, GaltaVan.LabAssistant.Devices.DeviceInterface calInterface, GaltaVan.DataSets.TableValue signalTable)
        {
            base.InitSignalTable(expInfo, calInterface, signalTable);
        }

        protected override void CleanUpSignalTable(GaltaVan.DataSets.TableValue signalTable)
        {
            base.CleanUpSignalTable(signalTable);
        }

        protected override void OnDeviceInterfaceSetAddStarted(DeviceInterface[] devInterfaces, string groupKey)
        {
            base.OnDeviceInterfaceSetAddStarted(devInterfaces, groupKey);

            if (groupKey == CalorimeterGroup)
            {
                // Only one calorimeter may be selected. Adding more fails with a WizardException.
                if (devInterfaces.Length > 1)
                {
                    throw new WizardException("Only one calorimeter allowed");
                }

                DeviceInterface flowControlInterface = null;
                if (devInterfaces.Length == 1)
                {
                    GaltaVan.LabAssistant.Devices.DeviceInterface calInterface = devInterfaces[0];
                }

                // Note: No else statement on purpose, these error conditions
                // are handled elsewhere

                if (flowControlInterface != null)
                {
                    Experiment.AddDeviceInterface(flowControlInterface,
                                        false,
                                        false,
                                        DeviceInterfaceLockType.Read,
                                        FlowControlGroup);

                    // Theoretically, this could fail just as well, we should catch that also
                    if (FlowControlInterface == null)
                    {
                        throw new WizardException("Failed to add flow controller");
                    }
                }
            }
        }

        protected override void OnDeviceInterfaceSetAddFailed(DeviceInterface[] devInterfaces, string groupKey)
        {
            base.OnDeviceInterfaceSetAddFailed(devInterfaces, groupKey);

            // If adding the calorimeter set fails, an already added flow controller is removed
            // again.
            if (groupKey == CalorimeterGroup && this.FlowControlInterface != null)
            {
                this.Experiment.RemoveDeviceInterface(this.FlowControlAccessor);
            }
        }

        protected override void OnDeviceInterfaceSetAddDone(DeviceInterface[] devInterfaces, string groupKey)
        {
        }

        protected override void OnDeviceInterfaceSetRemoveStarted(DeviceInterface[] devInterfaces, string groupKey)
        {
        }

        protected override void OnDeviceInterfaceSetRemoveDone(DeviceInterface[] devInterfaces, string groupKey)
        {
            // After the calorimeter set is removed, any thermostat interface is removed too.
            if (groupKey == CalorimeterGroup && this.ThermostatInterface != null)
            {
                this.Experiment.RemoveDeviceInterface(this.ThermostatAccessor);
            }
        }

        protected internal override void OnDeviceInterfaceAdded(GaltaVan.LabAssistant.Experiments.Experiment.DeviceInterfaceEntry entry)
        {
            base.OnDeviceInterfaceAdded(entry);

            string groupKey = entry.GroupKey;
            if (groupKey == CalorimeterGroup)
            {
                return;
            }
            else if (groupKey == FlowControlGroup)
            {
                // Note: This occurs before the curent interface is set blt the setCurrentInterface
                // notification, so we must set it here.
                if (this.flowControlInterface == null)
                {
                    this.flowControlAccessor = entry.Accessor;
                    this.flowControlInterface = entry.DeviceInterface;
                }

                if (!this.IsCustomizing)
                {
                    this.rhTable = (GaltaVan.DataSets.TableValue)FlowControlAccessor.AddExtractedHistory(
                        "rh",
                        "Mixture",
                        new ColumnExtractionSpecifier("rh"),
                        null,
                        AbsTime.Undefined,
                        false,
                        false,
                        true);

                    String key = Experiment.getUniqueKeyOfValue(
                            "rh",
                            FlowControlInterface);
                    WizardSettings.setString("rhTableKey", key);
                }
            }
        }

        protected internal override void OnDeviceInterfaceRemoved(GaltaVan.LabAssistant.Experiments.Experiment.DeviceInterfaceEntry entry)
        {
            base.OnDeviceInterfaceRemoved(entry);

            string groupKey = entry.GroupKey;

            // Clearing both fields makes FlowControlInterface null, which GetNextPage uses to send
            // the user back to the flow-control device page.
            if (groupKey == FlowControlGroup)
            {
                this.flowControlInterface = null;
                this.flowControlAccessor = null;
            }
        }

        private void flowController_TargetRHReached(object source, RHSetEventArgs e)
        {
            // The time this event arrives becomes lastScanEnd, which UpdateExecutedEntry uses as
            // the end of the scan and the start of the wait.
            this.rhReached = true;
            this.lastScanEnd = AbsTime.GetDoubleAbsoluteTime();
        }
        private void flowController_ScanAborted(object source, EventArgs e)
        {
        }

        /// <summary>
        /// All three overloads act the same way. Outside updatingProfile, they raise ProfileChanged
        /// and copy the profile into profileData, so edits made directly on the profile reach
        /// listeners and settings.
        /// </summary>
        void profile_ProfileChanged(object sender, EventArgs e)
        {
            if (!this.updatingProfile)
            {
                FlowProfileEventArgs pce = new FlowProfileEventArgs(profile);
                OnProfileChanged(pce);

                profile.UpdateDataSet(profileData);
            }
        }
        void profile_ProfileChanged(object sender, ElementEventArgs e)
        {
            if (!this.updatingProfile)
            {
                FlowProfileEventArgs pce = new FlowProfileEventArgs(profile);
                OnProfileChanged(pce);

                profile.UpdateDataSet(profileData);
            }
        }

        void profile_ProfileChanged(object sender, ElementSetEventArgs e)
        {
            if (!this.updatingProfile)
            {
                FlowProfileEventArgs pce = new FlowProfileEventArgs(profile);
                OnProfileChanged(pce);

                profile.UpdateDataSet(profileData);
            }
        }

        public override ISignalConditionsDataProvider SignalConditionsData
        {
            get
            {
                // While a stability wait is running, its proxy provides the signal condition data.
                // Otherwise the base wizard's data is used.
                if (this.tempSignalConditions != null)
                {
                    return this.tempSignalConditions.DataProviderProxy;
                }
                else
                {
                    return base.SignalConditionsData;
                }
            }
        }

        protected override int FirstPage
        {
            get
            {
                // Returns PAGE_FIRST normally, or the page chosen by DoResume.
                return this.firstPage;
            }
        }
        protected override int GetNextPage()
        {
            // Returns the following page, or -1 while the condition for moving on is not met. The
            // setup runs welcome, calorimeter, flow controller (skipped if one is already set),
            // reference, profile (skipped with a reference), the results and sample pages,
            // baselines, signal conditions (skipped with a reference) and the start page.
            switch (this.CurrentPage)
            {
                case PAGE_WELCOME:
                    return PAGE_CALORIMETER_DEVICE;

                case PAGE_CALORIMETER_DEVICE:
                    if (isCalorimeterSelected() || this.IsCustomizing)
                    {
                        if (this.flowControlInterface != null)
                        {
                            return PAGE_DEFINE_REFERENCE_EXPERIMENT;
                        }
                        return PAGE_FLOW_CONTROL_DEVICE;
                    }
                    else
                    {
                        return -1;
                    }

                case PAGE_FLOW_CONTROL_DEVICE:
                    if (isDeviceInterfaceSelected(PAGE_FLOW_CONTROL_DEVICE) ||
                        this.IsCustomizing)
                    {
                        return PAGE_DEFINE_REFERENCE_EXPERIMENT;
                    }
                    else
                    {
                        return -1;
                    }

                case PAGE_DEFINE_REFERENCE_EXPERIMENT:
                    if (!this.usingReferenceExperiment)
                    {
                        return PAGE_DEFINE_TEMP_PROFILE;
                    }
                    else
                    {
                        return PAGE_RECALIBRATION_CHOICE;
                    }

                case PAGE_DEFINE_TEMP_PROFILE:
                    // Moving past the profile page requires at least one complete entry, unless
                    // customizing.
                    if (!IsCustomizing)
                    {
                        for (int i = 0; i < this.profile.Entries.Count; i++)
                        {
                            if (profile.Entries[i].IsComplete)
                            {
                                return PAGE_RECALIBRATION_CHOICE;
                            }
                        }
                        return -1;
                    }
                    else
                    {
                        return PAGE_RECALIBRATION_CHOICE;
                    }

                case PAGE_RECALIBRATION_CHOICE:
                    return PAGE_SAMPLE_INFO;
                case PAGE_SAMPLE_INFO:
                    return PAGE_DECIDE_ON_BASELINES;

                case PAGE_DECIDE_ON_BASELINES:
                    if (!usingReferenceExperiment)
                    {
                        return PAGE_DEFINE_SIGNAL_CONDITIONS;
                    }
                    else
                    {
                        return PAGE_INITIAL_CHOICE;
                    }


                case PAGE_DEFINE_SIGNAL_CONDITIONS:
                    // When customizing, the wizard jumps from signal conditions to the output
                    // page, since no run takes place.
                    if (this.IsCustomizing)
                    {
                        return PAGE_DEFINE_OUTPUT;
                    }
                    else
                    {
                        return PAGE_INITIAL_CHOICE;
                    }

                case PAGE_INITIAL_CHOICE:
                    return PAGE_SETTING_INITIAL;

                case PAGE_SETTING_INITIAL:
                    {
                        // The wizard waits until the initial RH is reached. Example: baseline
                        // wanted, collected with the sample, sample not lowered: insert sample,
                        // initial baseline, place sample, run. Baseline wanted without the sample:
                        // initial baseline, place sample, insert sample, then the stability wait
                        // if wanted, then run.
                        if (this.rhReached)
                        {
                            if (WizardSettings.getRawBoolean("initialBaseline.wantBaseline"))
                            {
                                if (WizardSettings.getRawBoolean("initialBaseline.collectWithSample"))
                                {
                                    if (WizardSettings.getRawBoolean("sampleLowered"))
                                    {
                                        return PAGE_INITIAL_BASELINE;
                                    }
                                    else
                                    {
                                        return PAGE_INSERT_SAMPLE;
                                    }
                                }
                                else
                                {
                                    return PAGE_INITIAL_BASELINE;
                                }
                            }
                            else
                            {
                                if (!WizardSettings.getRawBoolean("sampleLowered"))
                                {
                                    return PAGE_INSERT_SAMPLE;
                                }
                                else
                                {
                                    if (WizardSettings.getRawBoolean("wantInitialStability"))
                                    {
                                        return PAGE_INITIALTEMP_STABILITY_WAIT;
                                    }
                                    else
                                    {
                                        return PAGE_RUNNING_PROFILE;
                                    }
                                }
                            }
                        }
                        else
                        {
                            return -1;
                        }
                    }
                case PAGE_INITIALTEMP_STABILITY_WAIT:
                    {
                        return PAGE_RUNNING_PROFILE;
                    }
                case PAGE_INITIAL_BASELINE:
                    {
                        return PAGE_PLACE_SAMPLE;
                    }
                case PAGE_PLACE_SAMPLE:
                    {
                        if (!WizardSettings.getRawBoolean("initialBaseline.collectWithSample"))
                        {
                            return PAGE_INSERT_SAMPLE;
                        }
                        else
                        {
                            return PAGE_RUNNING_PROFILE;
                        }
                    }
                // Page 16 leads to 8, 8 leads to 9, and 9 leads to the final choice. This chain is
                // entered from the end of the profile when a final baseline is wanted.
                case 8:
                    {
                        return 9;
                    }
                case 9:
                    {
                        return PAGE_FINAL_CHOICE;
                    }
                case PAGE_INSERT_SAMPLE:
                    {
                        // Comes before the initial baseline when that baseline is collected with
                        // the sample. Otherwise the next page is the initial stability wait if
                        // wanted, else the run.
                        if (WizardSettings.getRawBoolean("initialBaseline.wantBaseline") &&
                            WizardSettings.getRawBoolean("initialBaseline.collectWithSample"))
                        {
                            return PAGE_INITIAL_BASELINE;
                        }
                        if (WizardSettings.getRawBoolean("wantInitialStability"))
                        {
                            return PAGE_INITIALTEMP_STABILITY_WAIT;
                        }
                        return PAGE_RUNNING_PROFILE;
                    }
                case 16:
                    {
                        return 8;
                    }
                case PAGE_RUNNING_PROFILE:
                    {
                        FlowProfileEntry entry = this.profileIterator.CurrentEntry;

                        // At the end of an isothermal phase with more entries to come, the
                        // intermediate baseline is visited (never after the first entry) or the
                        // running page is entered again. After the last entry, the final-baseline
                        // chain or the final choice follows.
                        if (this.profileIterator.CurrentPhase == FlowProfilePhase.Isothermal)
                        {
                            if (this.profileIterator.HasMoreEntries)
                            {
                                if (this.profileIterator.CurrentIndex > 0 && WantIntermediateBaseline)
                                {
                                    return PAGE_INTERMEDIATE_BASELINE;
                                }
                                else
                                {
                                    return PAGE_RUNNING_PROFILE;
                                }
                            }
                            else
                            {
                                if (WizardSettings.getRawBoolean("finalBaseline.wantBaseline"))
                                {
                                    if (!WizardSettings.getRawBoolean("finalBaseline.collectWithSample"))
                                    {
                                        return 16;
                                    }
                                    else
                                    {
                                        return 8;
                                    }
                                }
                                else
                                {
                                    return PAGE_FINAL_CHOICE;
                                }
                            }
                        }
                        else
                        {
                            // A scan may only finish once the RH is reached. It is followed by the
                            // intermediate stability wait when wanted and no reference is used,
                            // otherwise by the running page again.
                            if (this.rhReached)
                            {
                                if (!usingReferenceExperiment &&
                                    WizardSettings.getRawBoolean("wantIntermediateStability"))
                                {
                                    return PAGE_INTERMEDIATETEMP_STABILITY_WAIT;
                                }
                                else
                                {
                                    return PAGE_RUNNING_PROFILE;
                                }
                            }
                            else
                            {
                                return -1;
                            }
                        }
                    }
                case PAGE_INTERMEDIATE_BASELINE:
                    {
                        return PAGE_RUNNING_PROFILE;
                    }
                case PAGE_INTERMEDIATETEMP_STABILITY_WAIT:
                    {

                        return PAGE_RUNNING_PROFILE;
                    }
                case PAGE_FINAL_CHOICE:
                    {
                        return PAGE_EVALUATION;
                    }
                case PAGE_EVALUATION:
                    {
                        // The output page is offered only after the reduction has finished.
                        if (ReductionFinished)
                        {
                            return PAGE_DEFINE_OUTPUT;
                        }
                        else
                        {
                            return -1;
                        }
                    }
                default:
                    return -1;
            }

        }

        protected override bool AllowPrevious
        {
            get
            {
                // Going back is allowed only on setup pages. Pages that have started the hardware
                // or collected data block it, and the output page allows it only while
                // customizing.
                switch (this.CurrentPage)
                {
                    case PAGE_CALORIMETER_DEVICE:
                    case PAGE_DEFINE_REFERENCE_EXPERIMENT:
                    case PAGE_DECIDE_ON_BASELINES:
                    case PAGE_DEFINE_TEMP_PROFILE:
                    case PAGE_DEFINE_SIGNAL_CONDITIONS:
                    case PAGE_INITIAL_CHOICE:
                    case PAGE_RECALIBRATION_CHOICE:
                    case PAGE_SAMPLE_INFO:
                        {
                            return true;
                        }
                    case PAGE_INTERMEDIATE_BASELINE:
                    case PAGE_RUNNING_PROFILE:
                    case PAGE_WELCOME:
                        {
                            return false;
                        }
                    case PAGE_DEFINE_OUTPUT:
                        {
                            return this.IsCustomizing;
                        }
                    default:
                        {
                            return false;
                        }
                }
            }
        }

        public override void Finish()
        {
            try
            {
                // The results document is opened unless "doNotOpenResults" is set. A
                // DataSetException is reported through Unexpected.exception instead of being
                // thrown out of Finish.
                this.Experiment.CreateResultsDocument(!WizardSettings.getRawBoolean("doNotOpenResults"));
            }
            catch (DataSetException e)
            {
                GaltaVan.Util.Unexpected.exception(e);
            }
        }

        public override bool IsLastPage
        {
            get
            {
                // The output page is both the last page and the only page where CanFinish is true.
                return CurrentPage == PAGE_DEFINE_OUTPUT;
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
            get { return CurrentPage == PAGE_DEFINE_OUTPUT; }
        }

        public override bool CanSkipPage
        {
            get
            {
                // Informational setup pages can be skipped. The flow-control page needs a selected
                // device, and the profile page needs at least one entry. The initial setting and
                // running pages cannot be skipped.
                switch (this.CurrentPage)
                {
                    case PAGE_DEFINE_SIGNAL_CONDITIONS:
                    case PAGE_WELCOME:
                    case PAGE_DEFINE_REFERENCE_EXPERIMENT:
                    case PAGE_DECIDE_ON_BASELINES:
                    case PAGE_RECALIBRATION_CHOICE:
                    case PAGE_SAMPLE_INFO:
                        {

                            return true;
                        }
                    case PAGE_FLOW_CONTROL_DEVICE:
                        {
                            return isDeviceInterfaceSelected(PAGE_FLOW_CONTROL_DEVICE);
                        }
                    case PAGE_DEFINE_TEMP_PROFILE:
                        {
                            return this.profile.Entries.Count > 0;
                        }
                    case PAGE_RUNNING_PROFILE:
                        {
                            return false;
                        }
                    case PAGE_SETTING_INITIAL:
                        {
                            return false;
                        }
                    default:
                        {
                            return base.CanSkipPage;
                        }
                }
            }
        }

        protected override string ExperimentInfoType
        {
            // Names the experiment information type used by this wizard.
            get { return "AmpouleExperimentInfo"; }
        }

    }
}
