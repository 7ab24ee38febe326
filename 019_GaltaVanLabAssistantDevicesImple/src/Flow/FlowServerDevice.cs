/*
 * Runs a humidity flow unit as a server device. It keeps the unit's settings, live readings and
 * timed histories in one data set, and sends set points, mass flow, target temperature and vapor
 * pressure down to the unit. It also runs linear ramps on the unit and stepwise ramps through a
 * Stepper. The constructor opens the unit and sends its initial data, and Start then registers the
 * device and begins a periodic timer. Unit callbacks arrive through the nested Listener, and most
 * shared state is guarded by the unit's SyncRoot. History appends and value updates are queued on
 * one sequential worker.
 */
#region Using directives

using System;
using System.Threading;

using GaltaVan;
using GaltaVan.Configuration;
using GaltaVan.Core;
using GaltaVan.Diagnostics;
using GaltaVan.Rpc.Internal;
using GaltaVan.Rpc.Lightweight.Internal;
using GaltaVan.Rpc.Server;
using GaltaVan.Rpc;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.Mathematics;
using GaltaVan.ComputerSystems.Devices;

using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataLogging;
using GaltaVan.LabAssistant.DataLoggers;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.ComputerSystems;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Environment;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
using GaltaVan.LabAssistant.Devices.Implementations.ComputerSystems;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server;
using GaltaVan.LabAssistant.Server.ComputerSystems;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Util;


