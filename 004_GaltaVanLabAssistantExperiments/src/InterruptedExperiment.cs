/*
 * Holds a controller together with a restart file name, both set only in the constructor and
 * exposed through read-only properties.
 */
namespace GaltaVan.LabAssistant.Experiments {
	using GaltaVan.LabAssistant.Experiments.Controllers;
	 
		
	internal sealed class InterruptedExperiment {
		private ExperimentController controller;
		private string restartFileName;
		
		internal InterruptedExperiment(ExperimentController controller, 
				string restartFileName)	
		{	
			this.controller = controller;
			// Both values are stored as given, without checks.
			this.restartFileName = restartFileName;
		}
		
		internal ExperimentController Controller {
			get { return this.controller; }
		}

		internal string RestartFileName {
			get { return this.restartFileName; }
		}
	}
}
