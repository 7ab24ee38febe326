/*
 * Callbacks for mass-flow readings (temperature, humidity, two measured flows and ramp state),
 * each with a time, carrying float values where IFlowUnitListener uses double.
 */
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811 {
	public interface MassFlowListener {
		void onTemperature( double time, float temperature );
		void onRH( double time, float rh );
		void OnMeasuredFlow( double time, float flow1, float flow2 );
		void onRampData( double time, float timeLeft );
		void onRampEnded( double time, float finalRH );
	}
}
