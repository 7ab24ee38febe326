/*
 * Simulates a syringe pump with two stirrers as a device on a mock token bus. Remote calls arrive
 * through the nested LundPumpServer, whose constructor stores itself in the owner's rpc field;
 * from then on it forwards stop, move and configuration requests to the owner. Time advances in
 * idle, an override of the base device's hook paced by IdleInterval. idle steps
 * IterateSoftwareState in 0.25 s slices, injects volume into the destination vessel for upward
 * travel, and turns pending flags into RPC reports. Stop and MovePump share syncRoot with idle and
 * use Monitor.Wait/Pulse to wait until idle has brought the velocity to zero.
 */
using System;
using System.Threading;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Remoting.Lifetime;
using System.Security.Principal;

using GaltaVan.Util;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Server.Server;
using GaltaVan.LabAssistant.Server.Log;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server.MockBus;
using GaltaVan.LabAssistant.Server.Core.Exporter;
using GaltaVan.LabAssistant.Server.Core;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.Com.Rpc;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
    public class MockLundPump : MockRemoteDevice
    {
        /// <summary>
        /// Per-stirrer setpoint, held for the RPC getters; index 0 or 1 into stirrerStates.
        /// </summary>
        class StirrerState
        {
            internal double setRate = 0;
            internal bool isRegulated = false;
        }

        const double DefaultRevsPerMM = 0.7874015748031495;

        const double MinTimePerRev = 0.39370078740157477;

        /// <summary>
        /// At the default pitch and 200 ticks per revolution, a timePerMM of this value gives 200 *
        /// 0.7874 / 0.3937 = 400 ticks per second.
        /// </summary>
        const double TimePerMM_Fast = 0.39370078740157477;
        /// <summary>
        /// At the same defaults, this timePerMM gives 150 ticks per second.
        /// </summary>
        const double TimePerMM_Slow = 1.0498687664041995;
        /// <summary>
        /// Used both for the travel limit in NumTotalPocks and as the full stroke when turning
        /// travel into a fraction of volumeSyringe.
        /// </summary>
        const double ApproxSyringeLength = 60; // mm

        const int DefaultStirrerNumPulsesPerRevolution = 832;
        const double DefaultApproxMaxMotorRPM = 7740;
        const double DefaultApproxMaxStirrerRPM = 172;
        const double DefaultApproxMaxStirrerRate = 2.8666666666666667;

        const double DefaultVolumeSyringe = 0.00025;

        /// <summary>
        /// Null until a LundPumpServer is constructed for this pump; until then idle simulates
        /// motion but sends no reports.
        /// </summary>
        LundPumpServer rpc;
        /// <summary>
        /// Set to this in the constructor; the one lock shared by idle, Stop and MovePump, and the
        /// object they Wait and Pulse on.
        /// </summary>
        readonly object syncRoot;
        readonly IMockVessel m_destinationVessel;

        string infoStr;

        // l/s
        double currentVelocity;
        /// <summary>
        /// Set by Stop and consumed on the next simulation step, which zeroes the velocity and
        /// queues an abort report.
        /// </summary>
        bool pendingStop;

        /// <summary>
        /// Simulated seconds since the current move began, reset by MovePump.
        /// </summary>
        double summedDurationMove;

        // status reporting.
        int pockStart;

        /// <summary>
        /// Null means move until stopped or until a limit is hit.
        /// </summary>
        int? numPocksToMove;

        /// <summary>
        /// Kept within 0..NumTotalPocks by the limit checks in IterateSoftwareState.
        /// </summary>
        int currentPosition;
        bool hasTimeLastIter;
        double timeLastIter;
        double timeLastPositionReport;
        double timeLastPositionReportConsideration;
        double timeLastStirrerRateReport;

        // Reporting state.
        bool pendingCompletionReport;
        int numCompletedPocks;
        bool pendingLowLimitReport;
        bool pendingHighLimitReport;
        bool pendingAbortReport;
        /// <summary>
        /// int.MinValue never equals a clamped position, so the first position check always sends a
        /// report.
        /// </summary>
        int lastReportedPosition = int.MinValue;
        int lastReportedDirection;

        // configurable parameters.
        double volumeSyringe = DefaultVolumeSyringe;
        double revsPerMM = DefaultRevsPerMM;
        /// <summary>
        /// Also read and written by the stirrer pulses-per-revolution RPCs, so changing those
        /// changes pump speed and travel limit too.
        /// </summary>
        int ticksPerRev = 200;
        
        // Stirrer (rate of change)
        double stirrerApproxMaxRate = DefaultApproxMaxStirrerRate;
        StirrerState[] stirrerStates = new StirrerState[]
        { 
            new StirrerState(),
            new StirrerState() 
        };


        public MockLundPump(TokenBus bus, int ourAddress, int idDevice, IMockVessel destinationVessel)
			: base(bus, ourAddress, typeof(LundPumpServer), CreateRPCInfo())
        {
            m_destinationVessel = destinationVessel;
            this.syncRoot = this;

            // Matches the 0.25 s simulation slice used in idle.
            this.IdleInterval = TimeSpan.FromMilliseconds(250);

            // Address 3 and id 42 give "adr:3,devId:42,sn:42".
            this.infoStr = "adr:" + ourAddress + ",devId:" + idDevice + ",sn:" + idDevice;
        }

        /// <summary>
        /// Order: register a client address on the emulator's stream bus, build the pump on it,
        /// record it with the emulator so AccBoxEmulator.Close stops it, then start it.
        /// </summary>
        public static MockLundPump CreatePump(AccBoxEmulator accBoxEmulator, int address, int idDevice, IMockVessel mockVessel)
        {
            var streamClient = accBoxEmulator.StreamBus.AddClient(address);
            
            MockLundPump pump = new MockLundPump(streamClient, address, idDevice, mockVessel);

            accBoxEmulator.AddRemoteDevice(pump);
            pump.start();
            return pump;
        }

        static ExtensiveRPCInfo CreateRPCInfo()
        {
            // Please note that the access box is fairly sensitive to this being exactly what it expects.
            ExtensiveRPCInfo server = new ExtensiveRPCInfo();
			server.idProduct = RPCIds.PID_TAM2_LUNDPUMP; 
			server.idRPCServer = 0;
			server.version = 0x10008;
			server.location = 1; // RPCServerLocation.SerialPort
			server.slot = 0;
			server.rpcProtocolVersion = 0x10001;

            return server;
        }

        void IterateHardwareState(double dt)
        {
        }

        internal int NumTotalPocks
        {
            // With defaults, 60 * 0.7874 * 200 = 9448.8, truncated to 9448 ticks.
            get { return (int)(ApproxSyringeLength * this.revsPerMM * this.ticksPerRev); }
        }

        /// <summary>
        /// Advances one slice of simulated motion and sets the pending report flags that idle sends
        /// afterwards. Must be called with syncRoot held.
        /// </summary>
        void IterateSoftwareState(double dt)
        {
            if (this.pendingStop)
            {
                this.currentVelocity = 0d;
                this.pendingStop = false;
                this.pendingAbortReport = true;

                // Wakes Stop, which is waiting for the velocity to reach zero.
                Monitor.PulseAll(this.syncRoot);
            }

            if (this.currentVelocity != 0)
            {
                summedDurationMove += dt;

                // Position is recomputed from pockStart and the total elapsed move time instead of
                // adding per-step increments, so truncation does not accumulate. At 400 ticks/s,
                // after three slices deltaPos = 0.75 * 400 = 300.
                double deltaPos = summedDurationMove * this.currentVelocity;

                // Note that if the pump is going downwards (i.e: negative velocity), then we want to work backwards
                // (from the starting position).
                int deltaInt = (int)Math.Floor(Math.Abs(deltaPos));

                // Compares the unsigned distance to the requested count. With a request of 250
                // ticks at 400 ticks/s, the third slice gives 300, which is cut to 250 and ends
                // the move with a completion report.
                if (this.numPocksToMove != null && deltaInt >= this.numPocksToMove.Value)
                {
                    deltaInt = this.numPocksToMove.Value;
                    this.numCompletedPocks = deltaInt;
                    this.pendingCompletionReport = true;
                    this.currentVelocity = 0;
                    
                    Monitor.Pulse(this.syncRoot);
                }

                // For downward moves the distance is subtracted from the start position.
                int signedPosInc = currentVelocity < 0 ? -deltaInt : deltaInt;

                int newPosition = this.pockStart + signedPosInc;

                // Check LowLimit before we clamp to a valid range.
                if (newPosition < 0)
                {
                    // A move past the bottom stops at 0. A completion and a limit can both be
                    // flagged in the same slice.
                    newPosition = 0;
                    this.currentVelocity = 0;
                    this.pendingLowLimitReport = true;
                    
                    Monitor.Pulse(this.syncRoot);
                }

                // Check HighLimit before we clamp to a valid range.
                if (newPosition > NumTotalPocks)
                {
                    // The upper limit depends on revsPerMM and ticksPerRev, which can be changed
                    // over RPC.
                    newPosition = NumTotalPocks;
                    this.currentVelocity = 0;
                    this.pendingHighLimitReport = true;

                    Monitor.PulseAll(this.syncRoot);
                }
                this.currentPosition = newPosition;
            }
        }

        protected override void idle()
        {          	
            try {

            double absTime = AbsTime.GetDoubleAbsoluteTime();

            int lastPosition = this.currentPosition;

            // The first call has no earlier time, so it simulates nothing and only records the
            // time.
            double dt = this.hasTimeLastIter ? absTime - this.timeLastIter : 0;

            // Imagine the above DateTime.Now.Ticks - this.timeLastIter is 1M.
            // If LabAssistant.exe is suspended in the debugger for a few minutes, then this
            // would be 3000M or so.
            // Of cause, the simulator will now try to iterate 60s simulation in one go.
            // If the debugger resumes, only to hit yet another breakpoint immediately (i.e. the real-time
            // iteration interval above is 1 tick again), we would enter a loop where the simmulator is trying
            // to simulate for 3000 seconds (or whatever the suspension time was)... causing the debugger to 
            // hang practically forever. To avoid that we therefore introduce the following safety hack.
            if (dt > 100)
                dt = 100;

            double interval = 0.25; // seconds
            // Each slice takes the lock separately, so Stop and MovePump can run between slices.
            // With dt = 0.6, two slices run and 0.1 s is left over.
            while (dt >= interval)
            {
                lock (this.syncRoot)
                {
                    this.timeLastIter = absTime - dt;
                    IterateSoftwareState(interval);
                    IterateHardwareState(interval);
                    dt -= interval;

                    this.timeLastIter = absTime - dt;
                    this.hasTimeLastIter = true;
                }
            }

            // The leftover below one slice is kept by backdating timeLastIter, so the 0.1 s in the
            // example is counted on the next call.
            this.timeLastIter = absTime - dt;
            this.hasTimeLastIter = true;

            int currentPosition = this.currentPosition;

            IMockVessel vessel = this.m_destinationVessel;
            // Only upward travel injects. 400 ticks is 400 / 157.48 = 2.54 mm, giving
            // volumeSyringe * 2.54 / 60.
            if (currentPosition > lastPosition && vessel != null)
            {
                // Simulate a volume injection.
                double deltaTicks = currentPosition - lastPosition;
                double deltaMm = deltaTicks / (this.ticksPerRev * this.revsPerMM);

                double volumeSyringe = this.volumeSyringe * deltaMm / MockLundPump.ApproxSyringeLength;

                vessel.Inject(volumeSyringe);
            }

            if (this.rpc != null)
            {
                // Each pending flag is cleared once its report is sent, so every event is reported
                // once.
                if (this.pendingCompletionReport)
                {
                    this.rpc.MoveCompleted(this.timeLastIter, this.numCompletedPocks);
                    this.pendingCompletionReport = false;
                }

                if (this.pendingAbortReport)
                {
                    this.rpc.MoveAborted(this.timeLastIter);
                    this.pendingAbortReport = false;
                }

                if (this.pendingLowLimitReport)
                {
                    this.rpc.PumpLimitReached(false, 0);
                    this.pendingLowLimitReport = false;
                }

                if (this.pendingHighLimitReport)
                {
                    this.rpc.PumpLimitReached(true, this.NumTotalPocks);
                    this.pendingHighLimitReport = false;
                }

                // Position and stirrer reports are considered at most once per simulated second.
                // The position is sent when it changed, or as a keep-alive after 10 s without a
                // report.
                if (this.timeLastIter - this.timeLastPositionReportConsideration > 1)
                {
                    if (this.currentPosition != this.lastReportedPosition || (this.timeLastIter - this.timeLastPositionReport) > 10)
                    {
                        this.rpc.PumpPosition(absTime, this.currentPosition);
                        this.lastReportedPosition = this.currentPosition;
                        this.timeLastPositionReport = this.timeLastIter;
                    }

                    // Stirrer -- needed while syringe pump is active.
                    for (int i = 0; i < 2; i++)
                    {
                        this.rpc.StirrerRate(absTime, i, 0, false);
                    }

                    this.timeLastPositionReportConsideration = this.timeLastIter;
                }

                int direction = 0;
                if (this.currentVelocity > 0)
                    direction = 1;
                else if (this.currentVelocity < 0)
                    direction = -1;

                // Direction is reported only on change (1 up, -1 down, 0 stopped). A stop between
                // checks is therefore seen as a change to 0.
                if (direction != this.lastReportedDirection)
                {
                    this.rpc.PumpMovement(direction);
                    this.lastReportedDirection = direction;
                }

                if (this.timeLastIter - this.timeLastStirrerRateReport > 1)
                {
                    this.rpc.StirrerRate(absTime, 0, 0, true);
                    this.timeLastStirrerRateReport = this.timeLastIter;
                }
            }
            }
            catch(Exception e)
            {
            }
        }

        /// <summary>
        /// Holds the lock while repeatedly asking idle to stop and waiting up to 1 s per round;
        /// Monitor.Wait releases the lock so idle can act. If the pump is already still, it returns
        /// at once and no abort is reported.
        /// </summary>
        private void Stop()
        {
            lock (this.syncRoot)
            {
                while (this.currentVelocity != 0)
                {
                    this.pendingStop = true;

                    Monitor.Wait(this.syncRoot, TimeSpan.FromSeconds(1));
                }
            }
        }

        /// <summary>
        /// Stops any current move first; the lock is re-entered inside Stop and fully released
        /// while waiting. The velocity is in ticks per second, derived from ticks per millimetre
        /// over seconds per millimetre. A negative timePerMM yields a negative velocity, meaning
        /// downward motion.
        /// </summary>
        void MovePump(int? nPocks, double timePerMM)
        {
            lock (this.syncRoot)
            {
                this.Stop();

                this.currentVelocity = this.ticksPerRev * this.revsPerMM / timePerMM;
                this.numPocksToMove = nPocks;
                this.pockStart = this.currentPosition;
                this.summedDurationMove = 0;
            }
        }

        /// <summary>
        /// RPC endpoint for the pump; each override either forwards to the owner or reads and
        /// writes its fields directly.
        /// </summary>
        sealed class LundPumpServer : LundPumpServerRPC
        {
            readonly MockLundPump m_owner;

            public LundPumpServer(MockRemoteDevice owner, ReceiverSocket receiver)
                : base(receiver) 
            {
                // Registers this server as the owner's reporting channel; the cast requires the
                // owner to be a MockLundPump.
                this.m_owner = (MockLundPump) owner;
                this.m_owner.rpc = this;
            }

            public override void setReportEnable(string name, bool enable)
            {
            }

            #region ILundPumpServer Members

            public override void StopPump()
            {
               this.m_owner.Stop();
            }

            public override void MovePump(int nTicks, float timePerMM)
            {
                this.m_owner.MovePump(nTicks, timePerMM);
            }

            public override void MovePumpIndefinitely(int direction, float timePerMM)
            {
                // Direction is carried as the sign of timePerMM, which MovePump turns into the
                // sign of the velocity.
                this.m_owner.MovePump(null, direction < 0 ? -timePerMM : timePerMM);
            }

            public override float GetThreadPitch()
            {
                // Thread pitch is stored as revsPerMM and also scales velocity, travel limit and
                // injected volume.
                return (float)this.m_owner.revsPerMM;
            }

            public override void SetThreadPitch(float revsPerMM)
            {
                this.m_owner.revsPerMM = revsPerMM;
            }

            public override int GetStirrerPulsesPerRev()
            {
                return this.m_owner.ticksPerRev;
            }

            public override void SetStirrerPulsesPerRev(int numPulsesPerRevolution)
            {
                this.m_owner.ticksPerRev = numPulsesPerRevolution; 
            }

            public override void SetStirrerPID(float p, float i, float d)
            {
            }

            public override void SetStirrerRate(int index, float rps)
            {
                // Indexes outside 0..1 are rejected before the two-entry stirrerStates array is
                // touched.
                if (index < 0 || index >= 2)
                    throw new ArgumentException("indexStirrer must be 0 or 1", "indexStirrer");

                StirrerState state = this.m_owner.stirrerStates[index];
                state.setRate = rps;
                state.isRegulated = true;
            }

            public override void SetStirrerApproxUnregulatedRate(int index, float approxRps)
            {
                if (index < 0 || index >= 2)
                    throw new ArgumentException("indexStirrer must be 0 or 1", "indexStirrer");

                StirrerState state = this.m_owner.stirrerStates[index];
                state.setRate = approxRps;
                state.isRegulated = false;
            }

            public override int GetStirrerTick(int index)
            {
                return 0;
            }

            public override float GetStirrerSetRate(int indexStirrer)
            {
                if (indexStirrer < 0 || indexStirrer >= 2)
                    throw new ArgumentException("indexStirrer must be 0 or 1", "indexStirrer");

                StirrerState state = this.m_owner.stirrerStates[indexStirrer];
                    
                return (float)state.setRate;
            }

            public override bool GetIsStirrerRegulated(int indexStirrer)
            {
                if (indexStirrer < 0 || indexStirrer >= 2)
                    throw new ArgumentException("indexStirrer must be 0 or 1", "indexStirrer");

                StirrerState state = this.m_owner.stirrerStates[indexStirrer];
                return state.isRegulated;
            }


            public override float GetStirrerApproxMaxRate()
            {
                return (float)this.m_owner.stirrerApproxMaxRate;
            }

            public override void SetStirrerApproxMaxRate(float maxRate)
            {
                this.m_owner.stirrerApproxMaxRate = maxRate;
            }

            public override string ReadInfo(int board)
            {
                // The same string is returned for every board number.
                return this.m_owner.infoStr;
            }

            public override void WriteInfo(int board, string info)
            {
                // Only board 0 is writable; writes for other boards are ignored.
                if (board == 0)
                    this.m_owner.infoStr = info;
            }

            public override string ReadType(int board)
            {
                return "";
            }

            public override void WriteType(int board, string info)
            {
            }
            #endregion
        }
    }
}
