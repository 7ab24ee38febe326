using System.Resources;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
	/// <summary>
	/// Unknown is -1, so TAMAir20ml is 0 and TAMAir100ml is 1.
	/// </summary>
	public enum CalorimeterType{Unknown=-1,TAMAir20ml,TAMAir100ml,TamAir3Channel}
	public enum PeltierElementType{Unknown,Other,Standard,Russian}
	public enum MeasurementSelection{Separate, Differential}
	public enum MeasurementType{Raw, Corrected}
	/// <summary>
	/// Sensor location selection.
	/// </summary>
	public enum RovingSensorLocation
	{
		HeatsinkTopTemperature,
		RoomTemperature
	}
	
}
