/*
 * Callbacks for heater and bridge-sensor readouts, button presses, and stirrer rate and output,
 * each stamped with a time.
 */
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.SolCal
{
	public interface SolCalListener
	{
		void onHeaterReadout( double time, double ad );
		void onBridgeSensorReadout( double time, double ad );
		void onButtonPressed( double time );
		void StirrerRate( double time, int indexStirrer, float rpsStirrer, bool inexactRate );
		void StirrerOutput( double time, float outputStirrer1, float outputStirrer2 );
	}
}
