/*
 * Declares how a heated device takes an absolute or relative target temperature.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow
{
	public interface IHeatedDevice
	{
		void SetTargetTemperature(double temperature);

		void SetRelativeTargetTemperature(double relativeTemperature);
	}
}
