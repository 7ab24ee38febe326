using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Implementations;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{
	/// <summary>
	/// Logger implementation to be used in the TAM3 supervisor server core.
	/// </summary>
	public class ServerCoreCalibrationLogger : TextCalibrationLog
	{
		/// <summary>
		/// Creates a new instance of this class.
		/// </summary>
		public ServerCoreCalibrationLogger() : base()
		{
		}

		/// <summary>
		/// Lines are dropped, so nothing is written by this logger.
		/// </summary>
		protected override void writeLine(string str)
		{
			lock(this)
			{
			}
		}

	}

}
