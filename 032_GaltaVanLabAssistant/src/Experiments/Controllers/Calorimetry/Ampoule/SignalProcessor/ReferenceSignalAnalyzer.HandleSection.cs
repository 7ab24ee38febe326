namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.SignalProcessor
{
	public abstract partial class ReferenceSignalAnalyzer
	{
		/// <summary>
		/// An opaque handle to a section of an analyzer, as <see cref="AddSection"/> gives it out;
		/// callers hand it back with each input, and it is compared by reference.
		/// </summary>
		public abstract class HandleSection
		{
		}
	}
}
