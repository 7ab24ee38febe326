/*
 * Contract for computing and applying an offset or a gain over a range given by from and to. It
 * also reads a common output power, which may be undefined.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
	/// <summary>
	/// Summary description for IManualGainAndOffsetCalculator.
	/// </summary>
	public interface IManualGainAndOffsetCalculator
	{
		void CalculateAndSetOffset(double from, double to);
		void CalculateAndSetGain(double from, double to, double expectedSignal);
		DoubleEx GetCommonOutputPower();
	}
}
