namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat
{
    /// <summary>
    /// Flags from a temperature read; values are bit masks, so both may be set together.
    /// </summary>
    internal enum ReadTemperatureStatus
    {
        None = 0,	//!< Neither bit 1 or 2 are set.
	    BitSuccess = 1,	//!< Bit 1 of the read result is set.
	    BitChanged = 2,	//!< Bit 2 of the read result is set.
    }
}
