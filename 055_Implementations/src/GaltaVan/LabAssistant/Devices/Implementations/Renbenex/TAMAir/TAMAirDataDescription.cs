using System.Resources;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
	/// <summary>
	/// Unknown is -1, so TAMAir20ml is 0 and TAMAir100ml is 1.
	/// The control pages name the 20 ml calorimeter the conduction calorimeter and the three channel
	/// one TC_THERMO_3; those names share the values.
	/// </summary>
	public enum CalorimeterType{Unknown=-1,TAMAir20ml,TAMAir100ml,TamAir3Channel,
		ConductionCalorimeter=TAMAir20ml, TC_THERMO_3=TamAir3Channel}
	public enum PeltierElementType{Unknown,Other,Standard,Russian}
	/// <summary>
	/// The server names the separate measurement the signal; the control form and the server name
	/// the raw measurement the heat flow or power and the corrected one the dynamic correction or
	/// temperature. Those names share the values.
	/// </summary>
	public enum MeasurementSelection{Separate, Differential, Signal=Separate}
	public enum MeasurementType{Raw, Corrected,
		HeatFlow=Raw, Power=Raw, DynamicCorrection=Corrected, Temperature=Corrected}
	/// <summary>
	/// Sensor location selection.
	/// </summary>
	public enum RovingSensorLocation
	{
		HeatsinkTopTemperature,
		RoomTemperature,
		HeatsinkTop = HeatsinkTopTemperature, Room = RoomTemperature, RoomTemperatureSensor = RoomTemperature
	}
	
}
