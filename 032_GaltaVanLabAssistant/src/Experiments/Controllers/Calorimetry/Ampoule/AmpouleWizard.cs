/*
 * Runs an ampoule calorimetry experiment as a page-driven wizard. GetNextPage picks the route
 * through the pages: device and baseline setup, lowering the sample into the equilibration and
 * measuring positions, the timed waits, the main measurement, the final baseline and the results.
 * OnPageReached records numbered time markers in the shared timeMarkers vector and starts a timer.
 * OnTimer then checks the remaining times against the start fields and calls Next when a wait runs
 * out. DoResume rebuilds those start fields from the stored markers. When the measurement type is
 * reference correction, the signal table gets raw differential and reference columns, and a
 * ReferenceSignalProcessorManager is kept fed with the markers.
 */
using System;
using System.Collections.Generic;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule
{
    public class AmpouleWizard : CalorimetricExperimentWizard
    {
        /// <summary>
        /// Marker ids are stored as the integer "markerId" of each event DataSet in timeMarkers.
        /// getTimeMarker and hasTimeMarker match on this value, so each id names one kind of event.
        /// </summary>
        public const int MARKER_REACTION_START = 0;
        public const int MARKER_MEASURING = 1;
        public const int MARKER_SIGNAL_CORRECT = 2;
        public const int MARKER_AMPOULE_REMOVED = 3;

        #region Page Condition support

        /// <summary>
        /// Identifiers handed to the two page conditions registered in the static constructor, one
        /// per condition.
        /// </summary>
        private static class AmpoulePageConditionIds
        {
            public static readonly GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemId MeasuringPosition =
                new GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemId("{0A5EBF6B-245E-4b09-BF59-79C2C44C5801}");

            public static readonly GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemId EquilibrationPosition =
                new GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemId("{531119FF-3DC3-448b-9BC7-AF4164A61A61}");
        }

        // Static constructor for registering the available page conditions
        static AmpouleWizard()
        {
            // Register conditions with their corresponding pages
            GaltaVan.LabAssistant.Experiments.RunSequences.WizardPageConditionFactory.RegisterPageCondition(new GaltaVan.LabAssistant.Experiments.RunSequences.PageConditionInfo(
                typeof(AmpouleWizard),
                new GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemDescription("Equilibration position reached",
                                        "Waits until the samples are in equilibration position.",
                                        GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.AmpouleWizard.AmpoulePageConditionIds.EquilibrationPosition),
                GaltaVan.LabAssistant.Experiments.RunSequences.PageConditionKind.Reached,
                new int[] { AmpouleWizard.PAGE_WAIT_FOR_EQUILIBRATION },
                "equilibration position",
                false));

            // The measuring-position condition is attached to the wait-for-signal-correct page,
            // while the equilibration condition above is attached to the wait-for-equilibration
            // page. Both are Reached-kind conditions.
            GaltaVan.LabAssistant.Experiments.RunSequences.WizardPageConditionFactory.RegisterPageCondition(new GaltaVan.LabAssistant.Experiments.RunSequences.PageConditionInfo(
                typeof(AmpouleWizard),
                new GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemDescription("Measuring position reached",
                                        "Waits until the samples are in measuring position.",
                                        GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.AmpouleWizard.AmpoulePageConditionIds.MeasuringPosition),
                GaltaVan.LabAssistant.Experiments.RunSequences.PageConditionKind.Reached,
                new int[] { AmpouleWizard.PAGE_WAIT_FOR_SIGNAL_CORRECT },
                "measuring position",
                false));
        }

        #endregion

        /// <summary>
        /// The flags passed to the base enable, among others, the initial and final baseline pages
        /// and several channels, which GetNextPage relies on when it routes to the base baseline
        /// pages.
        /// </summary>
        public AmpouleWizard()
            : base(CalorimetricWizardFeatures.InitialBaseline |
                    CalorimetricWizardFeatures.FinalBaseline |
                    CalorimetricWizardFeatures.MultiChannel |
                    CalorimetricWizardFeatures.ReadLockThermostat |
                    CalorimetricWizardFeatures.IncludeInterestingCalorimeterSignals |
                    CalorimetricWizardFeatures.IncludeNormalizedSignal |
                    CalorimetricWizardFeatures.IncludeHeatSignal |
                    CalorimetricWizardFeatures.TemperatureRangeWatchdog)
        {
        }

        /// <summary>
        /// The collection is looked up by the key "solidSample" on every access rather than cached.
        /// </summary>
        protected override GaltaVan.LabAssistant.Experiments.InfoCollection SampleInfoCollection
        {
            get { return GaltaVan.LabAssistant.Experiments.InfoCollectionManager.GetInfoCollection("solidSample"); }
        }

        /// <summary>
        /// The wizard's own page ids run from 105 to 119, and PAGE_FIRST shares 105 with
        /// PAGE_WELCOME, so a fresh wizard starts on the welcome page. GetNextPage, AllowPrevious
        /// and CanSkipPage switch on these ids and on the base-page aliases below, so any two that
        /// share a value in one switch would be rejected by the compiler as duplicate case labels.
        /// </summary>
        protected const int PAGE_FIRST = 105;
        public const int PAGE_WELCOME = 105;
        public const int PAGE_INITIAL_BASELINE_SELECT_MULTI = 111;
        public const int PAGE_LOWER_INTO_EQULIBRATION = 112;
        public const int PAGE_WAIT_FOR_EQUILIBRATION = 113;
        public const int PAGE_LOWER_INTO_MEASURING = 114;
        public const int PAGE_WAIT_FOR_SIGNAL_CORRECT = 115;
        public const int PAGE_EXPERIMENT = 116;
        public const int PAGE_FINAL_BASELINE_SELECT = 117;
        public const int PAGE_ADJUST_TIMES = 118;
        public const int PAGE_MAIN_DURATION_SELECT = 119;

        /// <summary>
        /// The pages of the base wizards that the ampoule experiment passes through, by the step
        /// that each is to it: the calorimeters, their sample information, the additional devices
        /// (accessories), the thermostat, the critical temperature range, the about-to-start page
        /// (leaving it transfers the experiment), the initial baseline, the removal of the sample
        /// before the final baseline, the reduction of huge histories and the last page.
        /// </summary>
        public const int PAGE_DEVICES_SELECT_MULTI = PAGE_CALORIMETER_DEVICE;
        public const int PAGE_CALORIMETER_SELECT = PAGE_EXPERIMENT_INFO;
        public const int PAGE_ACCESSORY_SELECT = PAGE_ADDITIONAL_DEVICE;
        public const int PAGE_THERMOSTAT_SELECT = ID_THERMOSTAT_DEVICE;
        public const int PAGE_CRITICAL_TEMPERATURE_RANGE_SELECT = PAGE_DEFINE_CRITICAL_TEMPERATURE_RANGE;
        public const int PAGE_CHESSBOARD_SUMMARY = PAGE_ABOUT_TO_START;
        public const int PAGE_CHESSBOARD_SUMMARY_FINAL_BASELINE = PAGE_INITIAL_BASELINE;
        public const int PAGE_SAMPLE_REMOVE = PAGE_REMOVE_SAMPLE;
        public const int PAGE_EXPORTING = PAGE_HUGEHISTORY_REDUCTION;
        public const int PAGE_SAVING = PAGE_PERFORM_HUGEHISTORY_REDUCTION;
        public const int PAGE_ASK_RESULTS = PAGE_DONE;
        protected const int PAGE_LAST = 205;

        /// <summary>
        /// Reads WizardSettings on every access. The result is true only when "measurementType"
        /// exists, holds a valid integer and that integer equals
        /// MeasurementTypeExt.ReferenceCorrection; a missing or invalid entry gives false. The
        /// baseline source, the signal table layout, the plots and the signal processor all branch
        /// on it.
        /// </summary>
        private bool IsMeasurementTypeReferenceCorrection
        {
            get
            {
                DataSet ds = WizardSettings;
                if (!ds.exists("measurementType"))
                {
                    return false;
                }
                GaltaVan.Util.IntEx value = ds.GetIntEx("measurementType");
                if (!value.Valid || value.Value != (int)MeasurementTypeExt.ReferenceCorrection)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Reference correction always forces a non-differential measurement; any other type keeps
        /// whatever the base returns, including null.
        /// </summary>
        protected override bool? EnforceNonDifferentialMeasurement
        {
            get
            {
                if (IsMeasurementTypeReferenceCorrection)
                {
                    return true;
                }
                else
                {
                    return base.EnforceNonDifferentialMeasurement;
                }
            }
        }

        /// <summary>
        /// Adds a line-scatter plot of the column key against the "time" column, with
        /// CalSignalsName passed as the last argument. defaultPlot marks whether the plot is a
        /// default one.
        /// </summary>
        static void AddSignalPlot(TableValue table, string key, string localizedName, bool defaultPlot)
        {
            DataSets.PredefinedValuePlot.addLineScatter(table, key, localizedName, "time", key, defaultPlot, CalSignalsName);
        }

        /// <summary>
        /// Uses the table's own localized name for the column as the plot's display name.
        /// </summary>
        static void AddSignalPlot(TableValue table, string key, bool defaultPlot)
        {
            AddSignalPlot(table, key, table.getLocalizedName(key), defaultPlot);
        }

        /// <summary>
        /// True only if every calorimeter's interface implements
        /// IDefineNonDifferentialMeasurementInterface and lists both a "rawSignal" and a "rawB"
        /// history. With no calorimeters the loop never runs and the result is true. Any exception
        /// thrown while querying the devices gives false.
        /// </summary>
        private bool HasSignalsNeededForReferenceCorrection
        {
            get
            {
                try
                {
                    for (int calIx = 0; calIx < getNumCalorimeters(); ++calIx)
                    {
                        GaltaVan.LabAssistant.Devices.DeviceInterface calInterface = getCalorimeterAccessor(calIx).getInterface();
                        if (!(calInterface is GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters.IDefineNonDifferentialMeasurementInterface))
                        {
                            return false;
                        }
                        string[] histories = calInterface.getHistories();
                        bool hasSignal = false;
                        bool hasB = false;
                        for (int historyIx = 0; historyIx < histories.Length; ++historyIx)
                        {
                            // The flags accumulate over the whole list, so order does not matter.
                            // For example ["rawB", "x", "rawSignal"] ends with both set.
                            hasSignal = hasSignal || histories[historyIx] == "rawSignal";
                            hasB = hasB || histories[historyIx] == "rawB";
                        }
                        if (!hasSignal || !hasB)
                        {
                            return false;
                        }
                    }
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }


        /// <summary>
        /// Under reference correction the baseline is taken from the raw differential column of the
        /// extracted signal table instead of the base's source column.
        /// </summary>
        protected override string KeyBaselineSource
        {
            get
            {
                if (IsMeasurementTypeReferenceCorrection)
                {
                    return GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.ReferenceSignalProcessorManager.KeyColumnRawDifferential;
                }
                else
                {
                    return base.KeyBaselineSource;
                }
            }
        }

        /// <summary>
        /// Set in CreateRunSequenceSet under the name "main". The PAGE_EXPERIMENT arrival starts a
        /// sequence by that same name through SequenceExecutorSet, so the two strings must stay
        /// equal.
        /// </summary>
        private GaltaVan.LabAssistant.Experiments.RunSequences.ExperimentRunSequence m_mainRunSequence;

        /// <summary>
        /// Keeps every sequence the base creates and appends the "main" section sequence to the
        /// same set.
        /// </summary>
        protected internal override GaltaVan.LabAssistant.Devices.RunSequences.RunSequenceSet CreateRunSequenceSet()
        {
            GaltaVan.LabAssistant.Devices.RunSequences.RunSequenceSet runSequenceSet = base.CreateRunSequenceSet();

            this.m_mainRunSequence = new GaltaVan.LabAssistant.Experiments.RunSequences.ExperimentRunSequence(Experiment, "main", "Main section");
            runSequenceSet.AddSequence(this.m_mainRunSequence);

            return runSequenceSet;
        }

        /// <summary>
        /// Under reference correction the "signal" history is built from two device histories.
        /// "rawSignal" becomes the raw differential column and "rawSignalSideB" the raw reference
        /// column. OnExperimentInitialised later fetches this history again by the name "signal".
        /// </summary>
        protected override TableValue CreateDefaultSignalTable(GaltaVan.LabAssistant.Experiments.IDeviceInterfaceDataAccessor accessor)
        {
            if (IsMeasurementTypeReferenceCorrection)
            {
                TableValue hist = (TableValue)accessor.AddExtractedMergedHistory("signal", GaltaVan.LabAssistant.Core.LabAssistantResources.GetDefaultString("signal"),
                    new GaltaVan.LabAssistant.Experiments.ColumnExtractionSpecifier[]{
                        new GaltaVan.LabAssistant.Experiments.ColumnExtractionSpecifier("rawSignal", GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.ReferenceSignalProcessorManager.KeyColumnRawDifferential),
                        new GaltaVan.LabAssistant.Experiments.ColumnExtractionSpecifier("rawSignalSideB", GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.ReferenceSignalProcessorManager.KeyColumnRawReference)},
                    null, false, false);
                return hist;
            }
            else
            {
                return base.CreateDefaultSignalTable(accessor);
            }
        }

        /// <summary>
        /// Vector of marker event DataSets. It is created in initWizard and searched by every
        /// marker helper under a read lock, so those helpers need initWizard to have run first.
        /// </summary>
        VectorValue timeMarkers;

        /// <summary>
        /// Does nothing unless the type is reference correction. The first call creates the manager
        /// on the given table with the current markers and a fixed block length. Later calls only
        /// hand it the current marker vector and ignore the table passed in. This lets
        /// InitSignalTable and OnExperimentInitialised both call it without creating a second
        /// manager.
        /// </summary>
        private void UpdateSignalProcessor(TableValue signalTable)
        {
          if (!IsMeasurementTypeReferenceCorrection)
          {
            return;
          }

          double maxBlockLength = 1e-8;

          if (m_signalProcessorManager == null)
          {
            m_signalProcessorManager = new GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.ReferenceSignalProcessorManager(signalTable, timeMarkers, maxBlockLength);
          }
          else
          {
            m_signalProcessorManager.TimeMarkers = timeMarkers;
          }
        }

        /// <summary>
        /// The processor is set up before the base initialises the table. Under reference
        /// correction the default "heatFlow" plot is then replaced by three plots: the corrected
        /// column shown by default, the raw differential labelled "Raw heat flow", and the raw
        /// reference column.
        /// </summary>
        protected override void InitSignalTable(GaltaVan.LabAssistant.Experiments.ExperimentInfo expInfo, GaltaVan.LabAssistant.Devices.DeviceInterface calInterface, TableValue signalTable)
        {
          UpdateSignalProcessor(signalTable);

            base.InitSignalTable(expInfo, calInterface, signalTable);

            if (IsMeasurementTypeReferenceCorrection)
            {
                DataSets.PredefinedValuePlot.RemovePlot(signalTable, "heatFlow");
                AddSignalPlot(signalTable, GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.ReferenceSignalProcessorManager.KeyColumnCorrected, true);
                AddSignalPlot(signalTable, GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.ReferenceSignalProcessorManager.KeyColumnRawDifferential, "Raw heat flow", false);
                AddSignalPlot(signalTable, GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.ReferenceSignalProcessorManager.KeyColumnRawReference, false);
            }
        }

        /// <summary>
        /// After the base setup this adds the settings entries the pages read, with
        /// "doNotOpenResults" and "sampleLowered" defaulting to false. It also creates the marker
        /// vector. A DataSetException is passed to Unexpected.exception instead of propagating,
        /// which can leave timeMarkers unset.
        /// </summary>
        protected override void initWizard()
        {
            base.initWizard();

            DataSet ds = WizardSettings;

            try
            {
                DataSets.DataSetUtil.addFloatValue(ds, "durationMain");
                DataSets.DataSetUtil.addBooleanValue(ds, "doNotOpenResults", false);
                DataSets.DataSetUtil.addBooleanValue(ds, "sampleLowered", false);

                DataSets.DataSetUtil.addBooleanValue(ds, "nonDifferentialMeasurement");

              // The marker vector is registered as an experiment data series, and its info carries
              // ExtractedSignalTimeOriginValue under "timeOrigin". AddReactionStartIfMissing later
              // sets the experiment's time origin to the reaction start.
              timeMarkers =  (VectorValue)Experiment.AddDataSeriesValue("timeMarkers", new VectorValue("EventVector"), Core.LabAssistantResources.GetDefaultString("timeMarkers"));
              timeMarkers.createInfo().replaceValue(ExtractedSignalTimeOriginValue, "timeOrigin");

            }
            catch (DataSetException ex)
            {
                GaltaVan.Util.Unexpected.exception(ex);
            }
        }

        /// <summary>
        /// The start page reported through FirstPage. It stays at the welcome page unless DoResume
        /// replaces it.
        /// </summary>
        private int firstPage = PAGE_FIRST;

        /// <summary>
        /// Offers exactly one resume option. IsResumeOptionAvailable decides whether it can be
        /// used.
        /// </summary>
        public override Experiments.ExperimentResumeOption[] GetResumeOptions()
        {
            return new Experiments.ExperimentResumeOption[] { new Experiments.ExperimentResumeOption("Continue experiment", true) };
        }

        /// <summary>
        /// With an option, this continues a saved run. The page comes from "currentPage" as written
        /// by CreateResumeData. startOfEquilibration and startOfMeasuring come from the
        /// reaction-start and measuring marker times, and signalCorrect from whether a
        /// signal-correct marker exists. Missing markers leave the fields at 0.0 and false. Without
        /// an option, the start page is chosen from the settings: initial baseline wait first,
        /// otherwise the signal wait if the sample was already lowered, otherwise lowering into
        /// equilibration.
        /// </summary>
        protected override void DoResume(Experiments.ExperimentResumeOption restartOption)
        {
            if (restartOption != null)
            {
                try
                {
                    DataSet wizardSettings = (DataSet)SuppliedResumeData;
                    firstPage = wizardSettings.getRawInteger("currentPage");

  DataSet reactionStartMarker = getTimeMarker(AmpouleWizard.MARKER_REACTION_START);
  if (reactionStartMarker != null)
  {
    startOfEquilibration = reactionStartMarker.getRawTime("time");
  }
  DataSet measuringMarker = getTimeMarker(AmpouleWizard.MARKER_MEASURING);
  if (measuringMarker != null)
  {
    startOfMeasuring = measuringMarker.getRawTime("time");
  }
  signalCorrect = this.hasTimeMarker(AmpouleWizard.MARKER_SIGNAL_CORRECT);
                }
                catch (DataSetException ex)
                {
                    GaltaVan.Util.Unexpected.exception(ex);
                }

// Placed after the catch, so the pending state is restored even when reading the resume data
// threw.
Experiment.RestorePendingResumeExperimentState();
            }
            else
            {
                bool wantInitialBaseline = WizardSettings.getRawBoolean("initialBaseline.wantBaseline");
                if (wantInitialBaseline)
                {
                    this.firstPage = PAGE_INITIAL_BASELINE_WAIT;
                }
                else
                {
                    if (WizardSettings.getRawBoolean("sampleLowered"))
                    {
                        this.firstPage = PAGE_WAIT_FOR_SIGNAL_CORRECT;
                    }
                    else
                    {
                        // Unlike the summary page in GetNextPage, this branch always goes to the
                        // equilibration lowering page and does not consult PageLower.
                        this.firstPage = PAGE_LOWER_INTO_EQULIBRATION;
                    }
                }

  Experiment.GoStateInitialised();
            }
        }

        /// <summary>
        /// The single resume option can be used only once the device interfaces have been
        /// recreated.
        /// </summary>
        public override bool IsResumeOptionAvailable(Experiments.ExperimentResumeOption restartOption)
        {
            return this.IsDeviceInterfacesRecreated;
        }

        /// <summary>
        /// Only the current page is saved. The timing state is rebuilt from the time markers in
        /// DoResume, so the markers must be persisted with the experiment for a resume to keep its
        /// timings.
        /// </summary>
        protected internal override GaltaVan.DataSets.Value CreateResumeData()
        {
            DataSet resumeData = new DataSet();
            resumeData.setInteger("currentPage", CurrentPage);
            return resumeData;
        }

        public bool canShow()
        {
            return true;
        }

        protected internal override void OnDeviceInterfaceAdded(Experiment.DeviceInterfaceEntry entry)
        {
            base.OnDeviceInterfaceAdded(entry);
        }

        protected internal override void OnDeviceInterfaceRemoved(Experiment.DeviceInterfaceEntry entry)
        {
            base.OnDeviceInterfaceRemoved(entry);
            // A removed calorimeter's sample entry, keyed by the device identifier, is dropped
            // only while the experiment is not running; during a run the entry is kept.
            if (entry.GroupKey == CalorimeterGroup && ExperimentState != ExperimentState.Running)
            {
                Experiments.ExperimentInfo info = this.ExperimentInfo;
                if (info!=null)
                {
                  info.RemoveSample("sample", entry.DeviceInterface.getIdentifier());
                }
            }
        }

        protected internal override void OnDeviceInterfacesRecreated()
        {
            base.OnDeviceInterfacesRecreated();
        }

        /// <summary>
        /// Under reference correction this fetches the "signal" history through the accessor
        /// returned by getCalorimeterAccessor() and passes its table to UpdateSignalProcessor. If
        /// the manager already exists, that call only refreshes its markers.
        /// </summary>
        protected override void OnExperimentInitialised()
        {
            base.OnExperimentInitialised();

            if (this.IsMeasurementTypeReferenceCorrection)
            {
              Experiments.IDeviceInterfaceDataAccessor accessor = this.getCalorimeterAccessor();
              Devices.ExtractedHistory hist = accessor.GetExtractedHistory("signal");
              TableValue signalTable = (TableValue)(hist.HistoryValue);

              UpdateSignalProcessor(signalTable);
            }

        }

        /// <summary>
        /// ReferenceCorrection is an extended value cast into MeasurementType. The base never
        /// receives it; it receives HeatFlow instead, and every other type is passed through
        /// unchanged.
        /// </summary>
        protected override void SetMeasurementType(GaltaVan.LabAssistant.Devices.MeasurementType measurementType)
        {
            if (measurementType == (GaltaVan.LabAssistant.Devices.MeasurementType)MeasurementTypeExt.ReferenceCorrection)
            {
                measurementType = GaltaVan.LabAssistant.Devices.MeasurementType.HeatFlow;
            }
            base.SetMeasurementType(measurementType);
        }

        /// <summary>
        /// 15 × 60 = 900, in the units of AbsTime.GetDoubleAbsoluteTime against which it is
        /// compared.
        /// </summary>
        private double getEquilibrationDuration()
        {
            return (15.0 * 60.0);
        }

        /// <summary>
        /// 45 × 60 = 2700, in the same units as the equilibration duration.
        /// </summary>
        private double getSignalCorrectWaitDuration()
        {
            return (45.0 * 60.0);
        }

        /// <summary>
        /// Not clamped, so it goes negative once the wait is over; OnTimer treats any value ≤ 0 as
        /// elapsed. Example: start 1000 and now 1950 gives 1000 + 900 − 1950 = −50.
        /// </summary>
        public double getEquilibrationTimeLeft()
        {
            return startOfEquilibration + getEquilibrationDuration() - GaltaVan.Util.AbsTime.GetDoubleAbsoluteTime();
        }

        /// <summary>
        /// Clamped at 0, and 0 immediately once signalCorrect is set. Example: startOfMeasuring 500
        /// and now 2000 gives max(0, 500 + 2700 − 2000) = 1200.
        /// </summary>
        public double getSignalCorrectTimeLeft()
        {
            if (!signalCorrect)
                return System.Math.Max(0.0, startOfMeasuring + getSignalCorrectWaitDuration() - GaltaVan.Util.AbsTime.GetDoubleAbsoluteTime());
            else
                return 0.0;
        }

        /// <summary>
        /// Undefined when either the duration or startOfMain is invalid, otherwise clamped at 0.
        /// startOfMain is set on the experiment page from the signal-correct marker time, so the
        /// main countdown runs from that marker.
        /// </summary>
        public GaltaVan.Util.DoubleEx GetMainTimeLeft(GaltaVan.Util.DoubleEx mainDuration)
        {
            if (!mainDuration.Valid || !startOfMain.Valid)
                return GaltaVan.Util.DoubleEx.Undefined;

            return System.Math.Max(0.0, startOfMain.ToDouble() + mainDuration.Value - GaltaVan.Util.AbsTime.GetDoubleAbsoluteTime());
        }

        public GaltaVan.Util.DoubleEx GetMainTimeLeft()
        {
            // "durationMain" is added in initWizard without a value. Until it is set, the result
            // is Undefined and OnTimer never ends the main phase by itself.
            GaltaVan.Util.DoubleEx mainDuration = this.WizardSettings.GetFloat("durationMain");
            return this.GetMainTimeLeft(mainDuration);
        }

        public VectorValue getTimeMarkers()
        {
            return timeMarkers;
        }

        /// <summary>
        /// Scans linearly under a read lock and returns the first marker whose "markerId" matches,
        /// or null if none does. The lock is released in the finally block even on the early
        /// return. Exceptions from reading a marker propagate to the caller, unlike in
        /// hasTimeMarker.
        /// </summary>
        public static DataSet getTimeMarker(VectorValue timeMarkers, int id)
        {
            AcquiredLock markersLock = timeMarkers.Lock(LockType.READ);

            try
            {
                for (int i = 0; i < timeMarkers.Count; i++)
                {
                    DataSet timeMarker = (DataSet)timeMarkers[i];
                    if (timeMarker.getRawInteger("markerId") == id)
                        return timeMarker;
                }
            }
            finally
            {
                if (markersLock != null) markersLock.Dispose();
            }

            return null;
        }

        /// <summary>
        /// Returns Undefined when the marker is missing, when its "time" value is not a TimeValue,
        /// or when that time is invalid. It holds a read lock on the vector while hasTimeMarker and
        /// getTimeMarker take their own read locks.
        /// </summary>
        public GaltaVan.Util.AbsTime GetTimeMarkerTime(int id)
        {
            AcquiredLock markersLock = timeMarkers.Lock(LockType.READ);
            try
            {
                if (this.hasTimeMarker(id))
                {
                    DataSet timeMarker = getTimeMarker(id);
                    TimeValue timeValue = timeMarker.getValueWeak("time") as TimeValue;
                    if (timeValue != null)
                    {
                        GaltaVan.Util.DoubleEx time = timeValue.Get();
                        if (time.Valid)
                        {
                            return GaltaVan.Util.AbsTime.FromDouble(timeValue.Get().Value);
                        }
                    }
                }
            }
            finally
            {
                if (markersLock != null) markersLock.Dispose();
            }
            return GaltaVan.Util.AbsTime.Undefined;
        }

        public DataSet getTimeMarker(int id)
        {
            return getTimeMarker(timeMarkers, id);
        }

        /// <summary>
        /// Same scan as getTimeMarker but returns only whether a match exists. A DataSetException
        /// is reported and the method then returns false.
        /// </summary>
        public static bool hasTimeMarker(VectorValue timeMarkers, int id)
        {
            AcquiredLock vecLock = timeMarkers.Lock(LockType.READ);
            try
            {
                for (int i = 0; i < timeMarkers.Count; i++)
                {
                    DataSet timeMarker = (DataSet)timeMarkers[i];
                    if (timeMarker.getRawInteger("markerId") == id)
                        return true;
                }
            }
            catch (DataSetException ex)
            {
                GaltaVan.Util.Unexpected.exception(ex);
            }
            finally
            {
                if (vecLock != null) vecLock.Dispose();
            }

            return false;
        }

        public bool hasTimeMarker(int id)
        {
            return hasTimeMarker(timeMarkers, id);
        }

        protected override int FirstPage
        {
            get
            {
                return firstPage;
            }
        }

        /// <summary>
        /// Always true while customizing. Otherwise it is true only when at least one calorimeter
        /// interface implements IEquilibrateInterface, so with no calorimeters it is false.
        /// </summary>
        bool ShouldEquilibrate
        {
            get
            {
                if (!IsCustomizing)
                {
                    GaltaVan.LabAssistant.Experiments.IDeviceInterfaceDataAccessor[] accessors = this.getCalorimeterAccessors();
                    bool hasEquilibratingCalorimeter = false;
                    for (int accessorIx = 0; accessorIx < accessors.Length; ++accessorIx)
                    {
                        GaltaVan.LabAssistant.Experiments.IDeviceInterfaceDataAccessor accessor = accessors[accessorIx];
                        GaltaVan.LabAssistant.Devices.DeviceInterface calInterface = accessor.getInterface();
                        if (calInterface is GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters.IEquilibrateInterface)
                        {
                            hasEquilibratingCalorimeter = true;
                            break;
                        }
                    }

                    if (!hasEquilibratingCalorimeter)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Picks which lowering page follows the summary pages. Without an equilibrating
        /// calorimeter the equilibration stage is skipped entirely.
        /// </summary>
        int PageLower
        {
            get
            {
                if (ShouldEquilibrate)
                {
                    return PAGE_LOWER_INTO_EQULIBRATION;
                }
                return PAGE_LOWER_INTO_MEASURING;
            }
        }


        /// <summary>
        /// Returns the id of the page after CurrentPage, or -1 for no next page. A full
        /// non-customizing run goes welcome, devices, calorimeter, accessory, thermostat, initial
        /// baseline choice, main duration, optional critical range, summary, initial baseline wait
        /// and base initial baseline page. It then lowers and waits, runs the experiment and
        /// finishes with the final baseline choice, sample removal, final baseline wait, final
        /// baseline, time adjustment and results.
        /// </summary>
        protected override int GetNextPage()
        {
            switch (CurrentPage)
            {
                case PAGE_WELCOME:
                    return PAGE_DEVICES_SELECT_MULTI;

                case PAGE_DEVICES_SELECT_MULTI:
                    // With no calorimeter selected and no customizing, -1 blocks advancing past
                    // the devices page.
                    if (!this.isCalorimeterSelected() && !this.IsCustomizing)
                    {
                        return -1;
                    }
                    return PAGE_CALORIMETER_SELECT;

                case PAGE_CALORIMETER_SELECT:
                    return PAGE_ACCESSORY_SELECT;

                case PAGE_ACCESSORY_SELECT:
                    return PAGE_THERMOSTAT_SELECT;

                case PAGE_THERMOSTAT_SELECT:
                    return PAGE_INITIAL_BASELINE_SELECT_MULTI;

                case PAGE_INITIAL_BASELINE_SELECT_MULTI:
                    try
                    {
                        return PAGE_MAIN_DURATION_SELECT;
                    }
                    catch (DataSetException ex)
                    {
                        GaltaVan.Util.Unexpected.exception(ex);
                    }
                    break;

                // Customizing skips the summary and the whole measurement, going straight to the
                // final baseline choice so every settings page can be visited.
                case PAGE_MAIN_DURATION_SELECT:
                    if (this.CanApplyCriticalTemperatureRange && this.WantCriticalTemperatureRange)
                    {
                        return PAGE_CRITICAL_TEMPERATURE_RANGE_SELECT;
                    }
                    else if (this.IsCustomizing)
                    {
                        return PAGE_FINAL_BASELINE_SELECT;
                    }
                    else
                    {
                        return PAGE_CHESSBOARD_SUMMARY;
                    }

                case PAGE_CRITICAL_TEMPERATURE_RANGE_SELECT:
                    if (this.IsCustomizing)
                    {
                        return PAGE_FINAL_BASELINE_SELECT;
                    }
                    else
                    {
                        return PAGE_CHESSBOARD_SUMMARY;
                    }

                case PAGE_CHESSBOARD_SUMMARY:
                    // The initial baseline is recorded before any lowering. A sample already
                    // marked as lowered skips both lowering pages and goes straight to waiting for
                    // the signal.
                    bool wantInitialBaseline = WizardSettings.getRawBoolean("initialBaseline.wantBaseline");
                    if (wantInitialBaseline)
                    {
                        return PAGE_INITIAL_BASELINE_WAIT;
                    }

                    if (WizardSettings.getRawBoolean("sampleLowered"))
                    {
                        return PAGE_WAIT_FOR_SIGNAL_CORRECT;
                    }

                    return PageLower;

                case PAGE_FINAL_BASELINE_SELECT:
                    try
                    {
                        if (this.IsCustomizing)
                        {
                            return PAGE_ASK_RESULTS;
                        }
                        else
                        {
                            bool doBaseline = WizardSettings.getRawBoolean("finalBaseline.wantBaseline");
                            // Without a final baseline the sample-removal and final baseline pages
                            // are skipped and the wizard goes straight to adjusting times.
                            return doBaseline ? PAGE_SAMPLE_REMOVE : PAGE_ADJUST_TIMES;
                        }
                    }
                    catch (DataSetException ex)
                    {
                        GaltaVan.Util.Unexpected.exception(ex);
                    }
                    break;

                case PAGE_SAMPLE_REMOVE:
                    return PAGE_FINAL_BASELINE_WAIT;

                case PAGE_INITIAL_BASELINE_WAIT:
                    if (this.IsCustomizing)
                    {
                        return PAGE_FINAL_BASELINE_SELECT;
                    }
                    else
                    {
                        return PAGE_CHESSBOARD_SUMMARY_FINAL_BASELINE;
                    }

                case PAGE_FINAL_BASELINE_WAIT:
                    if (this.IsCustomizing)
                    {
                        return PAGE_ASK_RESULTS;
                    }
                    else
                    {
                        return PAGE_FINAL_BASELINE;
                    }

                case PAGE_CHESSBOARD_SUMMARY_FINAL_BASELINE:
                    return PageLower;

                case PAGE_FINAL_BASELINE:
                    return PAGE_ADJUST_TIMES;

                case PAGE_LOWER_INTO_EQULIBRATION:
                    return PAGE_WAIT_FOR_EQUILIBRATION;

                case PAGE_WAIT_FOR_EQUILIBRATION:
                    // equilibrationTimeElapsed is set only by OnTimer when the equilibration wait
                    // runs out, and that path leads to lowering into the measuring position. Any
                    // other advance from this page goes directly to the signal wait.
                    if (equilibrationTimeElapsed)
                    {
                        return PAGE_LOWER_INTO_MEASURING;
                    }
                    else
                    {
                        return PAGE_WAIT_FOR_SIGNAL_CORRECT;
                    }

                case PAGE_LOWER_INTO_MEASURING:
                    return PAGE_WAIT_FOR_SIGNAL_CORRECT;

                case PAGE_WAIT_FOR_SIGNAL_CORRECT:
                    return PAGE_EXPERIMENT;

                case PAGE_EXPERIMENT:
                    return PAGE_FINAL_BASELINE_SELECT;

                case PAGE_ADJUST_TIMES:
                    if (Experiment.HasHugeHistories || IsCustomizing)
                    {
                        return PAGE_EXPORTING;
                    }
                    else
                    {
                        return PAGE_ASK_RESULTS;
                    }

                case PAGE_EXPORTING:
                    return PAGE_SAVING;

                case PAGE_SAVING:
                    // Stays on the saving page, returning -1, until the reduction has finished.
                    if (ReductionFinished)
                    {
                        return PAGE_ASK_RESULTS;
                    }
                    break;

                default:
                    return -1;
            }
            return -1;
        }

        /// <summary>
        /// Back navigation is allowed on the setup pages only. Once the sample is being handled or
        /// measured there is no way back, and the results and final baseline choice pages allow it
        /// only while customizing.
        /// </summary>
        protected override bool AllowPrevious
        {
            get
            {
                try
                {
                    switch (CurrentPage)
                    {
                        case PAGE_DEVICES_SELECT_MULTI:
                        case PAGE_CALORIMETER_SELECT:
                        case PAGE_THERMOSTAT_SELECT:
                        case PAGE_ACCESSORY_SELECT:
                        case PAGE_CHESSBOARD_SUMMARY:
                        case PAGE_INITIAL_BASELINE_SELECT_MULTI:
                        case PAGE_FINAL_BASELINE_WAIT:
                        case PAGE_SAMPLE_REMOVE:
                        case PAGE_MAIN_DURATION_SELECT:
                        case PAGE_CRITICAL_TEMPERATURE_RANGE_SELECT:
                        case PAGE_EXPORTING:
                            return true;

                        case PAGE_ASK_RESULTS:
                        case PAGE_FINAL_BASELINE_SELECT:
                            return IsCustomizing;

                        case PAGE_INITIAL_BASELINE_WAIT:
                        case PAGE_CHESSBOARD_SUMMARY_FINAL_BASELINE:
                        case PAGE_FINAL_BASELINE:
                        case PAGE_LOWER_INTO_EQULIBRATION:
                        case PAGE_WAIT_FOR_EQUILIBRATION:
                        case PAGE_LOWER_INTO_MEASURING:
                        case PAGE_WAIT_FOR_SIGNAL_CORRECT:
                        case PAGE_EXPERIMENT:
                        case PAGE_WELCOME:
                        case PAGE_ADJUST_TIMES:
                            return false;

                        case PAGE_SAVING:
                        default:
                            return false;
                    }
                }
                catch (DataSetException ex)
                {
                    GaltaVan.Util.Unexpected.exception(ex);
                }
                return false;
            }
        }

        /// <summary>
        /// The results document opens unless "doNotOpenResults" is set; it defaults to false in
        /// initWizard. A DataSetException is reported and no document is created.
        /// </summary>
        public override void Finish()
        {
            try
            {
                Experiment.CreateResultsDocument(!WizardSettings.getRawBoolean("doNotOpenResults"));
            }
            catch (DataSetException ex)
            {
                GaltaVan.Util.Unexpected.exception(ex);
            }
        }

        /// <summary>
        /// The results page is the single last page, matching CanFinish below.
        /// </summary>
        public override bool IsLastPage
        {
            get
            {
                return CurrentPage == AmpouleWizard.PAGE_ASK_RESULTS;
            }
        }

        public override bool IsFirstPage
        {
            get
            {
                return CurrentPage == AmpouleWizard.PAGE_WELCOME;
            }
        }

        protected override bool CanFinish
        {
            get
            {
                return CurrentPage == AmpouleWizard.PAGE_ASK_RESULTS;
            }
        }

        /// <summary>
        /// The devices page may be skipped only when isDeviceInterfaceSelected(4) holds. The listed
        /// setup pages may always be skipped, the saving page never, and every other page follows
        /// the base rule.
        /// </summary>
        public override bool CanSkipPage
        {
            get
            {
                switch (CurrentPage)
                {
                    case PAGE_DEVICES_SELECT_MULTI:
                        return this.isDeviceInterfaceSelected(4);

                    case PAGE_WELCOME:
                    case PAGE_EXPORTING:
                    case 10:
                    case PAGE_ACCESSORY_SELECT:
                    case PAGE_THERMOSTAT_SELECT:
                    case PAGE_CRITICAL_TEMPERATURE_RANGE_SELECT:
                    case PAGE_INITIAL_BASELINE_SELECT_MULTI:
                    case PAGE_FINAL_BASELINE_SELECT:
                    case PAGE_ADJUST_TIMES:
                    case PAGE_MAIN_DURATION_SELECT:
                        return true;

                    case PAGE_SAVING:
                        return false;
                }
                return base.CanSkipPage;
            }
        }

        /// <summary>
        /// Adds without taking the vector's lock itself.
        /// </summary>
        private void addTimeMarker(DataSet marker)
        {
            timeMarkers.Add(marker);
        }

        /// <summary>
        /// Runs at most once per wizard because of the signalCorrect flag. Under a read lock on the
        /// sections it opens a MAIN section only when there are no sections yet or the last one is
        /// not MAIN, and only then records the signal-correct marker. If the last section is
        /// already MAIN, no marker is added but the flag is still set.
        /// </summary>
        private void markSignalCorrect()
        {
            if (signalCorrect)
                return;

            DataSets.TableSectionsValue sections = getSections();

            AcquiredLock secLock = sections.Lock(LockType.READ);
            try
            {
                // Mark signal correct as a section break, ie as multiple tableValues and a new section in the info histories
                int numSections = sections.getNumSections();
                if (numSections <= 0 || sections.Get(numSections - 1).getType() != GaltaVan.LabAssistant.DataSets.SectionType.MAIN)
                {
                    double time = GaltaVan.Util.AbsTime.GetDoubleAbsoluteTime();
                    sections.addSection(new GaltaVan.LabAssistant.DataSets.TableSection(GaltaVan.LabAssistant.DataSets.SectionType.MAIN, Core.LabAssistantResources.GetDefaultString("main"), time));

                    DataSet marker = GaltaVan.LabAssistant.DataSets.DataSetUtil.createEvent(time, Core.LabAssistantResources.GetDefaultString("signalCorrect"));
                    marker.setInteger("markerId", MARKER_SIGNAL_CORRECT);
                    addTimeMarker(marker);
                }
            }
            finally
            {
                secLock.Unlock();
            }

            signalCorrect = true;
        }

        /// <summary>
        /// Records the reaction start only once. It sets startOfEquilibration, makes that time the
        /// origin of extracted signal times and autosaves. When the marker already exists,
        /// startOfEquilibration keeps the value from DoResume or from the earlier call.
        /// </summary>
        void AddReactionStartIfMissing()
        {
            if (!this.hasTimeMarker(MARKER_REACTION_START))
            {
                this.startOfEquilibration = GaltaVan.Util.AbsTime.GetDoubleAbsoluteTime();
                DataSet marker = GaltaVan.LabAssistant.DataSets.DataSetUtil.createEvent(startOfEquilibration, Core.LabAssistantResources.GetDefaultString("reactionStart"));
                marker.setInteger("markerId", MARKER_REACTION_START);
                addTimeMarker(marker);

                Experiment.ExtractedSignalsTimeOrigin = new GaltaVan.Util.DoubleEx(startOfEquilibration);

                Experiment.Autosave(false);
            }

        }

        /// <summary>
        /// Each timed page starts the timer whose ticks OnTimer handles for that page. The arrivals
        /// also record their time markers and start the experiment and the main sequence. Every
        /// case except the ones written out here defers to the base.
        /// </summary>
        protected override void OnPageReached(bool forward, bool firstTime)
        {
            switch (CurrentPage)
            {
                case PAGE_LOWER_INTO_EQULIBRATION:
                    StartTimer(1000, false);
                    break;

                case PAGE_WAIT_FOR_EQUILIBRATION:
                    // Lowering into equilibration counts as the reaction start, so the
                    // equilibration countdown runs from this marker.
                    AddReactionStartIfMissing();
                    StartTimer(1000, false);
                    break;

                // On a resume the markers found in the vector decide what is recorded again. The
                // reaction start is added first, so when the sample was already lowered the inner
                // branch finds that marker and adds nothing, and startOfMeasuring is taken from
                // the reaction start time.
                case PAGE_WAIT_FOR_SIGNAL_CORRECT:
                    // The experiment is started here if it is not running yet, so that data is
                    // acquired while waiting for the signal to settle.
                    AddReactionStartIfMissing();
                    if ((this.ExperimentState != ExperimentState.Running))
                    {
                        this.Experiment.StartExperiment();
                    }
                    if (this.WizardSettings.getRawBoolean("sampleLowered"))
                    {
                        startOfMeasuring = startOfEquilibration;
                        if (!hasTimeMarker(MARKER_REACTION_START))
                        {
                            startOfMeasuring = GaltaVan.Util.AbsTime.GetDoubleAbsoluteTime();
                            DataSet marker = GaltaVan.LabAssistant.DataSets.DataSetUtil.createEvent(startOfMeasuring, Core.LabAssistantResources.GetDefaultString("reactionStart"));
                            marker.setInteger("markerId", MARKER_REACTION_START);
                            addTimeMarker(marker);
                            this.Experiment.Autosave(false);
                        }
                    }
                    else
                    {
                        // The measuring marker is recorded only once. On a resume, DoResume has
                        // already loaded startOfMeasuring from it, so the 2700 wait continues from
                        // the original time.
                        if (!hasTimeMarker(MARKER_MEASURING))
                        {
                            startOfMeasuring = GaltaVan.Util.AbsTime.GetDoubleAbsoluteTime();
                            DataSet marker = GaltaVan.LabAssistant.DataSets.DataSetUtil.createEvent(startOfMeasuring, Core.LabAssistantResources.GetDefaultString("measuringPosition"));
                            marker.setInteger("markerId", MARKER_MEASURING);
                            addTimeMarker(marker);
                            this.Experiment.Autosave(false);
                        }
                    }
                    StartTimer(1000, false);
                    break;

                // On a resume no new signal-correct marker is made, and startOfMain comes from the
                // stored one. If no such marker exists, startOfMain is Undefined and the main
                // phase ends only by a manual Next. Autosave runs every 300 while on this page and
                // is set back to 0 when leaving it.
                case PAGE_EXPERIMENT:
                    if ((this.ExperimentState != ExperimentState.Running))
                    {
                        this.Experiment.StartExperiment();
                    }
                    if (!this.IsResuming && !hasTimeMarker(MARKER_SIGNAL_CORRECT))
                    {
                        markSignalCorrect();
                        this.Experiment.Autosave(false);
                    }
                    startOfMain = GetTimeMarkerTime(MARKER_SIGNAL_CORRECT);
                    this.Experiment.AutosaveInterval = 300;
                    if (this.SequenceExecutorSet != null)
                    {
                        this.SequenceExecutorSet.StartSequence("main", true);
                    }
                    StartTimer(1000, false);
                    break;

                case PAGE_INITIAL_BASELINE_SELECT_MULTI:
                    break;

                // A new ampoule-removed marker is added on every arrival at this page, so the
                // vector can hold several; getTimeMarker returns the first.
                case PAGE_FINAL_BASELINE_SELECT:
                    {
                        DataSet marker = GaltaVan.LabAssistant.DataSets.DataSetUtil.createEvent(GaltaVan.Util.AbsTime.GetDoubleAbsoluteTime(), Core.LabAssistantResources.GetDefaultString("ampouleRemoved"));
                        marker.setInteger("markerId", MARKER_AMPOULE_REMOVED);
                        addTimeMarker(marker);
                        base.OnPageReached(forward, firstTime);
                    }
                    break;

                // Arriving here ends the experiment unless customizing. This is the page where the
                // measurement stops.
                case PAGE_ADJUST_TIMES:
                    if (!this.IsCustomizing)
                    {
                        this.EndExperiment(false);
                    }
                    break;

                default:
                    base.OnPageReached(forward, firstTime);
                    break;
            }
        }

        /// <summary>
        /// The cases written out here handle leaving their page themselves; base.OnLeavingPage runs
        /// only for the other pages. Leaving the summary forward transfers the experiment, while
        /// going back does not.
        /// </summary>
        protected override void OnLeavingPage(bool forward, bool initiatedByController)
        {
            switch (CurrentPage)
            {
                case PAGE_WAIT_FOR_SIGNAL_CORRECT:
                    StopTimer();
                    break;

                case PAGE_EXPERIMENT:
                    // make sure last section of the tableValue histories ends when the experiment ends
                    double endTime = GaltaVan.Util.AbsTime.GetDoubleAbsoluteTime();
                    DataSets.TableSectionsValue sections = getSections();

                    int numSections = sections.getNumSections();
                    // Closes the last section only when it is a MAIN section, which is the one
                    // markSignalCorrect opens.
                    if (numSections > 0 && sections.Get(numSections - 1).getType() == GaltaVan.LabAssistant.DataSets.SectionType.MAIN)
                    {
                        sections.setLastSectionEnd(endTime);
                    }

                    Experiment.AutosaveInterval = 0;
                    break;

                case PAGE_CHESSBOARD_SUMMARY:
                    if (forward)
                    {
                        TransferExperiment();
                    }
                    break;


                default:
                    base.OnLeavingPage(forward, initiatedByController);
                    break;
            }
        }

        /// <summary>
        /// Drives the automatic advances. The two equilibration-stage pages inhibit the watchdog on
        /// each tick. The equilibration and signal waits call Next when their remaining time
        /// reaches 0. The experiment page calls Next only for a valid remaining time ≤ 0, so it
        /// never advances while the main duration is unset.
        /// </summary>
        protected override void OnTimer()
        {
            int page = this.CurrentPage;

            switch (page)
            {
                case PAGE_LOWER_INTO_EQULIBRATION:
                    this.InhibitWatchdog();
                    break;

                case PAGE_WAIT_FOR_EQUILIBRATION:
                    this.InhibitWatchdog();
                    if (getEquilibrationTimeLeft() <= 0.0)
                    {
                        // The flag is set before Next so that GetNextPage routes to the
                        // measuring-position lowering page instead of skipping it.
                        equilibrationTimeElapsed = true;
                        Next();
                    }
                    break;

                case PAGE_WAIT_FOR_SIGNAL_CORRECT:
                    if (getSignalCorrectTimeLeft() <= 0.0)
                    {
                        Next();
                    }
                    break;

                case PAGE_EXPERIMENT:
                    GaltaVan.Util.DoubleEx timeLeft = this.GetMainTimeLeft();
                    if (timeLeft.Valid && timeLeft.Value <= 0.0)
                    {
                        Next();
                    }
                    break;

                default:
                    base.OnTimer();
                    break;
            }
        }

        protected internal override void OnExperimentStarted()
        {
            base.OnExperimentStarted();
        }

        /// <summary>
        /// Absolute times as returned by AbsTime.GetDoubleAbsoluteTime. They start at 0.0 and are
        /// filled by the page arrivals or, on a resume, from the markers.
        /// </summary>
        double startOfEquilibration = 0.0;
        double startOfMeasuring = 0.0;
        bool signalCorrect = false;
        bool equilibrationTimeElapsed = false;
        GaltaVan.Util.AbsTime startOfMain;

        /// <summary>
        /// Stops the timer and then writes a polynomial baseline definition into the info of every
        /// calorimeter signal table before the base handling runs. The section indices are
        /// collected once under a read lock, and each table is then locked for writing while its
        /// definition is added.
        /// </summary>
        protected internal override void OnExperimentEnded(bool forcedEnd)
        {
            this.StopTimer();

            DataSets.TableSectionsValue sectionsValue = this.getSections();
            if (sectionsValue != null)
            {
                // Adjust the histories to which data was added.
                int[] sectionsIxs = null;
                // Despite its name, this array collects the indices of the BASELINE sections, and
                // sectionsIxs lists every section index.
                int[] mainSectionIxs = null;

                {
                    AcquiredLock sectionLock = sectionsValue.Lock(LockType.READ);
                    try
                    {
                        int numSections = sectionsValue.getNumSections();
                        List<int> mainSections = new List<int>();

                        sectionsIxs = new int[numSections];
                        for (int elemIx = 0; elemIx < numSections; ++elemIx)
                        {
                            if (sectionsValue.Get(elemIx).getType() == GaltaVan.LabAssistant.DataSets.SectionType.BASELINE)
                            {
                                mainSections.Add(elemIx);
                            }

                            sectionsIxs[elemIx] = elemIx;
                        }

                        mainSectionIxs = new int[mainSections.Count];
                        mainSections.CopyTo(mainSectionIxs);
                    }
                    finally
                    {
                        if (sectionLock != null) sectionLock.Dispose();
                    }
                }

                for (int ix = 0; ix < this.getNumCalorimeters(); ++ix)
                {
                    TableValue table = this.getCalorimeterSignalTable(ix);
                    if (table != null)
                    {
                        AcquiredLock tableLock = table.lockNonRecursive(LockType.WRITE);
                        try
                        {
                            GaltaVan.LabAssistant.Results.PolynomialBaselineDefinition def = new GaltaVan.LabAssistant.Results.PolynomialBaselineDefinition();
                            // The baseline segment is linear when more than one baseline section
                            // exists, otherwise constant. Example: sections [BASELINE, MAIN,
                            // BASELINE] give baseline indices [0, 2] over all indices [0, 1, 2],
                            // so the degree is 1; with a single baseline section the degree is 0.
                            def.addPolynomSegment(mainSectionIxs.Length > 1 ? 1 : 0, mainSectionIxs, sectionsIxs);

                            DataSet info = table.createInfo();
                            info.addValue(def, "baselineDefinition");
                        }
                        finally
                        {
                            if (tableLock != null) tableLock.Dispose();
                        }
                    }
                }
            }
            base.OnExperimentEnded(forcedEnd);
        }


        /// <summary>
        /// The type name reported for this experiment's info.
        /// </summary>
        protected override string ExperimentInfoType
        {
            get { return "AmpouleExperimentInfo"; }
        }

        /// <summary>
        /// Created lazily by UpdateSignalProcessor, and only under reference correction; otherwise
        /// it stays null.
        /// </summary>
        private GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.ReferenceSignalProcessorManager m_signalProcessorManager;

    }
}
