/*
 * Each member's value equals its bit count, from 8 through 16, so casting to int yields the number
 * of bits directly.
 */
namespace GaltaVan.LabAssistant.Devices.Protocols.PicoADC16
{
    /// <summary>
    /// Resolution of the conversion
    /// </summary>
    public enum ADC16Resolution {
    	_8Bits = 8, 
	    _9Bits = 9, 
	    _10Bits = 10, 
	    _11Bits = 11, 
	    _12Bits = 12, 
	    _13Bits = 13,
        _14Bits = 14,
	    _15Bits = 15, 
	    _16Bits = 16
    }
}
