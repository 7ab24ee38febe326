/*
 * Wraps a model-based heatsink regulator for the ampoule peltier so it can be switched on and off
 * and fed with measurements under the calorimeter server's lock. Turning Enabled on does several
 * things before building a ModeledHeatsinkRegulator. It reads default and last dynamics parameters
 * from persistent calibration data, takes the peltier regulator's time constant and Seebeck value,
 * and works out an ampoule Seebeck value from the current temperature. Turning it off drops the
 * regulator. Test then drives the regulator on each sample and mirrors its active parameters into
 * volatile data through delayed setters. A trust flag decides whether stored last parameters are
 * reused or searched for again.
 */
using System.Diagnostics.Contracts;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
    using GaltaVan.LabAssistant.DataSets;
    using GaltaVan.LabAssistant.Util;
    using GaltaVan.Diagnostics;
    using GaltaVan.DataSets;
    using GaltaVan.Util;

    /// <summary>
    /// A MPR is a peltier regulator.
    /// Its input is the feedback, and uPeltier_- and uCalFb are output.
    /// uMeta = uPeltier_ - uCalFb is the desired input
    /// uPeltier = uCalFb + uMeta is the output
    /// </summary>
    internal class MetaPeltierRegulator3
    {
        /// <summary>
        /// Owning server, which supplies the sync lock, the calibration data, the temperature, the
        /// plain peltier regulator and the enabled-change notification.
        /// </summary>
        readonly CalorimeterSupervisorServer m_server;
        internal MetaPeltierRegulator3(CalorimeterSupervisorServer server)
        {
            m_server = server;
        }


        /// <summary>
        /// Read through the server on each access, so it reflects whatever regulator the server
        /// holds at that moment.
        /// </summary>
        private PeltierRegulator PeltierRegulator
        {
            get
            {
                return m_server.PeltierRegulator;
            }
        }


        /// <summary>
        /// Determines ampoule peltier element type, given factory calibration.
        /// </summary>
        /// <returns>Undefined if ampoule peltier element type is not factory calibrated.</returns>
        private PeltierElementType GetAmpoulePeltierElementType()
        {
            // Both an invalid stored value and a value outside the enum map to Undefined, so
            // callers never cast an unknown number to the enum.
            IntEx ampoulePeltierTypeEx = m_server.device.CalData.GetIntEx(@"persistentData.publicData.ampoulePeltierType");
            if (ampoulePeltierTypeEx.Valid
                && System.Enum.IsDefined(typeof(PeltierElementType), ampoulePeltierTypeEx.Value))
            {
                return (PeltierElementType)ampoulePeltierTypeEx.Value;
            }
            else
            {
                return PeltierElementType.Undefined;
            }
        }


        /// <summary>
        /// Calculates ampoule Seebeck coefficient, given temp, ampoule peltier element type and factory polynomials.
        /// </summary>
        /// <returns>Null iff calculation failed.</returns>
        private double? CalculateAmpouleSeebeckNullable()
        {
            // Adds 273.15 to the server temperature to get kelvin, e.g. 25 gives 298.15, which is
            // what the factory Seebeck polynomials are evaluated at.
            double T = m_server.getTemperature(AbsTime.Undefined) + 273.15;
            double? ampouleSeebeck = null;
            // An invalid temperature skips evaluation and leaves the result null.
            if (DoubleUtilities.IsValid(T))
            {
                PeltierElementType ampouleType = GetAmpoulePeltierElementType();

                // Undefined, or any type without a case, matches nothing, so the result stays
                // null.
                switch (ampouleType)
                {
                    case PeltierElementType.Type1:
                        ampouleSeebeck = PeltierFactoryData.EvaluateSeebeck(T, PeltierFactoryData.PeltierPadType.Melcor65Rod);
                        break;
                    case PeltierElementType.Type2:
                        ampouleSeebeck = PeltierFactoryData.EvaluateSeebeck(T, PeltierFactoryData.PeltierPadType.Russ128Rod);
                        break;
                    case PeltierElementType.Type3:
                        ampouleSeebeck = PeltierFactoryData.EvaluateSeebeck(T, PeltierFactoryData.PeltierPadType.Russ127Rod);
                        break;
                }
            }

            return ampouleSeebeck;
        }

        double CalculateAmpouleSeebeck()
        {
            double? seebeck = CalculateAmpouleSeebeckNullable();

            // Null covers both an invalid temperature and an unknown element type. In either case
            // the regulator is still built, using the fixed fallback 0.05 and logging a warning.
            if (seebeck == null)
            {
                dbgLogger.Warn("Failed to calculate ampoule seebeck");
                return 0.05;
            }

            return (double)seebeck;
        }


        private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(MetaPeltierRegulator3));


        private ModeledHeatsinkRegulator modeledRegulator;
        bool isEnabled;
        internal bool Enabled
        {
            get
            {
                using (TrackedMonitorLock syncLock = m_server.SyncRoot.Lock())
                {
                    return isEnabled;
                }
            }

            set
            {
                using (TrackedMonitorLock syncLock = m_server.SyncRoot.Lock())
                {
                    // Returns early when the state would not change, so calibration data is not
                    // read needlessly.
                    if (isEnabled == value)
                    {
                        return;
                    }
                }

                // Calibration data is read and parsed outside the lock so the lock is not held
                // during this work. Because of that, the state is checked again once the lock is
                // retaken.
                DataSet metaPeltierData = m_server.device.CalData.getDataSet(@"persistentData.publicData.peltierRegulationData.meta");

                // A broken defaultPars set falls back to the static defaults. A broken lastPars
                // set yields null, which forces FindParameters below.
                HeatsinkRegulationDynamicsParameters defaultPars = ParsePars(metaPeltierData.getDataSet(@"defaultPars"), false);
                HeatsinkRegulationDynamicsParameters lastPars = ParsePars(metaPeltierData.getDataSet(@"lastPars"), true);

                double uncalFbTimeConstant = PeltierRegulator.HeatsinkUnregulatedTimeConstant;
                double seebeckPeltier = PeltierRegulator.PeltierSeebeck;
                double seebeckAmpoule = CalculateAmpouleSeebeck();
                ModeledHeatsinkRegulator.Mode mode = ModeledHeatsinkRegulator.Mode.FindParameters;

                // Stored last parameters are reused only after TrustParameters or HackBeDoneWithIt
                // and before any InvalidateLastPars or SetDefaultParameters. Otherwise the
                // regulator starts by finding parameters.
                if (areLastParsTrustworthy && lastPars != null)
                {
                    mode = ModeledHeatsinkRegulator.Mode.UseParameters;
                }

                using (TrackedMonitorLock syncLock = m_server.SyncRoot.Lock())
                {
                    // Another caller may have changed the state while the lock was released;
                    // returning here avoids building a second regulator or reporting a change
                    // twice.
                    if (isEnabled == value)
                    {
                        return;
                    }
                    isEnabled = value;
                    if (isEnabled)
                    {
                        modeledRegulator = new ModeledHeatsinkRegulator(mode, defaultPars, lastPars, uncalFbTimeConstant, seebeckPeltier, seebeckAmpoule);
                    }
                    else
                    {
                        modeledRegulator = null;
                    }
                    // Raised under the lock and only when the state actually changed.
                    m_server.ReportMetaPeltierRegulatorEnabledChanged();
                }
            }
        }



        /// <summary>
        /// K_da and K_dr are stored negated and ParsePars negates them again on read. For example,
        /// a K_da of -2.0 is written as 2.0 and read back as -2.0.
        /// </summary>
        private static void SetParameters(HeatsinkRegulationDynamicsParameters pars, DataSet dynParsData)
        {
            dynParsData.setFloat(@"k_da", -pars.K_da);
            dynParsData.setFloat(@"k_dr", -pars.K_dr);
            dynParsData.setFloat(@"tauHeatsinkToReg", pars.TauHeatsinkToReg);
            dynParsData.setFloat(@"tauRegToHeatsink", pars.TauRegToHeatsink);
            dynParsData.setFloat(@"tauHeatsinkToAmpoule", pars.TauHeatsinkToAmpoule);
            dynParsData.setFloat(@"uHeatsinkOffset", pars.UHeatsinkOffset);
        }

        /// <summary>
        /// Starts false, so the first enable after construction finds parameters instead of
        /// trusting the stored lastPars.
        /// </summary>
        bool areLastParsTrustworthy = false;
        internal void InvalidateLastPars()
        {
            areLastParsTrustworthy = false;
        }

        internal void SetDefaultParameters(HeatsinkRegulationDynamicsParameters pars)
        {
            DataSet metaPeltierData = m_server.device.CalData.getDataSet(@"persistentData.publicData.peltierRegulationData.meta");

            // Only the persistent defaultPars are written; nothing here passes them to a running
            // regulator, so they take effect when Enabled next builds one.
            DataSet dynParsData = metaPeltierData.getDataSet(@"defaultPars");
            SetParameters(pars, dynParsData);
            // New defaults make the saved last parameters stale, so the next enable falls back to
            // FindParameters.
            InvalidateLastPars();
        }


        internal void TrustParameters()
        {
            areLastParsTrustworthy = true;
        }

        DataSet volatileMetaPeltierData;
        /// <summary>
        /// Fetched on first use and then kept for the object's lifetime.
        /// </summary>
        private DataSet VolatileMetaPeltierData
        {
            get
            {
                if (volatileMetaPeltierData == null)
                {
                    volatileMetaPeltierData = m_server.device.CalData.getDataSet(@"volatileData.publicData.peltierRegulationData.meta");
                }
                return volatileMetaPeltierData;
            }
        }

        internal void HackBeDoneWithIt()
        {
            // Copied to a local so that a concurrent disable between the null check and the use
            // does not leave this method with a null field.
            ModeledHeatsinkRegulator reg = modeledRegulator;
            if (reg != null)
            {
                HeatsinkRegulationDynamicsParameters last = reg.ActiveParameters;

                DataSet metaPeltierData = m_server.device.CalData.getDataSet(@"persistentData.publicData.peltierRegulationData.meta");

                DataSet lastPars = metaPeltierData.getDataSet(@"lastPars");
                SetParameters(last, lastPars);
                // Marks the just-saved parameters as reusable, so the next enable starts in
                // UseParameters mode.
                areLastParsTrustworthy = true;
            }

            // Disabling goes through the locked setter, which drops the regulator and reports the
            // change.
            Enabled = false;
        }

        /// <summary>
        /// defaultNull picks the failure result. It returns null for lastPars so the caller can
        /// tell they are missing, and the static defaults for defaultPars.
        /// </summary>
        private static HeatsinkRegulationDynamicsParameters ParsePars(DataSet dynParsData, bool defaultNull)
        {
            try
            {
                // Negated on read to undo the sign written by SetParameters and
                // InitializeDefaults.
                double K_da = -dynParsData.getRawFloat(@"k_da");
                double K_dr = -dynParsData.getRawFloat(@"k_dr");
                double tauHeatsinkToReg = dynParsData.getRawFloat(@"tauHeatsinkToReg");
                double tauRegToHeatsink = dynParsData.getRawFloat(@"tauRegToHeatsink");
                double tauHeatsinkToAmpoule = dynParsData.getRawFloat(@"tauHeatsinkToAmpoule");
                double uHeatsinkOffset = dynParsData.getRawFloat(@"uHeatsinkOffset");

                return new HeatsinkRegulationDynamicsParameters(K_da, K_dr, tauHeatsinkToReg, tauRegToHeatsink, tauHeatsinkToAmpoule, uHeatsinkOffset);
            }
            catch (System.Exception e)
            {
                // Any exception while reading the six values ends up here, not only a format
                // problem, and the whole set is replaced.
                dbgLogger.Warn("Failed to parse dynParsData", e);
                if (defaultNull)
                {
                    return null;
                }
                else
                {
                    return ModeledHeatsinkRegulator.StaticDefaultDynamicsParameters;
                }
            }
        }


        private static void InitializeDefaults(DataSet data)
        {
            HeatsinkRegulationDynamicsParameters defaultPars = ModeledHeatsinkRegulator.StaticDefaultDynamicsParameters;
            DataSetUtil.addFloatValue(data, @"k_da", -defaultPars.K_da);
            DataSetUtil.addFloatValue(data, @"k_dr", -defaultPars.K_dr);
            DataSetUtil.addFloatValue(data, @"tauHeatsinkToReg", defaultPars.TauHeatsinkToReg);
            DataSetUtil.addFloatValue(data, @"tauRegToHeatsink", defaultPars.TauRegToHeatsink);
            DataSetUtil.addFloatValue(data, @"tauHeatsinkToAmpoule", defaultPars.TauHeatsinkToAmpoule);
            DataSetUtil.addFloatValue(data, @"uHeatsinkOffset", defaultPars.UHeatsinkOffset);
        }

        /// <summary>
        /// Creates defaultPars and lastPars in persistent data and activePars in volatile data,
        /// each seeded with the static defaults. This ensures every value that ParsePars and
        /// ActiveParsSetter look up exists.
        /// </summary>
        internal static void InitializeParameterData(DataSet persistentMetaPeltierData, DataSet volatileMetaPeltierData)
        {
            DataSet defaultPars = DataSetUtil.addDataSet(persistentMetaPeltierData, @"defaultPars");
            InitializeDefaults(defaultPars);
            DataSet lastPars = DataSetUtil.addDataSet(persistentMetaPeltierData, @"lastPars");
            InitializeDefaults(lastPars);
            DataSet activePars = DataSetUtil.addDataSet(volatileMetaPeltierData, @"activePars");
            InitializeDefaults(activePars);
        }

        /// <summary>
        /// Sets the target of the regulator and gets the current controlling
        /// information from the regulator, given a new set of input and output.
        /// </summary>
        internal double Test(AbsTime time, double T_target, double T_bath, double uP, double uA, double uB, double daPeltier)
        {
            // Read once so that enabling or disabling during the call does not change which
            // regulator this sample uses.
            ModeledHeatsinkRegulator regulator = modeledRegulator;
            if (regulator != null)
            {
                regulator.TargetTemperature = T_target;

                // Gives the regulator's output for this sample; when no regulator exists, the
                // method returns 0 instead.
                double result = regulator.Input(time, uP, uB, T_bath, daPeltier);


                // Created on the first sample taken while enabled, since its constructor looks up
                // the volatile activePars values and binds to them.
                if (activeParsSetter == null)
                {
                    activeParsSetter = new ActiveParsSetter(this);
                }

                HeatsinkRegulationDynamicsParameters activePars = regulator.ActiveParameters;

                // Runs on every sample; values are handed to the device's work postponer through
                // the delayed setters instead of being written directly on this call.
                activeParsSetter.Set(activePars);

                return result;
            }
            else
            {
                return 0;
            }
        }

        private ActiveParsSetter activeParsSetter;

        /// <summary>
        /// Holds one delayed setter per activePars value, bound once to its FloatValue, so each
        /// sample only hands over numbers.
        /// </summary>
        class ActiveParsSetter
        {
            private readonly MetaPeltierRegulator3 m_owner;

            private DelayedSetter k_daSetter;
            private DelayedSetter k_drSetter;
            private DelayedSetter tauHeatsinkToRegSetter;
            private DelayedSetter tauRegToHeatsinkSetter;
            private DelayedSetter tauHeatsinkToAmpouleSetter;
            private DelayedSetter uHeatsinkOffsetSetter;


            internal ActiveParsSetter(MetaPeltierRegulator3 owner)
            {
                m_owner = owner;

                // All six setters share the device's single sequential worker.
                SequentialWorker delayer = owner.m_server.device.WorkPostponer;

                DataSet volatileMetaPeltierData = owner.m_server.device.CalData.getDataSet(@"volatileData.publicData.peltierRegulationState.meta");
                DataSet activePars = volatileMetaPeltierData.getDataSet(@"activePars");

                // The cast throws if the stored value is not a FloatValue.
                k_daSetter = new DelayedSetter(delayer, (FloatValue)activePars.getValue(@"k_da"), DelayedSetMethod.Latest);
                k_drSetter = new DelayedSetter(delayer, (FloatValue)activePars.getValue(@"k_dr"), DelayedSetMethod.Latest);
                tauHeatsinkToRegSetter = new DelayedSetter(delayer, (FloatValue)activePars.getValue(@"tauHeatsinkToReg"), DelayedSetMethod.Latest);
                tauRegToHeatsinkSetter = new DelayedSetter(delayer, (FloatValue)activePars.getValue(@"tauRegToHeatsink"), DelayedSetMethod.Latest);
                tauHeatsinkToAmpouleSetter = new DelayedSetter(delayer, (FloatValue)activePars.getValue(@"tauHeatsinkToAmpoule"), DelayedSetMethod.Latest);
                uHeatsinkOffsetSetter = new DelayedSetter(delayer, (FloatValue)activePars.getValue(@"uHeatsinkOffset"), DelayedSetMethod.Latest);
            }

            internal void Set(HeatsinkRegulationDynamicsParameters dynPars)
            {
                // Uses the same negation of K_da and K_dr as SetParameters, so activePars follows
                // the stored sign convention.
                k_daSetter.Set(-dynPars.K_da);
                k_drSetter.Set(-dynPars.K_dr);
                tauHeatsinkToRegSetter.Set(dynPars.TauHeatsinkToReg);
                tauRegToHeatsinkSetter.Set(dynPars.TauRegToHeatsink);
                tauHeatsinkToAmpouleSetter.Set(dynPars.TauHeatsinkToAmpoule);
                uHeatsinkOffsetSetter.Set(dynPars.UHeatsinkOffset);

            }
        }
    }
}
