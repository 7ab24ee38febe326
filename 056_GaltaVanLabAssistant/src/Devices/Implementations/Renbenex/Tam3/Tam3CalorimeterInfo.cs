/*
 * Defines the numeric codes shared by calorimeter, multi-calorimeter and flash-storage code: enums
 * whose alias names map several vocabularies onto one set of values, event delegates, and an
 * immutable record of a flash comparison. Aliases add names, not values, so stored or compared
 * codes are the underlying numbers. Equal numbers in different enums need not mean the same thing.
 */
using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{
    namespace Calorimeter
    {
        /// <summary>
        /// The first three members are 0, 1 and 2, and every alias reuses one of them;
        /// CalMicroReactor 3, VP 4 and FlowCalorimeter 5 continue the sequence.
        /// </summary>
        public enum CalorimeterType {
            _3201_Nano, _3220_20ml, _Macrocalorimeter,
            // The TAM4 server's names of the same types, and its two further types
            Cal3201 = _3201_Nano, NanoCalorimeter = _3201_Nano, Ampoule = _3201_Nano, CALORIMETER_T_3201_NANO_4_ML = _3201_Nano,
            Cal3220 = _3220_20ml, MicroCalorimeter = _3220_20ml, Microcal = _3220_20ml, CALORIMETER_T_3220_20_ML = _3220_20ml,
            MacroCalorimeter = _Macrocalorimeter, Macro = _Macrocalorimeter, TypeMacroCal = _Macrocalorimeter,
            TYPE_MACROCALORIMETER = _Macrocalorimeter, CALORIMETER_8C_MACROCALORIMETER = _Macrocalorimeter,
            CALORIMETER_LAB = _Macrocalorimeter,
            CalMicroReactor = 3, VP = 4,
            // The client's names; no calorimeter reports the flow calorimeter type
            Cal4ml = _3201_Nano, Cal20ml = _3220_20ml, CalMacro = _Macrocalorimeter, FlowCalorimeter = 5 }

        public enum PeltierMethod { Modeled=0, PID = 1, ModelBased = Modeled }

        public enum PeltierMode { OffOrMissing = 0, On = 1, Automatic = 2, ActivateOnCoax = 3, OffButDoCoax = 4,
            // The TAM4 server's names: FORCED_OFF and ON leave the regulator off, FORCED_ON keeps it
            // on, the automatic modes switch it by the temperature error
            FORCED_OFF = OffOrMissing, Inactive = OffOrMissing, AntiHeatsink = OffOrMissing,
            FORCED_ON = On, Active = On, Heatsink = On,
            AUTOMATIC_SLOW = Automatic, Standard = Automatic,
            AUTOMATIC_FAST = ActivateOnCoax, SecondSensor = ActivateOnCoax, ActualTemperatureRegulation = ActivateOnCoax,
            /// <summary>
            /// Names are case-sensitive, so ON (4) and On (1) are separate values; parsing with
            /// case ignored cannot tell them apart.
            /// </summary>
            ON = OffButDoCoax,
            // The client's names: the heatsink modes of the Peltier page, and the two modes in which
            // the heatsink control can be switched
            Off = OffOrMissing, ActivatedByThermostat = ActivateOnCoax, AllowCoax = OffButDoCoax,
            /// <summary>
            /// Three_A_B and Three_B_A reuse 1 and 2, so a stored 2 reads equally as Automatic,
            /// AUTOMATIC_SLOW, Standard or Three_B_A.
            /// </summary>
            Three_A_B = On, Three_B_A = Automatic }

        /// <summary>
        /// Implicit values run from Raw 0 to PlainFeedback 5, with Corrected 1 and Feedback 2;
        /// MultiMeasurementType has Corrected 2 and Feedback 1, so a numeric cast between them
        /// swaps those two.
        /// </summary>
        public enum TAM3CalorimeterMeasurementType { Raw, Corrected, Feedback, SlowFeedback, ControlledFeedback, PlainFeedback,
            // The TAM4 server's names
            UNREGULATED = Raw, DirectMeasurement = Raw,
            UNREGULATED_CORRECTED = Corrected, HEAT_FLOW = Corrected,
            FIXDA = Feedback, DirectDifferentialMeasurement = Feedback,
            REGULATED = SlowFeedback, TPMeasurement = SlowFeedback,
            CONTROLLED = ControlledFeedback, QuantumMagnetizationMeasurement = ControlledFeedback,
            PLAIN = PlainFeedback, MR_MPRound2Measurement = PlainFeedback,
            // The client's names: the heat flow (unregulated), dynamically corrected and feedback
            // measurements, feedback amplified or not
            HeatFlow = Raw, Unregulated = Raw, Direct_Differ = Raw, Direct_Sum = Raw,
            DynamicCorrection = Corrected, DynamicallyCorrectedFeedback = Corrected, Amb_compensated = Corrected,
            AmplifiedFeedback = Feedback, PreAmplifiedFeedback = PlainFeedback }

        /// <summary>
        /// Only 0 to 3 name a side heater; X is 4, BRIDGE 5 and NONE -1.
        /// </summary>
        public enum HeaterId { A_INTERNAL=0, A_EXTERNAL=1, B_INTERNAL=2, B_EXTERNAL=3, X=4,
            // The TAM4 server's names; its heater readouts come in the order A, B, X (Joule,
            // HeaterA, HeaterX), and BRIDGE and NONE drive no heater. The gain calibration pulses
            // Heat2 and regulates with Heat1: the pulse heats the sample's side A (its gain came out
            // negative on side B)
            INTERNAL_A = A_INTERNAL, AInternal = A_INTERNAL, ampouleA = A_INTERNAL, A = A_INTERNAL, Heat2 = A_INTERNAL,
            Joule = A_INTERNAL, Ch4ExternalR = A_INTERNAL,
            EXTERNAL_A = A_EXTERNAL, AExternal = A_EXTERNAL,
            INTERNAL_B = B_INTERNAL, BInternal = B_INTERNAL, ampouleB = B_INTERNAL, B = B_INTERNAL, Heat1 = B_INTERNAL,
            HeaterA = B_INTERNAL, Ch3InternalR = B_INTERNAL,
            EXTERNAL_B = B_EXTERNAL, BExternal = B_EXTERNAL,
            EXTERNAL = X, HeaterX = X, Ch4InternalR = X,
            /// <summary>
            /// NONE is -1, so a default (zero) HeaterId is A_INTERNAL, not NONE.
            /// </summary>
            BRIDGE = 5, Bridge = BRIDGE, NONE = -1, None = NONE }; 

        public enum HeaterGainMode { Automatic, Fix, Auto = Automatic, AutoHighGain = Automatic, Fixed = Fix }

        /// <summary>
        /// Near-identical names differ here: TwoPoints is 1 (ManuallyEntered) but TwoPoint is 3
        /// (MeasuredVoltages), whereas the MultiCal enum's TwoPoint is 1.
        /// </summary>
        public enum PressureCalibrationType { Other = 0x00, ManuallyEntered = 0x01, SheetEntry = 0x02, MeasuredVoltages = 0x03, UserCalibrated = ManuallyEntered,
            TwoPoints = ManuallyEntered, UserDefined = SheetEntry, TwoPoint = MeasuredVoltages }
		
        /// <summary>
        /// None is -1, so a default (zero) method means SteadyState, not None.
        /// </summary>
        public enum CalorimeterGainCalibrationMethod { SteadyState, Pulse, Manual, Dynamic,
            None = -1, SimpleGain = Manual, intercept = Pulse, CalibEqsRaw = SteadyState }

        public enum FeedbackBaselineFitMethod { HeaterSlope=0, RawOffset=1 }

        public enum SteadyStateConstant { uHeatsinkOffset, adOffset, UOffset = uHeatsinkOffset, ADOffset = adOffset, UHeatsinkOffset = uHeatsinkOffset };

        public enum PeltierTemperatureDependency { UIConstants, CalibratedTemperatureFunction, Constant = UIConstants, Calibrated = CalibratedTemperatureFunction }

        /// <summary>
        /// Unknown 0 is the default; Melcor65Rod takes the next free value, 5.
        /// </summary>
        public enum PeltierElementType { Unknown=0, Other=1, Standard=2, Russian128=3, Russian127=4,
            // The TAM4 server's names, and its third rod type
            Undefined = Unknown, Russ128Rod = Russian128, FERROTEC128 = Russian128, Type1 = Russian128, PE_361K152 = Russian128,
            Russ127Rod = Russian127, FERROTEC127 = Russian127, Type2 = Russian127, PE_361K153 = Russian127,
            Melcor65Rod = 5, MELCOR65 = Melcor65Rod, Type3 = Melcor65Rod }

        /// <summary>
        /// This delegate type differs from the MultiCal FlashLoadEventHandler, so one cannot be
        /// assigned to the other without wrapping.
        /// </summary>
        public delegate void FlashLoadEventHandler(object source, FlashLoadEventArgs e);
    }

    namespace MultiCal
    {
        //e.g. 3211
        public enum MultiCalCalorimeterType {_3206_Ampoule, _3210_FlowThrough, _3211_FlowMix, _3226_20ml,
            // The TAM4 server's names, and the mini calorimeters of the AC and ABC groupings
            MCC_24 = _3206_Ampoule, Ampoule20 = _3226_20ml, CalType20ml = _3226_20ml, MCC_2_20 = _3226_20ml, MiniCalAC = 4,
            /// <summary>
            /// MiniCalAC is 4, one past _3226_20ml (3), so it adds a type rather than an alias.
            /// </summary>
            Ampoule20ml = _3226_20ml}

        public enum MultiCalConfigType {_48Channel, _24Channel, SixPack, ThreePack}

        /// <summary>
        /// The 24-channel and 20 ml families share the numbers 1 to 7, so a value names a reference
        /// only once its family is known; 4 exists only for 20 ml and 8 only for 24-channel.
        /// </summary>
        public enum MultiCalReferenceType 
        {
            Unknown = 0,

            //24 channel
            _4ml_Glass3ml_Ref2g = 1,
            _4ml_Steel4ml_Ref2g = 2,
            _4ml_Glass4ml_Ref2g = 3,
            _4ml_Glass3ml_RefDot2g = 5,
            _4ml_Glass3ml_Ref3g = 6,
            _4ml_Glass4ml_Ref2Dot8g = 7,
            _4ml_Steel4ml_RefDot5g = 8,

            //MicroCal
            _20ml_Ref1 = 1,
            _20ml_Ref2 = 2,
            _20ml_Ref3 = 3,
            _20ml_Ref4 = 4,
            _20ml_Ref5 = 5,
            _20ml_Ref6 = 6,
            _20ml_Ref7 = 7,

            Pyrocell = Unknown,
        }

        /// <summary>
        /// As in the calorimeter enum, Unknown is -1, so zero means SteadyState; CalFreeRaw is
        /// Dynamic (3).
        /// </summary>
        public enum MultiCalGainCalibrationMethod {SteadyState, Pulse, Manual, Dynamic,
            Unknown = -1, Invalid = Unknown, Unpulsed = SteadyState, VoltageSteps = Pulse, Extended = Pulse, CalFreeRaw = Dynamic}

        public enum PressureADCalibrationType {Other=0, ManuallyEntered=1, EnteredVoltages_MeasuredADs=2, UserCalibrated = ManuallyEntered}

        /// <summary>
        /// Here TwoPoint is 1 and LinearlyExtrapolate10Bar is 3 (MeasuredVoltages).
        /// </summary>
        public enum PressureCalibrationType {Other=0, ManuallyEntered=1, SheetEntry=2, MeasuredVoltages=3, UserCalibrated = ManuallyEntered,
            TwoPoint = ManuallyEntered, LinearlyExtrapolate10Bar = MeasuredVoltages}

        /// <summary>
        /// Same names and values as the calorimeter PeltierElementType but a separate type, so
        /// moving a value across needs an explicit cast.
        /// </summary>
        public enum PeltierElementType { Unknown=0, Other=1, Standard=2, Russian128=3, Russian127=4,
            Undefined = Unknown, Russ128Rod = Russian128, FERROTEC128 = Russian128, Type1 = Russian128, PE_361K152 = Russian128,
            Russ127Rod = Russian127, FERROTEC127 = Russian127, Type2 = Russian127, PE_361K153 = Russian127,
            Melcor65Rod = 5, MELCOR65 = Melcor65Rod, Type3 = Melcor65Rod }

        public delegate void CalorimeterEnablesEventHandler(object source, CalorimeterEnablesEventArgs e);
        
        public delegate void CalorimeterAssignmentEventHandler(object source, CalorimeterAssignmentEventArgs e);

        /// <summary>
        /// None is Separate (0), not Undefined (-1); A (3) and B (4) extend past ShortCircuit (2).
        /// </summary>
        public enum MultiMeasurementSelection { Undefined=-1, Separate=0, Differential=1, ShortCircuit=2,
            // The TAM4 server's names; A and B measure one side of the channel
            Error = Undefined, None = Separate, SampleMinusReference = Differential, BothMeasurements = Differential,
            NoMeasurements = ShortCircuit, A = 3, Y = A, MeasurementChannel = A, B = 4, THERMOELECTRIC = Differential}

        /// <summary>
        /// Values are explicit and out of declaration order: Corrected is 2 and Feedback is 1.
        /// </summary>
        public enum MultiMeasurementType { Raw = 0x00, Corrected = 0x02, Feedback = 0x01, None = Raw, STANDARD = Raw, DYNAMIC = Feedback,
            HEAT_FLOW = Raw, FEEDBACK = Feedback, DYN_CORR = Corrected }
    }
}

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{
    /// <summary>
    /// Values run from Match 0 to Ignore 7; the alias Equal is DeviceFileNewer (3), not Match.
    /// </summary>
    public enum FlashState { Match, FlashDeprecatedFormat, FlashCorrupt, DeviceFileNewer, DeviceFileNotCalibrated, DifferentGuids, Conflict, Ignore,
        // The TAM4 server's names
        UpToDate = Match, NA = FlashDeprecatedFormat, Invalid = FlashCorrupt, UpdateAvailable = DeviceFileNewer, Equal = DeviceFileNewer,
        NoDeviceData = DeviceFileNotCalibrated, LocalData = DifferentGuids, FlashReplaced = Conflict,
        // The client's names
        Ok = Match, IncompatibleFormat = FlashDeprecatedFormat, DeviceFileAltered = DeviceFileNewer,
        DeviceFileEmpty = DeviceFileNotCalibrated, DeviceFilePreferred = DifferentGuids,
        ConflictUndetermined = Conflict, FlashEmpty = Ignore }

    /// <summary>
    /// None is 0, so a default value and Ambiguous both suggest no transfer.
    /// </summary>
    public enum FlashTransferRecommendation { None, ToFlash, FromFlash, Send = ToFlash, TransferNeeded = ToFlash, EditAndSend = ToFlash,
        PreferDeviceFile = ToFlash, PreferFlash = FromFlash, Ambiguous = None }

    /// <summary>
    /// Severities rise from Debug 0 to Fatal 4, so numeric comparison orders them.
    /// </summary>
    [Serializable]
    public enum LogLevel { Debug, Info, Warning, Error, Fatal,
        // The TAM4 server's names
        COMMENT = Info, WARNING = Warning, DEVICE_WARNING = Warning, ERROR = Error, DEVICE_FATAL = Fatal }

    /// <summary>
    /// Pairs a flash state with its recommended transfer, both fixed at construction and only
    /// readable afterwards.
    /// </summary>
    [Serializable]
    public class FlashInfo
    {
        private FlashTransferRecommendation recommendation;
        private FlashState flashState;
        
        public FlashInfo(FlashTransferRecommendation transferRecommendation, FlashState flashState)
        {
            recommendation = transferRecommendation;
            this.flashState = flashState;
        }

        public FlashTransferRecommendation TransferRecommendation 
        {  
            get {return recommendation;}
        }

        public FlashState State 
        { 
            get {return flashState;}
        }
    }

    
    namespace MultiCal
    {
        /// <summary>
        /// A separate delegate type from the calorimeter FlashLoadEventHandler of the same name.
        /// </summary>
        public delegate void FlashLoadEventHandler(object source, FlashLoadEventArgs e);

        public delegate void RawDataEventHandler(object source, RawDataEventArgs e);

    }
}
