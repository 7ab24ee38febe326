/*
 * Declares a syringe pump: identity (version, module number, pump type), mechanics (revolutions
 * per mm, syringe volume and length, steps per mm), conversions between volume and whole steps,
 * dispensing, stop, and fast or slow motion in either direction, each with a toggle. Listeners
 * receive ILundPumpUnitListener events, and CommunicationFailed reports a lost link.
 */
using System;
using GaltaVan.Util.Event;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump {

    internal interface IPumpUnit {
        int Version { get; }
        int ModuleNumber { get; }
        int PumpType { get; }
        double RevolutionsPerMM { get; set; }
        bool CanSetRevolutionsPerMM { get; }
        double SyringeVolume { get; set; }
        double SyringeLength { get; set; }
        double StepsPerMillimeter { get; }
        LundPumpAction CurrentAction { get; }

        int VolumeToSteps( double injVol );
        double StepsToVolume( int steps );

        double CalculateExactDispenseDuration( double injVol, double duration );
        double CalculateExactDispenseVolume( double injVol );

        double Dispense( double volume, double duration );

        void Stop();

        void FastForward();
        void FastBackward();
        void ToggleFastForward();
        void ToggleFastBackward();

        void SlowForward();
        void SlowBackward();
        void ToggleSlowForward();
        void ToggleSlowBackward();

        void Open();

        void AddListener( ILundPumpUnitListener listener );
        void RemoveListener( ILundPumpUnitListener listener );

        event EventHandler CommunicationFailed;
    }
}
