using System;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{
    namespace Calorimeter
    {
        public enum CalorimeterType { _3201_Nano, _3220_20ml, _Macrocalorimeter }

        public enum PeltierMethod { Modeled=0, PID = 1 }

        /// <summary>
        /// Explicit values keep the numbering fixed; inserting a member must not shift them.
        /// </summary>
        public enum PeltierMode { OffOrMissing = 0, On = 1, Automatic = 2, ActivateOnCoax = 3, OffButDoCoax = 4 }

        public enum TAM3CalorimeterMeasurementType { Raw, Corrected, Feedback, SlowFeedback, ControlledFeedback, PlainFeedback }

        /// <summary>
        /// X follows the four A/B heaters as index 4; the A/B ids run 0 to 3.
        /// </summary>
        public enum HeaterId { A_INTERNAL=0, A_EXTERNAL=1, B_INTERNAL=2, B_EXTERNAL=3, X=4 }; 

        public enum HeaterGainMode { Automatic, Fix }

        public enum PressureCalibrationType { Other = 0x00, ManuallyEntered = 0x01, SheetEntry = 0x02, MeasuredVoltages = 0x03 }
		
        public enum CalorimeterGainCalibrationMethod { SteadyState, Pulse, Manual, Dynamic }

        public enum FeedbackBaselineFitMethod { HeaterSlope=0, RawOffset=1 }

        public enum SteadyStateConstant { uHeatsinkOffset, adOffset };

        public enum PeltierTemperatureDependency { UIConstants, CalibratedTemperatureFunction }

        public enum PeltierElementType { Unknown=0, Other=1, Standard=2, Russian128=3, Russian127=4 }

        public delegate void FlashLoadEventHandler(object source, FlashLoadEventArgs e);
    }

    namespace MultiCal
    {
        //e.g. 3211
        public enum MultiCalCalorimeterType {_3206_Ampoule, _3210_FlowThrough, _3211_FlowMix, _3226_20ml}

        public enum MultiCalConfigType {_48Channel, _24Channel, SixPack, ThreePack}

        /// <summary>
        /// Values from the two groups overlap, so 1 means both _4ml_Glass3ml_Ref2g and _20ml_Ref1;
        /// the calorimeter type decides which name applies.
        /// </summary>
        public enum MultiCalReferenceType 
        {
            /// <summary>
            /// Value 4 is absent from the 24 channel group, but _20ml_Ref4 takes it.
            /// </summary>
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
        }

        public enum MultiCalGainCalibrationMethod {SteadyState, Pulse, Manual, Dynamic}

        public enum PressureADCalibrationType {Other=0, ManuallyEntered=1, EnteredVoltages_MeasuredADs=2}

        /// <summary>
        /// Same numbering as the Calorimeter PressureCalibrationType, but a separate type.
        /// </summary>
        public enum PressureCalibrationType {Other=0, ManuallyEntered=1, SheetEntry=2, MeasuredVoltages=3}

        /// <summary>
        /// Same members and values as the Calorimeter namespace enum of this name, yet a separate
        /// type; converting between them needs an explicit cast.
        /// </summary>
        public enum PeltierElementType { Unknown=0, Other=1, Standard=2, Russian128=3, Russian127=4 }

        public delegate void CalorimeterEnablesEventHandler(object source, CalorimeterEnablesEventArgs e);
        
        public delegate void CalorimeterAssignmentEventHandler(object source, CalorimeterAssignmentEventArgs e);

        public enum MultiMeasurementSelection { Undefined=-1, Separate=0, Differential=1, ShortCircuit=2}

        /// <summary>
        /// Values are explicit and out of declaration order: Feedback is 1 and Corrected is 2.
        /// </summary>
        public enum MultiMeasurementType { Raw = 0x00, Corrected = 0x02, Feedback = 0x01 }
    }
}

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{
    /// <summary>
    /// Match is the default value (0) of a FlashState field.
    /// </summary>
    public enum FlashState { Match, FlashDeprecatedFormat, FlashCorrupt, DeviceFileNewer, DeviceFileNotCalibrated, DifferentGuids, Conflict, Ignore }

    public enum FlashTransferRecommendation { None, ToFlash, FromFlash }

    [Serializable]
    public enum LogLevel { Debug, Info, Warning, Error, Fatal }

    /// <summary>
    /// Immutable pair of a flash comparison result and the suggested copy direction.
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
        public delegate void FlashLoadEventHandler(object source, FlashLoadEventArgs e);

        public delegate void RawDataEventHandler(object source, RawDataEventArgs e);

    }
}
