using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex {
	internal interface SingleChannelMultimeterListener : IEventListener {

		/// <summary>
		/// Callback from a measurement. Note that the driver buffers measurements.
		/// </summary>		
		void readout(double time, double value);
	}
}
