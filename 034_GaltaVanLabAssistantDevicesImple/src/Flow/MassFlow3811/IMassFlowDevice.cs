/*
 * Exposes the mass flow mode and selects flow-switch or mass-flow setups by index.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811
{
	public interface IMassFlowDevice
	{
		MassFlowMode MassFlowMode
		{
			get;
			set;
		}

		void SetModeFlowswitch(int indexMassflow);

		void SetModeMassflow(int indexDryMassflow, int indexSaturatedMassflow);
	}
}
