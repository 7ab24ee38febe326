/*
 * Drives a syringe pump and its stirrers through a LundPumpRPC connection. Requested volumes and
 * durations become stepper-motor steps and a time per millimetre of thread, and device callbacks
 * become events for client code. Commands such as Dispense, Stop or FastForward record the
 * expected motion and action under lock(this), then send the RPC; the nested Listener receives
 * movement, limit, position, move and stirrer reports and hands them to the Report methods. Those
 * methods reconcile pendingMotion, currentMotion, currentAction and isDispensing, and publish
 * LundPumpEvent objects through the Multicaster, while stirrer reports go out through the
 * StirrerRateReport and StirrerOutputReport events. Open must follow construction so the listener
 * is registered and the pitch and stirrer settings are read from the device.
 */
using System;
using System.Threading;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Util.Event;
using GaltaVan.LabAssistant.Devices.Com;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.Diagnostics;
using EventMulticaster = GaltaVan.Util.Event.EventMulticaster;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump {

    /// <summary>
    /// Snapshot of a stirrer's set point as built by GetStirrerSetRate: the rate already converted
    /// to RPM and whether the controller regulates it.
    /// </summary>
    internal class StirrerSetRate {
        private double rate;
        private bool   regulated;

        internal StirrerSetRate( double rate, bool regulated ) {
            this.rate = rate;
            this.regulated = regulated;
        }

        internal double Rate {
            get { return rate; }
        }
        
        internal bool IsRegulated {
            get { return regulated; }
        }
    }

    /// <summary>
    /// Base event data identifying a stirrer by index; ReportStirrerOutput uses indices 0 and 1 for
    /// the two outputs.
    /// </summary>
    internal class StirrerEventArgs {
        private readonly int indexStirrer;

        internal StirrerEventArgs( int indexStirrer ) { this.indexStirrer = indexStirrer; }

        internal int IndexStirrer {
            get { return indexStirrer; }
        }
    }

    /// <summary>
    /// Adds the report time, already converted from device time to AbsTime by the Listener before
    /// the event is built.
    /// </summary>
    internal class TimedStirrerEventArgs : StirrerEventArgs {
        private readonly AbsTime time;

        internal TimedStirrerEventArgs( int indexStirrer, AbsTime time ) : base( indexStirrer ) {
            this.time = time;
        }

        internal AbsTime Time {
            get { return time; }
        }
    }

    /// <summary>
    /// Stirrer speed report; ReportStirrerRate builds it from the device's rev/s value multiplied
    /// by 60.
    /// </summary>
    internal class StirrerRateEventArgs : TimedStirrerEventArgs {
        private double rate; // rPM

        internal StirrerRateEventArgs( int indexStirrer, AbsTime time, double rate )
            : base( indexStirrer, time ) {
            this.rate = rate;
        }

        internal double Rate {
            get { return rate; }
        }
    }

    /// <summary>
    /// Controller output for one stirrer; the value is passed on as the device reported it, with no
    /// unit conversion.
    /// </summary>
    internal class StirrerOutputEventArgs : TimedStirrerEventArgs {
        private double output;

        internal StirrerOutputEventArgs( int indexStirrer, AbsTime time, double output )
            : base( indexStirrer, time ) {
            this.output = output;
        }

        internal double Output {
            get { return output; }
        }
    }

    /// <summary>
    /// Implementation of a Lund pump (controller) unit.
    /// </summary>
    internal sealed class LundPumpRPCUnit : IPumpUnit {

        /// <summary>
        /// Motor steps per thread revolution; StepsPerMillimeter multiplies this by revsPerMM.
        /// </summary>
        private const int TicksPerRevolution = 200;
        /// <summary>
        /// Fallback pitch of about 0.787 revolutions per mm, used until Open or the
        /// RevolutionsPerMM setter reads the value from the device.
        /// </summary>
        private const double DefaultRevsPerMM = 1/(2.54*0.5);
        /// <summary>
        /// Lower bound on time per revolution; MinTimePerMM scales it by the pitch to cap how fast
        /// a Dispense may drive the thread.
        /// </summary>
        private const double MinTimePerRev = 0.39370078740157477;

        /// <summary>
        /// Time per mm passed to MovePumpIndefinitely for FastForward and FastBackward; the slow
        /// constant below serves SlowForward and SlowBackward.
        /// </summary>
        private const double TimePerMM_Fast = 0.39370078740157477;
        private const double TimePerMM_Slow = 1.0498687664041995; 

        private LundPumpRPC  lundPumpRPC;
        /// <summary>
        /// True when the firmware reports the start of a dispense itself through MovePumpCallback;
        /// decided once from the version at construction.
        /// </summary>
        private bool         hasDispenseCallback;
        private Listener     listener;
        /// <summary>
        /// Motion requested by the last command but not yet confirmed by a PumpMovement report;
        /// IntEx.Undefined when nothing is outstanding or the user has taken over.
        /// </summary>
        private IntEx        pendingMotion;
        /// <summary>
        /// Motion last confirmed by a PumpMovement report or set directly by a user intervention.
        /// </summary>
        private PumpMotion   currentMotion;
        /// <summary>
        /// Set by Dispense and cleared when the move stops, hits a limit or is replaced; decides
        /// whether DISPENSE_ENDED or DISPENSE_FAILED is sent.
        /// </summary>
        private bool         isDispensing;
        private LundPumpAction currentAction;
        /// <summary>
        /// Exact volume and duration of the running dispense, kept so ReportMovement can send them
        /// with DISPENSE_ENDED when the pump stops.
        /// </summary>
        private double       ongoingDispenseVolume;
        private double       ongoingDispenseDuration;
        private readonly Multicaster multicaster = new Multicaster();


        /// <summary>
        /// Cached settings; the device-backed setters below write to the device and read back, so
        /// these hold what the device accepted.
        /// </summary>
        private double revsPerMM = DefaultRevsPerMM; 
        private double syringeVolume = 250e-6; // Volume of syringe in L (or equivalent)
        private double syringeLength = 0.06;   // Available movement of syringe in m
        private double approxMaxStirrerRate = 2.8666666666666667;
            // [approximate] Maximum stirrer rate in rev/s
        private int stirrerPulsesPerRev = 800; // Corresponds to the standard thermostat

        /// <summary>
        /// The firmware version is read once here, so hasDispenseCallback never changes later. The
        /// listener is created but not registered; Open registers it.
        /// </summary>
        internal LundPumpRPCUnit( LundPumpRPC lundPumpRPC ) {
            this.lundPumpRPC = lundPumpRPC;
            this.hasDispenseCallback = lundPumpRPC.getExtensiveRPCInfo().version >= 0x00010007;
            listener = new Listener( this );
            // A lost connection is forwarded to clients as CommunicationFailed through
            // lundPumpRPC_ConnectionFailed.
            lundPumpRPC.ConnectionFailed += this.lundPumpRPC_ConnectionFailed;
        }

        
        /// <summary>
        /// Registers the listener, enables all reports, loads pitch and stirrer settings, then
        /// writes fixed PID gains. An RPCException in any step is swallowed and the remaining steps
        /// are skipped, so cached fields may keep their defaults.
        /// </summary>
        public void Open() {
            try {
                // Registered before reports are enabled on the next line, so reports sent right
                // after enabling reach the listener.
                lundPumpRPC.addListener( listener );

                lundPumpRPC.setReportEnable( "all", true );
                revsPerMM = lundPumpRPC.GetThreadPitch();
            
                approxMaxStirrerRate = lundPumpRPC.GetStirrerApproxMaxRate();
                stirrerPulsesPerRev = lundPumpRPC.GetStirrerPulsesPerRev();

                // Set PIDs to some sensible values 
                
                const double pA = 0.2;
                const double pB = 10;
                // The gains sent are 0.2, 0.2 / 10 = 0.02 and 0, in the argument order of
                // SetStirrerPID.
                lundPumpRPC.SetStirrerPID( (float)( pA ), (float)( pA / pB ), 0.0f );
                
            }
            catch ( RPCException ) {
                // Ignore
            }
        }

        public event EventHandler CommunicationFailed;

        /// <summary>
        /// Raises CommunicationFailed first, then logs and disposes the listener's stirrer-rate
        /// watchdog. The handler is copied to a local so an unsubscribe between the check and the
        /// call cannot leave a null delegate.
        /// </summary>
        private void lundPumpRPC_ConnectionFailed( object sender, EventArgs e ) {
            var handler = CommunicationFailed;
            if ( !ReferenceEquals( handler, null ) ) {
                handler( this, EventArgs.Empty );
            }

            dbgLogger.Info( "lundPumpRPC_ConnectionFailed" );
            // Dispose of the watchdog object
            listener.Dispose();

        }


        // Implementation of non-Listener interface properties/methods
        // from IPumpUnit

        /// <summary>Get the firmware version number.</summary>
        public int Version {
            // Calls getExtensiveRPCInfo on every read instead of caching the result.
            get {
                ExtensiveRPCInfo info = lundPumpRPC.getExtensiveRPCInfo();
                return info.version;
            }
        }

        /// <summary>Get the slot number of the module.</summary>
        public int ModuleNumber {
            get {
                ExtensiveRPCInfo extensiveRPCInfo = lundPumpRPC.getExtensiveRPCInfo();
                return extensiveRPCInfo.slot;
            }
        }

        /// <summary>Get the pump type identification number.</summary>
        public int PumpType {
            get { return (int)PumpUnitType.LundPump; }
        }

        /// <summary>The volume of the syringe</summary>
        public double SyringeVolume {
            // Only stored locally and never sent to the device; together with SyringeLength it
            // sets the volume-to-travel ratio in VolumeToSteps and StepsToVolume.
            get { return syringeVolume; }
            set { syringeVolume = value; }
        }
        /// <summary>The fully stretched length of the syringe</summary>
        public double SyringeLength {
            get { return syringeLength; }
            set { syringeLength = value; }
        }
        
        /// <summary>Set/Get the number of revolutions per mm ("thread pitch")</summary>
        public double RevolutionsPerMM {
            // Rejects zero and negative pitches, then writes the value as a float and reads it
            // back so revsPerMM matches the device.
            set {
                if (value <= 0) {
                    throw new ArgumentException("Illegal thread pitch");
                }
                lundPumpRPC.SetThreadPitch( (float)value );
                this.revsPerMM = lundPumpRPC.GetThreadPitch();
            }
            get { return revsPerMM; }
        }

        public bool CanSetRevolutionsPerMM {
            get { return true; }
        }

        /// <summary>Set/get the (approx) maximum stirrer rate (RPM)</summary>
        public double StirrerMaxRate {
            // Callers work in RPM, the device in rev/s: 172 RPM is sent as about 2.867 rev/s, and
            // the getter multiplies the cached value by 60 again.
            set {
                if (value <= 0) {
                    throw new ArgumentException("Max stirrer rate must be positive");
                }
                lundPumpRPC.SetStirrerApproxMaxRate( (float)(value / 60) );
                this.approxMaxStirrerRate = lundPumpRPC.GetStirrerApproxMaxRate();
            }
            get { return approxMaxStirrerRate*60; }
        }

        /// <summary>Set/get the number of pulses per revolution output by the proximity sensor.</summary>
        public int StirrerPulsesPerRev {
            // Written and then read back, like the other device-backed settings.
            set {
                if ( value <= 0 ) {
                    throw new ArgumentException("Number of pulses per revolution must be positive");
                }
                lundPumpRPC.SetStirrerPulsesPerRev(value);
                this.stirrerPulsesPerRev = lundPumpRPC.GetStirrerPulsesPerRev();
            }
            get { return stirrerPulsesPerRev; }
        }

        /// <summary>Get the number of steps per millimeter thread.</summary>
        public double StepsPerMillimeter {
            // With the default pitch this is 200 × 0.787 ≈ 157.5 steps per mm of travel.
            get {
                double revsPerMM = this.RevolutionsPerMM;
                return TicksPerRevolution*revsPerMM;
            }
        }

        /// <summary>
        /// Minimum time per mm of travel; with the default pitch about 0.31. Dispense and
        /// CalculateExactDispenseDuration raise any shorter requested time to this value.
        /// </summary>
        private double MinTimePerMM {
            get {
                return MinTimePerRev*this.RevolutionsPerMM;
            }
        }

        // Must be called in a monitor lock
        private void DispenseFailed() {
            // Sends DISPENSE_FAILED only if a dispense was running but always clears the flag, so
            // a second call sends nothing. lock(this) is reentrant, so callers already holding it
            // do not deadlock here.
            lock ( this ) {
                if ( this.isDispensing ) {
                    multicaster.callListeners( new LundPumpEvent( LundPumpEvent.DISPENSE_FAILED ) );
                }
                this.isDispensing = false;
            } 
        }

        // Must be called in an existing monitor lock.
        private void SetCurrentAction( LundPumpAction action ) {
            // A running dispense is failed before any action change, even when the new action is
            // Dispensing itself, so a new Dispense issued during another reports the old one as
            // failed.
            lock ( this ) {
                if ( this.isDispensing ) {
                    DispenseFailed();
                }

                // Events go out only on a real change; STOPPED for the old action precedes STARTED
                // for the new one, and None is never announced.
                if ( currentAction != action ) {
                    LundPumpAction formerAction = currentAction;
                    currentAction = action;
                    if ( formerAction != LundPumpAction.None ) {
                        multicaster.callListeners( new LundPumpEvent( LundPumpEvent.ACTION_STOPPED, formerAction ) );
                    }
                    if ( currentAction != LundPumpAction.None ) {
                        multicaster.callListeners( new LundPumpEvent( LundPumpEvent.ACTION_STARTED, currentAction ) );
                    }
                }
            }
        }


        // Assorted methods of the IPumpUnit interface

        /// <summary>Get the current pump action.</summary>
        public LundPumpAction CurrentAction {
            get {
                LundPumpAction act;
                // Read under the same lock the writers use.
                lock ( this ) {
                    act = currentAction;
                }
                return act;
            }
        }

        /// <summary>Map the injected volume to thread ticks.</summary>
        public int VolumeToSteps(double injVol) {
            // Converts volume to travel in metres via the syringe ratio, then to steps; the int
            // cast truncates toward zero and keeps the sign, so negative volumes give backward
            // steps. With the defaults, 10e-6 gives 10e-6 × 0.06 / 250e-6 = 0.0024 m, and 0.0024 ×
            // 157.48 × 1000 ≈ 377.95, truncated to 377.
            double volFactor = injVol*this.SyringeLength/this.SyringeVolume;
            int ticks = (int) ( volFactor*this.StepsPerMillimeter*1000 );  // Thread ticks
            return ticks;
        }

        public double StepsToVolume( int steps ) {
            // Inverse of VolumeToSteps without truncation: 377 steps become 377 / 157480 ≈
            // 0.002394 m and then about 9.97e-6, so exact volumes come out slightly below
            // requested ones.
            double thrLen = steps/(this.StepsPerMillimeter*1000);
            double injVol = thrLen*this.SyringeVolume/this.SyringeLength;
            return injVol;
        }

        /// <summary>Calculate the real duration of a dispense.</summary>
        public double CalculateExactDispenseDuration( double injVol, double duration ) {
            // Repeats the timing part of Dispense without moving the pump, so callers can see the
            // duration a Dispense would really take.
            int steps = this.VolumeToSteps( injVol );
            // thrLen is in mm here (no factor of 1000), matching the per-mm units of thrDur and
            // MinTimePerMM.
            double thrLen = steps / this.StepsPerMillimeter;
            double thrDur = duration / System.Math.Abs(thrLen);
            // With default settings, 377 steps is about 2.394 mm. A duration of 10 gives 4.18 per
            // mm, above the minimum, so 10 is returned; 0.5 gives 0.21 per mm, raised to about
            // 0.31, so about 0.74 is returned.
            if (thrDur < this.MinTimePerMM) {
                thrDur = MinTimePerMM;
            }
            double exactDuration = System.Math.Abs(thrLen) * thrDur;
            return exactDuration;
        }

        /// <summary>Calculate the real injected volume.</summary>
        public double CalculateExactDispenseVolume( double injVol ) {
            // Rounds the volume through the step grid, giving the same value Dispense returns for
            // it.
            int steps = this.VolumeToSteps(injVol);
            double exactVolume = this.StepsToVolume(steps);
            return exactVolume;
        }

        /// <summary>Start dispense of the specified volume and duration.</summary>
        public double Dispense( double volume, double duration ) {
            // Dispense a volume at a constant rate over a specified time interval.

            int steps = this.VolumeToSteps(volume);
            // Same computation as CalculateExactDispenseDuration; the returned volume and stored
            // duration reflect both the step truncation and the speed cap.
            double thrLen = steps / this.StepsPerMillimeter;

            double thrDur = duration / System.Math.Abs(thrLen);
            if (thrDur < this.MinTimePerMM) {
                thrDur = MinTimePerMM;
            }

            // Convert back from thread ticks to injected volume
            double exactVolume = this.StepsToVolume(steps);
            double exactDuration = System.Math.Abs(thrLen) * thrDur;

            // Action, dispensing flag, pending motion and stored dispense figures change together
            // under the lock, so report callbacks see a consistent state.
            lock (this)
            {
                // Set the current action
                SetCurrentAction(LundPumpAction.Dispensing);
                // Set only after SetCurrentAction; otherwise that call would treat this new
                // dispense as a running one and fail it.
                this.isDispensing = true;
                // Recorded directly, so IsActive reports the pump active until a PumpMovement
                // report confirms or replaces it.
                pendingMotion = (int)PumpMotion.OtherForward;

                this.ongoingDispenseVolume = exactVolume;
                this.ongoingDispenseDuration = exactDuration;

                // Older firmware sends no MovePumpCallback, so the start is reported here with
                // local time; newer firmware reports it from the Listener with device time.
                if ( !this.hasDispenseCallback ) {
                    AbsTime now = AbsTime.Now;
                    multicaster.callListeners(
                        new LundPumpEvent(
                            LundPumpEvent.DISPENSE_STARTED, now, ongoingDispenseVolume, ongoingDispenseDuration
                        ) 
                    );
                }
            }
            // Sent outside the lock; the sign of steps gives the direction and thrDur the time per
            // mm.
            lundPumpRPC.MovePump(steps, (float)(thrDur));
            return exactVolume;
        }

        #region Action handling

        /// <summary>
        /// An unconfirmed command takes precedence over the last confirmed motion, so a toggle
        /// right after a command already sees it as active.
        /// </summary>
        private bool IsActive {
            get {
                return pendingMotion.Valid
                           ? !( pendingMotion.Value == (int)PumpMotion.None )
                           : !( currentMotion == PumpMotion.None );
            }
        }

        // Must be called in a monitor lock
        private void SetPendingMotion( PumpMotion motion ) {
            lock ( this ) {
                // -1 marks a motion with no mapped action (OtherForward or OtherBackward), which
                // leaves currentAction unchanged.
                LundPumpAction action = (LundPumpAction) (-1);
                switch ( motion ) {
                case PumpMotion.FastBackward:
                    action = LundPumpAction.RewindingFast;
                    break;
                case PumpMotion.SlowBackward:
                    action = LundPumpAction.RewindingSlow;
                    break;
                case PumpMotion.None:
                    action = LundPumpAction.None;
                    break;
                case PumpMotion.SlowForward:
                    action = LundPumpAction.AdvancingSlow;
                    break;
                case PumpMotion.FastForward:
                    action = LundPumpAction.AdvancingFast;
                    break;
                }

                if ( action != (LundPumpAction) ( -1 ) ) {
                    SetCurrentAction( action );
                }

                // Stays pending until ReportMovement or ReportUserIntervention clears it.
                pendingMotion = (int)motion;
            }
        }

        /// <summary>Stop the stepper motor</summary>
        public void Stop() {
            // State is updated before the RPC, so reports caused by the stop find the expected
            // motion already pending.
            SetPendingMotion( PumpMotion.None );
            lundPumpRPC.StopPump();
        }

        /// <summary>Start the stepper motor moving forward at full speed</summary>
        public void FastForward() {
            SetPendingMotion( PumpMotion.FastForward );
            // Direction +1 with the fast time per mm; the backward and slow variants differ only
            // in sign and constant.
            lundPumpRPC.MovePumpIndefinitely( 1, (float)TimePerMM_Fast );
        }

        /// <summary>Start the stepper motor moving backwards at full speed</summary>
        public void FastBackward() {
            SetPendingMotion( PumpMotion.FastBackward );
            lundPumpRPC.MovePumpIndefinitely( -1, (float)TimePerMM_Fast );
        }

        /// <summary>Start the stepper motor to forward, if it is not active, stop it otherwise.</summary>
        public void ToggleFastForward() {
            // Any active motion, in either direction and at any speed, is stopped rather than
            // reversed; only an idle pump starts moving.
            bool active = IsActive;
            if ( active ) {
                Stop();
            }
            else {
                FastForward();
            }
        }

        /// <summary>Start the stepper motor to backwards, if it is not active, stop it otherwise.</summary>
        public void ToggleFastBackward() {
            bool active = IsActive;
            if ( active ) {
                Stop();
            }
            else {
                FastBackward();
            }
        }

        /// <summary>Start the stepper motor moving forward at slow speed</summary>
        public void SlowForward() {
            SetPendingMotion( PumpMotion.SlowForward );
            lundPumpRPC.MovePumpIndefinitely( 1, (float)TimePerMM_Slow );
        }

        /// <summary>Start the stepper motor moving backwards at slow speed</summary>
        public void SlowBackward() {
            SetPendingMotion( PumpMotion.SlowBackward );
            lundPumpRPC.MovePumpIndefinitely( -1, (float)TimePerMM_Slow );
        }

        /// <summary>Start the stepper motor to slow forward, if it is not active, stop it otherwise.</summary>
        public void ToggleSlowForward() {
            bool active = IsActive;
            if ( active ) {
                Stop();
            }
            else {
                SlowForward();
            }
        }

        /// <summary>Start the stepper motor to slow backwards, if it is not active, stop it otherwise.</summary>
        public void ToggleSlowBackward() {
            bool active = IsActive;
            if ( active ) {
                Stop();
            }
            else {
                SlowBackward();
            }
        }

        // For the PIDs in the motor-driver

        internal void SetStirrerRate( int indexStirrer, double rpmStirrer ) {
            // The device takes rev/s: 120 RPM is sent as 2.0.
            double rpsStirrer = rpmStirrer / 60;
            lundPumpRPC.SetStirrerRate( indexStirrer, (float)(rpsStirrer) );
        }

        internal void SetStirrerApproximateUnregulatedRate(int indexStirrer, double rpmStirrer) {
            // Same RPM to rev/s conversion, for the unregulated rate.
            double rpsStirrer = rpmStirrer / 60;
            lundPumpRPC.SetStirrerApproxUnregulatedRate(indexStirrer, (float)(rpsStirrer));
        }

        internal StirrerSetRate GetStirrerSetRate(int indexStirrer) {
            double rpsStirrer = lundPumpRPC.GetStirrerSetRate(indexStirrer);
            // Returns null when the device value is not a valid number, before the regulation flag
            // is queried.
            if ( !DoubleUtilities.IsValid(rpsStirrer) ) {
                return null;
            }
            bool regulated = lundPumpRPC.GetIsStirrerRegulated(indexStirrer);
            // Converted back from rev/s to RPM for the caller.
            return new StirrerSetRate(rpsStirrer*60, regulated);
        }

        #endregion

        // Must be called inside a monitor lock.
        private void ReportUserIntervention( PumpMotion motion ) {
            // BUTTON_PRESSED goes out before the action change that follows.
            multicaster.callListeners( new LundPumpEvent( LundPumpEvent.BUTTON_PRESSED ) );
            // Same mapping as SetPendingMotion but to the user-driven actions; Other motions leave
            // the action unchanged.
            LundPumpAction action = (LundPumpAction) ( -1 );
            switch ( motion ) {
            case PumpMotion.FastBackward:
                action = LundPumpAction.UserRewindingFast;
                break;
            case PumpMotion.SlowBackward:
                action = LundPumpAction.UserRewindingSlow;
                break;
            case PumpMotion.None:
                action = LundPumpAction.None;
                break;
            case PumpMotion.SlowForward:
                action = LundPumpAction.UserAdvancingSlow;
                break;
            case PumpMotion.FastForward:
                action = LundPumpAction.UserAdvancingFast;
                break;
            }

            lock ( this ) {
                if ( action != (LundPumpAction) ( -1 ) ) {
                    SetCurrentAction( action );
                }
                pendingMotion = IntEx.Undefined; // User has taken control of operations
                // The reported motion is taken as confirmed at once, without waiting for a
                // PumpMovement report.
                currentMotion = motion;
            }
        }

        // Must be called inside a monitor lock.
        private void ReportMovement( int direction ) {
            lock ( this ) {
                // A pending command becomes the current motion before it is checked against the
                // reported direction.
                if ( pendingMotion.Valid ) {
                    currentMotion = (PumpMotion)pendingMotion.Value;
                }
                pendingMotion = IntEx.Undefined;
                // The product is positive only when the motion's sign matches the direction;
                // otherwise a generic motion of the reported direction replaces it. FastForward
                // (2) with direction 1 is kept; None (0) with direction 1 becomes OtherForward;
                // any motion with direction 0 becomes None.
                if (((int)this.currentMotion) * direction <= 0 ) {
                    if ( direction > 0 ) {
                        currentMotion = PumpMotion.OtherForward;
                    }
                    else if ( direction < 0 ) {
                        currentMotion = PumpMotion.OtherBackward;
                    }
                    else {
                        currentMotion = PumpMotion.None;
                    }
                }
                // Direction 0 means the pump stopped: a running dispense ends successfully with
                // its stored volume and duration.
                if ( direction == 0 ) {
                    if ( this.isDispensing ) {
                        AbsTime now = AbsTime.Now;
                        multicaster.callListeners(
                            new LundPumpEvent(
                                LundPumpEvent.DISPENSE_ENDED, now, ongoingDispenseVolume, ongoingDispenseDuration
                            ) // DispenseEnded event
                        );
                    }
                    // Cleared before SetCurrentAction so that call does not also send
                    // DISPENSE_FAILED.
                    isDispensing = false;
                    SetCurrentAction( LundPumpAction.None );
                }
            } // lock
        }

        // Must be done in a monitor lock
        private void ReportLimitReached( bool upperLimit, int position ) {
            lock ( this ) {
                AbsTime time = AbsTime.Now;
                // Position comes from the device; the time is taken locally.
                multicaster.callListeners( new LundPumpEvent( upperLimit ? LundPumpEvent.UPPERLIMIT_REACHED : LundPumpEvent.LOWERLIMIT_REACHED, position, time ) );
                // A dispense that hits a limit is reported as failed, then the action is cleared.
                DispenseFailed();
                SetCurrentAction( LundPumpAction.None );
            }
        }

        // Must be done in a monitor lock
        private void ReportPumpPosition( AbsTime time, int position ) {
            // Passed straight through; no state changes.
            multicaster.callListeners( new LundPumpEvent( LundPumpEvent.POSITION_REPORT, position, time ) );
        }

        // Must be done in a monitor lock!
        private void ReportMoveCompleted( AbsTime time, int nTicks) {
            // Volume is derived from the tick count the device reports and the duration is sent as
            // 0; isDispensing and the action are left unchanged.
            double volume = StepsToVolume(nTicks); 
            double duration = 0;
            multicaster.callListeners(
                new LundPumpEvent(LundPumpEvent.DISPENSE_ENDED, time, volume, duration)
            );
        }

        // Must be done in a monitor lock!
        private void ReportMoveAborted(AbsTime time) {
            // Sends DISPENSE_FAILED whether or not isDispensing is set, and changes no state.
            multicaster.callListeners(
                new LundPumpEvent(LundPumpEvent.DISPENSE_FAILED)
            );
        }

        // Must be done in a monitor lock
        private void ReportStirrerRate( AbsTime time, int indexStirrer, double rpsStirrer ) {
            // Copied to a local before the null check so an unsubscribe in between cannot cause a
            // null call; the rate is converted from rev/s to RPM only when someone subscribes.
            StirrerRateEventHandler hndRate = this.StirrerRateReport;
            if ( hndRate != null ) {
                double rpmStirrer = 60 * rpsStirrer;
                hndRate( this, new StirrerRateEventArgs( indexStirrer, time, rpmStirrer ) );
            }
        }

        // Must be done in a monitor lock
        private void ReportStirrerOutput( AbsTime time, double outputStirrer1, double outputStirrer2) {
            StirrerOutputEventHandler hndOutput = this.StirrerOutputReport;
            if ( hndOutput != null ) {
                // One event per stirrer, indices 0 and 1, both carrying the same time.
                hndOutput( this, new StirrerOutputEventArgs( 0, time, outputStirrer1 ) );
                hndOutput( this, new StirrerOutputEventArgs( 1, time, outputStirrer2 ) );
            }
        }

        // Combined listener management.
        public void AddListener( ILundPumpUnitListener listener ) {
            // Changes the listener set under lock(this), the same lock the state-changing report
            // methods hold.
            lock ( this ) {
                multicaster.addListener( listener );
            }
        }

        public void RemoveListener( ILundPumpUnitListener listener ) {
            lock ( this ) {
                multicaster.removeListener( listener );
            }
        }

        /// <summary>
        /// Overload for ImmediateListener; both kinds go into the same multicaster.
        /// </summary>
        public void AddListener( ImmediateListener listener ) {
            lock ( this ) {
                multicaster.addListener( listener );
            }
        }

        public void RemoveListener( ImmediateListener listener ) {
            lock ( this ) {
                multicaster.removeListener( listener );
            }
        }

        /// <summary>
        /// Raised from the Listener's stirrer callbacks, with rates in RPM and outputs as reported.
        /// </summary>
        internal event StirrerRateEventHandler    StirrerRateReport;
        internal event StirrerOutputEventHandler  StirrerOutputReport;
        private static readonly ILogger dbgLogger = LoggerManager.GetLogger(typeof (LundPumpRPCUnit));

        // Inner types

        /// <summary>Discrete pump motion identifiers.</summary>
        private enum PumpMotion {
            /// <summary>
            /// Sign is the direction and magnitude the speed; ReportMovement relies on the sign.
            /// The Other values mark moves without a manual speed, such as a Dispense or one
            /// inferred from a bare direction.
            /// </summary>
            OtherBackward = -3,
            FastBackward = -2,
            SlowBackward = -1,
            None = 0,
            SlowForward = 1,
            FastForward = 2,
            OtherForward = 3
        }

        private class TimedEvent {
            internal readonly double time;

            protected TimedEvent( double time ) {
                this.time = time;
            }
        }

        // Event sent to listeners.
        private sealed class LundPumpEvent : ICloneable {
            // see public interface ILundPumpUnitListener for description
            internal const int UPPERLIMIT_REACHED = 0;
            internal const int LOWERLIMIT_REACHED = 1;
            internal const int POSITION_REPORT = 2;
            internal const int BUTTON_PRESSED = 3;
            internal const int ACTION_STARTED = 4;
            internal const int ACTION_STOPPED = 5;
            internal const int DISPENSE_STARTED = 6;
            internal const int DISPENSE_ENDED = 7;
            internal const int DISPENSE_FAILED = 8;
            /// <summary>
            /// Fields not set by the chosen constructor keep their defaults; the Multicaster reads
            /// only those relevant to eventId.
            /// </summary>
            internal int eventId;
            internal int position;
            internal AbsTime time;
            internal LundPumpAction action;
            internal double volume;
            internal double duration;

            internal LundPumpEvent( int idEvent ) {
                this.eventId = idEvent;
            }

            // LundDispenseStarted and LundDispenseEnded events
            internal LundPumpEvent( int idEvent, AbsTime time, double volume, double duration ) {
                this.eventId = idEvent;
                this.time = time;
                this.volume = volume;
                this.duration = duration;
            }

            // LundActionStarted and LundActionStopped events
            internal LundPumpEvent( int idEvent, LundPumpAction action ) {
                this.eventId = idEvent;
                this.action = action;
            }

            // LundUpperLimitReached, LundLowerLimitReached, and LundPositionReport
            internal LundPumpEvent( int idEvent, int position, AbsTime time ) {
                this.eventId = idEvent;
                this.position = position;
                this.time = time;
            }

            #region ICloneable Members

            /// <summary>
            /// Create a shallow copy of this object.
            /// </summary>
            public Object Clone() {
                return MemberwiseClone();
            }

            #endregion
        }

        // Multicaster for signaling listeners.
        private class Multicaster : EventMulticaster {
            // Implementation of EventMulticaster
            protected override object callListener( IEventListener listener, Object e ) {
                // The casts assume every registered listener is an ILundPumpUnitListener and every
                // event a LundPumpEvent.
                ILundPumpUnitListener l = (ILundPumpUnitListener)listener;
                LundPumpEvent evt = (LundPumpEvent)e;
                // Unknown ids fall through without any call; DISPENSE_ENDED passes only volume and
                // duration, not the time.
                switch ( evt.eventId ) {
                case LundPumpEvent.UPPERLIMIT_REACHED:
                    l.upperLimitReached( evt.position );
                    break;
                case LundPumpEvent.LOWERLIMIT_REACHED:
                    l.lowerLimitReached( evt.position );
                    break;
                case LundPumpEvent.POSITION_REPORT:
                    l.positionReport( evt.position, evt.time );
                    break;
                case LundPumpEvent.BUTTON_PRESSED:
                    l.buttonPressed();
                    break;
                case LundPumpEvent.ACTION_STARTED:
                    l.actionStarted( evt.action );
                    break;
                case LundPumpEvent.ACTION_STOPPED:
                    l.actionStopped( evt.action );
                    break;
                case LundPumpEvent.DISPENSE_STARTED:
                    l.dispenseStarted( evt.time, evt.volume, evt.duration );
                    break;
                case LundPumpEvent.DISPENSE_ENDED:
                    l.dispenseEnded( evt.volume, evt.duration );
                    break;
                case LundPumpEvent.DISPENSE_FAILED:
                    l.dispenseFailed();
                    break;
                }
                return null;
            }

            // Non-private wrapper for callListeners
            internal void callListeners( Object e ) {
                // Exposes the base dispatch to the outer class under a non-private name.
                base.callListeners( e );
            }
        }

        // Implementation of LundPumpRPC::Listener
        private class Listener : LundPumpListener {
            internal Listener(LundPumpRPCUnit owner)
            {
                this.m_owner = owner;
            }

            public virtual void MovePumpCallback(double _time, int nTicks, float timePerMM )
            {
                // On firmware without the callback, Dispense has already sent DISPENSE_STARTED, so
                // returning here avoids a duplicate.
                if ( !m_owner.hasDispenseCallback ) {
                    return; // Ignore the call
                } // Firmware supports pump callback
                AbsTime absTime = m_owner.lundPumpRPC.toAbsTime(_time);
                double volume = m_owner.StepsToVolume(nTicks);
                double thrLen = nTicks / m_owner.StepsPerMillimeter;
                // Duration is time per mm times travel in mm: 377 ticks at the default pitch is
                // about 2.394 mm, and 4.18 per mm gives about 10.
                double duration = Math.Abs(timePerMM*thrLen);
                m_owner.multicaster.callListeners(
                    new LundPumpEvent(
                        LundPumpEvent.DISPENSE_STARTED, absTime, volume, duration
                        )
                    );
            }

            public virtual void UserIntervention(int motion)
            {
                // The raw int is cast straight to PumpMotion; a value outside the enum leaves the
                // action unchanged but still becomes currentMotion.
                m_owner.ReportUserIntervention((PumpMotion)motion);
            }

            public virtual void PumpMovement(int direction)
            {
                m_owner.ReportMovement(direction);
            }

            public virtual void PumpLimitReached(bool upperLimit, int position)
            {
                m_owner.ReportLimitReached(upperLimit, position);
            }

            public virtual void PumpPosition(double time, int position)
            {
                // updatePresent receives the device time before it is converted, as in the stirrer
                // callbacks.
                m_owner.lundPumpRPC.updatePresent(time);
                AbsTime absTime = m_owner.lundPumpRPC.toAbsTime(time);
                m_owner.ReportPumpPosition(absTime, position);
            }

            public virtual void MoveCompleted(double time, int nTicks)
            {
                AbsTime absTime = m_owner.lundPumpRPC.toAbsTime(time);
                m_owner.ReportMoveCompleted(absTime, nTicks);
            }

            public virtual void MoveAborted(double time)
            {
                AbsTime absTime = m_owner.lundPumpRPC.toAbsTime(time);
                m_owner.ReportMoveAborted(absTime);
            }

            public virtual void StirrerRate(double time, int indexStirrer, float rpsStirrer, bool inexactRate)
            {
                // Each rate report resets the 120-second watchdog; it is disposed when the
                // connection fails.
                m_wd_StirrerRate.Reset();
                m_owner.lundPumpRPC.updatePresent(time);
                double absTime = m_owner.lundPumpRPC.toAbsTime(time).ToDouble();
                AbsTime eventTime = m_owner.lundPumpRPC.toAbsTime(time);
                m_owner.ReportStirrerRate(eventTime, indexStirrer, rpsStirrer);
            }

            public virtual void StirrerOutput(double time, float outputStirrer1, float outputStirrer2)
            {
                m_owner.lundPumpRPC.updatePresent(time);
                AbsTime absTime = m_owner.lundPumpRPC.toAbsTime(time);
                m_owner.ReportStirrerOutput(absTime, outputStirrer1, outputStirrer2);
            }

            public virtual void ComErrorReport(
                int nStrayBytes, int nInterruptedPackets, int nDiscardedPackets,
                int nBad485Checksums, int nBadTransporterChecksums,
                int nMissedPackets )
            {
                // Counters are only logged; no event or state change follows.
                dbgLogger.Info("ComErrorReport( nStrayBytes=" + nStrayBytes
                                + ", nInterruptedPackets = " + nInterruptedPackets
                                + ", nDiscardedPackets = " + nDiscardedPackets
                                + ", nBad485Checksums = " + nBad485Checksums
                                + ", nBadTransporterChecksums = " + nBadTransporterChecksums
                                + ", nMissedPackets = " + nMissedPackets
                                + " )"
                );
            }

            internal void Dispose() {
                m_wd_StirrerRate.Dispose();
            }

            /// <summary>
            /// Watchdog named StirrerRate with a 120-second timeout, logging through the class
            /// logger.
            /// </summary>
            private readonly MiniWatchdog m_wd_StirrerRate = new MiniWatchdog(TimeSpan.FromSeconds(120), "StirrerRate", dbgLogger);
            private readonly LundPumpRPCUnit m_owner;
        }

    }

}
