namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	/// <summary>
	/// A GenericExperimentController that
	/// allows to take exactly one sample and
	/// can generate exactly one result.
	/// </summary>
	public class SingleResultsGenericExperimentController : GenericExperimentController
	{
		/// <summary>
		/// Enables initialising general info, adding samples and changing the experiment start.
		/// </summary>
		public SingleResultsGenericExperimentController()
		{
			SetAllowInitGeneralExperimentInfo(true);
			SetAllowAddSamples(true);
			SetAllowExperimentStartChange(true);
		}
	}
}
