/*
 * Listener for pump events: limit hits with position, timed position reports, button presses,
 * action start and stop, and dispense start, end or failure with volume and duration.
 */
using GaltaVan.Util.Event;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump {
	public interface ILundPumpUnitListener : IEventListener
	{
		void upperLimitReached( int position );
		void lowerLimitReached( int position );
		void positionReport( int position, AbsTime time );
		void buttonPressed();
		void actionStarted( LundPumpAction action );
		void actionStopped( LundPumpAction action );
		void dispenseStarted( AbsTime time, double volume, double duration );
		void dispenseEnded( double volume, double duration );
		void dispenseFailed();
	}
}
