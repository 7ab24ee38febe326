/*
 * Experiment controller that allows adding samples and changing the experiment start, and sets the
 * experiment's autosave interval to 600. It offers one resume option, "Continue experiment", which
 * restarts the experiment and is available once device interfaces have been recreated. A finished
 * reduction creates a results document.
 */
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Experiments.CommonEvents;
using GaltaVan.LabAssistant.Experiments.Histories;
using GaltaVan.LabAssistant.Experiments.CommonReductions;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
	public class GenericExperimentController : ExperimentController
	{
		bool m_hasBeenReduced;
		bool m_reductionFinished;

		public GenericExperimentController ()
		{
			this.SetAllowAddSamples (true);
			this.SetAllowExperimentStartChange (true);
		}

		internal protected override void InitDone()
		{
			base.InitDone ();
			this.Experiment.AutosaveInterval = 600;
		}

		public override ExperimentResumeOption[] GetResumeOptions ()
		{
			return new ExperimentResumeOption[]{
				new ExperimentResumeOption ("Continue experiment", true, null)
			};
		}

		public override bool IsResumeOptionAvailable (ExperimentResumeOption resumeOption)
		{
			// Availability does not depend on which option is passed.
			return this.IsDeviceInterfacesRecreated;
		}

		protected override void DoResume (ExperimentResumeOption resumeOption)
		{
			Experiment.StartExperiment ();
		}

		public void StartAsTransferred ()
		{
			TransferExperiment ();
		}

		protected override void OnReductionComplete ()
		{
			Experiment.CreateResultsDocument (true);
		}
	}
}
