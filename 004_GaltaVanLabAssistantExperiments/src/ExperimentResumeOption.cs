/*
 * Describes a choice offered when resuming an interrupted experiment: a description, whether it is
 * the default, and an id string. Two shared options end the experiment and either create or
 * discard results, using localized descriptions and neither marked as default.
 */
using System;

namespace GaltaVan.LabAssistant.Experiments {
    [Serializable]
	public class ExperimentResumeOption {
		public const String IdCreateResults = "resumeOptionCreateResults";
		public const String IdDiscard= "resumeOptionDiscard";

		public static readonly ExperimentResumeOption EndAndCreateResults =
			new ExperimentResumeOption(
			Core.LabAssistantResources.GetDefaultString("ec_restartCreateResults"), false, IdCreateResults);
		public static readonly ExperimentResumeOption EndAndDiscardResults = 
			new ExperimentResumeOption(
			Core.LabAssistantResources.GetDefaultString("ec_restartDiscard"), false, IdDiscard);


		private String description;
		private bool defaultOption;
		private String optionId;

		public ExperimentResumeOption(String description, bool defaultOption, String optionId) {
			this.description = description;
			this.defaultOption = defaultOption;
			this.optionId = optionId;
		}
		/// <summary>
		/// Leaves OptionId null, so such options cannot be matched against IdCreateResults or
		/// IdDiscard.
		/// </summary>
		public ExperimentResumeOption(String description, bool defaultOption) {
			this.description = description;
			this.defaultOption = defaultOption;
		}

		public String Description {
			get { return description; }
		}
		public bool DefaultOption {
			get { return defaultOption; }
		}

		public String OptionId {
			get { return optionId; }
		}
	}
}
