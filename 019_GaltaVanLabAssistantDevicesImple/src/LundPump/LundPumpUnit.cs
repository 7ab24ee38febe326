using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Datasets;

using GaltaVan.Com.Socket;
using GaltaVan.Com;
using System;
using GaltaVan.Util;
using GaltaVan.Util.Event;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories;
using System.Diagnostics;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
    /// <summary>
    /// Pump driver on the accessory box link; per-model step and timing limits are fixed in the
    /// constructor, and motion and dispense state is reported to listeners through the shared event
    /// object.
    /// </summary>
    internal sealed class LundPumpUnit : AccBoxUnit, IPumpUnit
    {
        public event EventHandler CommunicationFailed;

        //! Lund2 steps per rev
        private static int LUND2_STEPS_PER_REV = 200;
        private static int LUND2_MAXLEN = 200;
        private static int LUND2_MAXTIME_PER_HALF_MM = 26 * 10000;
        private static int LUND2_OLDMAXTIME_PER_HALF_MM = 26;
        private static int LUND2_MINTIME_PER_HALF_MM = 50;
        private static int LUND2_OLDMINTIME_PER_HALF_MM = 1;
        private static int LUND2_OLDTICKS_PER_SEC = 1;
        private static int LUND2_TICKS_PER_SEC = 100;
        internal static int OLDLUND_STEPS_PER_MM = 20;
        
        private static int OLDLUND_REVS_PER_MM = 2;
        private static int OLDLUND_MAXSTEPS = 999;
        private static int OLDLUND_MAXTIME_PER_HALF_MM = 99;
        private static int OLDLUND_MINTIME_PER_HALF_MM = 1;
        private static int OLDLUND_TICKS_PER_SEC = 1;

        private static int Lund3StepsPerRev = 200;
        private static int Lund3MaxLen = 200;
        private static int Lund3MaxTimePerHalfMM = 260000;
        private static int Lund3MinTimePerHalfMM = 50;
        private static int Lund3TicksPerSec = 100;

        /// <summary>
        /// Used by the opener as the starting steps per mm for an '@' tagged pump until the pump
        /// reports its own value.
        /// </summary>
        internal const double LUND2_DEFAULT_STEPS_PER_MM = 400d;

        /// <summary>
        /// Added on top of every action timeout, in milliseconds.
        /// </summary>
        private const int EXTRA_TIMEOUT_TIME = 2000;

		/// <summary>
		/// Syringe type for new Lund pump.
		/// </summary>
		public const int ST_LUND2 = 2;

		/// <summary>
		/// Syringe type for new Lund pump.
		/// </summary>
		public const int ST_LUND3 = 3;

		/// <summary>
		/// Syringe type for old Lund pump.
		/// </summary>
		public const int ST_OLD_LUND = 1;

		public const int ST_UNDEFINED = 0;

        //! Universal Action: Fast fwd
        private const int UA_FASTFORWARD = 2;
        //! Universal Action: Slow fwd
        private const int UA_SLOWFORWARD = 1;
        //! Universal Action: Fast bck
        private const int UA_FASTBACKWARD = -2;
        //! Universal Action: Slow bck
        private const int UA_SLOWBACKWARD = -1;
        //! Universal Action: Stopped
        private const int UA_STOPPED = 0;

        /// <summary>
        /// Defaults are 0.00025 and 0.06; volume and length only enter the math as a ratio, so both
        /// must share consistent units and length must not be zero.
        /// </summary>
        private double syringeVolume = 0.000250;
        private double syringeLength = 0.06;
        private double stepsPerMM;
        private double revsPerMM;
        private int maxTimePerHalfMM;
        private int minTimePerHalfMM;
        private int maxSteps;
        private int ticksPerSec;
        private char timeChar;

        //! syringe type: ST_LUND or ST_OLD_LUND
        private int syringeType;
        private LundPumpAction currentAction;

        //! Variables for fixing TPT7 problems
        private DateTime currActionTimeout;

        private bool dispensing;
        private double currentDispenseVolume;
        private double currentDispenseDuration;

        /// <summary>
        /// This class should not allow multicast functionality just because it inherits a schaeffer unit.
        /// This is very annoying as the only thing multicast is used for this class is communication failures,
        /// which let us put this into a seperate event not mixed with other CommunicationFailedEvents
        /// </summary>
        void base_CommunicationFailed(object sender, EventArgs e)
        {
            if (CommunicationFailed != null)
                CommunicationFailed(this, e);
        }

        /// <summary>
        /// One event object is reused for every notification, so fields left over from an earlier
        /// event (time, volume) can still be set when a later one is raised.
        /// </summary>
        Multicaster multicaster = new Multicaster();
        LundPumpEvent _event = new LundPumpEvent();

        /// <summary>
        /// stepsPerMM must be above zero for every model, since volume and step conversions divide
        /// by it.
        /// </summary>
        internal LundPumpUnit(ReceiverSocket receiver, int identifier, int version, int syringeType, double stepsPerMM): base(receiver, identifier, version)
        {
            this.syringeType = syringeType;
            this.stepsPerMM = stepsPerMM;
            base.CommunicationFailed += new EventHandler(base_CommunicationFailed);

            // An unknown syringe type leaves every limit at zero, which then clamps all step
            // counts and timings to zero.
            switch (syringeType) {
                case ST_OLD_LUND:
                    revsPerMM = OLDLUND_REVS_PER_MM;
                    maxSteps = OLDLUND_MAXSTEPS;
                    maxTimePerHalfMM = OLDLUND_MAXTIME_PER_HALF_MM;
                    minTimePerHalfMM = OLDLUND_MINTIME_PER_HALF_MM;
                    ticksPerSec = OLDLUND_TICKS_PER_SEC;
                    timeChar = 'T';
                    break;
                case ST_LUND2:
                    revsPerMM = stepsPerMM / LUND2_STEPS_PER_REV;
                    // Example: at the default 400 steps per mm this is 200 * 400 = 80000 steps.
                    maxSteps = (int)(LUND2_MAXLEN * stepsPerMM);

                    // Firmware 528 and later takes the finer 't' timing at 100 ticks per second;
                    // older firmware uses 'T' at one tick per second.
                    if (version >= 528) {
                        maxTimePerHalfMM = LUND2_MAXTIME_PER_HALF_MM;
                        minTimePerHalfMM = LUND2_MINTIME_PER_HALF_MM;
                        ticksPerSec = LUND2_TICKS_PER_SEC;
                        timeChar = 't';
                    } else {
                        maxTimePerHalfMM = LUND2_OLDMAXTIME_PER_HALF_MM;
                        minTimePerHalfMM = LUND2_OLDMINTIME_PER_HALF_MM;
                        ticksPerSec = LUND2_OLDTICKS_PER_SEC;
                        timeChar = 'T';
					}
					break;
				case ST_LUND3:
					revsPerMM = stepsPerMM / Lund3StepsPerRev;
					maxSteps = (int)(Lund3MaxLen * stepsPerMM);
					maxTimePerHalfMM = Lund3MaxTimePerHalfMM;
					minTimePerHalfMM = Lund3MinTimePerHalfMM;
					ticksPerSec = Lund3TicksPerSec;
					timeChar = 't';
					break;
            }
        }

        public void Open()
        {
            open();
        }

        /**
        Initialize for newly opened device.
        */
        public override void initialize()
        {
            sendPrimitiveCommand('&');
        }

        /// <summary>Identifier 0-3. Same as unit id.</summary>
        public int ModuleNumber
        {
            get
            {
                return Identifier;
            }
        }

        public int PumpType
        {
            get
            {
                return syringeType;
            }
        }

        /// <summary>Volume of syringe</summary>
        public double SyringeVolume
        {
            get
            {
                return syringeVolume;
            }
            set
            {
                syringeVolume = value;
            }
        }

        /// <summary>Length of piston movement</summary>
        public double SyringeLength
        {
            get
            {
                return syringeLength;
            }
            set
            {
                syringeLength = value;
            }
        }

        /// <summary>Revolutions per millimeter</summary>
        public double RevolutionsPerMM
        {
            get
            {
                return revsPerMM;
            }
            set
            {
                throw new InvalidOperationException("Cannot set RevolutionsPerMM");
            }
        }

        /// <summary>Returns whether the RevolutionsPerMM property can be set.</summary>
        public bool CanSetRevolutionsPerMM
        {
            get
            {
                return false;
            }
        }

		/// <summary>
		/// Number of steps per millimeter.
		/// </summary>
		public double StepsPerMillimeter
		{
			get
			{
				return stepsPerMM;
			}
		}


        private void setActionTimeout(int timeout)
        {
            // Example: a 5000 ms timeout gives a deadline 7000 ms from now.
            this.currActionTimeout = DateTime.Now + TimeSpan.FromMilliseconds(timeout + EXTRA_TIMEOUT_TIME);
        }

        private void setCurrentAction(LundPumpAction action)
        {
            // Any change of action while a dispense is running is treated as a failed dispense and
            // reported before the new action.
            if (dispensing)
                dispenseFailed();

            // Setting the same action again raises nothing; a change reports the old action as
            // stopped and then the new one as started, skipping NO_ACTION on either side.
            if (currentAction != action) {
                LundPumpAction oldAction = currentAction;
                currentAction = action;
                if (oldAction != LundPumpAction.NO_ACTION) {
                    _event.eventId = LundPumpEvent.ACTION_STOPPED;
                    _event.action = oldAction;
                    multicaster.callListeners(_event);
                }
                if(currentAction != LundPumpAction.NO_ACTION) {
                    _event.eventId = LundPumpEvent.ACTION_STARTED;
                    _event.action = currentAction;
                    multicaster.callListeners(_event);
                }
            }

        }

        /** Get the CurrentAction of the pump
        @see CurrentAction
        */
        public LundPumpAction CurrentAction
        {
            get
            {
                return currentAction;
            }
        }

        private void dispenseStarted()
        {
			// The action must be set before the flag is raised; setCurrentAction would otherwise
			// take this dispense as failed.
			setCurrentAction(LundPumpAction.DISPENSE);
            dispensing = true;
            
            _event.eventId = LundPumpEvent.DISPENSE_STARTED;
            _event.time = AbsTime.Now;
            _event.volume = currentDispenseVolume;
            _event.duration = currentDispenseDuration;
            multicaster.callListeners(_event);
        }

        private void dispenseEnded()
        {
            // The flag is cleared first so the switch to NO_ACTION is not reported as a failed
            // dispense.
            dispensing = false;
			setCurrentAction(LundPumpAction.NO_ACTION);
            _event.eventId = LundPumpEvent.DISPENSE_ENDED;
            _event.volume = currentDispenseVolume;
            _event.duration = currentDispenseDuration;
            multicaster.callListeners(_event);
        }

        /// <summary>Notify listeners that a dispense has failed.</summary>
        private void dispenseFailed()
        {
            dispensing = false;
			setCurrentAction(LundPumpAction.NO_ACTION);
            _event.eventId = LundPumpEvent.DISPENSE_FAILED;
            multicaster.callListeners(_event);
        }

        /// <summary>Convert an injected volume to number of steps. The result is safe to send to the Lund pump.</summary>
        /// <remarks>Total syringe volume and other settable parameters are used in the calculation.</remarks>
        /// <param name="injVol">Volume to convert</param>
        public int VolumeToSteps(double injVol)
        {
            lock (this)
            {
                // Volumes above the syringe volume are cut down to one full syringe.
                if (injVol > syringeVolume)
                    injVol = syringeVolume;		// volym till spruta

                // algoritmen skapar steg av given volym
                double steps_mm = injVol / syringeVolume * syringeLength * 1000;
                int steps = (int)(steps_mm * stepsPerMM + 0.5);
                // Any non-zero volume moves at least one step; only an exact zero yields zero
                // steps.
                if (steps < 1 && injVol != 0)
                    //med steps lika både 1 och 0 blir dispense lika och en liten
                    //inject kan fastna i röret. Detta måste undvikas.
                    steps = 1;			//a minimum of 1 step

                // Upper clamp to the model's maximum travel in steps.
                steps = Math.Min(steps, maxSteps);

                return steps;
            }
        }

        //! Convert number of steps to volume
        public double StepsToVolume(int steps)
        {
            lock (this)
            {
                double steps_mm = steps / stepsPerMM;

                double p = steps_mm;
                // Inverse of VolumeToSteps without its rounding or clamping; a step count of zero
                // gives zero volume.
                double injVol = p * syringeVolume / syringeLength / 1000;
                return injVol;
            }
        }

        /// <summary>Calculate the time per half millimeter for a given injection volume and duration.</summary>
        /// <remarks>Volume in syringe & other parameters affect the calculations</remarks>
        /// <param name="injVol">Volume to dispense</param>
        /// <param name="duration">Dispense time, in seconds.</param>
        /// <returns>Number of ticks PER HALF MILLIMETER</returns>
        private int calcTimePerHalfMM(double injVol, double duration)
        {
            // Calculate volume per sec
            double speed = injVol / duration;

            // Calculate how many ticks it should take for 0.5mm to be performed. 
            int timePerHalfMM = (int)(ticksPerSec * syringeVolume / (speed * syringeLength * 2*1000) + 0.5);
            //hast_old: Normalize and round out values ous of range
            if (timePerHalfMM < minTimePerHalfMM)
                timePerHalfMM = minTimePerHalfMM;

            // Upper clamp; firmware older than 528 only allows 1 to 26 ticks here.
            timePerHalfMM = Math.Min(timePerHalfMM, maxTimePerHalfMM);

            return timePerHalfMM;     //Returnera problemfritt
        }

        /// <summary> 
        /// For a volume, calculate the exact amount that will be dispensed.
        /// This is not trivial, as the pump cannot register accurate navigation.
        /// </summary>
        /// <param name="injVol">The volume to be dispensed.</param>
        /// <returns>The amount of volume that would actually be dispensed in a dispense command.</returns>
        public double CalculateExactDispenseVolume(double injVol)
        {
            lock (this)
            {
                int steps = VolumeToSteps(injVol);

                // The volume returned is the one the rounded and clamped step count will really
                // move.
                double mmToMove = steps / 1000.0 / stepsPerMM;
                return mmToMove / syringeLength * syringeVolume;
            }
        }

        /// <summary>
        /// Calculate the exact duration that the dispense would take, if the parameters for the dispense
        /// were set.
        /// </summary>
        /// <param name="injVol">The volume which should be dispensed</param>
        /// <param name="duration">The duration you wish the dispense to last</param>
        /// <returns>The actual duration in seconds</returns>
        public double CalculateExactDispenseDuration(double injVol, double duration)
        {
            lock (this)
            {
                injVol = this.CalculateExactDispenseVolume(injVol);
                int timePerHalfMM = calcTimePerHalfMM(injVol, duration);
                double steps_mm = injVol / syringeVolume * syringeLength * 1000;
                // Duration is ticks per half mm times the half-millimetres travelled, divided by
                // ticks per second.
                return timePerHalfMM * steps_mm * 2 / ticksPerSec; ;
            }
        }

        /// <summary>Dispense a certain volume in a specified duration of time.</summary>
        /// <param name="volume">Volume to dispense</param>
        /// <param name="duration">Number of seconds for the dispense. If it is impossible to execute the dispense in this time, it will try
        /// to execute the dispense as quickly as possible.</param>
        public double Dispense(double volume, double duration)
        {
            lock (this)
            {
                // Volume is first snapped to whole steps so the reported volume and duration match
                // what the pump executes.
                currentDispenseVolume = this.CalculateExactDispenseVolume(volume);
                int steps = VolumeToSteps(currentDispenseVolume);

                int timePerHalfMM = calcTimePerHalfMM(currentDispenseVolume, duration);

                double steps_mm = currentDispenseVolume / syringeVolume * syringeLength * 1000;
                currentDispenseDuration = timePerHalfMM * steps_mm * 2 / ticksPerSec;

                // Commands are sent as one batch so count, timing and run reach the pump together.
                using (BeginBatch()) {
                    if (syringeType >= ST_LUND2) {
                        sendPrimitiveCommand('n', steps);
                        sendPrimitiveCommand(timeChar, timePerHalfMM);
                        sendPrimitiveCommand('R');
                    } else {
                        sendPrimitiveCommand(' ');
                        sendPrimitiveCommand('N', steps);
                        sendPrimitiveCommand(' ');
                        sendPrimitiveCommand('T', timePerHalfMM);
                        sendPrimitiveCommand(' ');
                        sendPrimitiveCommand('R');
                        sendPrimitiveCommand('!', 0);
                    }
                }

				// Firmware below 0x210 never echoes the dispense start or end, so both events are
				// raised here at once.
				if (Version < 0x210)
				{
					dispenseStarted();
					dispenseEnded();
				}
    
                return currentDispenseDuration;
            }
        }

        /// <summary>Stop whatever this pump is doing.</summary>
        public void Stop()
        {
            lock (this)
            {
                sendPrimitiveCommand('S');
            }
        }

        /// <summary>Initiate operations in positive direction at full speed with potential acceleration/deceleration</summary>
        public void FastForward()
        {
            lock (this)
            {
                sendPrimitiveCommand('F');
                // Old firmware does not echo motion commands, so state is set locally; newer
                // firmware sets it from the echoed 'F', 'B' or 'S'.
                if (Version < 0x210)
                    setCurrentAction(LundPumpAction.FAST_FORWARD);
            }
        }

        /// <summary>Initiate continued operations in negative direction at full speed with potential acceleration/deceleration</summary>
        public void FastBackward()
        {
            lock (this)
            {
                sendPrimitiveCommand('B');
                if (Version < 0x210)
                    setCurrentAction(LundPumpAction.FAST_BACKWARD);
            }
        }

        /// <summary>Toggle continued operation in positive direction at full speed with potential acceleration/deceleration</summary>
        public void ToggleFastForward()
        {
            lock (this)
            {
                LundPumpAction newAction;
                // The toggle decision uses the last known action, which on newer firmware only
                // changes once the pump echoes it.
                if (currentAction == LundPumpAction.FAST_FORWARD) {
                    sendPrimitiveCommand('S');
                    newAction = LundPumpAction.NO_ACTION;
                } else {
                    sendPrimitiveCommand('F');
                    newAction = LundPumpAction.FAST_FORWARD;
                }

                if (Version < 0x210)
                    setCurrentAction(newAction);
            }
        }

        /// <summary>Toggle continued operations in negative direction at full speed with potential acceleration/deceleration</summary>
        public void ToggleFastBackward()
        {
            lock (this)
            {
                LundPumpAction newAction;
                if (currentAction == LundPumpAction.FAST_BACKWARD) {
                    sendPrimitiveCommand('S');
                    newAction = LundPumpAction.NO_ACTION;
                } else {
                    sendPrimitiveCommand('B');
                    newAction = LundPumpAction.FAST_BACKWARD;
                }

                if (Version < 0x210)
                    setCurrentAction(newAction);
            }
        }

        /// <summary>Initiate continued operations in positive direction at slow speed with potential acceleration/deceleration</summary>
        public void SlowForward()
        {
            lock (this)
            {
				// Slow motion exists only from firmware 0x216; on older units the call does
				// nothing.
				if (Version >= 0x216)
					sendPrimitiveCommand('f');
            }
        }

        /// <summary>Initiate continued operation in negative direction at slow speed with potential acceleration/deceleration</summary>
        public void SlowBackward()
        {
            lock (this)
            {
				if (Version >= 0x216)
					sendPrimitiveCommand('b');
            }
        }

        /// <summary>Toggle continued operation in positive direction at slow speed with potential acceleration/deceleration</summary>
        public void ToggleSlowForward()
        {
            lock (this)
            {
				if (Version < 0x216)
					return;

				if (currentAction == LundPumpAction.SLOW_FORWARD)
					sendPrimitiveCommand('S');
				else
					sendPrimitiveCommand('f');
            }
        }

        /// <summary>Toggle continued operations in negative direction at slow speed with potential acceleration/deceleration</summary>
        public void ToggleSlowBackward()
        {
            lock (this)
            {
				if (Version < 0x216)
					return;

				if (currentAction == LundPumpAction.SLOW_BACKWARD)
					sendPrimitiveCommand('S');
				else
					sendPrimitiveCommand('b');
            }
        }

        /* This is Schaeffer*/
        protected override int getType(char ch)
        {
            // Characters listed here are read with an integer value; all others go to the base
            // parsing.
            switch (ch) {
                case 'L':
                case 'P':
                case 'U':
                case 'c' : //Time
                    return COM_INT;
                default:
                    return COM_BASE;
            }
        }

        private AbsTime ToAbsTime(int intTime)
        {
            //Kan va det bästa vi kan hitta.. =)
            return AbsTime.Now;
        }

        //! Process integer commands from base
        protected override void processIntegerCommand(char ch, int value)
        {
            lock (this) {
                switch (ch) {
                    case 'A':
                        break;
                    case 'P':
                        _event.position = value;
                        _event.eventId = LundPumpEvent.POSITION_REPORT;
                        multicaster.callListeners(_event);
                        break;
                    case 'U':
                        _event.position = value;
                        _event.eventId = LundPumpEvent.UPPERLIMIT_REACHED;
                        multicaster.callListeners(_event);
                        break;
                    case 'L':
                        _event.position = value;
                        _event.eventId = LundPumpEvent.LOWERLIMIT_REACHED;
                        multicaster.callListeners(_event);
                        break;
                    case 'N':
                        // While a dispense runs, the pump's echoes of its parameters must not
                        // overwrite the values sent with it.
                        if (dispensing)
                            break;
                        // Old model parameters use a fixed 20 steps per mm and one tick per
                        // second.
                        double oldSteps_mm = value / 20.0;
                        this.currentDispenseVolume = oldSteps_mm * syringeVolume / syringeLength / 1000;
                        break;
                    case 'T':
                        if (dispensing)
                            break;
                        double oldMmToMove = currentDispenseVolume * syringeLength * 1000 / syringeVolume;
                        this.currentDispenseDuration = (oldMmToMove * value) * 2;
                        break;
                    case 'c':
                        _event.time = ToAbsTime(value);
                        break;
                    case 'n':
                        if (dispensing)
                            break;
                        this.currentDispenseVolume = StepsToVolume(value);
                        break;
                    case 'i':
                        switch (value) {
                            case UA_FASTFORWARD:
                                setCurrentAction(LundPumpAction.MOTOR_FAST_FORWARD);
                                break;
                            case UA_SLOWFORWARD:
                                setCurrentAction(LundPumpAction.MOTOR_SLOW_FORWARD);
                                break;
                            case UA_FASTBACKWARD:
                                setCurrentAction(LundPumpAction.MOTOR_FAST_BACKWARD);
                                break;
                            case UA_SLOWBACKWARD:
                                setCurrentAction(LundPumpAction.MOTOR_SLOW_BACKWARD);
                                break;
                            case UA_STOPPED:
                                setCurrentAction(LundPumpAction.NO_ACTION);
                                break;
                        }
                        // fastfwd : 2
                        // stop 0
                        // fastbwd : -2
                        break;
                    case 't':
                        if (dispensing)
                            break;
                        double mmToMove = currentDispenseVolume * syringeLength * 1000 / syringeVolume;
                        // The division by 100 turns ticks at 100 per second into seconds.
                        this.currentDispenseDuration = (mmToMove * value) * 2 / 100;
                        break;
                    default:
                        base.processIntegerCommand(ch, value);
                        break;
                }
            }// end lock
        }

        //! Process float commands from base
        protected override void processFloatCommand(char ch, float value)
        {
            lock (this) {
                switch (ch) {
                    case 'C':
                        setCurrentAction(LundPumpAction.VALVE_MOTION);
                        break;
                    // Result from ask firmware version
                    case 'a':
                        break;
                    default:
                        base.processFloatCommand(ch, value);
                        break;
                }
            }// end lock
        }

        //! Process string commands from base
        protected override void processCommand(char ch, Packet packet)
        {
            lock (this) {
                switch (ch) {
                    case 'I':
                        _event.eventId = LundPumpEvent.BUTTON_PRESSED;
                        multicaster.callListeners(_event);
                        // The button event is sent before the action change, so listeners see the
                        // press first.
                        setCurrentAction(LundPumpAction.NO_ACTION);
                        break;
                    case 'F':
                        setCurrentAction(LundPumpAction.FAST_FORWARD);
                        break;
                    case 'B':
                        setCurrentAction(LundPumpAction.FAST_BACKWARD);
                        break;
                    case 'S':
                        setCurrentAction(LundPumpAction.NO_ACTION);
                        break;

                    // 'R' and 'X' are the pump's reports of dispense start and end.
                    case 'R':
                        dispenseStarted();
                        break;
                    case 'X':
                        dispenseEnded();
                        break;
                    case 'Y': //This signal is received when
                        //a movement has stopped, but a motor
                        //driver still is limiting the TPT7 power
                        setCurrentAction(LundPumpAction.NO_ACTION);
                        break;

                    case 'f':
                        setCurrentAction(LundPumpAction.SLOW_FORWARD);
                        break;
                    case 'b':
                        setCurrentAction(LundPumpAction.SLOW_BACKWARD);
                        break;

                    default:
                        base.processCommand(ch, packet);
                        break;
                }
            }
        }

        /**
        *  Subscribe listener class to lund pump events.
        */
        public void AddListener(ILundPumpUnitListener listener)
        {
            lock (this) {
                this.multicaster.addListener(listener);
            }
        }
        /**
        * Unsubscribe listener class from lund pump events.
        */
        public void RemoveListener(ILundPumpUnitListener listener)
        {
            lock (this) {
                this.multicaster.removeListener(listener);
            }
        }
        

        // LundPumpEvent: This class is used when calling listeners from multicaster.
        // We store all event-variables here.
        sealed class LundPumpEvent : System.ICloneable
        {
            // The events we want to listen for
            internal const int UPPERLIMIT_REACHED = 0;
            internal const int LOWERLIMIT_REACHED = 1;
            internal const int POSITION_REPORT = 2;
            internal const int BUTTON_PRESSED = 3;
            internal const int ACTION_STARTED = 4;
            internal const int ACTION_STOPPED = 5;
            internal const int DISPENSE_STARTED = 6;
            internal const int DISPENSE_ENDED = 7;
            internal const int DISPENSE_FAILED = 8;

            // Event data variables
            internal int eventId;
            internal int position;
            internal AbsTime time;
            internal LundPumpAction action;
            internal double volume;
            internal double duration;
            
            public object Clone()
            {
                return MemberwiseClone();
            }

        }

        /// <summary>
        /// Maps the shared event's id to one listener method each; an unknown id is silently
        /// dropped.
        /// </summary>
        class Multicaster : EventMulticaster
        {
            protected override object callListener(IEventListener listener, object e)
            {
                ILundPumpUnitListener l = (ILundPumpUnitListener)listener;
                LundPumpEvent theEvent = (LundPumpEvent)e;
                switch (theEvent.eventId) {
                    case LundPumpEvent.UPPERLIMIT_REACHED: l.upperLimitReached(theEvent.position); break;
                    case LundPumpEvent.LOWERLIMIT_REACHED: l.lowerLimitReached(theEvent.position); break;
                    case LundPumpEvent.POSITION_REPORT: l.positionReport(theEvent.position, theEvent.time); break;
                    case LundPumpEvent.BUTTON_PRESSED: l.buttonPressed(); break;
                    case LundPumpEvent.ACTION_STARTED: l.actionStarted(theEvent.action); break;
                    case LundPumpEvent.ACTION_STOPPED: l.actionStopped(theEvent.action); break;
                    case LundPumpEvent.DISPENSE_STARTED: l.dispenseStarted(theEvent.time, theEvent.volume, theEvent.duration); break;
                    case LundPumpEvent.DISPENSE_ENDED: l.dispenseEnded(theEvent.volume, theEvent.duration); break;
                    case LundPumpEvent.DISPENSE_FAILED: l.dispenseFailed(); break;
                }
                return null;
            }

            /// <summary>
            /// Hides the base method so the enclosing unit can raise events.
            /// </summary>
            new internal void callListeners(object e) //internal hack
            {
                base.callListeners(e);
            }
        }


    }
}
