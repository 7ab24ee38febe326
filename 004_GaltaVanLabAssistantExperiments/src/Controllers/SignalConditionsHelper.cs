using System;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Experiments.Controllers {
/// <summary>
/// Provides shared functionality for wizards and (non-wizard) experiement controllers needing
/// signal conditions.
/// </summary>
public class SignalConditionsHelper : ISignalConditionsDataProvider, ISignalFitDataProvider
{
    /// <summary>
    /// Length of the default window in seconds.
    /// </summary>
    public const double DefaultWindowLength = 1800;

    /// <summary>
    /// Raised from the settings subscriber with the data provider proxy as sender, so handlers
    /// never receive this helper directly.
    /// </summary>
    EventDispatcher signalConditionsChanged = new EventDispatcher();
    /// <summary>
    /// Event for notification of changes in signal conditions.
    /// </summary>
    public EventHandlerCollection SignalConditionsChanged
    {
        get
        {
            return signalConditionsChanged.Collection;
        }
    }

    IContextSwitcher contextSwitcher;
    DeviceInterface[] devInterfaces;
    SignalConditionsSettings[] deviceConditionsSettings;
    /// <summary>
    /// The values containing the current signal readings. Updated elsewhere.
    /// </summary>
    FloatValue[] currentSignals;
    /// <summary>
    /// Condition checker, based on slopes (with 'magic' numbers) and fit quality.
    /// </summary>
    TableHysteresisConditionsChecker tableSignalConditionsChecker;
    /// <summary>
    /// Proxy provided to client objects requiring signal condition data.
    /// </summary>
    SignalConditionsDataProviderProxy dataProviderProxy;
    /// <summary>
    /// Must be stored, otherwise it'll be GCed.
    /// </summary>
    Subscriber subscriber;

    /// <summary>
    /// Signal conditions data set.
    /// </summary>
    DataSet conditionsSettings;
    IntegerValue levelValue;
    FloatValue windowLengthValue;
    FloatValue maxDurationValue;
    bool onlyAdvanced = false;
    /// <summary>
    /// The start time.
    /// </summary>
    double? startTime;

    /// <summary>
    /// Creates a SignalConditionsHelper, supplying the required info.
    /// </summary>
    /// <param name="contextSwitcher">The context switcher, required for client object proxy
    /// creaation.</param>
    /// <param name="devInterfaces">The device interfaces, where signal conditions methods will be
    /// called.</param>
    /// <param name="signalTables">The signal tables, which must contain the signals.</param>
    /// <param name="currentSignals">The current signals, used as the current status, usually
    /// shown in the GUI.</param>
    /// <param name="conditionsSettings">The signal conditions settings:
    /// A 'normal' dataset, usually of UserParts type.</param>
    public SignalConditionsHelper(IContextSwitcher contextSwitcher,
        DeviceInterface[] devInterfaces,
        TableValue[] signalTables,
        FloatValue[] currentSignals,
        DataSet conditionsSettings)
    {
        this.contextSwitcher = contextSwitcher;
        this.devInterfaces = devInterfaces;
        this.currentSignals = currentSignals;
        this.conditionsSettings = conditionsSettings;

        tableSignalConditionsChecker = new TableHysteresisConditionsChecker(signalTables);
        tableSignalConditionsChecker.Started += new EventHandler(OnStarted);
        tableSignalConditionsChecker.Stopped += new EventHandler(OnStopped);
        subscriber = new Subscriber(this);

        for (int i = 0; i < devInterfaces.Length; ++i)
        {
            if (!(devInterfaces[i] is ISignalConditionsProvider))
            {
                // A single device without its own presets forces every signal onto the user
                // settings, whatever level is chosen.
                onlyAdvanced = true;
                break;
            }
        }

        // These casts fail at construction if the dataset lacks the keys written by
        // SetDefaultConditionSettings or SetConditionSettings.
        levelValue = (IntegerValue)conditionsSettings.getValue("level");
        windowLengthValue = (FloatValue)conditionsSettings.getValue("windowLength");
        maxDurationValue = (FloatValue)conditionsSettings.getValue("maxWaitDuration");
    }
    /// <summary>
    /// Sets the settings of the supplied dataset to the defaults
    /// </summary>
    /// <param name="cSettings">The dataset to modify.</param>
    /// <param name="signalUnit">The unit name of the signal. Used for creating default values.</param>
    public static void SetDefaultConditionSettings(DataSet cSettings, string signalUnit)
    {
        // The level defaults to MEDIUM, so new settings use device presets until the user picks
        // ADVANCED.
        DataSetUtil.addIntegerValue(cSettings, "level", (int)SignalConditionsLevel.Medium);
        DataSetUtil.addFloatValue(cSettings, "windowLength", DefaultWindowLength);
        // Slope limits get unit per second and the scatter limit the bare signal unit; the window
        // and maximum wait carry no unit.
        DataSetUtil.addFloatValue(cSettings, "initialSlopeLess", signalUnit + "/s");
        DataSetUtil.addFloatValue(cSettings, "slopeLess", signalUnit + "/s");
        DataSetUtil.addFloatValue(cSettings, "stdDevLess", signalUnit);
        DataSetUtil.addFloatValue(cSettings, "maxWaitDuration");
    }
    /// <summary>
    /// Sets the settings of the supplied dataset to the supplied values.
    /// </summary>
    /// <param name="cSettings">The dataset to modify.</param>
    /// <param name="signalUnit">The unit name of the signal.</param>
    /// <param name="level">The level.</param>
    /// <param name="windowLength">A DoubleEx value containing the window length. Also indicates wheter
    /// window length condition is enabled.</param>
    /// <param name="initialSlopeLess">A DoubleEx value containing the initialSlopeLess value. Also indicates
    /// whether the initialSlopeLess condition is enabled.</param>
    /// <param name="slopeLess">A DoubleEx value containing the slopeLess value. Also indicates
    /// whether the slopeLess condition is enabled.</param>
    /// <param name="stdDevLess">A DoubleEx value containing the stdDevLess value. Also indicates
    /// whether the stdDevLess condition is enabled.</param>
    /// <param name="maxWaitDuration">A DoubleEx value containing the maxWaitDuration value. Also indicates
    /// whether the maxWaitDuration condition is enabled.</param>
    public static void SetConditionSettings(DataSet cSettings,
                                            string signalUnit,
                                            SignalConditionsLevel level,
                                            DoubleEx windowLength,
                                            DoubleEx initialSlopeLess,
                                            DoubleEx slopeLess,
                                            DoubleEx stdDevLess,
                                            DoubleEx maxWaitDuration)
    {
        DataSetUtil.addIntegerValue(cSettings,
            "level",
            (int)level);
        // The first undefined DoubleEx stays as a missing value, which later counts as that
        // condition being disabled.
        DataSetUtil.addFloatValue(cSettings,
            "windowLength",
            CDouble.FromDoubleEx(windowLength),
            null,
            Prefix.NONE);
        DataSetUtil.addFloatValue(cSettings,
            "initialSlopeLess",
            CDouble.FromDoubleEx(initialSlopeLess),
            signalUnit + "/s",
            Prefix.NONE);
        DataSetUtil.addFloatValue(cSettings,
            "slopeLess",
            CDouble.FromDoubleEx(slopeLess),
            signalUnit + "/s",
            Prefix.NONE);
        DataSetUtil.addFloatValue(cSettings,
            "stdDevLess",
            CDouble.FromDoubleEx(stdDevLess),
            signalUnit,
            Prefix.NONE);
        DataSetUtil.addFloatValue(cSettings,
            "maxWaitDuration",
            CDouble.FromDoubleEx(maxWaitDuration),
            null,
            Prefix.NONE);
    }
    /// <summary>
    /// Adds conditions settings with default values to a dataset.
    /// </summary>
    /// <param name="dest">The destination dataset.</param>
    /// <param name="settingsName">The name of the settings (dataset) to be added.</param>
    /// <returns>The added dataset.</returns>
    public static DataSet AddConditionsSettings(
        DataSet dest,
        string settingsName,
        string signalUnit)
    {
        // The write lock keeps readers from seeing the new child dataset before its values are
        // added.
        using (AcquiredLock l = dest.Lock(LockType.WRITE))
        {
            DataSet cSettings = DataSetUtil.addDataSet(dest,
                settingsName);
            SetDefaultConditionSettings(cSettings, signalUnit);
            return cSettings;
        }
    }
    /// <summary>
    /// Adds conditions settings with supplied values to a dataset.
    /// </summary>
    /// <param name="dest">The destination dataset.</param>
    /// <param name="settingsName">The name of the settings (dataset) to be added.</param>
    /// <returns>The added dataset.</returns>
    public static DataSet AddConditionsSettings(
        DataSet dest,
        string settingsName,
        string signalUnit,
        SignalConditionsLevel level,
        DoubleEx windowLength,
        DoubleEx initialSlopeLess,
        DoubleEx slopeLess,
        DoubleEx stdDevLess,
        DoubleEx maxWaitDuration)
    {
        using (AcquiredLock l = dest.Lock(LockType.WRITE))
        {
            DataSet cSettings = DataSetUtil.addDataSet(dest,
                settingsName);
            SetConditionSettings(cSettings,
                signalUnit,
                level,
                windowLength,
                initialSlopeLess,
                slopeLess,
                stdDevLess,
                maxWaitDuration);
            return cSettings;
        }
    }

    /// <summary>
    /// Starts checking the signal conditions
    /// </summary>
    public void Start()
    {
        tableSignalConditionsChecker.Start();
    }
    /// <summary>
    /// Stops checking the signal conditions
    /// </summary>
    public void Stop()
    {
        // The checker is stopped before the proxy is dropped; a later DataProviderProxy call
        // creates and sponsors a new proxy.
        tableSignalConditionsChecker.Stop();
        // Remove the proxy, to make sure that client
        // objects released their reference to the proxy,
        // otherwise the proxy object, and in turn this object,
        // will not be released.
        if (dataProviderProxy != null)
        {
            ServerSponsoredMbrObject.RemoveSponsorFrom(dataProviderProxy);
            dataProviderProxy = null;
        }
    }
    /// <summary>
    /// Gets the number of signals.
    /// </summary>
    /// <value>The number of signals.</value>
    public int NumSignals
    {
        get
        {
            return devInterfaces.Length;
        }
    }
    /// <summary>
    /// The proxy object to provide to consumer objects
    /// </summary>
    public ISignalConditionsDataProvider DataProviderProxy
    {
        get
        {
            if (dataProviderProxy == null)
            {
                // Created lazily, so no sponsor is held until a consumer actually asks for the
                // proxy.
                dataProviderProxy = new SignalConditionsDataProviderProxy(
                    contextSwitcher,
                    this);
                ServerSponsoredMbrObject.AddSponsorTo(dataProviderProxy);
            }
            return dataProviderProxy;
        }
    }

    /// <summary>
    /// Event handler used to react to the Started events of the table signal conditions checker.
    /// </summary>
    /// <param name="source">The sending object.</param>
    /// <param name="e">Event arguments.</param>
    void OnStarted(object source, EventArgs e)
    {
        // Device settings are read and the subscription is made under one read lock, so a level
        // change cannot slip in between them unnoticed.
        using (conditionsSettings.Lock(LockType.READ))
        {
            UpdateDeviceConditionsSettings();
            // Ensure notification
            conditionsSettings.subscribe(subscriber);
        }
        // The first start fixes the reference for elapsed time and the maximum wait; a StartTime
        // set earlier is kept, and a restart keeps the first value.
        if (startTime == null)
            startTime = AbsTime.GetDoubleAbsoluteTime();
    }
    /// <summary>
    /// Event handler used to react to the Stopped events of the table signal conditions checker.
    /// </summary>
    /// <param name="source">The sending object.</param>
    /// <param name="e">Event arguments.</param>
    void OnStopped(object source, EventArgs e)
    {
        conditionsSettings.unSubscribe(subscriber);
    }

    /// <summary>
    /// Updates the device conditions settings.
    /// </summary>
    void UpdateDeviceConditionsSettings()
    {
        using (conditionsSettings.Lock(LockType.READ))
        {
            SignalConditionsLevel level = (SignalConditionsLevel)levelValue.Get().intValue();
            // The array is rebuilt on every call, so per-device lookups always match the current
            // level.
            deviceConditionsSettings = new SignalConditionsSettings[devInterfaces.Length];
            // ADVANCED or a device lacking presets uses one user condition for all signals;
            // otherwise each device supplies presets for the level.
            if (level != SignalConditionsLevel.Advanced && !onlyAdvanced)
            {
                for (int i = 0; i < devInterfaces.Length; ++i)
                {
                    deviceConditionsSettings[i] = ((ISignalConditionsProvider)devInterfaces[i]).GetSignalConditionsSettings(level);
                    SignalConditionsSettings ss = deviceConditionsSettings[i];
                    HysteresisCondition hc;
                    if (ss.FitWindowLength.Valid
                        && ss.MaxStdDeviation.Valid
                        && ss.InitialMaxSlope.Valid
                        && ss.MaxSlope.Valid)
                    {
                        double windowLength = ss.FitWindowLength.Value;
                        double initialMagSlope = ss.InitialMaxSlope.Value;
                        double magSlopeLess = ss.MaxSlope.Value;
                        double magError = ss.MaxStdDeviation.Value;
                        // The scatter limit is passed for both scatter arguments of the condition,
                        // so it stays the same before and after the initial slope is met.
                        hc = new HysteresisCondition(windowLength, initialMagSlope, magError, magSlopeLess, magError);
                    }
                    else
                    {
                        // With an incomplete preset, a 60 s window and -1 for every limit are used
                        // in place of the preset.
                        hc = new HysteresisCondition(60, -1, -1, -1, -1);
                    }
                    tableSignalConditionsChecker.SetSingleCondition(i, hc);
                }
            }
            else
            {
                SignalConditionsSettings settings = GetAdvancedSignalConditions();
                HysteresisCondition hc;
                if (settings.FitWindowLength.Valid
                    && settings.MaxSlope.Valid
                    && settings.MaxStdDeviation.Valid)
                {
                    DoubleEx initialSlope = settings.InitialMaxSlope;
                    if (!initialSlope.Valid)
                    {
                        // Without an initial slope, the steady slope limit also serves as the
                        // initial one.
                        initialSlope = settings.MaxSlope;
                    }
                    hc = new HysteresisCondition(
                        settings.FitWindowLength.Value,
                        initialSlope.Value,
                        settings.MaxStdDeviation.Value,
                        settings.MaxSlope.Value,
                        settings.MaxStdDeviation.Value);
                }
                else
                {
                    hc = new HysteresisCondition(60, -1, -1, -1, -1);
                }
                for (int i = 0; i < devInterfaces.Length; ++i)
                {
                    tableSignalConditionsChecker.SetSingleCondition(i, hc);
                }
            }
            // Runs after the conditions are set, so the window lengths override those passed with
            // each condition.
            UpdateWindowLength();
        }
    }

    void UpdateWindowLength()
    {
        using (conditionsSettings.Lock(LockType.READ))
        {
            SignalConditionsLevel level = (SignalConditionsLevel)levelValue.Get().intValue();
            if (level == SignalConditionsLevel.Advanced || onlyAdvanced)
            {
                double windowLength = windowLengthValue.Get().Value;
                tableSignalConditionsChecker.SetAllWindowLengths(windowLength);
            }
            else
            {
                double[] wl = new double[devInterfaces.Length];
                for (int i = 0; i < devInterfaces.Length; ++i)
                {
                    DoubleEx de = deviceConditionsSettings[i].FitWindowLength;
                    // An invalid device window falls back to 600 s, unlike the 60 s used when
                    // building the fallback condition.
                    wl[i] = de.Valid ? de.Value : 600;
                }
                tableSignalConditionsChecker.SetWindowLengths(wl);
            }
        }
    }

    /// <summary>
    /// Gets the slope condition.
    /// </summary>
    /// <param name="index">The index.</param>
    /// <returns>The slopeless condition, the initialSlopeless condition or the device provided value.</returns>
    public DoubleEx GetSlopeCondition(int index)
    {
        DataSet ds = conditionsSettings;
        using (ds.Lock(LockType.READ))
        {
            SignalConditionsLevel level =
                (SignalConditionsLevel)ds.getInteger("level").intValue();
            // Only ADVANCED returns a value here; any other level, even with onlyAdvanced, returns
            // Undefined.
            if (level == SignalConditionsLevel.Advanced)
            {
                // Once the checker reports a signal satisfied, the steady slope limit applies;
                // before that, the initial one.
                if (tableSignalConditionsChecker.GetAreConditionsSatisfied(index))
                {
                    CDouble cd = ds.getFloat("slopeLess");
                    if (cd != null)
                    {
                        return cd.doubleValue();
                    }
                    // Falls back to the device preset, but in ADVANCED the device array holds null
                    // entries, so this path expects slopeLess to be set.
                    return deviceConditionsSettings[index].MaxSlope;
                }
                else
                {
                    if (ds.exists("initialSlopeLess"))
                    {
                        CDouble cd = ds.getFloat("initialSlopeLess");
                        if (cd != null)
                        {
                            return cd.doubleValue();
                        }
                    }
                    return GetAdvancedSignalConditions().InitialMaxSlope;
                }
            }
        }
        return DoubleEx.Undefined;
    }

    /// <summary>
    /// Gets the standard deviation condition.
    /// </summary>
    /// <param name="index">The index.</param>
    /// <returns>The stdDevLess or the device provided value.</returns>
    public DoubleEx GetStdDevCondition(int index)
    {
        DataSet ds = conditionsSettings;
        using (ds.Lock(LockType.READ))
        {
            SignalConditionsLevel level = (SignalConditionsLevel)ds.getInteger("level").intValue();
            if (level == SignalConditionsLevel.Advanced || onlyAdvanced)
            {
                CDouble cd = ds.getFloat("stdDevLess");
                if (cd != null)
                {
                    return cd.doubleValue();
                }
            }
            else
            {
                // Needs UpdateDeviceConditionsSettings to have run, since the array is only filled
                // when checking starts or the level changes.
                return deviceConditionsSettings[index].MaxStdDeviation;
            }
        }
        return DoubleEx.Undefined;
    }
    SignalConditionsSettings GetAdvancedSignalConditions()
    {
        DataSet ds = conditionsSettings;
        using (ds.Lock(LockType.READ))
        {
            DoubleEx initialSlopeLess = ds.GetFloat("initialSlopeLess");
            DoubleEx slopeLess = ds.GetFloat("slopeLess");
            if (!initialSlopeLess.Valid)
            {
                // A missing initial slope takes the steady slope, so both are either set or
                // Undefined together.
                initialSlopeLess = slopeLess;
            }
            DoubleEx stdDevLess = ds.GetFloat("stdDevLess");
            DoubleEx windowLength = ds.GetFloat("windowLength");

            return new SignalConditionsSettings(initialSlopeLess,
                slopeLess, stdDevLess, windowLength);
        }
    }

    /// <summary>
    /// Gets the signal conditions cumulative for a number of signals
    /// </summary>
    /// <param name="indices">The indices of the signals.</param>
    /// <returns>The signals.</returns>
    public SignalConditionsSettings GetSignalConditions(int[] indices)
    {
        DataSet ds = conditionsSettings;
        using (ds.Lock(LockType.READ))
        {
            SignalConditionsLevel level = (SignalConditionsLevel)ds.getInteger("level").intValue();
            if (level == SignalConditionsLevel.Advanced || onlyAdvanced)
            {
                return GetAdvancedSignalConditions();
            }
            else
            {
                DoubleEx stdDevLess = DoubleEx.Undefined;
                DoubleEx slopeLess = DoubleEx.Undefined;
                DoubleEx initialSlopeLess = DoubleEx.Undefined;
                DoubleEx windowLength = DoubleEx.Undefined;
                for (int i = 0; i < indices.Length; ++i)
                {
                    int index = indices[i];
                    SignalConditionsSettings s = deviceConditionsSettings[index];
                    // Each limit is kept only while every listed signal agrees; one difference
                    // makes it Undefined. For example, scatter limits 0.1, 0.1 and 0.2 give
                    // Undefined, while 0.1, 0.1 gives 0.1. An empty list returns all Undefined.
                    if (i == 0)
                    {
                        initialSlopeLess = s.InitialMaxSlope;
                        stdDevLess = s.MaxStdDeviation;
                        slopeLess = s.MaxSlope;
                        windowLength = s.FitWindowLength;
                    }
                    else
                    {
                        if (stdDevLess.Valid && stdDevLess != s.MaxStdDeviation)
                        {
                            stdDevLess = DoubleEx.Undefined;
                        }
                        if (initialSlopeLess.Valid && initialSlopeLess != s.InitialMaxSlope)
                        {
                            initialSlopeLess = DoubleEx.Undefined;
                        }
                        if (slopeLess.Valid && slopeLess != s.MaxSlope)
                        {
                            slopeLess = DoubleEx.Undefined;
                        }
                        if (windowLength.Valid && windowLength != s.FitWindowLength)
                        {
                            windowLength = DoubleEx.Undefined;
                        }
                    }
                }
                return new SignalConditionsSettings(initialSlopeLess, slopeLess, stdDevLess, windowLength);
            }
        }
    }

    /// <summary>
    /// Gets whether the initial slope condition has been met for a number of signals.
    /// </summary>
    /// <param name="indices">The indices of the signals.</param>
    /// <returns>An array of booleans indicating whether the corresponding signals have met the initial slope condition.</returns>
    public bool[] GetInitialSlopeConditionMet(int[] indices)
    {
        bool[] initialMet = new bool[indices.Length];
        for (int i = 0; i < indices.Length; ++i)
        {
            int index = indices[i];
            initialMet[i] = tableSignalConditionsChecker.GetAreConditionsSatisfied(index);
        }
        return initialMet;
    }
    /// <summary>
    /// Gets the max wait duration.
    /// </summary>
    /// <returns>The max duration, or undefined if disabled or not available.</returns>
    public DoubleEx GetMaxWaitDuration()
    {
        return maxDurationValue.Get();
    }
    /// <summary>
    /// Gets the signal conditions data.
    /// </summary>
    /// <returns>The data.</returns>
    public Value GetSignalConditionsData()
    {
        return conditionsSettings;
    }
    /// <summary>
    /// Gets the elapsed time since StartTime.
    /// </summary>
    /// <returns>The elapsed time.</returns>
    public double GetElapsedTime()
    {
        // Throws if no start time was set, either by Start or through StartTime.
        return AbsTime.GetDoubleAbsoluteTime() - startTime.Value;
    }
    /// <summary>
    /// Gets the current signal.
    /// </summary>
    /// <param name="index">The index.</param>
    /// <returns>The signal.</returns>
    public FloatValue GetCurrentSignal(int index)
    {
        return currentSignals[index];
    }

    /// <summary>
    /// Gets a value indicating whether the signal conditions are met.
    /// </summary>
    /// <value><c>true</c> if PA signal conditions are met; otherwise, <c>false</c>.</value>
    public bool SignalConditionsMet()
    {
        DataSet ds = conditionsSettings;
        try
        {
            using (ds.Lock(LockType.READ))
            {
                CDouble maxWaitDuration = ds.getFloat("maxWaitDuration");
                // Once the maximum wait has passed, conditions count as met whatever the signals
                // do. For example, a wait of 300 s with a start 320 s ago returns true.
                if (maxWaitDuration != null && maxWaitDuration.doubleValue() <=
                    AbsTime.GetDoubleAbsoluteTime() - startTime.Value)
                    return true;
                SignalConditionsLevel level =
                    (SignalConditionsLevel)ds.getInteger("level").intValue();
                // Every signal must be satisfied; with no signals, the result is true.
                for (int i = 0; i < currentSignals.Length; ++i)
                {
                    if (!tableSignalConditionsChecker.GetAreConditionsSatisfied(i))
                    {
                        return false;
                    }
                }
            }
        }
        catch (DataSetException e)
        {
            Unexpected.exception(e);
            return false;
        }
        return true; // All checks satisfied
    }
    /// <summary>
    /// Gets a boolean indicating whether signal conditions defined in the conditionsSettings.
    /// </summary>
    /// <value><c>true</c> if PA signal conditions are defined; otherwise, <c>false</c>.</value>
    public bool HasSignalConditions
    {
        get
        {
            DataSet ds = conditionsSettings;
            try
            {
                using (ds.Lock(LockType.READ))
                {
                    // A maximum wait alone counts as having conditions, even at level NONE.
                    if (ds.getFloat("maxWaitDuration") != null)
                        return true;
                    SignalConditionsLevel level =
                        (SignalConditionsLevel)ds.getInteger("level").intValue();
                    switch (level)
                    {
                        case SignalConditionsLevel.Undefined:
                            return false;

                        case SignalConditionsLevel.Advanced:
                            // ADVANCED counts if either a slope limit is set, or both a scatter
                            // limit and a window are set.
                            return ds.GetFloat("slopeLess").Valid ||
                                (ds.GetFloat("stdDevLess").Valid && ds.GetFloat("windowLength").Valid);
                        case SignalConditionsLevel.Loose:
                        case SignalConditionsLevel.Medium:
                        case SignalConditionsLevel.Tight:
                            // Preset levels report no conditions defined here, even though they
                            // supply device presets.
                            return false;
                        default:
                            break;
                    }
                }
            }
            catch (DataSetException e)
            {
                ExceptionManager.UnexpectedException(e, true);
            }
            return false;
        }
    }

    /// <summary>
    /// Gets the signal fit information for a signal.
    /// </summary>
    /// <param name="index">The index of the signal.</param>
    /// <returns>A SignalFit structure containing signal fit information.</returns>
    public SignalFitHelper.SignalFit GetSignalFit(int index)
    {
        return tableSignalConditionsChecker.GetSignalFit(index);
    }

    /// <summary>
    /// Gets and sets the StartTime of the experiment.
    /// </summary>
    public double StartTime
    {
        get { return startTime.Value; }
        set
        {
            if (startTime != null)
            {
                // Setting it twice, or after the first start, throws.
                throw new InvalidOperationException("Start time must be set prior to start, and only once");
            }
            else
            {
                startTime = value;
            }
        }
    }

    sealed class Subscriber : ValueSubscriber, IEventListener
    {
        SignalConditionsHelper owner;

        internal Subscriber(SignalConditionsHelper owner)
        {
            this.owner = owner;
        }

        public void initialValue(Value value)
        {// Nothing to do
        }

        public void valueChangedWriteLocked(Value value,
                                            ValueChange change,
                                            AbsTime time)
        {// Nothing to do
        }

        public void valueChanged(Value value,
                                 ValueChange change,
                                 AbsTime time)
        {   // all changes results in notify
            // Locks on the owner so that updates from setting changes are handled one at a time.
            lock (owner)
            {
                // A level change rebuilds all conditions; a window change only resets window
                // lengths; other changes just notify.
                if (value == owner.levelValue)
                {
                    owner.UpdateDeviceConditionsSettings();
                }
                else if (value == owner.windowLengthValue)
                {
                    owner.UpdateWindowLength();
                }
                owner.signalConditionsChanged.Invoke(owner.DataProviderProxy, EventArgs.Empty);
            }
        }
    }
}

/// <summary>
/// Each call runs inside the owner's context, so consumers elsewhere can use the helper through
/// this object.
/// </summary>
sealed class SignalConditionsDataProviderProxy : ServerSponsoredMbrObject, ISignalConditionsDataProvider, ISignalFitDataProvider
{
    IContextSwitcher contextSwitcher;
    ISignalConditionsDataProvider baseProvider;
    public SignalConditionsDataProviderProxy(IContextSwitcher contextSwitcher, ISignalConditionsDataProvider baseProvider)
    {
        this.contextSwitcher = contextSwitcher;
        this.baseProvider = baseProvider;
    }

    public SignalConditionsSettings GetSignalConditions(int[] indices)
    {
        SignalConditionsSettings ret;
        using (contextSwitcher.EnterContext())
        {
            ret = baseProvider.GetSignalConditions(indices);
        }
        return ret;
    }

    public EventHandlerCollection SignalConditionsChanged
    {
        get
        {
            EventHandlerCollection ret;
            using (contextSwitcher.EnterContext())
            {
                ret = baseProvider.SignalConditionsChanged;
            }
            return ret;
        }
    }

    public Value GetSignalConditionsData()
    {
        Value ret;
        using (contextSwitcher.EnterContext())
        {
            ret = baseProvider.GetSignalConditionsData();
        }
        return ret;
    }

    public double GetElapsedTime()
    {
        double ret;
        using (contextSwitcher.EnterContext())
        {
            ret = baseProvider.GetElapsedTime();
        }
        return ret;
    }
    public FloatValue GetCurrentSignal(int index)
    {
        FloatValue ret;
        using (contextSwitcher.EnterContext())
        {
            ret = baseProvider.GetCurrentSignal(index);
        }
        return ret;
    }
    public DoubleEx GetMaxWaitDuration()
    {
        DoubleEx ret;
        using (contextSwitcher.EnterContext())
        {
            ret = baseProvider.GetMaxWaitDuration();
        }
        return ret;
    }
    public bool[] GetInitialSlopeConditionMet(int[] indices)
    {
        bool[] ret;
        using (contextSwitcher.EnterContext())
        {
            ret = baseProvider.GetInitialSlopeConditionMet(indices);
        }
        return ret;
    }

    public SignalFitHelper.SignalFit GetSignalFit(int index)
    {
        SignalFitHelper.SignalFit r;
        using (contextSwitcher.EnterContext())
        {
            r = baseProvider.GetSignalFit(index);
        }
        return r;
    }
}
}
