namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
	/// <summary>
	/// The pump types that an accessory box pump unit gives as its PumpType: its syringe type.
	/// </summary>
	public static class LundPumpUnitTypes
	{
		public const int Lund2Unit = LundPumpUnit.ST_LUND2;
		public const int Lund3Unit = LundPumpUnit.ST_LUND3;
	}

	/// <summary>
	/// The pump type that an RPC pump unit gives as its PumpType, beside the syringe types of the
	/// accessory box pumps.
	/// </summary>
	public enum PumpUnitType
	{
		LundPump = 4
	}
}
