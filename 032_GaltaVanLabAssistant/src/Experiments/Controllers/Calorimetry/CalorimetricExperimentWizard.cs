/*
 * Runs the calorimeter side of an experiment wizard. It registers a calorimeter device group and a
 * thermostat device group, and tracks each calorimeter entry the experiment adds or removes
 * together with that entry's signal table. It also drives the signal-calibration and baseline
 * pages. The device add, init, deinit and remove callbacks keep calEntries, signalTables, the
 * shared sections and the thermostat fields in step, and set calorimetersHasChanged so that
 * OnDeviceInterfacesChanged raises one CalorimetersChanged event per batch. Page callbacks create
 * a BaselineHelper on each baseline page, OnTimer polls it, and Next() advances when its
 * conditions are met; leaving the initial baseline can turn the baseline average into a device
 * offset, which DefineOffsetListener then subtracts from data already recorded. The feature flags
 * given to the constructor choose which settings, columns, plots and thermostat checks apply.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;

using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.Diagnostics;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.RunSequences;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Analysis;
using StdMath = GaltaVan.Util.StdMath;


namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry
{
  /// <summary>
  /// An abstract base class for all calorimetric experiment wizard implementations. Provides general behavior
  /// that applies to all calorimetric experiment wizards, such as baseline measurement.
  /// </summary>
  public abstract class CalorimetricExperimentWizard : ExperimentWizard
  {
    /// <summary>
    /// A wizard can have either a single experiment results file, where all
    /// calorimeters/sample tubes are added, or so that each calorimeter/sample tub has it own
    /// experiment results file.
    /// </summary>
    protected enum ResultsDestination
    {
      /// <summary>
      /// Separate is the only value for which UseSeparateResultsFiles returns true; the wizard's
      /// field starts as Single.
      /// </summary>
      Separate,
      Single,
      Unknown
    }

    /// <summary>
    /// Each member is a distinct bit, so a subclass passes any combination joined with | and the
    /// code tests each with &amp; against wizardFeatures; for example InitialBaseline |
    /// FinalBaseline is 3 and makes initWizard add both baseline settings groups.
    /// </summary>
    [Flags]
    protected enum CalorimetricWizardFeatures
    {
      /// <summary>
      /// InitialBaseline makes initWizard add the "initialBaseline" settings and the
      /// useBlAverageAsOffset flag; FinalBaseline adds the "finalBaseline" settings.
      /// </summary>
      InitialBaseline = 1,
      FinalBaseline = 2,
      /// <summary>
      /// MultiChannel lets the calorimeter group hold several interfaces, and it affects the
      /// group's display name, AddSample's description and whether samples are grouped.
      /// </summary>
      MultiChannel = 4,
      /// <summary>
      /// ReadLockThermostat and RequireThermostat both make OnDeviceInterfaceSetAddStarted look up
      /// the calorimeters' thermostat and add it read-locked; only RequireThermostat makes a
      /// missing thermostat an error.
      /// </summary>
      ReadLockThermostat = 16,
      /// <summary>
      /// With this flag the constructor passes null histories, so InitDeviceInterface asks each
      /// device for its interesting histories instead of using an empty list.
      /// </summary>
      IncludeInterestingCalorimeterSignals = 32,
      /// <summary>
      /// Without IncludeDefaultSignal the "signal" history is excluded, and InitDeviceInterface
      /// creates its own table through CreateDefaultSignalTable; IncludeNormalizedSignal adds the
      /// mass-normalized columns and plots in InitSignalTable.
      /// </summary>
      IncludeDefaultSignal = 64, IncludeNormalizedSignal = 128,
      /// <summary>
      /// IncludeHeatSignal adds the "heat" column (only when the experiment has a "timeMarkers"
      /// vector) and the heat plots.
      /// </summary>
      IncludeHeatSignal = 256,
      RequireThermostat = 512,
      /// <summary>
      /// TemperatureRangeWatchdog adds the temperatureWatchdogSettings group that
      /// ApplyCriticalTemperatureRange reads when the experiment starts.
      /// </summary>
      TemperatureRangeWatchdog = 1024
    }


    private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(CalorimetricExperimentWizard));
    protected const string ThermostatGroup = "thermostat";
    protected const string CalorimeterGroup = "calorimeter";
    /// <summary>
    /// PAGE_FIRST has the same value, 4, as PAGE_CALORIMETER_DEVICE; the page constants are the
    /// cases that OnPageReached, OnLeavingPage and OnTimer switch on.
    /// </summary>
    protected const int PAGE_FIRST = 4;
    public const int PAGE_CALORIMETER_DEVICE = 4;
    public const int PAGE_SIGNAL_CALIBRATION = 5;
    public const int PAGE_INITIAL_BASELINE_WAIT = 6;
    public const int PAGE_INITIAL_BASELINE = 7;
    public const int PAGE_FINAL_BASELINE_WAIT = 8;
    public const int PAGE_FINAL_BASELINE = 9;
    public const int PAGE_DECIDE_ON_RESULTS = 10;
    public const int PAGE_DONE = 11;
    public const int PAGE_EXPERIMENT_INFO = 12;

    public const int PAGE_DEFINE_NORMALIZED_SIGNAL = 14;
    public const int PAGE_REMOVE_SAMPLE = 16;
    public const int PAGE_DEFINE_CRITICAL_TEMPERATURE_RANGE = 17;


    //Eventhandling
    private EventDispatcher<CalorimetersChangedEventArgs> calorimetersChanged
      = new EventDispatcher<CalorimetersChangedEventArgs>();
    /// <summary>
    /// After each batch of device changes that touches calorimeters, subscribers get the sorted
    /// calorimeter entries and their signal tables in matching order.
    /// </summary>
    public EventHandlerCollection<CalorimetersChangedEventArgs> CalorimetersChanged
    {
      get { return calorimetersChanged.Collection; }
    }


    //general things
    private BaselineHelper baselineHelper;
    /// <summary>
    /// Created once in the constructor; it merges the signal-condition settings of all
    /// calorimeters, and it is sponsored only while the experiment is added.
    /// </summary>
    private CommonSignalConditionsProvider commonDeviceSignalConditionsProvider;
    private CalorimetricExperimentWizard.CalorimetricWizardFeatures wizardFeatures;
    private ResultsDestination experimentResultsDestination = ResultsDestination.Single;

    //Calorimeter and signalTable
    private List<Experiment.DeviceInterfaceEntry> calEntries = new List<Experiment.DeviceInterfaceEntry>();
    private bool calEntriesSorted = false;
    /// <summary>
    /// An entry without a table here is not an error: GetSignalTable then falls back to the
    /// accessor's extracted "signal" history.
    /// </summary>
    private Dictionary<Experiment.DeviceInterfaceEntry, TableValue> signalTables = new Dictionary<Experiment.DeviceInterfaceEntry, TableValue>();
    /// <summary>
    /// All calorimeter signal tables share this one sections object: the first table supplies it
    /// and later tables are given it, so a baseline section added once marks every calorimeter.
    /// </summary>
    private TableSectionsValue sections = null;
    /// <summary>
    /// Set by every add, init, deinit and remove of a calorimeter entry, and consumed and cleared
    /// in OnDeviceInterfacesChanged.
    /// </summary>
    private bool calorimetersHasChanged = false;

    /// <summary>
    /// The thermostat group is registered under this id rather than a page number; InhibitWatchdog
    /// looks up its accessor through it.
    /// </summary>
    protected const int ID_THERMOSTAT_DEVICE = 103;
    protected const int PAGE_LAST = 104;
    //Thermostat
    private IDeviceInterfaceDataAccessor thermostatAccessor;
    private DeviceInterface thermostatInterface;

    /// <summary>
    /// Holds the thermostat's critical-range override while the experiment runs;
    /// DiscardCriticalTemperatureRange disposes it and sets it back to null.
    /// </summary>
    private PersistentHandle hCriticalRange;

    /// <summary>
    /// Runs once per type and registers two page conditions for both baseline pages: "Baseline
    /// started" fires on entering PAGE_INITIAL_BASELINE or PAGE_FINAL_BASELINE, and "Baseline
    /// ended" fires on leaving them.
    /// </summary>
    static CalorimetricExperimentWizard()
    {
      WizardPageConditionFactory.RegisterPageCondition(
        new PageConditionInfo(
          typeof(CalorimetricExperimentWizard),
          new GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemDescription(
            "Baseline started",
            "Waits for baseline to be started.",
            StdPageConditionIds.BaselineStart),
          PageConditionKind.Enter,
          new int[] { PAGE_INITIAL_BASELINE, PAGE_FINAL_BASELINE },
          "baseline",
          true));
      WizardPageConditionFactory.RegisterPageCondition(
        new PageConditionInfo(
          typeof(CalorimetricExperimentWizard),
          new GaltaVan.LabAssistant.Devices.RunSequences.SequenceItemDescription(
            "Baseline ended",
            "Waits for baseline to be ended.",
            StdPageConditionIds.BaselineEnd),
          PageConditionKind.Leave,
          new int[] { PAGE_INITIAL_BASELINE, PAGE_FINAL_BASELINE },
          "baseline",
          true));

    }

    /// <summary>
    /// Every plot that InitSignalTable adds is placed under this shared plot group name.
    /// </summary>
    protected static readonly string CalSignalsName = LabAssistantResources.GetDefaultString("calorimeterSignals");

    /// <summary>
    /// Turns the feature flags into the two device group definitions and keeps the flags for every
    /// later feature check.
    /// </summary>
    protected CalorimetricExperimentWizard(CalorimetricWizardFeatures features)
    {
      wizardFeatures = features;
      // An empty array means the group lists no histories of its own; null, chosen by
      // IncludeInterestingCalorimeterSignals, makes InitDeviceInterface use the device's
      // interesting histories.
      string[] calorimeterHistories = new string[0];
      if ((features & CalorimetricWizardFeatures.IncludeInterestingCalorimeterSignals) != 0) {
        calorimeterHistories = null;
      }
      // When IncludeDefaultSignal is absent, "signal" is excluded, so the device's own signal
      // history is not used and a default table is extracted instead.
      string[] exludedCalorimeterHistories = new string[0];
      if ((features & CalorimetricWizardFeatures.IncludeDefaultSignal) == 0) {
        exludedCalorimeterHistories = new string[] { "signal" };
      }
      // The calorimeter group sits on page PAGE_CALORIMETER_DEVICE, takes several interfaces only
      // when MultiChannel is set, and locks them read-write.
      this.InternalAddDeviceInterfaceGroup(new DeviceInterfaceGroup(PAGE_CALORIMETER_DEVICE, CalorimeterGroup,
        CalorimeterGroup, MultiChannel ? "Calorimeters" : "Calorimeter", null, calorimeterHistories,
        exludedCalorimeterHistories,
        MultiChannel, DeviceInterfaceLockType.ReadWrite,
        false, 1));
      // The thermostat group takes a single interface, has no history lists and is identified by
      // ID_THERMOSTAT_DEVICE.
      this.InternalAddDeviceInterfaceGroup(new DeviceInterfaceGroup(ID_THERMOSTAT_DEVICE, ThermostatGroup,
        ThermostatGroup, "Thermostat", null, null, null,
        false,
        DeviceInterfaceLockType.ReadWrite, false, 1));

      // The provider reads calEntries through its owner reference, so it reflects whatever
      // calorimeters are current when it is asked.
      commonDeviceSignalConditionsProvider = new CommonSignalConditionsProvider(this);

      if ((features & CalorimetricWizardFeatures.MultiChannel) == 0) {
        experimentResultsDestination = CalorimetricExperimentWizard.ResultsDestination.Single;
      }
    }

    /// <summary>
    /// The base handling runs first, then the signal-conditions provider gains a sponsor for as
    /// long as the experiment holds this wizard; OnExperimentRemoved undoes this.
    /// </summary>
    protected internal override void OnExperimentAdded()
    {
      base.OnExperimentAdded();
      ServerSponsoredMbrObject.AddSponsorTo(commonDeviceSignalConditionsProvider);
    }

    protected internal override void OnExperimentRemoved()
    {
      base.OnExperimentRemoved();
      ServerSponsoredMbrObject.RemoveSponsorFrom(commonDeviceSignalConditionsProvider);
    }

    /// <summary>
    /// Initalizes the given signal table for the calorimeter that is a part of
    /// the given experiment.
    /// </summary>
    /// <param name="expInfo">The experiment that the calorimeter belongs to.</param>
    /// <param name="calInterface">The interface for the calorimeter.</param>
    /// <param name="signalTable">The signal table that should be initialized.</param>
    protected virtual void InitSignalTable(ExperimentInfo expInfo, DeviceInterface calInterface, TableValue signalTable)
    {
      // The write lock is held for the whole setup so that readers never see only some of the
      // columns and plots; finally releases it even when an exception other than DataSetException
      // escapes.
      AcquiredLock l = signalTable.lockNonRecursive(LockType.WRITE);
      try
      {
        try
        {
          // This reads the sample data set that AddSample created under the key "sample" for this
          // calorimeter's identifier.
          DataSet sampleSet = expInfo.GetSample("sample", calInterface.getIdentifier());
          DataSet normalizedData = null;
          if ((wizardFeatures & CalorimetricExperimentWizard.CalorimetricWizardFeatures.IncludeNormalizedSignal) != 0) {
            // calculate normalized data
            // get the active mass...
            string massKey = InfoCollectionManager.getActiveValueKey(sampleSet, "mass");
            if (massKey != null) {
              normalizedData = AmpouleNormalizedDoubleColumn.createNormalizeData(sampleSet, massKey);
            }
          }

          // The heat column is added only when the experiment has a "timeMarkers" series that is a
          // VectorValue; the column is computed from "heatFlow" and those markers and reports its
          // own type and unit.
          if ((wizardFeatures & CalorimetricWizardFeatures.IncludeHeatSignal) != 0 &&
              Experiment.HasDataSeriesValue("timeMarkers")) {
            //Add heat
            VectorValue timeMarkers = Experiment.GetDataSeriesValue("timeMarkers") as VectorValue;
            if (timeMarkers != null) {
              AmpouleIntegralDoubleColumn heatColumn = new AmpouleIntegralDoubleColumn(signalTable,
                                                                                       "heatFlow", timeMarkers);

              signalTable.addFunctionalDoubleColumn("heat", LabAssistantResources.GetDefaultString("heat"),
                                                    heatColumn, heatColumn.getColumnType(), heatColumn.getColumnUnit());
            }
          }

          // Normalized heat flow is added in W/g; normalized heat in J/g is added only with
          // IncludeHeatSignal, because it is derived from the "heat" column added above.
          if (normalizedData != null) {
            AmpouleNormalizedDoubleColumn normedHeatFlowColumn = new AmpouleNormalizedDoubleColumn(signalTable, "heatFlow", normalizedData);
            signalTable.addFunctionalDoubleColumn("normalizedHeatFlow",
                                                  LabAssistantResources.GetDefaultString("normalizedHeatFlow"),
                                                  normedHeatFlowColumn, LabAssistantResources.GetDefaultString("normalizedHeatFlow"), "W/g");
            if ((wizardFeatures & CalorimetricWizardFeatures.IncludeHeatSignal) != 0) {
              AmpouleNormalizedDoubleColumn normedHeatColumn = new AmpouleNormalizedDoubleColumn(signalTable, "heat", normalizedData);
              signalTable.addFunctionalDoubleColumn("normalizedHeat",
                                                    LabAssistantResources.GetDefaultString("normalizedHeat"),
                                                    normedHeatColumn, LabAssistantResources.GetDefaultString("normalizedHeat"), "J/g");
            }
          }

          // The heatFlow-versus-time plot is added whatever the flags are, and it is the only plot
          // here given true for that argument.
          PredefinedValuePlot.addLineScatter(signalTable, "heatFlow", LabAssistantResources.GetDefaultString("heatFlow"),
                                             "time", "heatFlow", true, CalSignalsName);
          if ((wizardFeatures & CalorimetricWizardFeatures.IncludeHeatSignal) != 0) {
            PredefinedValuePlot.addLineScatter(signalTable, "heat", LabAssistantResources.GetDefaultString("heat"),
                                               "time", "heat", false, CalSignalsName);
            PredefinedValuePlot.addLineScatter(signalTable, "heatFlowVsHeat", LabAssistantResources.GetDefaultString("heatFlowVsHeat"),
                                               "heat", "heatFlow", false, CalSignalsName);
          }
          if ((wizardFeatures & CalorimetricWizardFeatures.IncludeNormalizedSignal) != 0) {
            PredefinedValuePlot.addLineScatter(signalTable, "normalizedHeatFlow", LabAssistantResources.GetDefaultString("normalizedHeatFlow"),
                                               "time", "normalizedHeatFlow", false, CalSignalsName);
            if ((wizardFeatures & CalorimetricWizardFeatures.IncludeHeatSignal) != 0) {
              PredefinedValuePlot.addLineScatter(signalTable, "normalizedHeat", LabAssistantResources.GetDefaultString("normalizedHeat"),
                                                 "time", "normalizedHeat", false, CalSignalsName);
              PredefinedValuePlot.addLineScatter(signalTable, "normalizedHeatFlowVsHeat", LabAssistantResources.GetDefaultString("normalizedHeatFlowVsHeat"),
                                                 "normalizedHeat", "normalizedHeatFlow", false, CalSignalsName);
            }
          }

        }
        catch (DataSetException e)
        {
          Unexpected.exception(e);
        }
      }
      finally
      {
        l.Unlock();
      }
    }

    /// <summary>
    /// Clean up the signal table. All columns added by initSignalTable should
    /// be removed by this method. Besides this, the signal table should be left
    /// in a state, where it can be reinitialized by InitSignalTable.
    /// </summary>
    /// <param name="signalTable">The signal table that should be cleaned up.</param>
    protected virtual void CleanUpSignalTable(TableValue signalTable)
    {
      // Every column and plot name that InitSignalTable can add is removed here, whatever the
      // current flags, so a later InitSignalTable call can add them again under the same names.
      AcquiredLock l = signalTable.lockNonRecursive(LockType.WRITE);
      try
      {
        try
        {
          signalTable.removeColumn("normalizedHeatFlow");
          signalTable.removeColumn("normalizedHeat");
          signalTable.removeColumn("heat");

          PredefinedValuePlot.RemovePlot(signalTable, "heatFlow");
          PredefinedValuePlot.RemovePlot(signalTable, "heat");
          PredefinedValuePlot.RemovePlot(signalTable, "heatFlowVsHeat");
          PredefinedValuePlot.RemovePlot(signalTable, "normalizedHeatFlow");
          PredefinedValuePlot.RemovePlot(signalTable, "normalizedHeat");
          PredefinedValuePlot.RemovePlot(signalTable, "normalizedHeatFlowVsHeat");
        }
        catch (DataSetException e)
        {
          Unexpected.exception(e);
        }
      }
      finally
      {
        l.Unlock();
      }
    }

    protected override InfoCollection GeneralInfoCollection
    {
      get { return InfoCollectionManager.GetInfoCollection("simpleCalorimeterGeneral"); }
    }

    /// <summary>
    /// Null by default; a null collection makes InitDeviceInterface add no sample, and
    /// ShouldInitSignalTable then returns false.
    /// </summary>
    protected virtual InfoCollection SampleInfoCollection
    {
      get { return null; }
    }

    /// <summary>
    /// While customizing, one "&lt;default&gt;" sample is added that is not bound to a device;
    /// otherwise each calorimeter gets its own "sample" keyed by its interface.
    /// </summary>
    protected virtual DataSet AddSample(ExperimentInfo expInfo, DeviceInterface calInterface, InfoCollection sampleInfoCollection)
    {
      string sampleDescription = LabAssistantResources.GetDefaultString("sample");

      if (IsCustomizing)
      {
        return expInfo.AddSample("sample", "<default>",
                                 false, sampleDescription, sampleInfoCollection, true);
      }

      // When several calorimeters share one results file, each sample description comes from the
      // "cw_sampleWithName" resource.
      if (ExperimentResultsDestination == ResultsDestination.Single && MultiChannel)
      {
        sampleDescription = LabAssistantResources.GetDefaultString("cw_sampleWithName");
      }

      // isGroup is true only for a multi-channel wizard writing a single results file; the last
      // argument is true only when exactly one calorimeter is expected, so for 1 expected it is
      // true and for 3 it is false.
      bool isGroup = this.MultiChannel && !this.UseSeparateResultsFiles;
      DataSet sample = expInfo.AddSample("sample", calInterface,
        isGroup, sampleDescription, sampleInfoCollection, this.getNumExpectedCalorimeters() == 1);

      return sample;
    }

    protected bool ReadLockThermostat
    {
      get { return ((wizardFeatures & CalorimetricWizardFeatures.ReadLockThermostat) != 0); }
    }

    protected bool RequireThermostat
    {
      get { return ((wizardFeatures & CalorimetricWizardFeatures.RequireThermostat) != 0); }
    }

    protected void setCalorimeterCapabilities(DeviceCapabilityId[] wantedCapabilities) {
      setWantedCapabilities(CalorimeterGroup, wantedCapabilities);
    }

    /// <summary>
    /// Returns whether the wizard supports multi channed calorimeters or not.
    /// </summary>
    protected bool MultiChannel {
      get { return (wizardFeatures & CalorimetricWizardFeatures.MultiChannel) != 0; }
    }

    /// <summary>
    /// Tells wether this wizard uses a results file for each calorimeter or use a 
    /// common for all calorimeters.
    /// </summary>
    protected bool UseSeparateResultsFiles {
      get { return experimentResultsDestination == ResultsDestination.Separate; }
    }

    /// <summary>
    /// A user choice stored in "useSeparateResultsFiles" wins when it is present and not null;
    /// otherwise the current results destination decides.
    /// </summary>
    protected bool ExpectedUseSeparateResultsFiles {
      get {
        BooleanValue boolVal = WizardSettings.getValueWeak("useSeparateResultsFiles") as BooleanValue;
        if (boolVal != null && boolVal.Get() != null) {
          return boolVal.Get().booleanValue();
        } else {
          return UseSeparateResultsFiles;
        }
      }
    }

    /// <summary>
    /// Tells wether this wizard uses a single results file that contains all calorimeters or wether a
    /// wizard uses multiple results files, one for each calorimeter. This property tells what the
    /// default value of the "user selecable" value of whether to use a single or separate calorimeters 
    /// </summary>
    protected ResultsDestination ExperimentResultsDestination {
      get { return experimentResultsDestination; }
      set {

      }
    }

    protected BaselineHelper BaselineHelper {
      get { return baselineHelper; }
    }

    /// <summary>
    /// DemandView runs before the provider is returned, even though the provider object itself
    /// never changes after construction.
    /// </summary>
    public virtual ISignalConditionsProvider CommonDeviceSignalConditionsProvider {
      get {
        DemandView();
        return commonDeviceSignalConditionsProvider;
      }
    }

    /// <summary>
    /// Returns null whenever no baseline page has a helper active, such as before the first
    /// baseline wait or between baseline pages.
    /// </summary>
    public virtual ISignalConditionsDataProvider SignalConditionsData {
      get {
        lock (SyncRoot) {
          DemandView();
          return (baselineHelper != null) ? baselineHelper.SignalConditionsDataProvider : null;
        }
      }
    }

    public virtual IBaselineDataProvider BaselineDataProvider {
      get {
        DemandView();
        return (baselineHelper != null) ? baselineHelper.BaselineDataProvider : null;
      }
    }

    /// <summary>
    /// Returns null until the first calorimeter signal table has supplied the shared sections.
    /// </summary>
    public TableSectionsValue getSections() {
      DemandView();
      return sections;
    }

    /// <summary>
    /// The initial and final baseline durations both default to this value unless a subclass
    /// overrides one of them.
    /// </summary>
    protected virtual DoubleEx DefaultBaselineDuration { get { return 1800; } }

    protected virtual DoubleEx DefaultInitialBaselineDuration { get { return DefaultBaselineDuration; } }
    protected virtual DoubleEx DefaultFinalBaselineDuration { get { return DefaultBaselineDuration; } }

    /// <summary>
    /// Adds the settings that the enabled features need to WizardSettings; a DataSetException stops
    /// the remaining additions and is reported rather than thrown.
    /// </summary>
    protected override void initWizard() {
      try {
        DataSet wizSettings = WizardSettings;
        // add baseline stuff
        if ((wizardFeatures & CalorimetricWizardFeatures.InitialBaseline) != 0) {
          GaltaVan.LabAssistant.Experiments.Controllers.BaselineHelper.AddBaselineSettings(
            wizSettings, "initialBaseline", "W", DefaultInitialBaselineDuration);
          // This defaults to true and is read when PAGE_INITIAL_BASELINE is left, to decide
          // whether the baseline average becomes the calorimeters' offset.
          DataSetUtil.addBooleanValue(wizSettings, "useBlAverageAsOffset", true);
        }
        if ((wizardFeatures & CalorimetricWizardFeatures.FinalBaseline) != 0) {
          GaltaVan.LabAssistant.Experiments.Controllers.BaselineHelper.AddBaselineSettings(wizSettings,
                                                   "finalBaseline", "W", DefaultFinalBaselineDuration);
        }

        // The watchdog starts disabled, with min and max added but not given values;
        // ApplyCriticalTemperatureRange does nothing while "enabled" is false.
        if ((wizardFeatures & CalorimetricWizardFeatures.TemperatureRangeWatchdog) != 0) {
          DataSet vals = DataSetUtil.addDataSet(wizSettings, "temperatureWatchdogSettings");
          DataSetUtil.addBooleanValue(vals, "enabled", false);
          DataSetUtil.addFloatValue(vals, "min");
          DataSetUtil.addFloatValue(vals, "max");
        }
      }
      catch (DataSetException e) {
        Unexpected.exception(e);
      }
    }

    /// <summary>
    /// Creates the default signal table for the interface that is accessed
    /// through the given accessor.
    /// </summary>
    protected virtual TableValue CreateDefaultSignalTable(IDeviceInterfaceDataAccessor accessor) {
      // Extracts only the device's "signal" column into a new history named "signal";
      // InitDeviceInterface calls this when the group does not use the device's own signal
      // history.
      TableValue table = (TableValue)accessor.AddExtractedHistory("signal",
        LabAssistantResources.GetDefaultString("signal"),
        new ColumnExtractionSpecifier("signal"),
        null, AbsTime.Undefined, false, false, false);
      return table;
    }

    /// <summary>
    /// GetCalorimeterEntries sorts calEntries when needed before the tables are read, so
    /// allTables[i] belongs to allEntries[i].
    /// </summary>
    private void NotifyCalorimetersChanged() {
      Experiment.DeviceInterfaceEntry[] allEntries = GetCalorimeterEntries();
      TableValue[] allTables = getCalorimeterSignalTables();

      CalorimetersChangedEventArgs e = new CalorimetersChangedEventArgs(allEntries, allTables);
      calorimetersChanged.Invoke(this, e);
    }

    /// <summary>
    /// This runs before a set of calorimeters is added. When a thermostat is read-locked or
    /// required, every selected calorimeter must lead to the same thermostat, and that thermostat
    /// is added read-locked to the thermostat group first.
    /// </summary>
    protected override void OnDeviceInterfaceSetAddStarted(
      DeviceInterface[] devInterfaces, string groupKey) {
      if (groupKey == CalorimeterGroup) {
        if (ReadLockThermostat || RequireThermostat) {
          DeviceInterface foundTh = null;
          for (int i = 0; i < devInterfaces.Length; i++) {
            DeviceInterface calIntf = devInterfaces[i];
            // The thermostat is looked up as the calorimeter's container in the thermostat group,
            // with no capability requirements and a read lock.
            DeviceInterface th = calIntf.GetContainer(ThermostatGroup, new DeviceCapabilityId[0], DeviceInterfaceLockType.Read);
            // A missing thermostat fails when one is required; otherwise it fails only when the
            // calorimeter has a thermostat configured that could not be obtained.
            if (th == null) {
              if (RequireThermostat) {
                throw new WizardException(LabAssistantResources.GetDefaultString("cw_NoThermostat"));
              } else if (!calIntf.IsContainerConfigured(ThermostatGroup, new DeviceCapabilityId[0])) {
                throw new WizardException(LabAssistantResources.GetDefaultString("cw_NoThermostat"));
              }
            }
            // The first calorimeter's thermostat becomes the reference and each later one must be
            // the same interface; for example, two calorimeters on one bath pass, and two on
            // different baths raise cw_ThermostatsDontMatch.
            if (foundTh != null) {
              if (!foundTh.IsSameInterface(th)) {
                throw new WizardException(LabAssistantResources.GetDefaultString("cw_ThermostatsDontMatch"));
              }
            } else {
              foundTh = th;
            }
          }
          // thermostatInterface is set by OnDeviceInterfaceAdded for the thermostat group; if it
          // is still null after the add while a thermostat is required, the calorimeter add is
          // aborted.
          bool mustBeAdded = RequireThermostat;

          try {
            if (foundTh != null) {
              Experiment.AddDeviceInterface(foundTh, false, false, DeviceInterfaceLockType.Read, ThermostatGroup);
            }
            if (thermostatInterface == null && mustBeAdded) {
              throw new WizardException(LabAssistantResources.GetDefaultString("cw_FailedToAddThermostat"));
            }
          } catch (UnauthorizedAccessException) {
            throw new WizardException("Failed to add thermostat because you don't have permissions to access it.");
          }
        }
      }
    }

    /// <summary>
    /// When the calorimeter add fails, the thermostat added in OnDeviceInterfaceSetAddStarted is
    /// removed again, provided one is recorded.
    /// </summary>
    protected override void OnDeviceInterfaceSetAddFailed(DeviceInterface[] devInterfaces, string groupKey) {
      if (groupKey == CalorimeterGroup && thermostatInterface != null) {
        Experiment.RemoveDeviceInterface(thermostatAccessor);
      }
    }

    protected override void OnDeviceInterfaceSetAddDone(DeviceInterface[] devInterfaces, string groupKey) {
    }

    protected override void OnDeviceInterfaceSetRemoveStarted(DeviceInterface[] devInterfaces, string groupKey) {
    }

    /// <summary>
    /// The recorded thermostat is removed together with the calorimeters, so it does not stay in
    /// the experiment on its own.
    /// </summary>
    protected override void OnDeviceInterfaceSetRemoveDone(DeviceInterface[] devInterfaces, string groupKey) {
      if (groupKey == CalorimeterGroup && thermostatInterface != null) {
        Experiment.RemoveDeviceInterface(thermostatAccessor);
      }
    }


    /// <summary>
    /// Copies the thermostat's target temperature into "general.bathTemperature", but only outside
    /// customization, only when the thermostat can report it, and only when that key already
    /// exists.
    /// </summary>
    private void UpdateTargetTemperature(ExperimentInfo experimentInfo) {
      if (IsCustomizing == false) {
        IReadTargetTemperatureInterface readTempInterface = ThermostatInterface as IReadTargetTemperatureInterface;
        if (readTempInterface != null && experimentInfo.ExperimentInfoDataSet.exists("general.bathTemperature")) {
          experimentInfo.ExperimentInfoDataSet.setFloat(
            "general.bathTemperature",
            readTempInterface.getTargetTemperature());
        }
      }
    }

    protected bool CanApplyCriticalTemperatureRange {
      get {
        return this.ThermostatInterface is ISetCriticalTemperatureRangeInterface;
      }
    }

    protected bool WantCriticalTemperatureRange {
      get {
        return false;
      }
    }

    /// <summary>
    /// Applies the override only when the thermostat supports critical ranges, the watchdog
    /// settings exist and "enabled" is true; the range runs from "min" to "max", and its handle is
    /// kept for DiscardCriticalTemperatureRange.
    /// </summary>
    private void ApplyCriticalTemperatureRange() {
      ISetCriticalTemperatureRangeInterface intf = this.ThermostatInterface as ISetCriticalTemperatureRangeInterface;
      if (intf == null) {
        return;
      }
      DataSet vals = WizardSettings;
      if (!vals.exists("temperatureWatchdogSettings")) {
        return;
      }
      vals = vals.getDataSet("temperatureWatchdogSettings");
      bool enabled = vals.getRawBoolean("enabled");
      if (!enabled) {
        return;
      }
      DoubleEx minTemp = vals.GetFloat("min");
      DoubleEx maxTemp = vals.GetFloat("max");
      RangeEx range = new RangeEx(minTemp, maxTemp);
      hCriticalRange = intf.AddCriticalTemperatureRangeOverride(range);
    }

    /// <summary>
    /// The handle is copied to a local, disposed and cleared; with no handle this does nothing, so
    /// both the end and the discard paths can call it.
    /// </summary>
    private void DiscardCriticalTemperatureRange() {
      PersistentHandle h = this.hCriticalRange;
      if (h != null) {
        h.Dispose();
        this.hCriticalRange = null;
      }
    }

    protected override bool AllowRemove(string groupKey) {
      return base.AllowRemove(groupKey);
    }

    /// <summary>
    /// By default the table is initialized only when a sample info collection exists, because the
    /// normalized columns read data from that sample.
    /// </summary>
    protected virtual bool ShouldInitSignalTable {
      get {
        return SampleInfoCollection != null;
      }
    }

    /// <summary>
    /// Compares the strings with ordinal equality and returns false for an empty array; callers
    /// check for null before calling.
    /// </summary>
    private static bool Contains(string[] array, string val) {
      for (int i = 0; i < array.Length; i++) {
        if (string.Equals(array[i], val)) {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// For a calorimeter outside customization, this adds its sample, finds or creates its signal
    /// table, attaches the table to the shared sections and adds the columns and plots. The change
    /// flag is set even when customizing.
    /// </summary>
    protected internal override void InitDeviceInterface(Experiment.DeviceInterfaceEntry entry) {
      base.InitDeviceInterface(entry);
      string gKey = entry.GroupKey;
      IDeviceInterfaceDataAccessor accessor = entry.Accessor;
      if (gKey == CalorimeterGroup) {
        if (!IsCustomizing) {
          InfoCollection sampleInfoCollection = SampleInfoCollection;
          if (sampleInfoCollection != null) {
            AddSample(ExperimentInfo, entry.DeviceInterface, sampleInfoCollection);
          }

          DeviceInterfaceGroup wizGroup = GetDevInterfaceGroup(gKey);
          bool hasSignalHistory = false;
          if (wizGroup != null) {
            // Null histories, chosen by IncludeInterestingCalorimeterSignals, mean the device's
            // interesting histories are used instead.
            string[] histories = wizGroup.GetHistories();
            if (histories == null) {
              histories = entry.DeviceInterface.getInterestingHistories();
            }
            string[] excludedHistories = wizGroup.ExcludedHistories;
            // The signal history counts only when it is not excluded and is listed; for example,
            // without IncludeDefaultSignal the excluded list is {"signal"}, hasSignalHistory stays
            // false, and a default table is created.
            if (excludedHistories == null || !Contains(excludedHistories, "signal")) {
              if (histories != null && Contains(histories, "signal")) {
                hasSignalHistory = true;
              }
            }
          }


          TableValue signalTable = null;
          // The device's extracted "signal" table is used when one exists; if the accessor has
          // none, signalTable stays null and the table steps below are skipped.
          if (hasSignalHistory) {
            ExtractedHistory eh = accessor.GetExtractedHistory("signal");
            if (eh != null) {
              signalTable = (TableValue)eh.HistoryValue;
              signalTables[entry] = signalTable;
            }
          } else {
            // Dictionary.Add throws if the entry already has a table, so each entry is expected to
            // be initialized only once here.
            signalTable = CreateDefaultSignalTable(accessor);
            signalTables.Add(entry, signalTable);
          }



          if (signalTable != null) {
            // The first table found supplies the shared sections object, and each later table is
            // set to use that same object.
            if (sections == null) {
              sections = TableSectionsValue.getSectionsFromTable(
                signalTable, true);
            } else {
              TableSectionsValue.setTableSections(signalTable, sections);
            }
            if (ShouldInitSignalTable) {
              InitSignalTable(ExperimentInfo, entry.DeviceInterface, signalTable);
            }
          }
        }

        calorimetersHasChanged = true;
      }
    }

    /// <summary>
    /// A calorimeter is appended and the order marked stale. Only the first thermostat entry is
    /// recorded, and any thermostat add refreshes the bath temperature once experiment info exists.
    /// </summary>
    protected internal override void OnDeviceInterfaceAdded(Experiment.DeviceInterfaceEntry entry) {
      base.OnDeviceInterfaceAdded(entry);
      string gKey = entry.GroupKey;
      IDeviceInterfaceDataAccessor accessor = entry.Accessor;
      if (gKey == CalorimeterGroup) {
        calEntries.Add(entry);
        calEntriesSorted = false;
        calorimetersHasChanged = true;
      } else if (gKey == ThermostatGroup) {
        if (thermostatInterface == null) {
          thermostatAccessor = entry.Accessor;
          thermostatInterface = entry.DeviceInterface;
        }
        if (ExperimentInfo != null) {
          UpdateTargetTemperature(ExperimentInfo);
        }
      }
    }

    /// <summary>
    /// Falls back to the accessor's extracted "signal" history for entries without a recorded
    /// table, and returns null if there is none.
    /// </summary>
    private TableValue GetSignalTable(Experiment.DeviceInterfaceEntry entry) {
      if (!signalTables.ContainsKey(entry)) {
        ExtractedHistory eh = entry.Accessor.GetExtractedHistory("signal");
        return (eh != null) ? (TableValue)eh.HistoryValue : null;
      } else {
        return signalTables[entry];
      }
    }

    /// <summary>
    /// Finds the entry by reference and returns its index in calEntries, or null when it is not
    /// there.
    /// </summary>
    private int? FindCalorimeterEntry(Experiment.DeviceInterfaceEntry entry) {
      for (int i = 0; i < calEntries.Count; i++) {
        if (calEntries[i] == entry) {
          return i;
        }
      }
      return null;
    }

    /// <summary>
    /// While the experiment has not ended, the entry's columns and plots and its sample are
    /// removed; after it has ended, recorded data and samples stay, and only the table mapping is
    /// dropped.
    /// </summary>
    protected internal override void DeInitDeviceInterface(Experiment.DeviceInterfaceEntry entry) {
      base.DeInitDeviceInterface(entry);
      string gKey = entry.GroupKey;
      IDeviceInterfaceDataAccessor accessor = entry.Accessor;

      if (gKey == CalorimeterGroup) {
        if (FindCalorimeterEntry(entry).HasValue) {
          if (ExperimentState != ExperimentState.Ended) {
            CleanUpSignalTable(GetSignalTable(entry));
          }
          signalTables.Remove(entry);
        }

        if (ExperimentState != ExperimentState.Ended) {
          string calIndentifer = entry.DeviceInterface.getIdentifier();
          ExperimentInfo.RemoveSample("sample", calIndentifer);
        }
        calorimetersHasChanged = true;
      }
    }

    protected internal override void OnDeviceInterfaceRemoved(Experiment.DeviceInterfaceEntry entry) {
      base.OnDeviceInterfaceRemoved(entry);
      string gKey = entry.GroupKey;
      IDeviceInterfaceDataAccessor accessor = entry.Accessor;

      // Clearing both thermostat fields makes OnDeviceInterfaceAdded record the next thermostat
      // entry that is added.
      if (gKey == ThermostatGroup) {
        thermostatAccessor = null;
        thermostatInterface = null;
      } else if (gKey == CalorimeterGroup) {
        int? i = FindCalorimeterEntry(entry);
        if (i.HasValue) {
          calEntries.RemoveAt(i.Value);
          calEntriesSorted = false;
        }
        calorimetersHasChanged = true;
      }
    }

    /// <summary>
    /// Sends at most one notification per batch of changes, and clears the flag whether or not a
    /// notification was sent.
    /// </summary>
    protected internal override void OnDeviceInterfacesChanged() {
      base.OnDeviceInterfacesChanged();
      if (calorimetersHasChanged) {
        NotifyCalorimetersChanged();
      }
      calorimetersHasChanged = false;
    }

    /// <summary>
    /// Rebuilds all in-memory state from the experiment's entries. The thermostat is restored only
    /// when exactly one thermostat entry exists, and tables come only from existing "signal"
    /// histories. Sections are taken from the first such table, using false for that argument
    /// instead of the true used in InitDeviceInterface.
    /// </summary>
    protected internal override void OnDeviceInterfacesRecreated() {
      base.OnDeviceInterfacesRecreated();

      // reinitialize our lists of calorimeters.
      calEntries = new List<Experiment.DeviceInterfaceEntry>(Experiment.GetDeviceInterfaceEntries(CalorimeterGroup));
      // reinitialize reference to thermostat...
      Experiment.DeviceInterfaceEntry[] thEntries = Experiment.GetDeviceInterfaceEntries(ThermostatGroup);
      if (thEntries.Length == 1) {
        thermostatAccessor = thEntries[0].Accessor;
        thermostatInterface = thEntries[0].DeviceInterface;
      }
      // reset the list of dataTables..
      signalTables.Clear();
      for (int i = 0; i < calEntries.Count; i++) {
        Experiment.DeviceInterfaceEntry calEntry = calEntries[i];
        ExtractedHistory eh = calEntry.Accessor.GetExtractedHistory("signal");
        if (eh != null) {
          TableValue signalTable = (TableValue)eh.HistoryValue;
          signalTables.Add(calEntry, signalTable);
          if (sections == null) {
            sections = TableSectionsValue.getSectionsFromTable(signalTable, false);
          }
        }
      }
      SortCalEntries();
    }

    /// <summary>
    /// Orders calEntries by each entry's position in the experiment's full entry list; entries not
    /// found there sort after every entry that is found.
    /// </summary>
    private void SortCalEntries() {
      Experiment.DeviceInterfaceEntry[] allCalEntries = Experiment.GetDeviceInterfaceEntries();
      Experiment.DeviceInterfaceEntry[] arr = calEntries.ToArray();
      TableValue[] tvals = getCalorimeterSignalTables();
      System.Array.Sort(arr, tvals, new CalEntryComparer(allCalEntries));
      calEntries = new List<Experiment.DeviceInterfaceEntry>(arr);
      calEntriesSorted = true;
    }

    /// <summary>
    /// Sorting and copying happen under SyncRoot, and the caller gets a copy that later changes do
    /// not affect.
    /// </summary>
    public Experiment.DeviceInterfaceEntry[] GetCalorimeterEntries() {
      Experiment.DeviceInterfaceEntry[] arr;
      lock (SyncRoot) {
        if (!calEntriesSorted) {
          SortCalEntries();
        }
        arr = calEntries.ToArray();
      }
      return arr;
    }

    // both methods below added for convenience and for consistency with getCalorimeterSignalTable
    public IDeviceInterfaceDataAccessor getCalorimeterAccessor() {
      if (calEntries.Count == 0 && IsResuming) {
        // return the wanted interface... its the first selectd if there is sevaral...
        return getAccessor(PAGE_CALORIMETER_DEVICE);
      } else if (calEntries.Count == 1) {
        return calEntries[0].Accessor;
      } else {
        return null;
      }
    }

    /// <summary>
    /// Accessors come back in the current calEntries order, which may not have been re-sorted since
    /// the last add.
    /// </summary>
    public IDeviceInterfaceDataAccessor[] getCalorimeterAccessors() {
      IDeviceInterfaceDataAccessor[] arr = new IDeviceInterfaceDataAccessor[calEntries.Count];
      for (int i = 0; i < calEntries.Count; i++) {
        arr[i] = calEntries[i].Accessor;
      }
      return arr;
    }

    public GaltaVan.LabAssistant.Devices.DeviceInterface ThermostatInterface {
      get { return this.thermostatInterface; }
    }

    public IDeviceInterfaceDataAccessor ThermostatAccessor {
      get { return thermostatAccessor; }
    }

    public bool isCalorimeterSelected() {
      return isDeviceInterfaceSelected(PAGE_CALORIMETER_DEVICE);
    }

    public int getNumExpectedCalorimeters() {
      return getNumExpectedInterfaces(PAGE_CALORIMETER_DEVICE);
    }

    public int getNumCalorimeters() {
      return calEntries.Count;
    }

    public IDeviceInterfaceDataAccessor getCalorimeterAccessor(int index) {
      return calEntries[index].Accessor;
    }

    /// <summary>
    /// Returns a table only when exactly one table is recorded, and takes it from the first
    /// calorimeter entry.
    /// </summary>
    public TableValue getCalorimeterSignalTable() {
      return (signalTables.Count == 1) ? signalTables[calEntries[0]] : null;
    }

    /// <summary>
    /// The index must be within calEntries; the List indexer throws ArgumentOutOfRangeException
    /// otherwise.
    /// </summary>
    public TableValue getCalorimeterSignalTable(int index) {
      if (signalTables == null) {
        // we don't know which name it has...
        throw new InvalidOperationException("There are no calorimeters added to this experiment");
      }
      Experiment.DeviceInterfaceEntry entry = calEntries[index];

      return GetSignalTable(entry);
    }

    public TableValue[] getCalorimeterSignalTables() {
      TableValue[] arr = new TableValue[calEntries.Count];
      for (int i = 0; i < arr.Length; i++) {
        arr[i] = getCalorimeterSignalTable(i);
      }
      return arr;
    }

    /// <summary>
    /// Returns the beginning of the last section.
    /// </summary>
    public double getSectionStart() {
      return (sections == null || sections.getNumSections() <= 0 || signalTables.Count <= 0) ? 0 :
        sections.getSectionStart(getCalorimeterSignalTable(0), sections.getNumSections() - 1);
    }

    /// <summary>
    /// Every calorimeter must implement IDefineDynamicCorrectionInterface, because the direct cast
    /// throws InvalidCastException for any that does not.
    /// </summary>
    private void startSignalCalibration() {
      for (int i = 0; i < getNumCalorimeters(); i++) {
        DeviceInterface calIntf = getCalorimeterAccessor(i).getInterface();
        IDefineDynamicCorrectionInterface calInterface = (IDefineDynamicCorrectionInterface)calIntf;
        calInterface.StartDynamicCalibration();
      }
    }

    /// <summary>
    /// Applies the chosen signal mode to each calorimeter. ControlledFeedback is applied only to
    /// calorimeters that support it, with agitation set through SetFeedbackAgitation(0, null).
    /// Other modes use direct casts, and values not listed are ignored.
    /// </summary>
    protected virtual void SetMeasurementType(MeasurementType measurementType) {
      for (int i = 0; i < getNumCalorimeters(); i++) {
        DeviceInterface calIntf = getCalorimeterAccessor(i).getInterface();
        switch (measurementType) {
          case MeasurementType.DynamicCorrection:
            ((IDefineDynamicCorrectionInterface)calIntf).UseDynamicallyCorrectedSignal();
            break;
          case MeasurementType.HeatFlow:
            ((IDefineRawHeatFlowInterface)calIntf).useRawHeatFlowSignal();
            break;
          case MeasurementType.Feedback:
            ((IDefineFeedbackInterface)calIntf).useFeedBackSignal();
            break;
          case MeasurementType.ControlledFeedback:
            IFeedbackControlInterface feedbackControl = calIntf as IFeedbackControlInterface;
            if (feedbackControl != null) {
              feedbackControl.UseControlledFeedback();
              feedbackControl.SetFeedbackAgitation(0, null);
            }
            break;
          default:
            break;
        }

      }
    }

    /// <summary>
    /// The stored integer is cast straight to MeasurementType; when the setting is absent or its
    /// value is null, the devices are left unchanged.
    /// </summary>
    private void setMeasurementType() {
      if (WizardSettings.exists("measurementType")) {
        try {
          CInteger val = WizardSettings.getInteger("measurementType");
          if (val != null) {
            SetMeasurementType((MeasurementType)val.intValue());
          }
        }
        catch (DataSetException e)
        {
          Unexpected.exception(e);
        }
      }
    }

    /// <summary>
    /// Returns false when "nonDifferentialMeasurement" is absent; otherwise the stored CBoolean is
    /// converted through CBoolean.ToNullable.
    /// </summary>
    protected virtual bool? RequireNonDifferentialMeasurement {
      get {
        if (!this.WizardSettings.exists("nonDifferentialMeasurement")) {
          return false;
        }
        CBoolean value = WizardSettings.getBoolean("nonDifferentialMeasurement");
        return CBoolean.ToNullable(value);
      }
    }

    protected virtual bool? EnforceNonDifferentialMeasurement {
      get {
        if (!this.WizardSettings.exists("nonDifferentialMeasurement")) {
          return false;
        }
        CBoolean value = WizardSettings.getBoolean("nonDifferentialMeasurement");
        return CBoolean.ToNullable(value);
      }
    }

    /// <summary>
    /// A null setting leaves the devices unchanged; true selects SeparateAndDifferential and false
    /// selects OnlyDifferential, applied only to calorimeters that implement the interface.
    /// </summary>
    protected void SetNonDifferentialMeasurement() {
      bool? nonDifferentialMeasurement = EnforceNonDifferentialMeasurement;
      if (!nonDifferentialMeasurement.HasValue) {
        return;
      }

      NonDifferentialMeasurement measurement = nonDifferentialMeasurement.Value ? NonDifferentialMeasurement.SeparateAndDifferential : NonDifferentialMeasurement.OnlyDifferential;
      for (int i = 0; i < getNumCalorimeters(); i++) {
        DeviceInterface calIntf = getCalorimeterAccessor(i).getInterface();
        if (calIntf is IDefineNonDifferentialMeasurementInterface) {
          ((IDefineNonDifferentialMeasurementInterface)calIntf).SelectNonDifferentialMeasurement(measurement);
        }
      }
    }

    /// <summary>
    /// Names the column that is averaged over the baseline and later shifted by
    /// DefineOffsetListener.
    /// </summary>
    protected virtual string KeyBaselineSource { get { return "heatFlow"; } }

    /// <summary>
    /// Takes the first BASELINE section that has an end and averages KeyBaselineSource over its
    /// interval for each calorimeter that can define an offset. That average becomes the offset,
    /// and the listener then subtracts the change from the recorded data. For example, an average
    /// of 0.002 with an old offset of 0 shifts each recorded value down by 0.002.
    /// </summary>
    private void CalculateOffsetFromBaseline() {
      bool hasInterval = false;
      double startTime = 0;
      double endTime = 0;

      // This local shadows the field and is read through getSections, so DemandView runs before
      // the section scan.
      TableSectionsValue sections = getSections();
      AcquiredLock l = sections.Lock(LockType.READ);
      try {
        TableSection baselineSection = null;
        for (int i = 0; i < sections.getNumSections(); i++) {
          TableSection section = sections.Get(i);
          if (section.getType() == SectionType.BASELINE) {
            baselineSection = section;
            break;
          }
        }
        // A baseline section with no end yet gives no interval, and then no calorimeter is
        // changed.
        if (baselineSection != null && baselineSection.getHasEnd()) {
          startTime = baselineSection.getStart();
          endTime = baselineSection.getEnd();
          hasInterval = true;
        }
      }
      finally {
        l.Unlock();
      }


      if (hasInterval) {
        for (int i = 0; i < getNumCalorimeters(); i++) {

          IDeviceInterfaceDataAccessor calAccessor = getCalorimeterAccessor(i);
          DeviceInterface calIntf = calAccessor.getInterface();
          if (calIntf.Capabilities.HasCapability(
            CalorimeterCapabilityIds.DefineOffset)) {
            TableValue signalTable = getCalorimeterSignalTable(i);
            string bsrc = KeyBaselineSource;
            // we need to change offset, and carry this through to the SignalTable...
            // We don't want the error from the fit/linear curve...
            Integrator integrator = new Integrator(signalTable, bsrc, "time");
            try {
              double avgBaselineHeatFlow = integrator.calculateAverage(startTime, endTime);

              // An average that fails DoubleUtilities.IsValid is only logged, and that
              // calorimeter's offset is left as it was.
              if (DoubleUtilities.IsValid(avgBaselineHeatFlow)) {
                IHistoryExtractor extractor = calAccessor.GetHistoryExtractor("signal");
                // When the extractor is not a double extractor this is null, and the listener then
                // shifts the table column in place instead.
                IDoubleHistoryExtractor doubleHistoryExtractor = extractor as IDoubleHistoryExtractor;
                HugeHistoryBuilder hugeHistoryBuilder = calAccessor.GetHugeHistoryBuilder("signal", bsrc);
                IDefineOffsetInterface offsetIntf = (IDefineOffsetInterface)calIntf;
                offsetIntf.setOffset(avgBaselineHeatFlow, true,
                  new DefineOffsetListener(this, signalTable, doubleHistoryExtractor, hugeHistoryBuilder));
              } else {
                Experiment.StandardLogger.Warn("Failed to calculate baseline offset. Calorimeter index: " + i);
              }
            }
            catch (StdMath.CalculationFailedException) {
              Experiment.StandardLogger.Warn("Failed to set baseline offset. Calorimeter index: " + i);
            }
          }
        }
      }
    }

    /// <summary>
    /// Does nothing while a helper exists. Otherwise it builds four arrays indexed in calEntries
    /// order; a calorimeter whose entry has no name uses the device name.
    /// </summary>
    protected void CreateBaselineHelper(DataSet baselineSettings) {
      if (baselineHelper != null) {
        return;
      }
      DeviceInterface[] devInterfaces = new DeviceInterface[calEntries.Count];
      TableValue[] heatFlowHistoryTables = new TableValue[calEntries.Count];
      FloatValue[] devSignalValues = new FloatValue[calEntries.Count];
      string[] calorimeterNames = new string[calEntries.Count];
      for (int i = 0; i < calEntries.Count; i++) {
        if (ExperimentState != ExperimentState.Running) {
          heatFlowHistoryTables[i] = (TableValue)calEntries[i].DeviceInterface.getHistory("signal");
        } else {
          heatFlowHistoryTables[i] = getCalorimeterSignalTable(i);
        }
        // A running experiment reads its own signal table, which holds the baseline sections;
        // before it runs the device's history is used (as the performance wizard does).
        devSignalValues[i] = (FloatValue)calEntries[i].DeviceInterface.getValue("currentSignal");
        calorimeterNames[i] = calEntries[i].Name;
        if (calorimeterNames[i] == null) {
          calorimeterNames[i] = calEntries[i].DeviceInterface.Name;
        }
        devInterfaces[i] = calEntries[i].DeviceInterface;
      }
      baselineHelper = new BaselineHelper(ViewContextSwitcher, devInterfaces, heatFlowHistoryTables, devSignalValues, baselineSettings);
    }

    protected void ClearBaselineHelper() {
      if (baselineHelper != null) {
        baselineHelper = null;
      }
    }

    /// <summary>
    /// Runs each page's entry steps; a DataSetException thrown by any of them is reported rather
    /// than thrown.
    /// </summary>
    protected override void OnPageReached(bool forward, bool firstTime) {
      int currentPage = CurrentPage;

      try {
        switch (currentPage) {
          case PAGE_CALORIMETER_DEVICE:
            base.OnPageReached(forward, firstTime);
            break;
          case PAGE_EXPERIMENT_INFO:
            TrigInitAllDeviceInterfaces();
            break;
          case PAGE_DEFINE_NORMALIZED_SIGNAL:
            TrigInitAllDeviceInterfaces();
            break;
          // Applies the measurement settings and starts dynamic calibration on every calorimeter;
          // the timer then drives OnTimer, which advances once no calorimeter is still
          // calibrating.
          case PAGE_SIGNAL_CALIBRATION:
            setMeasurementType();
            SetNonDifferentialMeasurement();
            startSignalCalibration();
            StartTimer(1000, false);
            break;
          case PAGE_INITIAL_BASELINE_WAIT:
            if (IsCustomizing) {
              break;
            }
            setMeasurementType();
            SetNonDifferentialMeasurement();
            // Builds the helper from the initial baseline settings and starts waiting; OnTimer
            // moves on once the signal conditions are met.
            CreateBaselineHelper(WizardSettings.getDataSet("initialBaseline"));
            baselineHelper.WaitStarted();
            StartTimer(1000, false);
            break;
          case PAGE_INITIAL_BASELINE:
            // The experiment is started on entering the initial baseline, unless it has already
            // ended.
            if (ExperimentState != ExperimentState.Ended) {
              Experiment.StartExperiment();
            }
            TableSectionsValue sec = sections;
            int n = sec.getNumSections();
            double startTime = AbsTime.GetDoubleAbsoluteTime();
            // Opens a new BASELINE section at the current time unless the last section is already
            // a baseline, in which case that section is reused; for example, with no sections yet
            // a section titled "initialBaseline" is added.
            if (n <= 0 || sec.Get(n - 1).getType() != SectionType.BASELINE) {
              sec.addSection(new TableSection(SectionType.BASELINE, LabAssistantResources.GetDefaultString("initialBaseline"), startTime));
            } else {
              startTime = sec.Get(n - 1).getStart();
            }

            // The helper from the wait page was set to null when that page was left, so a new one
            // is created here from the same settings.
            CreateBaselineHelper(WizardSettings.getDataSet("initialBaseline"));
            baselineHelper.BaselineStarted();
            StartTimer(1000, false);
            break;
          case PAGE_FINAL_BASELINE_WAIT:
            // Unlike the initial wait, this path runs even while customizing and does not reapply
            // the measurement type.
            CreateBaselineHelper(WizardSettings.getDataSet("finalBaseline"));
            baselineHelper.WaitStarted();
            StartTimer(1000, false);
            break;
          case PAGE_FINAL_BASELINE:
            TableSectionsValue sec2 = sections;
            int n2 = sec2.getNumSections();
            double bl2StartTime = AbsTime.GetDoubleAbsoluteTime();
            if (n2 <= 0 || sec2.Get(n2 - 1).getType() != SectionType.BASELINE) {
              sec2.addSection(new TableSection(SectionType.BASELINE, LabAssistantResources.GetDefaultString("finalBaseline"), bl2StartTime));
            } else {
              bl2StartTime = sec2.Get(n2 - 1).getStart();
            }

            CreateBaselineHelper(WizardSettings.getDataSet("finalBaseline"));
            baselineHelper.BaselineStarted();
            StartTimer(1000, false);
            break;
          // Ends the experiment unless customizing.
          case PAGE_DONE:
            if (IsCustomizing) {
              break;
            }
            EndExperiment(false);
            break;
          // This page is handled without calling the base handling.
          case PAGE_DECIDE_ON_RESULTS:
            break;
          default:
            base.OnPageReached(forward, firstTime);
            break;
        }
      }
      catch (DataSetException e) {
        Unexpected.exception(e);
      }
    }

    /// <summary>
    /// Runs each page's leaving steps; the baseline pages close what they opened on entry, and the
    /// calorimeter page and unlisted pages go to the base handling.
    /// </summary>
    protected override void OnLeavingPage(bool forward, bool initiatedByController) {
      int currentPage = CurrentPage;
      switch (currentPage) {
        case PAGE_INITIAL_BASELINE_WAIT:
        case PAGE_FINAL_BASELINE_WAIT:
          if (baselineHelper == null) {
            break;
          }
          // A user moving forward before the signal conditions are met is only logged; the wait
          // still ends normally.
          if ((forward && !initiatedByController && baselineHelper.HasSignalConditions && !baselineHelper.SignalConditionsMet())) {
            Experiment.StandardLogger.Info("Baseline started by user, before conditions were met.");
          }
          baselineHelper.WaitEnded();
          baselineHelper = null;
          break;
        case PAGE_INITIAL_BASELINE:
        case PAGE_FINAL_BASELINE:
          if (!initiatedByController && !baselineHelper.IsBaselineEndReached) {
            Experiment.StandardLogger.Info("Baseline ended by user, before it was fully collected.");
          }
          // Ends the last section, which is the baseline section opened or reused on entry, at the
          // current time.
          double now = AbsTime.GetDoubleAbsoluteTime();
          TableSectionsValue sec = sections;
          sec.setLastSectionEnd(now);
          baselineHelper.BaselineEnded();
          baselineHelper = null;
          try {
            // Only the initial baseline can set offsets, and only when useBlAverageAsOffset is
            // true; a DataSetException while reading that flag skips the offset step.
            if (currentPage == PAGE_INITIAL_BASELINE && WizardSettings.getRawBoolean("useBlAverageAsOffset")) {
              CalculateOffsetFromBaseline();
            }
          }
          catch (DataSetException) {
            // pass...
          }
          break;
        case PAGE_CALORIMETER_DEVICE:
          base.OnLeavingPage(forward, initiatedByController);
          break;
        case PAGE_DECIDE_ON_RESULTS:
          break;
        default:
          base.OnLeavingPage(forward, initiatedByController);
          break;
      }
    }

    /// <summary>
    /// Reaches the thermostat through its group id, and does nothing when no thermostat is selected
    /// or the thermostat has no watchdog control.
    /// </summary>
    protected void InhibitWatchdog() {
      DeviceInterfaceGroup grp = GetDevInterfaceGroup(ThermostatGroup);
      IDeviceInterfaceDataAccessor accessor = getAccessor(grp.Id);
      if (accessor == null) {
        return;
      }
      DeviceInterface intf = accessor.getInterface();
      IWatchdogControlInterface watchdogCtrl = intf as IWatchdogControlInterface;
      if (watchdogCtrl == null) {
        return;
      }
      watchdogCtrl.InhibitWatchdog();
    }

    /// <summary>
    /// Each tick checks whether the current page's wait is finished and calls Next() when it is;
    /// other pages ignore the tick.
    /// </summary>
    protected override void OnTimer() {
      double time = AbsTime.GetDoubleAbsoluteTime();

      int currentPage = CurrentPage;
      switch (currentPage) {
        case PAGE_INITIAL_BASELINE_WAIT:
        case PAGE_FINAL_BASELINE_WAIT:
          if (baselineHelper.SignalConditionsMet()) {
            Next();
          }
          break;
        case PAGE_INITIAL_BASELINE:
        case PAGE_FINAL_BASELINE:
          time = AbsTime.GetDoubleAbsoluteTime();
          if (baselineHelper.IsBaselineEndReached) {
            Next();
          }
          break;
        // The loop stops at the first calorimeter still calibrating; the page advances only when
        // none is.
        case PAGE_SIGNAL_CALIBRATION:
          // find control calibrator.. check if its still running...
          bool calRunning = false;
          for (int i = 0; i < getNumCalorimeters(); i++) {
            DeviceInterface calIntf = getCalorimeterAccessor(i).getInterface();
            IDefineDynamicCorrectionInterface calInterface = (IDefineDynamicCorrectionInterface)calIntf;
            if (calInterface.IsPerformingDynamicCalibration) {
              calRunning = true;
              break;
            }
          }
          if (!calRunning) {
            Next();
          }
          break;
      }
    }

    /// <summary>
    /// The override is applied before the base start handling; on end or discard it is removed
    /// after the base handling.
    /// </summary>
    protected internal override void OnExperimentStarted() {
      ApplyCriticalTemperatureRange();
      base.OnExperimentStarted();
    }

    protected internal override void OnExperimentEnded(bool forcedEnd) {
      base.OnExperimentEnded(forcedEnd);
      DiscardCriticalTemperatureRange();
    }

    protected internal override void OnExperimentDiscarded() {
      base.OnExperimentDiscarded();
      DiscardCriticalTemperatureRange();
    }


    #region CommonSignalConditionsProvider

    /// <summary>
    /// Merges the settings of all calorimeters: each field keeps the first calorimeter's value and
    /// becomes Undefined once any later calorimeter differs. For example, slopes of 0.1, 0.1 and
    /// 0.2 give an Undefined slope, and with no calorimeters every field is Undefined.
    /// </summary>
    private class CommonSignalConditionsProvider : ServerSponsoredMbrObject, ISignalConditionsProvider
    {
      private CalorimetricExperimentWizard owner;
      internal CommonSignalConditionsProvider(CalorimetricExperimentWizard owner) {
        this.owner = owner;
      }

      public SignalConditionsSettings GetSignalConditionsSettings(SignalConditionsLevel level) {
        DoubleEx maxStdDev = DoubleEx.Undefined;
        DoubleEx maxSlope = DoubleEx.Undefined;
        DoubleEx initialMaxSlope = DoubleEx.Undefined;
        DoubleEx fitWindowLength = DoubleEx.Undefined;

        // BeginView is held while calEntries is read, and each device is cast directly to
        // ISignalConditionsProvider.
        using (owner.BeginView()) {
          for (int i = 0; i < owner.calEntries.Count; i++) {
            DeviceInterface intf = owner.calEntries[i].DeviceInterface;
            SignalConditionsSettings settings = ((ISignalConditionsProvider)intf).GetSignalConditionsSettings(level);
            if (i == 0) {
              maxStdDev = settings.MaxStdDeviation;
              maxSlope = settings.MaxSlope;
              initialMaxSlope = settings.InitialMaxSlope;
              fitWindowLength = settings.FitWindowLength;
            } else {
              // A field that is already Undefined fails the Valid test, so it stays Undefined for
              // every later calorimeter.
              if (maxStdDev.Valid && maxStdDev != settings.MaxStdDeviation)
                maxStdDev = DoubleEx.Undefined;
              if (initialMaxSlope.Valid && initialMaxSlope != settings.InitialMaxSlope)
                initialMaxSlope = DoubleEx.Undefined;
              if (maxSlope.Valid && maxSlope != settings.MaxSlope)
                maxSlope = DoubleEx.Undefined;
              if (fitWindowLength.Valid && fitWindowLength != settings.FitWindowLength)
                fitWindowLength = DoubleEx.Undefined;
            }
          }
        }

        return new SignalConditionsSettings(initialMaxSlope, maxSlope, maxStdDev, fitWindowLength);
      }
    }

    #endregion

    #region CalEntryComparer
    /// <summary>
    /// Orders entries by their index in allEntries; entries missing from it compare after every
    /// entry that is found and equal to each other. For example, with allEntries [A,B,C],
    /// Compare(C,A) compares 2 with 0 and returns 1.
    /// </summary>
    private sealed class CalEntryComparer : IComparer
    {
      Experiment.DeviceInterfaceEntry[] allEntries;
      internal CalEntryComparer(Experiment.DeviceInterfaceEntry[] allEntries) {
        this.allEntries = allEntries;
      }
      public int Compare(object x, object y) {
        int xIndex = ArrayUtilities.IndexOf(allEntries, x, true);
        int yIndex = ArrayUtilities.IndexOf(allEntries, y, true);
        if (xIndex >= 0) {
          if (yIndex >= 0) {
            if(xIndex < yIndex) {
              return -1;
            } else if(xIndex > yIndex) {
              return 1;
            } else {
              return 0;
            }
          }
          return -1;
        }
        if (yIndex >= 0) {
          return 1;
        }
        return 0;
      }
    }
    #endregion

    /// <summary>
    /// Receives the calorimeter's offset change and carries it into the data already recorded for
    /// that calorimeter.
    /// </summary>
    private sealed class DefineOffsetListener : IDefineOffsetListener
    {
      private CalorimetricExperimentWizard m_owner;
      TableValue signalTable;
      IDoubleHistoryExtractor doubleHistoryExtractor;
      HugeHistoryBuilder hugeHistoryBuilder;
      internal DefineOffsetListener(CalorimetricExperimentWizard owner, TableValue signalTable, IDoubleHistoryExtractor doubleHistoryExtractor, HugeHistoryBuilder hugeHistoryBuilder) {
        m_owner = owner;
        this.signalTable = signalTable;
        this.doubleHistoryExtractor = doubleHistoryExtractor;
        this.hugeHistoryBuilder = hugeHistoryBuilder;
      }

      /// <summary>
      /// The change in offset is subtracted from the recorded column under a write lock; for
      /// example, old 0 and new 0.002 give a shift of 0.002, so a value of 0.005 becomes 0.003. A
      /// null baseline key means nothing is shifted.
      /// </summary>
      public void offsetChanged(double time, double newOffset, double oldOffset) {
        using (m_owner.BeginChangeInternal()) {
          string heatFlowKey = m_owner.KeyBaselineSource;
          if (heatFlowKey == null) {
            return;
          }
          using (AcquiredLock l = signalTable.lockNonRecursive(LockType.WRITE)) {
            double shift = newOffset - oldOffset;
            // When a double extractor exists, the shift is applied through it; otherwise each
            // value of the table column is changed in place.
            if (doubleHistoryExtractor != null) {
              doubleHistoryExtractor.Shift(heatFlowKey, -shift, true);
            } else {
              IDoubleVector arr = signalTable.getDoubleColumn(heatFlowKey);
              for (int j = 0; j < arr.Count; j++) {
                arr[j] = arr[j] - shift;
              }
            }
            // The huge history is shifted by the same amount, so it stays consistent with the
            // signal table.
            if (hugeHistoryBuilder != null) {
              hugeHistoryBuilder.Shift(-shift);
            }
          }
        }
      }

    }

  }
}
