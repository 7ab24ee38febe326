/*
 * The generic controller with sample adding turned off; start changes stay allowed.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	public class NoExperimentInfoGenericExperimentController : GenericExperimentController
	{
		public NoExperimentInfoGenericExperimentController ()
		{
			this.SetAllowAddSamples (false);
			this.SetAllowExperimentStartChange (true);
		}
	}
}
