using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex {

	/// <summary>
	/// A single channel multimeter.
	/// 
	/// - Start triggers some backup circuit logging.
	/// - Call flushBuffer() to force dump output readings as callbacks (to eventually empty the queue). 
	/// </summary>
	internal interface SingleChannelMultimeter : IDisposable {
		void start();
		void stop();

		void addListener(SingleChannelMultimeterListener listener);
		void removeListener(SingleChannelMultimeterListener listener);

		/// <summary>
		/// Selects the measurement mode; the meaning of each value is set by the implementation.
		/// </summary>
		void setMode(int mode);

		/// <summary>
		/// Output every reading that has happened since last call.
		/// </summary>
		void FlushBuffer();
	}
}
