/*
 * Names the two device modes; the later members are aliases sharing those values.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811
{
	public enum MassFlowMode
	{
		MassFlow = 0,
		FlowSwitch = 1,
		ModeMassflow = MassFlow, ModeFlowswitch = FlowSwitch
	}
}
