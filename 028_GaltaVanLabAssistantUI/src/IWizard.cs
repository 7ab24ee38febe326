namespace GaltaVan.LabAssistant.UI {
	/// <summary>A wizard driven page by page: started, moved on or back, and finished.</summary>
	public interface IWizard {
		void Start();
		void Next();
		void Previous();
		void Finish();
	}
}
