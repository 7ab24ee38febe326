namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	// The TAM4 calorimeter's own enums; the ones it shares with the client's calorimeter device
	// (HeaterId, PeltierMode, CalorimeterType, ...) are those of Tam3.Calorimeter.

	/// <summary>
	/// The heater parameter sets: side A, side B and the external heater (the indexes that
	/// HeaterIdToIndex gives).
	/// </summary>
	public enum HeaterIndex { HeaterA = 0, HeaterB = 1, HeaterExternal = 2, NumHeaters = 3 }

	/// <summary>
	/// The points that the heater board measures, in the order of its HeaterMeasurement report,
	/// then the Peltier and pressure sensor voltages: one history each.
	/// </summary>
	public enum MeasurePoint
	{
		UAInternal, UAExternal, UBInternal, UBExternal, UX, IRefA, IRefB, IRefX, URef, UGND,
		UPeltier, UPressureSensor, UAmpoulePressureSensor,
	}

	/// <summary>
	/// The data layout versions that settings are tagged with when they are added to the device data.
	/// </summary>
	public enum IXULVersion { AprilFools98 = 1, Io13 = 2 }

	/// <summary>
	/// The instrument's regulation methods (SetRegulationMethod's first argument).
	/// </summary>
	public enum HeaterRegMethod { HEATER_REG_METHOD_RAW_SET_POINT = 0 }

	public enum RegulationMethod { DynamicModelDoubleIntegral = 0 }

	/// <summary>
	/// No regulation: as a heater id, no heater.
	/// </summary>
	public enum RegulationControlMode { None = Tam3.Calorimeter.HeaterId.NONE }

	public enum AmpoulePeltierType { None = Tam3.Calorimeter.PeltierElementType.Unknown }
}
