namespace GaltaVan.LabAssistant.Util.Dynamics
{
	public partial class LinDiffDynamicsSimulator
	{
		/// <summary>
		/// An input that a simulated state needs streamed in: a source (SourceInput) or a source's
		/// exponential convolution (ConvolutionInput).
		/// </summary>
		public abstract class SimulationInput
		{
		}
	}
}
