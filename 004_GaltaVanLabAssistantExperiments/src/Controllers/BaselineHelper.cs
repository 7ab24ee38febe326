/*
 * Drives the baseline phase of an experiment's signals in two stages. First comes a stability
 * wait, in which a SignalConditionsHelper watches the signals against the conditions stored in the
 * settings. Then comes a baseline collection, in which a BaselineFitHelper fits the signal tables.
 * The expected call order is WaitStarted, optionally WaitEnded, then BaselineStarted and
 * BaselineEnded; each of these creates or stops one helper under a lock on the instance.
 * AddBaselineSettings builds the settings data set whose keys the instance methods read back.
 * Remote callers follow progress through provider objects, which enter the IContextSwitcher's
 * context before touching the helpers.
 */
using System;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Experiments.RunSequences;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
    /// <summary>
    /// <seealso cref="DataSetUtil" />
    /// </summary>
    public sealed class BaselineHelper
    {
        /// <summary>
        /// Default length of the baseline, in the same time units as the AbsTime differences it is
        /// compared with in IsBaselineEndReached.
        /// </summary>
        public const int DefaultBaselineDuration = 1800;

        /// <summary>
        /// Non-null only between WaitStarted and either WaitEnded or BaselineStarted; null means no
        /// stability wait is running. Guarded by lock (this), like the next two fields.
        /// </summary>
        SignalConditionsHelper signalConditionsHelper = null;
        /// <summary>
        /// Non-null from BaselineStarted until BaselineEnded; WaitStarted checks it to refuse a new
        /// wait once collection has begun.
        /// </summary>
        BaselineFitHelper baselineFitHelper = null;
        /// <summary>
        /// Created lazily by the BaselineDataProvider getter and dropped, together with its
        /// sponsorship, in BaselineEnded.
        /// </summary>
        BaselineDataProviderImpl baselineDataProvider = null;
        IContextSwitcher contextSwitcher;
        DeviceInterface[] devInterfaces;
        TableValue[] signalTables;
        FloatValue[] currentSignals;
        DataSet baselineSettings;
        /// <summary>
        /// Sections of the first signal table, read on the first GetBaselineSection call that finds
        /// them and reused afterwards.
        /// </summary>
        TableSectionsValue sectionsValue;

        public BaselineHelper( IContextSwitcher contextSwitcher, DeviceInterface[] devInterfaces, TableValue[] signalTables, FloatValue[] currentSignals, DataSet baselineSettings )
        {
            this.contextSwitcher = contextSwitcher;
            this.devInterfaces = devInterfaces;
            this.signalTables = signalTables;
            this.currentSignals = currentSignals;
            this.baselineSettings = baselineSettings;
        }

        /// <summary>
        /// Adds a child data set holding the baseline defaults: baseline wanted, duration
        /// DefaultBaselineDuration, not collected with the sample, average used as offset,
        /// auto-start from conditions, and a signalConditions child. These key strings must match
        /// the ones read by WaitStarted, SignalConditionsMet and the duration checks. The
        /// destination stays locked for read and write while the children are added.
        /// </summary>
        public static DataSet AddBaselineSettings( DataSet dest, string settingsName, string signalUnit )
        {
            using (dest.Lock( LockType.READ | LockType.WRITE ))
            {
                DataSet baselineSettings = DataSetUtil.addDataSet( dest, settingsName );
                DataSetUtil.addBooleanValue( baselineSettings, "wantBaseline", true );
                DataSetUtil.addFloatValue( baselineSettings, "baselineDuration", new double?( DefaultBaselineDuration ) );
                DataSetUtil.addBooleanValue( baselineSettings, "collectWithSample", false );
                DataSetUtil.addBooleanValue( baselineSettings, "useBaselineAverageAsOffset", true );
                DataSetUtil.addBooleanValue( baselineSettings, "autoStartUsingConditions", true );
                SignalConditionsHelper.AddConditionsSettings( baselineSettings, "signalConditions", signalUnit );
                return baselineSettings;
            }
        }

        /// <summary>
        /// Same as the other overload, except that the caller supplies the duration, which is
        /// converted to a CDouble before it is stored.
        /// </summary>
        public static DataSet AddBaselineSettings( DataSet dest, string settingsName, string signalUnit, DoubleEx baselineDuration )
        {
            using (dest.Lock( LockType.READ | LockType.WRITE )) {
                DataSet baselineSettings = DataSetUtil.addDataSet( dest, settingsName );
                DataSetUtil.addBooleanValue( baselineSettings, "wantBaseline", true );
                DataSetUtil.addFloatValue( baselineSettings, "baselineDuration", CDouble.FromDoubleEx( baselineDuration ), null, Prefix.NONE );
                DataSetUtil.addBooleanValue( baselineSettings, "collectWithSample", false );
                DataSetUtil.addBooleanValue( baselineSettings, "useBaselineAverageAsOffset", true );
                DataSetUtil.addBooleanValue( baselineSettings, "autoStartUsingConditions", true );
                SignalConditionsHelper.AddConditionsSettings( baselineSettings, "signalConditions", signalUnit );
                return baselineSettings;
            }
        }

        /// <summary>
        /// Starts the stability wait by building a SignalConditionsHelper from the signalConditions
        /// child of the settings. Throws if BaselineStarted has run and BaselineEnded has not yet
        /// cleared the fit helper.
        /// </summary>
        public void WaitStarted()
        {
            lock (this)
            {
                if (baselineFitHelper != null) {
                    throw new InvalidOperationException( "Cannot start to wait after the baseline collection has started." );
                }

                signalConditionsHelper = new SignalConditionsHelper( contextSwitcher, devInterfaces, signalTables, currentSignals, baselineSettings.getDataSet( "signalConditions" ) );
                signalConditionsHelper.Start();
            }
        }

        /// <summary>
        /// Stops and drops the conditions helper; calling it while no wait is running does nothing.
        /// </summary>
        public void WaitEnded()
        {
            lock (this)
            {
                if (signalConditionsHelper != null) {
                    signalConditionsHelper.Stop();
                    signalConditionsHelper = null;
                }
            }
        }

        /// <summary>
        /// Ends any stability wait still running, then starts fitting the signal tables. From here
        /// on, SignalConditionsMet and HasSignalConditions throw, because the conditions helper is
        /// null.
        /// </summary>
        public void BaselineStarted()
        {
            lock (this)
            {
                if (signalConditionsHelper != null) {
                    signalConditionsHelper.Stop();
                }
                signalConditionsHelper = null;

                baselineFitHelper = new BaselineFitHelper( signalTables );
                baselineFitHelper.Start();
            }
        }

        /// <summary>
        /// Stops fitting and withdraws the sponsorship of any provider already handed out, so
        /// BaselineDataProvider returns null until BaselineStarted runs again.
        /// </summary>
        public void BaselineEnded()
        {
            lock (this)
            {
                if (baselineFitHelper != null) {
                    baselineFitHelper.Stop();
                    if (baselineDataProvider != null) {
                        ServerSponsoredMbrObject.RemoveSponsorFrom( baselineDataProvider );
                    }
                    baselineFitHelper = null;
                    baselineDataProvider = null;
                }
            }
        }

        /// <summary>
        /// Returns the last section of the first signal table only when it is a baseline section
        /// with no end yet; otherwise null, so a last section that is a finished baseline gives
        /// null. No lock is taken here, which is why IsBaselineEndReached holds a read lock on the
        /// table around the call.
        /// </summary>
        public TableSection GetBaselineSection()
        {
            if (sectionsValue == null)
                sectionsValue = TableSectionsValue.getSectionsFromTable( signalTables[0], false );

            if (sectionsValue != null) {
                int count = sectionsValue.getNumSections();
                if (count > 0) {
                    TableSection lastSection = sectionsValue.Get( count - 1 );
                    if (lastSection.getType() == SectionType.BASELINE && lastSection.getHasEnd() == false)
                        return lastSection;
                }
            }
            return null;
        }

        /// <summary>
        /// True once the open baseline section has lasted longer than baselineDuration. With a
        /// section start of 100 and a duration of 1800, a clock of 1950 gives 1850 &gt; 1800, so
        /// true; at 1900 the difference equals the duration, so false. A missing duration, no open
        /// section or a DataSetException all give false.
        /// </summary>
        public bool IsBaselineEndReached
        {
            get
            {
                using (signalTables[0].lockNonRecursive( LockType.READ )) {
                    TableSection section = GetBaselineSection();
                    if (section != null) {
                        try {
                            CDouble duration = baselineSettings.getFloat( "baselineDuration" );
                            return duration != null && (AbsTime.GetDoubleAbsoluteTime() - section.getStart() > duration.doubleValue());
                        }
                        catch (DataSetException e) {
                            Unexpected.exception( e );
                        }
                    }

                }
                return false;
            }
        }

        public bool HasBaselineDuration
        {
            get
            {
                return baselineSettings.GetFloat( "baselineDuration" ).Valid;
            }
        }

        /// <summary>
        /// Throws before WaitStarted or after the wait has ended. With autoStartUsingConditions off
        /// it returns false without asking the conditions helper.
        /// </summary>
        public bool SignalConditionsMet()
        {
            lock (this)
            {
                if (signalConditionsHelper == null)
                    throw new InvalidOperationException( "Cannot check for conditions before the stability wait has started." );

                if (baselineSettings.getRawBoolean( "autoStartUsingConditions" ))
                    return signalConditionsHelper.SignalConditionsMet();

                return false;
            }
        }

        /// <summary>
        /// Follows the same throwing and autoStartUsingConditions rules as SignalConditionsMet.
        /// </summary>
        public bool HasSignalConditions
        {
            get
            {
                lock (this)
                {
                    if (signalConditionsHelper == null)
                        throw new InvalidOperationException( "Cannot check for conditions before the stability wait has started." );

                    if (baselineSettings.getRawBoolean( "autoStartUsingConditions" ))
                        return signalConditionsHelper.HasSignalConditions;

                    return false;
                }
            }
        }

        /// <summary>
        /// Unlike the condition checks, returns null instead of throwing when no wait is running.
        /// </summary>
        public ISignalConditionsDataProvider SignalConditionsDataProvider
        {
            get
            {
                lock (this)
                {
                    if (signalConditionsHelper != null)
                        return signalConditionsHelper.DataProviderProxy;
                    return null;
                }
            }
        }

        /// <summary>
        /// Creates the provider on the first read during collection and registers it for
        /// sponsorship; later reads return the same object until BaselineEnded. Returns null
        /// outside collection.
        /// </summary>
        public IBaselineDataProvider BaselineDataProvider
        {
            get
            {
                lock (this)
                {
                    if (baselineDataProvider == null && baselineFitHelper != null) {
                        baselineDataProvider = new BaselineDataProviderImpl( this, baselineFitHelper );
                        ServerSponsoredMbrObject.AddSponsorTo( baselineDataProvider );
                    }
                    return baselineDataProvider;
                }
            }
        }

        /// <summary>
        /// Read-only view of a running baseline for clients. Each call enters the owner's context
        /// first, and calls that read owner state also lock the owner, the same monitor that
        /// BaselineHelper's lock (this) uses.
        /// </summary>
        class BaselineDataProviderImpl : ServerSponsoredMbrObject, IBaselineDataProvider
        {
            BaselineHelper owner;
            BaselineFitHelper fitHelper;

            internal BaselineDataProviderImpl( BaselineHelper owner, BaselineFitHelper fitHelper )
            {
                this.owner = owner;
                this.fitHelper = fitHelper;
            }

            public SignalFitHelper.SignalFit GetSignalFit( int index )
            {
                using (owner.contextSwitcher.EnterContext())
                {
                    return fitHelper.GetSignalFit( index );
                }
            }

            /// <summary>
            /// Measured from the start time of the fit helper passed in at construction, not from
            /// the owner's current field.
            /// </summary>
            public double GetElapsedTime()
            {
                using (owner.contextSwitcher.EnterContext())
                {
                    lock (owner)
                    {
                        return AbsTime.GetDoubleAbsoluteTime() - fitHelper.StartTime;
                    }
                }
            }

            /// <summary>
            /// Duration minus elapsed time: 1800 with 600 elapsed gives 1200. The result is not
            /// clamped, so it turns negative once the duration has passed. Returns Undefined when
            /// no duration is stored or BaselineEnded has cleared the owner's fit helper. The
            /// nested GetElapsedTime call takes the owner's lock again, which a C# monitor allows
            /// on the thread already holding it.
            /// </summary>
            public DoubleEx GetTimeLeft()
            {
                using (owner.contextSwitcher.EnterContext())
                {
                    lock (owner)
                    {
                        CDouble duration = owner.baselineSettings.getFloat( "baselineDuration" );
                        if (duration != null && owner.baselineFitHelper != null) {
                            return duration.doubleValue() - GetElapsedTime();
                        }
                        else
                            return DoubleEx.Undefined;
                    }
                }
            }

            /// <summary>
            /// An index outside currentSignals throws IndexOutOfRangeException.
            /// </summary>
            public FloatValue GetCurrentSignal( int index )
            {
                using (owner.contextSwitcher.EnterContext())
                {
                    return owner.currentSignals[index];
                }
            }

        }
    }
}
