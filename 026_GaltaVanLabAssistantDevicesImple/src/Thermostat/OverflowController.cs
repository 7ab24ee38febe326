/*
 * Computes the PWM output of an overflow pump from successive temperature readings. Each inputPtT
 * call subtracts the volume pumped since the previous call and adds volume when the temperature
 * falls below a sliding window. It converts the pending volume into a capped target flow, rounds
 * that to PWM counts and sends them to bathRegulator. UpdateValues loads pump parameters from the
 * overflowPump dataset at construction and again on every change, through OverflowPumpListener.
 * addInitialShiftCompensation queues a start-up squirt and leaves a shutdown temperature guess for
 * the next inputPtT call to use.
 */
using System;
using GaltaVan.Diagnostics;
using System.Runtime.CompilerServices;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
    public class OverflowController
    {
        /// <summary>
        /// Half-width of the temperature window in inputPtT; movements inside it add no volume.
        /// </summary>
        private const double WINDOW_RADIUS = 0.01;
        /// <summary>
        /// Pending volume is divided by this to get the target flow; UpdateValues also divides
        /// configured pump rates by it.
        /// </summary>
        private const double TIMECONSTANT = 60.0;
        private const double INITIAL_VOLUME = 0.5;
        /// <summary>
        /// Cap on pendingVolume, applied after all additions in inputPtT.
        /// </summary>
        private const double MAX_PENDING_VOLUME = 20.0;

        /// <summary>
        /// Volume added per degree of temperature drop, both in the window logic and in the
        /// shutdown compensation.
        /// </summary>
        internal const double volumePerDeltaTemperature = 0.029;
        private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(OverflowController));

        internal bool highCapacityPump;

        internal double pwmCycleTime = 2.0;
        internal int pwmMaxCountMultiplier = 50;
        internal int pwmMaxCount = (int) (2.0 * 50.0);
        internal double minPumpOntime = 0.1;
        internal double pumpVolumePerTime = 0.00625;
        internal BathSupervisorServer server;
        private bool hasTemperature;
        private double temperatureWindowCentre;
        private double pendingVolume;
        private double initialVolume;
        private Util.DoubleDelta deltaTimer = new Util.DoubleDelta();

        private int currentPWMOutput;
        private bool fullOutputOverride;

        private bool hasHadZeroOutput;
        private double? m_guessedTempAtShutdown = null;


        internal OverflowPumpListener overflowPumpListener;

        internal OverflowController(BathSupervisorServer server)
        {
            this.server = server;

            this.pwmCycleTime = 2.0;
            this.pwmMaxCountMultiplier = 50;
            // With the defaults, 2.0 × 50 gives 100 PWM counts per cycle.
            this.pwmMaxCount = (int) (this.pwmCycleTime * this.pwmMaxCountMultiplier);
            this.minPumpOntime = 0.1;
            this.pumpVolumePerTime = 0.00625;

            // Defaults are set first, so they remain if the dataset can't be read; a read failing
            // midway keeps the fields assigned before the failure.
            this.UpdateValues();

            overflowPumpListener = new OverflowPumpListener(this);

            try
            {
                GaltaVan.DataSets.DataSet highLimitDataSet = server.device.thermostatData.getDataSet(
                    "persistentData.publicData.overflowPump");
                // The listener calls UpdateValues on every change of the same dataset.
                highLimitDataSet.subscribe(overflowPumpListener);
            }
            catch (GaltaVan.DataSets.DataSetException error)
            {
                System.Console.WriteLine(error.Message);
            }
        }

        private double getMaxFlow(double currentTemperature)
        {
            // Constant regardless of temperature; with default rates it limits output to 100 ×
            // 0.00125 / 0.00625 = 20 counts.
            return 0.00125;
        }

        internal void addPendingVolume(double additionalPendingVolume)
        {
            this.pendingVolume += additionalPendingVolume;
        }

        internal void addInitialShiftCompensation(double? guessedTempAtShutdown)
        {
            // Queues a fixed INITIAL_VOLUME and counts it as initial squirt; the guessed
            // temperature is consumed by the next inputPtT call.
            this.addPendingVolume(INITIAL_VOLUME);
            this.initialVolume += INITIAL_VOLUME;
            m_guessedTempAtShutdown = guessedTempAtShutdown;
            dbgLogger.Info(string.Format("Initial volume added: {0}",INITIAL_VOLUME));
        }

        internal void ClearPendingVolume()
        {
            this.pendingVolume = 0;
            this.initialVolume = 0;
        }

        internal bool IsPerformingInitialSquirt
        {
            get
            {
                // True until the first zero output has been sent, and afterwards while initial
                // volume remains.
                return this.initialVolume > 0.0 || !this.hasHadZeroOutput;
            }
        }

        internal void setFullOutputOverride(bool on)
        {
            // Applies at once: on drives the pump at pwmMaxCount and off stops it; inputPtT also
            // forces full output while the override is on.
            this.fullOutputOverride = on;
            if (on)
                this.currentPWMOutput = this.pwmMaxCount;
            else
                this.currentPWMOutput = 0;
            try
            {
                this.server.bathRegulator.setOverflowPWM(this.currentPWMOutput, this.pwmMaxCount);
            }
            catch(Com.Rpc.RPCException)
            {
            }
        }

        internal void inputPtT(double time, double ptT)
        {
            // Used once: a reading below the shutdown guess adds 0.029 per degree of drop, e.g.
            // 24.0 against 25.0 adds 0.029 to both pending and initial volume; a rise adds
            // nothing.
            if (m_guessedTempAtShutdown.HasValue)
            {
                double tempAtShutdown = m_guessedTempAtShutdown.Value;
                double deltaT  =  ptT - tempAtShutdown ;
                m_guessedTempAtShutdown = null;
                if (deltaT  <  0)
                {
                    double volume = -deltaT*volumePerDeltaTemperature;

                    this.pendingVolume += volume;
                    this.initialVolume += volume;
                    dbgLogger.Info(string.Format("Initial delta temp volume added:{0}. tempAtShutdown:{1} currTemp: {2}", volume,tempAtShutdown , ptT));

                }
            }

            double dt = deltaTimer.delta(time);
            // Volume pumped during dt at the output set on the previous call, e.g. 20 of 100
            // counts over a dt of 1 at 0.00625 removes 0.00125.
            double pVolSinceLastTime = this.currentPWMOutput * pumpVolumePerTime / pwmMaxCount * dt;


            this.pendingVolume -= pVolSinceLastTime;
            if (this.pendingVolume<0)
                this.pendingVolume = 0;

            this.initialVolume -= pVolSinceLastTime;
            if (this.initialVolume <0)
                this.initialVolume =0;


            if (!this.hasTemperature)
            {
                // The first reading only centres the window.
                this.temperatureWindowCentre = ptT;
                this.hasTemperature = true;
            }
            if (ptT > this.temperatureWindowCentre + WINDOW_RADIUS)
            {
                // A rise moves the window up without adding volume.
                this.temperatureWindowCentre = ptT - WINDOW_RADIUS;
            }
            if (ptT < this.temperatureWindowCentre - WINDOW_RADIUS)
            {
                // A drop past the lower edge adds volume for the distance below it: centre 25.00
                // and reading 24.97 give edge 24.99, add 0.02 × 0.029 = 0.00058 and recentre at
                // 24.98.
                double volumeToAdd = this.temperatureWindowCentre - WINDOW_RADIUS - ptT;
                this.temperatureWindowCentre = ptT + WINDOW_RADIUS;
                this.pendingVolume += volumeToAdd * volumePerDeltaTemperature;
            }

            if (this.pendingVolume>MAX_PENDING_VOLUME)
                this.pendingVolume = MAX_PENDING_VOLUME;

            double targetFlow = this.pendingVolume/TIMECONSTANT;

            double maxFlow  = this.getMaxFlow(ptT);
            if (targetFlow>maxFlow)
                targetFlow = maxFlow;

            // E.g. pending 0.03 gives flow 0.0005 and, with defaults, 100 × 0.0005 / 0.00625 = 8
            // counts.
            double dbrpm = this.pwmMaxCount * targetFlow / this.pumpVolumePerTime;
            
            int nbrpm = (int) Math.Round(dbrpm);

            if (nbrpm > this.pwmMaxCount)
                nbrpm = this.pwmMaxCount;

            // Outputs whose on-time per cycle is below minPumpOntime become 0: 8 counts give 8 × 2
            // / 100 = 0.16 and are kept, while 4 counts give 0.08 and are dropped.
            if ((nbrpm * this.pwmCycleTime / this.pwmMaxCount) < this.minPumpOntime)
                nbrpm = 0;

            if(this.fullOutputOverride)
                nbrpm = pwmMaxCount;            

            if (nbrpm == 0)
            {
                // A zero output ends the initial squirt.
                initialVolume = 0;
            }

            // Stored so the next call can subtract what was pumped at this output.
            this.currentPWMOutput = nbrpm;

            try
            {
                this.server.bathRegulator.setOverflowPWM(nbrpm, this.pwmMaxCount);
            }
            catch(Com.Rpc.RPCException)
            {
            }

            // Set only after sending, so IsPerformingInitialSquirt stays true until a zero has
            // been sent.
            if(nbrpm == 0)
                this.hasHadZeroOutput = true;
        }




        internal void UpdateValues()
        {
            try
            {
                GaltaVan.DataSets.DataSet pumpDataSet = this.server.device.thermostatData.getDataSet(
                    "persistentData.publicData.overflowPump");
                // Picks the high- or low-capacity parameter set by the pump type compared
                // case-insensitively; any other text selects the low set.
                string overflowPumpType = pumpDataSet.getString("overflowPumpType");
                if (overflowPumpType.ToLower().CompareTo("high capacity")==0)
                {
                    this.pwmCycleTime = pumpDataSet.getRawFloat("highPwmCycleTime");
                    this.pwmMaxCountMultiplier = pumpDataSet.getRawInteger("highPwmMaxCountMultiplier");
                    this.minPumpOntime = pumpDataSet.getRawFloat("highMinimumPumpOnTime");
                    // Configured volume per time is divided by TIMECONSTANT before use.
                    this.pumpVolumePerTime = pumpDataSet.getRawFloat("highPumpVolumePerTime") / TIMECONSTANT;
                }
                else
                {
                    this.pwmCycleTime = pumpDataSet.getRawFloat("lowPwmCycleTime");
                    this.pwmMaxCountMultiplier = pumpDataSet.getRawInteger("lowPwmMaxCountMultiplier");
                    this.minPumpOntime = pumpDataSet.getRawFloat("lowMinimumPumpOnTime");
                    this.pumpVolumePerTime = pumpDataSet.getRawFloat("lowPumpVolumePerTime") / TIMECONSTANT;
                }
            }
            catch (GaltaVan.DataSets.DataSetException error)
            {
                System.Console.WriteLine(error.Message);
            }
        }
    }

    /// <summary>
    /// Re-reads pump parameters whenever the subscribed overflowPump dataset changes.
    /// </summary>
    internal class OverflowPumpListener : GaltaVan.DataSets.ValueSubscriberAdapter
    {
        OverflowController owner;

        internal OverflowPumpListener(OverflowController owner)
        {
            this.owner = owner;
        }

        public override void valueChanged(GaltaVan.DataSets.Value value,
            GaltaVan.DataSets.ValueChange change,
            GaltaVan.Util.AbsTime time)
        {
            owner.UpdateValues();
        }
    }

}
