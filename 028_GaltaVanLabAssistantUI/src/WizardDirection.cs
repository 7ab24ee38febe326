namespace GaltaVan.LabAssistant.UI {
	/// <summary>The way a wizard moves between its pages.</summary>
	public enum WizardDirection {
		Forward,
		Backward
	}
}