#endregion // Using directives

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow
{
    /// <summary>
    /// Subclasses supply the concrete FlowDeviceImpl, the default norm mass flow, the norm voltage
    /// and how the mode is transmitted.
    /// </summary>
    public abstract class FlowServerDevice : ServerDevice
    {
        /// <summary>
        /// Always set by the constructor. The two fields below are casts of it and stay null when
        /// the unit lacks heating or vapor pressure support.
        /// </summary>
        internal IFlowUnit unit;
        IHeatedUnit heatedUnit;
        IVaporPressureAwareUnit vaporPressureAwareUnit;
        Listener listener;

        FlowDeviceImpl deviceImpl;

        DataSet flowData;
        String[] capabilities;

        /// <summary>
        /// Created only in Start, so it is null until then; Disconnect checks for this.
        /// </summary>
        ITimer reportTimer;
        /// <summary>
        /// Once the last RH or temperature report is older than this, the timer re-appends the last
        /// value so the histories keep receiving points.
        /// </summary>
        readonly static TimeSpan MaxReportInterval = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Each appender queues its points on workPostponer rather than writing the history table
        /// directly.
        /// </summary>
        DelayedAppender m_rhHistory;
        DelayedAppender m_totalFlowHistory;
        /// <summary>
        /// Null on unheated units, since AddHistories creates it only when IsHeated.
        /// </summary>
        DelayedAppender heaterTemperatureHistory;
        DelayedAppender m_ADFlow1History;
        DelayedAppender m_ADFlow2History;
        DelayedAppender m_corrMeasuredFlow1History;
        DelayedAppender m_corrMeasuredFlow2History;
        DelayedAppender m_corrMeasuredTotalFlowHistory;
        DelayedAppender m_measuredRHHistory;

        internal FloatValue setPointTemperatureVal;
        FloatValue measuredTemperatureVal;
        DelayedSetter measuredTemperatureSetter;
        /// <summary>
        /// Thread-safe because these are written by transmit calls and read from listener
        /// callbacks; ReportMeasuredFlow reads the vapor pressure without taking SyncRoot.
        /// </summary>
        readonly ThreadSafeDouble m_currentTotalFlow = new ThreadSafeDouble();
        readonly ThreadSafeDouble m_currentVaporPressure = new ThreadSafeDouble();

        /// <summary>
        /// One sequential worker shared by every DelayedAppender and DelayedSetter of this device
        /// and its Listener, so their writes run in queue order.
        /// </summary>
        SequentialWorker workPostponer = new SequentialWorker();

        /// <summary>
        /// Each hasTick flag records whether its TickCount has been set yet; the timer ignores a
        /// timestamp whose flag is false.
        /// </summary>
        TickCount tickLastRHReport;
        bool hasTickLastRHReport;
        double lastReportedRH;

        TickCount tickLastTemperatureReport;
        bool hasTickLastTemperatureReport;
        double lastReportedTemperature;

        /// <summary>
        /// Throttles the timer's retransmission of target temperature and vapor pressure to once
        /// per 60 seconds.
        /// </summary>
        TickCount tickLastTargetTransmit;
        bool hasTickLastTargetTransmit;

        /// <summary>
        /// Non-null only between the start of a stepwise ramp and StopRamp.
        /// </summary>
        Stepper stepper;

        /// <summary>
        /// The unit's last reported remaining time of a linear ramp, and the moment it was
        /// recorded; GetRampStatus extrapolates from this pair.
        /// </summary>
        AbsTime timeLinRampTimeLeft = AbsTime.Now;
        double linRampTimeLeft = double.NaN;
        bool isLinearRampActive;
        /// <summary>
        /// Last ramp state published to the data set and deviceImpl. UpdateIsRampActive compares
        /// against it so started and ended reports are sent only on changes.
        /// </summary>
        bool lastSetIsRampActive;

        static IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(FlowServerDevice));

        /// <summary>
        /// The second base argument appends the unit's module number to a fixed prefix.
        /// </summary>
        internal FlowServerDevice( IFlowUnit unit )
            : base( "TM3811", "TMF" + unit.ModuleNumber, "" )
        {
            this.unit = unit;
            heatedUnit = unit as IHeatedUnit;
            vaporPressureAwareUnit = unit as IVaporPressureAwareUnit;
            // The sync root is shared with the unit, so locks taken here also serialize against
            // the unit's own locking.
            SetSyncRoot( unit.SyncRoot );

            workPostponer.Start( System.Threading.ThreadPriority.Normal, true, "Flow" );

            // Subscribed before init so a communication failure during startup already triggers
            // Disconnect.
            unit.CommunicationFailed += unit_CommunicationFailed;
            int version = unit.Version;
            init( version );
        }

        /// <summary>
        /// deviceImpl is created only after startupUnit, so it is still null while the unit is
        /// opened and the initial data is sent.
        /// </summary>
        void init( int version )
        {
            startupUnit();

            capabilities = new string[0];

            deviceImpl = CreateDeviceImpl();
        }

        /// <summary>
        /// Run after construction: it registers deviceImpl, which init creates, and starts the
        /// report timer with period argument 1000.
        /// </summary>
        protected void Start()
        {
            ServerDeviceManager.newDevice(this);
            DeviceManager.Local.AddDevice(DeviceImpl);

            isConnected = true;
            reportTimer = new VanillaTimer(this.reportTimer_Tick, 1000);
            reportTimer.Enabled = true;
        }

        internal abstract FlowDeviceImpl CreateDeviceImpl();

        internal bool IsHeated { get { return heatedUnit != null; } }
        internal bool IsVaporPressureAware { get { return vaporPressureAwareUnit != null; } }

        /// <summary>
        /// The order matters. The data set must exist before Listener is built, because its
        /// constructor looks up currentRH and measuredRH. The listener is added before Open so no
        /// early callbacks are missed, and the initial data goes out only once the unit is open.
        /// </summary>
        void startupUnit()
        {
            InitDataSet();
            InitLoggers();

            listener = new Listener( this );
            unit.AddListener( listener );

            unit.Open();

            TransmitInitialData();
        }


        bool isConnected;
        /// <summary>
        /// Runs at most once, guarded by isConnected; later communication failures do nothing.
        /// </summary>
        private void Disconnect()
        {
            if ( isConnected )
            {
                isConnected = false;

                // Make sure we do not receive events later on
                unit.CommunicationFailed -= unit_CommunicationFailed;

                if ( reportTimer != null )
                    reportTimer.Enabled = false;

                DeviceManager.Local.RemoveDevice( deviceImpl );
                ServerDeviceManager.lostDevice(this);
            }
        }


        /// <summary>
        /// Creates a timed history table in HistoriesData and wraps it in an appender that queues
        /// points on workPostponer.
        /// </summary>
        private DelayedAppender AddHistory(
            string tableName, 
            string localizedTableName, string yValuesName,
            string localizedYValuesName,
            string unit)
        {
            return new DelayedAppender(
                workPostponer,
                DataSetUtil.addTimedHistory(HistoriesData, tableName, localizedTableName,
                    yValuesName, localizedYValuesName, unit),
                yValuesName);
        }


        /// <summary>
        /// The RH history is built inline because its value axis uses a localized name from
        /// resources. The heater history exists only on heated units.
        /// </summary>
        void AddHistories()
        {
            DataSet dataSet = HistoriesData;

            m_rhHistory = new DelayedAppender(
                workPostponer,
                DataSetUtil.addTimedHistory(dataSet, "rh", "Set RH",
                    "rh", LabAssistantResources.GetDefaultString( "mf_relativeHumidity" ), "%" ),
                "rh");

            m_totalFlowHistory = AddHistory( 
                "totalFlow", "Set total flow", 
                "massFlow", "Mass flow", "l/s");

            if ( IsHeated )
            {
                heaterTemperatureHistory = new DelayedAppender(
                    workPostponer,
                    DataSetUtil.addTimedHistory(dataSet, "heaterTemperature",
                    "Heater temperature", "temperature", "Temperature", "°C"),
                    "temperature");
            }

            m_ADFlow1History = AddHistory("adFlow1", "AD Mass flow 1", "AD", null, null);
            m_ADFlow2History = AddHistory( "adFlow2", "AD Mass flow 2", "AD", null, null);
            m_corrMeasuredFlow1History = AddHistory(
                "corrMeasFlow1", "Corrected flow 1", "massFlow", 
                "Mass flow", "l/s");
            m_corrMeasuredFlow2History = AddHistory(
                "corrMeasFlow2", "Corrected flow 2", "massFlow", 
                "Mass flow", "l/s");
            m_corrMeasuredTotalFlowHistory = AddHistory(
                "corrMeasTotalFlow", "Corrected total flow", "massFlow", 
                "Mass flow", "l/s");
            m_measuredRHHistory = AddHistory(
               "measuredRH", "Measured RH",
               "rh", LabAssistantResources.GetDefaultString("mf_relativeHumidity"),
               "%");
        }

        #region Implementation of abstract methods

        /// <summary>
        /// Exposes the subclass's protected NormVoltage to other internal classes.
        /// </summary>
        internal double InternalNormVoltage
        {
            get
            {
                return NormVoltage;
            }
        }

        protected abstract double DefaultNormMassFlow { get; }
        protected abstract double NormVoltage { get; }

        /// <summary>
        /// Builds a root "FlowData" set holding the persistent, volatile and history sets. The same
        /// value is then reachable as "publicData.x" through PersistentData and as
        /// "persistentData.publicData.x" through FlowData. Heated units also get the target
        /// temperature block and the temperature values. Any DataSetException goes to
        /// Unexpected.exception instead of propagating.
        /// </summary>
        protected virtual void InitDataSet()
        {
            try
            {
                base.InitDataSet( false );

                flowData = new DataSet( "FlowData" );

                flowData.addValue(PersistentData, "persistentData");
                flowData.addValue(VolatileData, "volatileData");
                flowData.addValue(HistoriesData, "histories");

                DataSet persData = PersistentData;
                DataSet volData = VolatileData;

                DataSetUtil.addFloatValue( persData, "publicData.normMassFlow", DefaultNormMassFlow, "l/s" );
                DataSetUtil.addFloatValue( persData, "publicData.totalMassFlow", 2.777777777777778e-05, "l/s" );
                DataSetUtil.addFloatValue( persData, "publicData.setRH", 0.0 );
                DataSetUtil.addFloatValue( persData, "publicData.flowSwitchInterval", 10.0 );
                if( IsHeated )
                {
                    // Absolute temperature is added without a default value, so reading it may
                    // give null. GetTargetTemperature and GuessDestinationTemperature check for
                    // that.
                    DataSet tempTarget = DataSetUtil.addDataSet( persData, "publicData.targetTemperature" );
                    DataSetUtil.addFloatValue( tempTarget, "absoluteTemperature" );
                    DataSetUtil.addFloatValue( tempTarget, "relativeTemperature", 0.0 );
                    DataSetUtil.addBooleanValue( tempTarget, "useRelativeTemperature", true );
                }
                DataSetUtil.addBooleanValue( persData, "publicData.useRHCorrection", true );
                DataSetUtil.addStringValue( persData, "publicData.idDestinationDevice", null );

                DataSetUtil.addFloatValue( volData, "publicData.currentRH", 0.0 );
                if( IsHeated )
                {
                    setPointTemperatureVal = DataSetUtil.addFloatValue( volData, "publicData.currentTemperature" );
                }

                DataSetUtil.addFloatValue( volData, "publicData.measuredRH", 0.0 );
                if( IsHeated )
                {
                    measuredTemperatureVal = DataSetUtil.addFloatValue( volData, "publicData.measuredTemperature" );
                    measuredTemperatureSetter = new DelayedSetter(
                        workPostponer, measuredTemperatureVal, DelayedSetMethod.Latest);
                }

                DataSet rampData = DataSetUtil.addDataSet( persData, "publicData.ramp" );
                DataSetUtil.addFloatValue(rampData, "start", 0.0 );
                DataSetUtil.addFloatValue( rampData, "end", 100.0 );
                DataSetUtil.addFloatValue( rampData, "duration", 600.0 );
                DataSetUtil.addIntegerValue( rampData, "nSteps", 10 );
                DataSetUtil.addBooleanValue( rampData, "stepwise", false );

                DataSet currentRampData = DataSetUtil.addDataSet( volData, "publicData.currentRamp" );
                DataSetUtil.addBooleanValue( currentRampData, "isActive", false );

                AddHistories();

                // Must come after normMassFlow has been added above; ADToRawFlow reads the norm
                // mass flow through this cache.
                m_normMassflowCache = new FloatValueCache( PersistentData, "publicData.normMassFlow" );
            }
            catch( DataSetException ex ) { Unexpected.exception( ex ); }
        }

        #endregion

        #region Destination device

        Device destinationDevice;
        FloatValueCache m_normMassflowCache;

        /// <summary>
        /// The getter resolves the device lazily from the stored id under SyncRoot. If the lookup
        /// finds nothing, the field stays null and the next read tries again. The setter stores the
        /// id, or null for no device, caches the device and reports success. Any exception is
        /// passed to ActionFailure rather than thrown.
        /// </summary>
        internal Device DestinationDevice
        {
            get
            {
                using( TrackedMonitorLock l = SyncRoot.Lock() )
                {
                    if( destinationDevice == null )
                    {
                        string id = FlowData.getString( "persistentData.publicData.idDestinationDevice" );
                        destinationDevice = DeviceManager.Local.GetDeviceWithId( id );
                    }
                    return destinationDevice;
                }
            }
            set
            {
                try
                {
                    string idNew = null;

                    using( TrackedMonitorLock l = SyncRoot.Lock() )
                    {
                        if( value != null ) idNew = value.IdDevice;
                        FlowData.setString( "persistentData.publicData.idDestinationDevice", idNew );
                        destinationDevice = value;
                    }

                    String destinationName = value != null ? value.Name : "Unknown";

                    ActionSuccess( String.Format(
                        "Destination device was set to \"{0}\", id: \"{1}\"", destinationName, idNew ) );
                }
                catch(Exception e)
                {
                    ActionFailure("Failed to change DestinationDevice", e);
                }
            }
        }

        /// <summary>
        /// Walks from the destination device up through the first container of each device until
        /// one can read a target temperature. It returns NaN when there is no destination or the
        /// chain ends without such a reader.
        /// </summary>
        protected double GetDestinationTemperature()
        {
            Device current = DestinationDevice;
            while( current != null )
            {
                if( current is ITargetTemperatureReader )
                {
                    ITargetTemperatureReader reader = (ITargetTemperatureReader)current;
                    // The read runs inside an internal session.
                    using( SessionAndContextKeeper context = SessionTracker.BeginInternalSession() )
                    {
                        return reader.readTargetTemperature();
                    }
                }
                var containerDevs = current.GetContainerDevices();
                if( containerDevs.Length == 0 )
                    break;
                current = containerDevs[ 0 ];
            }
            return double.NaN;
        }

        /// <summary>
        /// Unheated units use the destination temperature. Heated units use it only in relative
        /// mode, and otherwise, or when it is unavailable, fall back to the absolute target. When
        /// no value is found it returns 25.
        /// </summary>
        protected double GuessDestinationTemperature()
        {
            if ( !IsHeated )
            {
                double destinationTemperature = GetDestinationTemperature();
                if ( !double.IsNaN(destinationTemperature) )
                    return destinationTemperature;
            }
            else
            {
                DataSet target = PersistentData.getDataSet("publicData.targetTemperature");
                bool useRelativeTarget = target.getRawBoolean("useRelativeTemperature");
                if( useRelativeTarget )
                {
                    double destTemp = GetDestinationTemperature();
                    if( !double.IsNaN( destTemp ) )
                        return destTemp;
                }
                CDouble absTemp = target.getFloat( "absoluteTemperature" );
                if( absTemp != null )
                    return absTemp.doubleValue();
            }
            return 25;
        }

        /// <summary>
        /// In relative mode the result is destination plus offset, for example 37 + 2 = 39. If the
        /// destination or offset is missing, it falls back to the absolute target. It returns 0
        /// when that is null too, or when the unit is not heated.
        /// </summary>
        protected double GetTargetTemperature()
        {
            if( IsHeated )
            {
                DataSet target = PersistentData.getDataSet( "publicData.targetTemperature" );
                if( target.getRawBoolean( "useRelativeTemperature" ) )
                {
                    CDouble relTarget = target.getFloat( "relativeTemperature" );
                    double destTarget = GetDestinationTemperature();
                    if( !double.IsNaN( destTarget ) && relTarget != null )
                        return destTarget + relTarget.doubleValue();
                }
                CDouble t = target.getFloat( "absoluteTemperature" );
                if( t != null )
                    return t.doubleValue();
            }
            return 0;
        }

        /// <summary>
        /// Evaluates a fourth-order polynomial in the temperature using the static coefficients A
        /// and B1 to B4, and divides the result by 101325.
        /// </summary>
        double GetPWoP0( double temperature )
        {
            var t = temperature;
            return ( A + B1 * t + B2 * t * t + B3 * t * t * t + B4 * t * t * t * t ) / 101325;
        }

        /// <summary>
        /// With RH correction off the value sent is 0. The value is always stored in
        /// m_currentVaporPressure, which ReportMeasuredFlow uses even when the unit is not
        /// vapor-pressure aware.
        /// </summary>
        internal void TransmitVaporPressure()
        {
            double pWoP0 = 0;
            var useRHCorrection = PersistentData.getRawBoolean( "publicData.useRHCorrection" );
            if( useRHCorrection )
            {
                double temperature = GuessDestinationTemperature();
                pWoP0 = GetPWoP0( temperature );
            }
            if( IsVaporPressureAware )
                vaporPressureAwareUnit.SetVaporPressure( pWoP0 );
            m_currentVaporPressure.Value = pWoP0;
        }


        /// <summary>
        /// Computing, sending and timestamping happen under one lock. This keeps the timer's
        /// 60-second check consistent with the value actually sent. Unheated units do nothing here,
        /// so hasTickLastTargetTransmit stays false and the timer calls this every tick.
        /// </summary>
        internal void TransmitTargetTemperature()
        {
            if( IsHeated )
            {
                double target;
                using( TrackedMonitorLock l = SyncRoot.Lock() )
                {
                    target = GetTargetTemperature();
                    heatedUnit.SetTargetTemperature( target );
                    tickLastTargetTransmit = TickCount.Now;
                    hasTickLastTargetTransmit = true;
                    setPointTemperatureVal.Set( target );
                }
            }
        }

        #endregion // Destination device

        internal void InternalTransmitMode()
        {
            TransmitMode();
        }

        abstract protected void TransmitMode();

        /// <summary>
        /// Scales the stored total flow into the unit's voltage range. For example, a total of
        /// 0.001 with norm mass flow 0.002 and norm voltage 5 sends 2.5.
        /// </summary>
        internal void TransmitTotalMassflow()
        {
            double normMassFlow = PersistentData.getRawFloat( "publicData.normMassFlow" );
            double normVoltage = NormVoltage;

            double totalMassflow = PersistentData.getRawFloat( "publicData.totalMassFlow" );
            m_currentTotalFlow.Value = totalMassflow;

            unit.SetTotalMassflow( totalMassflow * normVoltage / normMassFlow );
        }

        /// <summary>
        /// Runs during startup, after the unit is opened.
        /// </summary>
        protected virtual void TransmitInitialData()
        {
            TransmitMode();
            
            if( IsHeated )
            {
                var target = PersistentData.getDataSet( "publicData.targetTemperature" );
                // In absolute mode the stored target goes straight to the unit here;
                // TransmitTargetTemperature below sends it again from the target computation.
                if( target.getRawBoolean( "useRelativeTemperature" ) == false )
                {
                    var absTemp = target.getRawFloat( "absoluteTemperature" );
                    heatedUnit.SetTargetTemperature( absTemp );
                }
            }

            // The set RH is stored in percent but the unit takes a fraction, so 40 becomes 0.4.
            var setRH = PersistentData.getRawFloat( "publicData.setRH" );

            VolatileData.setFloat( "publicData.currentRH", setRH );
            unit.SetRH( setRH / 100 );

            TransmitTotalMassflow();
            TransmitTargetTemperature();
            TransmitVaporPressure();
        }

        internal FlowDeviceImpl DeviceImpl
        {
            get { return deviceImpl; }
        }

        internal DataSet FlowData
        {
            get { return flowData; }
        }

        protected override void ReportNameChanged(string name, string shortName)
        {
            DeviceImpl.ReportNameChanged(name, shortName);
        }

        #region Listener

        /// <summary>
        /// Receives unit callbacks. It converts RH fractions to percent, pushes them into the
        /// volatile values through delayed setters, and forwards temperature, flow and ramp events
        /// to the owner. Callback time arguments are not used; each event is stamped with
        /// AbsTime.Now.
        /// </summary>
        private sealed class Listener : IHeatedFlowUnitListener
        {
            FlowServerDevice owner;
            FloatValue rhValue;
            DelayedSetter rhValueSetter;
            FloatValue measuredRHValue;
            DelayedSetter measuredRHValueSetter;

            internal Listener( FlowServerDevice owner )
            {
                this.owner = owner;
                // These lookups need InitDataSet to have run already, which startupUnit ensures.
                rhValue = (FloatValue)owner.FlowData.getValue("volatileData.publicData.currentRH");
                rhValueSetter = new DelayedSetter(
                    owner.workPostponer, rhValue, DelayedSetMethod.Latest);

                measuredRHValue = (FloatValue)owner.FlowData.getValue("volatileData.publicData.measuredRH");
                measuredRHValueSetter = new DelayedSetter(
                    owner.workPostponer, measuredRHValue, DelayedSetMethod.Latest);
            }

            public void OnTemperature(double time, double temperature)
            {
                if( owner.IsHeated )
                {
                    AbsTime now = AbsTime.Now;
                    owner.ReportTemperature( now, temperature );
                }
            }

            public void OnRH(double time, double rh)
            {
                {
                    AbsTime now = AbsTime.Now;

                    // The same reading goes to both the set-RH value and the measured-RH value.
                    rhValueSetter.Set( rh * 100 );
                    measuredRHValueSetter.Set( rh * 100 );
                    owner.ReportRH( now, rh * 100 );
                    // An RH reading also drives a pending stepwise ramp, in addition to the
                    // timer's polling.
                    using( TrackedMonitorLock l = owner.SyncRoot.Lock() )
                    {
                        if( owner.stepper != null )
                        {
                            now = AbsTime.Now;
                            owner.stepper.Poll( now );
                        }
                    }
                }
            }

            public void OnMeasuredFlow(double time, double flow1, double flow2)
            {
                AbsTime now = AbsTime.Now;

                owner.ReportMeasuredFlow( now, flow1, flow2 );
            }

            /// <summary>
            /// Any remaining-time report marks a linear ramp as active. UpdateIsRampActive is
            /// called only when the ramp was not active before, so repeated reports do not
            /// re-announce the start.
            /// </summary>
            public void OnRampState(double time, double timeLeft)
            {
                using( TrackedMonitorLock l = owner.SyncRoot.Lock() )
                {
                    owner.linRampTimeLeft = timeLeft;
                    owner.timeLinRampTimeLeft = AbsTime.Now;

                    bool oldIsLinearRampActive = owner.isLinearRampActive;
                    owner.isLinearRampActive = true;

                    if( !oldIsLinearRampActive )
                    {
                        owner.UpdateIsRampActive();
                    }
                }
            }

            public void OnRampEnded(double time, double finalRH)
            {
                // A NaN final RH leaves the displayed RH values unchanged. The target-reached
                // report below still receives the raw fraction, NaN or not.
                if ( !double.IsNaN(finalRH) )
                {
                    rhValueSetter.Set(finalRH * 100);
                    measuredRHValueSetter.Set( finalRH * 100 );
                }

                using (TrackedMonitorLock l = owner.SyncRoot.Lock())
                {
                    owner.linRampTimeLeft = double.NaN;
                    owner.isLinearRampActive = false;

                    owner.UpdateIsRampActive();
                }

                AbsTime now = AbsTime.Now;
                owner.deviceImpl.ReportTargetReached(now, finalRH);
            }
        }

        #endregion // Listener

        /// <summary>
        /// Appends the current total flow alongside each RH point so both histories share
        /// timestamps. The timer calls this directly to re-append the last RH without touching the
        /// report timestamp.
        /// </summary>
        void DoReportRH(AbsTime time, double rh)
        {
            using( TrackedMonitorLock l = SyncRoot.Lock() )
            {
                m_rhHistory.Append( time, rh );
                m_totalFlowHistory.Append( time, m_currentTotalFlow.Value );
            }
        }

        /// <summary>
        /// Records when and what was last reported, so the timer can repeat the value once it is
        /// older than MaxReportInterval.
        /// </summary>
        void ReportRH(AbsTime time, double rh)
        {
            using (TrackedMonitorLock l = SyncRoot.Lock())
            {
                tickLastRHReport = TickCount.Now;
                hasTickLastRHReport = true;
                lastReportedRH = rh;
                DoReportRH(time, rh);
            }
        }

        /// <summary>
        /// Scales an AD reading by the cached norm mass flow. If that value is not available it
        /// returns 0.
        /// </summary>
        double ADToRawFlow( double ad )
        {
            double? normMassFlow = m_normMassflowCache.Value;
            if( !normMassFlow.HasValue )
                return 0;
            var result = ad * normMassFlow.Value;
            return result;
        }

        /// <summary>
        /// Flow 2 is divided by one minus the stored vapor pressure. The measured RH is flow 2's
        /// share of the total, or 0 when the total is not positive. For example, 0.6 and 0.38 with
        /// vapor pressure 0.05 give corrFlow2 0.4, a total of 1.0 and 40%.
        /// </summary>
        void ReportMeasuredFlow( AbsTime time, double adFlow1, double adFlow2 )
        {
            var calFlow1 = ADToRawFlow( adFlow1 );
            var calFlow2 = ADToRawFlow( adFlow2 );

            var currentVaporPressure = m_currentVaporPressure.Value;

            // Flow 1 is already converted vapor pressure corrected,
            // flow 2 is humid
            double corrFlow1 = calFlow1;
            double corrFlow2 = calFlow2 / ( 1 - currentVaporPressure );

            double totalFlow = corrFlow1 + corrFlow2;

            double percentRH = 0;
            if( totalFlow > 0 )
                percentRH = ( 100.0 * corrFlow2 ) / totalFlow;

            m_ADFlow1History.Append( time, adFlow1 );
            m_ADFlow2History.Append( time, adFlow2 );

            m_corrMeasuredFlow1History.Append( time, corrFlow1 );
            m_corrMeasuredFlow2History.Append( time, corrFlow2 );
            m_corrMeasuredTotalFlowHistory.Append( time, totalFlow );

            m_measuredRHHistory.Append( time, percentRH );
        }

        /// <summary>
        /// The timer calls this to repeat the last temperature. ReportTemperature calls it for each
        /// new reading.
        /// </summary>
        void DoReportTemperature( AbsTime time, double temperature )
        {
            if( !IsHeated )
                return;

            using (TrackedMonitorLock l = SyncRoot.Lock())
            {
                heaterTemperatureHistory.Append(time, temperature);
                measuredTemperatureSetter.Set(temperature);
            }
        }

        void ReportTemperature( AbsTime time, double temperature )
        {
            if( !IsHeated )
                return;

            using( TrackedMonitorLock l = SyncRoot.Lock() )
            {
                tickLastTemperatureReport = TickCount.Now;
                hasTickLastTemperatureReport = true;
                lastReportedTemperature = temperature;
                DoReportTemperature( time, temperature );                
            }
        }

        /// <summary>
        /// Runs periodically inside an internal session and under SyncRoot. Each tick re-appends
        /// stale RH and temperature, retransmits target temperature and vapor pressure when due,
        /// and polls the stepper. Exceptions are only logged, so a failing tick does not stop the
        /// timer.
        /// </summary>
        void reportTimer_Tick(object source, EventArgs e)
        {
            try
            {
                using( SessionAndContextKeeper sessionContext = SessionTracker.BeginInternalSession() )
                {
                    using (TrackedMonitorLock l = SyncRoot.Lock())
                    {
                        if( hasTickLastRHReport )
                        {
                            TimeSpan age = TickCount.Now - tickLastRHReport;
                            if( age > MaxReportInterval )
                            {
                                DoReportRH( AbsTime.Now, lastReportedRH );
                            }
                        }

                        if( IsHeated && hasTickLastTemperatureReport )
                        {
                            TimeSpan age = TickCount.Now - tickLastTemperatureReport;
                            if( age > MaxReportInterval )
                            {
                                DoReportTemperature( AbsTime.Now, lastReportedTemperature );
                            }
                        }

                        // Retransmit any vapor pressure and destination temperature changes to the device.
                        if( !hasTickLastTargetTransmit || ( ( TickCount.Now - tickLastTargetTransmit ) > TimeSpan.FromSeconds( 60 ) ) )
                        {
                            TransmitTargetTemperature();
                            TransmitVaporPressure();
                        }

                        if( stepper != null )
                        {
                            AbsTime now = AbsTime.Now;
                            stepper.Poll( now );
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                // RPC failures are logged at Info level; any other failure at Warn.
                if( ex is RPCException )
                    dbgLogger.Info( "Timer update caused RPCException.", ex );
                else
                    dbgLogger.Warn("Timer update failed.", ex);
            }
        }

        private void unit_CommunicationFailed(object sender, EventArgs e)
        {
            Disconnect();
        }

        #region Linear Ramps

        /// <summary>
        /// Validation errors are thrown and caught within this method. Like unit failures, they
        /// reach the caller only through ActionFailure and are not rethrown.
        /// </summary>
        internal void StartLinearRamp( double start, double end, double duration )
        {
            try
            {
                if ( duration <= 0 )
                    throw new ArgumentException( "Duration must be positive" );
                if( start < 0 || start > 100 )
                    throw new ArgumentException( "Start must be between 0% and 100%" );
                if( end < 0 || end > 100 )
                    throw new ArgumentException( "End must be between 0% and 100%" );
                if( end == start )
                    throw new ArgumentException( "Start must differ from end" );

                // Any previous ramp is stopped first. StopRamp reports its own failures and does
                // not throw, so the new ramp proceeds even if stopping failed.
                StopRamp();

                using( TrackedMonitorLock l = SyncRoot.Lock() )
                {
                    DataSet rampData = FlowData.getDataSet("persistentData.publicData.ramp");
                    using( rampData.Lock() )
                    {
                        rampData.setFloat("start", start);
                        rampData.setFloat("end", end);
                        rampData.setFloat("duration", duration);
                        rampData.setBoolean("stepwise", false);
                    }

                    DataSet currentRampData = FlowData.getDataSet( "volatileData.publicData.currentRamp" );

                    // The ramp's end value becomes the stored set RH before the unit is asked to
                    // ramp.
                    FlowData.setFloat( "persistentData.publicData.setRH", end );
                    isLinearRampActive = true;

                    // Seeds the remaining time so GetRampStatus has a value before the unit's
                    // first ramp-state callback.
                    linRampTimeLeft = duration;
                    timeLinRampTimeLeft = AbsTime.Now;

                    try
                    {
                        // The unit takes RH as fractions while the ramp data keeps percent.
                        unit.StartRHRamp( start / 100, end / 100, duration );
                    }
                    catch( Exception )
                    {
                        // The active flag is cleared if the unit refuses the ramp. The ramp
                        // parameters and set RH written above are left as stored.
                        isLinearRampActive = false;
                        throw;
                    }

                    UpdateIsRampActive();
                }

                this.ActionSuccess( String.Format(
                    "Started linear ramp from {0}% to {1}% over {2}s",
                    start, end, duration ) );
            }
            catch(Exception e)
            {
                this.ActionFailure( String.Format(
                    "Failed to start linear ramp from {0}% to {1}% over {2}s",
                    start, end, duration ), e );
            }
        }

        #endregion // Linear Ramps

        #region Stepwise Ramps

        /// <summary>
        /// Same validation and failure handling as StartLinearRamp, with a positive step count also
        /// required. The steps are driven by the Stepper, which is polled from RH callbacks and the
        /// timer, rather than by the unit.
        /// </summary>
        internal void StartStepwiseRamp( double start, double end, double duration, int nSteps )
        {
            try
            {
                if ( duration <= 0 )
                    throw new ArgumentException( "Duration must be positive" );
                if( nSteps <= 0 )
                    throw new ArgumentException( "Number of steps must be positive" );
                if( start < 0 || start > 100 )
                    throw new ArgumentException( "Start must be between 0% and 100%" );
                if( end < 0 || end > 100 )
                    throw new ArgumentException( "End must be between 0% and 100%" );
                if( end == start )
                    throw new ArgumentException( "Start must differ from end" );

                StopRamp();

                using( TrackedMonitorLock l = SyncRoot.Lock() )
                {
                    DataSet rampData = FlowData.getDataSet("persistentData.publicData.ramp");
                    using( rampData.Lock() )
                    {
                        rampData.setFloat("start", start);
                        rampData.setFloat("end", end);
                        rampData.setFloat("duration", duration);
                        rampData.setInteger("nSteps", nSteps);
                        rampData.setBoolean("stepwise", true);
                    }

                    DataSet currentRampData = FlowData.getDataSet( "volatileData.publicData.currentRamp" );

                    FlowData.setFloat( "persistentData.publicData.setRH", end );
                    stepper = new Stepper( this, start, end, duration, nSteps );
                    stepper.Start();
                    UpdateIsRampActive();
                }

                this.ActionSuccess( String.Format(
                    "Started stepwise ramp from {0}% to {1}%, nSteps: {2}, duration: {3}s",
                    start, end, nSteps, duration ) );
            }
            catch( Exception e )
            {
                this.ActionFailure( String.Format(
                    "Failed to start stepwise ramp from {0}% to {1}%, nSteps: {2}, duration: {3}s",
                    start, end, nSteps, duration ), e );
            }
        }

        /// <summary>
        /// Reports the abort only if a ramp was published as active. It then drops the stepper and
        /// tells the unit to stop, outside the lock. This method does not clear isLinearRampActive.
        /// </summary>
        internal void StopRamp()
        {
            try
            {
                if( lastSetIsRampActive )
                    deviceImpl.ReportRampAborted();

                using( TrackedMonitorLock l = SyncRoot.Lock() )
                {
                    if( stepper != null )
                    {
                        if( stepper.IsActive )
                            stepper.Stop();

                        stepper = null;
                    }
                }

                unit.StopRHRamp();

                this.ActionSuccess( "Stopped RH ramp" );
            }
            catch(Exception e)
            {
                this.ActionFailure( "Failed to stop RH ramp", e );
            }
        }

        /// <summary>
        /// Returns null unless a ramp is published as active, or when a stepwise ramp has no active
        /// stepper. For a linear ramp, the time since the last callback is subtracted: a remaining
        /// time of 600 with an elapsed difference of 30 gives 570.
        /// </summary>
        internal RampStatus GetRampStatus()
        {
            using( TrackedMonitorLock l = SyncRoot.Lock() )
            {
                if( !lastSetIsRampActive )
                    return null;

                DataSet rampData = PersistentData.getDataSet( "publicData.ramp" );
                
                double start = rampData.getRawFloat( "start" );
                double end = rampData.getRawFloat( "end" );
                double duration = rampData.getRawFloat( "duration" );
                bool stepwise = rampData.getRawBoolean( "stepwise" );
                CInteger nStepsObj = rampData.getInteger( "nSteps" );
                // A missing step count is reported as 1.
                int nSteps = nStepsObj != null ? nStepsObj.intValue() : 1;

                int currentStep = 0;

                double timeLeft = double.NaN;
                if( stepwise )
                {
                    if( stepper == null || !stepper.IsActive )
                        return null;

                    AbsTime now = AbsTime.Now;
                    currentStep = stepper.NumPerformedSteps;
                    timeLeft = stepper.GetTimeLeft( now );
                }
                else
                {
                    AbsTime now = AbsTime.Now;
                    double elapsed = now.ToDouble() - timeLinRampTimeLeft.ToDouble();
                    timeLeft = linRampTimeLeft - elapsed;
                }

                return new RampStatus(
                    start, end, duration, stepwise, nSteps, currentStep, timeLeft );
            }
        }

        /// <summary>
        /// Publishes the combined linear or stepwise state only when it changes.
        /// lastSetIsRampActive is updated before GetRampStatus runs, because that method returns
        /// null while it is false. When a ramp ends the status is therefore null, so the last valid
        /// status saved at start is reported instead.
        /// </summary>
        internal void UpdateIsRampActive()
        {
            using( TrackedMonitorLock l = SyncRoot.Lock() )
            {
                bool isRampActive = isLinearRampActive;
                if( stepper != null )
                    isRampActive |= stepper.IsActive;

                if( isRampActive != lastSetIsRampActive )
                {
                    lastSetIsRampActive = isRampActive;

                    FlowData.setBoolean( "volatileData.publicData.currentRamp.isActive", isRampActive );

                    RampStatus rampStatus = GetRampStatus();
                    if( isRampActive )
                    {
                        deviceImpl.ReportRampStarted( rampStatus );

                        if( rampStatus != null )
                            lastValidRampStatus = rampStatus;
                    }
                    else
                    {
                        deviceImpl.ReportRampEnded( lastValidRampStatus );
                        lastValidRampStatus = null;
                    }
                }
            }
        }

        /// <summary>
        /// Set when a ramp is reported started and cleared when it is reported ended.
        /// </summary>
        RampStatus lastValidRampStatus;

        #endregion // Stepwise Ramps

        #region Set Point and Measured Temperature

        /// <summary>
        /// Only values of 100 or more are rejected, and this exception is not caught here. Saving
        /// the value also switches the device to absolute mode.
        /// </summary>
        internal void SetTargetTemperature( double temperature )
        {
            if( temperature >= 100 )
                throw new ArgumentException( "Temperature must be less than 100" );

            DataSet target = FlowData.getDataSet( "persistentData.publicData.targetTemperature" );
            using( target.Lock() )
            {
                target.setFloat( "absoluteTemperature", temperature );
                target.setBoolean( "useRelativeTemperature", false );
            }

            TransmitTargetTemperature();
        }

        /// <summary>
        /// Switches to relative mode. The effective target then becomes the destination temperature
        /// plus this offset.
        /// </summary>
        internal void SetRelativeTargetTemperature( double relativeTemperature )
        {
            DataSet target = FlowData.getDataSet( "persistentData.publicData.targetTemperature" );
            using( target.Lock() )
            {
                target.setFloat( "relativeTemperature", relativeTemperature );
                target.setBoolean( "useRelativeTemperature", true );
            }

            TransmitTargetTemperature();
        }

        #endregion // Set Point and Measured Temperature

        #region Extra computation methods

        /// <summary>
        /// Coefficients of the polynomial evaluated in GetPWoP0.
        /// </summary>
        static double A = 645.42657;
        static double B1 = 17.11255;
        static double B2 = 3.65978;
        static double B3 = -0.03535;
        static double B4 = 0.000976807;

        #endregion // Extra computation methods
    }
}
