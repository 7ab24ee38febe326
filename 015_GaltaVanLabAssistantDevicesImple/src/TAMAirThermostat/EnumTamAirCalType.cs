using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat
{
	/// <summary>
	/// The calorimeter types that a calibration file names by the "calorimeterType" value the
	/// instrument keeps (CalorimeterType): the eight channel and the three channel calorimeter.
	/// </summary>
	public enum EnumTamAirCalType
	{
		EightChannel = CalorimeterType.TAMAir20ml,
		ThreeChannel = CalorimeterType.TamAir3Channel,
	}
}
