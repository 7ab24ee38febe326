/*
 * Declares peristaltic device controls: indexed configurations with or without a reference, the
 * reference ratio and flow, and a manual override with percent outputs set singly or for three
 * outputs at once.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.Peristaltic3814
{
	public interface IPeristalticDevice
	{
		void SetReferencedAliteaConfig(int indexAliteaDry, int indexAliteaSaturated, int indexAliteaReference);

		void SetAliteaConfig(int indexAliteaDry, int indexAliteaSaturated);

		double AliteaReferenceRatio
		{
			get;
			set;
		}

		double ExplicitReferenceFlow
		{
			get;
			set;
		}

		bool EnableManualOverride
		{
			get;
			set;
		}

		void SetManualOverrideOutput(int index, double percentOutput);

		void SetManualOverrideOutputs(double percentOutput1, double percentOutput2, double percentOutput3);
	}
}
