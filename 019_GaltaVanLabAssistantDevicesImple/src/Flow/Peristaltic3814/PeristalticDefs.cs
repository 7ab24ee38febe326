/*
 * Holds two internal double constants, named as norm values for the peristaltic flow code, visible
 * only within this assembly.
 */
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.SecurityCommon;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.Peristaltic3814
{
	public class PeristalticDefs
	{
		internal const double NormMassFlow	= 5.55555555555555555E-5;
		internal const double NormVoltage	= 10.0;
	}
}
