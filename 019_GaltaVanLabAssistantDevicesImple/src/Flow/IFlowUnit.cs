/*
 * Declares the flow-unit contract. Listeners receive relative humidity, measured flows on two
 * channels, ramp progress and the ramp's final humidity, each stamped with a time, and a heated
 * variant adds temperature. The unit interface sets humidity, runs or stops a humidity ramp from
 * start to end over a duration, sets total and per-channel mass flow, and raises
 * CommunicationFailed.
 */
using System;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Com;
using GaltaVan.Util;
using GaltaVan.Util.Event;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow {

	public interface IFlowUnitListener : IEventListener
	{
        void OnRH(double time, double rh);
		void OnMeasuredFlow( double time, double flow1, double flow2 );
		void OnRampState( double time, double timeLeft );
		void OnRampEnded( double time, double finalRH );
	}

	public interface IHeatedFlowUnitListener : IFlowUnitListener
	{
		void OnTemperature( double time, double temperature );
	}

    internal interface IFlowUnit {
        int Version { get; }
        int ModuleNumber { get; }
        TrackedMonitor SyncRoot { get; }

        void SetRH( double rh );
        void StartRHRamp( double start, double end, double duration );
        void StopRHRamp();
        void SetTotalMassflow( double totalMassflow );
        void SetMassflowOutput( int ch, double daOutput );

        void Open();

        void AddListener( IFlowUnitListener listener );
        void RemoveListener( IFlowUnitListener listener );

        event EventHandler CommunicationFailed;
    }
}
