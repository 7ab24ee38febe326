/*
 * Callbacks for humidity, ramp time left and final humidity, each with a time and float values.
 */
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.Peristaltic3814 {
	public interface PeristalticListener {

		void onRH( double time, float rh );
		void onRampData( double time, float timeLeft );
		void onRampEnded( double time, float finalRH );
	}
}
